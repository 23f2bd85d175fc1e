// Stand-in for BepInEx 5's config files (ConfigFile, ConfigEntry<T>): a real .cfg text file in BepInEx's format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    // A setting's section and key (equal by value).
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedDefault { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description ?? "";
        }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);

        /// <summary>
        /// The description here is a plain string, so no "# Acceptable values" lines are ever
        /// written, unlike BepInEx when its description carries acceptable values.
        /// </summary>
        internal void WriteDescription(StreamWriter writer)
        {
            if (Description.Length > 0)
                writer.WriteLine("## " + Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigFile.ToText(BoxedDefault, SettingType));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        public override object BoxedDefault => DefaultValue;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        /// <summary>
        /// Unlike BepInEx, setting Value here raises no SettingChanged event and applies no
        /// AcceptableValue limits; it only saves, and only when SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() => ConfigFile.ToText(value, typeof(T));

        public override void SetSerializedValue(string text)
        {
            try
            {
                value = (T)ConfigFile.FromText(text, typeof(T));
            }
            catch (Exception e)
            {
                Logging.Logger.Internal.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
            }
        }
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Raw values read from the file whose settings are not bound yet; kept so a save keeps them.
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        /// <summary>
        /// This stub accepts any T and converts it with Convert.ChangeType, while BepInEx's Bind
        /// throws an ArgumentException for a type its TOML converter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (entries)
            {
                var definition = new ConfigDefinition(section, key);
                var existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (existing != null)
                    return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
                entries.Add(entry);
                if (orphaned.TryGetValue(definition, out var raw))
                {
                    entry.SetSerializedValue(raw);
                    orphaned.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (entries)
            {
                orphaned.Clear();
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;

                    var definition = new ConfigDefinition(section, split[0].Trim());
                    string value = split[1].Trim();
                    var entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry != null)
                        entry.SetSerializedValue(value);
                    else
                        orphaned[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (entries)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (owner != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                        writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                        writer.WriteLine();
                    }

                    var all = entries.Select(e => (def: e.Definition, entry: e, value: e.GetSerializedValue()))
                        .Concat(orphaned.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                    foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine($"[{group.Key}]");
                        foreach (var item in group)
                        {
                            writer.WriteLine();
                            item.entry?.WriteDescription(writer);
                            writer.WriteLine($"{item.def.Key} = {item.value}");
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Strings are written as they are, while BepInEx escapes them (backslashes, quotes, line
        /// breaks), so a multi-line string here spreads over several lines of the file.
        /// </summary>
        internal static string ToText(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(string) || type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
