/*
 * Runs a stalking enemy on top of the EnemyAI base class: the server drives a four-state machine
 * (roam, stalk, flee, chase), with per-frame motion in Update and slower planning in DoAIInterval,
 * while every peer renders animation, music, eye glow, fear and a forced stare from synced fields.
 * Stalking walks a NavMesh path toward the target, stops at the last spot hidden from the target's
 * camera and leans out to peek. Being looked at long enough makes him flee, or chase once out of
 * nerve; watching a nearby player unnoticed long enough starts a chase. State changes and a
 * one-second heartbeat push state, peek, lean and target through MJNet.SendSync, which ends in
 * ApplySync on clients, and voice events go through MJNet.SendSfx to PlaySfxLocal. EnsureRefs must
 * have run before Update or DoAIInterval do any work.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace JalmeNex
{
    /// <summary>
    /// Michael Jackson, a stalking creature.
    ///
    /// Behaviour states: 0 Roaming (NavMesh wander), 1 Stalking (peek + sight state), 2 Fleeing, 3 Chasing.
    /// Stalking is a little state machine of its own:
    ///   Approach   - paths to a spot around a corner the player cannot see from, then runs to Peek
    ///   Peek       - stops, one foot set on the floor, and leans into the open for as long as he can watch
    ///   Reposition - he is already in sight where he stands; finds new cover
    /// All of that (State 1) is server-authoritative; pose and lean travel to clients in periodic syncs.
    /// </summary>
    public class MichaelJacksonAI : EnemyAI
    {
        /// <summary>
        /// These values are also indices into enemyBehaviourStates, in the same order MakeStates
        /// names them, so SetState and ApplySync pass them straight to
        /// SwitchToBehaviourStateOnLocalClient.
        /// </summary>
        public const int StRoam = 0, StStalk = 1, StFlee = 2, StChase = 3;

        /// <summary>Height of his eyes above his feet.</summary>
        public const float EyeHeight = 2.35f;

        /// <summary>
        /// Seconds at the start of fleeing during which he stands still facing the spotter;
        /// UpdateView shows the Startle animation over the same window, and ThinkFlee waits half of
        /// it before choosing a route.
        /// </summary>
        private const float StartleTime = 0.75f;
        /// <summary>
        /// Used in several places: the lower bound of FreezeTime, the length of the chase Windup
        /// animation, the blind time that ends a peek, and the fade-out time of the chase music
        /// (musicFade falls from 1 to 0 over this many seconds).
        /// </summary>
        private const float WindupTime = 1.2f;
        /// <summary>
        /// Upper bound in metres on the lean offset during a peek; PlanPeek also derives from it
        /// how far behind the reveal point the hiding spot sits.
        /// </summary>
        private const float MaxLean = 0.74f;

        // Voice clip kinds and sound events.
        private const int ClipCry = 0, ClipTalk = 1;
        /// <summary>
        /// Event codes sent through MJNet.SendSfx and read back in PlaySfxLocal: EvTalk plays on
        /// farVoice only, EvPose plays a cry and forces the startle pose, EvCry plays a cry and may
        /// frighten the local player.
        /// </summary>
        private const int EvCry = 0, EvTalk = 1, EvPose = 2;
        /// <summary>
        /// Index passed to MJSounds.Short for the death sound in KillEnemy, beside the enemyHP
        /// values HitEnemy passes to the same call.
        /// </summary>
        private const int DeathCry = 3;

        /// <summary>Seconds he pauses on the spot before committing to the sprint. Configurable
        /// (Plugin: ChaseFreezeTime) so it can be lengthened.</summary>
        private static float FreezeTime
        {
            // Clamped so the freeze never ends before the windup animation: a setting of 0.5 gives
            // 1.2 s, 45 gives 30 s.
            get { return Mathf.Clamp(Plugin.ChaseFreezeTime.Value, WindupTime, 30f); }
        }

        /// <summary>Forward range of his sight cone.</summary>
        private static float SightRange
        {
            // A setting of 5 gives 10 and 500 gives 200; roaming detection uses it as its range
            // and stalking as its sensing cut-off.
            get { return Mathf.Clamp(Plugin.SightRange.Value, 10f, 200f); }
        }

        /// <summary>
        /// Shared registry of live instances: Start adds each instance once (guarded by Contains)
        /// and OnDestroy removes it.
        /// </summary>
        internal static readonly List<MichaelJacksonAI> All = new List<MichaelJacksonAI>();

        // ----------------------------------------------------------------- synced state
        private int mjState;
        /// <summary>
        /// True from StartPeek until StopPeek or a state entry clears it; while set, HeadPos and
        /// the animator add leanWorld to his feet position and chest sightings stop counting as
        /// being looked at.
        /// </summary>
        private bool peeking;
        private bool relentless;
        /// <summary>
        /// Client id of the current target, or -1; clients turn it back into a player by indexing
        /// allPlayerScripts in TargetPlayer.
        /// </summary>
        private int targetId = -1;
        /// <summary>
        /// Raised by EnterChase and not reset in this class, so each new chase widens the
        /// lose-sight window in UpdateChase.
        /// </summary>
        private int chaseCount;
        /// <summary>
        /// Horizontal world offset from his feet to his head during a peek, never longer than
        /// MaxLean; zero whenever he is not peeking.
        /// </summary>
        private Vector3 leanWorld;
        /// <summary>
        /// Time.time at which the current state began; StateAge is measured from it, and ApplySync
        /// backdates it by the sender's state age so client animation and music clocks line up with
        /// the server.
        /// </summary>
        private float stateStart;
        /// <summary>
        /// Client-side: until Time.time passes this, UpdateView forces the Startle animation; an
        /// EvPose event sets it two seconds ahead.
        /// </summary>
        private float poseUntil;

        // ----------------------------------------------------------------- refs
        private MJAnimator anim;
        /// <summary>
        /// The near voice carries cries and pose sounds, farVoice carries roaming talk only, and
        /// music carries the chase track; any of them is null if its child object is missing.
        /// </summary>
        private AudioSource voice;
        private AudioSource farVoice;
        private AudioSource music;
        /// <summary>
        /// Volume multiplier from 0 to 1: rises at 4 per second during a chase and falls over
        /// WindupTime otherwise.
        /// </summary>
        private float musicFade;
        /// <summary>
        /// Smoothed 0 to 1 glow level, driven toward 1 only while stalking.
        /// </summary>
        private float eyeGlow;
        /// <summary>
        /// Countdown for reapplying chase fear to the local player every half second.
        /// </summary>
        private float fearTimer;
        /// <summary>
        /// Contact damage is applied at most once per second; this records the last blow.
        /// </summary>
        private float lastHitTime;
        /// <summary>
        /// Set at the top of EnsureRefs so the setup runs once even if called again from Start,
        /// ApplySync or PlaySfxLocal.
        /// </summary>
        private bool refsReady;
        /// <summary>
        /// Corner buffer shared by BuildPath, FindCover and PickFleeDestination; cornerCount
        /// describes it only right after BuildPath, because the other two refill it without
        /// updating cornerCount, so PathLength and PointAt must follow a BuildPath call.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[128];
        /// <summary>
        /// Shared by talk and cry picks, so it only prevents the same index repeating back to back,
        /// whichever kind came before.
        /// </summary>
        private int lastAdlib = -1;

        // ----------------------------------------------------------------- stalking (server)
        private enum Phase { Approach, Reposition, Peek }
        /// <summary>
        /// Meaningful only in the stalk state; EnterStalk and replanning set it back to Approach.
        /// </summary>
        private Phase phase;
        private PlayerControllerB target;
        /// <summary>
        /// Created on the server in Start; roaming restarts this search whenever the current one is
        /// not in progress.
        /// </summary>
        private AISearchRoutine roamSearch;
        /// <summary>
        /// Reused NavMeshPath for every path query, created lazily by whichever planner runs first.
        /// </summary>
        private NavMeshPath planPath;
        private int cornerCount;
        /// <summary>
        /// hidePos is the spot he walks to (out of the target's view, or cover when repositioning);
        /// revealPos is the first point along the path from which the target is visible, and
        /// StartPeek leans toward it.
        /// </summary>
        private Vector3 hidePos;
        private Vector3 revealPos;
        private Vector3 faceDir;
        /// <summary>
        /// hasPlan is false when no usable path or cover was found; planIsPeek is false when the
        /// reveal point lies within 3 m of the target, in which case he only stops at hidePos.
        /// </summary>
        private bool hasPlan;
        private bool planIsPeek;
        /// <summary>
        /// Replanning happens every 0.6 s of AI interval time, or at once when set to zero.
        /// </summary>
        private float planTimer;
        /// <summary>
        /// Time spent in stalk without a plan; above 7 s he gives up and roams.
        /// </summary>
        private float lostTimer;
        /// <summary>
        /// Time the target's camera has been blocked from his leaning head; past WindupTime the
        /// peek ends.
        /// </summary>
        private float peekBlindTimer;
        /// <summary>
        /// Time spent nearly at hidePos and nearly still; past 0.5 s he counts as arrived even if
        /// not within the tight radius.
        /// </summary>
        private float arriveTimer;
        /// <summary>
        /// Unnoticed watching time toward CurrentChaseDelay; reset only by EnterStalk, so ticks in
        /// which someone looks pause it without clearing it.
        /// </summary>
        private float watchTimer;
        /// <summary>
        /// Per-player look time, indexed like allPlayerScripts; UpdateStalk grows the array when
        /// there are more players than slots.
        /// </summary>
        private float[] lookTimers = new float[8];
        /// <summary>
        /// Sensing runs once at least 0.08 s has built up; this holds the time since the last pass.
        /// </summary>
        private float senseTimer;
        /// <summary>
        /// While positive, ThinkRoam does not look for players, giving a grace period after leaving
        /// another state.
        /// </summary>
        private float redetectCooldown;
        /// <summary>
        /// Countdown to the next roaming talk line.
        /// </summary>
        private float adlibTimer;
        /// <summary>
        /// While positive, roaming halts in place and ThinkRoam does nothing; EndChase sets it
        /// after a kill.
        /// </summary>
        private float holdTimer;
        /// <summary>
        /// Time before which no roaming talk starts, so talk does not overlap a cry.
        /// </summary>
        private float voiceBusyUntil;

        // ----------------------------------------------------------------- fleeing (server)
        private float fleeTimer;
        /// <summary>
        /// Time until the next flee route is picked; every 2.5 s or on arrival.
        /// </summary>
        private float fleeRepath;
        /// <summary>
        /// Position he turns to face during the startle and the fallback threat when no player is
        /// inside.
        /// </summary>
        private Vector3 fleeFrom;
        /// <summary>
        /// Times he has fled; once it reaches the Nerve setting (when not negative) a spotting
        /// turns into a chase.
        /// </summary>
        private int timesFled;
        /// <summary>
        /// Times he was spotted while stalking; each one after the first shortens
        /// CurrentChaseDelay.
        /// </summary>
        private int timesCaught;

        // ----------------------------------------------------------------- chasing (server)
        private float chaseLostTimer;
        /// <summary>
        /// Countdown for the one-second state sync sent while the server AI is active.
        /// </summary>
        private float heartbeat;

        // ----------------------------------------------------------------- client stare
        private int seenCount;
        /// <summary>
        /// Rebuilt each sensing pass: how many targetable players his head can see, preferring the
        /// target as seenPlayer.
        /// </summary>
        private PlayerControllerB seenPlayer;
        /// <summary>
        /// Stare bookkeeping: the player whose input was taken and that player's input flags from
        /// before, so ReleaseStare can put them back.
        /// </summary>
        private bool staring;
        private bool moveWasDisabled;
        private bool lookWasDisabled;
        private PlayerControllerB staringPlayer;
        /// <summary>
        /// Reflection lookup of the player's cameraUp field, done once for the type; when it is
        /// null the stare reads pitch from the camera's own angle and writes only the camera.
        /// </summary>
        private static readonly FieldInfo CameraUpField = typeof(PlayerControllerB).GetField("cameraUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Read-only views of the synced fields, read by code that builds the sync message.
        /// </summary>
        public int MjState { get { return mjState; } }
        public bool Peeking { get { return peeking; } }
        public bool Relentless { get { return relentless; } }
        public int TargetId { get { return targetId; } }
        public int ChaseCount { get { return chaseCount; } }
        public Vector3 LeanWorld { get { return leanWorld; } }
        /// <summary>
        /// Seconds since stateStart on this peer; on clients it includes the server age applied by
        /// ApplySync.
        /// </summary>
        public float StateAge { get { return Time.time - stateStart; } }

        /// <summary>
        /// Builds one named behaviour state per index, used when the prefab supplies none or fewer
        /// than four.
        /// </summary>
        public static EnemyBehaviourState[] MakeStates()
        {
            string[] names = new[] { "Roaming", "Stalking", "Fleeing", "Chasing" };
            var states = new EnemyBehaviourState[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                states[i] = new EnemyBehaviourState { name = names[i] };
            }
            return states;
        }

        /// <summary>
        /// Fills in anything the prefab left unset and prepares audio, animator and colliders;
        /// Start, ApplySync and PlaySfxLocal all call it, whichever runs first.
        /// </summary>
        private void EnsureRefs()
        {
            if (refsReady) return;
            refsReady = true;

            // Each base field is filled only when empty, so values set on the prefab win over
            // these fallbacks.
            if (enemyType == null) enemyType = MJAssets.Type;
            if (enemyBehaviourStates == null || enemyBehaviourStates.Length < 4) enemyBehaviourStates = MakeStates();
            if (currentSearch == null) currentSearch = new AISearchRoutine();
            if (agent == null) agent = GetComponent<NavMeshAgent>();
            if (eye == null) eye = transform.Find("Eye");

            voice = Source("Voice");
            farVoice = Source("FarVoice");
            music = Source("Music");
            // The base creatureVoice falls back to the near voice so base sounds have a source.
            if (creatureVoice == null) creatureVoice = voice;
            if (creatureSFX == null) creatureSFX = Source("SFX");

            anim = GetComponent<MJAnimator>();
            if (anim == null) anim = gameObject.AddComponent<MJAnimator>();

            // Child colliders report hits and contact to this script.
            foreach (var part in GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                // Colliders already linked to another script are left alone; unlinked ones are
                // pointed here so hits and contact reach HitEnemy and OnCollideWithPlayer.
                if (part.mainScript == null) part.mainScript = this;
            }

            // Sets the base movement threshold, and health is at least 1 even if the setting is
            // zero or negative.
            updatePositionThreshold = 0.08f;
            enemyHP = Mathf.Max(1, Plugin.Health.Value);
            // Starts every peer in the roam state before any sync arrives.
            currentBehaviourStateIndex = StRoam;
            currentBehaviourState = enemyBehaviourStates[StRoam];

            // Route all of his audio sources through the diegetic Master group.
            try
            {
                // The first mixer group matching "Master" is given to every audio source under
                // him; any exception, such as SoundManager.Instance being null, is swallowed and
                // the sources keep their prefab routing.
                var groups = SoundManager.Instance.diageticMixer.FindMatchingGroups("Master");
                if (groups != null && groups.Length > 0)
                {
                    foreach (var source in GetComponentsInChildren<AudioSource>(true))
                    {
                        source.outputAudioMixerGroup = groups[0];
                    }
                }
            }
            catch (Exception) { }

            // Music stays audible at least 10 m away whatever the setting.
            if (music != null) music.maxDistance = Mathf.Max(10f, Plugin.MusicDistance.Value);
        }

        /// <summary>
        /// Looks up an AudioSource on a direct child by name; returns null if the child or the
        /// component is missing, which every caller checks.
        /// </summary>
        private AudioSource Source(string child)
        {
            Transform t = transform.Find(child);
            return t != null ? t.GetComponent<AudioSource>() : null;
        }

        /// <summary>
        /// EnsureRefs runs before base.Start so the base sees agent, eye and states already filled;
        /// only the server builds the roam search and enters roaming.
        /// </summary>
        public override void Start()
        {
            EnsureRefs();
            base.Start();
            if (!All.Contains(this)) All.Add(this);
            stateStart = Time.time;
            MJNet.Register();
            MJSounds.EnsurePlaceholders();
            if (IsServer)
            {
                roamSearch = new AISearchRoutine();
                roamSearch.randomized = true;
                roamSearch.searchPrecision = 6f;
                EnterRoam(1.5f);
            }
        }

        /// <summary>
        /// Releasing the stare here hands input back to the local player if he is destroyed
        /// mid-freeze.
        /// </summary>
        public override void OnDestroy()
        {
            All.Remove(this);
            ReleaseStare();
            base.OnDestroy();
        }

        /// <summary>
        /// UpdateView runs on every peer before the checks below; everything after them is
        /// server-only and waits for the vent animation, living players and an enabled agent.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (!refsReady) return;
            float dt = Time.deltaTime;
            UpdateView(dt);
            if (isEnemyDead || !IsServer || !ventAnimationFinished) return;
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) return;
            if (!agent.enabled) return;

            // Heartbeat sync once a second keeps late or dropped state fresh on clients.
            heartbeat -= dt;
            if (heartbeat <= 0f)
            {
                heartbeat = 1f;
                MJNet.SendSync(this);
            }

            // While stunned he is held in place and none of the state updates run.
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
                return;
            }
            switch (mjState)
            {
                case StRoam: UpdateRoam(dt); break;
                case StStalk: UpdateStalk(dt); break;
                case StFlee: UpdateFlee(dt); break;
                case StChase: UpdateChase(dt); break;
            }
        }

        /// <summary>
        /// Slow planning for roam, stalk and flee; chasing has no case because UpdateChase handles
        /// it every frame. Errors are logged instead of escaping.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || !IsServer || !refsReady) return;
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) return;
            if (stunNormalizedTimer > 0f) return;
            try
            {
                switch (mjState)
                {
                    case StRoam: ThinkRoam(); break;
                    case StStalk: ThinkStalk(); break;
                    case StFlee: ThinkFlee(); break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AI error: " + ex);
            }
        }

        /// <summary>
        /// Collision mask used for every line-of-sight test.
        /// </summary>
        private int Mask { get { return StartOfRound.Instance.collidersAndRoomMaskAndDefault; } }

        private static Vector3 EyeAt(Vector3 feet) { return feet + Vector3.up * EyeHeight; }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// True when no collider on the mask lies between the two points; trigger colliders never
        /// block.
        /// </summary>
        private bool Clear(Vector3 from, Vector3 to)
        {
            return !Physics.Linecast(from, to, Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Whether his eyes would see the camera if he stood at feet; the planners test prospective
        /// positions with it.
        /// </summary>
        private bool SeesFrom(Vector3 feet, Vector3 cam)
        {
            return Clear(EyeAt(feet), cam);
        }

        /// <summary>
        /// His eye position now, shifted by the lean while peeking, so sight tests follow his head
        /// around the corner.
        /// </summary>
        private Vector3 HeadPos()
        {
            return EyeAt(transform.position + (peeking ? leanWorld : Vector3.zero));
        }

        private PlayerControllerB[] Players { get { return StartOfRound.Instance.allPlayerScripts; } }

        private static Vector3 Cam(PlayerControllerB p) { return p.gameplayCamera.transform.position; }

        /// <summary>
        /// Records the state and its start time on the server, switching the base behaviour state
        /// only when it differs to avoid a redundant switch.
        /// </summary>
        private void SetState(int s)
        {
            mjState = s;
            stateStart = Time.time;
            if (currentBehaviourStateIndex != s) SwitchToBehaviourStateOnLocalClient(s);
            if (Plugin.LogStates.Value)
            {
                Plugin.Log.LogInfo("State -> " + enemyBehaviourStates[s].name + (target != null ? " (target " + target.playerUsername + ")" : ""));
            }
        }

        /// <summary>
        /// Rotates about the vertical axis at degPerSec; directions shorter than 0.02 m are ignored
        /// because LookRotation needs a non-zero vector. At 240 degrees per second and dt 0.016
        /// that is about 3.8 degrees a frame.
        /// </summary>
        private void Face(Vector3 dir, float degPerSec, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0004f) return;
            var want = Quaternion.LookRotation(dir.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, degPerSec * dt);
        }

        /// <summary>
        /// Zeroes speed and velocity and sets the base destination to his own spot, so the agent
        /// does not keep drifting toward an old goal.
        /// </summary>
        private void StopMoving()
        {
            movingTowardsTargetPlayer = false;
            agent.speed = 0f;
            if (agent.enabled && agent.isOnNavMesh) agent.velocity = Vector3.zero;
            destination = transform.position;
        }

        /// <summary>Nearest targetable player whose camera is seen through his centre of sight.</summary>
        private PlayerControllerB FindVisiblePlayer(float halfFov, float range, float proximity)
        {
            // A player counts when targetable, within range, unobstructed from the eye, and either
            // within proximity (any direction) or within halfFov of eye.forward; the nearest such
            // player wins. With 80, SightRange and 5 that is a 160-degree cone plus anyone within
            // 5 m behind him.
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            Vector3 eyePos = eye.position;
            foreach (var p in Players)
            {
                if (p == null || !PlayerIsTargetable(p, false, false, true)) continue;
                Vector3 c = Cam(p);
                float d = Vector3.Distance(eyePos, c);
                if (d > range) continue;
                if (d > proximity && Vector3.Angle(eye.forward, c - eyePos) > halfFov) continue;
                if (!Clear(eyePos, c)) continue;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }

        // ----------------------------------------------------------------- Roaming

        private void EnterRoam(float cooldown)
        {
            // Clears target, peek and lean, then sets roaming agent settings and restarts the
            // search from his current position; the cooldown delays the next detection.
            peeking = false;
            relentless = false;
            target = null;
            targetId = -1;
            leanWorld = Vector3.zero;
            redetectCooldown = cooldown;
            // First talk line comes 5 to 12 s after roaming starts.
            adlibTimer = UnityEngine.Random.Range(5f, 12f);
            SetState(StRoam);
            agent.updateRotation = true;
            agent.autoBraking = true;
            agent.angularSpeed = 320f;
            agent.speed = Plugin.RoamSpeed.Value;
            agent.acceleration = 14f;
            movingTowardsTargetPlayer = false;
            StartSearch(transform.position, roamSearch);
            MJNet.SendSync(this);
        }

        /// <summary>
        /// Roaming per frame: counts down the detection cooldown, holds still during holdTimer, and
        /// otherwise schedules talk lines.
        /// </summary>
        private void UpdateRoam(float dt)
        {
            if (redetectCooldown > 0f) redetectCooldown -= dt;
            if (holdTimer > 0f)
            {
                holdTimer -= dt;
                agent.speed = 0f;
                return;
            }
            agent.speed = Plugin.RoamSpeed.Value;
            adlibTimer -= dt;
            // The next line waits for this clip plus a random gap: clip 3 s, min 4, max 10 gives 7
            // to 13 s, and the voice is busy for 4 s. A max below min + 1 is raised to min + 1.
            if (adlibTimer <= 0f && Time.time >= voiceBusyUntil)
            {
                int idx = NextAdlib(ClipTalk);
                float len = MJSounds.Length(ClipTalk, idx);
                float low = Mathf.Max(2f, Plugin.RoamAdlibMin.Value);
                adlibTimer = len + UnityEngine.Random.Range(low, Mathf.Max(low + 1f, Plugin.RoamAdlibMax.Value));
                voiceBusyUntil = Time.time + len + 1f;
                MJNet.SendSfx(this, EvTalk, idx, -1);
            }
        }

        /// <summary>
        /// Picks a random clip index of the kind, stepping to the next index when it repeats the
        /// last one; with a count of 0 or 1 it is always 0.
        /// </summary>
        private int NextAdlib(int kind)
        {
            int count = Mathf.Max(1, MJSounds.Count(kind));
            int idx = UnityEngine.Random.Range(0, count);
            if (count > 1 && idx == lastAdlib) idx = (idx + 1) % count;
            lastAdlib = idx;
            return idx;
        }

        /// <summary>
        /// Keeps a roam search running and, once the cooldown ends, starts stalking the nearest
        /// visible player.
        /// </summary>
        private void ThinkRoam()
        {
            if (holdTimer > 0f) return;
            if (currentSearch == null || !currentSearch.inProgress) StartSearch(transform.position, roamSearch);
            if (redetectCooldown > 0f) return;
            var found = FindVisiblePlayer(80f, SightRange, 5f);
            if (found != null) EnterStalk(found);
        }

        // ----------------------------------------------------------------- Stalking

        private void EnterStalk(PlayerControllerB p)
        {
            // Stops the roam search so it no longer steers the agent, then resets the whole stalk
            // plan and look timers for the new target.
            StopSearch(currentSearch, true);
            target = p;
            targetId = (int)p.playerClientId;
            phase = Phase.Approach;
            hasPlan = false;
            planTimer = 0f;
            lostTimer = 0f;
            watchTimer = 0f;
            for (int i = 0; i < lookTimers.Length; i++) lookTimers[i] = 0f;
            peeking = false;
            leanWorld = Vector3.zero;
            SetState(StStalk);
            agent.updateRotation = true;
            agent.autoBraking = true;
            agent.acceleration = 26f;
            movingTowardsTargetPlayer = false;
            MJNet.SendSync(this);
        }

        /// <summary>
        /// Stops at the hide spot and leans toward revealPos: lean = min(MaxLean, gap + overshoot).
        /// Gap 0.3 and overshoot 0.2 give 0.5; gap 0.7 gives 0.74. A gap under 5 cm gives no lean.
        /// </summary>
        private void StartPeek()
        {
            phase = Phase.Peek;
            peeking = true;
            peekBlindTimer = 0f;
            StopMoving();
            // Rotation is taken from the agent so the Face call in UpdateStalk can keep him turned
            // toward the target.
            agent.updateRotation = false;

            Vector3 gap = Flat(revealPos - transform.position);
            float lean = Mathf.Min(MaxLean, gap.magnitude + Mathf.Clamp(Plugin.PeekOvershoot.Value, 0f, MaxLean));
            leanWorld = gap.sqrMagnitude > 0.0025f ? gap.normalized * lean : Vector3.zero;
            // If the target stands almost on revealPos, he keeps his current facing instead.
            faceDir = Flat(target.transform.position - revealPos);
            if (faceDir.sqrMagnitude < 0.01f) faceDir = transform.forward;
            MJNet.SendSync(this);
        }

        /// <summary>
        /// Returns early when not peeking so no extra sync is sent.
        /// </summary>
        private void StopPeek()
        {
            if (!peeking) return;
            peeking = false;
            leanWorld = Vector3.zero;
            agent.updateRotation = true;
            MJNet.SendSync(this);
        }

        /// <summary>
        /// While peeking he turns toward the target every frame; the sensing below runs only after
        /// 0.08 s has built up, and adds the full build-up to the timers so they follow real time.
        /// </summary>
        private void UpdateStalk(float dt)
        {
            if (target == null) return;
            if (phase == Phase.Peek)
            {
                faceDir = Flat(target.transform.position - (transform.position + leanWorld));
                Face(faceDir, 240f, dt);
            }

            // His own senses run every few frames.
            senseTimer += dt;
            if (senseTimer < 0.08f) return;
            float elapsed = senseTimer;
            senseTimer = 0f;

            Vector3 head = HeadPos();
            Vector3 chest = transform.position + Vector3.up * 1.5f;

            seenCount = 0;
            seenPlayer = null;
            PlayerControllerB spotted = null;
            PlayerControllerB lookedAt = null;
            bool anyLooking = false;
            float bestAngle = -1f;
            float spotAngle = Plugin.SpotAngle.Value;
            float dist = SightRange;
            // Truncated to whole metres because the line-of-sight call takes an integer range;
            // clamped to 2 to 200.
            int spotDist = (int)Mathf.Clamp(Plugin.SpotDistance.Value, 2f, 200f);
            float hold = Mathf.Max(0.05f, Plugin.SpotHoldTime.Value);
            var players = Players;
            // Grows the per-player array when more players exist than slots; existing timers are
            // not carried over.
            if (lookTimers.Length < players.Length) lookTimers = new float[players.Length];
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                // Untargetable or too-distant players lose their look time at once.
                if (p == null || !PlayerIsTargetable(p, false, false, true)) { lookTimers[i] = 0f; continue; }
                Vector3 c = Cam(p);
                if (Vector3.Distance(head, c) > dist) { lookTimers[i] = 0f; continue; }
                bool seen = Clear(head, c);
                if (seen)
                {
                    seenCount++;
                    if (seenPlayer == null || p == target) seenPlayer = p;
                }

                // A player looks at him if his head is in their view, or his chest while he is not leaning out.
                bool gaze = p.HasLineOfSightToPosition(head, spotAngle, spotDist);
                // His chest only counts while he is not leaning out, so a peeking head alone is
                // what must be noticed.
                if (!gaze && !peeking) gaze = p.HasLineOfSightToPosition(chest, spotAngle, spotDist);
                if (gaze)
                {
                    anyLooking = true;
                    lookTimers[i] += elapsed;
                    // The first player in array order whose look time reaches the hold time
                    // becomes the spotter.
                    if (lookTimers[i] >= hold && spotted == null) spotted = p;
                }
                else
                {
                    // Look time drains three times faster than it builds: 0.3 s of looking is gone
                    // after 0.1 s of not looking.
                    lookTimers[i] = Mathf.Max(0f, lookTimers[i] - elapsed * 3f);
                }

                // Among visible players within spotDist of his feet, the one whose view points
                // furthest away from his head is chosen to watch; the target gets a 10-degree
                // bonus so ties favour it.
                if (seen && Vector3.Distance(transform.position, c) <= spotDist)
                {
                    float angle = Vector3.Angle(p.gameplayCamera.transform.forward, head - c);
                    if (p == target) angle += 10f;
                    if (angle > bestAngle) { bestAngle = angle; lookedAt = p; }
                }
            }

            // Being spotted ends the pass, so watching time never builds in the same tick.
            if (spotted != null)
            {
                GetSpotted(spotted);
                return;
            }
            // Watching time only grows when someone is close and visible and nobody at all is
            // looking at him.
            if (lookedAt != null && !anyLooking)
            {
                watchTimer += elapsed;
                if (watchTimer >= CurrentChaseDelay()) EnterChase(lookedAt);
            }
        }

        /// <summary>How long he waits, unnoticed, before charging. Shrinks each time the player catches him.</summary>
        private float CurrentChaseDelay()
        {
            // Delay = ChaseDelay minus one step per catch after the first, floored at
            // ChaseDelayMinimum and 0. ChaseDelay 10, step 2, three catches: 10 - 2 * 2 = 6 s.
            float d = Plugin.ChaseDelay.Value - Mathf.Max(0f, Plugin.ChaseDelayStep.Value) * Mathf.Max(0, timesCaught - 1);
            return Mathf.Max(Mathf.Max(0f, Plugin.ChaseDelayMinimum.Value), d);
        }

        /// <summary>
        /// Slow stalk logic: replaces a lost target, decides when a peek ends, replans every 0.6 s
        /// and walks to the hide spot at a speed set by distance.
        /// </summary>
        private void ThinkStalk()
        {
            // Target lost: pick another visible player or go back to roaming.
            if (target == null || !PlayerIsTargetable(target, false, false, true))
            {
                // A halfFov of 180 accepts any direction, so any player within min(SightRange, 45
                // m) with a clear line can take over as target.
                var other = FindVisiblePlayer(180f, Mathf.Min(SightRange, 45f), 35f);
                if (other == null)
                {
                    StopPeek();
                    EnterRoam(2f);
                    return;
                }
                target = other;
                targetId = (int)other.playerClientId;
                StopPeek();
                phase = Phase.Approach;
                hasPlan = false;
                planTimer = 0f;
                MJNet.SendSync(this);
            }

            Vector3 cam = Cam(target);
            Vector3 feet = target.transform.position;

            if (phase == Phase.Peek)
            {
                // The peek ends when the target can see him without the lean, from where he stands
                // and from the hide spot, when he is within 2.4 m of the target, or when his head
                // has been blind for longer than WindupTime.
                bool seenWithoutLean = SeesFrom(transform.position, cam) && SeesFrom(hidePos, cam);
                bool reached = Vector3.Distance(transform.position, feet) < 2.4f;
                if (Clear(HeadPos(), cam)) peekBlindTimer = 0f;
                else peekBlindTimer += AIIntervalTime;

                if (seenWithoutLean || reached || peekBlindTimer > WindupTime)
                {
                    // The peek is over: he steps back behind the corner and plans again.
                    StopPeek();
                    phase = Phase.Approach;
                    hasPlan = false;
                    planTimer = 0f;
                }
                else return;
            }

            // Planning counts down in AI interval time; arriving in cover or ending a peek sets it
            // to zero for an immediate replan.
            planTimer -= AIIntervalTime;
            if (planTimer <= 0f)
            {
                planTimer = 0.6f;
                Replan(cam, feet);
            }

            // With no plan he stands and turns toward the target; after 7 s of this he returns to
            // roaming with a 3 s cooldown.
            if (!hasPlan)
            {
                StopMoving();
                Face(Flat(feet - transform.position), 400f, AIIntervalTime);
                lostTimer += AIIntervalTime;
                if (lostTimer > 7f) EnterRoam(3f);
                return;
            }
            lostTimer = 0f;

            // He arrives when within 0.15 m of the hide spot (0.6 m when repositioning), or after
            // staying within 0.6 m at under 0.2 m/s for more than 0.5 s, which covers spots the
            // agent cannot quite reach.
            float dist = Vector3.Distance(transform.position, hidePos);
            bool arrived = dist < 0.6f && agent.velocity.sqrMagnitude < 0.04f;
            arriveTimer = arrived ? arriveTimer + AIIntervalTime : 0f;
            if (dist < (phase == Phase.Reposition ? 0.6f : 0.15f) || arriveTimer > 0.5f)
            {
                arriveTimer = 0f;
                if (phase == Phase.Reposition)
                {
                    // In cover again: plan a new approach from here.
                    phase = Phase.Approach;
                    planTimer = 0f;
                    StopMoving();
                }
                else if (planIsPeek) StartPeek();
                else StopMoving();
                return;
            }

            // With stalk speed 4: repositioning 5, more than 12 m out 5.2, 3 to 12 m 4, and the
            // last 3 m at 2.4 so he creeps up to the corner.
            float stalkSpeed = Plugin.StalkSpeed.Value;
            agent.speed = phase == Phase.Reposition ? stalkSpeed * 1.25f
                : (dist > 12f ? stalkSpeed * 1.3f : (dist > 3f ? stalkSpeed : stalkSpeed * 0.6f));
            SetDestinationToPosition(hidePos, false);
        }

        /// <summary>
        /// Picks where to stand while looking at the target: a point on the path to the target from which
        /// the target is NOT visible (he stops there), and the first point further along the same path where
        /// it IS visible (he leans out to there). If he is already in sight, he moves to cover instead.
        /// </summary>
        private void Replan(Vector3 cam, Vector3 feet)
        {
            // If he is already visible he looks for cover and keeps the old revealPos; otherwise a
            // hidden stop and reveal point along the path become the plan, and a finished
            // reposition turns back into an approach.
            Vector3 hide, reveal;
            bool startVisible;
            float revealToEnd;
            if (!PlanPeek(cam, feet, out hide, out reveal, out startVisible, out revealToEnd))
            {
                hasPlan = false;
                return;
            }

            if (startVisible)
            {
                // Already in sight: get to cover first.
                Vector3 cover;
                if (FindCover(cam, feet, out cover))
                {
                    hidePos = cover;
                    planIsPeek = false;
                    hasPlan = true;
                    phase = Phase.Reposition;
                }
                else hasPlan = false;
                return;
            }

            if (phase == Phase.Reposition) phase = Phase.Approach;
            hidePos = hide;
            revealPos = reveal;
            // A reveal point within 3 m of the target's feet means no peek, only a stop at the
            // hide spot.
            planIsPeek = Vector3.Distance(reveal, feet) >= 3f;
            hasPlan = true;
        }

        /// <summary>
        /// Builds a path toward the goal snapped to the NavMesh within 2.7 m; partial paths are
        /// accepted (only invalid ones fail), so the corners may end short of the goal.
        /// </summary>
        private bool BuildPath(Vector3 goal)
        {
            cornerCount = 0;
            if (!agent.enabled || !agent.isOnNavMesh) return false;
            if (planPath == null) planPath = new NavMeshPath();
            Vector3 g = RoundManager.Instance.GetNavMeshPosition(goal, RoundManager.Instance.navHit, 2.7f, agent.areaMask);
            if (!agent.CalculatePath(g, planPath)) return false;
            if (planPath.status == NavMeshPathStatus.PathInvalid) return false;
            cornerCount = planPath.GetCornersNonAlloc(corners);
            return cornerCount >= 1;
        }

        /// <summary>
        /// Total length of the path in corners; zero with fewer than two corners.
        /// </summary>
        private float PathLength()
        {
            float total = 0f;
            for (int i = 1; i < cornerCount; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
            return total;
        }

        /// <summary>
        /// Point at distance s along the path. Corners (0,0,0), (4,0,0), (4,0,3) and s = 5 give
        /// (4,0,1); s past the end gives the last corner and s at or below 0 the first.
        /// </summary>
        private Vector3 PointAt(float s)
        {
            if (cornerCount == 0) return transform.position;
            if (s <= 0f) return corners[0];
            for (int i = 1; i < cornerCount; i++)
            {
                float seg = Vector3.Distance(corners[i - 1], corners[i]);
                if (s <= seg) return Vector3.Lerp(corners[i - 1], corners[i], seg < 0.0001f ? 0f : s / seg);
                s -= seg;
            }
            return corners[cornerCount - 1];
        }

        /// <summary>
        /// Returns false when there is no path or the target never becomes visible along it;
        /// startVisible means he is already seen or cannot find a hidden stop before the reveal
        /// point.
        /// </summary>
        private bool PlanPeek(Vector3 cam, Vector3 feet, out Vector3 hide, out Vector3 reveal, out bool startVisible, out float revealToEnd)
        {
            hide = reveal = transform.position;
            startVisible = false;
            revealToEnd = 0f;
            if (!BuildPath(feet)) return false;

            // Tests both the path start and his actual position, since the snapped first corner
            // may differ from where he stands.
            if (SeesFrom(corners[0], cam) || SeesFrom(transform.position, cam))
            {
                startVisible = true;
                return true;
            }

            float total = PathLength();
            float hiddenS = 0f;
            // Probes every 0.5 m and clamps the last probe to the end so the endpoint is always
            // tested; a 1.2 m path probes 0.5, 1.0 and 1.2.
            for (float s = 0.5f; s <= total + 0.5f; s += 0.5f)
            {
                float probe = Mathf.Min(s, total);
                if (SeesFrom(PointAt(probe), cam))
                {
                    // Four halvings between the last hidden and first visible probe narrow a 0.5 m
                    // bracket to about 3 cm, with hi on the visible side.
                    float lo = hiddenS, hi = probe;
                    for (int i = 0; i < 4; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (SeesFrom(PointAt(mid), cam)) hi = mid;
                        else lo = mid;
                    }
                    reveal = PointAt(hi);

                    // The hide spot sits this far before the reveal point: overshoot 0.2 gives
                    // 0.54 m, and StartPeek then leans min(0.74, 0.54 + 0.2) = 0.74 m, reaching
                    // just past the reveal point.
                    float lean = Mathf.Max(0.3f, MaxLean - Mathf.Clamp(Plugin.PeekOvershoot.Value, 0f, MaxLean));
                    float hideS = Mathf.Max(0f, hi - lean);
                    hide = PointAt(hideS);
                    // Step the hiding spot back along the path until it is out of sight.
                    for (int i = 0; i < 4 && hideS > 0f && SeesFrom(hide, cam); i++)
                    {
                        hideS = Mathf.Max(0f, hideS - 0.4f);
                        hide = PointAt(hideS);
                    }
                    // A hide spot still in view is treated like being visible at the start, so
                    // Replan looks for cover instead.
                    if (SeesFrom(hide, cam)) { startVisible = true; return true; }

                    revealToEnd = total - hi;
                    return true;
                }
                hiddenS = probe;
                if (probe >= total) break;
            }
            return false;
        }

        /// <summary>Finds a nearby reachable spot the target cannot see.</summary>
        private bool FindCover(Vector3 cam, Vector3 feet, out Vector3 cover)
        {
            // Samples 12 directions on rings of 3, 6, 10 and 15 m, stopping after the first ring
            // that brings the total to four or more candidates, then checks the nearest five by
            // real path length.
            cover = transform.position;
            Vector3 origin = transform.position;
            var candidates = new List<KeyValuePair<float, Vector3>>();
            float[] rings = { 3f, 6f, 10f, 15f };
            foreach (float ring in rings)
            {
                for (int deg = 0; deg < 360; deg += 30)
                {
                    float a = deg * Mathf.Deg2Rad;
                    Vector3 probe = origin + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring;
                    NavMeshHit hit;
                    if (!NavMesh.SamplePosition(probe, out hit, 2f, agent.areaMask)) continue;
                    Vector3 p = hit.position;
                    // Points more than 4 m above or below him are skipped, keeping cover on
                    // roughly his level.
                    if (Mathf.Abs(p.y - origin.y) > 4f) continue;
                    // Cover within 5 m of the target's feet is skipped.
                    if (Vector3.Distance(p, feet) < 5f) continue;
                    if (SeesFrom(p, cam)) continue;
                    candidates.Add(new KeyValuePair<float, Vector3>(Vector3.Distance(origin, p), p));
                }
                if (candidates.Count >= 4) break;
            }
            if (candidates.Count == 0) return false;
            candidates.Sort((x, y) => x.Key.CompareTo(y.Key));

            if (planPath == null) planPath = new NavMeshPath();
            // Accepts the first of the nearest five whose complete path is at most 2.5 times the
            // straight distance plus 4 m; a spot 6 m away allows a path of up to 19 m.
            for (int i = 0; i < candidates.Count && i < 5; i++)
            {
                if (!agent.CalculatePath(candidates[i].Value, planPath)) continue;
                if (planPath.status != NavMeshPathStatus.PathComplete) continue;
                int n = planPath.GetCornersNonAlloc(corners);
                float len = 0f;
                for (int k = 1; k < n; k++) len += Vector3.Distance(corners[k - 1], corners[k]);
                if (len > candidates[i].Key * 2.5f + 4f) continue;
                cover = candidates[i].Value;
                return true;
            }
            return false;
        }

        // ----------------------------------------------------------------- spotted / fleeing

        private void GetSpotted(PlayerControllerB by)
        {
            // Flee and chase ignore spotting; only a spotting during stalk counts toward
            // timesCaught, while a hit during roaming still reaches the flee or chase choice
            // below.
            if (mjState == StFlee || mjState == StChase) return;
            if (mjState == StStalk)
            {
                timesCaught++;
                if (Plugin.LogStates.Value)
                {
                    Plugin.Log.LogInfo("Caught stalking " + timesCaught + " time(s); he now attacks after " + CurrentChaseDelay().ToString("0.#") + " s unnoticed.");
                }
            }

            int nerve = Plugin.Nerve.Value;
            // With Nerve 2 the first two spottings make him flee and the third turns into a chase;
            // a negative Nerve never chases here. The chase goes to the spotter, then the current
            // target, then any visible player.
            if (nerve >= 0 && timesFled >= nerve)
            {
                PlayerControllerB next = by != null && PlayerIsTargetable(by, false, false, true) ? by
                    : (target != null && PlayerIsTargetable(target, false, false, true) ? target : FindVisiblePlayer(180f, SightRange, 35f));
                if (next != null)
                {
                    if (Plugin.LogStates.Value) Plugin.Log.LogInfo("Caught, but he is out of nerve: chasing " + next.playerUsername + ".");
                    holdTimer = 0f;
                    agent.updateRotation = true;
                    EnterChase(next);
                    return;
                }
            }
            timesFled++;
            if (Plugin.LogStates.Value && nerve >= 0)
            {
                Plugin.Log.LogInfo("Scared off " + timesFled + " of " + nerve + " times.");
            }

            // Without a spotter or target he treats a point one metre ahead as the threat.
            fleeFrom = by != null ? by.transform.position
                : (target != null ? target.transform.position : transform.position + transform.forward);
            StopSearch(currentSearch, true);
            peeking = false;
            leanWorld = Vector3.zero;
            fleeTimer = Plugin.FleeDuration.Value;
            fleeRepath = 0f;
            SetState(StFlee);
            StopMoving();
            // Rotation is taken from the agent so UpdateFlee can face him against his own motion.
            agent.updateRotation = false;
            agent.autoBraking = false;
            agent.acceleration = 30f;
            MJNet.SendSync(this);
            int idx = NextAdlib(ClipCry);
            voiceBusyUntil = Time.time + MJSounds.Length(ClipCry, idx) + 2f;
            // The spotter's id goes with the cry so that player is frightened even if they cannot
            // see his head.
            MJNet.SendSfx(this, EvCry, idx, by != null ? (int)by.playerClientId : -1);
        }
        /// <summary>
        /// During the startle he stands and turns toward the threat; afterwards he faces opposite
        /// his velocity (above 0.5 m/s), so he travels backwards. When fleeTimer runs out he roams
        /// with a 3 s cooldown.
        /// </summary>
        private void UpdateFlee(float dt)
        {
            fleeTimer -= dt;
            if (StateAge < StartleTime)
            {
                agent.speed = 0f;
                Face(Flat(fleeFrom - transform.position), 720f, dt);
            }
            else
            {
                agent.speed = Plugin.FleeSpeed.Value;
                Vector3 v = Flat(agent.velocity);
                if (v.sqrMagnitude > 0.25f) Face(-v, 540f, dt);
            }
            if (fleeTimer <= 0f)
            {
                agent.updateRotation = true;
                EnterRoam(3f);
            }
        }
        /// <summary>
        /// Waits half the startle before routing, then picks a new destination every 2.5 s or
        /// within 2 m of the current one.
        /// </summary>
        private void ThinkFlee()
        {
            if (StateAge < StartleTime * 0.5f) return;
            fleeRepath -= AIIntervalTime;
            bool arrived = Vector3.Distance(transform.position, destination) < 2f;
            if (fleeRepath <= 0f || arrived)
            {
                fleeRepath = 2.5f;
                Vector3 dest;
                if (PickFleeDestination(out dest)) SetDestinationToPosition(dest, false);
            }
        }

        /// <summary>
        /// Scores every AI node at least 7 m away by distance from the nearest player inside,
        /// direction away from the nearest one, and closeness to a 35 m run, then takes the best
        /// node with a complete path.
        /// </summary>
        private bool PickFleeDestination(out Vector3 dest)
        {
            dest = transform.position;
            if (allAINodes == null || allAINodes.Length == 0) return false;
            Vector3 origin = transform.position;

            // Only living, controlled players inside count as threats; with none, fleeFrom stands
            // in as the only one.
            var hunted = new List<Vector3>();
            foreach (var p in Players)
            {
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory)
                    hunted.Add(p.transform.position);
            }
            if (hunted.Count == 0) hunted.Add(fleeFrom);

            Vector3 nearest = hunted[0];
            foreach (var p in hunted)
                if (Vector3.Distance(origin, p) < Vector3.Distance(origin, nearest)) nearest = p;
            Vector3 away = Flat(origin - nearest);
            away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;

            var scored = new List<KeyValuePair<float, Vector3>>();
            foreach (var go in allAINodes)
            {
                if (go == null) continue;
                Vector3 p = go.transform.position;
                float d = Vector3.Distance(origin, p);
                if (d < 7f) continue;
                float nearestHunter = float.MaxValue;
                foreach (var h in hunted) nearestHunter = Mathf.Min(nearestHunter, Vector3.Distance(p, h));
                float awayDot = Vector3.Dot(Flat(p - origin).normalized, away);
                // Hunter distance is capped at 60. A node 30 m away, 50 m from the nearest hunter,
                // with awayDot 0.8 scores 50 + 11.2 - 1 = 60.2.
                float score = Mathf.Min(nearestHunter, 60f) + 14f * awayDot - Mathf.Abs(d - 35f) * 0.2f;
                scored.Add(new KeyValuePair<float, Vector3>(score, p));
            }
            if (scored.Count == 0) return false;
            // Sorted highest score first; at most the top eight are tried.
            scored.Sort((x, y) => y.Key.CompareTo(x.Key));

            if (planPath == null) planPath = new NavMeshPath();
            // With a hunter within 18 m, routes whose first leg points more than about 104 degrees
            // from the away direction (dot below -0.25) are skipped, so he does not run past the
            // hunter.
            bool closeToHunter = Vector3.Distance(origin, nearest) < 18f;
            for (int i = 0; i < scored.Count && i < 8; i++)
            {
                if (!agent.isOnNavMesh) break;
                if (!agent.CalculatePath(scored[i].Value, planPath)) continue;
                if (planPath.status != NavMeshPathStatus.PathComplete) continue;
                if (planPath.GetCornersNonAlloc(corners) >= 2 && closeToHunter)
                {
                    Vector3 first = Flat(corners[1] - corners[0]);
                    if (first.sqrMagnitude > 0.04f && Vector3.Dot(first.normalized, away) < -0.25f) continue;
                }
                dest = scored[i].Value;
                return true;
            }
            // No clean escape route: take the best-scored node.
            dest = scored[0].Value;
            // Reaching here always yields a destination when any node scored.
            return true;
        }

        // ----------------------------------------------------------------- Chasing

        private void EnterChase(PlayerControllerB p)
        {
            // Speed starts at zero so the freeze phase holds him; the base moving-toward-target
            // flag is set now and speed is raised by UpdateChase after the freeze.
            StopSearch(currentSearch, true);
            peeking = false;
            leanWorld = Vector3.zero;
            chaseCount++;
            relentless = false;
            chaseLostTimer = 0f;
            target = p;
            targetId = (int)p.playerClientId;
            SetState(StChase);
            agent.updateRotation = true;
            agent.autoBraking = false;
            agent.acceleration = 60f;
            agent.angularSpeed = 600f;
            agent.speed = 0f;
            SetMovingTowardsTargetPlayer(p);
            MJNet.SendSync(this);
        }

        /// <summary>Chase speed multiplier over the chase's age, read piecewise-linearly from the configured points.</summary>
        private static float SpeedFactor(float age)
        {
            // Points are flat pairs (age, factor). For [0, 0.5, 5, 1.5, 10, 2]: age 2.5 gives 1.0,
            // age 12 gives 2, age at or below 0 gives 0.5. No points gives 1, and an odd trailing
            // value is ignored.
            var pts = Plugin.ChaseSpeedPoints;
            int n = pts.Length / 2;
            if (n == 0) return 1f;
            if (age <= pts[0]) return pts[1];
            for (int i = 1; i < n; i++)
            {
                float x0 = pts[(i - 1) * 2], x1 = pts[i * 2];
                // A segment under 0.001 s wide takes its right-hand factor.
                if (age <= x1) return Mathf.Lerp(pts[(i - 1) * 2 + 1], pts[i * 2 + 1], x1 - x0 < 0.001f ? 1f : (age - x0) / (x1 - x0));
            }
            return pts[(n - 1) * 2 + 1];
        }

        /// <summary>
        /// Scales the target's own movement speed, or 4.6 when there is no target or its speed is
        /// outside 1 to 20; 4.6 times a factor of 1.5 gives 6.9.
        /// </summary>
        private float ChaseSpeed(float age)
        {
            float baseSpeed = target != null ? target.movementSpeed : 4.6f;
            if (baseSpeed < 1f || baseSpeed > 20f) baseSpeed = 4.6f;
            return baseSpeed * SpeedFactor(age);
        }

        /// <summary>
        /// Per-frame chase: ends on a dead, taken, uncontrolled or outside target, or after losing
        /// sight long enough; otherwise freezes, then runs at a speed that grows with chase age.
        /// </summary>
        private void UpdateChase(float dt)
        {
            bool dead = target == null || target.isPlayerDead;
            bool taken = !dead && MJShow.IsTaken(target);
            bool gone = dead || taken || !target.isPlayerControlled || !target.isInsideFactory;
            if (gone)
            {
                // Counts as a kill only when the target exists and is dead or taken.
                EndChase((dead || taken) && target != null);
                return;
            }

            float age = StateAge;
            Vector3 camPos = Cam(target);
            float d = Vector3.Distance(eye.position, camPos);
            // Sight needs the target camera within 120 m and an unobstructed line from his eye.
            bool seen = d < 120f && Clear(eye.position, camPos);
            float freeze = FreezeTime;
            // The lost-sight timer is held at zero during the freeze, so he cannot give up before
            // moving.
            if (seen || age < freeze) chaseLostTimer = 0f; else chaseLostTimer += dt;
            // The lose-sight window grows with every chase.
            float loseAfter = Mathf.Max(1f, Plugin.ChaseLoseSight.Value + Mathf.Max(0f, Plugin.ChaseLoseSightStep.Value) * Mathf.Max(0, chaseCount - 1));
            // Lose-sight window = ChaseLoseSight plus one step per chase after the first, at least
            // 1 s; 5, step 1, third chase gives 7 s.
            if (chaseLostTimer >= loseAfter)
            {
                EndChase(false);
                return;
            }

            if (age < freeze)
            {
                // Frozen: stands still and turns toward the target.
                agent.speed = 0f;
                if (agent.isOnNavMesh) agent.velocity = Vector3.zero;
                Face(Flat(target.transform.position - transform.position), 300f, dt);
                return;
            }

            // Age includes the freeze, so the speed curve is read from the state start, not from
            // when he begins running.
            agent.speed = ChaseSpeed(age);
            if (!movingTowardsTargetPlayer) SetMovingTowardsTargetPlayer(target);
        }

        /// <summary>
        /// After a kill he holds still for 2 s, plays a pose cry and resumes roaming with a 4 s
        /// cooldown; otherwise the cooldown is 6 s.
        /// </summary>
        private void EndChase(bool killed)
        {
            movingTowardsTargetPlayer = false;
            if (killed)
            {
                holdTimer = 2f;
                int idx = NextAdlib(ClipCry);
                voiceBusyUntil = Time.time + MJSounds.Length(ClipCry, idx) + 2f;
                MJNet.SendSfx(this, EvPose, idx, -1);
            }
            EnterRoam(killed ? 4f : 6f);
        }

        // ----------------------------------------------------------------- contact

        public override void OnCollideWithPlayer(Collider other)
        {
            // Contact only hurts during a chase after the freeze, and at most once a second.
            base.OnCollideWithPlayer(other);
            if (mjState != StChase || StateAge < FreezeTime) return;
            if (Time.time - lastHitTime < 1f) return;
            var player = MeetsStandardPlayerCollisionConditions(other, false, false);
            if (player == null) return;
            lastHitTime = Time.time;

            int damage = Plugin.ContactDamage.Value;
            if (damage <= 0) return;

            // Pushes the player away from him and upward.
            Vector3 away = Flat(player.transform.position - transform.position);
            // Fling vector: 5 along the horizontal direction away from him plus 2 upward.
            Vector3 fling = away.normalized * 5f + Vector3.up * 2f;

            // A lethal blow may be staged as a show instead.
            if (damage >= 100 || player.health - damage <= 0)
            {
                // When staging is on and MJShow.Begin reports success, no kill or damage is
                // applied here.
                if (Plugin.StageShow.Value && MJShow.Begin(player, fling)) return;
            }
            // Damage of 100 or more kills outright; smaller damage goes through DamagePlayer even
            // when it is lethal and no show was staged.
            if (damage >= 100)
            {
                player.KillPlayer(fling, true, CauseOfDeath.Mauling, 0, default(Vector3), false);
                return;
            }
            player.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, default(Vector3));
        }

        // ----------------------------------------------------------------- hit / death

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Every hit removes at least one health point on the instance where this runs.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead || !refsReady) return;

            // Every hit takes at least one point of health.
            enemyHP -= Mathf.Max(1, force);
            // Only the owner carries out the kill.
            if (enemyHP <= 0)
            {
                if (IsOwner) KillEnemyOnOwnerClient();
                return;
            }
            // Hits during flee or chase only play a short cry picked by remaining health, at 0.7
            // of the voice volume.
            if (mjState == StFlee || mjState == StChase)
            {
                // While fleeing or chasing, a hit only draws a short cry.
                var sting = MJSounds.Short(enemyHP);
                if (sting != null && voice != null) voice.PlayOneShot(sting, 0.7f * Mathf.Clamp01(Plugin.VoiceVolume.Value));
                return;
            }
            // On the server, other hits count as being spotted by the hitter, clearing any roaming
            // hold, so he flees or, out of nerve, chases.
            if (IsServer)
            {
                holdTimer = 0f;
                GetSpotted(playerWhoHit);
            }
        }

        /// <summary>
        /// The death sound and lowered voice pitch are set before base.KillEnemy so they are in
        /// place when the base handles the death; a destroy call skips them.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            if (!destroy && refsReady && !isEnemyDead)
            {
                MJSounds.EnsurePlaceholders();
                dieSFX = MJSounds.Short(DeathCry);
                if (voice != null) voice.pitch = 0.72f;
            }
            base.KillEnemy(destroy);
            // Cleanup runs only if the base actually marked him dead.
            if (destroy || !isEnemyDead) return;
            peeking = false;
            leanWorld = Vector3.zero;
            targetId = -1;
            movingTowardsTargetPlayer = false;
            if (IsServer)
            {
                // Stopping the search is server-only and any exception is swallowed so the death
                // still completes.
                try { StopSearch(currentSearch, true); } catch (Exception) { }
            }
            if (Plugin.LogStates.Value) Plugin.Log.LogInfo("He is dead.");
        }

        // ----------------------------------------------------------------- client: network + sound

        internal void ApplySync(int state, bool isPeeking, bool isRelentless, int newTargetId, int chases, Vector3 lean, float stateAge)
        {
            // Out-of-range states are ignored completely, with no fields applied. The start time
            // is backdated only on a state change, so heartbeats do not reset animation or music
            // clocks; a received age of 0.4 makes StateAge start at 0.4.
            if (!refsReady) EnsureRefs();
            if (state < StRoam || state > StChase) return;
            peeking = isPeeking;
            relentless = isRelentless;
            targetId = newTargetId;
            chaseCount = chases;
            leanWorld = lean;
            if (state != mjState)
            {
                mjState = state;
                stateStart = Time.time - Mathf.Max(0f, stateAge);
                if (currentBehaviourStateIndex != state) SwitchToBehaviourStateOnLocalClient(state);
            }
        }

        /// <summary>
        /// Talk plays only on farVoice; cries and poses play on the near voice. A pose forces the
        /// startle for 2 s, and a cry frightens the local player if they were the spotter or can
        /// see his head within 70 degrees and 50 m.
        /// </summary>
        internal void PlaySfxLocal(int kind, int index, int playerId)
        {
            if (!refsReady) EnsureRefs();
            MJSounds.EnsurePlaceholders();
            float vol = Mathf.Clamp01(Plugin.VoiceVolume.Value);
            AudioClip clip = MJSounds.Get(kind == EvTalk ? ClipTalk : ClipCry, index);
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (kind == EvTalk)
            {
                if (clip != null && farVoice != null) farVoice.PlayOneShot(clip, vol);
                return;
            }
            if (clip != null && voice != null) voice.PlayOneShot(clip, vol);
            if (kind == EvPose)
            {
                poseUntil = Time.time + 2f;
                if (anim != null) anim.Retrigger();
                return;
            }
            if (local != null && !local.isPlayerDead && local.isPlayerControlled)
            {
                // The player who spotted him, or anyone who can see him, gets a fright and a camera shake.
                bool frightened = (int)local.playerClientId == playerId || local.HasLineOfSightToPosition(HeadPos(), 70f, 50);
                if (frightened)
                {
                    local.JumpToFearLevel(1f);
                    try { HUDManager.Instance.ShakeCamera(ScreenShakeType.Small); } catch (Exception) { }
                }
            }
        }

        // ----------------------------------------------------------------- client: animation + music

        private PlayerControllerB TargetPlayer()
        {
            // targetId is used directly as an index into allPlayerScripts; an out-of-range id
            // gives null.
            if (targetId < 0 || StartOfRound.Instance == null) return null;
            var players = StartOfRound.Instance.allPlayerScripts;
            return targetId < players.Length ? players[targetId] : null;
        }

        /// <summary>
        /// Animation priority: dead, then stunned, then a pending pose, then the state; stalk picks
        /// Peek or Sneak, flee Startle then Moonwalk, chase Windup then Dance.
        /// </summary>
        private void UpdateView(float dt)
        {
            float age = StateAge;
            Anim a;
            if (isEnemyDead) a = Anim.Dead;
            else if (stunNormalizedTimer > 0f) a = Anim.Stunned;
            else if (Time.time < poseUntil) a = Anim.Startle;
            else switch (mjState)
                {
                    case StStalk: a = peeking ? Anim.Peek : Anim.Sneak; break;
                    case StFlee: a = age < StartleTime ? Anim.Startle : Anim.Moonwalk; break;
                    case StChase: a = age < WindupTime ? Anim.Windup : Anim.Dance; break;
                    default: a = Anim.Walk; break;
                }

            PlayerControllerB tp = TargetPlayer();
            if (anim != null)
            {
                anim.SetMode(a);
                anim.leanWorld = peeking ? leanWorld : Vector3.zero;
                // His head follows the watched player's camera.
                anim.lookTarget = (!isEnemyDead && tp != null && (mjState == StStalk || mjState == StChase)) ? tp.gameplayCamera.transform : null;
                // Rising takes 0.4 s from 0 to 1 at 2.5 per second; falling takes 0.25 s at 4 per
                // second.
                float wanted = (!isEnemyDead && mjState == StStalk) ? 1f : 0f;
                // The eye glow comes up while stalking and fades out faster than it rose.
                eyeGlow = Mathf.MoveTowards(eyeGlow, wanted, dt * (wanted > eyeGlow ? 2.5f : 4f));
                anim.SetEyeGlow(eyeGlow * Mathf.Max(0f, Plugin.EyeGlow.Value));
            }

            UpdateMusic(dt, age);
            UpdateStare(dt);

            // Chase fear for the local player, by distance, reapplied twice a second.
            if (!isEnemyDead && mjState == StChase)
            {
                fearTimer -= dt;
                if (fearTimer <= 0f)
                {
                    fearTimer = 0.5f;
                    PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                    if (local != null && !local.isPlayerDead && local.isPlayerControlled && local.isInsideFactory)
                    {
                        float d = Vector3.Distance(local.transform.position, transform.position);
                        // The target gets full fear within 12 m and 0.75 further out; others
                        // inside within 14 m who can see his head get 0.6.
                        if (tp == local) local.JumpToFearLevel(d < 12f ? 1f : 0.75f);
                        else if (d < 14f && local.HasLineOfSightToPosition(HeadPos(), 70f, 30)) local.JumpToFearLevel(0.6f);
                    }
                }
            }
        }

        /// <summary>Client: freezes the watched player in place, looking at him for the whole frozen phase.</summary>
        private void UpdateStare(float dt)
        {
            // While the local player is the chase target during the freeze, their movement and
            // look input are taken and their view is turned onto him; otherwise any earlier stare
            // is released. The original input flags are saved only on the first frame.
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local == null || isEnemyDead || mjState != StChase || StateAge >= FreezeTime
                || targetId != (int)local.playerClientId || !local.isPlayerControlled || local.isPlayerDead)
            {
                ReleaseStare();
                return;
            }
            if (!staring)
            {
                staring = true;
                staringPlayer = local;
                moveWasDisabled = local.disableMoveInput;
                lookWasDisabled = local.disableLookInput;
            }
            // Reapplied every frame in case other code turns input back on during the freeze.
            local.disableMoveInput = true;
            local.disableLookInput = true;
            local.isSprinting = false;
            try
            {
                var playerCam = local.gameplayCamera;
                // Aims at a point 2.15 m above his feet.
                Vector3 toHead = transform.position + Vector3.up * 2.15f - playerCam.transform.position;
                float flat = Mathf.Sqrt(toHead.x * toHead.x + toHead.z * toHead.z);
                if (flat < 0.05f && Mathf.Abs(toHead.y) < 0.05f) return;
                // Frame-rate independent smoothing: about 0.14 of the gap per frame at 60 fps, and
                // about 99 percent of the gap closed in half a second.
                float lerp = 1f - Mathf.Exp(-9f * dt);
                // Turn the body toward him.
                float wantY = Mathf.Atan2(toHead.x, toHead.z) * Mathf.Rad2Deg;
                Vector3 e = local.thisPlayerBody.eulerAngles;
                local.thisPlayerBody.eulerAngles = new Vector3(e.x, Mathf.LerpAngle(e.y, wantY, lerp), e.z);
                // Pitch is negative when his head is above the camera and is clamped to 80 degrees
                // either way.
                float wantX = Mathf.Clamp(-Mathf.Atan2(toHead.y, Mathf.Max(flat, 0.001f)) * Mathf.Rad2Deg, -80f, 80f);
                // cameraUp holds the player's look pitch; keep it in step with the camera.
                var lp = playerCam.transform.localEulerAngles;
                // Turns the 0 to 360 camera angle into a signed one, so 350 becomes -10 before
                // blending.
                float cur = lp.x > 180f ? lp.x - 360f : lp.x;
                if (CameraUpField != null) cur = (float)CameraUpField.GetValue(local);
                float newPitch = Mathf.Lerp(cur, wantX, lerp);
                if (CameraUpField != null) CameraUpField.SetValue(local, newPitch);
                playerCam.transform.localEulerAngles = new Vector3(newPitch, lp.y, lp.z);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restores the saved flags to the player captured when the stare began, even if the local
        /// player has changed since.
        /// </summary>
        private void ReleaseStare()
        {
            if (!staring) return;
            staring = false;
            if (staringPlayer != null)
            {
                staringPlayer.disableMoveInput = moveWasDisabled;
                staringPlayer.disableLookInput = lookWasDisabled;
            }
            staringPlayer = null;
        }

        /// <summary>
        /// During a chase, starts the looping track offset by the chase age, fades it in within
        /// 0.25 s, and drives the dance clock from playback time; outside a chase, fades it out
        /// over WindupTime and stops it.
        /// </summary>
        private void UpdateMusic(float dt, float age)
        {
            if (music == null) return;
            float danceAge = age;
            if (mjState == StChase && !isEnemyDead)
            {
                AudioClip clip = MJSounds.Thriller;
                if (clip != null)
                {
                    // The track is restarted only if it stopped or another clip is loaded, so each
                    // frame does not seek.
                    if (!music.isPlaying || music.clip != clip)
                    {
                        music.clip = clip;
                        music.loop = true;
                        // Start at the configured offset plus however long the chase has already run.
                        float start = Mathf.Max(0f, Plugin.MusicStartOffset.Value) + Mathf.Max(0f, age);
                        // Offset 10 and chase age 3 start at 13 s, wrapped by the clip length;
                        // clips of 0.1 s or shorter start at 0.
                        music.time = clip.length > 0.1f ? start % clip.length : 0f;
                        music.Play();
                    }
                }
                musicFade = Mathf.MoveTowards(musicFade, 1f, dt * 4f);
                // With the real track playing, the dance follows its playback time.
                if (music.isPlaying && music.clip != null && !MJSounds.UsingPlaceholderMusic)
                {
                    float t = music.time - Mathf.Max(0f, Plugin.MusicStartOffset.Value);
                    // Only while it is the same playthrough; a rollover means the clip restarted.
                    if (t >= 0f && Mathf.Abs(t - age) < 1.5f) danceAge = t;
                }
            }
            else if (musicFade > 0f)
            {
                // Fading out from full volume takes 1.2 s, after which playback stops.
                musicFade = Mathf.MoveTowards(musicFade, 0f, dt / WindupTime);
                if (musicFade <= 0f && music.isPlaying) music.Stop();
            }
            music.volume = musicFade * Mathf.Clamp01(Plugin.MusicVolume.Value);
            // Both dance clocks derive from danceAge: at 30 s the beat count is 59. Outside a
            // chase danceAge is the plain state age.
            if (anim != null)
            {
                // Beat count at 118 BPM.
                anim.beat = Mathf.Max(0f, danceAge) * 118f / 60f;
                // Phase clock for the dance: the track time, measured from when the chase starts.
                anim.danceTime = Mathf.Max(0f, Plugin.DanceStartOffset.Value) + Mathf.Max(0f, danceAge);
            }
        }
    }
}
