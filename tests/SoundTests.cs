/*
 * Builds new game folders with generated WAV files and copied sample audio, loads the mod into
 * them and checks how MJSounds sorts sounds into spotted, roam, chase music, stage show song,
 * Smooth Criminal line and Smooth Criminal show song. Results are read from its lists and from the
 * single "Sounds:" summary line in the log. Files come from both the plugin folder and the
 * JalmeNex config folder; the tests show that unreadable files are warned about and skipped, that
 * lists are ordered by name regardless of case, and that missing sounds get generated
 * placeholders.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JalmeNex.Tests
{
    // The user's sound files are found, sorted by their names and folders, and loaded.
    public class SoundTests
    {
        // A mono 16-bit WAV of a quiet tone.
        private static void Wav(string path, float seconds)
        {
            const int rate = 22050;
            // Sample count from the length, e.g. 0.5 s gives 11025 samples and 22050 data bytes.
            int n = (int)(seconds * rate);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray());
                // RIFF size is 36 header bytes plus the data bytes.
                w.Write(36 + n * 2);
                w.Write("WAVEfmt ".ToCharArray());
                w.Write(16);
                // PCM format 1 and one channel, then rate, byte rate rate × 2, block align 2 and
                // 16 bits per sample.
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write("data".ToCharArray());
                w.Write(n * 2);
                // A sine at amplitude 3000 of the 32767 a short allows, so the tone is quiet.
                for (int i = 0; i < n; i++) w.Write((short)(3000 * Math.Sin(i * 0.1)));
            }
        }

        private static string Plugins(string root, string file = "")
        {
            // With the default empty file the path is the folder itself.
            return Path.Combine(root, "BepInEx", "plugins", "JalmeNex", file);
        }

        private static string Config(string root, string file = "")
        {
            return Path.Combine(root, "BepInEx", "config", "JalmeNex", file);
        }

        // Loads the mod into the game folder and lets its runner load the sounds.
        private static void Load(string root)
        {
            TestGame.LoadMod(root);
            // One second of running gives the runner time to finish loading before the asserts.
            Engine.Run(1f);
        }

        private static string[] Names(System.Collections.Generic.IEnumerable<AudioClip> clips)
        {
            return clips.Select(c => c.name).ToArray();
        }

        [Fact]
        public void FilesInBothFoldersAreSortedAndLoaded()
        {
            string root = TestGame.NewFolder();
            Wav(Plugins(root, "Spotted_b.wav"), 0.5f);
            Wav(Plugins(root, "spotted_a.wav"), 0.3f);
            Wav(Plugins(root, "roam/hee.wav"), 0.7f);
            // A .wav that is not audio draws the warning; the .txt, though named spotted, is not
            // counted.
            File.WriteAllText(Plugins(root, "spotted_c.wav"), "not a sound");
            File.WriteAllText(Plugins(root, "readme.txt"), "spotted");
            Wav(Config(root, "smooth_line.wav"), 1.2f);
            Directory.CreateDirectory(Config(root, "Songs"));
            // chase.ogg and show.mp3 come from the test data folder; their lengths, 1.5 s and 2.6
            // s, appear in the summary.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "chase.ogg"), Config(root, "chase.ogg"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "show.mp3"), Config(root, "Songs/billie_jean.mp3"));
            Load(root);

            Assert.Contains("[Warning:  JalmeNex] Could not load sound 'spotted_c.wav': ", TestGame.Log);
            Assert.Contains("Sounds: 2 spotted, 1 roam, chase music 'chase' (1.5s), stage show song 'billie_jean' (2.6s), "
                            + "Smooth Criminal line 'smooth_line' (1.2s), Smooth Criminal show song missing.", TestGame.Log);
            // Sorted regardless of case; the 0.3 s length shows spotted_a was decoded, not just
            // listed.
            Assert.Equal(new[] { "spotted_a", "Spotted_b" }, Names(MJSounds.Spotted));
            Assert.Equal(0.3f, MJSounds.Spotted[0].length, 3);
            Assert.Equal(new[] { "hee" }, Names(MJSounds.Roam));
            Assert.False(MJSounds.UsingPlaceholderMusic);
            Assert.Equal(1.5f, MJSounds.Thriller.length, 2);
        }

        [Fact]
        public void WithoutFilesPlaceholdersAreMade()
        {
            Load(TestGame.NewFolder());
            Assert.Contains("Sounds: 0 spotted, 0 roam, chase music placeholder, stage show song missing, "
                            + "Smooth Criminal line missing, Smooth Criminal show song missing.", TestGame.Log);
            // With no files spotted and roam each get two generated clips, and the music is a
            // placeholder.
            Assert.Equal(new[] { "mj_placeholder_spotted_1", "mj_placeholder_spotted_2" }, Names(MJSounds.Spotted));
            Assert.Equal(new[] { "mj_placeholder_roam_1", "mj_placeholder_roam_2" }, Names(MJSounds.Roam));
            Assert.Equal("mj_placeholder_music", MJSounds.Thriller.name);
            Assert.True(MJSounds.UsingPlaceholderMusic);
            Assert.NotNull(MJSounds.Poof);
        }

        // The folder's name decides before the file's; names are matched by how they start, then
        // by what they contain; only audio files count.
        [Theory]
        [InlineData("Spot_1.wav", "1 spotted, 0 roam, chase music placeholder")]
        [InlineData("scare/chase_me.wav", "1 spotted, 0 roam, chase music placeholder")]
        [InlineData("ADLIB_7.wav", "0 spotted, 1 roam")]
        [InlineData("big_grunt.wav", "0 spotted, 1 roam")]
        [InlineData("i_was_spotted.wav", "1 spotted, 0 roam")]
        [InlineData("Music/anything.wav", "chase music 'anything'")]
        [InlineData("the_thriller_mix.wav", "chase music 'the_thriller_mix'")]
        [InlineData("stage/x.wav", "stage show song 'x'")]
        [InlineData("sc_show_final.wav", "stage show song missing, Smooth Criminal line missing, Smooth Criminal show song 'sc_show_final'")]
        [InlineData("my_steal.wav", "Smooth Criminal line 'my_steal'")]
        [InlineData("song.wav", "0 spotted, 0 roam, chase music placeholder, stage show song missing, Smooth Criminal line missing, Smooth Criminal show song missing")]
        [InlineData("spotted.flac", "0 spotted, 0 roam, chase music placeholder, stage show song missing, Smooth Criminal line missing, Smooth Criminal show song missing")]
        public void FilesAreSortedByNameAndFolder(string file, string summary)
        {
            string root = TestGame.NewFolder();
            Wav(Plugins(root, file), 0.4f);
            Load(root);
            // Only the one "Sounds:" line is checked; Single fails if there are none or two.
            Assert.Contains(summary, TestGame.Log.Split('\n').Single(l => l.Contains("] Sounds: ")));
        }

        // Lines keep the sorted order, the plugin's folder first; the first file wins a single
        // slot; one group of lines serves for both.
        [Fact]
        public void OrderAndFirstFileWin()
        {
            string root = TestGame.NewFolder();
            // Spot files in mixed case and order; chase files whose plugin names sort with Chase_1
            // first.
            Wav(Plugins(root, "spot_B.wav"), 0.4f);
            Wav(Plugins(root, "Spot_c.wav"), 0.4f);
            Wav(Plugins(root, "spot_a.wav"), 0.4f);
            Wav(Config(root, "spot_0.wav"), 0.4f);
            Wav(Plugins(root, "chase_2.wav"), 0.4f);
            Wav(Plugins(root, "Chase_1.wav"), 0.4f);
            Wav(Config(root, "chase_0.wav"), 0.4f);
            Load(root);
            // The plugin's files sorted (a, B, c) come before the config folder's spot_0; with no
            // roam files roam reuses the same list.
            Assert.Equal(new[] { "spot_a", "spot_B", "Spot_c", "spot_0" }, Names(MJSounds.Spotted));
            Assert.Equal(Names(MJSounds.Spotted), Names(MJSounds.Roam));
            // Chase_1 sorts first among the plugin's chase files and takes the single slot;
            // chase_0 from the config folder comes later.
            Assert.Equal("Chase_1", MJSounds.Thriller.name);
        }
    }
}
