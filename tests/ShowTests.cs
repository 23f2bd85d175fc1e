/*
 * Drives the two stage shows of MJShow through TestGame and Engine and checks what a taken player
 * goes through, then the rules the shows rest on: enemy targeting, release of stale entries, the
 * data loaders and the limb finder. Each test starts a fresh game from a config string, usually
 * lands on a moon, starts a show by a debug key or by MJShow.Begin, and moves time on with
 * Engine.Step or Engine.Run before asserting on the log, scene objects and player state. Scene
 * objects are looked up by name, so the checks depend on the names the show code gives its camera,
 * hint, lights and props. Log lines are matched as substrings of the log that builds up over the
 * test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using JalmeNex.Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace JalmeNex.Tests
{
    // The two stage shows and the taken player; then the rules they rest on.
    public class ShowTests
    {
        /// <summary>
        /// Config text that turns on state logging; a test needing more Debug keys splices them in
        /// after the section header, as the first test does with Replace.
        /// </summary>
        private const string Logged = "[Debug]\nLogStates = true\n";

        /// <summary>
        /// Gives the first live component of type T on a GameObject with that name, or null; with
        /// several matches the pick follows FindObjectsOfType order, so it suits names the scene
        /// holds once.
        /// </summary>
        private static T Find<T>(string name) where T : Component
        {
            return Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name);
        }

        private static int Count(string text)
        {
            // Counts literal, non-overlapping occurrences in the whole log so far; Regex.Escape
            // keeps dots and brackets in text from acting as pattern syntax.
            return Regex.Matches(TestGame.Log, Regex.Escape(text)).Count;
        }

        private static void Run(float seconds)
        {
            // Runs the game for the given seconds, passing 0.1 as the step argument so the show
            // timings below are resolved to about a tenth of a second.
            Engine.Run(seconds, 0.1f);
        }

        [Fact]
        public void BillieJeanShowTakesThePlayerAndKillsHimOnSpace()
        {
            // Debug Keys is added so F9 and F10 start shows; before landing F9 only shows a tip
            // and starts nothing.
            GameScene s = TestGame.Start(Logged.Replace("[Debug]\n", "[Debug]\nDebug Keys = true\n"));
            PlayerControllerB p = s.Player;
            Keyboard.current.Press(Key.F9);
            Engine.Step();
            Assert.Equal("JalmeNex: Land on a moon first.", HUDManager.Instance.lastTip);
            Assert.False(MJShow.Active);

            // After landing, F9 starts the Billie Jean show: the missing song is logged without
            // stopping it, and the player is taken with the axle dropped, every slot emptied, move
            // and look locked and his own listener off.
            s.Land(1);
            GrabbableObject axle = s.Hold("axle");
            Keyboard.current.Press(Key.F9);
            Engine.Step();
            Assert.Contains("Billie Jean stage built (", TestGame.Log);
            Assert.Contains("No song found for the Billie Jean show", TestGame.Log);
            Assert.Contains("Billie Jean stage show started for Player.", TestGame.Log);
            Assert.True(MJShow.IsTaken(p));
            Assert.False(axle.isHeld);
            Assert.All(p.ItemSlots, i => Assert.Null(i));
            Assert.True(p.disableMoveInput && p.disableLookInput);
            Assert.False(p.gameplayCamera.GetComponent<AudioListener>().enabled);

            // Each frame: the camera follows its track below the map, the sun is off, the hint fades in.
            Camera cam = Find<Camera>("JalmeNex_ShowCamera");
            Vector3 at = cam.transform.position;
            // The camera starts within 100 units of (2400, -900, 2400) and the hint fully
            // transparent; 3 s later the camera has moved and the hint's alpha is 0.9.
            Assert.True(Vector3.Distance(at, new Vector3(2400f, -900f, 2400f)) < 100f);
            Assert.Equal(0f, Find<TextMeshProUGUI>("Hint").color.a);
            Run(3f);
            Assert.NotEqual(at, cam.transform.position);
            Assert.False(TimeOfDay.Instance.sunDirect.enabled);
            Assert.Equal(0.9f, Find<TextMeshProUGUI>("Hint").color.a, 3);

            // A second show while one runs does nothing.
            Keyboard.current.Press(Key.F10);
            Engine.Step();
            // The F10 press adds no second "stage show started" line, so the running show was not
            // replaced.
            Assert.Equal(1, Count("stage show started"));

            // More than 3 s have passed, beyond the 2 s grace, so Space ends the show; within 0.6
            // s he is dead by Mauling with a body left, and his listener is back on.
            Keyboard.current.Press(Key.Space);
            Run(0.6f);
            Assert.True(p.isPlayerDead);
            Assert.Equal(CauseOfDeath.Mauling, p.causeOfDeath);
            Assert.NotNull(p.deadBody);
            Assert.Contains("Stage show ended.", TestGame.Log);
            Assert.False(MJShow.Active);
            Assert.True(p.gameplayCamera.GetComponent<AudioListener>().enabled);
            Assert.Empty(Engine.Exceptions);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SmoothCriminalShowHasItsCastAndLights(bool cast)
        {
            // StartAt 190 lies inside the Bracken's walk-on window; the bool turns the backup
            // dancers and the Bracken on or off together.
            GameScene s = TestGame.Start(Logged + "[Smooth Criminal Show]\nStartAt = 190\nHatSize = 2\n"
                                         + "BackupDancers = " + cast + "\nBrackenWalkOn = " + cast + "\n");
            s.Land(1);
            // Begin returns true when it takes the player; KindSC picks the Smooth Criminal show.
            Assert.True(MJShow.Begin(s.Player, Vector3.up, MJShow.KindSC));
            Engine.Step();
            Assert.Contains("Smooth Criminal show extras: curtain, 48 glow sticks.", TestGame.Log);
            // The curtain casts shadows of his model always and of 4 dancers' models only with the
            // cast.
            Assert.Contains("Curtain shadows: his model, " + (cast ? 4 : 0) + " dancers' models", TestGame.Log);
            Assert.Contains("Smooth Criminal stage show started for Player.", TestGame.Log);
            Assert.True(MJShow.IsTaken(s.Player));
            // One GrayHat per dancer, so 4 with the cast and 0 without.
            Transform[] hats = Object.FindObjectsOfType<Transform>().Where(t => t.name == "GrayHat").ToArray();
            Assert.Equal(cast ? 4 : 0, hats.Length);
            Assert.Equal(cast, Find<Transform>("Bracken") != null);
            if (cast)
            {
                // The crew model retargeted; the hat sized from its head and HatSize.
                Match m = Regex.Match(TestGame.Log, @"Stage copy of BackupDancer4: 22 bones, hips 'spine'.* r (\d\.\d+)");
                Assert.True(m.Success);
                // Invariant culture so the logged dot parses as a decimal point on any locale.
                float r = float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(hats[0].localScale.x, (r - 0.0006f) * 2.16f, (r + 0.0006f) * 2.16f);
            }

            // The Bracken walks on from 184.8 s to 197.8 s; the lamps dim from 262 s to 281 s.
            Light wash = Find<Light>("Wash");
            // Before the dimming the wash is at its full 2600.
            Assert.Equal(2600f, wash.intensity, 1);
            Run(9f);
            // 190 + 9 = 199 s, past the walk-on's end at 197.8 s, so the Bracken is gone.
            Assert.Null(Find<Transform>("Bracken"));
            Run(83f);
            // At 282 s the 262–281 s dim is complete: 2600 × (0.35 + 0.2925) = 2600 × 0.6425 =
            // 1670.5.
            Assert.Equal(2600f * (0.35f + 0.65f * 0.45f), wash.intensity, 1);
            Run(3f);
            // Three more seconds and the show ends by itself at the end of the dance, killing him
            // by Kicking.
            Assert.True(s.Player.isPlayerDead);
            Assert.Equal(CauseOfDeath.Kicking, s.Player.causeOfDeath);
            Assert.False(MJShow.Active);
            Assert.Empty(Engine.Exceptions);
        }

        // The fire at 195.4 s comes in every show, the second one too (its skip follows the new start).
        [Fact]
        public void EveryShowHasItsFire()
        {
            GameScene s = TestGame.Start("[Smooth Criminal Show]\nStartAt = 190\n");
            for (int show = 0; show < 2; show++)
            {
                // Each pass leaves the ship phase and lands again, so the second show begins from
                // a fresh landing.
                s.Round.inShipPhase = false;
                s.Land(1);
                Assert.True(MJShow.Begin(s.Player, Vector3.up, MJShow.KindSC));
                Run(6f);
                // Six seconds after StartAt 190 is 196 s, past the fire at 195.4 s, so exactly one
                // MJFire exists.
                Assert.Single(Object.FindObjectsOfType<MJFire>());
                Run(3f);
                // Entering the ship phase ends the show within one step; the second pass then
                // checks that its fire comes again.
                s.Round.inShipPhase = true;
                Engine.Step();
                Assert.False(MJShow.Active);
            }
        }

        // A hat part destroyed while the dancers cast curtain shadows: left out, the show goes on.
        [Fact]
        public void ShowGoesOnWithoutADestroyedHatPart()
        {
            GameScene s = TestGame.Start("[Smooth Criminal Show]\nStartAt = 40\n");
            s.Land(1);
            Assert.True(MJShow.Begin(s.Player, Vector3.up, MJShow.KindSC));
            Run(1f);
            // Destroy takes effect at the end of the frame, so the following 2 s run with the
            // hat's child gone; the show must stay active and log no failure.
            Object.Destroy(Find<Transform>("GrayHat").GetChild(0).gameObject);
            Run(2f);
            Assert.True(MJShow.Active);
            Assert.DoesNotContain("Stage show failed", TestGame.Log);
        }

        [Fact]
        public void TakenPlayerIsNoTargetUntilTheShowEnds()
        {
            GameScene s = TestGame.Start(Logged);
            s.Land(1);
            EnemyAI bracken = s.Spawn("Flowerman");
            // A spawned Flowerman can target him before the show; one frame after Begin he is no
            // longer targetable.
            Assert.True(bracken.PlayerIsTargetable(s.Player));
            Assert.True(MJShow.Begin(s.Player, Vector3.up));
            Engine.Step();
            Assert.False(bracken.PlayerIsTargetable(s.Player));

            // The round ends while he watches: the show ends without a kill and he is a target again.
            s.Round.inShipPhase = true;
            Engine.Step();
            Assert.False(MJShow.Active);
            Assert.False(s.Player.isPlayerDead);
            Assert.True(bracken.PlayerIsTargetable(s.Player));
        }

        // Ends by key only after the 2 s grace (SPACE or the game's Jump action), else at the end of
        // the dance (StartAt is kept 20 s before it); the body is left as LeaveBody says.
        [Theory]
        [InlineData("Space", true)]
        [InlineData("Jump", false)]
        [InlineData(null, true)]
        public void ShowEndsByKeyAfterGraceOrAtTheEndOfTheDance(string key, bool leaveBody)
        {
            // Timeline: the press at 0 s falls inside the grace and is ignored; a second press at
            // 2 s ends the show within 0.7 s; with no key it is still on at 20.1 s and over by
            // 20.7 s.
            GameScene s = TestGame.Start("[Stage Show]\nStartAt = 9999\nLeaveBody = " + leaveBody + "\n");
            s.Land(1);
            MJShow.Begin(s.Player, Vector3.up);
            Action press = () =>
            {
                // With key null press does nothing, so that case only waits for the end of the
                // dance.
                if (key == "Space") Keyboard.current.Press(Key.Space);
                // Jump is pressed through the game's input action, not the keyboard, so the action
                // binding path is covered too.
                if (key == "Jump") IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump").Press();
            };
            press();
            Run(2f);
            Assert.True(MJShow.Active);
            press();
            Run(0.7f);
            Assert.Equal(key == null, MJShow.Active);
            Run(17.4f);
            Assert.Equal(key == null, MJShow.Active);
            Run(0.6f);
            Assert.False(MJShow.Active);
            Assert.True(s.Player.isPlayerDead);
            // A body is left only when LeaveBody is true.
            Assert.Equal(leaveBody, s.Player.deadBody != null);
        }

        // Another player's entry: his body hidden while taken; released when he dies (his dead body
        // left to the game) or after 400 s (his body shown again).
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StaleEntriesAreReleased(bool dies)
        {
            GameScene s = TestGame.Start();
            // The second player slot is activated and marked controlled so ApplyTaken has a live
            // player to act on.
            PlayerControllerB other = s.Round.allPlayerScripts[1];
            other.gameObject.SetActive(true);
            other.isPlayerControlled = true;
            // Marks the player at index 1 taken, which hides his model and username.
            MJShow.ApplyTaken(1, true);
            Assert.True(MJShow.IsTaken(other));
            Assert.False(other.thisPlayerModel.enabled);
            Assert.False(other.usernameCanvas.enabled);
            if (dies) other.isPlayerDead = true;
            // When he dies, 1 s is enough for the release and his name returns; alive, at 399 s
            // the entry is still held and the name still hidden, and 2 s more crosses 400 s.
            Engine.Run(dies ? 1f : 399f, 0.5f);
            Assert.Equal(dies, other.usernameCanvas.enabled);
            Assert.Equal(!dies, MJShow.IsTaken(other));
            Engine.Run(2f, 0.5f);
            Assert.False(MJShow.IsTaken(other));
            Assert.True(other.usernameCanvas.enabled);
            // A dead player's model stays off, left to the game; a living one's model is shown
            // again.
            Assert.Equal(!dies, other.thisPlayerModel.enabled);
        }

        // The shipped data loads; a bad magic, count or index makes the loader give null.
        [Theory]
        [InlineData("show_dance.bin", 0, 0, 4)]
        [InlineData("show_dance.bin", 4, 1, 4)]
        [InlineData("sc_show_d1.bin", 12, 16, 4)]
        [InlineData("show_cam.bin", 0, 0, 4)]
        [InlineData("show_cam.bin", 8, 0x3F000000, 4)]
        [InlineData("stage.bin", 4, 300, 4)]
        [InlineData("stage.bin", 124, 0, 4)]
        [InlineData("sc_hat.bin", 8, 2000, 4)]
        [InlineData("head.bin", 0, 0, 1)]
        [InlineData("head.bin", 4, 0, 4)]
        [InlineData("head.bin", 63, 200, 1)]
        [InlineData("head.bin", 2552, 0xFFFF, 2)]
        public void LoadersRejectBadData(string res, int offset, int value, int size)
        {
            byte[] data;
            // The data files are embedded in the Plugin assembly under the "JalmeNex." prefix.
            using (Stream st = typeof(Plugin).Assembly.GetManifestResourceStream("JalmeNex." + res))
            {
                data = new byte[st.Length];
                st.ReadExactly(data);
            }
            // The resource name picks the loader: head to HeadMesh, cam to CamTrack, dance or _d1
            // to DanceClip, anything else to StageData.
            Func<byte[], object> load = res.StartsWith("head") ? b => HeadMesh.Load(new MemoryStream(b))
                : res.Contains("cam") ? b => CamTrack.Load(new MemoryStream(b))
                : res.Contains("dance") || res.Contains("_d1") ? b => DanceClip.Load(new MemoryStream(b))
                : (Func<byte[], object>)(b => StageData.Load(new MemoryStream(b)));
            // The untouched data must load; a clone is passed so the array corrupted next is not
            // the one handed to this load.
            Assert.NotNull(load((byte[])data.Clone()));
            // Writes value little-endian over size bytes at offset, e.g. offset 8, value
            // 0x3F000000, size 4 puts 00 00 00 3F in bytes 8 to 11.
            for (int i = 0; i < size; i++) data[offset + i] = (byte)(value >> (8 * i));
            // Each corrupted case must make the loader return null; an exception instead would
            // fail the test.
            Assert.Null(load(data));
        }

        // The game's humanoid rig: feet, legs, hips, arms and head are found by RetargetCore.
        [Fact]
        public void RetargetFindsAHumanoidsLimbs()
        {
            Engine.Reset();
            SkinnedMeshRenderer smr = Humanoid.Build(new GameObject("Crew").transform, "Model", 1.8f);
            Transform[] bones = smr.bones;
            string[] names = bones.Select(b => b.name).ToArray();
            // The root's parent is outside the bone array, so IndexOf gives it -1.
            int[] parents = bones.Select(b => Array.IndexOf(bones, b.parent)).ToArray();
            RetargetCore c = RetargetCore.Analyze(names, parents, bones.Select(b => b.position).ToArray(),
                                                  bones.Select(b => b.rotation).ToArray());
            // On failure c.error becomes the assertion message.
            Assert.True(c.Ok, c.error);
            Func<int[], string> chain = ix => string.Join("/", ix.Select(i => names[i]));
            Assert.Equal("thigh.L/shin.L/foot.L", chain(c.legL));
            Assert.Equal("thigh.R/shin.R/foot.R", chain(c.legR));
            Assert.Equal("upper_arm.L/forearm.L/hand.L", chain(c.armL));
            Assert.Equal("upper_arm.R/forearm.R/hand.R", chain(c.armR));
            // The hips are found at the bone named spine.
            Assert.Equal(new[] { "spine", "head" }, new[] { names[c.hips], names[c.head] });

            // With only the first five bones Analyze reports failure and the count in its error
            // rather than throwing.
            RetargetCore few = RetargetCore.Analyze(names.Take(5).ToArray(), parents.Take(5).ToArray(),
                                                    new Vector3[5], new Quaternion[5]);
            Assert.False(few.Ok);
            Assert.Equal("only 5 bones", few.error);
        }
    }
}
