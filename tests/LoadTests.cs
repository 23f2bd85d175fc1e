/*
 * Tests that loading the mod writes a config file holding every config entry, logs its load line,
 * puts a Harmony postfix owned by JalmeNex on StartOfRound.Awake and leaves one Plugin.Runner
 * carrying an MJShow. They also check that an edited value is read on the next load, that setting
 * a value writes it back, that an old-version file has its old defaults migrated only once, and
 * how the chase speed curve text becomes Plugin.ChaseSpeedPoints. Each test loads into a fresh
 * folder from TestGame.NewFolder, so no config carries over between tests.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JalmeNex.Tests
{
    // The mod loads as BepInEx loads it.
    public class LoadTests
    {
        /// <summary>
        /// The config file path under a game root: root/BepInEx/config/JalmeNex.cfg.
        /// </summary>
        private static string Cfg(string root)
        {
            return Path.Combine(root, "BepInEx", "config", "JalmeNex.cfg");
        }

        [Fact]
        public void LoadsWritesConfigAndPatchesTheGame()
        {
            string root = TestGame.NewFolder();
            TestGame.LoadMod(root);
            string cfg = File.ReadAllText(Cfg(root));
            Assert.Contains("[Smooth Criminal Show]", cfg);
            Assert.Contains("## Hits he takes before dying. A shovel swing is 1.", cfg);
            Assert.Contains("ChaseSpeedCurve = 5:0.5, 10:1.0, 25:2.1, 35:2.5", cfg);
            Assert.Contains("ConfigVersion = 240", cfg);
            // Every static non-public ConfigEntryBase field of Plugin must show up in the file
            // with its section header and its key line.
            foreach (FieldInfo f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                                                 .Where(f => typeof(BepInEx.Configuration.ConfigEntryBase).IsAssignableFrom(f.FieldType)))
            {
                var entry = (BepInEx.Configuration.ConfigEntryBase)f.GetValue(null);
                Assert.Contains("[" + entry.Definition.Section + "]", cfg);
                // The leading newline makes the key match only at the start of a line, so a key
                // that merely ends a longer key would not pass.
                Assert.Contains("\n" + entry.Definition.Key + " = ", cfg);
            }
            Assert.Contains("JalmeNex 2.5.5 loaded.", TestGame.Log);
            Assert.DoesNotContain("Patching failed", TestGame.Log);
            MethodBase awake = typeof(StartOfRound).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Assert.Contains(Harmony.GetPatchInfo(awake).Postfixes, p => p.owner == "JalmeNex");
            // Single throws on zero or on several runners, so one load must leave exactly one
            // Plugin.Runner.
            GameObject runner = Object.FindObjectsOfType<Plugin.Runner>().Single().gameObject;
            Assert.NotNull(runner.GetComponent<MJShow>());

            // A value edited in the file is the one used on the next start; setting one saves it.
            File.WriteAllText(Cfg(root), File.ReadAllText(Cfg(root)).Replace("Health = 10", "Health = 7"));
            // The second load on the same root reads the file edited above rather than writing
            // defaults over it.
            TestGame.LoadMod(root);
            Assert.Equal(7, Plugin.Health.Value);
            Plugin.Health.Value = 5;
            Assert.Contains("Health = 5", File.ReadAllText(Cfg(root)));
        }

        [Fact]
        public void OldDefaultsAreMigratedOnceAndUserValuesKept()
        {
            string root = TestGame.NewFolder();
            // ConfigVersion 0 marks the file as old: StealDamage 15 and RevengeDamage 40 must come
            // out as 20 and 45, while SpinKickDamage 33 is kept and the version is raised to 240.
            TestGame.LoadMod(root, "[Smooth Criminal]\nStealDamage = 15\nRevengeDamage = 40\nSpinKickDamage = 33\n[Debug]\nConfigVersion = 0\n");
            Assert.Equal(20, Plugin.ScStealDamage.Value);
            Assert.Equal(45, Plugin.ScRevengeDamage.Value);
            Assert.Equal(33, Plugin.ScSpinDamage.Value);
            Assert.Contains("ConfigVersion = 240", File.ReadAllText(Cfg(root)));

            // Once migrated, an old value the user sets again is left alone.
            Plugin.ScStealDamage.Value = 15;
            // The file now says version 240, so this load runs no migration and the 15 set just
            // above stays 15.
            TestGame.LoadMod(root);
            Assert.Equal(15, Plugin.ScStealDamage.Value);
        }

        /// <summary>
        /// Points come out as flat x,y pairs sorted by x (25:2 ends last), with spaces round the
        /// colon allowed and junk or 1:2:3 dropped; -3:20 is expected as 0 and 10, and text with no
        /// pair keeps the points set before loading.
        /// </summary>
        [Theory]
        [InlineData("25:2, 5 : 0.5, junk, 1:2:3, 10:1", new[] { 5f, 0.5f, 10f, 1f, 25f, 2f })]
        [InlineData("-3:20", new[] { 0f, 10f })]
        [InlineData("nothing here", new[] { 5f, 0.5f, 10f, 1f, 25f, 2.1f, 35f, 2.5f })]
        public void ChaseSpeedCurveIsRead(string curve, float[] points)
        {
            // ChaseSpeedPoints is static and carries between tests, so it is reset to the default
            // curve first for the no-pair case to compare against.
            Plugin.ChaseSpeedPoints = new[] { 5f, 0.5f, 10f, 1f, 25f, 2.1f, 35f, 2.5f };
            TestGame.LoadMod(TestGame.NewFolder(), "[Behaviour]\nChaseSpeedCurve = " + curve + "\n");
            Assert.Equal(points, Plugin.ChaseSpeedPoints);
        }
    }
}
