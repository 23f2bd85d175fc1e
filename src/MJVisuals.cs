/*
 * Smoke puffs and sound for the posse. MJSmoke.Spawn builds, on first use, one grey sphere mesh
 * and one material that every puff shares. It then creates a short-lived object whose 18 child
 * spheres swell, drift upward and shrink in Update, and it can play MJSounds.Poof from that
 * object. MJSounds keeps static clip groups: LoadAll is a coroutine that scans folders, sorts each
 * file by folder or file name, and decodes it with UnityWebRequest. Its results replace a group
 * only when that group is non-empty. EnsurePlaceholders synthesises clips for any group or clip
 * that is still empty, so running it before or after LoadAll both leave loaded sounds in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace JalmeNex
{
    // A short, harmless burst of smoke where an Imposter pops up or vanishes.
    // Built from a handful of grey puffs that swell and fade.
    class MJSmoke : MonoBehaviour
    {
        /// <summary>
        /// Shared by every smoke instance. Once `failed` is set, by a missing shader or any
        /// exception in Spawn, smoke stays off for the rest of the session.
        /// </summary>
        static Mesh sphere;
        static Material smokeMat;
        static bool failed;

        /// <summary>
        /// Per-puff state: drift direction (normalised), start delay in seconds, peak scale and
        /// drift speed.
        /// </summary>
        struct Puff
        {
            public Transform t;
            public Vector3 dir;
            public float delay, size, speed;
        }
        readonly List<Puff> puffs = new List<Puff>();
        /// <summary>
        /// `age` counts seconds since Build; the whole object is destroyed once it reaches `life`.
        /// </summary>
        float age, life;

        /// <summary>
        /// `size` scales every puff height, radius and speed, so size 2 gives a column twice as
        /// tall and fast as size 1.
        /// </summary>
        public static void Spawn(Vector3 pos, float size, bool withSound)
        {
            if (failed) return;
            try
            {
                if (!EnsureAssets()) return;
                var go = new GameObject("JalmeNex_Smoke");
                go.transform.position = pos;
                go.AddComponent<MJSmoke>().Build(size);
                // The AudioSource sits on the smoke object, so it is destroyed with the smoke
                // after 1.55 s; the generated poof lasts 0.75 s.
                if (withSound && MJSounds.Poof != null)
                {
                    var src = go.AddComponent<AudioSource>();
                    src.spatialBlend = 1f;                           // 3D
                    // With linear rolloff the sound is full volume inside 3 m, fades to silence at
                    // 28 m, and stays silent beyond that.
                    src.rolloffMode = AudioRolloffMode.Linear;
                    src.minDistance = 3f;
                    src.maxDistance = 28f;
                    src.dopplerLevel = 0f;
                    src.playOnAwake = false;
                    try
                    {
                        // Routes the sound into the game's diegetic mixer. If any step throws, the
                        // exception is swallowed and the source plays on the default output.
                        var mix = SoundManager.Instance.diageticMixer.FindMatchingGroups("Master");
                        if (mix != null && mix.Length > 0) src.outputAudioMixerGroup = mix[0];
                    }
                    catch (Exception) { }
                    src.PlayOneShot(MJSounds.Poof, Mathf.Clamp01(Plugin.ScVolume.Value));
                }
            }
            catch (Exception e) { failed = true; Plugin.Log.LogWarning("Smoke effect unavailable: " + e.Message); }
        }

        /// <summary>
        /// Unity's bool conversion treats destroyed objects as missing, so the mesh and material
        /// are rebuilt if either was destroyed. Shader names are tried in order, from HDRP down to
        /// built-in Standard.
        /// </summary>
        static bool EnsureAssets()
        {
            if (sphere && smokeMat) return true;
            var sh = MJAssets.FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
            if (sh == null) { failed = true; return false; }
            smokeMat = new Material(sh) { name = "MJ_Smoke", hideFlags = HideFlags.HideAndDontSave };
            // Each property is given under its HDRP and its built-in name. The faint grey emission
            // gives the puffs some brightness of their own.
            MJAssets.SetCol(smokeMat, new Color(0.78f, 0.78f, 0.80f, 1f), "_BaseColor", "_Color");
            MJAssets.SetF(smokeMat, 0.05f, "_Smoothness", "_Glossiness");
            MJAssets.SetF(smokeMat, 0f, "_Metallic");
            MJAssets.SetF(smokeMat, 0f, "_EmissiveExposureWeight");
            MJAssets.SetCol(smokeMat, new Color(0.22f, 0.22f, 0.24f, 1f), "_EmissiveColor", "_EmissionColor");
            smokeMat.EnableKeyword("_EMISSION");
            MJAssets.Validate(smokeMat);
            // 10 segments by 7 stacks gives 11×8 = 88 vertices and 7×10×2 = 140 triangles.
            sphere = MakeSphere(10, 7);
            return true;
        }

        // UV sphere, radius 0.5 (scaled by each puff).
        static Mesh MakeSphere(int segs, int stacks)
        {
            // Vertices form a (stacks+1)×(segs+1) grid. The last column repeats the first position
            // so the seam closes. phi runs from the top pole (y = +1) to the bottom.
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
            for (int st = 0; st <= stacks; st++)
            {
                float phi = Mathf.PI * st / stacks;
                for (int s = 0; s <= segs; s++)
                {
                    float th = 2f * Mathf.PI * s / segs;
                    // `d` is a unit vector, used as the normal; the position is halved to give
                    // radius 0.5.
                    var d = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                    v.Add(d * 0.5f); n.Add(d);
                }
            }
            for (int st = 0; st < stacks; st++)
                for (int s = 0; s < segs; s++)
                {
                    // `a` is column s on ring st and `b` is the same column one ring lower; each
                    // quad becomes two triangles. With segs 10, st 1 and s 2: a = 13, b = 24.
                    int a = st * (segs + 1) + s, b = a + segs + 1;
                    t.Add(a); t.Add(a + 1); t.Add(b);
                    t.Add(a + 1); t.Add(b + 1); t.Add(b);
                }
            var m = new Mesh { name = "MJ_SmokePuff", hideFlags = HideFlags.HideAndDontSave };
            m.SetVertices(v); m.SetNormals(n); m.SetTriangles(t, 0); m.RecalculateBounds();
            return m;
        }

        // size = rough size of the thing leaving/arriving, in metres.
        void Build(float size)
        {
            // Seeded from the millisecond tick count, so two smokes spawned in the same tick get
            // identical layouts.
            var rng = new System.Random(System.Environment.TickCount);
            int count = 18;
            life = 1.55f;
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("Puff");
                go.transform.SetParent(transform, false);
                float r = (float)rng.NextDouble();
                float ang = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                // Random compass direction with an upward part of 0.25–1.15, so every puff rises
                // while it drifts.
                var dir = new Vector3(Mathf.Cos(ang), 0.25f + 0.9f * (float)rng.NextDouble(), Mathf.Sin(ang));
                // Puffs start up a column (0.35–2.55)×size high, pushed out 0.15×size
                // horizontally. With size 2 that is 0.7–5.1 m high and 0.3 m out.
                go.transform.localPosition = new Vector3(0f, (0.35f + 2.2f * r) * size, 0f)
                                             + new Vector3(dir.x, 0f, dir.z) * (0.15f * size);
                // Scale starts at zero, so puffs stay invisible until Update grows them.
                go.transform.localScale = Vector3.zero;
                var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = sphere;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = smokeMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // Delay 0–0.12 s, peak scale 0.75–1.5×size, speed 0.9–1.8×size.
                puffs.Add(new Puff
                {
                    t = go.transform, dir = dir.normalized,
                    delay = 0.12f * (float)rng.NextDouble(),
                    size = (0.75f + 0.75f * (float)rng.NextDouble()) * size,
                    speed = (0.9f + 0.9f * (float)rng.NextDouble()) * size
                });
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Destroying the root also removes every puff and the AudioSource.
            if (age >= life) { Destroy(gameObject); return; }
            for (int i = 0; i < puffs.Count; i++)
            {
                var p = puffs[i];
                // Skips puffs whose objects were destroyed elsewhere.
                if (p.t == null) continue;
                // Progress from 0 to 1 after the puff's own delay; it stays 0 before the delay.
                // Example: delay 0.1 and age 0.825 give a = 0.725/1.45 = 0.5.
                float a = Mathf.Clamp01((age - p.delay) / (life - p.delay));
                // `grow` reaches 1 at a = 0.16; `shrink` eases from 1 at a = 0.35 to 0 at a = 1.
                // At a = 0.5, shrink = 1 − smoothstep(0.231) ≈ 0.865.
                float grow = Mathf.Clamp01(a / 0.16f), shrink = 1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01((a - 0.35f) / 0.65f));
                // Quarter-sine ease-in; the radius scales a 0.5-radius mesh, and y is squashed to
                // 0.9.
                float radius = p.size * Mathf.Sin(grow * Mathf.PI * 0.5f) * shrink;
                p.t.localScale = new Vector3(radius, radius * 0.9f, radius);
                // Drift slows from full speed to 15% by the end; on top of that, a constant 0.35
                // m/s rise.
                float slow = 1f - a * 0.85f;
                p.t.localPosition += (p.dir * p.speed * slow + Vector3.up * 0.35f) * dt;
            }
        }
    }

    // Sounds for the posse. Kind 0 = being spotted/hunting, 1 = roaming, 2 = victory.
    static class MJSounds
    {
        /// <summary>
        /// Get and Count treat every kind except KindRoam as Spotted, KindVictory included.
        /// </summary>
        public const int KindSpotted = 0;
        public const int KindRoam = 1;
        public const int KindVictory = 2;

        /// <summary>
        /// Readonly lists that are refilled in place and never reassigned.
        /// </summary>
        public static readonly List<AudioClip> Spotted = new List<AudioClip>();
        public static readonly List<AudioClip> Roam = new List<AudioClip>();
        public static AudioClip Thriller;            // chase music (loops)
        public static AudioClip Show;                // stage-show song
        public static AudioClip Steal;               // the Smooth Criminal's line
        public static AudioClip ScShow;              // Smooth Criminal stage-show song
        public static AudioClip Poof;                // the puff of smoke
        /// <summary>
        /// Cleared only when LoadAll loads a chase track.
        /// </summary>
        public static bool UsingPlaceholderMusic = true;

        /// <summary>
        /// Set before anything is generated, so a failed attempt is not repeated.
        /// </summary>
        static bool placeholdersMade;

        /// <summary>
        /// Generated clips are mono at 44.1 kHz.
        /// </summary>
        const int Rate = 44100; // placeholder clips only

        /// <summary>
        /// Returns null for an empty group. A negative index becomes 0, and larger ones wrap: with
        /// 3 clips, index 7 returns clip 1.
        /// </summary>
        public static AudioClip Get(int kind, int index)
        {
            var l = kind == KindRoam ? Roam : Spotted;
            if (l.Count == 0) return null;
            if (index < 0) index = 0;
            return l[index % l.Count];
        }
        public static int Count(int kind) { return kind == KindRoam ? Roam.Count : Spotted.Count; }
        /// <summary>
        /// Returns 0 when no clip is available.
        /// </summary>
        public static float Length(int kind, int index)
        {
            var c = Get(kind, index);
            return c != null ? c.length : 0f;
        }

        /// <summary>A line short enough to fit a fade-out; one of the short
        /// spotted sounds is the safest pick since there are usually several.</summary>
        public static AudioClip Short(int seed)
        {
            // Uses Roam only when Spotted is empty.
            var l = Spotted.Count > 0 ? Spotted : Roam;
            if (l.Count == 0) return null;
            if (seed < 0) seed = -seed;
            // Prefer shortish ones, but accept anything if none qualify.
            int shortCount = 0;
            // Counts non-null clips of 2.6 s or less.
            for (int i = 0; i < l.Count; i++) if (l[i] != null && l[i].length <= 2.6f) shortCount++;
            if (shortCount == 0) return l[seed % l.Count];
            // Returns the pick-th qualifying clip in list order. With 2 short clips and seed 5,
            // pick is 1, so the second short clip is returned.
            int pick = seed % shortCount;
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i] == null || l[i].length > 2.6f) continue;
                if (pick-- == 0) return l[i];
            }
            return l[0];
        }

        // ----- loading imported audio from disk ------------------------------

        static string Classify(string file)
        {
            // `dir` is only the immediate parent folder's name. If that lookup fails it stays
            // empty, which matches no prefix.
            var name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            var dir = "";
            try { dir = new DirectoryInfo(Path.GetDirectoryName(file)).Name.ToLowerInvariant(); }
            catch (Exception) { }
            // The folder is tested before the file name, so a folder called "roam" makes every
            // file inside it roam, whatever the files are called.
            foreach (var key in new[] { dir, name })
            {
                if (key.StartsWith("scshow") || key.StartsWith("sc_show") || key.StartsWith("criminalshow")) return "scshow";
                if (key.StartsWith("show") || key.StartsWith("stage") || key.StartsWith("billie")) return "show";
                if (key.StartsWith("steal") || key.StartsWith("smooth")) return "steal";
                if (key.StartsWith("spot") || key.StartsWith("scare")) return "spotted";
                if (key.StartsWith("roam") || key.StartsWith("echo") || key.StartsWith("adlib")) return "roam";
                if (key.StartsWith("thriller") || key.StartsWith("chase") || key.StartsWith("music")) return "thriller";
            }
            // Look inside the file name for mods that mix them into one folder.
            if (name.Contains("scshow") || name.Contains("sc_show")) return "scshow";
            if (name.Contains("show") || name.Contains("billie")) return "show";
            if (name.Contains("steal") || name.Contains("smooth")) return "steal";
            if (name.Contains("grunt") || name.Contains("adlib")) return "roam";
            if (name.Contains("chase") || name.Contains("thriller")) return "thriller";
            if (name.Contains("spotted")) return "spotted";
            return null;
        }

        /// <summary>
        /// Files of any other extension are never loaded.
        /// </summary>
        static AudioType TypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        /// <summary>
        /// Yields once per file request, so it must run as a coroutine. Roots are scanned in the
        /// order given.
        /// </summary>
        public static IEnumerator LoadAll(IEnumerable<string> roots)
        {
            var files = new List<string>();
            // Duplicates are found by full path, ignoring case, so overlapping roots load each
            // file once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                string[] found;
                try { found = Directory.GetFiles(root, "*.*", SearchOption.AllDirectories); }
                catch (Exception e) { Plugin.Log.LogWarning("Could not scan " + root + ": " + e.Message); continue; }
                // Sorted within each root, so the first-match rules below pick the same file every
                // run.
                Array.Sort(found, StringComparer.OrdinalIgnoreCase); // deterministic pick order
                foreach (var f in found)
                    if (TypeOf(f) != AudioType.UNKNOWN && Classify(f) != null && seen.Add(Path.GetFullPath(f)))
                        files.Add(f);
            }

            // Results are gathered locally; the static groups change only after every file is
            // processed.
            var spotted = new List<AudioClip>();
            var roam = new List<AudioClip>();
            AudioClip thriller = null, show = null, steal = null, scshow = null;
            foreach (var file in files)
            {
                var kind = Classify(file);
                // For single-clip kinds the first file that decodes wins. Later files of that kind
                // are skipped without loading, but if a load fails the next candidate is still
                // tried.
                if (kind == "thriller" && thriller != null) continue;
                if (kind == "show" && show != null) continue;
                if (kind == "steal" && steal != null) continue;
                if (kind == "scshow" && scshow != null) continue;
                string uri;
                // Builds a file URI from the absolute path; a path that cannot form one is
                // skipped.
                try { uri = new Uri(Path.GetFullPath(file)).AbsoluteUri; } catch (Exception) { continue; }

                using (var req = UnityWebRequestMultimedia.GetAudioClip(uri, TypeOf(file)))
                {
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    { Plugin.Log.LogWarning("Could not load sound '" + Path.GetFileName(file) + "': " + req.error); continue; }
                    AudioClip clip = null;
                    try { clip = DownloadHandlerAudioClip.GetContent(req); }
                    catch (Exception e) { Plugin.Log.LogWarning("Could not decode '" + Path.GetFileName(file) + "': " + e.Message); }
                    // Undecodable clips, and clips of 0.01 s or less, are dropped.
                    if (clip == null || clip.length <= 0.01f) continue;

                    clip.name = Path.GetFileNameWithoutExtension(file);
                    clip.hideFlags = HideFlags.HideAndDontSave;
                    if (kind == "spotted") spotted.Add(clip);
                    else if (kind == "roam") roam.Add(clip);
                    else if (kind == "show") show = clip;
                    else if (kind == "steal") steal = clip;
                    else if (kind == "scshow") scshow = clip;
                    else thriller = clip;
                }
            }

            // Posse calls stay in source order so index N is the Nth file the
            // pack author placed there. Never replace a group with an empty scan.
            if (spotted.Count > 0) { Spotted.Clear(); Spotted.AddRange(spotted); }
            if (roam.Count > 0) { Roam.Clear(); Roam.AddRange(roam); }
            if (thriller != null) { Thriller = thriller; UsingPlaceholderMusic = false; }
            if (show != null) Show = show;
            if (steal != null) Steal = steal;
            if (scshow != null) ScShow = scshow;
            // One folder of calls is enough - use it for both situations if
            // only one was imported.
            if (spotted.Count > 0 && roam.Count == 0) { Roam.Clear(); Roam.AddRange(spotted); }
            if (roam.Count > 0 && spotted.Count == 0) { Spotted.Clear(); Spotted.AddRange(roam); }

            // Logs one summary line; tracks that are absent show as placeholder or missing.
            Plugin.Log.LogInfo("Sounds: " + spotted.Count + " spotted, " + roam.Count + " roam, chase music "
                + (thriller != null ? "'" + thriller.name + "' (" + thriller.length.ToString("0.0") + "s)" : "placeholder")
                + ", stage show song " + (show != null ? "'" + show.name + "' (" + show.length.ToString("0.0") + "s)" : "missing")
                + ", Smooth Criminal line " + (steal != null ? "'" + steal.name + "' (" + steal.length.ToString("0.0") + "s)" : "missing")
                + ", Smooth Criminal show song " + (scshow != null ? "'" + scshow.name + "' (" + scshow.length.ToString("0.0") + "s)" : "missing") + ".");
        }

        /// <summary>
        /// Runs once and fills only groups that are empty and clips that are null. Show, Steal and
        /// ScShow get no placeholder.
        /// </summary>
        public static void EnsurePlaceholders()
        {
            if (placeholdersMade) return;
            placeholdersMade = true;
            try
            {
                if (Spotted.Count == 0)
                {
                    Spotted.Add(Chirp("mj_placeholder_spotted_1", new[] { 980f, 1320f }, new[] { 0.11f, 0.16f }, 0.05f));
                    Spotted.Add(Chirp("mj_placeholder_spotted_2", new[] { 760f, 1500f }, new[] { 0.07f, 0.24f }, 0.03f));
                }
                if (Roam.Count == 0)
                {
                    Roam.Add(Chirp("mj_placeholder_roam_1", new[] { 620f, 830f }, new[] { 0.22f, 0.34f }, 0.10f));
                    Roam.Add(Chirp("mj_placeholder_roam_2", new[] { 1100f }, new[] { 0.42f }, 0f));
                }
                if (Thriller == null) Thriller = Beat("mj_placeholder_music", 118f);
                if (Poof == null) Poof = Puff("mj_poof");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not create placeholder sounds: " + e.Message); }
        }

        /// <summary>
        /// Length is 0.05 s plus each note and gap. For spotted_1 that is 0.05+0.11+0.05+0.16+0.05
        /// = 0.42 s, or 18,522 samples.
        /// </summary>
        static AudioClip Chirp(string name, float[] freqs, float[] lengths, float gap)
        {
            float dur = 0.05f; foreach (var l in lengths) dur += l + gap;
            int total = (int)(dur * Rate);
            var data = new float[total];
            int off = 0;
            for (int n = 0; n < freqs.Length; n++)
            {
                int len = (int)(lengths[n] * Rate);
                double ph = 0;
                for (int i = 0; i < len && off + i < total; i++)
                {
                    float t = (float)i / len;
                    // Pitch glides from 0.82× to 1.04× of the note over its length, with a 6 Hz
                    // vibrato of ±1.2%.
                    float f = freqs[n] * (0.82f + 0.22f * Mathf.Sqrt(t)) * (1f + 0.012f * Mathf.Sin(i * 2f * Mathf.PI * 6f / Rate));
                    // Phase is accumulated rather than computed as sin(2πft), so the changing
                    // frequency produces no jumps.
                    ph += 2.0 * Math.PI * f / Rate;
                    // Attack reaches full level at 1/14 of the note, then decays to zero.
                    float env = Mathf.Min(1f, t * 14f) * Mathf.Pow(1f - t, 0.6f);
                    float s = (float)(Math.Sin(ph) + 0.35 * Math.Sin(2 * ph) + 0.15 * Math.Sin(3 * ph));
                    data[off + i] = s * env * 0.42f;
                }
                // Gaps stay silent because the array starts zeroed.
                off += len + (int)(gap * Rate);
            }
            var clip = AudioClip.Create(name, total, 1, Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        /// <summary>
        /// A 0.75 s noise burst with a fixed seed, so it sounds the same every time.
        /// </summary>
        static AudioClip Puff(string name)
        {
            int total = (int)(0.75f * Rate);
            var data = new float[total];
            var rng = new System.Random(64);
            float n1 = 0f, low = 0f, prev = 0f;
            for (int i = 0; i < total; i++)
            {
                float t = (float)i / Rate;
                float w = (float)rng.NextDouble() * 2f - 1f;
                // The smoothing factor falls from 0.55 to 0.04, so the noise grows duller as it
                // fades.
                float a = Mathf.Lerp(0.55f, 0.04f, Mathf.Clamp01(t / 0.75f));
                // Two one-pole low-pass stages; the next line subtracts part of the previous
                // output.
                n1 += (w - n1) * a;
                low += (n1 - low) * a;
                float hp = low - prev * 0.6f; prev = low;
                // About an 11 ms attack, then an exponential decay.
                float env = Mathf.Min(1f, t * 90f) * Mathf.Exp(-t * 5.2f);
                // A low thump whose pitch falls from 130 Hz to 70 Hz.
                float body = Mathf.Sin(2 * Mathf.PI * (70f + 60f * Mathf.Exp(-t * 30f)) * t) * Mathf.Exp(-t * 22f) * 0.5f;
                data[i] = Mathf.Clamp((hp * 2.4f + body) * env * 0.8f, -1f, 1f);
            }
            var clip = AudioClip.Create(name, total, 1, Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        /// <summary>
        /// One bar of 16 steps. At 118 bpm each step is about 0.508 s, so the loop is about 8.14 s,
        /// or 358,780 samples.
        /// </summary>
        static AudioClip Beat(string name, float bpm)
        {
            float step = 60f / bpm;
            int steps = 16, total = (int)(steps * step * Rate);
            var data = new float[total];
            var rng = new System.Random(7);
            // One bass note per step, indexed by step.
            float[] bass = { 55f, 55f, 65.4f, 55f, 49f, 49f, 58.3f, 61.7f, 55f, 55f, 65.4f, 55f, 73.4f, 65.4f, 58.3f, 49f };
            for (int st = 0; st < steps; st++)
            {
                int start = (int)(st * step * Rate);
                int len = (int)(step * Rate);
                for (int i = 0; i < len && start + i < total; i++)
                {
                    float t = (float)i / Rate, s = 0f;
                    // A kick on every step, its pitch sweeping from 118 Hz to 48 Hz.
                    s += Mathf.Sin(2 * Mathf.PI * (48f + 70f * Mathf.Exp(-t * 28f)) * t) * Mathf.Exp(-t * 9f) * 0.75f;
                    // A noise snare on odd steps only.
                    if (st % 2 == 1) s += ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 16f) * 0.35f;
                    // A short noise tick halfway through each step.
                    float o = t - step * 0.5f; if (o > 0f) s += ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-o * 60f) * 0.12f;
                    // The bass pluck restarts every half step.
                    float pluckT = t % (step * 0.5f);
                    float f = bass[st];
                    s += (Mathf.Sin(2 * Mathf.PI * f * t) + 0.4f * Mathf.Sin(2 * Mathf.PI * f * 2 * t)) * Mathf.Exp(-pluckT * 5f) * 0.32f;
                    data[start + i] = Mathf.Clamp(s * 0.7f, -1f, 1f);
                }
            }
            var clip = AudioClip.Create(name, total, 1, Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
