/*
 * Drives MichaelJacksonAI through test scenes: roaming between AI nodes with ad-lib voice lines,
 * stalking and peeking from cover, fleeing when a look is held on him, Nerve choosing flee or
 * chase, chase delay and speed curve, the catch with damage, death or the stage show, losing
 * sight, hits and stun, and the F8 debug spawn. Start loads the given config and lands, and Spawn
 * adds him; private members are reached through Call and Set by reflection. Sounds are watched
 * through the static AudioSource.Played event, which each test unhooks in a finally block so later
 * tests are not fed by an old handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using JalmeNex.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace JalmeNex.Tests
{
    // Michael Jackson the stalker, spawned the game's way in the stand-in game.
    public class MichaelTests
    {
        /// <summary>
        /// LogStates is on so state changes reach TestGame.Log, where tests look for lines like
        /// "State -&gt; Stalking"; '|' stands for a line break so one-line InlineData strings can
        /// hold several config lines.
        /// </summary>
        private static GameScene Start(string config = "")
        {
            GameScene s = TestGame.Start("[Debug]\nLogStates = true\n" + config.Replace("|", "\n"));
            s.Land(1);
            Engine.Step();
            return s;
        }

        // Spawned at an AI node while the player is out at the ship; he has crawled out of the vent.
        private static MichaelJacksonAI Spawn(GameScene s)
        {
            s.Goto(GameScene.ShipSpot);
            MichaelJacksonAI mj = (MichaelJacksonAI)s.Spawn("Michael");
            // One second and a bit of game time passes before he is handed back.
            Engine.Run(1.1f);
            return mj;
        }

        private static object Call(object o, string method, params object[] args)
        {
            // A Type argument means a static non-public method invoked with no instance; anything
            // else means an instance non-public method on the object's runtime type. A wrong name
            // gives a null MethodInfo and fails at Invoke.
            MethodInfo m = o as Type != null
                ? ((Type)o).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)
                : o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            return m.Invoke(o as Type != null ? null : o, args);
        }

        private static void Set(object o, string field, object value)
        {
            // GetField on the runtime type with NonPublic does not return private fields declared
            // on a base class, so the field must be declared on MichaelJacksonAI itself.
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
        }

        private static Vector3 Head(MichaelJacksonAI mj)
        {
            // His head point: feet position plus LeanWorld (non-zero while peeking, as the test
            // below checks) plus EyeHeight upward, so looks aimed here follow his lean.
            return mj.transform.position + mj.LeanWorld + Vector3.up * MichaelJacksonAI.EyeHeight;
        }

        private static float EyeGlow(MichaelJacksonAI mj)
        {
            // Reads the property block for material index 1 of his first skinned mesh and returns
            // the red channel of _EmissiveColor; peeking is expected to give 2.5.
            MaterialPropertyBlock eyes = new MaterialPropertyBlock();
            mj.GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(eyes, 1);
            return eyes.GetColor("_EmissiveColor").r;
        }

        [Fact]
        public void SpawnedHeRoamsStalksPeeksAndFleesWhenSpotted()
        {
            // Ad-libs every 2 to 3 seconds and a 3 second flee keep the waits below short.
            GameScene s = Start("[Behaviour]|RoamAdlibMinSeconds = 2|RoamAdlibMaxSeconds = 3|FleeDuration = 3");
            List<string> played = new List<string>();
            // Each entry is "source:clip@time" so the time can be parsed back after '@'.
            Action<AudioSource, AudioClip, bool> heard = (src, clip, once) => played.Add(src.name + ":" + clip.name + "@" + Time.time);
            AudioSource.Played += heard;
            try
            {
                MichaelJacksonAI mj = Spawn(s);
                // Roaming: from AI node to AI node, with his ad-libs now and then.
                HashSet<Vector3> nodes = new HashSet<Vector3>();
                foreach (GameObject n in GameObject.FindGameObjectsWithTag("AINode")) nodes.Add(n.transform.position);
                HashSet<Vector3> walkedTo = new HashSet<Vector3>();
                // The condition is always false, so this runs the full 20 seconds, recording his
                // destination every step; the set drops repeats.
                TestGame.RunUntil(() => false, 20f, () => walkedTo.Add(mj.destination));
                Assert.Equal(MichaelJacksonAI.StRoam, mj.MjState);
                // At least two distinct destinations, and every one of them is an AI node
                // position.
                Assert.True(walkedTo.Count >= 2 && nodes.IsSupersetOf(walkedTo));
                List<float> adlibs = played.FindAll(p => p.StartsWith("FarVoice:mj_placeholder_roam")).ConvertAll(p => float.Parse(p.Split('@')[1]));
                Assert.True(adlibs.Count >= 2);
                // The next one comes the clip's length (under 1 s) plus 2..3 s after the last.
                for (int i = 1; i < adlibs.Count; i++) Assert.InRange(adlibs[i] - adlibs[i - 1], 2f, 4.1f);

                // The player comes in close by, past the divider's end, looking away: he stalks,
                // hides behind the divider and peeks out round its corner.
                mj.agent.Warp(new Vector3(21f, 0f, 11f));
                s.Goto(new Vector3(24f, 0f, 8f));
                // The player looks away from him, so he is not spotted while closing in.
                s.Look(new Vector3(30f, 1.6f, 2f));
                Assert.True(TestGame.RunUntil(() => mj.MjState == MichaelJacksonAI.StStalk, 2f));
                Assert.Contains("State -> Stalking (target Player)", TestGame.Log);
                Assert.True(TestGame.RunUntil(() => mj.Peeking, 10f));
                Engine.Run(1f);
                MJAnimator anim = mj.GetComponent<MJAnimator>();
                Assert.Equal(Anim.Peek, anim.Mode);
                Assert.NotEqual(Vector3.zero, mj.LeanWorld);
                Assert.Same(s.Player.gameplayCamera.transform, anim.lookTarget);
                // The third argument is decimal places, so the glow must be 2.5 to two places.
                Assert.Equal(2.5f, EyeGlow(mj), 2);
                // A line from 1.5 m up his body to the player's camera must hit scene geometry.
                Assert.True(Physics.Linecast(mj.transform.position + Vector3.up * 1.5f, s.Player.gameplayCamera.transform.position,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore), "his body is behind cover");

                // Held in view: he startles, cries and moonwalks away, then roams again.
                Assert.True(TestGame.RunUntil(() => mj.MjState == MichaelJacksonAI.StFlee, 3f, () => s.Look(Head(mj))));
                Assert.Contains("Scared off 1 of 3 times.", TestGame.Log);
                Assert.Contains(played, p => p.StartsWith("Voice:mj_placeholder_spotted"));
                // One step into the flee the animator is in Startle; a second later it is Moonwalk
                // with agent speed 7.5.
                Engine.Step();
                Assert.Equal(Anim.Startle, anim.Mode);
                Engine.Run(1f);
                Assert.Equal(Anim.Moonwalk, anim.Mode);
                Assert.Equal(7.5f, mj.agent.speed);
                // FleeDuration is 3 here, so he must be roaming again within 3 seconds.
                Assert.True(TestGame.RunUntil(() => mj.MjState == MichaelJacksonAI.StRoam, 3f));
            }
            finally
            {
                AudioSource.Played -= heard;
            }
        }

        // He stalks the player, who stands `distance` ahead of him in the open; with StalkSpeed 0 he stays put.
        private static MichaelJacksonAI StalkInTheOpen(GameScene s, float distance)
        {
            // Puts him at (45, 0, 37) facing -z and the player `distance` straight ahead at
            // smaller z, then calls EnterStalk directly so no approach is needed.
            MichaelJacksonAI mj = Spawn(s);
            mj.agent.Warp(new Vector3(45f, 0f, 37f));
            mj.transform.rotation = Quaternion.LookRotation(Vector3.back);
            s.Goto(new Vector3(45f, 0f, 37f - distance));
            Call(mj, "EnterStalk", s.Player);
            return mj;
        }

        private static void LookAtHim(GameScene s, MichaelJacksonAI mj, float offsetDegrees)
        {
            Vector3 cam = s.Player.gameplayCamera.transform.position;
            // Turns the camera-to-head direction by offsetDegrees about the vertical axis, so the
            // offset is the horizontal angle between the look and his head.
            s.Look(cam + Quaternion.Euler(0f, offsetDegrees, 0f) * (Head(mj) - cam));
        }

        /// <summary>
        /// The first case meets all three limits: 10° is inside 27, 12 m is inside 30, and 1.3 s is
        /// past 1 s; each other case breaks exactly one.
        /// </summary>
        [Theory]
        [InlineData(10f, 12f, 1.3f, true)]
        [InlineData(10f, 12f, 0.7f, false)]   // not held for SpotHoldTime (1 s)
        [InlineData(40f, 12f, 2f, false)]     // outside SpotViewAngle (27)
        [InlineData(10f, 34f, 2f, false)]     // beyond SpotDistance (30)
        public void HeIsSpottedOnlyByALookHeldOnHim(float offset, float distance, float seconds, bool spotted)
        {
            GameScene s = Start("[Behaviour]|StalkSpeed = 0");
            MichaelJacksonAI mj = StalkInTheOpen(s, distance);
            // The condition is always false, so the look is held for the whole `seconds`;
            // StalkSpeed 0 keeps the distance fixed meanwhile.
            TestGame.RunUntil(() => false, seconds, () => LookAtHim(s, mj, offset));
            Assert.Equal(spotted ? MichaelJacksonAI.StFlee : MichaelJacksonAI.StStalk, mj.MjState);
        }

        [Theory]
        [InlineData(2, "FFCC")]
        [InlineData(0, "CCCC")]
        [InlineData(-1, "FFFF")]
        public void NerveDecidesWhenBeingSpottedStartsTheChase(int nerve, string expected)
        {
            // Health 20 keeps him alive through four hits. Nerve 2 gives two flees then chases, 0
            // chases at once, and -1 never chases.
            GameScene s = Start("[Behaviour]|Health = 20|Nerve = " + nerve);
            MichaelJacksonAI mj = StalkInTheOpen(s, 2f);
            string got = "";
            for (int i = 0; i < expected.Length; i++)
            {
                // Back to roaming before each hit, so the hit lands outside flee and chase and
                // counts as being spotted.
                Call(mj, "EnterRoam", 0f);
                // A hit outside flee and chase counts as being spotted.
                Assert.Same(mj, s.Hit());
                // '?' marks any other state and makes the comparison fail.
                got += mj.MjState == MichaelJacksonAI.StChase ? "C" : mj.MjState == MichaelJacksonAI.StFlee ? "F" : "?";
            }
            Assert.Equal(expected, got);
            // timesFled matches the F count in each expected string: 2, 0 or 4.
            Assert.Equal(nerve == 0 ? 0 : nerve < 0 ? 4 : 2, (int)mj.GetType().GetField("timesFled", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mj));
        }

        [Theory]
        [InlineData(0, 8f)]
        [InlineData(1, 8f)]
        [InlineData(2, 6f)]
        [InlineData(3, 4f)]
        [InlineData(9, 3f)]
        public void ChaseDelayShrinksByTheStepEachCatchButNotBelowTheMinimum(int timesCaught, float delay)
        {
            // With these settings the expected delay is 8 for no catch or one catch, then 2 less
            // for each further catch, floored at 3: 9 catches would give 8 - 16 = -8, which is
            // held at 3.
            GameScene s = Start("[Behaviour]|ChaseDelay = 8|ChaseDelayStep = 2|ChaseDelayMinimum = 3");
            MichaelJacksonAI mj = Spawn(s);
            Set(mj, "timesCaught", timesCaught);
            Assert.Equal(delay, (float)Call(mj, "CurrentChaseDelay"), 3);
        }

        [Theory]
        [InlineData(0f, 0.5f)]
        [InlineData(7.5f, 0.75f)]
        [InlineData(17.5f, 1.55f)]
        [InlineData(30f, 2.3f)]
        [InlineData(60f, 2.5f)]
        public void ChaseSpeedFollowsTheCurve(float age, float factor)
        {
            // Points are (age, factor) pairs. Ages below 5 hold 0.5 and ages past 35 hold 2.5;
            // between points it is linear: 7.5 gives 0.75, 17.5 gives 1 + 0.5 × 1.1 = 1.55, and 30
            // gives 2.1 + 0.5 × 0.4 = 2.3.
            Plugin.ChaseSpeedPoints = new[] { 5f, 0.5f, 10f, 1f, 25f, 2.1f, 35f, 2.5f };
            Assert.Equal(factor, (float)Call(typeof(MichaelJacksonAI), "SpeedFactor", age), 3);
        }

        // Watched unnoticed for ChaseDelay, he dances on the spot with the target held, then runs
        // at the curve's multiple of the player's speed and catches him.
        [Theory]
        [InlineData(30, false)]
        [InlineData(100, false)]
        [InlineData(100, true)]
        public void WatchedUnnoticedHeChasesAndCatches(int damage, bool stageShow)
        {
            // StalkSpeed 0 keeps him in place, so only the 2 s ChaseDelay starts the chase; then a
            // 3 s freeze precedes the run.
            GameScene s = Start("[Behaviour]|StalkSpeed = 0|ChaseDelay = 2|ChaseFreezeTime = 3|ContactDamage = " + damage
                                + "|[Stage Show]|Enabled = " + stageShow.ToString().ToLowerInvariant());
            List<string> played = new List<string>();
            Action<AudioSource, AudioClip, bool> heard = (src, clip, once) => played.Add(src.name + ":" + clip.name);
            AudioSource.Played += heard;
            try
            {
                MichaelJacksonAI mj = StalkInTheOpen(s, 8f);
                // Vector3.back points away from him (he stands at larger z), so he watches
                // unnoticed.
                s.Look(s.Player.gameplayCamera.transform.position + Vector3.back);
                // 2.5 s gives half a second past ChaseDelay for the switch.
                Assert.True(TestGame.RunUntil(() => mj.MjState == MichaelJacksonAI.StChase, 2.5f));
                Assert.Contains("State -> Chasing (target Player)", TestGame.Log);
                Vector3 at = mj.transform.position;
                // Two seconds into the 3 second freeze: dancing on the spot, player input locked,
                // the camera turned to within 20° of his head, and the music playing.
                Engine.Run(2f);
                Assert.Equal(Anim.Dance, mj.GetComponent<MJAnimator>().Mode);
                Assert.Equal(at, mj.transform.position);
                Assert.True(s.Player.disableMoveInput && s.Player.disableLookInput);
                Vector3 cam = s.Player.gameplayCamera.transform.position;
                Assert.True(Vector3.Angle(s.Player.gameplayCamera.transform.forward, Head(mj) - cam) < 20f, "the target is made to look at him");
                Assert.Contains("Music:mj_placeholder_music", played);
                // By 3.2 s the freeze is over: input is back and his speed is the player's
                // movementSpeed times 0.5, the curve's factor at this early chase age.
                Engine.Run(1.2f);
                Assert.False(s.Player.disableMoveInput);
                Assert.Equal(s.Player.movementSpeed * 0.5f, mj.agent.speed, 2);
                // Runs until the touch either hurts the player or takes him to the show.
                Assert.True(TestGame.RunUntil(() => s.Player.health < 100 || MJShow.IsTaken(s.Player), 6f));
                if (damage < 100)
                {
                    // ContactDamage 30 from 100 health leaves 70.
                    Assert.Equal(70, s.Player.health);
                    Assert.False(s.Player.isPlayerDead);
                }
                else if (!stageShow)
                {
                    Assert.True(s.Player.isPlayerDead);
                    Assert.Equal(CauseOfDeath.Mauling, s.Player.causeOfDeath);
                }
                else
                {
                    // The killing touch goes to MJShow.Begin: the player is taken to the show.
                    Assert.True(MJShow.IsTaken(s.Player));
                    Assert.False(s.Player.isPlayerDead);
                }
            }
            finally
            {
                AudioSource.Played -= heard;
            }
        }

        // Out of his sight the chase ends after ChaseLoseSightTime, plus the step for each chase after the first.
        [Fact]
        public void LosingSightEndsTheChaseLaterEachTime()
        {
            // A 0:0 curve gives speed factor 0, so he never closes the 10 m gap and only losing
            // sight can end each chase.
            GameScene s = Start("[Behaviour]|ChaseSpeedCurve = 0:0|ChaseFreezeTime = 1|ChaseLoseSightTime = 1|ChaseLoseSightStep = 2");
            MichaelJacksonAI mj = Spawn(s);
            mj.agent.Warp(new Vector3(30f, 0f, 5f));
            s.Goto(new Vector3(30f, 0f, 15f));
            foreach (float ends in new[] { 2.2f, 4.2f })
            {
                Call(mj, "EnterChase", s.Player);
                // Each chase must last at least ends - 0.2 s and be back to roaming within 0.4 s
                // more; the two windows lie 2 s apart, matching ChaseLoseSightStep.
                Assert.False(TestGame.RunUntil(() => mj.MjState != MichaelJacksonAI.StChase, ends - 0.2f));
                Assert.True(TestGame.RunUntil(() => mj.MjState == MichaelJacksonAI.StRoam, 0.4f));
            }
        }

        [Fact]
        public void HitsTakeHisHealthAndStunHoldsHimStill()
        {
            GameScene s = Start("[Behaviour]|Health = 3");
            List<string> played = new List<string>();
            Action<AudioSource, AudioClip, bool> heard = (src, clip, once) => played.Add(src.name + ":" + clip.name);
            AudioSource.Played += heard;
            try
            {
                MichaelJacksonAI mj = StalkInTheOpen(s, 2f);
                // Roaming with the stun timer at 1 he must keep still for half a second, with
                // agent speed 0 and the Stunned animation.
                Call(mj, "EnterRoam", 0f);
                mj.stunNormalizedTimer = 1f;
                Vector3 at = mj.transform.position;
                Engine.Run(0.5f);
                Assert.Equal(at, mj.transform.position);
                Assert.Equal(0f, mj.agent.speed);
                Assert.Equal(Anim.Stunned, mj.GetComponent<MJAnimator>().Mode);
                // Total time passes 1 s before the hits begin.
                Engine.Run(0.6f);

                // Each hit takes one of the 3 HP and sends him fleeing; the step between hits lets
                // each take effect.
                s.Hit();
                Assert.Equal(2, mj.enemyHP);
                Assert.Equal(MichaelJacksonAI.StFlee, mj.MjState);
                Engine.Step();
                s.Hit();
                Assert.Equal(1, mj.enemyHP);
                Assert.Equal(MichaelJacksonAI.StFlee, mj.MjState);
                Engine.Step();
                // Cleared so only the sound of the killing hit is left: one Voice play of dieSFX.
                played.Clear();
                s.Hit();
                Assert.True(mj.isEnemyDead);
                Assert.Contains("He is dead.", TestGame.Log);
                Assert.Equal(new[] { "Voice:" + mj.dieSFX.name }, played.ToArray());
            }
            finally
            {
                AudioSource.Played -= heard;
            }
        }

        // F8 with Debug Keys on: the host, landed, gets him at a node about 18 m away.
        [Theory]
        [InlineData(true, true, false, "He is somewhere nearby.")]
        [InlineData(false, true, false, null)]
        [InlineData(true, false, false, "Land on a moon first.")]
        [InlineData(true, true, true, "Only the host can spawn him.")]
        public void DebugKeySpawnsHimForTheLandedHost(bool debugKeys, bool landed, bool client, string tip)
        {
            // Debug Keys is set per case; the no-debug-keys case expects no tip at all.
            GameScene s = TestGame.Start("[Debug]\nDebug Keys = " + debugKeys.ToString().ToLowerInvariant() + "\n");
            if (landed) s.Land(1);
            s.Goto(new Vector3(30f, 0f, 2f));
            if (client)
            {
                NetworkManager peer = new GameObject("Client").AddComponent<NetworkManager>();
                peer.StartClient(1);
                NetworkManager.Singleton = peer;
            }
            Engine.Step();
            // F8 is pressed, then two steps let the key be read and the spawn happen.
            Keyboard.current.Press(Key.F8);
            Engine.Step();
            Engine.Step();
            MichaelJacksonAI[] spawned = UnityEngine.Object.FindObjectsOfType<MichaelJacksonAI>();
            // Tips carry the "JalmeNex: " prefix; null means none was shown.
            Assert.Equal(tip == null ? null : "JalmeNex: " + tip, HUDManager.Instance.lastTip);
            Assert.Equal(tip == "He is somewhere nearby." ? 1 : 0, spawned.Length);
            if (spawned.Length == 1)
            {
                Vector3 at = spawned[0].transform.position;
                // Spawned 13 to 23 m from the player, and a line from 2 m up at his spot to the
                // camera must be blocked, so he starts out of sight.
                Assert.InRange(Vector3.Distance(at, s.Player.transform.position), 13f, 23f);
                Assert.True(Physics.Linecast(at + Vector3.up * 2f, s.Player.gameplayCamera.transform.position,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore), "out of the player's sight");
            }
        }
    }
}
