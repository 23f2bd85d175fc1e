/*
 * Tests that the mod's two enemies, loaded through TestGame.Start into a fresh game scene, are
 * built and registered as network prefabs once, get exactly one spawn entry on each moon, and take
 * their weights from the [Spawning] settings. Weights are read from each level's Enemies list
 * through Entries and checked against the log, again after Land or a second RegisterLevels call.
 * One test also spawns both enemies and runs the engine to confirm they end up inside the facility
 * with no exceptions.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using JalmeNex.Example;
using UnityEngine;
using Xunit;

namespace JalmeNex.Tests
{
    // The enemies are built and registered when the game's network starts, and get
    // spawn weights on every moon.
    public class SpawnTests
    {
        /// <summary>
        /// Returns all matching entries rather than the first, so Assert.Single can catch
        /// duplicates left by repeated registration.
        /// </summary>
        private static SpawnableEnemyWithRarity[] Entries(SelectableLevel level, EnemyType type)
        {
            return level.Enemies.Where(e => e.enemyType == type).ToArray();
        }

        [Fact]
        public void EnemiesAreBuiltAndRegisteredOnce()
        {
            GameScene s = TestGame.Start();
            Assert.Matches(@"Enemy prefab built \(\d+ vertices\)\.", TestGame.Log);
            Assert.Matches(@"Smooth Criminal prefab built \(\d+ vertices\)\.", TestGame.Log);
            // Assert.Equal compares in order, so the plain enemy's prefab must be registered
            // before the Smooth Criminal's, with nothing else in the list.
            Assert.Equal(new[] { MJAssets.Prefab, MJAssets.ScPrefab }, s.Network.NetworkPrefabs);
            Assert.NotNull(MJAssets.Prefab.GetComponent<MichaelJacksonAI>());
            Assert.NotNull(MJAssets.ScPrefab.GetComponent<SmoothCriminalAI>());

            // The network manager starting again (back to the menu and out) adds nothing twice.
            typeof(GameNetworkManager).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)
                                      .Invoke(GameNetworkManager.Instance, null);
            // The count staying at 2 and each log line appearing once show the second Start
            // skipped both the rebuild and the registration.
            Assert.Equal(2, s.Network.NetworkPrefabs.Count);
            Assert.Single(Regex.Matches(TestGame.Log, "Smooth Criminal prefab built"));
            Assert.Single(Regex.Matches(TestGame.Log, "Network prefabs registered"));
        }

        [Fact]
        public void EveryMoonGetsBothAndEitherSpawnsInTheFacility()
        {
            GameScene s = TestGame.Start();
            foreach (SelectableLevel level in s.Round.levels)
            {
                Assert.Single(Entries(level, MJAssets.Type));
                Assert.Single(Entries(level, MJAssets.ScType));
            }
            // Index 1 is Rend, where the Bracken weighs 56, so the default multiplier copies that
            // weight unchanged.
            Assert.Equal(56, Entries(s.Round.levels[1], MJAssets.Type)[0].rarity);
            Assert.Same(s.Bracken.probabilityCurve, MJAssets.Type.probabilityCurve);
            Assert.Same(s.Bracken.probabilityCurve, MJAssets.ScType.probabilityCurve);
            // Each total includes both modded enemies. Experimentation: 40+60+3+3+3 = 109, and
            // 3/109 rounds to 2.8%. Rend: 30+56+56+56 = 198, giving 28.3%. Dine has no Bracken, so
            // it uses fallback 10: 80+10+10 = 100.
            Assert.Contains("following 'Flowerman' x1:\n  41 Experimentation: 3 of 109 (2.8% each)\n  85 Rend: 56 of 198 (28.3% each)\n"
                            + "  7 Dine: 10 of 100 (10% each)  [no Bracken here]", TestGame.Log);

            // A changed setting is read again before the next level loads.
            Plugin.FollowMultiplier.Value = 1.5f;
            s.Land(1);
            // 56 × 1.5 = 84, so Rend's total becomes 30+56+84+84 = 254 and 84/254 rounds to 33.1%.
            Assert.Equal(84, Entries(s.Round.levels[1], MJAssets.Type)[0].rarity);
            Assert.Equal(84, Entries(s.Round.levels[1], MJAssets.ScType)[0].rarity);
            Assert.Contains("85 Rend: 84 of 254 (33.1% each)", TestGame.Log);

            Engine.Step();
            EnemyAI mj = s.Spawn("Michael");
            EnemyAI sc = s.Spawn("Smooth Criminal");
            // Ten simulated seconds let the enemies' first updates run, so a fault there would
            // appear in Engine.Exceptions.
            Engine.Run(10f);
            Assert.IsType<MichaelJacksonAI>(mj);
            Assert.IsType<SmoothCriminalAI>(sc);
            Assert.True(mj.NetworkObject.IsSpawned && sc.NetworkObject.IsSpawned);
            Assert.True(GameScene.InFacility(mj.transform.position), mj.transform.position.ToString());
            Assert.True(GameScene.InFacility(sc.transform.position), sc.transform.position.ToString());
            Assert.Empty(Engine.Exceptions);
        }

        // Weights on Experimentation (Thumper 40, Hoarding bug 60, Bracken 3), Rend (Thumper 30,
        // Bracken 56) and Dine (Hoarding bug 80); the Thumper's enemy name is "Crawler".
        [Theory]
        [InlineData("FollowMultiplier = 2.5\nFallbackRarity = 7\nFollowTimeOfDay = false", new[] { 8, 140, 7 }, false)]
        [InlineData("FollowEnemy = Thumper", new[] { 40, 30, 10 }, false)]
        [InlineData("FollowEnemy =  crawler \nFollowMultiplier = 1000", new[] { 4000, 3000, 10 }, false)]
        [InlineData("FollowEnemy = Ghost girl\nFallbackRarity = -4", new[] { 0, 0, 0 }, false)]
        [InlineData("FollowEnemy = Bracken\nFollowMultiplier = -2\nFallbackRarity = 20000", new[] { 0, 0, 9999 }, true)]
        [InlineData("FollowEnemy =\nRarity = 20000", new[] { 9999, 9999, 9999 }, false)]
        public void WeightsFollowTheSettings(string spawning, int[] weights, bool followsCurve)
        {
            // The settings are written under a [Spawning] section of the config before the mod
            // loads.
            GameScene s = TestGame.Start("[Spawning]\n" + spawning + "\n");
            // Registering again (scene reloads, the level refresh) keeps one entry per moon.
            Plugin.RegisterLevels(s.Round, true);
            s.Land(2);
            foreach (SelectableLevel level in s.Round.levels)
            {
                Assert.Single(Entries(level, MJAssets.Type));
                Assert.Single(Entries(level, MJAssets.ScType));
                Assert.Equal(Entries(level, MJAssets.Type)[0].rarity, Entries(level, MJAssets.ScType)[0].rarity);
            }
            // Worked cases: 3×2.5 = 7.5 becomes 8 and 56×2.5 = 140. Dine has no Bracken, so it
            // gets fallback 7. " crawler " matches the Thumper despite spaces and case (40×1000).
            // A missing enemy or negative multiplier gives 0, and 20000 is capped at 9999.
            Assert.Equal(weights, s.Round.levels.Select(l => Entries(l, MJAssets.Type)[0].rarity));
            // The Bracken's curve is shared only when the Bracken is followed and FollowTimeOfDay
            // is left on.
            Assert.Equal(followsCurve, MJAssets.Type.probabilityCurve == s.Bracken.probabilityCurve);
            Assert.Equal(spawning.Contains("Ghost girl"), TestGame.Log.Contains("FollowEnemy 'Ghost girl' was not found on any moon"));
        }
    }
}
