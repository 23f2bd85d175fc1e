using System;
using System.IO;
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

        public static GameScene Start(string config = null)
        {
            LoadMod(NewFolder(), config);
            return GameScene.Build();
        }

        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);
    }
}
