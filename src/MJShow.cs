/*
 * Runs a staged song-and-dance show for the local player and kills him when it ends. Begin hands
 * off to StartShow, which loads one production's data (EnsureAssets), builds its scene once
 * (EnsureStage and BuildProduction), builds the shared camera rig (EnsureRig) and builds a fresh
 * overlay screen (BuildScreen), then freezes the player and takes over audio. After that, Update
 * advances and song-syncs the clock and decides when to end, and LateUpdate calls Drive, which
 * poses the performer, extras, stage, lights and camera for that clock. Finish releases everything
 * in a fixed order and may kill the player. A static per-client book (taken, takenAt, hidden)
 * hides other players' bodies and is announced through MJNet.SendShow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JalmeNex
{
    /// <summary>
    /// The stage show for a caught player. The scene (stage, performer, lights, camera and song) lives in its own
    /// hidden roots that survive scene loads, and is rendered by a camera of our own into a texture shown on a
    /// full-screen overlay. The camera follows the recorded camera track. When the song and the dance end (or the
    /// player skips after a short grace), the screen fades out, everything is released and the player is killed.
    ///
    /// Two productions share the scene code — Billie Jean and Smooth Criminal — and differ in the stage model,
    /// the song, the motion files, the lights and (for Smooth Criminal) the curtain, crowd, light pools and
    /// backup dancers.
    /// </summary>
    internal class MJShow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component; the
        /// static Begin and Active go through it.
        /// </summary>
        public static MJShow Instance;

        /// <summary>
        /// Each kind value is also the index into prods; StartShow treats any out-of-range kind as
        /// KindST.
        /// </summary>
        public const int KindST = 0;
        public const int KindSC = 1;

        /// <summary>
        /// Seconds of shownFor before space or Jump may end the show. The hint also starts fading
        /// in at this point and is fully visible 0.6 s later.
        /// </summary>
        private const float SkipGrace = 2f;
        /// <summary>
        /// Beat length in seconds for the ST bouncing pieces, counted from StSongFirstBeat. At t =
        /// 7.276, for example, the beat phase is 0.5 and the bounce weight is 0.
        /// </summary>
        private const float StSongBeat = 0.51194f;
        private const float StSongFirstBeat = 7.02f;
        /// <summary>
        /// Smooth Criminal beat length in 30 fps frames, with the first beat at frame 7.5. 14.868
        /// frames is about 0.4956 s; the crowd gets these same two numbers.
        /// </summary>
        private const float ScBeatFrames = 14.868f;
        private const float ScFirstBeatFrame = 7.5f;
        /// <summary>
        /// Show-clock seconds for the SC light cues: lamps are dimmed before ScBandIn, group 4
        /// rises at ScLightsUp, and the flash level falls linearly from ScFadeFrom to ScFadeTo.
        /// </summary>
        private const float ScBandIn = 36.1f;
        private const float ScLightsUp = 56.5f;
        private const float ScLightsFull = 60.8f;
        private const float ScFadeFrom = 262f;
        private const float ScFadeTo = 281f;
        /// <summary>
        /// Material group (order / 100) whose materials receive the live camera feed; Drive holds
        /// its cue level at 0.85.
        /// </summary>
        private const int GroupFeed = 6;

        /// <summary>
        /// Indexed by kind. Each entry keeps its loaded data and built scene between shows, so only
        /// the first show of each kind pays for loading and building.
        /// </summary>
        private readonly Production[] prods = new Production[2];
        /// <summary>
        /// Reused sample buffers. dancerPose is shared by every extra in turn within one frame,
        /// which is why DriveExtra copies the solved result into each Extra.
        /// </summary>
        private readonly Pose pose = new Pose();
        private readonly Pose dancerPose = new Pose();
        /// <summary>
        /// Solve output for the current dancer; mjP and mjR hold the performer's solve for the
        /// outline shadow fallback.
        /// </summary>
        private readonly Vector3[] fkPos = new Vector3[Rig.Count];
        private readonly Quaternion[] fkRot = new Quaternion[Rig.Count];
        private readonly Vector3[] mjP = new Vector3[Rig.Count];
        private readonly Quaternion[] mjR = new Quaternion[Rig.Count];
        /// <summary>
        /// Listeners this show disabled in StartShow; Finish re-enables exactly these.
        /// </summary>
        private readonly List<AudioListener> mutedListeners = new List<AudioListener>();

        /// <summary>
        /// Camera object, built once by EnsureRig and kept active only while a show runs; rigTried
        /// stops a second build attempt.
        /// </summary>
        private GameObject rig;
        private Camera cam;
        private HDAdditionalCameraData camData;
        private AudioListener listener;
        private AudioSource song;
        /// <summary>
        /// Shared by every blob. MakePool also borrows blobQuad, so a pool can only exist after at
        /// least one blob has been made.
        /// </summary>
        private Material blobMat;
        private Mesh blobQuad;
        private bool rigTried;

        private GameObject canvasGo;
        private Canvas canvas;
        /// <summary>
        /// screenTex is the camera's target and the overlay's picture. feedTex is its mipmapped
        /// copy for the stage screens. feedCopy selects CopyTexture over Blit, and feedFrom is the
        /// first frame a copy may happen.
        /// </summary>
        private RenderTexture screenTex;
        private RenderTexture feedTex;
        private bool feedCopy;
        private int feedFrom;
        private Image fadeImage;
        private TextMeshProUGUI hint;
        private HintGui hintGui;

        /// <summary>
        /// The production of the running show; only read while active.
        /// </summary>
        private Production cur;

        /// <summary>
        /// active means a show is running and ending means the fade-out has begun. diedElsewhere
        /// records that the player was seen dead during the show, after which seeing him alive
        /// again ends it.
        /// </summary>
        private bool active;
        private bool ending;
        private bool diedElsewhere;
        private PlayerControllerB player;
        /// <summary>
        /// Push direction handed to KillPlayer when the show kills him.
        /// </summary>
        private Vector3 push;
        /// <summary>
        /// clock is the show time in seconds, which picks the dance, camera and light frames.
        /// shownFor counts real elapsed show time for the fade, hint and skip grace. endTimer
        /// counts seconds since ending began, and staleCheck is the next realtime for the taken
        /// sweep.
        /// </summary>
        private float clock;
        private float endAt;
        private float shownFor;
        private float endTimer;
        private float staleCheck;

        /// <summary>Whether this player is currently held in a show (and still alive and controlled).</summary>
        public static bool IsTaken(PlayerControllerB p)
        {
            // Only ids inside the 64-slot book count. A player who is dead or not controlled reads
            // as not taken even while his flag is still set.
            if (p == null)
            {
                return false;
            }

            int id = (int)p.playerClientId;
            return id >= 0 && id < taken.Length && taken[id] && p.isPlayerControlled && !p.isPlayerDead;
        }

        /// <summary>Clear the book between games.</summary>
        public static void ResetAll()
        {
            // Only the flags are cleared; the hidden-renderer lists and timestamps are left as
            // they are.
            for (int i = 0; i < taken.Length; i++)
            {
                taken[i] = false;
            }
        }

        /// <summary>
        /// Per-client book shared by the whole process and indexed by playerClientId; ids of 64 or
        /// more are ignored by ApplyTaken and read as not taken.
        /// </summary>
        private static readonly bool[] taken = new bool[64];
        private static readonly float[] takenAt = new float[64];
        private static readonly List<Renderer>[] hidden = new List<Renderer>[64];

        /// <summary>
        /// Hide or show another player's body while he is in a show. The local player is never touched.
        /// <paramref name="restoreModel"/> puts his model back the game's way, unless he died meanwhile.
        /// </summary>
        public static void ApplyTaken(int playerId, bool on, bool restoreModel = true)
        {
            // Out-of-range ids are ignored without touching anything.
            if (playerId < 0 || playerId >= taken.Length)
            {
                return;
            }

            // The flag is written before any model work, so it holds even if the model update
            // below fails.
            bool was = taken[playerId];
            taken[playerId] = on;
            // Every "on" call refreshes takenAt, even a repeat, which restarts the 400 s limit in
            // the stale sweep in Update.
            if (on)
            {
                takenAt[playerId] = Time.realtimeSinceStartup;
            }

            // The model is only touched on a real change, so a repeated on or off call does
            // nothing more.
            if (was == on)
            {
                return;
            }

            try
            {
                StartOfRound r = StartOfRound.Instance;
                if (r == null || playerId >= r.allPlayerScripts.Length)
                {
                    return;
                }

                PlayerControllerB p = r.allPlayerScripts[playerId];
                PlayerControllerB me = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
                // The local player is skipped: his own view is the overlay, not his body.
                if (p == null || p == me)
                {
                    return;
                }

                // The list for a slot is created on first use and reused afterwards.
                if (hidden[playerId] == null)
                {
                    hidden[playerId] = new List<Renderer>();
                }

                List<Renderer> h = hidden[playerId];
                if (on)
                {
                    // A dead or uncontrolled player keeps the flag but nothing is hidden, so
                    // turning him off later restores only his name canvas.
                    if (!p.isPlayerControlled || p.isPlayerDead)
                    {
                        return;
                    }

                    // Held items keep their own renderers; everything else on him is switched off.
                    p.DisablePlayerModel(p.gameObject, false, true);
                    // Only renderers that were enabled are switched off and recorded, so turning
                    // him off later enables exactly these and nothing the game had already hidden.
                    // Skinned renderers are left to the DisablePlayerModel call above, and
                    // anything under a GrabbableObject is left alone.
                    h.Clear();
                    foreach (Renderer rend in p.GetComponentsInChildren<Renderer>())
                    {
                        if (rend == null || !rend.enabled || rend is SkinnedMeshRenderer || rend.GetComponentInParent<GrabbableObject>() != null)
                        {
                            continue;
                        }

                        rend.enabled = false;
                        h.Add(rend);
                    }

                    if (p.usernameCanvas != null)
                    {
                        p.usernameCanvas.enabled = false; // no floating name over him for the whole show
                    }

                    return;
                }

                // Entries destroyed in the meantime compare equal to null in Unity and are
                // skipped.
                foreach (Renderer rend in h)
                {
                    if (rend != null)
                    {
                        rend.enabled = true;
                    }
                }

                h.Clear();
                if (p.usernameCanvas != null)
                {
                    p.usernameCanvas.enabled = true;
                }

                // The game's own model restore only runs when asked and when he is alive and
                // controlled. Finish passes false for a dead player, so his body is left as the
                // game set it.
                if (restoreModel && p.isPlayerControlled && !p.isPlayerDead)
                {
                    p.DisablePlayerModel(p.gameObject, true, true);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; the flag set above stays as written.
                Plugin.Log.LogWarning("Could not update a taken player's model: " + e.Message);
            }
        }

        /// <summary>
        /// Shorthand for the ST production.
        /// </summary>
        public static bool Begin(PlayerControllerB p, Vector3 push)
        {
            return Begin(p, push, KindST);
        }

        /// <summary>
        /// Returns false without an instance or player; otherwise StartShow's result, which is also
        /// true when a show is already running.
        /// </summary>
        public static bool Begin(PlayerControllerB p, Vector3 push, int kind)
        {
            if (Instance == null || p == null)
            {
                return false;
            }

            return Instance.StartShow(p, push, kind);
        }

        /// <summary>
        /// True only while this component exists and a show is running.
        /// </summary>
        public static bool Active => Instance != null && Instance.active;

        /// <summary>
        /// Only describes the two productions; nothing is loaded here. The origins sit far apart at
        /// -900 height, so both stages can be built without overlapping. mmdLeg feeds ModelPerUnit,
        /// and cause is the death cause Finish passes to KillPlayer.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            prods[KindST] = new Production
            {
                kind = KindST,
                name = "Billie Jean",
                danceRes = "show_dance.bin",
                camRes = "show_cam.bin",
                stageRes = "stage.bin",
                mmdLeg = 10.3f,
                origin = new Vector3(2400f, -900f, 2400f),
                scaleStage = true,
                cause = CauseOfDeath.Mauling,
            };
            prods[KindSC] = new Production
            {
                kind = KindSC,
                name = "Smooth Criminal",
                danceRes = "sc_show_mj.bin",
                camRes = "sc_show_cam.bin",
                stageRes = "sc_stage.bin",
                mmdLeg = 11f,
                origin = new Vector3(-2400f, -900f, -2400f),
                scaleStage = false,
                cause = CauseOfDeath.Kicking,
            };
        }

        /// <summary>
        /// A show still running when the component goes away is ended without killing anyone.
        /// </summary>
        private void OnDestroy()
        {
            if (active)
            {
                Finish(false);
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Start time, song offset, volume and clip each come from the configuration and sounds
        /// that belong to the production's kind.
        /// </summary>
        private float StartAt(Production p)
        {
            return p.kind == KindSC ? Plugin.ScShowStart.Value : Plugin.ShowStart.Value;
        }

        private float SongOffset(Production p)
        {
            return p.kind == KindSC ? Plugin.ScShowSongOffset.Value : Plugin.ShowSongOffset.Value;
        }

        private float Volume(Production p)
        {
            return p.kind == KindSC ? Plugin.ScShowVolume.Value : Plugin.ShowVolume.Value;
        }

        private AudioClip Song(Production p)
        {
            return p.kind == KindSC ? MJSounds.ScShow : MJSounds.Show;
        }

        /// <summary>
        /// Embedded resources are looked up under the "JalmeNex." prefix; a missing one gives null.
        /// </summary>
        private static Stream Res(string name)
        {
            return typeof(Plugin).Assembly.GetManifestResourceStream("JalmeNex." + name);
        }

        /// <summary>
        /// A missing resource gives null, while a read error from DanceClip.Load is thrown to the
        /// caller.
        /// </summary>
        private static DanceClip LoadClip(string res)
        {
            using (Stream s = Res(res))
            {
                return s == null ? null : DanceClip.Load(s);
            }
        }

        /// <summary>
        /// All three pieces must load for the show to run; a production that has them returns early
        /// on later calls.
        /// </summary>
        private bool EnsureAssets(Production p)
        {
            if (p.dance != null && p.track != null && p.stage != null)
            {
                return true;
            }

            // Only one load attempt per production, so a broken file is not retried on every
            // catch.
            if (p.assetsTried)
            {
                return false;
            }

            p.assetsTried = true;
            try
            {
                // Pieces that did load are kept even when another one fails.
                p.dance = LoadClip(p.danceRes);
                using (Stream s = Res(p.camRes))
                {
                    if (s != null)
                    {
                        p.track = CamTrack.Load(s);
                    }
                }

                using (Stream s = Res(p.stageRes))
                {
                    if (s != null)
                    {
                        p.stage = StageData.Load(s);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not load the " + p.name + " show: " + e);
            }

            bool ok = p.dance != null && p.track != null && p.stage != null;
            if (!ok)
            {
                Plugin.Log.LogWarning(p.name + " show data is missing or unreadable; the catch will simply hurt instead.");
            }

            return ok;
        }

        /// <summary>
        /// The 4x4 placeholder is only a container: LoadImage replaces its size and pixels. On a
        /// decode failure it is returned unconfigured.
        /// </summary>
        private static Texture2D LoadTexture(byte[] bytes, string name)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, true)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            if (!t.LoadImage(bytes))
            {
                return t;
            }

            // Stage textures tile, so they repeat. Apply(false, true) uploads without rebuilding
            // mips and drops the CPU copy.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Every scene object is created on layer 0, which EnsureRig always adds to the camera's
        /// culling mask; worldPositionStays false keeps the local transform at its defaults.
        /// </summary>
        private static Transform Child(string name, Transform parent)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.layer = 0;
            return g.transform;
        }

        /// <summary>
        /// The stage is built at most once per production; after a failed build, stageTried makes
        /// later calls return false at once.
        /// </summary>
        private bool EnsureStage(Production p)
        {
            if (p.root != null)
            {
                return true;
            }

            if (p.stageTried)
            {
                return false;
            }

            p.stageTried = true;
            try
            {
                BuildProduction(p);
                // Logged only after BuildProduction returned without throwing.
                Plugin.Log.LogInfo(p.name + " stage built (" + p.stage.chunks.Length + " pieces).");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not build the " + p.name + " stage: " + e);
                // A half-built root is destroyed so a later call cannot mistake it for a finished
                // stage.
                if (p.root != null)
                {
                    Destroy(p.root);
                }

                p.root = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the first of these transparent shaders that is found; null means layer
        /// materials, blobs, pools and the SC extras are all skipped.
        /// </summary>
        private static Shader LayerShader()
        {
            return MJAssets.FindShader(
                "Sprites/Default",
                "UI/Default",
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Standard Unlit");
        }

        /// <summary>
        /// Builds the scene in a fixed order: textures, then materials with their cue, scroll and
        /// feed lists, then the part hierarchy, meshes, performer, blob, lamps and, for SC only,
        /// curtain, crowd, dancers and shadow casters. Any exception thrown here reaches
        /// EnsureStage, which discards the root.
        /// </summary>
        private void BuildProduction(Production p)
        {
            // The stage lives under a hidden root of its own that survives scene loads.
            p.root = new GameObject("JalmeNex_Stage_" + (p.kind == KindSC ? "SC" : "ST"));
            // The root survives scene loads and stays inactive until StartShow activates it, so
            // nothing renders between shows.
            DontDestroyOnLoad(p.root);
            p.root.SetActive(false);
            p.root.transform.position = p.origin;

            // The lit shader is required; the exception makes EnsureStage give up on this
            // production.
            Shader hdLit = MJAssets.FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
            if (hdLit == null)
            {
                throw new Exception("HDRP/Lit shader not found");
            }

            Shader layer = LayerShader();
            if (layer == null)
            {
                Plugin.Log.LogWarning("No see-through shader found; the stage's light panels and beams will be missing.");
            }

            StageData sd = p.stage;
            // Each texture is decoded from its bytes once; materials share the results by index.
            Texture2D[] tex = new Texture2D[sd.textures.Length];
            for (int i = 0; i < tex.Length; i++)
            {
                tex[i] = LoadTexture(sd.textures[i], "MJ_Stage_" + i);
            }

            Material[] mats = new Material[sd.mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                StageData.Mat m = sd.mats[i];
                // A texture index outside the decoded list leaves the material untextured instead
                // of failing.
                Texture2D t = m.tex >= 0 && m.tex < tex.Length ? tex[m.tex] : null;
                // order packs two numbers: order 307, for example, gives group 3 and slot 7, and a
                // slot-7 layer material draws at queue 2980 + 14 = 2994.
                int group = m.order / 100;
                int slot = m.order % 100;
                // Kind 0 is an opaque lit material; any other kind is a see-through layer.
                if (m.kind == 0)
                {
                    Material om = new Material(hdLit)
                    {
                        name = "MJ_Stage_" + i,
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    if (t != null)
                    {
                        MJAssets.SetTex(om, t, "_BaseColorMap", "_MainTex");
                    }

                    MJAssets.SetCol(om, m.tint, "_BaseColor", "_Color");
                    MJAssets.SetF(om, m.smooth, "_Smoothness", "_Glossiness");
                    MJAssets.SetF(om, 0f, "_Metallic");
                    // The glow colour is kept in linear space, because cues re-apply it each frame
                    // at a varying level.
                    Color typical = (m.tint * m.typical).linear;
                    MJAssets.SelfGlow(om, m.glow, typical);
                    MJAssets.Validate(om);
                    mats[i] = om;
                    // Near-zero scroll rates are ignored so static materials are not rewritten
                    // each frame.
                    if (m.scroll.sqrMagnitude > 1e-10f)
                    {
                        p.matScrolls.Add(new MatScroll { mat = om, rate = m.scroll });
                    }

                    // Any group above 0 becomes a light cue; Drive only updates cues for SC, so ST
                    // cue materials keep their build-time look.
                    if (group > 0)
                    {
                        p.cues.Add(new Cue { mat = om, group = group, glow = m.glow, typical = typical });
                    }

                    // Feed materials are also group 6 cues, so their glow is held at level 0.85.
                    // Each texture saved in feedStandIn sits at the same index as its material,
                    // and StopFeed relies on that.
                    if (group == GroupFeed)
                    {
                        p.feedMats.Add(om);                     // the stage screens that show the live feed
                        p.feedStandIn.Add(t);
                    }
                }
                else if (layer == null)
                {
                    // Without a layer shader, only ST's slot-0 layer gets a lit glowing
                    // substitute; every other layer material stays null, and its chunks are
                    // skipped below.
                    if (slot == 0 && p.kind == KindST)
                    {
                        Material fm = new Material(hdLit)
                        {
                            name = "MJ_StagePanels",
                            hideFlags = HideFlags.HideAndDontSave,
                        };
                        if (t != null)
                        {
                            MJAssets.SetTex(fm, t, "_BaseColorMap", "_MainTex");
                        }

                        MJAssets.SelfGlow(fm, 1f, m.typical.linear);
                        MJAssets.Validate(fm);
                        mats[i] = fm;
                        // This substitute is always added to the scroll list, even when its rate
                        // is zero.
                        p.matScrolls.Add(new MatScroll { mat = fm, rate = m.scroll });
                    }
                }
                else
                {
                    // Layer materials keep the stage's tint and take their draw order from the
                    // slot.
                    Material lm = new Material(layer)
                    {
                        name = "MJ_StageLayer_" + i,
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    if (t != null)
                    {
                        lm.mainTexture = t;
                    }

                    if (lm.HasProperty("_Color"))
                    {
                        lm.SetColor("_Color", m.tint);
                    }

                    if (lm.HasProperty("_TintColor"))
                    {
                        lm.SetColor("_TintColor", m.tint * 0.5f);
                    }

                    // Draw order from the stage data.
                    lm.renderQueue = 2980 + slot * 2;
                    mats[i] = lm;
                    // Layer cues remember their tint instead of a glow, because Drive sets their
                    // colour and alpha directly.
                    if (group > 0)
                    {
                        p.cues.Add(new Cue { mat = lm, group = group, layer = true, tint = m.tint });
                    }
                }
            }

            // Only productions with scaleStage honour the StageScale setting, clamped to 0.3 to 3.
            float scale = p.scaleStage
                ? Mathf.Clamp(Plugin.StageScale.Value, 0.3f, 3f)
                : 1f;
            p.stageRoot = Child("Stage", p.root.transform);
            // One stage unit becomes WorldPerUnit world units, times the optional scale.
            p.stageRoot.localScale = Vector3.one * (p.WorldPerUnit * scale);

            int n = sd.parts.Length;
            p.partT = new Transform[n];
            p.partBase = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                StageData.Part pt = sd.parts[i];
                // A parent must appear earlier in the list; otherwise the part hangs directly
                // under the stage root.
                bool ok = pt.parent >= 0 && pt.parent < i;
                p.partT[i] = Child("Part" + i, ok ? p.partT[pt.parent] : p.stageRoot);
                // Rest positions are stored absolute, so a child's local position is the
                // difference. A parent at (0,10,0) and a child at (2,12,0), for example, give the
                // child a local position of (2,2,0).
                p.partBase[i] = ok ? pt.rest - sd.parts[pt.parent].rest : pt.rest;
                p.partT[i].localPosition = p.partBase[i];
                // Only parts with keyframes are re-evaluated each frame in Drive.
                if (pt.keys != null && pt.keys.Length > 0)
                {
                    p.movingParts.Add(i);
                }
            }

            for (int i = 0; i < sd.chunks.Length; i++)
            {
                StageData.Chunk c = sd.chunks[i];
                // Chunks whose material was not built (null) are left out of the scene.
                Material mat = mats[c.mat];
                if (mat == null)
                {
                    continue;
                }

                StageData.Mat m = sd.mats[c.mat];
                bool opaque = m.kind == 0;
                // Normals are computed for opaque chunks, and for every chunk when no layer shader
                // exists and the substitute is lit.
                Mesh mesh = MakeMesh(c, "MJ_Stage_" + i, opaque || layer == null);

                // Each chunk sits under its part, so it moves with that part's animation.
                Transform hold = Child("Piece" + i, p.partT[c.part]);
                Renderer r;
                if (c.delta != null)
                {
                    // One blend shape from the rest pose to the full bounce.
                    mesh.AddBlendShapeFrame("bounce", 100f, c.delta, null, null);
                    // Bouncing chunks need a SkinnedMeshRenderer, because only that renderer can
                    // weight the blend shape at runtime.
                    SkinnedMeshRenderer sm = hold.gameObject.AddComponent<SkinnedMeshRenderer>();
                    sm.sharedMesh = mesh;
                    sm.sharedMaterial = mat;

                    // Bounds widened for the blend, so the moving piece is never culled.
                    Bounds b = mesh.bounds;
                    b.Expand(new Vector3(30f, 12f, 4f));
                    sm.localBounds = b;
                    // The widened bounds above replace per-frame bound updates while off screen.
                    sm.updateWhenOffscreen = false;
                    p.bouncers.Add(sm);
                    r = sm;
                }
                else
                {
                    hold.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer mr = hold.gameObject.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    r = mr;
                }

                // No stage piece casts or receives shadows, and the lamps are shadowless too.
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;

                // Scrolling layers rewrite their own uvs each frame.
                if (m.kind == 1 && layer != null && m.scroll.sqrMagnitude > 1e-10f)
                {
                    // Marked dynamic because its uvs are re-uploaded while the show runs. Meshes
                    // with more than 6000 uvs are rewritten at most ten times a second; smaller
                    // ones every frame.
                    mesh.MarkDynamic();
                    p.uvScrolls.Add(new UvScroll
                    {
                        mesh = mesh,
                        src = c.uv,
                        work = new Vector2[c.uv.Length],
                        rate = m.scroll,
                        interval = c.uv.Length > 6000 ? 0.1f : 0f,
                    });
                }

                // One-sided pieces are recorded so Drive can hide them when the camera is behind
                // them.
                if (c.oneSided)
                {
                    p.sheets.Add(new Sheet { r = r, normal = c.normal, centre = c.centre });
                }
            }

            // The texture bytes are dropped once uploaded; stageTried prevents a rebuild, so they
            // are not needed again.
            sd.textures = null;
            Transform perfHolder = Performer("Performer", p);
            // The performer's glow setting is clamped to 0 to 3, and the last argument asks for
            // the SC variant. Without a performer the whole build fails.
            p.performer = MJAssets.BuildPuppet(perfHolder, 0, Mathf.Clamp(Plugin.ShowPerformerGlow.Value, 0f, 3f), p.kind == KindSC);
            if (p.performer == null)
            {
                throw new Exception("performer model unavailable");
            }

            // Made before any pool, because this first blob also creates blobQuad, which MakePool
            // needs.
            p.shadowBlob = MakeBlob(p.root.transform, 1.9f);

            // The stage lamps, scaled by Plugin.ShowLampBrightness; no shadows.
            float lamp = Mathf.Clamp(Plugin.ShowLampBrightness.Value, 0f, 10f);
            // ST gets three lamps and returns here, so dancers, the walk-on and curtain shadows
            // are only ever built for SC.
            if (p.kind == KindST)
            {
                p.keyLight = MakeSpot(p, "FollowSpot", new Color(1f, 0.96f, 0.9f), 1150f * lamp, 17f);
                p.rimLeft = MakeSpot(p, "RimLeft", new Color(1f, 0.35f, 0.9f), 520f * lamp, 26f);
                p.rimRight = MakeSpot(p, "RimRight", new Color(0.3f, 0.75f, 1f), 520f * lamp, 26f);
                return;
            }
            else
            {
                p.keyLight = MakeSpot(p, "FollowSpot", new Color(1f, 0.97f, 0.92f), 1300f * lamp, 16f);
                p.wash = MakeSpot(p, "Wash", new Color(1f, 0.93f, 0.85f), 2600f * lamp, 46f);
                p.rimLeft = MakeSpot(p, "RimLeft", new Color(0.45f, 0.35f, 1f), 650f * lamp, 34f);
                p.rimRight = MakeSpot(p, "RimRight", new Color(0.3f, 0.7f, 1f), 650f * lamp, 34f);
                // Curtain, crowd or pool failures are only logged; the show runs without them and
                // curtain may stay null.
                try
                {
                    BuildScExtras(p, layer);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Curtain / crowd / light pools unavailable: " + e);
                }
            }

            // If the dancers fail, extras is reset to empty so Drive's loops have nothing to do.
            try
            {
                BuildExtras(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The backup dancers could not be set up; he performs alone: " + e);
                p.extras = new Extra[0];
            }

            // Shadow casters are only needed when there is a curtain to cast onto.
            if (p.curtain != null)
            {
                BuildShadowCasters(p);
            }
        }

        /// <summary>
        /// The performer's and the backup dancers' meshes (and the dancers' hats) as casters for the curtain
        /// shadows. Any failure falls back to outlines.
        /// </summary>
        private void BuildShadowCasters(Production p)
        {
            try
            {
                // The performer gets a mesh caster only when his skin is accepted; otherwise the
                // shadow job falls back to his solved figure.
                ShadowCaster mj = new ShadowCaster();
                if (mj.AddRenderer(p.performer.skin, 0.006f))
                {
                    p.mjCaster = mj;
                }

                int live = 0;
                // Counts triangles for the log line only, starting with the performer's when his
                // caster was kept.
                int tris = p.mjCaster != null ? mj.Triangles : 0;
                for (int i = 0; i < p.extras.Length; i++)
                {
                    Extra x = p.extras[i];
                    // Only dancers get casters; the walk-on is neither a dancer nor a shadow
                    // source.
                    if (!x.dancer || x.body == null)
                    {
                        continue;
                    }

                    ShadowCaster c = new ShadowCaster();
                    foreach (SkinnedMeshRenderer r in x.body.skins)
                    {
                        c.AddRenderer(r, 0.01f);
                    }

                    if (x.hat != null)
                    {
                        foreach (MeshFilter f in x.hat.GetComponentsInChildren<MeshFilter>(true))
                        {
                            c.AddRigidRenderer(f);
                        }
                    }

                    // A dancer whose renderers were all refused gets no caster and is drawn as a
                    // figure instead.
                    if (c.Count > 0)
                    {
                        x.caster = c;
                        live++;
                        tris += c.Triangles;
                    }
                }

                Plugin.Log.LogInfo("Curtain shadows: " + (p.mjCaster != null ? "his model" : "his outline only")
                    + ", " + live + " dancers' models (" + tris + " triangles).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Curtain shadows fall back to outlines: " + e.Message);
                // On any failure every mesh caster is cleared, so all shadows use outlines
                // consistently.
                p.mjCaster = null;
                for (int i = 0; i < p.extras.Length; i++)
                {
                    p.extras[i].caster = null;
                }
            }
        }

        /// <summary>The Smooth Criminal extras: the curtain, the glow-stick crowd and the coloured light pools.</summary>
        private void BuildScExtras(Production p, Shader layer)
        {
            // Curtain, crowd and pools are all see-through effects, so without a layer shader none
            // is built.
            if (layer == null)
            {
                return;
            }

            p.curtain = ScCurtain.Build(p.stageRoot, layer);

            byte[] crowdData = null;
            using (Stream s = Res("sc_crowd.bin"))
            {
                if (s != null)
                {
                    // The crowd data is read in one piece into a buffer the size of the stream.
                    crowdData = new byte[s.Length];
                    s.Read(crowdData, 0, crowdData.Length);
                }
            }

            // A missing crowd resource just means no crowd; the curtain is built regardless.
            if (crowdData != null)
            {
                p.crowd = ScCrowd.Build(p.stageRoot, layer, crowdData);
            }

            // A soft disc for the light pools: fully covered in the middle, fading over the outer
            // 35 percent of the radius.
            Texture2D poolTex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
            };
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    float d = Mathf.Sqrt(u * u + v * v);
                    // For example, a pixel at d = 0.825 gets edge 0.5, smoothstep 0.5 and alpha
                    // 0.5 × (0.75 + 0.25 × 0.175) ≈ 0.40; from d = 1 outwards alpha is 0.
                    float edge = Mathf.Clamp01((1f - d) / 0.35f);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, edge * edge * (3f - 2f * edge) * (0.75f + 0.25f * (1f - d)));
                }
            }

            poolTex.SetPixels(px);
            poolTex.Apply(false, true);
            // Queue 2984 draws the pools just under the blobs at 2985. The alpha set here is
            // replaced each frame by Drive's pool colour.
            p.poolMat = new Material(layer)
            {
                hideFlags = HideFlags.HideAndDontSave,
                mainTexture = poolTex,
                renderQueue = 2984,
            };
            // The performer's pool is 3 units across; the dancers' pools are made smaller in
            // BuildExtras.
            p.mjPool = MakePool(p, 3f);
            Plugin.Log.LogInfo("Smooth Criminal show extras: curtain, "
                + (p.crowd != null ? p.crowd.count + " glow sticks" : "no crowd") + ".");
        }

        /// <summary>
        /// Returns null without the pool material or the shared quad; callers and Drive treat a
        /// null pool as absent.
        /// </summary>
        private Transform MakePool(Production p, float size)
        {
            if (p.poolMat == null || blobQuad == null)
            {
                return null;
            }

            Transform t = Child("LightPool", p.root.transform);
            // The quad is a unit square in the XZ plane, so size is the pool's diameter.
            t.localScale = new Vector3(size, 1f, size);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = blobQuad;
            MeshRenderer mr = t.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = p.poolMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return t;
        }

        /// <summary>
        /// Builds a hidden mesh from one stage chunk; normals are optional because see-through
        /// layers do not need them.
        /// </summary>
        private static Mesh MakeMesh(StageData.Chunk c, string name, bool normals)
        {
            Mesh mesh = new Mesh
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // 16-bit indices reach only 65535 vertices, so larger chunks switch to 32-bit indices.
            if (c.pos.Length > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }

            mesh.vertices = c.pos;
            mesh.uv = c.uv;
            mesh.triangles = c.tris;
            if (normals)
            {
                mesh.RecalculateNormals();
            }

            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Holder for a rig-driven body: under the production root, turned 180° about Y and scaled
        /// by Rig.WorldScale; the performer and every extra use it.
        /// </summary>
        private static Transform Performer(string name, Production p)
        {
            Transform t = Child(name, p.root.transform);
            t.localRotation = Quaternion.Euler(0f, 180f, 0f);
            t.localScale = Vector3.one * Rig.WorldScale;
            return t;
        }

        /// <summary>
        /// Returns null when no layer shader exists, in which case blobs and pools are absent.
        /// </summary>
        private Transform MakeBlob(Transform parent, float size)
        {
            Shader layer = LayerShader();
            if (layer == null)
            {
                return null;
            }

            // The blob material, texture and quad are made once and shared by all productions.
            if (blobMat == null)
            {
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp,
                };
                Color[] px = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x + 0.5f) / 64f * 2f - 1f;
                        float v = (y + 0.5f) / 64f * 2f - 1f;
                        // Alpha falls off as the square of the distance from the centre: 0.75 in
                        // the middle, 0.1875 halfway out, 0 at the edge.
                        float k = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                        px[y * 64 + x] = new Color(0f, 0f, 0f, k * k * 0.75f);
                    }
                }

                tex.SetPixels(px);
                tex.Apply(false, true);
                blobMat = new Material(layer)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    mainTexture = tex,
                    renderQueue = 2985,
                };
                // A unit quad centred on the origin in the XZ plane, so scale alone sets the
                // diameter.
                blobQuad = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                blobQuad.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f),
                    new Vector3(-0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, -0.5f),
                };
                blobQuad.uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(0f, 1f),
                    new Vector2(1f, 1f),
                    new Vector2(1f, 0f),
                };
                blobQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                blobQuad.RecalculateBounds();
            }

            Transform t = Child("Shadow", parent);
            t.localScale = new Vector3(size, 1f, size);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = blobQuad;
            MeshRenderer mr = t.gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = blobMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return t;
        }

        /// <summary>
        /// The same colour, range, cone and intensity are set on the Light and on its HDRP data. If
        /// the HDRP part fails, the plain Light settings remain.
        /// </summary>
        private Light MakeSpot(Production p, string name, Color colour, float candela, float angle)
        {
            Transform t = Child(name, p.root.transform);
            Light l = t.gameObject.AddComponent<Light>();
            l.type = UnityEngine.LightType.Spot;
            l.color = colour;
            l.range = 140f;
            l.spotAngle = angle;
            l.innerSpotAngle = angle * 0.6f;
            l.intensity = candela;
            l.shadows = LightShadows.None;
            try
            {
                HDAdditionalLightData hd = t.gameObject.AddComponent<HDAdditionalLightData>();
                HDAdditionalLightData.InitDefaultHDAdditionalLightData(hd);
                // The second argument puts the inner cone at 60 percent, matching innerSpotAngle
                // above.
                hd.SetSpotAngle(angle, 60f);
                hd.SetRange(140f);
                hd.color = colour;
                hd.SetIntensity(candela, LightUnit.Candela);
                hd.EnableShadows(false);
                hd.affectsVolumetric = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Stage lamp '" + name + "' uses default settings: " + e.Message);
            }

            return l;
        }

        /// <summary>
        /// The Smooth Criminal backup dancers: four copies of the crew model in a suit, each on its own clip and
        /// wearing the gray hat; and the Bracken as a walk-on, visible only during its own window.
        /// </summary>
        private void BuildExtras(Production p)
        {
            List<Extra> list = new List<Extra>();
            // Dancer and walk-on glow is clamped to 0 to 3.
            float glow = Mathf.Clamp(Plugin.ScShowBackupGlow.Value, 0f, 3f);

            // The hat is optional; an unreadable file just leaves the dancers bareheaded.
            StageData hatData = null;
            try
            {
                using (Stream s = Res("sc_hat.bin"))
                {
                    if (s != null)
                    {
                        hatData = StageData.Load(s);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hat model unreadable: " + e.Message);
            }

            Mesh[] hatMeshes = null;
            Material[] hatMats = null;
            if (hatData != null)
            {
                BuildSmallModel(hatData, out hatMeshes, out hatMats);
            }

            // Dancers need the setting on and a crew model with a material to copy.
            if (Plugin.ScShowBackups.Value && FindCrewModel(out SkinnedMeshRenderer crew, out Transform crewRoot, out Material suit))
            {
                string[] clipNames = { "sc_show_d1.bin", "sc_show_d2.bin", "sc_show_d3.bin", "sc_show_d4.bin" };
                for (int d = 0; d < clipNames.Length; d++)
                {
                    Extra x = new Extra { clipRes = clipNames[d] };
                    x.clip = LoadClip(x.clipRes);
                    // A missing clip skips only that dancer.
                    if (x.clip == null)
                    {
                        Plugin.Log.LogWarning("Backup dancer clip " + x.clipRes + " missing.");
                        continue;
                    }

                    x.holder = Performer("Backup" + (d + 1), p);
                    x.body = MJRetarget.Build(new SkinnedMeshRenderer[] { crew }, crewRoot, suit, glow, false,
                        x.holder, "BackupDancer" + (d + 1));
                    // A failed copy stops the loop, so no later dancer is tried either.
                    if (x.body == null)
                    {
                        Destroy(x.holder.gameObject);
                        break;
                    }

                    if (hatMeshes != null)
                    {
                        x.hat = Child("GrayHat", x.holder);
                        for (int i = 0; i < hatMeshes.Length; i++)
                        {
                            Component c = Child("Part" + i, x.hat);
                            c.gameObject.AddComponent<MeshFilter>().sharedMesh = hatMeshes[i];
                            MeshRenderer mr = c.gameObject.AddComponent<MeshRenderer>();
                            mr.sharedMaterial = hatMats[i];
                            mr.shadowCastingMode = ShadowCastingMode.Off;
                            mr.receiveShadows = false;
                        }

                        // The hat follows the dancer's head size: a head radius of 0.2 at setting
                        // 1 gives 0.2 × 1.08 = 0.216. The setting is clamped to 0.2 to 4.
                        x.hatScale = x.body.headRadius * 1.08f * Mathf.Clamp(Plugin.ScShowHatSize.Value, 0.2f, 4f);
                        x.hat.localScale = Vector3.one * x.hatScale;
                    }

                    // Each dancer gets a 1.7 blob and a 2.6 pool; the dancer flag makes it a
                    // curtain shadow source.
                    x.blob = MakeBlob(p.root.transform, 1.7f);
                    x.pool = MakePool(p, 2.6f);
                    x.dancer = true;
                    list.Add(x);
                }
            }

            // The walk-on: the Bracken's own model on its own clip, only inside its window.
            if (Plugin.ScShowBracken.Value)
            {
                GameObject brack = FindBracken();
                if (brack != null)
                {
                    // The walk-on's clip runs on local time t − 180 and shows only from 4.83 to
                    // 17.83 local seconds, that is show time 184.83 to 197.83. Its non-zero offset
                    // keeps it out of the group centre.
                    Extra x = new Extra
                    {
                        clipRes = "sc_show_ex.bin",
                        offset = 180f,
                        from = 4.8333335f,
                        to = 17.833334f,
                    };
                    x.clip = LoadClip(x.clipRes);
                    // Meshes are only searched when the clip loaded.
                    List<SkinnedMeshRenderer> meshes = x.clip == null ? null : BodyMeshes(brack);
                    if (x.clip == null)
                    {
                        Plugin.Log.LogWarning("Walk-on clip missing; the show goes on without the Bracken.");
                    }
                    else if (meshes == null || meshes.Count == 0)
                    {
                        Plugin.Log.LogWarning("The Bracken has no body mesh to copy; the show goes on without it.");
                    }
                    else
                    {
                        x.holder = Performer("WalkOn", p);
                        x.body = MJRetarget.Build(meshes, brack.transform, null, glow, true,
                            x.holder, "Bracken");
                        if (x.body != null)
                        {
                            x.blob = MakeBlob(p.root.transform, 2f);
                            // The walk-on gets a blob but no pool and no caster.
                            list.Add(x);
                        }
                        else
                        {
                            Destroy(x.holder.gameObject);
                        }
                    }
                }
                else
                {
                    Plugin.Log.LogWarning("The Bracken was not found among this game's monsters; the show goes on without it.");
                }
            }

            // Dancers come first, in clip order, with the walk-on last when present.
            p.extras = list.ToArray();
        }

        /// <summary>
        /// The body meshes to copy: every mesh whose name is not an LOD, plus the largest LOD mesh, largest first.
        /// </summary>
        private static List<SkinnedMeshRenderer> BodyMeshes(GameObject root)
        {
            List<SkinnedMeshRenderer> all = new List<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers without a mesh or with an empty mesh are left out.
                if (r == null || r.sharedMesh == null || r.sharedMesh.vertexCount <= 0)
                {
                    continue;
                }

                all.Add(r);
            }

            List<SkinnedMeshRenderer> meshes = new List<SkinnedMeshRenderer>();
            SkinnedMeshRenderer lod = null;
            foreach (SkinnedMeshRenderer r in all)
            {
                // All meshes named with "lod" compete, and only the one with the most vertices is
                // kept.
                if (r.name.ToLowerInvariant().Contains("lod"))
                {
                    if (lod == null || r.sharedMesh.vertexCount > lod.sharedMesh.vertexCount)
                    {
                        lod = r;
                    }
                }
                else
                {
                    meshes.Add(r);
                }
            }

            if (lod != null)
            {
                meshes.Add(lod);
            }

            // Sorted by vertex count, largest first.
            meshes.Sort((a, b) => b.sharedMesh.vertexCount.CompareTo(a.sharedMesh.vertexCount));
            return meshes;
        }

        /// <summary>The hat model: one mesh per chunk and one lit material per stage material.</summary>
        private static void BuildSmallModel(StageData d, out Mesh[] meshes, out Material[] mats)
        {
            Shader hdLit = MJAssets.FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
            meshes = new Mesh[d.chunks.Length];
            mats = new Material[d.chunks.Length];
            Material[] m = new Material[d.mats.Length];
            // Each stage material is made once and shared by every chunk that uses it; all hat
            // chunks get normals.
            for (int i = 0; i < d.chunks.Length; i++)
            {
                StageData.Chunk c = d.chunks[i];
                meshes[i] = MakeMesh(c, "MJ_Hat_" + i, true);
                if (m[c.mat] == null)
                {
                    StageData.Mat sm = d.mats[c.mat];
                    Material mt = new Material(hdLit)
                    {
                        name = "MJ_GrayHat_" + c.mat,
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                    MJAssets.SetCol(mt, sm.tint, "_BaseColor", "_Color");
                    MJAssets.SetF(mt, sm.smooth, "_Smoothness", "_Glossiness");
                    MJAssets.SetF(mt, 0f, "_Metallic");
                    MJAssets.SelfGlow(mt, sm.glow, sm.tint.linear);
                    MJAssets.Validate(mt);
                    m[c.mat] = mt;
                }

                mats[i] = m[c.mat];
            }
        }

        /// <summary>
        /// The crew model from the first player with one, dressed in the first suit whose name says orange,
        /// else the first unlockable's suit, else the model's own material.
        /// </summary>
        private static bool FindCrewModel(out SkinnedMeshRenderer smr, out Transform root, out Material suit)
        {
            smr = null;
            root = null;
            suit = null;
            try
            {
                StartOfRound r = StartOfRound.Instance;
                if (r == null)
                {
                    return false;
                }

                // The first player script with a model mesh supplies both the mesh and the bone
                // root.
                foreach (PlayerControllerB crew in r.allPlayerScripts)
                {
                    if (crew == null || crew.thisPlayerModel == null || crew.thisPlayerModel.sharedMesh == null)
                    {
                        continue;
                    }

                    smr = crew.thisPlayerModel;
                    root = crew.transform;
                    break;
                }

                if (smr == null)
                {
                    Plugin.Log.LogWarning("No crew model found for the backup dancers.");
                    return false;
                }

                List<UnlockableItem> items = r.unlockablesList != null ? r.unlockablesList.unlockables : null;
                if (items != null)
                {
                    foreach (UnlockableItem u in items)
                    {
                        // The first unlockable with a suit material and "orange" in its name,
                        // case-insensitively, wins.
                        if (u != null && u.suitMaterial != null && u.unlockableName != null
                            && u.unlockableName.ToLowerInvariant().Contains("orange"))
                        {
                            suit = u.suitMaterial;
                            break;
                        }
                    }

                    // Otherwise the first unlockable's suit is used, which may be null.
                    if (suit == null && items.Count > 0 && items[0] != null)
                    {
                        suit = items[0].suitMaterial;
                    }
                }

                if (suit == null)
                {
                    suit = smr.sharedMaterial;
                }

                // False only when no material was found at all.
                return suit != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not find the crew model: " + e.Message);
                return false;
            }
        }

        /// <summary>The Bracken's prefab, from this game's level enemy lists.</summary>
        private static GameObject FindBracken()
        {
            try
            {
                StartOfRound r = StartOfRound.Instance;
                if (r == null)
                {
                    return null;
                }

                foreach (SelectableLevel l in r.levels)
                {
                    if (l == null || l.Enemies == null)
                    {
                        continue;
                    }

                    foreach (SpawnableEnemyWithRarity e in l.Enemies)
                    {
                        if (e == null || e.enemyType == null || e.enemyType.enemyPrefab == null)
                        {
                            continue;
                        }

                        // The monster is identified by its FlowermanAI component; levels are
                        // searched in list order and the first match is returned.
                        if (e.enemyType.enemyPrefab.GetComponent<FlowermanAI>() != null)
                        {
                            return e.enemyType.enemyPrefab;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not look for the Bracken: " + e.Message);
            }

            return null;
        }

        // ------------------------------------------------------------------
        // The show camera: our own, copied from the game's.
        // ------------------------------------------------------------------

        private bool EnsureRig(Camera like)
        {
            // The rig is built once and shared by both productions.
            if (rig != null)
            {
                return true;
            }

            if (rigTried)
            {
                return false;
            }

            rigTried = true;
            // The rig stays inactive until StartShow activates it.
            rig = new GameObject("JalmeNex_ShowCamera");
            DontDestroyOnLoad(rig);
            rig.SetActive(false);
            Transform t = rig.transform;

            cam = rig.AddComponent<Camera>();
            HDAdditionalCameraData donor = null;
            if (like != null)
            {
                // Settings start as a copy of the player's gameplay camera, and its HDRP data is
                // copied further down.
                cam.CopyFrom(like);
                donor = like.GetComponent<HDAdditionalCameraData>();
            }

            rig.tag = "Untagged";                               // not the game's main camera
            // Layer 0 is always added, because every object Child creates is on layer 0.
            cam.cullingMask = (like != null ? like.cullingMask : -1) | 1;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 900f;
            // Depth is set three above the copied camera.
            cam.depth = (like != null ? like.depth : 0f) + 3f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
            cam.useOcclusionCulling = false;
            cam.rect = new Rect(0f, 0f, 1f, 1f);

            // HDRP camera data, copied from the game's camera where it has one; cleared to black.
            int bit = 0;
            try
            {
                camData = rig.GetComponent<HDAdditionalCameraData>();
                if (camData == null)
                {
                    camData = rig.AddComponent<HDAdditionalCameraData>();
                }

                if (donor != null)
                {
                    donor.CopyTo(camData);
                }

                camData.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
                camData.backgroundColorHDR = Color.black;
                camData.volumeAnchorOverride = null;

                // An empty volume mask is replaced with layer 0. The loop then finds the lowest
                // set bit: a mask of 0b1000, for example, gives bit 3.
                int mask = camData.volumeLayerMask.value;
                if (mask == 0)
                {
                    mask = 1;
                    camData.volumeLayerMask = mask;
                }

                while (bit < 31 && (mask & (1 << bit)) == 0)
                {
                    bit++;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Stage camera uses default settings: " + e.Message);
            }

            // Own global volume on the camera's first volume layer: fixed exposure and no fog.
            try
            {
                // The volume sits on the camera's first volume layer, so this camera sees it. The
                // very high priority makes it win there.
                Transform vol = Child("Volume", t);
                vol.gameObject.layer = bit;
                Volume v = vol.gameObject.AddComponent<Volume>();
                v.isGlobal = true;
                v.priority = 10000f;
                v.weight = 1f;
                VolumeProfile prof = ScriptableObject.CreateInstance<VolumeProfile>();
                prof.hideFlags = HideFlags.HideAndDontSave;
                Exposure ex = prof.Add<Exposure>(false);
                // Fixed exposure at 0 EV with no compensation, and fog switched off.
                ex.mode.value = ExposureMode.Fixed;
                ex.mode.overrideState = true;
                ex.fixedExposure.value = 0f;
                ex.fixedExposure.overrideState = true;
                ex.compensation.value = 0f;
                ex.compensation.overrideState = true;
                Fog fog = prof.Add<Fog>(false);
                fog.enabled.value = false;
                fog.enabled.overrideState = true;
                v.sharedProfile = prof;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Stage exposure override unavailable: " + e.Message);
            }

            // Our own listener: off until a performance runs, then the only one enabled.
            listener = rig.AddComponent<AudioListener>();
            // Disabled until StartShow, and disabled again by Finish.
            listener.enabled = false;

            // The song plays flat (2D) with no doppler, at the highest priority (0), bypassing
            // effects and reverb zones.
            song = rig.AddComponent<AudioSource>();
            song.playOnAwake = false;
            song.loop = false;
            song.spatialBlend = 0f;
            song.dopplerLevel = 0f;
            song.priority = 0;
            song.bypassReverbZones = true;
            song.bypassEffects = true;
            song.bypassListenerEffects = true;
            return true;
        }

        /// <summary>
        /// Fills the parent rect completely.
        /// </summary>
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = new Vector2(0f, 0f);
            r.anchorMax = new Vector2(1f, 1f);
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Called at every show start; TearDownScreen destroys what this builds, so each show gets
        /// a fresh canvas and texture.
        /// </summary>
        private void BuildScreen(Camera like)
        {
            // The render texture matches the game's own player screen where there is one.
            RawImage playerScreen = null;
            RenderTexture source = null;
            try
            {
                // Any failure here just leaves playerScreen null.
                playerScreen = HUDManager.Instance != null ? HUDManager.Instance.playerScreenTexture : null;
                if (playerScreen != null)
                {
                    source = playerScreen.texture as RenderTexture;
                }
            }
            catch (Exception)
            {
            }

            if (source == null && like != null)
            {
                source = like.targetTexture;
            }

            // Copying the source descriptor keeps the game's resolution and format; otherwise a
            // point-filtered 860 by 520 texture is used.
            if (source != null)
            {
                screenTex = new RenderTexture(source.descriptor)
                {
                    filterMode = source.filterMode,
                };
            }
            else
            {
                screenTex = new RenderTexture(860, 520, 24, RenderTextureFormat.ARGB32)
                {
                    filterMode = FilterMode.Point,
                };
            }

            screenTex.name = "MJ_ShowScreen";
            screenTex.hideFlags = HideFlags.HideAndDontSave;
            screenTex.Create();
            // From here on the show camera renders only into this texture.
            cam.targetTexture = screenTex;

            canvasGo = new GameObject("JalmeNex_ShowScreen");
            DontDestroyOnLoad(canvasGo);
            canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort order 30000 puts the overlay above the game's own canvases.
            canvas.sortingOrder = 30000;

            // Black backing, then the picture, then the fade over both.
            Image fill = new GameObject("Black").AddComponent<Image>();
            fill.transform.SetParent(canvasGo.transform, false);
            fill.color = Color.black;
            fill.raycastTarget = false;
            Stretch(fill.rectTransform);

            RawImage view = new GameObject("View").AddComponent<RawImage>();
            view.transform.SetParent(canvasGo.transform, false);
            view.texture = screenTex;
            view.raycastTarget = false;
            if (playerScreen != null)
            {
                // The view copies the player screen's uv rect and any custom material, so the
                // picture is shown the way the game shows its own.
                view.uvRect = playerScreen.uvRect;
                if (playerScreen.material != null && playerScreen.material != playerScreen.defaultMaterial)
                {
                    view.material = playerScreen.material;
                }
            }

            Stretch(view.rectTransform);

            fadeImage = new GameObject("Fade").AddComponent<Image>();
            fadeImage.transform.SetParent(canvasGo.transform, false);
            fadeImage.color = Color.black;
            fadeImage.raycastTarget = false;
            Stretch(fadeImage.rectTransform);

            // The hint uses the game's chat font; if that fails, an IMGUI hint is added to the
            // canvas object instead.
            hintGui = null;
            try
            {
                hint = new GameObject("Hint").AddComponent<TextMeshProUGUI>();
                hint.transform.SetParent(canvasGo.transform, false);
                TMP_FontAsset font = null;
                try
                {
                    font = HUDManager.Instance.chatText.font;   // the game's own loaded font
                }
                catch (Exception)
                {
                }

                if (font != null)
                {
                    hint.font = font;
                }

                if (hint.font == null)
                {
                    throw new Exception("no font");
                }

                hint.text = "Press SPACE to end";
                hint.fontSize = Mathf.Max(14f, Screen.height * 0.027f);
                hint.alignment = TextAlignmentOptions.BottomRight;
                hint.enableWordWrapping = false;
                hint.raycastTarget = false;
                // Starts fully transparent; Drive fades it in after the skip grace.
                hint.color = new Color(1f, 1f, 1f, 0f);
                RectTransform hr = hint.rectTransform;
                hr.anchorMin = new Vector2(1f, 0f);
                hr.anchorMax = new Vector2(1f, 0f);
                hr.pivot = new Vector2(1f, 0f);
                hr.sizeDelta = new Vector2(Screen.width * 0.6f, Screen.height * 0.1f);
                // Anchored at the bottom-right corner with a margin of a few percent of the screen
                // size.
                hr.anchoredPosition = new Vector2(-Screen.width * 0.022f, Screen.height * 0.032f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Using the plain text fallback for the stage hint: " + e.Message);
                if (hint != null)
                {
                    Destroy(hint.gameObject);
                }

                hint = null;
                hintGui = canvasGo.AddComponent<HintGui>();
            }
        }

        // ------------------------------------------------------------------
        // Starting and owning it
        // ------------------------------------------------------------------

        private bool StartShow(PlayerControllerB p, Vector3 pushDir, int kind)
        {
            // A running show is left untouched and still counts as success.
            if (active)
            {
                return true;
            }

            // Any unknown kind falls back to ST.
            if (kind < 0 || kind >= prods.Length)
            {
                kind = KindST;
            }

            Production pr = prods[kind];
            try
            {
                // Loading or building failures return before any state changes.
                if (!EnsureAssets(pr) || !EnsureStage(pr))
                {
                    return false;
                }

                if (!EnsureRig(p.gameplayCamera))
                {
                    return false;
                }

                // The root and rig must be active before BuildScreen, which points the camera at
                // the new texture.
                pr.root.SetActive(true);
                rig.SetActive(true);
                BuildScreen(p.gameplayCamera);
                StartFeed(pr);
            }
            catch (Exception e)
            {
                // A failure here undoes the screen and deactivates the scene, so the next attempt
                // starts clean.
                Plugin.Log.LogError("Could not start the stage show: " + e);
                TearDownScreen();
                if (pr.root != null)
                {
                    pr.root.SetActive(false);
                }

                if (rig != null)
                {
                    rig.SetActive(false);
                }

                return false;
            }

            cur = pr;
            active = true;
            ending = false;
            diedElsewhere = false;
            player = p;
            push = pushDir;
            shownFor = 0f;
            endTimer = 0f;
            pr.hairInit = false;
            // The start is kept at least 20 s before the dance ends: with a 300 s dance and a
            // configured start of 290, the clock starts at 280.
            clock = Mathf.Clamp(StartAt(pr), 0f, pr.dance.Length - 20f);
            // A start past 195.6 counts the fire cue as already done, so it never fires mid-show.
            pr.exploded = clock > 195.6f;
            // The show ends 0.1 s before the dance clip's end.
            endAt = pr.dance.Length - 0.1f;

            int id = (int)p.playerClientId;

            try
            {
                p.DropAllHeldItemsAndSyncNonexact();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not drop held items: " + e.Message);
            }

            // For the local player this sets only the flag and timestamp; the model itself is left
            // alone.
            ApplyTaken(id, true, true);
            // State 1 announces the start; Finish sends 2 when he died and 0 otherwise.
            MJNet.SendShow(id, 1);

            Hold(true);

            // Only our listener may hear this scene; the muted ones come back when it ends.
            mutedListeners.Clear();
            // Every other enabled listener is muted; any failure is ignored and the show still
            // runs.
            try
            {
                foreach (AudioListener l in Object.FindObjectsOfType<AudioListener>())
                {
                    if (l != listener && l.enabled)
                    {
                        l.enabled = false;
                        mutedListeners.Add(l);
                    }
                }

                listener.enabled = true;
            }
            catch (Exception)
            {
            }

            try
            {
                song.volume = Mathf.Clamp01(Volume(pr));
                song.clip = Song(pr);
                if (song.clip != null)
                {
                    // The song starts at the show clock plus the configured offset, if the clip is long enough.
                    float into = clock + SongOffset(pr);
                    // The song only plays when at least half a second remains: with a 240 s clip,
                    // a start at 239.7 stays silent. A negative start plays from 0, and Update
                    // then pulls the clock to match.
                    if (into < song.clip.length - 0.5f)
                    {
                        song.time = Mathf.Max(0f, into);
                        song.Play();
                    }
                }
                else
                {
                    Plugin.Log.LogWarning("No song found for the " + pr.name + " show (sounds/"
                        + (pr.kind == KindSC ? "scshow" : "show") + "); the show runs without music.");
                }

                // One Drive with dt 0 poses the scene before the first frame. A zero dt also
                // forces uv scrolls and the shadow job to run inline.
                Drive(0f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not start the stage show: " + e);
                // A start failure after the player was taken ends the show without killing him.
                Finish(false);
                return false;
            }

            if (Plugin.LogStates.Value)
            {
                Plugin.Log.LogInfo(pr.name + " stage show started for " + p.playerUsername + ".");
            }

            return true;
        }

        /// <summary>Hold the player still: no moving, looking, sprinting or interacting.</summary>
        private void Hold(bool on)
        {
            // Hold does nothing once Finish has cleared player.
            if (player == null)
            {
                return;
            }

            try
            {
                if (on)
                {
                    player.disableMoveInput = true;
                    player.disableLookInput = true;
                    player.disableInteract = true;
                    player.isSprinting = false;
                }
                else if (!player.isPlayerDead)
                {
                    player.disableMoveInput = false;
                    player.disableLookInput = false;
                    player.disableInteract = false;
                }
            }
            catch (Exception)
            {
            }
        }

        private void StartFeed(Production p)
        {
            // Only productions with screen materials get a feed, and only after a screen texture
            // exists.
            if (p.feedMats.Count == 0 || screenTex == null)
            {
                return;
            }

            try
            {
                // A mipmapped copy of the show picture for the stage's own screens.
                RenderTextureDescriptor rd = screenTex.descriptor;
                // The copy needs no depth, no MSAA and mips it builds itself, which GenerateMips
                // fills after each copy.
                rd.depthBufferBits = 0;
                rd.msaaSamples = 1;
                rd.useMipMap = true;
                rd.autoGenerateMips = false;
                feedTex = new RenderTexture(rd)
                {
                    name = "MJ_ShowFeed",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                feedTex.Create();

                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = feedTex;
                GL.Clear(false, true, Color.black);             // defined before anything can sample it
                RenderTexture.active = prev;

                // A direct GPU copy where the pair allows it, otherwise a blit.
                feedCopy = screenTex.antiAliasing <= 1
                    && screenTex.graphicsFormat == feedTex.graphicsFormat
                    && screenTex.width == feedTex.width && screenTex.height == feedTex.height
                    && (SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) != 0;

                // The first copies wait a couple of frames.
                feedFrom = Time.frameCount + 2;
                for (int i = 0; i < p.feedMats.Count; i++)
                {
                    MJAssets.SetTex(p.feedMats[i], feedTex, "_BaseColorMap", "_MainTex");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The stage screens will not show the camera picture: " + e.Message);
                StopFeed();
            }
        }

        private void UpdateFeed()
        {
            // Skipped until feedFrom, so the first frames keep the black clear.
            if (feedTex == null || screenTex == null || Time.frameCount < feedFrom)
            {
                return;
            }

            try
            {
                if (feedCopy)
                {
                    // CopyTexture needs matching size and format and no MSAA on the source, which
                    // feedCopy has already checked.
                    Graphics.CopyTexture(screenTex, 0, 0, feedTex, 0, 0);
                }
                else
                {
                    Graphics.Blit(screenTex, feedTex);
                }

                feedTex.GenerateMips();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The stage screens stopped showing the camera picture: " + e.Message);
                // After a failure the feed texture is destroyed, so later Drive calls skip the
                // copy.
                StopFeed();     // back to each production's own stand-in
            }
        }

        private void StopFeed()
        {
            // Every production's feed materials go back to their stand-in textures.
            for (int k = 0; k < prods.Length; k++)
            {
                // Every production is restored, not only the current one, so no material is left
                // holding a destroyed texture.
                Production q = prods[k];
                if (q == null)
                {
                    continue;
                }

                for (int i = 0; i < q.feedMats.Count; i++)
                {
                    if (q.feedMats[i] != null)
                    {
                        MJAssets.SetTex(q.feedMats[i], q.feedStandIn[i], "_BaseColorMap", "_MainTex");
                    }
                }
            }

            if (feedTex != null)
            {
                feedTex.Release();
                Destroy(feedTex);
                feedTex = null;
            }
        }

        private void TearDownScreen()
        {
            // The feed goes first and the camera is detached before screenTex is destroyed, so
            // nothing samples or renders into a released texture.
            StopFeed();
            if (cam != null)
            {
                cam.targetTexture = null;
            }

            if (canvasGo != null)
            {
                Destroy(canvasGo);
            }

            canvasGo = null;
            canvas = null;
            fadeImage = null;
            hint = null;
            hintGui = null;
            if (screenTex != null)
            {
                screenTex.Release();
                Destroy(screenTex);
                screenTex = null;
            }
        }

        /// <summary>
        /// End the show, whoever stopped it: the song, listeners, screen, stage and camera are released and the
        /// player's input and model restored. With <paramref name="kill"/>, the local player is killed.
        /// </summary>
        private void Finish(bool kill)
        {
            // Safe to call more than once; only the first call after a start does anything.
            if (!active)
            {
                return;
            }

            // active is cleared before any work, so a nested call from OnDestroy or Update returns
            // at once.
            active = false;
            PlayerControllerB p = player;
            Production pr = cur;
            player = null;

            try
            {
                // Each release step has its own try, so one failure does not leave the rest in
                // place.
                if (song != null)
                {
                    song.Stop();
                }

                if (listener != null)
                {
                    listener.enabled = false;
                }

                foreach (AudioListener l in mutedListeners)
                {
                    if (l != null)
                    {
                        l.enabled = true;
                    }
                }

                mutedListeners.Clear();
            }
            catch (Exception)
            {
            }

            try
            {
                TearDownScreen();
            }
            catch (Exception)
            {
            }

            try
            {
                if (pr != null && pr.root != null)
                {
                    pr.root.SetActive(false);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (rig != null)
                {
                    rig.SetActive(false);
                }
            }
            catch (Exception)
            {
            }

            // Without a player there is nothing to restore or announce.
            if (p == null)
            {
                return;
            }

            int id = (int)p.playerClientId;
            bool deadAfter = false;
            try
            {
                if (!p.isPlayerDead)
                {
                    p.disableMoveInput = false;
                    p.disableLookInput = false;
                    p.disableInteract = false;
                }

                PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // Only the local player is killed, and only when he is still alive and controlled;
                // the push and the production's death cause go to KillPlayer.
                if (kill && p == local && !p.isPlayerDead && p.isPlayerControlled)
                {
                    p.KillPlayer(
                        push,
                        Plugin.ShowLeaveBody.Value,
                        pr != null ? pr.cause : CauseOfDeath.Mauling,
                        0);
                }

                // Read after the kill, so a death caused by KillPlayer or by anything else both
                // count.
                deadAfter = p.isPlayerDead;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Ending the stage show failed: " + e);
            }

            // His model comes back now only if he survived; a dead body is left to the game.
            ApplyTaken(id, false, !deadAfter);
            // The broadcast state matches deadAfter: 2 for dead, 0 for alive.
            MJNet.SendShow(id, deadAfter ? 2 : 0);
            if (Plugin.LogStates.Value)
            {
                Plugin.Log.LogInfo("Stage show ended.");
            }
        }

        /// <summary>
        /// The Space key always works; the game's Jump action also counts, so a rebound jump key
        /// can end the show too.
        /// </summary>
        private static bool EndPressed()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.spaceKey.wasPressedThisFrame)
            {
                return true;
            }

            try
            {
                InputAction jump = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Jump", false);
                if (jump != null && jump.WasPressedThisFrame())
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        // ------------------------------------------------------------------
        // Each frame: input, timing, and the driving of the scene
        // ------------------------------------------------------------------

        private void Update()
        {
            // Twice a second, release book entries whose player is gone, dead, uncontrolled or held too long.
            if (Time.realtimeSinceStartup >= staleCheck)
            {
                // Re-armed first, so the sweep runs at most twice a second.
                staleCheck = Time.realtimeSinceStartup + 0.5f;
                StartOfRound r = StartOfRound.Instance;
                for (int id = 0; id < taken.Length; id++)
                {
                    if (!taken[id])
                    {
                        continue;
                    }

                    PlayerControllerB p = r != null && id < r.allPlayerScripts.Length ? r.allPlayerScripts[id] : null;
                    // The running show's own player is never released here.
                    if (active && p != null && p == player)
                    {
                        continue;
                    }

                    // An entry is released when the player is missing, dead or uncontrolled, or
                    // when it has been held more than 400 s since the last refresh.
                    if (p == null || p.isPlayerDead || !p.isPlayerControlled
                        || Time.realtimeSinceStartup - takenAt[id] > 400f)
                    {
                        ApplyTaken(id, false);
                    }
                }
            }

            if (!active)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The show only runs for the local player; losing the round, the local player or the
            // match between them ends it without a kill.
            if (round == null || me == null || player == null || me != player)
            {
                Finish(false);
                return;
            }

            // Death keeps the show going to its end, and then Finish does not kill him again. A
            // later return to life ends the show at once.
            if (player.isPlayerDead)
            {
                diedElsewhere = true;
            }
            else if (diedElsewhere || !player.isPlayerControlled)
            {
                Finish(false);
                return;
            }

            // Returning to the ship ends the show without a kill.
            if (round.inShipPhase)
            {
                Finish(false);
                return;
            }

            if (!player.isPlayerDead)
            {
                Hold(true);
            }

            // Unscaled time capped at 0.1 s per frame, so pauses and hitches cannot jump the show
            // ahead.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            shownFor += dt;
            clock += dt;
            if (song != null && song.isPlaying)
            {
                // Follow the song's clock: gently when close, snapped when far off.
                float drift = song.time - SongOffset(cur) - clock;
                // Large drift snaps the clock to the song; small drift closes 8 percent per frame.
                // For example, song 30.5, offset 0 and clock 30.45 give drift 0.05 and the clock
                // moves by 0.004.
                if (Mathf.Abs(drift) > 0.12f)
                {
                    clock += drift;
                }
                else
                {
                    clock += drift * 0.08f;
                }
            }

            bool menu = false;
            try
            {
                // An open quick menu hides the overlay and blocks skipping.
                menu = player.quickMenuManager != null && player.quickMenuManager.isMenuOpen;
            }
            catch (Exception)
            {
            }

            if (canvas != null)
            {
                canvas.enabled = !menu;
            }

            if (ending)
            {
                endTimer += dt;
                // The fade reaches full black at 0.4 s, and the kill follows at 0.45 s, behind a
                // black screen.
                if (endTimer >= 0.45f)
                {
                    Finish(true);
                    return;
                }
            }
            else
            {
                // Reaching the end starts the fade instead of finishing at once.
                if (clock >= endAt)
                {
                    ending = true;
                    return;
                }

                // A skip needs the grace to have passed, the menu closed and chat not being typed.
                if (shownFor >= SkipGrace && !menu && !player.isTypingChat && EndPressed())
                {
                    ending = true;
                }
            }
        }

        /// <summary>
        /// Runs after Update, so the scene is posed with this frame's clock and after any animation
        /// the game applied.
        /// </summary>
        private void LateUpdate()
        {
            if (!active)
            {
                return;
            }

            try
            {
                Drive(Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Stage show failed: " + e);
                // A failure while driving ends the show with a kill, just as its natural end
                // would.
                Finish(true);
            }
        }

        private void Drive(float dt)
        {
            // Poses the whole scene for the clock. Order matters: the performer goes first because
            // his hips place the blobs, group centre and lamps, and the camera is placed before
            // the sheet visibility test.
            Production q = cur;
            float t = Mathf.Clamp(clock, 0f, endAt);
            float pu = q.WorldPerUnit;
            Vector3 o = q.origin;

            // The stage screens show the previous frame's picture.
            if (feedTex != null)
            {
                UpdateFeed();
            }

            // --- The performer's pose.
            q.dance.Sample(Mathf.Min(t, q.dance.Length - 0.05f), pose);
            // The sample stops 0.05 s short of the clip's end.
            Transform[] b = q.performer.bones;
            for (int i = 0; i < Rig.Count; i++)
            {
                b[i].localRotation = pose.rot[i];
            }

            b[Rig.Hips].localPosition = pose.hipsPos;

            // Bone 17 lags smoothly toward a blend of bone 4 and the model's facing.
            Transform hair = b[Rig.HairBone];
            // The hair bone is aimed at 80 percent of the way from the head's rotation to the
            // model's facing.
            Quaternion want = Quaternion.Slerp(b[Rig.Head].rotation, q.performer.model.rotation, 0.8f);
            if (!q.hairInit)
            {
                q.hairRot = want;
                q.hairInit = true;
            }

            // Exponential smoothing independent of frame rate: at 60 fps the factor is 1 −
            // e^(−7/60) ≈ 0.11 per frame, and with dt 0 the hair does not move.
            q.hairRot = Quaternion.Slerp(q.hairRot, want, 1f - Mathf.Exp(-7f * dt));
            hair.rotation = q.hairRot;

            Vector3 mj = b[Rig.Hips].position;
            if (q.shadowBlob != null)
            {
                // The blob follows the hips across the floor, just above the origin height.
                q.shadowBlob.position = new Vector3(mj.x, o.y + 0.015f, mj.z);
            }

            // --- The backup dancers. One that fails is hidden and dropped; the others go on.
            Vector3 groupSum = mj;
            // The performer always counts toward the group centre, so group starts at 1 with his
            // hips already in the sum.
            int group = 1;
            for (int i = 0; i < q.extras.Length; i++)
            {
                Extra x = q.extras[i];
                if (x.body == null)
                {
                    continue;
                }

                try
                {
                    DriveExtra(x, t, o, ref groupSum, ref group);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Stage copy stopped: " + e.Message);
                    try
                    {
                        x.body.SetVisible(false);
                        if (x.hat != null)
                        {
                            x.hat.gameObject.SetActive(false);
                        }

                        if (x.blob != null)
                        {
                            x.blob.gameObject.SetActive(false);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // A dropped copy is skipped on every later frame.
                    x.body = null;
                }
            }

            // An average of the hips that were counted: the performer plus four visible dancers
            // divides by 5.
            Vector3 groupCentre = groupSum / group;

            // --- The moving stage parts, looped over the stage's loop length.
            float f = Mathf.Repeat(t * 30f, Mathf.Max(1f, q.stage.loopFrames));
            // The stage animates at 30 fps on its own loop: at t = 10 with a 120-frame loop, f =
            // 300 mod 120 = 60. The Max guards a loop length of zero.
            for (int n = 0; n < q.movingParts.Count; n++)
            {
                int i = q.movingParts[n];
                Vector3 d;
                Quaternion r;
                q.stage.parts[i].Eval(f, out d, out r);
                q.partT[i].localPosition = q.partBase[i] + d;
                q.partT[i].localRotation = r;
            }

            // --- The bouncing pieces: on the song's beat, with a gentle sway before the first beat.
            if (q.bouncers.Count > 0)
            {
                // After the first beat the weight is a triangle wave: 1 on each beat and 0 halfway
                // between. With t = 7.276 the beat is 0.5 and the weight 0. Before the first beat
                // the weight sways between 0.3 and 0.7.
                float beat = (t - StSongFirstBeat) / StSongBeat;
                float wgt = t < StSongFirstBeat
                    ? 0.5f + 0.2f * Mathf.Sin(t * 1.7f)
                    : Mathf.Abs(2f * (beat - Mathf.Floor(beat)) - 1f);
                for (int i = 0; i < q.bouncers.Count; i++)
                {
                    q.bouncers[i].SetBlendShapeWeight(0, wgt * 100f);
                }
            }

            // --- Scrolling textures: material offsets, and rewritten uvs for the layer meshes.
            for (int i = 0; i < q.matScrolls.Count; i++)
            {
                // Only the fractional part of the offset is applied, so it stays in [0,1) however
                // long the show runs.
                Vector2 of = q.matScrolls[i].rate * t;
                q.matScrolls[i].mat.SetTextureOffset("_BaseColorMap", new Vector2(of.x - Mathf.Floor(of.x), of.y - Mathf.Floor(of.y)));
            }

            float real = Time.realtimeSinceStartup;
            for (int i = 0; i < q.uvScrolls.Count; i++)
            {
                UvScroll u = q.uvScrolls[i];
                // Throttled meshes wait for nextAt unless dt is 0, which forces a rewrite.
                if (u.interval > 0f && real < u.nextAt && dt > 0f)
                {
                    continue;
                }

                u.nextAt = real + u.interval;
                Vector2 of = u.rate * t;
                of = new Vector2(of.x - Mathf.Floor(of.x), of.y - Mathf.Floor(of.y));
                Vector2[] s = u.src;
                Vector2[] w = u.work;
                for (int j = 0; j < s.Length; j++)
                {
                    // New uvs are built from the untouched originals, so offsets never accumulate.
                    w[j] = new Vector2(s[j].x + of.x, s[j].y + of.y);
                }

                u.mesh.uv = w;
            }

            // --- The Smooth Criminal lights: colour cycle, beat pulse, dim before the band and at the end.
            float flash = 1f;
            float lampBoost = 0f;
            Color neon = Color.white;
            // Everything in this block is SC only: light cues, pools, lamp colours, curtain, crowd
            // and the fire.
            if (q.kind == KindSC)
            {
                neon = ScLights.Now(t);
                if (t < ScBandIn)
                {
                    // Before the band comes in, the lamps sit at 22 percent.
                    flash = 0.22f;
                }
                else
                {
                    flash = 1f;
                }

                if (t > ScFadeFrom)
                {
                    // For example, t = 271.5 is halfway through the fade window, so flash is
                    // multiplied by 0.725.
                    flash *= Mathf.Lerp(1f, 0.45f, Mathf.InverseLerp(ScFadeFrom, ScFadeTo, t));
                }

                if (t >= ScBandIn)
                {
                    float beat = (t * 30f - ScFirstBeatFrame) / ScBeatFrames;
                    // The pulse is 1 on each beat and decays quickly: halfway to the next beat it
                    // is e^(−2.5) ≈ 0.08.
                    lampBoost = Mathf.Exp(-5f * (beat - Mathf.Floor(beat)));
                }

                Color d = neon.linear;
                for (int i = 0; i < q.cues.Count; i++)
                {
                    Cue cu = q.cues[i];
                    float level;
                    // Per-group levels: group 1 reaches 1.0 on a beat with full flash and sinks
                    // toward 0.55 between beats, while group 3 never drops below 0.35.
                    switch (cu.group)
                    {
                        case 1:
                            level = flash * (0.55f + 0.45f * lampBoost);
                            break;
                        case 2:
                            level = flash * (0.5f + 0.5f * lampBoost);
                            break;
                        case 3:
                            level = 0.35f + 0.65f * flash;
                            break;
                        case 4:
                            level = t < ScLightsUp ? 0.25f : 0.85f;
                            break;
                        case GroupFeed:
                            level = 0.85f;
                            break;
                        default:
                            level = flash;
                            break;
                    }

                    if (cu.layer)
                    {
                        // Layer cues only change their alpha, except group 2, which also takes the
                        // neon colour.
                        Color wash = cu.group == 2 ? new Color(neon.r, neon.g, neon.b, cu.tint.a) : cu.tint;
                        if (cu.mat.HasProperty("_Color"))
                        {
                            cu.mat.SetColor("_Color", new Color(wash.r, wash.g, wash.b, wash.a * level));
                        }
                    }
                    else if (cu.group == 1)
                    {
                        // The colour-cycling lamps.
                        MJAssets.SetCol(cu.mat, neon, "_BaseColor", "_Color");
                        MJAssets.SelfGlow(cu.mat, cu.glow * level, d);
                    }
                    else
                    {
                        // Other opaque cues keep their own colour and only scale their glow.
                        MJAssets.SelfGlow(cu.mat, cu.glow * level, cu.typical);
                    }
                }

                // The light pools under the performer and the dancers, in the lamps' colour.
                {
                    // Pools are switched off while their level is 0.01 or less; a dancer's pool
                    // only comes on while his body is still alive.
                    float a = ScLights.PoolLevel(t);
                    if (q.poolMat != null)
                    {
                        q.poolMat.SetColor("_Color", new Color(neon.r, neon.g, neon.b, 0.62f * a));
                        bool on = a > 0.01f;
                        if (q.mjPool != null)
                        {
                            if (q.mjPool.gameObject.activeSelf != on)
                            {
                                q.mjPool.gameObject.SetActive(on);
                            }

                            q.mjPool.position = new Vector3(mj.x, o.y + 0.012f, mj.z);
                        }

                        for (int i = 0; i < q.extras.Length; i++)
                        {
                            Transform pt = q.extras[i].pool;
                            if (pt != null && pt.gameObject.activeSelf != on)
                            {
                                pt.gameObject.SetActive(on && q.extras[i].body != null);
                            }
                        }
                    }
                }

                // Lamp colours follow the neon cycle: the wash at 65 percent of it, the left rim
                // fully, the right rim at 70 percent.
                if (q.wash != null)
                {
                    q.wash.color = Color.Lerp(Color.white, neon, 0.65f);
                }

                if (q.rimLeft != null)
                {
                    q.rimLeft.color = neon;
                }

                if (q.rimRight != null)
                {
                    q.rimRight.color = Color.Lerp(neon, Color.white, 0.3f);
                }

                if (q.curtain != null)
                {
                    bool any = false;
                    // The job is made on first use. State 0 is idle, 1 means handed to a worker,
                    // and 2 is read as finished; a finished result is checked at the top of the
                    // frame.
                    ShadowJob j = q.shadowJob ?? (q.shadowJob = new ShadowJob(q.curtain.shadows));
                    if (j.state == 2)
                    {
                        j.state = 0;                            // a finished job's result is used this frame
                        any = ShadowsOk(q, j);
                    }

                    q.shadowWait -= dt;
                    // New shadow work is only prepared in the first 61 s of the show (frame 1830)
                    // and at most 30 times a second, unless dt is 0.
                    if (t * 30f < 1830f && j.state == 0
                        && (q.shadowWait <= 0f || dt <= 0f))
                    {
                        // The cadence is kept without catch-up bursts: a wait of −0.05 becomes
                        // −0.0167 and is clamped to 0.
                        q.shadowWait = Mathf.Max(0f, q.shadowWait + 1f / 30f);
                        PrepareShadows(q, t, j);
                        bool queued = false;
                        if (dt > 0f)
                        {
                            j.state = 1;                        // handed to the worker thread
                            try
                            {
                                queued = System.Threading.ThreadPool.QueueUserWorkItem(ShadowJob.Work, j);
                            }
                            catch (Exception)
                            {
                                queued = false;
                            }

                            if (!queued)
                            {
                                j.state = 0;
                            }
                        }

                        // When queuing fails or dt is 0, the job runs inline and its result is
                        // used this same frame.
                        if (!queued)
                        {
                            j.Run();                            // otherwise run it here
                            any |= ShadowsOk(q, j);
                        }
                    }

                    // any tells the curtain whether a fresh, error-free result arrived this frame.
                    q.curtain.Drive(t, any);
                }

                if (q.crowd != null)
                {
                    q.crowd.Drive(t, ScBeatFrames, ScFirstBeatFrame);
                }

                // The fire spawns once, inside a short window, at a fixed spot relative to the
                // origin.
                if (!q.exploded && t >= 195.4f && t < 197f)
                {
                    q.exploded = true;                          // once per show
                    MJFire.Spawn(q.root.transform, o + new Vector3(52f, 4f, -24f) * pu, 2.2f);
                }
            }

            // --- The camera on the recorded track.
            q.track.Sample(t, out Vector3 csp, out Quaternion csq, out float cfov);
            // Track positions are stage units relative to the origin, scaled into world units; the
            // field of view is clamped to 1 to 120 degrees.
            Vector3 camPos = o + csp * pu;
            cam.transform.SetPositionAndRotation(camPos, csq);
            cam.fieldOfView = Mathf.Clamp(cfov, 1f, 120f);

            // The aspect follows the window, since the overlay stretches the texture over the
            // whole screen.
            if (Screen.height > 0)
            {
                cam.aspect = (float)Screen.width / Screen.height;
            }

            // One-sided sheets are only drawn when the camera is on their front side.
            for (int i = 0; i < q.sheets.Count; i++)
            {
                Sheet sh = q.sheets[i];
                Transform st = sh.r.transform;
                // A sheet is visible only when the camera lies on the side its normal points to,
                // both taken into world space.
                sh.r.enabled = Vector3.Dot(camPos - st.TransformPoint(sh.centre), st.TransformDirection(sh.normal)) > 0f;
            }

            // The lamps aim slightly above his hips. The key light follows 40 percent of his
            // sideways offset and stays at a fixed height and distance.
            Vector3 aim = mj + Vector3.up * 0.4f;
            if (q.kind == KindST)
            {
                Aim(q.keyLight, o + new Vector3((mj.x - o.x) * 0.4f, 105f * pu, -150f * pu), aim);
                Aim(q.rimLeft, o + new Vector3(95f * pu, 120f * pu, 55f * pu), aim);
                Aim(q.rimRight, o + new Vector3(-95f * pu, 120f * pu, 55f * pu), aim);
            }
            else
            {
                Aim(q.keyLight, o + new Vector3((mj.x - o.x) * 0.4f, 115f * pu, -175f * pu), aim);
                // The SC wash follows the group centre instead of the performer, so it covers the
                // dancers too.
                Aim(q.wash, o + new Vector3((groupCentre.x - o.x) * 0.3f, 150f * pu, -235f * pu),
                    new Vector3(groupCentre.x, o.y + 8f * pu, groupCentre.z));
                Aim(q.rimLeft, o + new Vector3(110f * pu, 125f * pu, 55f * pu), aim);
                Aim(q.rimRight, o + new Vector3(-110f * pu, 125f * pu, 55f * pu), aim);

                // SC lamp levels are relative to each lamp's first-seen intensity, so they dim
                // with flash but never go fully dark.
                SetLampLevel(q.wash, 0.35f + 0.65f * flash);
                SetLampLevel(q.rimLeft, 0.6f + 0.4f * flash);
                SetLampLevel(q.rimRight, 0.6f + 0.4f * flash);
            }

            // The game's sun lights are switched off while the show runs.
            try
            {
                // Set every frame while the show runs; failures are ignored.
                TimeOfDay tod = TimeOfDay.Instance;
                if (tod != null)
                {
                    if (tod.sunDirect != null)
                    {
                        tod.sunDirect.enabled = false;
                    }

                    if (tod.sunIndirect != null)
                    {
                        tod.sunIndirect.enabled = false;
                    }
                }
            }
            catch (Exception)
            {
            }

            // --- The fade and the hint.
            float fade;
            if (ending)
            {
                // The fade-out reaches full black 0.4 s after ending begins.
                fade = Mathf.Clamp01(endTimer / 0.4f);
            }
            else
            {
                // Opaque for the first 0.35 s, then clears over 1.1 s: shownFor 0.9 gives alpha
                // 0.5.
                fade = 1f - Mathf.Clamp01((shownFor - 0.35f) / 1.1f);
            }

            if (fadeImage != null)
            {
                fadeImage.color = new Color(0f, 0f, 0f, fade);
            }

            // The hint appears from 2.0 to 2.6 s: at 2.3 s it is half revealed, and the TMP text
            // alpha is 0.45. It vanishes as soon as ending begins.
            float revealed = ending ? 0f : Mathf.Clamp01((shownFor - SkipGrace) / 0.6f);
            if (hint != null)
            {
                hint.color = new Color(1f, 1f, 1f, 0.9f * revealed);
            }

            if (hintGui != null)
            {
                // The IMGUI hint is hidden along with the canvas while the menu is open.
                hintGui.alpha = canvas != null && canvas.enabled ? revealed : 0f;
            }
        }

        /// <summary>Gather the performer and the visible backup dancers into the shadow job, in curtain space.</summary>
        private void PrepareShadows(Production p, float t, ShadowJob job)
        {
            // Positions are given in the curtain's local space using the inverse of its transform.
            job.Begin(p.ModelPerUnit);
            Matrix4x4 inv = p.curtain.go.transform.worldToLocalMatrix;

            // The performer: his mesh, or his solved pose as a figure when there is no mesh caster.
            if (p.mjCaster != null)
            {
                job.Add(p.mjCaster, ScCurtain.LightMJ, 15f, inv);
            }
            else
            {
                // The fallback figure uses the performer's solved pose from this frame's sample.
                pose.Solve(mjP, mjR);
                job.AddFigure(ScCurtain.LightMJ, mjP, mjR, 1f);
            }

            // The dancers only once the band is in.
            if (t < ScBandIn)
            {
                return;
            }

            for (int i = 0; i < p.extras.Length; i++)
            {
                Extra x = p.extras[i];
                // Only dancers that are alive, have been posed and are visible contribute.
                if (!x.dancer || x.body == null || !x.posed || x.body.root == null || !x.body.root.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (x.caster != null)
                {
                    job.Add(x.caster, ScCurtain.LightDancers, 0f, inv);
                }
                else
                {
                    job.AddFigure(ScCurtain.LightDancers, x.fkP, x.fkR, 1.3f);
                }
            }
        }

        /// <summary>A shadow job that reported an error drops all mesh casters; figures are used from then on.</summary>
        private bool ShadowsOk(Production p, ShadowJob job)
        {
            // The error is cleared as it is read, so it is reported once; the result is usable
            // only when there was no error.
            string err = job.error;
            if (err == null)
            {
                return true;
            }

            job.error = null;
            Plugin.Log.LogWarning("Curtain shadows fall back to outlines: " + err);
            p.mjCaster = null;
            for (int i = 0; i < p.extras.Length; i++)
            {
                p.extras[i].caster = null;
            }

            return false;
        }

        /// <summary>A backup dancer's pose inside its own window, with its hat, blob and pool following it;
        /// dancers without an offset count toward the group centre.</summary>
        private void DriveExtra(Extra x, float t, Vector3 origin, ref Vector3 groupSum, ref int groupN)
        {
            // Local time shifts the clip by the offset; the default window of −1 to 1e9 keeps
            // ordinary dancers always visible.
            float local = t - x.offset;
            bool vis = local >= x.from && local <= x.to;
            x.body.SetVisible(vis);
            if (x.blob != null && x.blob.gameObject.activeSelf != vis)
            {
                x.blob.gameObject.SetActive(vis);
            }

            if (!vis)
            {
                return;
            }

            // The clip sample is clamped to 0.05 s before its end.
            x.clip.Sample(Mathf.Clamp(local, 0f, x.clip.Length - 0.05f), dancerPose);
            dancerPose.Solve(fkPos, fkRot);
            // The solve buffers are shared by all extras, so each dancer keeps its own copy for
            // the shadow figures.
            Array.Copy(fkPos, x.fkP, Rig.Count);
            Array.Copy(fkRot, x.fkR, Rig.Count);
            x.posed = true;
            x.body.Apply(fkPos, fkRot);

            if (x.hat != null)
            {
                // The hat follows the head frame, tilted 6° forward and lowered by 0.55 head
                // radius.
                x.body.HeadFrame(out Vector3 c, out Quaternion r);
                x.hat.localRotation = r * Quaternion.Euler(6f, 0f, 0f);
                x.hat.localPosition = c + r * new Vector3(0f, -0.55f * x.body.headRadius, 0.02f * x.body.headRadius);
            }

            Vector3 h = x.holder.TransformPoint(x.body.HipsNow);
            if (x.blob != null)
            {
                x.blob.position = new Vector3(h.x, origin.y + 0.015f, h.z);
            }

            if (x.pool != null)
            {
                x.pool.position = new Vector3(h.x, origin.y + 0.012f, h.z);
            }

            // Only extras without an offset count toward the group centre, so the walk-on never
            // pulls the wash.
            if (x.offset == 0f)
            {
                groupSum += h;
                groupN++;
            }
        }

        /// <summary>
        /// Scale a lamp relative to its first-seen intensity, on the light and its HDRP data alike.
        /// </summary>
        private readonly Dictionary<Light, float> baseIntensity = new Dictionary<Light, float>();

        /// <summary>
        /// The first intensity seen for each lamp is remembered, so repeated scaling never
        /// compounds. With brightness 1 and flash 0.22, for example, the wash gets 2600 × 0.493 ≈
        /// 1282 candela.
        /// </summary>
        private void SetLampLevel(Light l, float k)
        {
            if (l == null)
            {
                return;
            }

            if (!baseIntensity.TryGetValue(l, out float bi))
            {
                bi = l.intensity;
                baseIntensity[l] = bi;
            }

            l.intensity = bi * k;
            try
            {
                HDAdditionalLightData hd = l.GetComponent<HDAdditionalLightData>();
                if (hd != null)
                {
                    hd.SetIntensity(bi * k, LightUnit.Candela);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Places the lamp at from and turns it toward at; a target closer than 0.1 units leaves
        /// the lamp unchanged.
        /// </summary>
        private static void Aim(Light l, Vector3 from, Vector3 at)
        {
            if (l == null)
            {
                return;
            }

            Vector3 dir = at - from;
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }

            l.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir.normalized, Vector3.up));
        }

        /// <summary>
        /// A see-through mesh whose uvs are rewritten from src into work; interval 0 means every
        /// frame.
        /// </summary>
        private sealed class UvScroll
        {
            public Mesh mesh;
            public Vector2[] src;
            public Vector2[] work;
            public Vector2 rate;
            public float interval;
            public float nextAt;
        }

        /// <summary>
        /// An opaque material whose base-map offset scrolls at rate per second of show time.
        /// </summary>
        private sealed class MatScroll
        {
            public Material mat;
            public Vector2 rate;
        }

        /// <summary>
        /// A one-sided renderer, with the facing normal and centre in its own local space.
        /// </summary>
        private sealed class Sheet
        {
            public Renderer r;
            public Vector3 normal;
            public Vector3 centre;
        }

        /// <summary>
        /// A material driven by an SC light group: opaque cues keep their glow strength and linear
        /// colour, layer cues their tint.
        /// </summary>
        private sealed class Cue
        {
            public Material mat;
            public int group;
            public bool layer;
            public float glow;
            public Color typical;
            public Color tint;
        }

        /// <summary>
        /// A backup dancer or the walk-on. It holds its clip, time window and copied body, plus its
        /// optional hat, blob, pool and caster, and the last solved pose for shadow figures.
        /// </summary>
        private sealed class Extra
        {
            public string clipRes;
            public DanceClip clip;
            public float offset;
            public Transform holder;
            public MJRetarget body;
            public Transform hat;
            public float hatScale;
            public Transform blob;
            public Transform pool;
            public bool dancer;
            public ShadowCaster caster;
            public bool posed;
            public float from = -1f;
            public float to = 1e9f;
            public readonly Vector3[] fkP = new Vector3[Rig.Count];
            public readonly Quaternion[] fkR = new Quaternion[Rig.Count];
        }

        /// <summary>
        /// One production: fixed settings from Awake, data loaded lazily, and the scene objects and
        /// per-frame driven lists built once by BuildProduction.
        /// </summary>
        private sealed class Production
        {
            public int kind;
            public string name;
            public string danceRes;
            public string camRes;
            public string stageRes;
            public float mmdLeg;
            public Vector3 origin;
            public bool scaleStage;
            public CauseOfDeath cause;
            public DanceClip dance;
            public CamTrack track;
            public StageData stage;
            public bool assetsTried;
            public bool stageTried;
            public GameObject root;
            public Transform stageRoot;
            public Transform[] partT;
            public Vector3[] partBase;
            public MJAssets.Puppet performer;
            public Quaternion hairRot;
            public bool hairInit;
            public Transform shadowBlob;
            public Light keyLight;
            public Light rimLeft;
            public Light rimRight;
            public Light wash;
            public ScCurtain curtain;
            public ShadowCaster mjCaster;
            public float shadowWait;
            public ShadowJob shadowJob;
            public ScCrowd crowd;
            public Material poolMat;
            public Transform mjPool;
            public bool exploded;

            /// <summary>
            /// Stage and model units are scaled so mmdLeg maps to 0.82: ST gives 0.82 / 10.3 ≈
            /// 0.0796 and SC gives 0.82 / 11 ≈ 0.0745.
            /// </summary>
            public float ModelPerUnit => 0.82f / mmdLeg;

            /// <summary>
            /// The same factor times the rig's world scale; stage, camera track and lamp positions
            /// all use it.
            /// </summary>
            public float WorldPerUnit => ModelPerUnit * Rig.WorldScale;

            public readonly List<int> movingParts = new List<int>();
            public readonly List<UvScroll> uvScrolls = new List<UvScroll>();
            public readonly List<MatScroll> matScrolls = new List<MatScroll>();
            public readonly List<Sheet> sheets = new List<Sheet>();
            public readonly List<SkinnedMeshRenderer> bouncers = new List<SkinnedMeshRenderer>();
            public readonly List<Cue> cues = new List<Cue>();
            public readonly List<Material> feedMats = new List<Material>();
            public readonly List<Texture> feedStandIn = new List<Texture>();
            /// <summary>
            /// Starts empty, so Drive and the shadow code can loop over it before or without any
            /// extras.
            /// </summary>
            public Extra[] extras = new Extra[0];
        }

        /// <summary>The plain IMGUI hint, used when no font is available for the canvas text.</summary>
        private sealed class HintGui : MonoBehaviour
        {
            /// <summary>
            /// alpha is set by Drive from the hint reveal; 0 hides the label.
            /// </summary>
            public float alpha;
            private GUIStyle style;

            private void OnGUI()
            {
                if (alpha <= 0.01f)
                {
                    return;
                }

                // The style is created inside OnGUI because GUI.skin is only available there.
                if (style == null)
                {
                    style = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.LowerRight,
                        fontStyle = FontStyle.Bold,
                    };
                }

                style.fontSize = Mathf.Max(14, (int)(Screen.height * 0.027f));
                // The most negative depth draws the label in front of other IMGUI.
                GUI.depth = -30000;
                Rect area = new Rect(0f, 0f, Screen.width * 0.978f, Screen.height * 0.968f);
                Color old = GUI.color;
                // A dark copy offset by two pixels is drawn first as a drop shadow, then the white
                // text on top.
                GUI.color = new Color(0f, 0f, 0f, 0.8f * alpha);
                GUI.Label(new Rect(area.x + 2f, area.y + 2f, area.width, area.height), "Press SPACE to end", style);
                GUI.color = new Color(1f, 1f, 1f, 0.9f * alpha);
                GUI.Label(area, "Press SPACE to end", style);
                GUI.color = old;
            }
        }
    }
}
