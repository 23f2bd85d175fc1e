/*
 * Sets up the mod when the game loads it. Awake binds every configuration entry, updates old
 * damage defaults once, reads the embedded dance, head and texture resources, applies the Harmony
 * patches, and creates a hidden persistent object that hosts Runner and MJShow. ParseSpeedCurve
 * turns the chase speed setting into the flat ChaseSpeedPoints array, so it must run after
 * ChaseSpeedCurve is bound. RegisterLevels uses the bound spawn settings and the enemy types in
 * MJAssets to write spawn weights, counts and time-of-day curves onto every moon's inside enemy
 * list. Runner loads sounds from disk and, when debug keys are on, polls the keyboard to spawn
 * either enemy or start a stage show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace JalmeNex
{
    /// <summary>
    /// BepInEx reads the three constants below to identify and version the plugin.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "JalmeNex";
        public const string Name = "JalmeNex";
        public const string Version = "2.5.5";

        /// <summary>
        /// Assigned at the start of Awake, so everything that logs through it must run after Awake
        /// has begun.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Folder holding the loaded dll. LoadSounds compares it with the plugins folder to decide
        /// where the sound files should be.
        /// </summary>
        internal static string PluginDir;

        /// <summary>
        /// Null when the embedded resource is absent or fails to parse. The warning logged in that
        /// case says a built-in fallback dance is used instead.
        /// </summary>
        internal static DanceClip Dance;
        /// <summary>
        /// Set to null if anything in the head loading block throws. HeadAtlas holds the raw JPEG
        /// bytes as they were embedded.
        /// </summary>
        internal static HeadMesh Head;
        internal static byte[] HeadAtlas;

        /// <summary>
        /// Loaded the same way as Dance, but in its own try block, so a failure here does not
        /// affect the first dance or the head.
        /// </summary>
        internal static DanceClip ScDance;
        internal static byte[] HeadAtlasSc;

        // === config ===
        internal static ConfigEntry<int> Rarity;
        /// <summary>
        /// Every entry is a static field, so other code can read the current value at any time.
        /// ChaseSpeedCurve is the exception: its text is only turned into numbers once, by
        /// ParseSpeedCurve in Awake.
        /// </summary>
        internal static ConfigEntry<int> MaxCount;
        internal static ConfigEntry<int> Health;
        internal static ConfigEntry<float> PowerLevel;
        internal static ConfigEntry<float> FollowMultiplier;
        internal static ConfigEntry<string> FollowEnemy;
        internal static ConfigEntry<int> FallbackRarity;
        internal static ConfigEntry<bool> FollowTimeOfDay;
        internal static ConfigEntry<float> SpotAngle;
        internal static ConfigEntry<float> SpotDistance;
        internal static ConfigEntry<float> SightRange;
        internal static ConfigEntry<float> PeekOvershoot;
        internal static ConfigEntry<float> SpotHoldTime;
        internal static ConfigEntry<int> Nerve;
        internal static ConfigEntry<float> RoamSpeed;
        internal static ConfigEntry<float> StalkSpeed;
        internal static ConfigEntry<float> FleeSpeed;
        internal static ConfigEntry<float> FleeDuration;
        internal static ConfigEntry<float> ChaseDelay;
        internal static ConfigEntry<float> ChaseDelayStep;
        internal static ConfigEntry<float> ChaseDelayMinimum;
        internal static ConfigEntry<float> ChaseLoseSight;
        internal static ConfigEntry<float> ChaseLoseSightStep;
        internal static ConfigEntry<float> ChaseFreezeTime;
        internal static ConfigEntry<string> ChaseSpeedCurve;
        internal static ConfigEntry<int> ContactDamage;
        internal static ConfigEntry<float> RoamAdlibMin;
        internal static ConfigEntry<float> RoamAdlibMax;
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<float> MusicVolume;
        internal static ConfigEntry<float> MusicDistance;
        internal static ConfigEntry<float> MusicStartOffset;
        internal static ConfigEntry<float> DanceStartOffset;
        internal static ConfigEntry<float> EyeGlow;
        internal static ConfigEntry<bool> StageShow;
        internal static ConfigEntry<bool> ShowLeaveBody;
        internal static ConfigEntry<float> ShowVolume;
        internal static ConfigEntry<float> ShowStart;
        internal static ConfigEntry<float> ShowSongOffset;
        internal static ConfigEntry<float> StageScale;
        internal static ConfigEntry<float> ShowPerformerGlow;
        internal static ConfigEntry<float> ShowLampBrightness;

        internal static ConfigEntry<bool> ScEnabled;
        internal static ConfigEntry<bool> ScHitDrops;
        internal static ConfigEntry<bool> ScFinishLow;
        internal static ConfigEntry<int> ScHealth;
        internal static ConfigEntry<float> ScWalkSpeed;
        internal static ConfigEntry<float> ScChaseSpeed;
        internal static ConfigEntry<float> ScSightRange;
        internal static ConfigEntry<float> ScGiveUpTime;
        internal static ConfigEntry<float> ScShipRaidChance;
        internal static ConfigEntry<float> ScGoneTime;
        internal static ConfigEntry<float> ScVolume;
        internal static ConfigEntry<float> ScDanceStart;
        internal static ConfigEntry<float> ScSpinRadius;
        internal static ConfigEntry<float> ScRevengeDelay;
        internal static ConfigEntry<int> ScStealDamage;
        internal static ConfigEntry<int> ScRevengeDamage;
        internal static ConfigEntry<int> ScSpinDamage;
        internal static ConfigEntry<bool> ScShowEnabled;
        internal static ConfigEntry<bool> ScShowBackups;
        internal static ConfigEntry<bool> ScShowBracken;
        internal static ConfigEntry<float> ScShowVolume;
        internal static ConfigEntry<float> ScShowStart;
        internal static ConfigEntry<float> ScShowSongOffset;
        internal static ConfigEntry<float> ScShowBackupGlow;
        internal static ConfigEntry<float> ScShowHatSize;
        internal static ConfigEntry<string> SpawnKey;
        internal static ConfigEntry<string> ShowKey;
        internal static ConfigEntry<string> ScSpawnKey;
        internal static ConfigEntry<string> ScShowKey;
        internal static ConfigEntry<bool> LogStates;
        internal static ConfigEntry<bool> DebugKeys;

        /// <summary>
        /// The order matters: config entries are bound before anything reads them, resources are
        /// loaded before the runner exists, and patches are applied before the runner objects are
        /// created.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Empty or whitespace means RegisterLevels ignores the follow settings and uses Rarity
            // on every moon.
            FollowEnemy = Config.Bind("Spawning", "FollowEnemy", "Bracken",
                "He copies this monster's spawn weight on each moon, so he is as common as it is there. The Bracken is rare on the starter moons and common on Vow, March, Rend and Titan. Use the monster's scan name or the game's internal name. Leave empty to use Rarity on every moon instead.");
            FollowMultiplier = Config.Bind("Spawning", "FollowMultiplier", 1f,
                "His weight is the followed monster's weight times this (2 = twice as common as it, 0.5 = half).");
            FollowTimeOfDay = Config.Bind("Spawning", "FollowTimeOfDay", true,
                "Also copy how the followed monster's chance changes through the day. Off = he is equally likely at any hour.");
            FallbackRarity = Config.Bind("Spawning", "FallbackRarity", 10,
                "His spawn weight on moons where the followed monster does not spawn at all.");
            Rarity = Config.Bind("Spawning", "Rarity", 50,
                "Only used when FollowEnemy is empty: his spawn weight on every moon (other inside enemies are mostly 10-100). 0 = never spawns naturally.");
            MaxCount = Config.Bind("Spawning", "MaxCount", 1,
                "How many can be alive at once.");
            PowerLevel = Config.Bind("Spawning", "PowerLevel", 2f,
                "How much of the moon's inside enemy budget he uses.");

            SpotAngle = Config.Bind("Behaviour", "SpotViewAngle", 27f,
                "How close to the centre of a player's view (degrees) he must be to count as spotted. Smaller = you have to look at him more directly.");
            SpotDistance = Config.Bind("Behaviour", "SpotDistance", 30f,
                "Beyond this distance, looking at him does not count as spotting him - and his time spent watching does not count towards an attack either.");
            SightRange = Config.Bind("Behaviour", "SightRange", 70f,
                "How far away he can notice a player and keep watching them while stalking.");
            PeekOvershoot = Config.Bind("Behaviour", "PeekOvershoot", 0.3f,
                "How far past the corner he leans when peeking (0 = just an eye, 0.4 = head and shoulder).");
            SpotHoldTime = Config.Bind("Behaviour", "SpotHoldTime", 1f,
                "Seconds a player must keep looking at him before it counts as spotting him. Looking away loses the progress quickly, and each player has to manage it on their own.");
            // Only the value is stored here. Its meanings of 0 and -1 come from the description
            // text.
            Nerve = Config.Bind("Behaviour", "Nerve", 3,
                "How many times being spotted (or hit) scares him off. Once that is used up, spotting him starts the chase on whoever spotted him instead. 0 = he never runs away, -1 = he always does.");
            RoamSpeed = Config.Bind("Behaviour", "RoamSpeed", 4f, "Walking speed while roaming.");
            StalkSpeed = Config.Bind("Behaviour", "StalkSpeed", 5.5f, "Sneaking speed while stalking.");
            FleeSpeed = Config.Bind("Behaviour", "FleeSpeed", 7.5f, "Moonwalk speed after being spotted.");
            FleeDuration = Config.Bind("Behaviour", "FleeDuration", 10f, "Seconds he moonwalks away after being spotted.");
            ChaseDelay = Config.Bind("Behaviour", "ChaseDelay", 8f,
                "Seconds he must watch players unnoticed, from within SpotDistance, before the chase starts. With several players there he goes for the one facing furthest away from him.");
            ChaseDelayStep = Config.Bind("Behaviour", "ChaseDelayStep", 2f,
                "Each further time he is caught stalking, ChaseDelay gets this many seconds shorter.");
            ChaseDelayMinimum = Config.Bind("Behaviour", "ChaseDelayMinimum", 2f,
                "ChaseDelay never drops below this. 0 lets him attack the moment he sees a lone player.");
            ChaseLoseSight = Config.Bind("Behaviour", "ChaseLoseSightTime", 12f,
                "A chase ends once he has gone this many seconds without seeing the player (or they die or leave the building).");
            ChaseLoseSightStep = Config.Bind("Behaviour", "ChaseLoseSightStep", 12f,
                "Added to ChaseLoseSightTime for every chase after his first.");
            ChaseFreezeTime = Config.Bind("Behaviour", "ChaseFreezeTime", 5f,
                "Seconds at the start of a chase during which he dances on the spot and his target cannot move or look away.");
            ChaseSpeedCurve = Config.Bind("Behaviour", "ChaseSpeedCurve",
                "5:0.5, 10:1.0, 25:2.1, 35:2.5",
                "His chase speed over time, as 'seconds since the chase began : multiple of the player's walking speed'. Sprinting is about 2.25. He holds the last value from then on.");
            // Called straight after ChaseSpeedCurve is bound because it reads that entry's value.
            // If parsing fails, ChaseSpeedPoints keeps its field initializer, which matches the
            // default text.
            ParseSpeedCurve();
            ContactDamage = Config.Bind("Behaviour", "ContactDamage", 100,
                "Damage when he catches a player during a chase. 100 or more kills outright (with the stage show on, a killing touch starts the show instead).");
            Health = Config.Bind("Behaviour", "Health", 10,
                "Hits he takes before dying. A shovel swing is 1.");
            RoamAdlibMin = Config.Bind("Behaviour", "RoamAdlibMinSeconds", 10f,
                "Shortest pause between ad-libs while roaming (counted from the end of the last one).");
            RoamAdlibMax = Config.Bind("Behaviour", "RoamAdlibMaxSeconds", 24f,
                "Longest pause between ad-libs while roaming.");
            VoiceVolume = Config.Bind("Audio", "VoiceVolume", 1f, "Volume of his ad-libs (0-1).");
            MusicVolume = Config.Bind("Audio", "MusicVolume", 0.85f, "Volume of the chase music (0-1).");
            MusicDistance = Config.Bind("Audio", "MusicDistance", 45f, "How far away the chase music can be heard.");
            MusicStartOffset = Config.Bind("Audio", "MusicStartOffset", 0f,
                "Seconds into the music file where playback starts each chase.");
            // Only the offset is stored here. The clip length and pacing come from the description
            // text.
            DanceStartOffset = Config.Bind("Audio", "DanceStartOffset", 6.5f,
                "Seconds into the dance (127 s long, loops) where it starts each chase. The first 6.5 s are a slow zombie shuffle. If your music is the track the dance was made for, set this to 0, or set MusicStartOffset to the same value, to keep them in step.");
            EyeGlow = Config.Bind("Visual", "EyeGlow", 2.5f,
                "How brightly his eyes shine while he is stalking. 0 turns the glow off.");

            StageShow = Config.Bind("Stage Show", "Enabled", true,
                "When he catches a player, that player is sent to a stage to watch him perform. They die when the show ends or when they press SPACE. Off = he kills on contact as before.");
            ShowVolume = Config.Bind("Stage Show", "SongVolume", 0.9f, "Volume of the stage show's song (0-1).");
            ShowStart = Config.Bind("Stage Show", "StartAt", 4f,
                "Seconds into the performance where the show begins. The supplied dance has him walk on and pose for 7 seconds before the music starts; 4 skips most of the wait.");
            ShowSongOffset = Config.Bind("Stage Show", "SongOffset", 0f,
                "Seconds to shift the song against the dance and camera, if you swap in a different recording. Positive = the song runs ahead.");
            StageScale = Config.Bind("Stage Show", "StageScale", 0.8f,
                "Size of the stage relative to the dancer. 1 is the stage file's own size, which is enormous next to him; smaller shows more of it in each shot.");
            ShowLeaveBody = Config.Bind("Stage Show", "LeaveBody", true,
                "Whether the caught player's body is left where he caught them once the show is over.");
            ShowPerformerGlow = Config.Bind("Stage Show", "PerformerGlow", 0.45f,
                "How much he is lit regardless of the stage lamps (0 = lamps only). Raise it if he looks too dark on your setup.");
            ShowLampBrightness = Config.Bind("Stage Show", "LampBrightness", 1f,
                "Brightness of the stage lamps that follow him.");

            ScEnabled = Config.Bind("Smooth Criminal", "Enabled", true,
                "The second Michael: the Smooth Criminal thief in the white suit. He uses the same spawn weights as the original (the [Spawning] section). Off = he never spawns.");
            ScHealth = Config.Bind("Smooth Criminal", "Health", 4,
                "Hits he takes before dying. 4 = he survives three shovel hits. Every hit also makes him vanish, unless he is stunned.");
            ScWalkSpeed = Config.Bind("Smooth Criminal", "WalkSpeed", 4.5f,
                "Speed while wandering the halls.");
            ScChaseSpeed = Config.Bind("Smooth Criminal", "ChaseSpeed", 7f,
                "Speed while chasing someone (players walk at about 4.6 and sprint at about 10; carrying heavy things slows them down).");
            ScSightRange = Config.Bind("Smooth Criminal", "SightRange", 40f,
                "How far away he notices someone carrying something.");
            ScGiveUpTime = Config.Bind("Smooth Criminal", "GiveUpTime", 8f,
                "Seconds out of his sight before he gives up a chase.");
            ScShipRaidChance = Config.Bind("Smooth Criminal", "ShipRaidChance", 0.25f,
                "Chance (0-1) each time he vanishes, and once a minute while wandering, that he turns up in the ship to steal something lying there instead.");
            ScHitDrops = Config.Bind("Smooth Criminal", "HitMakesHimDrop", true,
                "Hitting him while he dances with something he just took makes him drop it as he vanishes.");
            ScStealDamage = Config.Bind("Smooth Criminal", "StealDamage", 20,
                "Damage when he catches someone and robs them (also when they dropped their things to get away - he takes them anyway).");
            ScRevengeDamage = Config.Bind("Smooth Criminal", "RevengeDamage", 45,
                "Hitting him marks you: later he turns up near you, hunts you without giving up, and kicks you for this much (instead of StealDamage) as well as robbing you.");
            ScRevengeDelay = Config.Bind("Smooth Criminal", "RevengeDelay", 12f,
                "Roughly how many seconds after being hit he comes back for whoever hit him.");
            ScSpinDamage = Config.Bind("Smooth Criminal", "SpinKickDamage", 25,
                "Damage from the spin kick he vanishes with after a dance, to anyone standing too close.");
            ScFinishLow = Config.Bind("Smooth Criminal", "FinishLowHealth", true,
                "A hit from him that would leave you critically injured (under 10 HP) finishes you instead (with his show on, you are sent to it). Either way his hits skip the game's rule that a first hit under 50 damage always leaves you alive at 5 HP.");
            ScSpinRadius = Config.Bind("Smooth Criminal", "SpinKickRadius", 2.5f,
                "How close (metres) you have to be to get caught by the spin kick.");
            ScGoneTime = Config.Bind("Smooth Criminal", "VanishTime", 2f,
                "Seconds he stays gone after vanishing before he turns up elsewhere.");
            ScVolume = Config.Bind("Smooth Criminal", "Volume", 1f,
                "Volume of his voice line and the smoke puffs (0-1).");
            ScDanceStart = Config.Bind("Smooth Criminal", "DanceStart", 0f,
                "Seconds into his dance (27 s long) where it starts each time. He only dances for as long as his voice line lasts.");
            ScShowEnabled = Config.Bind("Smooth Criminal Show", "Enabled", true,
                "When one of his hits would kill you, you are sent to his own stage show instead (Smooth Criminal, with four backup dancers and a Bracken walk-on) and die when it ends or when you press SPACE. Off = his hits simply kill.");
            ScShowVolume = Config.Bind("Smooth Criminal Show", "SongVolume", 0.9f, "Volume of the show's song (0-1).");
            ScShowStart = Config.Bind("Smooth Criminal Show", "StartAt", 0f,
                "Seconds into the performance where the show begins. The band comes in at about 37 s and the full lights at 55 s; before that he poses in the dark behind the line of dancers.");
            ScShowSongOffset = Config.Bind("Smooth Criminal Show", "SongOffset", 0f,
                "Seconds to shift the song against the dance and camera, if you swap in a different recording. Positive = the song runs ahead.");
            ScShowBackups = Config.Bind("Smooth Criminal Show", "BackupDancers", true,
                "Show the four backup dancers (crew members in the default suit with gray hats).");
            ScShowBracken = Config.Bind("Smooth Criminal Show", "BrackenWalkOn", true,
                "Show the Bracken that walks on from the wings near the end.");
            ScShowBackupGlow = Config.Bind("Smooth Criminal Show", "BackupGlow", 0.35f,
                "How much the backup dancers and the Bracken are lit regardless of the stage lamps (0 = lamps only).");
            ScShowHatSize = Config.Bind("Smooth Criminal Show", "HatSize", 1f,
                "Size of the backup dancers' gray hats, if they sit too tight or too loose on the helmets.");

            DebugKeys = Config.Bind("Debug", "Debug Keys", false,
                "Turns on the testing keys below (F8 / F7: spawn him / the Smooth Criminal, F9 / F10: go straight to the stage show / the Smooth Criminal's show). Off = the keys do nothing.");
            SpawnKey = Config.Bind("Debug", "SpawnKey", "F8",
                "Host only: press while landed on a moon to spawn him inside the facility. Set to None to disable.");
            ScSpawnKey = Config.Bind("Debug", "SmoothCriminalSpawnKey", "F7",
                "Host only: press while landed on a moon to spawn the Smooth Criminal inside the facility. Set to None to disable.");
            ShowKey = Config.Bind("Debug", "StageShowKey", "F9",
                "Press while landed on a moon to be sent to the stage show straight away, exactly as if he had just caught you (so you die when it ends). For trying the show out. Set to None to disable.");
            ScShowKey = Config.Bind("Debug", "SmoothCriminalShowKey", "F10",
                "Press while landed on a moon to be sent to the Smooth Criminal's stage show straight away, as if his hit had just killed you (so you die when it ends). For trying the show out. Set to None to disable.");
            LogStates = Config.Bind("Debug", "LogStates", false,
                "Write his state changes to the log.");

            // Configs written by an older version of this mod keep their old
            // defaults in their config file, so one after an update would
            // silently override the new defaults made here. Each listed change
            // is applied exactly once; a value the user has set since then is
            // left alone.
            ConfigEntry<int> configVersion = Config.Bind("Debug", "ConfigVersion", 0,
                "Used by the mod to update old default values once after an update. Leave it alone.");
            // Runs only while the stored version is below 240. Each damage value is replaced only
            // if it still equals the old default. For example, a StealDamage of 15 becomes 20, but
            // one the user set to 18 stays 18. Writing 240 afterwards means the next launch skips
            // this block.
            if (configVersion.Value < 240)
            {
                if (ScStealDamage.Value == 15) ScStealDamage.Value = 20;
                if (ScRevengeDamage.Value == 40) ScRevengeDamage.Value = 45;
                if (ScSpinDamage.Value == 20) ScSpinDamage.Value = 25;
                configVersion.Value = 240;
            }

            // GetManifestResourceStream returns null when no resource has that name, so a missing
            // file leaves Dance null without throwing. An exception from DanceClip.Load is caught,
            // Dance is reset to null, and loading continues.
            try
            {
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("JalmeNex.dance.bin"))
                    if (s != null) Dance = DanceClip.Load(s);
                if (Dance != null) Log.LogInfo("Dance loaded (" + Dance.Length.ToString("0") + " s).");
                else Log.LogWarning("Dance clip missing; using the built in fallback dance.");
            }
            catch (Exception ex) { Dance = null; Log.LogWarning("Could not load the dance clip: " + ex.Message); }

            // The mesh and its texture are loaded together. An exception from either one clears
            // Head, and the warning fires if either piece is still missing.
            try
            {
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("JalmeNex.head.bin"))
                    if (s != null) Head = HeadMesh.Load(s);
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("JalmeNex.head_atlas.jpg"))
                    if (s != null)
                    {
                        // The JPEG is copied through a MemoryStream so it is kept as a byte array
                        // after the resource stream is disposed.
                        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); HeadAtlas = ms.ToArray(); }
                    }
                if (Head == null || HeadAtlas == null) Log.LogWarning("Head model missing; using the built in head.");
            }
            catch (Exception ex) { Head = null; Log.LogWarning("Could not load the head model: " + ex.Message); }

            // The Smooth Criminal's dance and head texture share one try block, so an exception
            // while reading the texture also clears ScDance.
            try
            {
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("JalmeNex.sc_dance.bin"))
                    if (s != null) ScDance = DanceClip.Load(s);
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream("JalmeNex.head_atlas_sc.jpg"))
                    if (s != null)
                    {
                        // Same copy as for HeadAtlas, so the texture bytes outlive the resource
                        // stream.
                        using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); HeadAtlasSc = ms.ToArray(); }
                    }
                if (ScDance == null) Log.LogWarning("Smooth Criminal dance missing.");
            }
            catch (Exception ex) { ScDance = null; Log.LogWarning("Could not load the Smooth Criminal's files: " + ex.Message); }

            // Only the patches declared on the Patches type are applied. A failure is logged as an
            // error, but Awake carries on, so the runner object is still created.
            try { new Harmony("JalmeNex").PatchAll(typeof(Patches)); }
            catch (Exception ex) { Log.LogError("Patching failed: " + ex); }

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps it, and its Runner and MJShow components, alive across scene
            // loads.
            GameObject runner = new GameObject("JalmeNex_Runner");
            runner.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.AddComponent<Runner>();
            runner.AddComponent<MJShow>();

            Log.LogInfo("JalmeNex 2.5.5 loaded.");
        }

        // "s:mult, s:mult, ..." -> flat array.
        private static void ParseSpeedCurve()
        {
            // Splits on commas, then on colons. A part without exactly two pieces, or with a piece
            // that will not parse as an invariant-culture number, is skipped. Times are floored at
            // 0 and multipliers clamped to 0-10, then the points are sorted by time. For example,
            // "25:2.1, 5:0.5, x" gives {5, 0.5, 25, 2.1}. Two points with the same time are both
            // kept.
            try
            {
                List<KeyValuePair<float, float>> pts = new List<KeyValuePair<float, float>>();
                foreach (string part in ChaseSpeedCurve.Value.Split(','))
                {
                    string[] kv = part.Split(':');
                    float t, m;
                    if (kv.Length == 2
                        && float.TryParse(kv[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out t)
                        && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out m))
                        pts.Add(new KeyValuePair<float, float>(Mathf.Max(0f, t), Mathf.Clamp(m, 0f, 10f)));
                }
                // When nothing could be read, ChaseSpeedPoints is left as it was, which at startup
                // is the built-in default.
                if (pts.Count == 0) { Log.LogWarning("ChaseSpeedCurve could not be read; using the default."); return; }
                pts.Sort((a, b) => a.Key.CompareTo(b.Key));
                // Flattened to time, multiplier, time, multiplier, and so on, so even indices are
                // seconds and odd indices are multiples of walking speed.
                float[] flat = new float[pts.Count * 2];
                for (int i = 0; i < pts.Count; i++) { flat[i * 2] = pts[i].Key; flat[i * 2 + 1] = pts[i].Value; }
                ChaseSpeedPoints = flat;
            }
            catch (Exception ex) { Log.LogWarning("ChaseSpeedCurve could not be read; using the default. " + ex.Message); }
        }

        /// <summary>
        /// Never matches his own two types, so he cannot follow himself. Matching is
        /// case-insensitive and tried in this order: the enemy's display name, the asset name, then
        /// the scan node header. "Bracken" and "Flowerman" are special: once the two name checks
        /// fail, only a FlowermanAI on the prefab decides, and the scan node is not checked. Any
        /// exception counts as no match.
        /// </summary>
        private static bool IsFollowed(EnemyType t, string want)
        {
            if (t == null || t == MJAssets.Type || (MJAssets.ScType != null && t == MJAssets.ScType) || string.IsNullOrEmpty(want)) return false;
            try
            {
                if (string.Equals(t.enemyName, want, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(t.name, want, StringComparison.OrdinalIgnoreCase)) return true;
                if (t.enemyPrefab == null) return false;
                if (string.Equals(want, "Bracken", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(want, "Flowerman", StringComparison.OrdinalIgnoreCase))
                    return t.enemyPrefab.GetComponent<FlowermanAI>() != null;
                // The true argument also searches inactive children, so a scan node that is
                // disabled on the prefab is still found.
                ScanNodeProperties sn = t.enemyPrefab.GetComponentInChildren<ScanNodeProperties>(true);
                return sn != null && string.Equals(sn.headerText, want, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // Registers him on every moon. The spawn weight copies the monster named by FollowEnemy
        // (the Bracken by default - he is rare on the starter moons and common on Vow, March,
        // Rend and Titan), scaled by FollowMultiplier. Where that monster does not spawn, he
        // uses FallbackRarity. Called at game start and after
        // every config reload; it only ever changes rarities and curves, so it is safe to call
        // while a round is running.
        private static string lastSpawnTable;

        /// <summary>
        /// Each pass reads the config again and overwrites the weights. With addMissing false,
        /// moons that do not already list him are skipped entirely, and the Smooth Criminal is not
        /// added to them either. Nothing runs until MJAssets.Type exists.
        /// </summary>
        internal static void RegisterLevels(StartOfRound sor, bool addMissing = true)
        {
            if (sor == null || sor.levels == null || MJAssets.Type == null) return;

            // Trimming means a value of only spaces counts as empty and turns following off.
            string follow = FollowEnemy.Value != null ? FollowEnemy.Value.Trim() : "";
            bool useFollow = follow.Length > 0;
            // Everything is clamped before use, so negative settings give 0 and huge ones are
            // capped at 100 times or weight 9999.
            float mult = Mathf.Clamp(FollowMultiplier.Value, 0f, 100f);
            int fixedWeight = Mathf.Clamp(Rarity.Value, 0, 9999);
            int fallback = Mathf.Clamp(FallbackRarity.Value, 0, 9999);

            // Taken from the first moon, in level order, that has the followed monster. Its curve
            // is then used for every moon.
            EnemyType followed = null;          // the followed monster, for its daily curve
            int created = 0;
            StringBuilder table = new StringBuilder();

            foreach (SelectableLevel lvl in sor.levels)
            {
                if (lvl == null || lvl.Enemies == null) continue;

                // Sorts each entry into his own entry, the Smooth Criminal's entry, or someone
                // else's. Only other monsters count towards total, so the old weights of the two
                // Michaels never inflate it.
                SpawnableEnemyWithRarity mine = null, mineSc = null, target = null;
                int total = 0;
                foreach (SpawnableEnemyWithRarity e in lvl.Enemies)
                {
                    if (e == null) continue;
                    if (e.enemyType == MJAssets.Type) mine = e;
                    else if (MJAssets.ScType != null && e.enemyType == MJAssets.ScType) mineSc = e;
                    else
                    {
                        total += Mathf.Max(0, e.rarity);
                        // Only the first matching entry on a moon is used as the target.
                        if (useFollow && target == null && IsFollowed(e.enemyType, follow)) target = e;
                    }
                }

                // If the Bracken has rarity 30 here and the multiplier is 1.5, RoundToInt(45)
                // gives a weight of 45. A moon without the followed monster gets the fallback, and
                // with following off every moon gets Rarity.
                int weight = useFollow
                    ? (target != null ? Mathf.Clamp(Mathf.RoundToInt(target.rarity * mult), 0, 9999) : fallback)
                    : fixedWeight;
                if (target != null && followed == null) followed = target.enemyType;

                // The Smooth Criminal gets the same weight as him.
                int scWeight = (MJAssets.ScType != null && ScEnabled.Value) ? weight : 0;

                // The Smooth Criminal is handled before him, so he is added or updated even on
                // moons that later take the skip branch.
                if (MJAssets.ScType != null)
                {
                    if (mineSc != null) mineSc.rarity = scWeight;
                    else if (addMissing) lvl.Enemies.Add(new SpawnableEnemyWithRarity(MJAssets.ScType, scWeight));
                }

                // An existing entry is updated in place, so calling this repeatedly never adds
                // duplicates. Only entries that are newly added count towards created.
                if (mine != null) mine.rarity = weight;
                else if (addMissing)
                {
                    lvl.Enemies.Add(new SpawnableEnemyWithRarity(MJAssets.Type, weight));
                    created++;
                }
                else continue;

                // Moons with no other inside enemy weight are left out of the logged table.
                if (total > 0)
                {
                    // The share is taken out of the new total including both Michaels. With others
                    // totalling 200 and both weights at 45: 100 * 45 / 290 = 15.517, shown as
                    // "15.5%".
                    float pct = 100f * weight / Mathf.Max(1, total + weight + scWeight);
                    table.Append("\n  ").Append(lvl.PlanetName)
                         .Append(": ").Append(weight)
                         .Append(" of ").Append(total + weight + scWeight).Append(" (").Append(pct.ToString("0.#")).Append("% each)")
                         .Append(useFollow && target == null ? "  [no " + follow + " here]" : "");
                }
            }

            // MaxCount is floored at 1, so 0 or a negative setting still allows one. PowerLevel is
            // copied unclamped.
            MJAssets.Type.MaxCount = Mathf.Max(1, MaxCount.Value);
            MJAssets.Type.PowerLevel = PowerLevel.Value;

            // Daily behaviour: copied from the followed monster when there is one (its curve is
            // the same on every moon), otherwise the flat curve captured from his own asset.
            if (flatCurve == null) flatCurve = MJAssets.Type.probabilityCurve;
            // His own curve is captured once, before anything is assigned to it, so it can be
            // restored after following is turned off. The followed curve is used only if following
            // is on, FollowTimeOfDay is on, a followed type was found, and that curve has at least
            // one key.
            bool copiedCurve = useFollow && FollowTimeOfDay.Value && followed != null
                               && followed.probabilityCurve != null && followed.probabilityCurve.length > 0;
            // AnimationCurve is a class, so this shares the followed monster's curve object rather
            // than copying it.
            MJAssets.Type.probabilityCurve = copiedCurve ? followed.probabilityCurve : flatCurve;

            // The Smooth Criminal takes the same count limit, power level and curve object as him.
            if (MJAssets.ScType != null)
            {
                MJAssets.ScType.MaxCount = Mathf.Max(1, MaxCount.Value);
                MJAssets.ScType.PowerLevel = PowerLevel.Value;
                MJAssets.ScType.probabilityCurve = MJAssets.Type.probabilityCurve;
            }

            if (created > 0) Log.LogInfo("Added as an inside enemy on " + created + " moons.");
            // This means no moon had the monster, so every moon received FallbackRarity.
            if (useFollow && followed == null)
                Log.LogWarning("FollowEnemy '" + follow + "' was not found on any moon; using FallbackRarity (" + fallback + ") everywhere.");

            string tableStr = table.ToString();
            // The table is logged only when its text differs from the last logged one, so repeat
            // calls with unchanged settings add nothing to the log.
            if (tableStr.Length > 0 && tableStr != lastSpawnTable)
            {
                lastSpawnTable = tableStr;
                Log.LogInfo("Spawn weight per moon for each of the two Michaels (weight of the moon's total, and each one's share of inside spawns)"
                    + (useFollow && followed != null ? ", following '" + followed.enemyName + "' x" + mult.ToString("0.##") : "")
                    + ":" + tableStr);
            }
        }

        /// <summary>
        /// Lives on the persistent runner object. Start turns the key names into keys and begins
        /// loading sounds, and Update polls those keys every frame.
        /// </summary>
        internal class Runner : MonoBehaviour
        {
            /// <summary>
            /// These stay at the enum's zero value, Key.None, when a name fails to parse, and
            /// Update treats Key.None as disabled.
            /// </summary>
            Key spawnKey, showKey, scSpawnKey, scShowKey;
            void Start()
            {
                // The name match ignores case, so "f8" works, and "None" parses to Key.None. An
                // exception, such as from a null value, also disables the key.
                try { Key k; if (Enum.TryParse<Key>(Plugin.SpawnKey.Value.Trim(), true, out k)) spawnKey = k; }
                catch (Exception) { spawnKey = Key.None; }
                try { Key k; if (Enum.TryParse<Key>(Plugin.ShowKey.Value.Trim(), true, out k)) showKey = k; }
                catch (Exception) { showKey = Key.None; }
                try { Key k; if (Enum.TryParse<Key>(Plugin.ScSpawnKey.Value.Trim(), true, out k)) scSpawnKey = k; }
                catch (Exception) { scSpawnKey = Key.None; }
                try { Key k; if (Enum.TryParse<Key>(Plugin.ScShowKey.Value.Trim(), true, out k)) scShowKey = k; }
                catch (Exception) { scShowKey = Key.None; }
                // Sounds load in a coroutine so file reading can span frames instead of holding up
                // Start.
                StartCoroutine(LoadSounds());
            }

            private IEnumerator LoadSounds()
            {
                // The sounds ship with their own folder, and sit next to the dll when it is
                // copied in rather than unzipped into the plugins folder.
                List<string> folders = new List<string>();
                // When the dll sits directly in the plugins folder, the sounds are taken from a
                // "JalmeNex" subfolder. When it sits anywhere else, its own folder is used. Both
                // paths are made absolute and have trailing separators removed so the comparison
                // is not thrown off by the way the path is written.
                bool loose = !string.Equals(Path.GetFullPath(PluginDir).TrimEnd('\\', '/'),
                                            Path.GetFullPath(BepInEx.Paths.PluginPath).TrimEnd('\\', '/'),
                                            StringComparison.OrdinalIgnoreCase);
                // A dll at plugins/JalmeNex.dll reads from plugins/JalmeNex. A dll at
                // plugins/SomeFolder/JalmeNex.dll reads from SomeFolder.
                folders.Add(loose ? PluginDir : Path.Combine(PluginDir, "JalmeNex"));
                // A second folder under the BepInEx config directory is also passed to the loader.
                folders.Add(Path.Combine(BepInEx.Paths.ConfigPath, "JalmeNex"));
                // Yielding on the loader makes EnsurePlaceholders wait until loading is done.
                yield return MJSounds.LoadAll(folders);
                MJSounds.EnsurePlaceholders();
            }
            void Update()
            {
                // The debug switch is read live, so turning it off in the config stops the keys
                // without a restart.
                if (!Plugin.DebugKeys.Value) return;
                if (spawnKey == Key.None && showKey == Key.None && scSpawnKey == Key.None && scShowKey == Key.None) return;
                // Keyboard.current can be null when no keyboard is present. That frame is then
                // skipped.
                Keyboard kb = Keyboard.current;
                if (kb == null) return;
                if (spawnKey != Key.None)
                {
                    bool pressed;
                    // If indexing the keyboard with this key throws, the key is disabled for the
                    // rest of the session. The return also skips the remaining keys for this
                    // frame.
                    try { pressed = kb[spawnKey].wasPressedThisFrame; } catch (Exception) { spawnKey = Key.None; return; }
                    if (pressed) DebugSpawn(MJAssets.Type, "He");
                }
                if (scSpawnKey != Key.None)
                {
                    bool pressed;
                    try { pressed = kb[scSpawnKey].wasPressedThisFrame; } catch (Exception) { scSpawnKey = Key.None; return; }
                    if (pressed) DebugSpawn(MJAssets.ScType, "The Smooth Criminal");
                }
                if (showKey != Key.None)
                {
                    bool pressed;
                    try { pressed = kb[showKey].wasPressedThisFrame; } catch (Exception) { showKey = Key.None; return; }
                    if (pressed) DebugShow(MJShow.KindST);
                }
                if (scShowKey != Key.None)
                {
                    bool pressed;
                    try { pressed = kb[scShowKey].wasPressedThisFrame; } catch (Exception) { scShowKey = Key.None; return; }
                    if (pressed) DebugShow(MJShow.KindSC);
                }
            }

            /// <summary>
            /// Starts a show for the local player only. Nothing goes over the network here, so any
            /// player can use it, not just the host.
            /// </summary>
            private void DebugShow(int kind)
            {
                try
                {
                    StartOfRound r = StartOfRound.Instance;
                    PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                    // MJShow.Active stops a second show from starting while one is running.
                    if (r == null || me == null || MJShow.Active) return;
                    // Ignored while typing in chat or using the terminal, so the key can still be
                    // typed there.
                    if (me.isTypingChat || me.inTerminalMenu) return;
                    if (r.inShipPhase || !r.shipHasLanded) { Tip("Land on a moon first."); return; }
                    if (me.isPlayerDead || !me.isPlayerControlled) return;
                    // Begin returning false is reported as a tip. Exceptions are caught and logged
                    // below so they never escape Update.
                    if (!MJShow.Begin(me, Vector3.up * 2f, kind)) Tip("The stage show could not start - check the log.");
                }
                catch (Exception ex) { Plugin.Log.LogError("Stage show test failed: " + ex); }
            }

            // A HUD tip, also written to the log.
            private static void Tip(string body)
            {
                // Failures of the HUD call are swallowed, for example when no HUD exists yet, so
                // the message still reaches the log.
                try { HUDManager.Instance.DisplayTip("JalmeNex", body, false, false, "LC_Tip1"); } catch (Exception) { }
                Plugin.Log.LogInfo(body);
            }

            /// <summary>
            /// Spawns only on the server and only after landing. It chooses an AI node near the
            /// player that the player cannot see, then places the enemy on the navmesh there.
            /// </summary>
            private void DebugSpawn(EnemyType type, string who)
            {
                try
                {
                    NetworkManager nm = NetworkManager.Singleton;
                    StartOfRound r = StartOfRound.Instance;
                    if (nm == null || r == null || RoundManager.Instance == null) return;
                    PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                    if (me != null && (me.isTypingChat || me.inTerminalMenu)) return;
                    // These checks run in order, so a client on a moon is told about the host rule
                    // rather than the landing rule.
                    if (!nm.IsServer) { Tip("Only the host can spawn him."); return; }
                    if (r.inShipPhase || !r.shipHasLanded) { Tip("Land on a moon first."); return; }
                    if (type == null || type.enemyPrefab == null) { Tip(who + " failed to build - check the log."); return; }
                    GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
                    if (nodes == null || nodes.Length == 0) { Tip("No facility found on this moon."); return; }
                    // Prefer a node about 18 m from the player that is out of their sight.
                    Vector3 around = (me != null && me.isInsideFactory) ? me.transform.position
                                                                        : nodes[Random.Range(0, nodes.Length)].transform.position;
                    // The first node is the starting choice, and any node that scores higher
                    // replaces it.
                    Vector3 pick = nodes[0].transform.position;
                    float best = float.MinValue;
                    foreach (GameObject g in nodes)
                    {
                        Vector3 p = g.transform.position;
                        // The score is highest for nodes 18 m away. A node 25 m away scores -7,
                        // and one 18 m away scores 0.
                        float score = -Mathf.Abs(Vector3.Distance(p, around) - 18f);
                        // Linecast returns true when something blocks the line, so a clear view of
                        // the player's camera costs 30 points. A visible node 18 m away scores -30
                        // and loses to a hidden one 25 m away at -7. When the player is outside,
                        // no visibility check is made.
                        if (me != null && me.isInsideFactory &&
                            !Physics.Linecast(p + Vector3.up * 2f, me.gameplayCamera.transform.position,
                                              r.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                            score -= 30f;
                        if (score > best) { best = score; pick = p; }
                    }
                    // Snaps the chosen point to the navmesh within 4 m, so the enemy is not placed
                    // off the walkable surface.
                    Vector3 spot = RoundManager.Instance.GetNavMeshPosition(pick, RoundManager.Instance.navHit, 4f, -1);
                    // The enemy is given a random starting rotation between 0 and 360 degrees.
                    RoundManager.Instance.SpawnEnemyGameObject(spot, Random.Range(0f, 360f), -1, type);
                    Tip((me != null && me.isInsideFactory) ? who + " is somewhere nearby." : who + " is inside the facility.");
                }
                catch (Exception ex) { Plugin.Log.LogError("Debug spawn failed: " + ex); }
            }
        }

        /// <summary>
        /// Flat time and multiplier pairs sorted by time, read in pairs as ParseSpeedCurve writes
        /// them. The initializer matches the default config text, so a setting that cannot be
        /// parsed behaves like the default.
        /// </summary>
        internal static float[] ChaseSpeedPoints = {5f, 0.5f, 10f, 1f, 25f, 2.1f, 35f, 2.5f};

        /// <summary>
        /// Holds his asset's own probability curve, captured on the first RegisterLevels call. It
        /// is restored whenever no followed curve is copied.
        /// </summary>
        private static AnimationCurve flatCurve;
    }
}
