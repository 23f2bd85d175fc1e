using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using JalmeNex.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalmeNex.Tests
{
    // Starts the mod the way the example does: a fresh game folder, BepInEx loading the plugin,
    // then the game scene.
    internal static class TestGame
    {
        public static string NewFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "JalmeNexTest", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        // Loads the mod into the folder; `config` is written to BepInEx/config/JalmeNex.cfg first.
        public static void LoadMod(string root, string config = null)
        {
            Engine.Reset();
            FreshStatics();
            BepInEx.Logging.Logger.Lines.Clear();
            Chainloader.PluginInfos.Clear();
            Chainloader.Plugins.Clear();
            if (config != null)
            {
                string dir = Path.Combine(root, "BepInEx", "config");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "JalmeNex.cfg"), config);
            }
            GameScene.LoadMod(root);
        }

        // The mod's static state as a new process has it (its built prefabs, registrations, sounds),
        // put back before each load: the objects it kept died with the last scene.
        private static List<(FieldInfo field, object value, object[] items)> fresh;

        private static void FreshStatics()
        {
            if (fresh == null)
            {
                fresh = new List<(FieldInfo, object, object[])>();
                foreach (Type t in typeof(Plugin).Assembly.GetTypes())
                {
                    if (t.ContainsGenericParameters) continue;
                    RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral) continue;
                        object v = f.GetValue(null);
                        fresh.Add((f, v, v is IList l ? new ArrayList(l).ToArray() : null));
                    }
                }
            }
            foreach ((FieldInfo f, object v, object[] items) in fresh)
            {
                if (!f.IsInitOnly) f.SetValue(null, v);
                if (v is Array a) Array.Copy(items, a, items.Length);
                else if (v is IList l)
                {
                    l.Clear();
                    foreach (object o in items) l.Add(o);
                }
            }
        }

        public static GameScene Start(string config = null)
        {
            LoadMod(NewFolder(), config);
            return GameScene.Build();
        }

        // Steps the game until the condition holds (at most `seconds`); true if it held.
        public static bool RunUntil(Func<bool> done, float seconds, Action eachFrame = null)
        {
            for (float t = 0f; t < seconds && !done(); t += 1f / 30f)
            {
                eachFrame?.Invoke();
                Engine.Step();
            }
            return done();
        }

        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);
    }
}
