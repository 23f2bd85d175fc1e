// Stand-in for BepInEx 5's chainloader: finds the plugin dlls, registers each plugin and adds it to one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        public static void LoadPlugins()
        {
            var found = new List<(Type type, string location)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly;
                try
                {
                    string simpleName = AssemblyName.GetAssemblyName(dll).Name;
                    assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simpleName)
                        ?? Assembly.LoadFrom(dll);
                }
                catch (BadImageFormatException)
                {
                    continue; // not a .NET assembly
                }

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                found.AddRange(types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                    && Attribute.IsDefined(t, typeof(BepInPlugin))).Select(t => (t, dll)));
            }

            Logging.Logger.Internal.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            // Plugins load in the order found, with no sorting by BepInDependency and no check of
            // dependencies, incompatibilities or duplicate GUIDs; real BepInEx orders plugins by
            // their dependencies and skips those that cannot load.
            foreach (var (type, location) in found)
            {
                try
                {
                    LoadPlugin(type, location);
                }
                catch (Exception e)
                {
                    Logging.Logger.Internal.LogError($"Error loading [{type.FullName}] : {e}");
                }
            }
            Logging.Logger.Internal.LogMessage("Chainloader startup complete");
        }

        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = metadata, Location = location };
            PluginInfos[metadata.GUID] = info;
            Logging.Logger.Internal.LogInfo($"Loading [{info}]");

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            info.Instance = plugin;
            Plugins.Add(plugin);
            return plugin;
        }
    }
}
