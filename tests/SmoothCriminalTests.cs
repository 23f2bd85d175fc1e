/*
 * Spawns SmoothCriminalAI into a landed game and checks its states (wander, chase, dance, gone,
 * raid) against time, player health, item flags and log lines, and also its private rules, reached
 * by reflection. Landed seeds Unity's random generator with 1 so each run sees the same choices,
 * turns state logging on and sets ShipRaidChance to 0, which a test's own config line can set
 * again. Spawn waits one frame so the AI has started before a test reads ScState. Call and Field
 * reach members by name, so renaming one in SmoothCriminalAI breaks these tests at run time, not
 * at compile time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using JalmeNex.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JalmeNex.Tests
{
    // The Smooth Criminal, spawned the game's way in the stand-in game.
    public class SmoothCriminalTests
    {
        /// <summary>
        /// Matches static and instance members, public or not; Call passes null as the target for
        /// the static ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static object Call(object ai, string name, params object[] args)
        {
            // GetMethod finds by name only, so an overloaded name would throw
            // AmbiguousMatchException; Invoke wraps any exception from the method in
            // TargetInvocationException.
            return typeof(SmoothCriminalAI).GetMethod(name, Any).Invoke(ai, args);
        }

        private static T Field<T>(SmoothCriminalAI ai, string name)
        {
            return (T)typeof(SmoothCriminalAI).GetField(name, Any).GetValue(ai);
        }

        // A landed game with the player inside, no raids unless the config says; config lines go
        // into the [Smooth Criminal] section unless they name another.
        private static GameScene Landed(string config = "")
        {
            UnityEngine.Random.InitState(1);
            // ShipRaidChance = 0 comes before config, so the raid test's own ShipRaidChance line
            // follows it in the same section.
            GameScene s = TestGame.Start("[Debug]\nLogStates = true\n[Smooth Criminal]\nShipRaidChance = 0\n" + config);
            s.Land(1);
            s.Goto(new Vector3(10f, 0f, 10f));
            Engine.Step();
            return s;
        }

        private static SmoothCriminalAI Spawn(GameScene s)
        {
            SmoothCriminalAI ai = (SmoothCriminalAI)s.Spawn("Smooth");
            Engine.Step();
            return ai;
        }

        private static GrabbableObject Scrap(GameScene s, string name)
        {
            // The first scrap whose item name contains name; First throws if there is none.
            return s.Scrap.First(g => g.itemProperties.itemName.Contains(name));
        }

        [Fact]
        public void RobsDancesVanishesWithASpinKickAndTurnsUpElsewhere()
        {
            // DanceStart 3 starts his dance clip at least 3 s in, as the danceTime check below
            // shows.
            GameScene s = Landed("DanceStart = 3\n");
            GrabbableObject axle = s.Hold("axle");
            SmoothCriminalAI ai = Spawn(s);
            Assert.Equal(SmoothCriminalAI.StWander, ai.ScState);
            // Speeds per state: 4.5 wandering, 7 chasing.
            Assert.Equal(4.5f, ai.agent.speed);

            Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StChase, 60f));
            Assert.Equal(7f, ai.agent.speed);
            Assert.Contains("Smooth Criminal -> Chasing (Player)", TestGame.Log);

            Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StDance, 30f));
            // The catch costs 20 health, 100 to 80, and takes the axle from slot 0; the axle is
            // then held by the enemy, not the player, and cannot be grabbed.
            Assert.Contains("Smooth Criminal took Large axle from Player (20 damage).", TestGame.Log);
            Assert.Equal(80, s.Player.health);
            Assert.Null(s.Player.ItemSlots[0]);
            Assert.True(axle.isHeldByEnemy && !axle.isHeld && !axle.grabbable);
            MJAnimator anim = ai.GetComponent<MJAnimator>();
            Engine.Step();
            Assert.Equal(Anim.Dance, anim.Mode);
            Assert.NotNull(anim.clip);
            Assert.Same(Plugin.ScDance, anim.clip);
            Assert.True(anim.danceTime >= 3f);

            // No line loaded: he dances 4.5 s, then vanishes in smoke with a spin kick.
            float danced = Time.time;
            // Sounds are recorded from the AudioSource.Played event; the handler is removed in
            // finally so a failed wait does not leave it attached.
            List<string> sounds = new List<string>();
            Action<AudioSource, AudioClip, bool> heard = (src, clip, once) => sounds.Add(src.name + ":" + clip.name);
            AudioSource.Played += heard;
            try
            {
                Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StGone, 10f));
            }
            finally
            {
                AudioSource.Played -= heard;
            }
            // With no line loaded the dance lasts about 4.5 s, checked within 4.4 to 4.8 s.
            Assert.InRange(Time.time - danced, 4.4f, 4.8f);
            // The spin kick costs 25 more: 80 to 55.
            Assert.Equal(55, s.Player.health);
            Assert.Contains("JalmeNex_Smoke:mj_poof", sounds);
            Assert.False(axle.GetComponent<Renderer>().enabled);

            // VanishTime later he turns up elsewhere and wanders on, the loot still hidden on him.
            Vector3 left = ai.transform.position;
            Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StWander, 3f));
            // He turns up more than 10 units from where he vanished.
            Assert.True(Vector3.Distance(left, ai.transform.position) > 10f);
            Assert.True(axle.isHeldByEnemy);
            Assert.Contains("Smooth Criminal -> Gone", TestGame.Log);
        }

        [Fact]
        public void APlayerWhoDroppedHisThingsIsRobbedOfThemAnyway()
        {
            GameScene s = Landed();
            GrabbableObject axle = s.Hold("axle");
            SmoothCriminalAI ai = Spawn(s);
            Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StChase, 60f));
            // The axle is dropped during the chase and the player moves to (14, 0, 6); the chase
            // still ends in a dance, with the axle taken and the 20 damage dealt.
            s.Player.DiscardHeldObject();
            s.Goto(new Vector3(14f, 0f, 6f));
            Assert.True(TestGame.RunUntil(() => ai.ScState != SmoothCriminalAI.StChase, 30f));
            Assert.Equal(SmoothCriminalAI.StDance, ai.ScState);
            Assert.True(axle.isHeldByEnemy);
            Assert.Equal(80, s.Player.health);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AHitWhileHeDancesMakesHimDropTheFreshLoot(bool hitDrops)
        {
            // Config bools are written in lower case.
            GameScene s = Landed("HitMakesHimDrop = " + hitDrops.ToString().ToLower() + "\n");
            GrabbableObject axle = s.Hold("axle");
            SmoothCriminalAI ai = Spawn(s);
            Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StDance, 60f));
            Engine.Run(1f);
            // Looks at his chest, 1.5 units up, one second into the dance; Hit returns the enemy
            // it struck.
            s.Look(ai.transform.position + Vector3.up * 1.5f);
            Assert.Same(ai, s.Hit());
            // The hit sends him Gone at once; the freshly taken axle is dropped and grabbable only
            // with HitMakesHimDrop on.
            Assert.Equal(SmoothCriminalAI.StGone, ai.ScState);
            Engine.Run(1f);
            Assert.Equal(!hitDrops, axle.isHeldByEnemy);
            Assert.Equal(hitDrops, axle.grabbable);
        }

        [Theory]
        [InlineData("spawned", true, false, false)]
        [InlineData("unspawned", false, false, false)]
        [InlineData("ragdoll", false, false, false)]
        [InlineData("ship", true, false, true)]
        [InlineData("ship clipboard", true, true, false)]
        [InlineData("ship sticky note", true, true, false)]
        [InlineData("ship held", true, false, false)]
        [InlineData("ship not grabbable", true, false, false)]
        public void WhatCountsAsLoot(string kind, bool stealable, bool excluded, bool raidOk)
        {
            GameScene s = Landed();
            GameObject go = new GameObject("Thing");
            go.AddComponent<NetworkObject>();
            // A bare item by kind: ragdoll uses RagdollGrabbableObject, unspawned skips Spawn,
            // names with clipboard or sticky give the excluded item names, ship sets isInShipRoom.
            GrabbableObject g = kind == "ragdoll" ? go.AddComponent<RagdollGrabbableObject>() : go.AddComponent<GrabbableObject>();
            g.itemProperties = ScriptableObject.CreateInstance<Item>();
            g.itemProperties.itemName = kind.Contains("clipboard") ? "Clipboard" : kind.Contains("sticky") ? "Sticky note" : "Toy robot";
            if (kind != "unspawned") g.NetworkObject.Spawn();
            g.isInShipRoom = kind.StartsWith("ship");
            g.isHeld = kind.Contains("held");
            g.grabbable = !kind.Contains("not grabbable");
            // Only spawned, non-ragdoll items are stealable; only Clipboard and Sticky note are
            // excluded; a raid accepts only the plain ship item, not one held, ungrabbable or
            // excluded.
            Assert.Equal(stealable, (bool)Call(null, "Stealable", g));
            Assert.Equal(excluded, (bool)Call(null, "Excluded", g));
            Assert.Equal(raidOk, (bool)Call(null, "RaidItemOk", g));
        }

        /// <summary>
        /// Rows: 100 − 20 leaves 80; 30 − 25 kills with FinishLowHealth on and otherwise leaves 5;
        /// 20 and 15 against 20 kill either way because the damage reaches the health.
        /// </summary>
        [Theory]
        [InlineData(100, 20, true, false, 80)]
        [InlineData(30, 25, true, true, 0)]
        [InlineData(30, 25, false, false, 5)]
        [InlineData(20, 20, false, true, 0)]
        [InlineData(15, 20, false, true, 0)]
        public void WouldKillAndHurt(int health, int damage, bool finishLow, bool kills, int left)
        {
            GameScene s = Landed("FinishLowHealth = " + finishLow.ToString().ToLower() + "\n");
            s.Player.health = health;
            // criticallyInjured is cleared so every row starts from an uninjured player.
            s.Player.criticallyInjured = false;
            Assert.Equal(kills, (bool)Call(null, "WouldKill", s.Player, damage));
            // A killing hit skips the game's "first hit leaves 5 HP" rule.
            Call(null, "Hurt", s.Player, damage, CauseOfDeath.Bludgeoning, Vector3.zero);
            Assert.Equal(kills, s.Player.isPlayerDead);
            Assert.Equal(left, s.Player.health);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AKillingCatchSendsThePlayerToHisShow(bool showOn)
        {
            // The show section follows the base config, so Enabled applies to the Smooth Criminal
            // show.
            GameScene s = Landed("[Smooth Criminal Show]\nEnabled = " + showOn.ToString().ToLower() + "\n");
            s.Hold("axle");
            // Health 25 makes the catch a killing one in both rows.
            s.Player.health = 25;
            SmoothCriminalAI ai = Spawn(s);
            Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StDance, 60f));
            // With the show on MJShow.Begin(p, push, 1) takes him; with it off the hit kills.
            Assert.Equal(showOn, MJShow.Active);
            Assert.Equal(!showOn, s.Player.isPlayerDead);
            Assert.Equal(showOn, TestGame.Log.Contains("Smooth Criminal stage show started for Player."));
            if (!showOn) Assert.Equal(CauseOfDeath.Bludgeoning, s.Player.causeOfDeath);
        }

        [Theory]
        [InlineData("held")]
        [InlineData("pocketed")]
        [InlineData("off-hand")]
        public void TakesItemsFromSlotsAndTheHand(string where)
        {
            GameScene s = Landed();
            GrabbableObject axle = s.Hold("axle");
            GrabbableObject gold = s.Hold("gold");
            // Holding axle then gold fills slots 0 and 1 with gold in hand: pocketed takes the
            // axle, held takes the gold, off-hand moves the gold into ItemOnlySlot first.
            GrabbableObject item = where == "pocketed" ? axle : gold;
            if (where == "off-hand")
            {
                s.Player.ItemSlots[1] = null;
                s.Player.ItemOnlySlot = gold;
            }
            float weight = s.Player.carryWeight;
            Call(null, "TakeFromPlayer", s.Player, item);
            Assert.DoesNotContain(item, s.Player.ItemSlots);
            Assert.Null(s.Player.ItemOnlySlot);
            Assert.True(!item.isHeld && !item.isPocketed && item.playerHeldBy == null);
            // Carry weight falls by the item's weight less 1, e.g. a weight of 1.2 lowers it by
            // 0.2.
            Assert.Equal(weight - (item.itemProperties.weight - 1f), s.Player.carryWeight, 3);
            // Only when the pocketed axle is taken does the gold stay in hand.
            Assert.Equal(where == "pocketed", s.Player.currentlyHeldObjectServer == gold);
            Assert.Equal(where == "pocketed", s.Player.isHoldingObject);
            if (where != "off-hand") Assert.False(HUDManager.Instance.itemSlotIcons[where == "pocketed" ? 0 : 1].enabled);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StolenItemsAreDroppedWhereHeDies(bool atShip)
        {
            GameScene s = Landed();
            SmoothCriminalAI ai = Spawn(s);
            GrabbableObject axle = Scrap(s, "axle"), bell = Scrap(s, "bell");
            // The bell leaves the ship, both items go into his stash, and only the axle is
            // concealed with its renderer off.
            Call(null, "TakeFromShip", bell);
            Call(ai, "Pocket", axle);
            Call(ai, "Pocket", bell);
            Call(null, "Conceal", axle);
            Engine.Step();
            Assert.True(axle.isHeldByEnemy && !axle.GetComponent<Renderer>().enabled && !bell.isInShipRoom);
            if (atShip)
            {
                // The agent is disabled so the move sticks; he is put 2 units from ShipSpot with
                // the private atShip flag set.
                ai.agent.enabled = false;
                ai.transform.position = GameScene.ShipSpot + new Vector3(2f, 0f, 0f);
                typeof(SmoothCriminalAI).GetField("atShip", Any).SetValue(ai, true);
            }
            Vector3 died = ai.transform.position;

            // Health hits kill him (every hit costs at least 1).
            for (int i = 0; i < 4 && !ai.isEnemyDead; i++)
            {
                ai.HitEnemy(4, null, true, -1);
            }
            Assert.True(ai.isEnemyDead);
            Engine.Run(1f);
            foreach (GrabbableObject g in new[] { axle, bell })
            {
                Assert.True(!g.isHeldByEnemy && g.grabbable && g.GetComponent<Renderer>().enabled);
                // Loot drops under the elevator at the ship and under propsContainer elsewhere,
                // flagged to match, within 1.5 units of where he died horizontally and at height
                // 0.
                Assert.Same(atShip ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer, g.transform.parent);
                Assert.Equal(atShip, g.isInShipRoom);
                Assert.Equal(!atShip, g.isInFactory);
                Assert.InRange(Vector3.Distance(new Vector3(g.transform.position.x, 0f, g.transform.position.z), died), 0f, 1.5f);
                Assert.Equal(0f, g.transform.position.y, 2);
            }
            // The private stash is empty after the drop.
            Assert.Empty(Field<List<GrabbableObject>>(ai, "stash"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AHitMarksThePlayerForRevenge(bool stunned)
        {
            GameScene s = Landed("RevengeDelay = 12\n");
            SmoothCriminalAI ai = Spawn(s);
            // A positive stunNormalizedTimer makes him stunned when hit.
            ai.stunNormalizedTimer = stunned ? 5f : 0f;
            ai.HitEnemy(1, s.Player, true, -1);
            // A force-1 hit records the player's client id in marked and lowers enemyHP to 3,
            // stunned or not.
            Assert.Contains((int)s.Player.playerClientId, Field<HashSet<int>>(ai, "marked"));
            Assert.Equal(3, ai.enemyHP);
            if (stunned)
            {
                // Stunned: no vanish, but the grudge stays.
                Assert.Equal(SmoothCriminalAI.StWander, ai.ScState);
                return;
            }
            Assert.Equal(SmoothCriminalAI.StGone, ai.ScState);
            float hit = Time.time;

            // He comes back about RevengeDelay later and hunts the player, who carries nothing.
            Assert.True(TestGame.RunUntil(() => ai.ScState == SmoothCriminalAI.StChase, 30f));
            // He returns within RevengeDelay ±25%, 9 to 15 s, plus 0.5 s of slack.
            Assert.InRange(Time.time - hit, 12f * 0.75f, 12f * 1.25f + 0.5f);
            Assert.True(Field<bool>(ai, "revenge"));
            Assert.True(TestGame.RunUntil(() => s.Player.health < 100, 30f));
            // The revenge attack costs 45, 100 to 55, though the player carries nothing; the mark
            // is then cleared.
            Assert.Equal(55, s.Player.health);
            Assert.Empty(Field<HashSet<int>>(ai, "marked"));
        }

        [Theory]
        [InlineData(1f)]
        [InlineData(0f)]
        public void ShipRaidChanceDecidesARaidOnceAMinute(float chance)
        {
            // Debug Keys enables F7; the chance is written as 1 or 0.
            GameScene s = Landed("ShipRaidChance = " + chance + "\n[Debug]\nDebug Keys = true\n");
            Keyboard.current.Press(Key.F7);
            Engine.Step();
            // Two steps let the spawn and its first frame run before Single demands exactly one
            // AI.
            Engine.Step();
            SmoothCriminalAI ai = UnityEngine.Object.FindObjectsOfType<SmoothCriminalAI>().Single();
            Assert.Contains("The Smooth Criminal is somewhere nearby.", TestGame.Log);
            GrabbableObject bell = Scrap(s, "bell");

            // 75 s covers at least one once-a-minute raid roll, so chance 1 must raid and take the
            // ship's bell while chance 0 never does.
            Engine.Run(75f);
            Assert.Equal(chance > 0f, TestGame.Log.Contains("Smooth Criminal -> Raiding"));
            Assert.Equal(chance > 0f, TestGame.Log.Contains("Smooth Criminal took Brass bell from the ship."));
            Assert.Equal(chance > 0f, bell.isHeldByEnemy);
            Assert.Equal(chance == 0f, bell.isInShipRoom);
        }
    }
}
