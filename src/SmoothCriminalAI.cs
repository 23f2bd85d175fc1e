/*
 * Runs an enemy that chases players who carry items, snatches one item on contact, dances with it,
 * vanishes, and reappears somewhere else, sometimes at the ship to take an item lying there. Only
 * the host runs the state machine (Wander, Chase, Dance, Gone, Raid) from Update and DoAIInterval.
 * It reports each decision as a 96-byte event through MJNet.SendSc, and OnNetEvent applies sync,
 * steal, poof, appear and drop events on each machine that receives them. Taken items wait in
 * stash and inHand until DropLocal releases them. The ids in marked, players who hit it, drive
 * revenge chases and ambush reappearances. UpdateView runs on every machine and turns scState into
 * animation, visibility and fear pulses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace JalmeNex
{
    public class SmoothCriminalAI : EnemyAI
    {
        // ---------- states (enemyBehaviourStates index order) ----------
        public const int StWander = 0;
        /// <summary>
        /// These values double as indexes into enemyBehaviourStates, so they must match the order
        /// of names in MakeStates. SetStateHost and OnNetEvent pass them straight to
        /// SwitchToBehaviourStateOnLocalClient.
        /// </summary>
        public const int StChase = 1;
        public const int StDance = 2;
        public const int StGone = 3;
        public const int StRaid = 4;
        public int ScState { get { return scState; } }
        private int scState;

        // ---------- events (host -> everyone) ----------
        private const byte EvSync = 0;      // state / target / ship flag
        private const byte EvSteal = 1;     // item taken (+ optional damage)
        private const byte EvPoof = 2;      // poof away
        private const byte EvAppear = 3;    // poof in
        private const byte EvDrop = 4;      // items pop out

        /// <summary>
        /// Chosen above any ItemSlots index so one int can name either a hotbar slot or the
        /// off-hand slot in Catch and TakeFromPlayer.
        /// </summary>
        private const int OffHandSlot = 50; // marks the off-hand slot
        /// <summary>
        /// Written into the player byte of a ship steal. The receiver reads it as sbyte, so 255
        /// becomes -1 and no player is looked up.
        /// </summary>
        private const int ShipSlot = 255;   // sentinel: "not taken off a player, at the ship"
        private const float EyeHeight = 2.35f;

        /// <summary>
        /// Player index of the current target, or -1 for none. It is sent as a signed byte in sync
        /// packets and read on clients by UpdateView and UpdateDance.
        /// </summary>
        private int targetId = -1;

        /// <summary>
        /// Items he currently holds. Pocket adds to it and DropLocal removes from it. On death or
        /// destroy, whatever is left is dropped at his position.
        /// </summary>
        private readonly List<GrabbableObject> stash = new List<GrabbableObject>();
        /// <summary>
        /// Each item's grabbable flag from before the first Pocket. DropLocal restores it and
        /// forgets the entry, and assumes true when no entry exists.
        /// </summary>
        private readonly Dictionary<GrabbableObject, bool> wasGrabbable = new Dictionary<GrabbableObject, bool>();
        private readonly HashSet<int> marked = new HashSet<int>();     // player ids he hates for hurting him
        private readonly List<GrabbableObject> chaseItems = new List<GrabbableObject>(); // what he last saw them carrying
        private readonly List<GrabbableObject> dropped = new List<GrabbableObject>();    // what he saw them drop, still lying around
        private float kickPause = -1f;                // >=0: brief pause after a catch with nothing taken, then POOF

        // ---------- refs ----------
        private MJAnimator anim;
        /// <summary>
        /// Taken from the child named "Voice". It also becomes creatureVoice when none was
        /// assigned, and its pitch is changed on death and reset on each steal.
        /// </summary>
        private AudioSource voice;
        private Transform grab;           // where held loot hangs
        private GameObject modelGo, collisionGo, scanGo, dotGo;
        /// <summary>
        /// Set once EnsureRefs has run. Update and DoAIInterval do nothing until it is true, and
        /// OnNetEvent calls EnsureRefs itself if an event arrives first.
        /// </summary>
        private bool refsReady;
        private bool hidden;
        /// <summary>
        /// Every live instance, added in Start and removed in OnDestroy. Start checks Contains so
        /// the list never holds the same instance twice.
        /// </summary>
        internal static readonly List<SmoothCriminalAI> All = new List<SmoothCriminalAI>();

        // ---------- per-state ----------
        private float stateStart;
        /// <summary>
        /// Seconds in the current state. On clients, the EvSync handler shifts stateStart back by
        /// the host's age, so dance timing lines up across machines.
        /// </summary>
        private float StateAge { get { return Time.time - stateStart; } }
        /// <summary>
        /// The item drawn in his hand, normally the last one pocketed. It is cleared on poof and
        /// when that item is dropped, so a hit during Dance can drop just this one.
        /// </summary>
        private GrabbableObject inHand;
        private float fearTimer;
        private int yelps;

        // wander (host)
        private PlayerControllerB target;
        /// <summary>
        /// Roaming search used while wandering. It is created only on the server, with randomized
        /// node order.
        /// </summary>
        private AISearchRoutine roamSearch;

        // chase (host)
        private float lostTimer;
        /// <summary>
        /// Countdown to the next chance of a ship raid while wandering. Start seeds it at 40 to 70
        /// s, and each expiry rerolls it to 50 to 70 s.
        /// </summary>
        private float raidTimer;

        // gone (host)
        private float goneTimer;
        /// <summary>
        /// Decided at Poof time and re-checked in UpdateGone. If true, Appear places him at the
        /// ship and enters Raid instead of walking.
        /// </summary>
        private bool goneToShip;
        private Vector3 goneTo;
        private float goneYaw;
        private GrabbableObject raidItem;
        /// <summary>
        /// Counts down so the host sends a sync packet once per second even when no state changes.
        /// </summary>
        private float heartbeat;

        // dance (host)
        private bool atShip;
        /// <summary>
        /// After a normal reappearance, he stands still for this long before walking. It does not
        /// block ThinkWander's own checks.
        /// </summary>
        private float holdTimer;   // pause after appearing
        private float redetect;    // delay before he looks for targets again
        private bool revenge;      // the chase is payback for a hit

        /// <summary>
        /// Looked up by reflection at load time. It may be null, and the EvAppear handler then only
        /// sets position and rotation.
        /// </summary>
        private static readonly FieldInfo TargetYRotationField = typeof(EnemyAI).GetField("targetYRotation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Config volume clamped to 0..1 and used as a multiplier on every PlayOneShot here.
        /// </summary>
        private static float Volume { get { return Mathf.Clamp01(Plugin.ScVolume.Value); } }

        /// <summary>
        /// Dance duration follows the steal clip, clamped to 1.5..15 s. A 20 s clip gives 15 s, and
        /// a missing clip gives 4.5 s.
        /// </summary>
        private static float DanceLength
        {
            get
            {
                return MJSounds.Steal != null ? Mathf.Clamp(MJSounds.Steal.length, 1.5f, 15f) : 4.5f;
            }
        }

        // =====================================================================
        // Unity / EnemyAI plumbing
        // =====================================================================

        public static EnemyBehaviourState[] MakeStates()
        {
            // Order here defines the state indexes, so "Raiding" must stay at index 4 to match
            // StRaid.
            string[] names = { "Wandering", "Chasing", "Dancing", "Gone", "Raiding" };
            EnemyBehaviourState[] a = new EnemyBehaviourState[names.Length];
            for (int s = 0; s < names.Length; s++)
            {
                a[s] = new EnemyBehaviourState { name = names[s] };
            }
            return a;
        }

        /// <summary>
        /// Depth-first search that checks the node itself first and then each child subtree in
        /// order, returning the first match or null.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = FindDeep(t.GetChild(i), name);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Fills every reference that is still missing, so a prefab that already set enemyType,
        /// states, agent, eye or audio sources keeps them.
        /// </summary>
        private void EnsureRefs()
        {
            if (refsReady)
            {
                return;
            }
            // Set before any work so that a later exception or a second caller cannot run the
            // setup again.
            refsReady = true;

            if (enemyType == null)
            {
                enemyType = MJAssets.ScType;
            }
            // Fewer than five states would make SwitchToBehaviourStateOnLocalClient(StRaid) index
            // past the array, so the full set is rebuilt.
            if (enemyBehaviourStates == null || enemyBehaviourStates.Length < 5)
            {
                enemyBehaviourStates = MakeStates();
            }
            if (currentSearch == null)
            {
                currentSearch = new AISearchRoutine();
            }

            if (agent == null)
            {
                agent = GetComponent<NavMeshAgent>();
            }
            if (eye == null)
            {
                eye = transform.Find("Eye");
            }
            Transform voiceT = transform.Find("Voice");
            voice = voiceT != null ? voiceT.GetComponent<AudioSource>() : null;
            Transform sfxT = transform.Find("SFX");
            if (creatureVoice == null)
            {
                creatureVoice = voice;
            }
            if (creatureSFX == null && sfxT != null)
            {
                creatureSFX = sfxT.GetComponent<AudioSource>();
            }

            anim = GetComponent<MJAnimator>();
            if (anim == null)
            {
                anim = gameObject.AddComponent<MJAnimator>();
            }
            anim.clip = Plugin.ScDance;

            Transform modelT = transform.Find("Model");
            modelGo = modelT != null ? modelT.gameObject : null;
            grab = modelT != null ? FindDeep(modelT, "GrabTarget") : null;
            Transform colT = transform.Find("Collision");
            collisionGo = colT != null ? colT.gameObject : null;
            Transform scanT = transform.Find("ScanNode");
            scanGo = scanT != null ? scanT.gameObject : null;
            Transform dotT = transform.Find("MapDot");
            dotGo = dotT != null ? dotT.gameObject : null;

            // Collision detectors with no owner script are pointed at this enemy so hits reach
            // HitEnemy.
            foreach (EnemyAICollisionDetect col in GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                if (col.mainScript == null)
                {
                    col.mainScript = this;
                }
            }

            // Health comes from config with a floor of 1, so a zero or negative setting still
            // spawns a killable enemy.
            enemyHP = Mathf.Max(1, Plugin.ScHealth.Value);
            currentBehaviourStateIndex = 0;
            currentBehaviourState = enemyBehaviourStates[0];

            // played through the diegetic mixer
            try
            {
                // Routes every child AudioSource, including inactive ones, to the first "Master"
                // group found. Any failure is swallowed so setup carries on.
                AudioMixerGroup[] groups = SoundManager.Instance.diageticMixer.FindMatchingGroups("Master");
                if (groups != null && groups.Length > 0)
                {
                    foreach (AudioSource src in GetComponentsInChildren<AudioSource>(true))
                    {
                        src.outputAudioMixerGroup = groups[0];
                    }
                }
            }
            catch (Exception) { }
        }

        public override void Start()
        {
            // Runs before base.Start so the base setup already sees the agent, eye, states and
            // enemyType this method supplies.
            EnsureRefs();
            base.Start();
            if (!All.Contains(this))
            {
                All.Add(this);
            }
            stateStart = Time.time;
            MJNet.Register();
            MJSounds.EnsurePlaceholders();
            // Only the server builds the roam search and starts wandering. Clients follow the
            // state through events.
            if (base.IsServer)
            {
                roamSearch = new AISearchRoutine { randomized = true, searchPrecision = 6f };
                // The first raid check comes 40 to 70 s after spawning, and UpdateWander rerolls
                // later checks at 50 to 70 s.
                raidTimer = UnityEngine.Random.Range(40f, 70f);
                EnterWander(1f);
            }
        }

        public override void OnDestroy()
        {
            All.Remove(this);
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Anything still carried is dropped locally at his position unless the network is
                // shutting down. Exceptions are swallowed so base.OnDestroy still runs.
                if (nm != null && !nm.ShutdownInProgress && stash.Count > 0)
                {
                    DropLocal(new List<GrabbableObject>(stash), transform.position, atShip, 0);
                }
            }
            catch (Exception) { }
            base.OnDestroy();
        }

        // ---------------- Update: view & death (host AND clients) ----------------

        public override void Update()
        {
            // UpdateView runs on every machine. The AI below runs only on the server, once the
            // vent animation is done and while some player is alive.
            base.Update();
            if (!refsReady)
            {
                return;
            }
            float dt = Time.deltaTime;
            UpdateView(dt);

            // The order of these checks keeps UpdateView running for dead enemies and on clients,
            // while the state machine stops.
            if (isEnemyDead || !IsServer || !ventAnimationFinished)
            {
                return;
            }
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }

            // With heartbeat reset to 1, clients get a sync at least once per second, which
            // corrects any state they missed.
            heartbeat -= dt;
            if (heartbeat <= 0f)
            {
                heartbeat = 1f;
                SendSync();
            }

            try
            {
                // A stun holds the agent still. Wander, Chase and Raid pause, Dance still runs
                // (its facing and exit wait for the stun to end), and Gone keeps counting down.
                bool stunned = stunNormalizedTimer > 0f;
                if (stunned && agent.enabled)
                {
                    agent.speed = 0f;
                }
                switch (scState)
                {
                    case StWander:
                        if (!stunned) UpdateWander(dt);
                        break;
                    case StChase:
                        if (!stunned) UpdateChase(dt);
                        break;
                    case StDance:
                        // Dance gets the stun flag rather than being skipped, so it keeps stopping
                        // the agent and can still leave when the ship departs.
                        UpdateDance(dt, stunned);
                        break;
                    case StGone:
                        UpdateGone(dt);
                        break;
                    case StRaid:
                        if (!stunned) UpdateRaid();
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Smooth Criminal AI error: " + ex);
            }
        }

        public override void DoAIInterval()
        {
            // Target picking for Wander runs on the AI interval rather than every frame. It stops
            // while stunned or when every player is dead.
            base.DoAIInterval();
            if (isEnemyDead || !IsServer || !refsReady)
            {
                return;
            }
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            if (stunNormalizedTimer > 0f)
            {
                return;
            }
            try
            {
                if (scState == StWander)
                {
                    ThinkWander();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Smooth Criminal AI error: " + ex);
            }
        }

        // =====================================================================
        // helpers
        // =====================================================================

        private static int Mask { get { return StartOfRound.Instance.collidersAndRoomMaskAndDefault; } }

        /// <summary>
        /// True when no collider in the room/default mask blocks the segment. Trigger colliders are
        /// ignored.
        /// </summary>
        private static bool Clear(Vector3 from, Vector3 to)
        {
            return !Physics.Linecast(from, to, Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Line-of-sight checks aim at the player's camera, not their feet.
        /// </summary>
        private static Vector3 Cam(PlayerControllerB p) { return p.gameplayCamera.transform.position; }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private static PlayerControllerB LocalPlayer
        {
            get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; }
        }

        /// <summary>
        /// Returns null for a negative or out-of-range index, which covers targetId -1.
        /// </summary>
        private static PlayerControllerB PlayerById(int id)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || id < 0 || id >= sor.allPlayerScripts.Length)
            {
                return null;
            }
            return sor.allPlayerScripts[id];
        }

        /// <summary>
        /// Ragdolls never count. Other items count only while their NetworkObject is spawned, so
        /// ItemById can find them again on other machines.
        /// </summary>
        private static bool Stealable(GrabbableObject g)
        {
            if (g == null || g is RagdollGrabbableObject)
            {
                return false;
            }
            NetworkObject no = g.NetworkObject;
            return no != null && no.IsSpawned;
        }

        /// <summary>
        /// Checks each hotbar slot and then the off-hand slot for anything Stealable.
        /// </summary>
        private static bool HasLoot(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null)
            {
                return false;
            }
            for (int i = 0; i < p.ItemSlots.Length; i++)
            {
                if (Stealable(p.ItemSlots[i]))
                {
                    return true;
                }
            }
            return Stealable(p.ItemOnlySlot);
        }

        /// <summary>
        /// Returns the nearest targetable player who carries loot and has a clear line from his eye
        /// to their camera. Inside proximity, the view-angle test is skipped, so with ThinkWander's
        /// values (75°, 6 m) a carrier 4 m behind him is found, but one 20 m away must be within
        /// 75° of his eye's forward.
        /// </summary>
        private PlayerControllerB FindMark(float halfFov, float range, float proximity)
        {
            PlayerControllerB best = null;
            float bestD = float.MaxValue;
            Vector3 me = eye.position;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !PlayerIsTargetable(p, false, false, true) || !HasLoot(p))
                {
                    continue;
                }
                Vector3 c = Cam(p);
                float d = Vector3.Distance(me, c);
                if (d > range)
                {
                    continue;
                }
                // Within proximity he notices players at any angle. Beyond it, they must fall
                // inside the half-angle cone.
                if (d > proximity && Vector3.Angle(eye.forward, c - me) > halfFov)
                {
                    continue;
                }
                if (!Clear(me, c))
                {
                    continue;
                }
                if (d < bestD)
                {
                    bestD = d;
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Turns only around the vertical axis, at most degPerSec * dt degrees per call.
        /// </summary>
        private void Face(Vector3 dir, float degPerSec, float dt)
        {
            dir.y = 0f;
            // A flattened direction shorter than 0.02 m is ignored, since LookRotation needs a
            // non-zero vector.
            if (dir.sqrMagnitude < 0.0004f)
            {
                return;
            }
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), degPerSec * dt);
        }

        /// <summary>
        /// Clears base chase targeting and zeroes speed. Velocity is reset only when the agent is
        /// on the NavMesh, and destination becomes his own position.
        /// </summary>
        private void StopMoving()
        {
            movingTowardsTargetPlayer = false;
            targetPlayer = null;
            if (agent.enabled)
            {
                agent.speed = 0f;
                if (agent.isOnNavMesh)
                {
                    agent.velocity = Vector3.zero;
                }
            }
            // The base movement code then heads toward where he already stands instead of an old
            // destination.
            destination = transform.position;
        }

        // =====================================================================
        // host: state machine
        // =====================================================================

        private void SetStateHost(int s)
        {
            // stateStart is reset even when the state is unchanged, so re-entering Wander restarts
            // its age. OnStateEntered runs only on a real change.
            bool changed = scState != s;
            scState = s;
            stateStart = Time.time;
            if (changed)
            {
                OnStateEntered(s);
            }
            // Keeps the base behaviour index in step with scState, because UpdateView and sync use
            // the same numbers.
            if (currentBehaviourStateIndex != s)
            {
                SwitchToBehaviourStateOnLocalClient(s);
            }
            if (Plugin.LogStates.Value)
            {
                Plugin.Log.LogInfo("Smooth Criminal -> " + enemyBehaviourStates[s].name + (target != null ? " (" + target.playerUsername + ")" : ""));
            }
            // Every host state change is pushed at once instead of waiting for the one-second
            // heartbeat.
            SendSync();
        }

        /// <summary>
        /// Clears the target and starts roaming at walking speed. cooldown becomes redetect, the
        /// delay before ThinkWander looks for a new target.
        /// </summary>
        private void EnterWander(float cooldown)
        {
            target = null;
            targetId = -1;
            // The caller's cooldown blocks re-targeting. Chase uses 3 or 4 s after giving up, and
            // Appear uses 2 s.
            redetect = cooldown;
            holdTimer = 0f;
            SetStateHost(StWander);
            if (agent.enabled)
            {
                agent.updateRotation = true;
                agent.autoBraking = true;
                agent.angularSpeed = 320f;
                agent.acceleration = 16f;
                agent.speed = Plugin.ScWalkSpeed.Value;
                movingTowardsTargetPlayer = false;
                StartSearch(transform.position, roamSearch);
            }
        }

        /// <summary>
        /// Counts down re-target and hold timers and runs the periodic ship-raid roll. Target
        /// selection itself is in ThinkWander.
        /// </summary>
        private void UpdateWander(float dt)
        {
            if (redetect > 0f)
            {
                redetect -= dt;
            }
            // While held, speed is zeroed and the raid timer is not advanced.
            if (holdTimer > 0f)
            {
                holdTimer -= dt;
                agent.speed = 0f;
                return;
            }
            agent.speed = Plugin.ScWalkSpeed.Value;

            // On expiry the timer rerolls to 50 to 70 s. A raid starts only if no marked player is
            // available, the chance roll passes, and FindRaidTarget finds an item and spot, which
            // also fills raidItem, goneTo and goneYaw for Poof.
            raidTimer -= dt;
            if (raidTimer <= 0f)
            {
                raidTimer = UnityEngine.Random.Range(50f, 70f);
                // Poof(false, true, false) passes toShip, so Poof skips its own revenge and raid
                // choice and keeps the spot found here.
                if (MarkedTarget() == null && UnityEngine.Random.value < Mathf.Clamp01(Plugin.ScShipRaidChance.Value) && FindRaidTarget(out raidItem, out goneTo, out goneYaw))
                {
                    Poof(false, true, false);
                }
            }
        }

        /// <summary>
        /// Restarts the roam search whenever it has ended. After redetect runs out, a marked player
        /// wins over any loot carrier.
        /// </summary>
        private void ThinkWander()
        {
            if (!agent.enabled)
            {
                return;
            }
            // The search is restarted even during the redetect cooldown, so he never stands idle
            // while waiting.
            if (currentSearch == null || !currentSearch.inProgress)
            {
                StartSearch(transform.position, roamSearch);
            }
            if (redetect > 0f)
            {
                return;
            }

            // somebody hit him - he does not forget
            PlayerControllerB mark = MarkedTarget();
            if (mark != null)
            {
                EnterChase(mark);
                return;
            }

            // otherwise: he prefers whoever is carrying loot
            float sight = Mathf.Clamp(Plugin.ScSightRange.Value, 5f, 150f);
            // Sight range is clamped to 5..150 m. Players within 6 m are seen regardless of
            // facing.
            PlayerControllerB found = FindMark(75f, sight, 6f);
            if (found != null)
            {
                EnterChase(found);
            }
        }

        /// <summary>
        /// Nearest targetable marked player, measured by body position, or null. Ids for players
        /// who are dead or not controlled are removed for good.
        /// </summary>
        private PlayerControllerB MarkedTarget()
        {
            if (marked.Count == 0)
            {
                return null;
            }
            PlayerControllerB best = null;
            float bestD = float.MaxValue;
            List<int> gone = new List<int>();
            foreach (int id in marked)
            {
                PlayerControllerB p = PlayerById(id);
                // Dead or no longer controlled players lose their mark. Ids collect in gone
                // because a HashSet cannot be changed while being enumerated.
                if (p == null || p.isPlayerDead || !p.isPlayerControlled)
                {
                    gone.Add(id);
                    continue;
                }
                // A living player who is merely untargetable right now stays marked for later.
                if (!PlayerIsTargetable(p, false, false, true))
                {
                    continue;
                }
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < bestD)
                {
                    bestD = d;
                    best = p;
                }
            }
            foreach (int id in gone)
            {
                marked.Remove(id);
            }
            return best;
        }

        // ----------- chase -----------

        private static bool Carries(PlayerControllerB p, GrabbableObject g)
        {
            // True when g sits in the off-hand slot or any hotbar slot of p. Being carried by
            // someone else does not count.
            if (p == null || g == null)
            {
                return false;
            }
            if (p.ItemOnlySlot == g)
            {
                return true;
            }
            if (p.ItemSlots != null)
            {
                for (int i = 0; i < p.ItemSlots.Length; i++)
                {
                    if (p.ItemSlots[i] == g)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lying free in the world: spawned, held by no player or enemy, not pocketed, and active.
        /// </summary>
        private static bool Loose(GrabbableObject g)
        {
            return Stealable(g) && !g.isHeld && !g.isPocketed && !g.isHeldByEnemy && g.playerHeldBy == null && g.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Adds each stealable item p now carries to chaseItems, skipping ones already listed, so
        /// items picked up mid-chase are tracked too.
        /// </summary>
        private void NoteCarried(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null)
            {
                return;
            }
            for (int i = 0; i < p.ItemSlots.Length; i++)
            {
                GrabbableObject g = p.ItemSlots[i];
                if (Stealable(g) && !chaseItems.Contains(g))
                {
                    chaseItems.Add(g);
                }
            }
            if (Stealable(p.ItemOnlySlot) && !chaseItems.Contains(p.ItemOnlySlot))
            {
                chaseItems.Add(p.ItemOnlySlot);
            }
        }

        /// <summary>
        /// Moves an item from chaseItems to dropped once the target no longer carries it and it is
        /// lying free. It then prunes dropped of anything picked up or despawned, so Catch can fall
        /// back to those items.
        /// </summary>
        private void TrackDrops()
        {
            // Runs first so anything the target just picked up is already listed before the
            // not-carried test below.
            NoteCarried(target);
            for (int i = chaseItems.Count - 1; i >= 0; i--)
            {
                GrabbableObject g = chaseItems[i];
                if (g == null)
                {
                    chaseItems.RemoveAt(i);
                }
                else if (!Carries(target, g))
                {
                    // he watched it come out of their hand - go pick it back up
                    chaseItems.RemoveAt(i);
                    if (Loose(g) && !dropped.Contains(g))
                    {
                        dropped.Add(g);
                    }
                }
            }
            // A dropped item picked up by anyone, or despawned, leaves the list. This can end a
            // chase through the give-up check in UpdateChase.
            for (int i = dropped.Count - 1; i >= 0; i--)
            {
                if (!Loose(dropped[i]))
                {
                    dropped.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Targets p, resets the lost timer and drop tracking, and makes the chase a revenge chase
        /// when p is marked. Revenge chases ignore loot and last longer.
        /// </summary>
        private void EnterChase(PlayerControllerB p)
        {
            StopSearch(currentSearch, true);
            target = p;
            targetId = (int)p.playerClientId;
            lostTimer = 0f;
            // The flag is captured here, and Catch later reads it to choose damage and clear the
            // mark.
            revenge = marked.Contains(targetId);
            kickPause = -1f;
            chaseItems.Clear();
            dropped.Clear();
            NoteCarried(p);

            agent.updateRotation = true;
            // With auto braking off, a high acceleration and fast turning, he keeps full speed
            // right up to the player.
            agent.autoBraking = false;
            agent.acceleration = 40f;
            agent.angularSpeed = 540f;
            agent.speed = Plugin.ScChaseSpeed.Value;
            SetMovingTowardsTargetPlayer(p);
            SetStateHost(StChase);
        }

        private void UpdateChase(float dt)
        {
            // brief pause after a catch with nothing to take, then off he goes
            if (kickPause >= 0f)
            {
                StopMoving();
                kickPause -= dt;
                if (kickPause < 0f)
                {
                    Poof(false, false, false);
                }
                return;
            }

            // A chase ends when the target is no longer targetable. A normal chase also ends when
            // the target has no loot and nothing they dropped is still lying around.
            bool liveTarget = target != null && PlayerIsTargetable(target, false, false, true);
            if (liveTarget)
            {
                TrackDrops();
            }

            // gave up: target lost, or nothing left to take and nothing dropped to pick back up
            if (!liveTarget || (!revenge && !HasLoot(target) && dropped.Count <= 0))
            {
                // Before giving up he tries a different marked player, then any loot carrier in
                // sight at any angle (180°, 15 m proximity), and only then wanders with a 3 s
                // cooldown.
                PlayerControllerB mark = MarkedTarget();
                if (mark != null && mark != target)
                {
                    EnterChase(mark);
                    return;
                }
                float sight = Mathf.Clamp(Plugin.ScSightRange.Value, 5f, 150f);
                PlayerControllerB found = FindMark(180f, sight, 15f);
                if (found != null && found != target)
                {
                    EnterChase(found);
                    return;
                }
                EnterWander(3f);
                return;
            }

            agent.speed = Plugin.ScChaseSpeed.Value;
            if (!movingTowardsTargetPlayer)
            {
                SetMovingTowardsTargetPlayer(target);
            }

            Vector3 camPos = Cam(target);
            bool seen = Vector3.Distance(eye.position, camPos) < 120f && Clear(eye.position, camPos);
            // The lost timer resets whenever the target's camera is within 120 m and in clear line
            // of sight, and grows by dt otherwise.
            lostTimer = seen ? 0f : lostTimer + dt;

            // Only normal chases give up on lost sight, after the configured time with a floor of
            // 1 s. Revenge chases keep going.
            if (!revenge && lostTimer >= Mathf.Max(1f, Plugin.ScGiveUpTime.Value))
            {
                EnterWander(4f);
                return;
            }
            // A chase with no steal ends in a poof after 45 s, or after 90 s when it is revenge.
            if (StateAge > (revenge ? 90f : 45f))
            {
                // chased too long without a steal - poofs off
                Poof(false, false, false);
                return;
            }

            // caught
            Vector3 toPlayer = target.transform.position - transform.position;
            // A catch needs the player within 1.55 m horizontally and 2.2 m vertically, plus a
            // clear line from 1.3 m above his feet to 1 m above theirs. For example, a player 1.2
            // m away on a ledge 2.5 m up is not caught.
            if (Flat(toPlayer).magnitude < 1.55f && Mathf.Abs(toPlayer.y) < 2.2f && Clear(transform.position + Vector3.up * 1.3f, target.transform.position + Vector3.up * 1f))
            {
                Catch(target);
            }
        }

        // Pick something out of the player's slots, else something they dropped nearby.
        // Server decides, everyone applies.
        private void Catch(PlayerControllerB p)
        {
            // Picks an item from the player, else from what they dropped, then reports the steal.
            // Dance is entered only in the EvSteal branch of OnNetEvent, never directly here.
            int id = (int)p.playerClientId;
            bool rev = revenge;
            // Damage is clamped to 0..100 so it fits the single damage byte.
            int dmg = Mathf.Clamp(rev ? Plugin.ScRevengeDamage.Value : Plugin.ScStealDamage.Value, 0, 100);

            GrabbableObject g = null;
            // Slot indexes are collected with OffHandSlot standing in for the off-hand, so one
            // random pick covers both kinds. With slots 0 and 3 filled plus the off-hand, the list
            // is [0, 3, 50].
            List<int> slots = new List<int>();
            for (int i = 0; i < p.ItemSlots.Length; i++)
            {
                if (Stealable(p.ItemSlots[i]))
                {
                    slots.Add(i);
                }
            }
            if (Stealable(p.ItemOnlySlot))
            {
                slots.Add(OffHandSlot);
            }
            if (slots.Count > 0)
            {
                int pick = slots[UnityEngine.Random.Range(0, slots.Count)];
                g = pick == OffHandSlot ? p.ItemOnlySlot : p.ItemSlots[pick];
            }
            else
            {
                // Only used when the player has nothing stealable. The list is pruned again first
                // because items can be picked up between frames.
                for (int i = dropped.Count - 1; i >= 0; i--)
                {
                    if (!Loose(dropped[i]))
                    {
                        dropped.RemoveAt(i);
                    }
                }
                if (dropped.Count > 0)
                {
                    g = dropped[UnityEngine.Random.Range(0, dropped.Count)];
                }
            }

            // Movement stops and the revenge mark is cleared before the packet goes out, so the
            // marked player is not chased again at once.
            StopSearch(currentSearch, true);
            StopMoving();
            if (rev)
            {
                marked.Remove(id);
            }
            revenge = false;

            // Steal packet: byte 9 is the player index, bytes 11 to 18 are the item's network id,
            // or -1 when nothing is taken, byte 19 is damage and byte 20 the revenge flag.
            byte[] b = new byte[96];
            b[8] = EvSteal;
            b[9] = (byte)(sbyte)id;
            // -1L is written as eight 0xFF bytes, which the receiver reads as ulong.MaxValue and
            // treats as no item.
            Buffer.BlockCopy(BitConverter.GetBytes(g != null ? (long)g.NetworkObject.NetworkObjectId : -1L), 0, b, 11, 8);
            b[19] = (byte)dmg;
            b[20] = (byte)(rev ? 1 : 0);
            MJNet.SendSc(this, b);

            // An empty catch still sends the packet, so the victim takes the damage and hears a
            // yelp. UpdateChase then waits out kickPause before poofing.
            if (g == null)
            {
                // nothing to take: short pause, then he poofs
                kickPause = 0.8f;
                return;
            }
            SendSync();
        }

        // ----------- dance -----------

        private void UpdateDance(float dt, bool stunned)
        {
            // He stays put while dancing. A dance at the ship is cut short with a plain poof once
            // the ship leaves or is not landed.
            if (agent.enabled)
            {
                StopMoving();
            }
            if (atShip && (StartOfRound.Instance.shipIsLeaving || !StartOfRound.Instance.shipHasLanded))
            {
                Poof(false, false, false);
                return;
            }
            PlayerControllerB tgt = PlayerById(targetId);
            if (!stunned && tgt != null && !tgt.isPlayerDead)
            {
                Face(Flat(tgt.transform.position - transform.position), 200f, dt);
            }
            // The extra 0.15 s lets the steal clip finish. The spin flag makes EvPoof apply spin
            // damage around him, and a stun postpones the exit.
            if (StateAge >= DanceLength + 0.15f && !stunned)
            {
                Poof(false, false, true);
            }
        }

        // ----------- poof away / back -----------

        private void Poof(bool hit, bool toShip, bool spin)
        {
            // Guards against a second poof while already gone or after death.
            if (scState == StGone || isEnemyDead)
            {
                return;
            }
            bool wasAtShip = atShip;
            // Base absence time is 0.5 to 30 s. A revenge poof can raise it below.
            float gone = Mathf.Clamp(Plugin.ScGoneTime.Value, 0.5f, 30f);

            // someone who hit him: come back near them after the revenge delay; otherwise maybe raid the ship
            PlayerControllerB rev = toShip ? null : MarkedTarget();
            if (rev != null)
            {
                // He returns near a marked player, in a spot hidden from them, and faces them. He
                // faces world forward if the spot is right on top of them.
                goneTo = AmbushSpot(rev);
                goneYaw = Quaternion.LookRotation(Flat(rev.transform.position - goneTo).sqrMagnitude > 0.01f ? Flat(rev.transform.position - goneTo).normalized : Vector3.forward).eulerAngles.y;
                // The revenge delay (0..120 s) is scaled by 0.75 to 1.25 and wins when longer.
                // With a 3 s base and 20 s delay, he is gone 15 to 25 s.
                gone = Mathf.Max(gone, Mathf.Clamp(Plugin.ScRevengeDelay.Value, 0f, 120f) * UnityEngine.Random.Range(0.75f, 1.25f));
            }
            else
            {
                // Leaving the ship never chains into another ship raid. Without a raid, he goes to
                // a spot far from players, facing a random direction.
                if (!toShip && !wasAtShip && UnityEngine.Random.value < Mathf.Clamp01(Plugin.ScShipRaidChance.Value))
                {
                    toShip = FindRaidTarget(out raidItem, out goneTo, out goneYaw);
                }
                if (!toShip)
                {
                    goneTo = FarAwaySpot();
                    goneYaw = UnityEngine.Random.Range(0f, 360f);
                }
            }
            goneToShip = toShip;
            StopSearch(currentSearch, true);
            StopMoving();
            target = null;
            targetId = -1;

            // Poof packet: bytes 9 to 20 hold his position, byte 21 the kind (1 hit, 2 spin, 0
            // plain; hit wins if both are set), byte 22 spin damage clamped to 0..100, and bytes
            // 23 to 26 spin radius clamped to 0..10 m.
            byte[] b = new byte[96];
            b[8] = EvPoof;
            Vector3 p = transform.position;
            Buffer.BlockCopy(BitConverter.GetBytes(p.x), 0, b, 9, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(p.y), 0, b, 13, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(p.z), 0, b, 17, 4);
            b[21] = (byte)(hit ? 1 : spin ? 2 : 0);
            b[22] = (byte)Mathf.Clamp(Plugin.ScSpinDamage.Value, 0, 100);
            Buffer.BlockCopy(BitConverter.GetBytes(Mathf.Clamp(Plugin.ScSpinRadius.Value, 0f, 10f)), 0, b, 23, 4);
            MJNet.SendSc(this, b);

            // The agent is disabled while gone. Appear re-enables it only for a non-ship
            // reappearance.
            if (agent.enabled)
            {
                agent.enabled = false;
            }
            inSpecialAnimation = true;
            goneTimer = gone;
            SetStateHost(StGone);
        }

        private void UpdateGone(float dt)
        {
            goneTimer -= dt;
            if (goneTimer > 0f)
            {
                return;
            }

            // a raid target can vanish while he is gone, so check it once more before committing
            if (goneToShip)
            {
                if (!RaidItemOk(raidItem) && !FindRaidTarget(out raidItem, out goneTo, out goneYaw))
                {
                    goneToShip = false;
                }
                StartOfRound sor = StartOfRound.Instance;
                if (sor.shipIsLeaving || !sor.shipHasLanded)
                {
                    goneToShip = false;
                }
                if (!goneToShip)
                {
                    goneTo = FarAwaySpot();
                    goneYaw = UnityEngine.Random.Range(0f, 360f);
                }
            }
            // Vector3.zero here means no spot was ever chosen, so a far-away node is picked
            // instead.
            if (!goneToShip && goneTo == Vector3.zero)
            {
                goneTo = FarAwaySpot();
            }
            // Appear runs once the timer ends, with the raid decision final.
            Appear(goneTo, goneYaw, goneToShip);
        }

        private void Appear(Vector3 pos, float yaw, bool ship)
        {
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            atShip = ship;

            // At the ship the agent stays disabled and inSpecialAnimation stays set from Poof.
            // Elsewhere the agent is warped onto the NavMesh when it is on one.
            if (!ship)
            {
                agent.enabled = true;
                if (agent.isOnNavMesh)
                {
                    agent.Warp(pos);
                }
                inSpecialAnimation = false;
            }
            // serverPosition is set to the new spot so the base movement code treats it as the
            // host's position.
            serverPosition = pos;

            // Appear packet: bytes 9 to 20 hold position, bytes 21 to 24 yaw, byte 25 the ship
            // flag, and byte 26 the index of a marked player to hunt.
            byte[] b = new byte[96];
            b[8] = EvAppear;
            Buffer.BlockCopy(BitConverter.GetBytes(pos.x), 0, b, 9, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(pos.y), 0, b, 13, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(pos.z), 0, b, 17, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(yaw), 0, b, 21, 4);
            b[25] = (byte)(ship ? 1 : 0);
            PlayerControllerB armed = ship ? null : MarkedTarget(); // a grudge against whoever hit him
            // -1 is stored as 255 and read back as sbyte -1, so no client takes a fear jump.
            b[26] = (byte)(armed != null ? (int)armed.playerClientId : -1);
            MJNet.SendSc(this, b);

            // Each reappearance leads into one state: Raid at the ship, a revenge chase on the
            // nearest marked player, or a held wander.
            if (ship)
            {
                SetStateHost(StRaid);
            }
            else if (armed != null)
            {
                EnterChase(armed);
            }
            else
            {
                // holdTimer is set after EnterWander, which clears it. Reversing these two lines
                // would remove the pause.
                EnterWander(2f);
                holdTimer = 0.6f;
            }
        }

        // a spot out of the player's sight, 15 to 38 m away from them
        private Vector3 AmbushSpot(PlayerControllerB p)
        {
            // Falls back to scene-tagged AI nodes when the base list is empty, and to FarAwaySpot
            // when there are none at all.
            GameObject[] nodes = allAINodes;
            if (nodes == null || nodes.Length == 0)
            {
                nodes = GameObject.FindGameObjectsWithTag("AINode");
            }
            if (nodes == null || nodes.Length == 0)
            {
                return FarAwaySpot();
            }
            Vector3 playerEye = Cam(p);
            List<Vector3> ok = new List<Vector3>();
            // Samples random nodes at most twice the node count and never more than 90 times.
            // Repeats are possible and only add weight to that node.
            int tries = Mathf.Min(90, nodes.Length * 2);
            for (int i = 0; i < tries; i++)
            {
                GameObject o = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (o == null)
                {
                    continue;
                }
                Vector3 q = o.transform.position;
                // Distance is measured from the player's feet. A node 10 m or 40 m away is
                // rejected, and one 25 m away passes this test.
                float d = Vector3.Distance(q, p.transform.position);
                if (d < 15f || d > 38f)
                {
                    continue;
                }
                // only where he is NOT standing in the open staring at them
                if (Clear(q + Vector3.up * 2f, playerEye))
                {
                    continue;
                }
                ok.Add(q);
            }
            if (ok.Count == 0)
            {
                return FarAwaySpot();
            }
            // One passing node is picked at random and snapped to the NavMesh within 6 m. If that
            // fails, the raw node position is used.
            Vector3 want = ok[UnityEngine.Random.Range(0, ok.Count)];
            NavMeshHit hit;
            return NavMesh.SamplePosition(want, out hit, 6f, -1) ? hit.position : want;
        }

        // An AI node far from every player inside the facility (or from the ship / himself if nobody is inside).
        private Vector3 FarAwaySpot()
        {
            GameObject[] nodes = allAINodes;
            if (nodes == null || nodes.Length == 0)
            {
                nodes = GameObject.FindGameObjectsWithTag("AINode");
            }

            // Only living, controlled players inside the facility count. With none, the reference
            // point is the ship when he is at the ship, otherwise his own position.
            List<Vector3> people = new List<Vector3>();
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory)
                {
                    people.Add(p.transform.position);
                }
            }
            if (people.Count == 0)
            {
                people.Add(atShip ? StartOfRound.Instance.elevatorTransform.position : transform.position);
            }

            // Each candidate is scored by the distance to its NEAREST player, and the farthest one wins.
            // A little jitter keeps him from taking the absolutely greedy node every time.
            Vector3 best = transform.position;
            float bestScore = -1f;
            if (nodes != null && nodes.Length > 0)
            {
                // At most 48 random node samples. With no nodes at all, best stays at his current
                // position.
                int tries = Mathf.Min(48, nodes.Length);
                for (int i = 0; i < tries; i++)
                {
                    GameObject o = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                    if (o == null)
                    {
                        continue;
                    }
                    float nearest = float.MaxValue;
                    foreach (Vector3 q in people)
                    {
                        nearest = Mathf.Min(nearest, Vector3.Distance(q, o.transform.position));
                    }
                    // Score is the distance to the nearest player times a random factor of 0.85 to
                    // 1.0. A node 40 m away scores 34 to 40 and one 36 m away scores 30.6 to 36,
                    // so the nearer node sometimes wins.
                    float score = nearest * UnityEngine.Random.Range(0.85f, 1.0f);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = o.transform.position;
                    }
                }
            }

            NavMeshHit hit;
            // Snaps the winner to the NavMesh within 6 m, or returns it unchanged.
            return NavMesh.SamplePosition(best, out hit, 6f, -1) ? hit.position : best;
        }

        // ----------- ship raids -----------

        private static bool Excluded(GrabbableObject g)
        {
            // Names are compared lower-case, so any item whose name contains either word is never
            // raided. A missing name counts as empty and is allowed.
            string n = g.itemProperties != null && g.itemProperties.itemName != null ? g.itemProperties.itemName.ToLowerInvariant() : "";
            return n.Contains("clipboard") || n.Contains("sticky");
        }

        /// <summary>
        /// A raid item must be stealable, not excluded, inside the ship room, grabbable, active,
        /// and not held, pocketed or held by an enemy.
        /// </summary>
        private static bool RaidItemOk(GrabbableObject g)
        {
            if (!Stealable(g) || Excluded(g))
            {
                return false;
            }
            if (!g.isInShipRoom || g.isHeld || g.isHeldByEnemy || g.isPocketed || !g.grabbable)
            {
                return false;
            }
            return g.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Picks a raid item and an arrival spot with a facing. It returns false, leaving item null
        /// and spot zero, unless the ship has landed, is not leaving, is not in ship phase, and has
        /// spawn markers.
        /// </summary>
        private static bool FindRaidTarget(out GrabbableObject item, out Vector3 spot, out float yaw)
        {
            item = null;
            spot = Vector3.zero;
            yaw = 0f;
            StartOfRound sor = StartOfRound.Instance;
            // These are the same conditions UpdateRaid and UpdateGone use to abandon a raid.
            if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving || sor.inShipPhase)
            {
                return false;
            }
            if (sor.playerSpawnPositions == null || sor.playerSpawnPositions.Length == 0)
            {
                return false;
            }

            // prefer real scrap over tools
            List<GrabbableObject> scrap = new List<GrabbableObject>();
            List<GrabbableObject> tools = new List<GrabbableObject>();
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (!RaidItemOk(g))
                {
                    continue;
                }
                if (g.itemProperties.isScrap)
                {
                    scrap.Add(g);
                }
                else
                {
                    tools.Add(g);
                }
            }
            // With both kinds present, scrap is chosen 75% of the time. With only one kind
            // present, that kind is always used.
            List<GrabbableObject> found = scrap.Count > 0 && (tools.Count == 0 || UnityEngine.Random.value < 0.75f) ? scrap : tools;
            if (found.Count == 0)
            {
                return false;
            }
            item = found[UnityEngine.Random.Range(0, found.Count)];

            // arrive at the spawn marker nearest the item, facing it
            Transform near = null;
            float best = float.MaxValue;
            foreach (Transform t in sor.playerSpawnPositions)
            {
                if (t == null)
                {
                    continue;
                }
                float d = Vector3.Distance(t.position, item.transform.position);
                if (d < best)
                {
                    best = d;
                    near = t;
                }
            }
            if (near == null)
            {
                return false;
            }
            // Arrives at the spawn marker nearest the item, dropped to the floor by a ray cast
            // from 1.5 m above down to 4 m. The marker height is kept if no floor is hit.
            spot = near.position;
            RaycastHit floorHit;
            if (Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down, out floorHit, 4f, Mask, QueryTriggerInteraction.Ignore))
            {
                spot = floorHit.point;
            }
            Vector3 toItem = Flat(item.transform.position - spot);
            // Faces the item, or falls back to the marker's own yaw when the item is almost
            // straight above or below.
            yaw = toItem.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toItem.normalized).eulerAngles.y : near.eulerAngles.y;
            return true;
        }

        // At the ship: take the raid item, or poof if there is nothing close enough.
        private void UpdateRaid()
        {
            StartOfRound sor = StartOfRound.Instance;
            // If the ship leaves or is not landed, a plain poof follows at once.
            if (sor.shipIsLeaving || !sor.shipHasLanded)
            {
                Poof(false, false, false);
                return;
            }
            // Waits 0.9 s after arriving before taking anything.
            if (StateAge < 0.9f)
            {
                return;
            }

            Vector3 spot;
            float yaw;
            // If the chosen item is gone, he takes a fresh one only when its arrival spot is
            // within 6 m of where he stands. Otherwise he poofs empty-handed.
            if (!RaidItemOk(raidItem) && (!FindRaidTarget(out raidItem, out spot, out yaw) || Vector3.Distance(spot, transform.position) > 6f))
            {
                Poof(false, false, false);
                return;
            }

            // A ship steal sends no damage or revenge flag. The player byte is ShipSlot, so
            // receivers see no victim and clear the item's ship state instead.
            byte[] b = new byte[96];
            b[8] = EvSteal;
            b[9] = ShipSlot;
            b[10] = ShipSlot;
            b[19] = 0;
            Buffer.BlockCopy(BitConverter.GetBytes(raidItem.NetworkObject.NetworkObjectId), 0, b, 11, 8);
            // Cleared before sending, so the next raid has to pick its item again.
            raidItem = null;
            MJNet.SendSc(this, b);
            SendSync();
        }

        // =====================================================================
        // host: enemy hooks
        // =====================================================================

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Hits while Gone are ignored after the base call. Otherwise health drops by at least
            // 1, so a force of 0 still costs a point.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead || !refsReady)
            {
                return;
            }
            if (scState == StGone)
            {
                return;
            }
            // Health is reduced before the server check. Only the owner calls the kill.
            enemyHP -= Mathf.Max(1, force);
            if (enemyHP <= 0)
            {
                if (IsOwner)
                {
                    KillEnemyOnOwnerClient(false);
                }
                return;
            }
            // The steps below, marking, dropping the item in hand and poofing, are host-only
            // decisions.
            if (!IsServer)
            {
                return;
            }
            // The hitter is marked even when stunned, so a later Poof, Appear or ThinkWander turns
            // on them.
            if (playerWhoHit != null)
            {
                marked.Add((int)playerWhoHit.playerClientId);
            }
            if (stunNormalizedTimer > 0f)
            {
                return;
            }
            // A hit during Dance can knock loose only the item in his hand, and only with
            // ScHitDrops on. The rest of the stash stays with him.
            if (scState == StDance && inHand != null && Plugin.ScHitDrops.Value)
            {
                List<GrabbableObject> one = new List<GrabbableObject>();
                one.Add(inHand);
                SendDrop(one, transform.position, atShip);
            }
            // Poof ignores the call if he is already Gone, and otherwise sends a hit-style poof
            // that plays a yelp.
            Poof(true, false, false);
        }

        public override void KillEnemy(bool destroy = false)
        {
            // The death sound and lowered pitch are set before base.KillEnemy runs, and only on
            // the first real death.
            if (!destroy && refsReady && !isEnemyDead)
            {
                MJSounds.EnsurePlaceholders();
                dieSFX = MJSounds.Short(5);
                if (voice != null)
                {
                    voice.Stop();
                    voice.pitch = 0.72f;
                }
            }
            base.KillEnemy(destroy);
            // Continues only when base.KillEnemy actually marked him dead and he is not being
            // destroyed.
            if (destroy || !isEnemyDead)
            {
                return;
            }
            // Unhidden so the body shows even if he died while Gone. The server then drops the
            // whole stash where he lies.
            SetHidden(false);
            if (IsServer && stash.Count > 0)
            {
                SendDrop(new List<GrabbableObject>(stash), transform.position, atShip);
            }
        }

        // =====================================================================
        // host: networking
        // =====================================================================

        private void SendSync()
        {
            // Sync packet: byte 9 is the state, byte 10 the target as signed byte (-1 is 255),
            // byte 11 the ship flag, and bytes 12 to 15 the state age in seconds.
            byte[] b = new byte[96];
            b[8] = EvSync;
            b[9] = (byte)scState;
            b[10] = (byte)(sbyte)targetId;
            b[11] = (byte)(atShip ? 1 : 0);
            Buffer.BlockCopy(BitConverter.GetBytes(StateAge), 0, b, 12, 4);
            MJNet.SendSc(this, b);
        }

        private void SendDrop(List<GrabbableObject> items, Vector3 at, bool ship)
        {
            // Items go out in packets of up to 8, each with its starting index. 19 items make
            // three packets, starting at 0, 8 and 16 and holding 8, 8 and 3 items.
            for (int start = 0; start < items.Count; start += 8)
            {
                byte[] b = new byte[96];
                b[8] = EvDrop;
                Buffer.BlockCopy(BitConverter.GetBytes(at.x), 0, b, 9, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(at.y), 0, b, 13, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(at.z), 0, b, 17, 4);
                b[21] = (byte)(ship ? 1 : 0);
                int take = Mathf.Min(8, items.Count - start);
                b[22] = (byte)take;
                // The starting index lets each receiver continue the drop spiral where the
                // previous packet stopped.
                b[23] = (byte)start;
                for (int i = 0; i < take; i++)
                {
                    GrabbableObject g = items[start + i];
                    // A null item or one without a NetworkObject is sent as -1, which ItemById
                    // then fails to find.
                    Buffer.BlockCopy(BitConverter.GetBytes(g != null && g.NetworkObject != null ? (long)g.NetworkObject.NetworkObjectId : -1L), 0, b, 24 + i * 8, 8);
                }
                MJNet.SendSc(this, b);
            }
        }

        /// <summary>
        /// Looks the id up among spawned network objects and returns its GrabbableObject, or null
        /// when the id is unknown or the manager is missing.
        /// </summary>
        private static GrabbableObject ItemById(ulong id)
        {
            NetworkManager nm = NetworkManager.Singleton;
            NetworkObject no;
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out no) || no == null)
            {
                return null;
            }
            return no.GetComponent<GrabbableObject>();
        }

        /// <summary>
        /// Reads three consecutive 4-byte floats starting at offset o.
        /// </summary>
        private static Vector3 V3(byte[] b, int o)
        {
            return new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8));
        }

        // Applies an event sent by the host, on every machine.
        internal void OnNetEvent(byte[] b)
        {
            // Events can arrive before Start has run, so references are set up here too.
            if (!refsReady)
            {
                EnsureRefs();
            }
            byte ev = b[8];
            switch (ev)
            {
                case EvSync:
                    {
                        int newState = b[9];
                        // The host keeps its own state. Values above StRaid are ignored so they
                        // never index past the states.
                        if (IsServer || newState > StRaid)
                        {
                            break; // never let a sync yank the host around
                        }
                        // Target and ship flag always follow the host. State age is applied only
                        // on a state change, so repeated heartbeats do not restart timers.
                        targetId = (sbyte)b[10];
                        atShip = b[11] != 0;
                        if (newState != scState)
                        {
                            scState = newState;
                            // With the host 2.5 s into a state, stateStart becomes now minus 2.5,
                            // so StateAge and danceTime match the host.
                            stateStart = Time.time - Mathf.Max(0f, BitConverter.ToSingle(b, 12));
                            if (currentBehaviourStateIndex != newState)
                            {
                                SwitchToBehaviourStateOnLocalClient(newState);
                            }
                            OnStateEntered(newState);
                        }
                        break;
                    }
                case EvSteal:
                    {
                        // Decodes the steal. Damage and knockback apply only on the victim's own
                        // machine, while item handling, sounds and the switch to Dance happen on
                        // every machine that gets the event.
                        int who = (sbyte)b[9];
                        ulong itemId = BitConverter.ToUInt64(b, 11);
                        int dmg = b[19];
                        bool rev = b[20] != 0;
                        PlayerControllerB p = who >= 0 ? PlayerById(who) : null;
                        // ulong.MaxValue is the "nothing taken" value that Catch writes as -1L.
                        GrabbableObject g = itemId != ulong.MaxValue ? ItemById(itemId) : null;

                        PlayerControllerB me = LocalPlayer;
                        bool showing = false;
                        Vector3 knock = Vector3.zero;
                        // Only the local victim is affected. Pushing away from him falls back to
                        // his forward direction when the two stand almost on the same spot.
                        if (p != null && p == me && !me.isPlayerDead && me.isPlayerControlled)
                        {
                            Vector3 away = me.transform.position - transform.position;
                            Vector3 push = Flat(away).sqrMagnitude > 0.01f ? Flat(away).normalized : transform.forward;
                            // Damage that WouldKill starts the show when it is enabled. The show
                            // is started only after the item is handled below, and ToShow falls
                            // back to plain damage if it fails.
                            if (dmg > 0 && WouldKill(me, dmg) && Plugin.ScShowEnabled.Value)
                            {
                                showing = true;
                                knock = push * 6f;
                            }
                            else if (dmg > 0)
                            {
                                Hurt(me, dmg, rev ? CauseOfDeath.Kicking : CauseOfDeath.Bludgeoning, push * 6f);
                            }
                            // A revenge catch adds a strong shove away and upward on top of any
                            // damage.
                            if (rev)
                            {
                                me.externalForceAutoFade += push * 14f + Vector3.up * 5f;
                            }
                            me.JumpToFearLevel(0.9f, true);
                            try
                            {
                                HUDManager.Instance.ShakeCamera(rev ? ScreenShakeType.Small : ScreenShakeType.Big);
                            }
                            catch (Exception) { }
                        }

                        // Every yelp advances the shared yelps counter, so successive cues pick
                        // different Short clips. The show is still started on this path.
                        if (g == null)
                        {
                            // nothing taken: just a yelp
                            int cue = ++yelps;
                            AudioClip cueClip = MJSounds.Short(cue * 3);
                            if (cueClip != null && voice != null)
                            {
                                voice.PlayOneShot(cueClip, 0.8f * Volume);
                            }

                            if (showing)
                            {
                                ToShow(me, dmg, rev ? CauseOfDeath.Kicking : CauseOfDeath.Bludgeoning, knock);
                            }
                            break;
                        }

                        // whoever actually held it, else wherever it had landed
                        PlayerControllerB carrier = p != null && Carries(p, g) ? p : g.playerHeldBy != null && (g.isHeld || g.isPocketed) ? g.playerHeldBy : null;
                        if (carrier != null)
                        {
                            TakeFromPlayer(carrier, g);
                        }
                        else if (g.isInShipRoom || g.isInElevator)
                        {
                            // taken off the ship: clear its ship state on every machine
                            TakeFromShip(g);
                        }
                        // Smoke appears where a loose or ship item vanished. Items taken from a
                        // player get none.
                        if (carrier == null)
                        {
                            MJSmoke.Spawn(g.transform.position - Vector3.up * 0.3f, 0.35f, false);
                        }

                        // Every machine pockets the item and switches to Dance itself, since the
                        // host sends no Dance sync.
                        Pocket(g);
                        targetId = who;
                        scState = StDance;
                        stateStart = Time.time;
                        if (currentBehaviourStateIndex != StDance)
                        {
                            SwitchToBehaviourStateOnLocalClient(StDance);
                        }
                        if (voice != null)
                        {
                            voice.Stop();
                            // Pitch is reset because KillEnemy lowers it to 0.72.
                            voice.pitch = 1f;
                            if (MJSounds.Steal != null)
                            {
                                voice.PlayOneShot(MJSounds.Steal, Volume);
                            }
                        }
                        if (Plugin.LogStates.Value)
                        {
                            Plugin.Log.LogInfo("Smooth Criminal took " + g.itemProperties.itemName + (p != null ? " from " + p.playerUsername : " from the ship") + (dmg > 0 ? " (" + dmg + " damage)" : "") + ".");
                        }
                        if (showing)
                        {
                            ToShow(me, dmg, rev ? CauseOfDeath.Kicking : CauseOfDeath.Bludgeoning, knock);
                        }
                        break;
                    }
                case EvPoof:
                    {
                        // Smoke plays at the spot he left. A yelp plays only for a hit poof.
                        Vector3 at = V3(b, 9);
                        // Only code 1 counts as a hit and only code 2 as a spin, so a plain poof
                        // (0) does neither.
                        bool hit = b[21] == 1;
                        bool spin = b[21] == 2;
                        MJSmoke.Spawn(at, 1.1f, true);
                        if (voice != null)
                        {
                            voice.Stop();
                            if (hit)
                            {
                                int cue = ++yelps;
                                AudioClip c = MJSounds.Short(cue);
                                if (c != null)
                                {
                                    voice.PlayOneShot(c, 0.7f * Volume);
                                }
                            }
                        }
                        // Spin damage only reaches the local player within the sent radius
                        // horizontally and 2.5 m vertically, for example 2 m away and 1 m lower
                        // with a 3 m radius.
                        if (spin)
                        {
                            int spinDamage = b[22];
                            float spinRadius = BitConverter.ToSingle(b, 23);
                            PlayerControllerB me = LocalPlayer;
                            if (me != null && !me.isPlayerDead && me.isPlayerControlled && spinDamage > 0)
                            {
                                Vector3 d = me.transform.position - at;
                                // Pushing outward falls back to his backward direction when the
                                // player stands at the centre.
                                if (Flat(d).magnitude < spinRadius && Mathf.Abs(d.y) < 2.5f)
                                {
                                    Vector3 push = Flat(d).sqrMagnitude > 0.01f ? Flat(d).normalized : -transform.forward;
                                    if (WouldKill(me, spinDamage) && Plugin.ScShowEnabled.Value)
                                    {
                                        ToShow(me, spinDamage, CauseOfDeath.Kicking, push * 8f);
                                    }
                                    else
                                    {
                                        Hurt(me, spinDamage, CauseOfDeath.Kicking, push * 8f);
                                    }
                                    // The shove is applied whether the hit killed, started the
                                    // show or only hurt.
                                    me.externalForceAutoFade += push * 16f + Vector3.up * 4f;
                                    try
                                    {
                                        HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                        // Stashed items stay parented to him but are hidden, and lit flashlights
                        // are switched off, until DropLocal shows them again.
                        foreach (GrabbableObject g in stash)
                        {
                            Conceal(g);
                        }
                        inHand = null;
                        scState = StGone;
                        stateStart = Time.time;
                        if (currentBehaviourStateIndex != StGone)
                        {
                            SwitchToBehaviourStateOnLocalClient(StGone);
                        }
                        // SetHidden turns off model, collision, scan node and map dot. UpdateView
                        // keeps applying it from scState each frame.
                        SetHidden(true);
                        break;
                    }
                case EvAppear:
                    {
                        Vector3 at = V3(b, 9);
                        float yaw = BitConverter.ToSingle(b, 21);
                        atShip = b[25] != 0;
                        // The host already moved itself in Appear. Clients copy position, yaw and
                        // a state that is Raid at the ship and Wander elsewhere.
                        if (!IsServer)
                        {
                            transform.position = at;
                            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                            serverPosition = at;
                            // Setting the base rotation target as well keeps the base code from
                            // turning him back to an old heading.
                            if (TargetYRotationField != null)
                            {
                                try
                                {
                                    TargetYRotationField.SetValue(this, yaw);
                                }
                                catch (Exception) { }
                            }
                            // A client never learns of a revenge chase here. The next sync from
                            // the host moves it to Chase.
                            scState = atShip ? StRaid : StWander;
                            stateStart = Time.time;
                            if (currentBehaviourStateIndex != scState)
                            {
                                SwitchToBehaviourStateOnLocalClient(scState);
                            }
                        }
                        // Unhidden on every machine, including the host.
                        SetHidden(false);
                        MJSmoke.Spawn(at, 0.8f, true);

                        // he came back for you
                        int armed = (sbyte)b[26];
                        PlayerControllerB me = LocalPlayer;
                        // Only the marked player's own machine takes the fear jump.
                        if (armed >= 0 && me != null && (int)me.playerClientId == armed && !me.isPlayerDead)
                        {
                            me.JumpToFearLevel(0.6f, true);
                        }
                        break;
                    }
                case EvDrop:
                    {
                        Vector3 at = V3(b, 9);
                        bool ship = b[21] != 0;
                        // Count is capped at 8 to match SendDrop, and ids that no longer resolve
                        // are skipped.
                        int n = Mathf.Min(8, b[22]);
                        // Used by DropLocal so items from later packets continue the spiral
                        // instead of starting at its centre.
                        int firstIndex = b[23];
                        List<GrabbableObject> items = new List<GrabbableObject>();
                        for (int i = 0; i < n; i++)
                        {
                            GrabbableObject g = ItemById(BitConverter.ToUInt64(b, 24 + i * 8));
                            if (g != null)
                            {
                                items.Add(g);
                            }
                        }
                        DropLocal(items, at, ship, firstIndex);
                        break;
                    }
            }
        }

        /// <summary>
        /// Runs on a real state change, on the host from SetStateHost and on clients from sync.
        /// Only entering Chase plays a yelp.
        /// </summary>
        private void OnStateEntered(int s)
        {
            if (s == StChase && voice != null)
            {
                int cue = ++yelps;
                AudioClip c = MJSounds.Short(cue * 7);
                if (c != null)
                {
                    voice.PlayOneShot(c, 0.75f * Volume);
                }
            }
        }

        // True when the damage would kill, or leave them under 10 health while finishing low health is on.
        private static bool WouldKill(PlayerControllerB p, int dmg)
        {
            try
            {
                if (p.isPlayerDead || !p.AllowPlayerDeath() || dmg <= 0)
                {
                    return false;
                }
                // With health 15 and 8 damage, 7 would remain, which counts as a kill only when
                // ScFinishLow is on. Any exception counts as not lethal.
                int remaining = p.health - dmg;
                return remaining <= 0 || (Plugin.ScFinishLow.Value && remaining < 10);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Hurt(PlayerControllerB p, int dmg, CauseOfDeath cause, Vector3 push)
        {
            if (p == null || p.isPlayerDead)
            {
                return;
            }
            bool killing = WouldKill(p, dmg);
            // Lethal hits are raised to at least 100 damage. With ScFinishLow on, 8 damage against
            // 15 health becomes 100.
            p.DamagePlayer(killing ? Mathf.Max(dmg, 100) : dmg, true, true, cause, 0, false, push);
        }

        // Start the show for this player; plain damage if it could not start.
        private static void ToShow(PlayerControllerB p, int dmg, CauseOfDeath cause, Vector3 push)
        {
            if (p == null || p.isPlayerDead)
            {
                return;
            }
            bool showing = false;
            try
            {
                // Any exception from MJShow.Begin is logged and treated as a failed start, so the
                // player still takes plain damage.
                showing = MJShow.Begin(p, push, 1);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Smooth Criminal show failed to start: " + e);
            }
            if (!showing)
            {
                Hurt(p, dmg, cause, push);
            }
        }

        // =====================================================================
        // both: items
        // =====================================================================

        private static void TakeFromPlayer(PlayerControllerB p, GrabbableObject item)
        {
            // Clears one item out of p's inventory. The owner's machine also resets HUD icons,
            // control tips and the grab animation, and every machine clears the item's held flags.
            bool owner = p.IsOwner;
            int slot = -1;
            // Records which slot held the item, with OffHandSlot for the off-hand, so the icon and
            // slot can be cleared below. It stays -1 if the item was in neither.
            if (p.ItemOnlySlot == item)
            {
                slot = OffHandSlot;
            }
            else if (p.ItemSlots != null)
            {
                for (int i = 0; i < p.ItemSlots.Length; i++)
                {
                    if (p.ItemSlots[i] == item)
                    {
                        slot = i;
                        break;
                    }
                }
            }

            HUDManager hud = HUDManager.Instance;
            try
            {
                // Only if it was the item in their hands are the holding and two-handed flags
                // dropped and the throw trigger played.
                if (p.currentlyHeldObjectServer == item)
                {
                    p.isHoldingObject = false;
                    p.twoHanded = false;
                    p.twoHandedAnimation = false;
                    try
                    {
                        p.playerBodyAnimator.SetBool("cancelHolding", true);
                        p.playerBodyAnimator.SetTrigger("Throw");
                    }
                    catch (Exception) { }
                    // HUD, local held item and grab animation exist only on the owning player's
                    // machine.
                    if (owner)
                    {
                        if (hud != null)
                        {
                            hud.holdingTwoHandedItem.enabled = false;
                            hud.ClearControlTips();
                        }
                        p.activatingItem = false;
                        try
                        {
                            p.playerBodyAnimator.SetBool("Grab", false);
                            if (!string.IsNullOrEmpty(item.itemProperties.grabAnim))
                            {
                                p.playerBodyAnimator.SetBool(item.itemProperties.grabAnim, false);
                            }
                        }
                        catch (Exception) { }
                        p.currentlyHeldObject = null;
                    }
                    p.currentlyHeldObjectServer = null;
                }

                if (slot >= 0)
                {
                    // Weight is reduced by item weight minus 1 and kept within 1..10. Carry weight
                    // 1.3 with an item weight of 1.2 gives 1.1.
                    p.carryWeight = Mathf.Clamp(p.carryWeight - (item.itemProperties.weight - 1f), 1f, 10f);
                    if (owner && hud != null)
                    {
                        if (slot == OffHandSlot)
                        {
                            hud.itemOnlySlotIcon.enabled = false;
                        }
                        else if (slot < hud.itemSlotIcons.Length)
                        {
                            hud.itemSlotIcons[slot].enabled = false;
                        }
                    }
                    if (slot == OffHandSlot)
                    {
                        p.ItemOnlySlot = null;
                    }
                    else
                    {
                        p.ItemSlots[slot] = null;
                    }
                }
                // Only the owner sends the weight change.
                if (owner)
                {
                    p.IsInspectingItem = false;
                    StartOfRound.Instance.SendChangedWeightEvent();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Taking an item from " + p.playerUsername + " was not fully clean: " + e.Message);
            }

            // Item flags are cleared even if the player cleanup above failed part-way.
            item.heldByPlayerOnServer = false;
            item.isHeld = false;
            item.isPocketed = false;
            try
            {
                // DiscardItem is allowed to throw, and playerHeldBy is cleared afterwards either
                // way.
                item.DiscardItem();
            }
            catch (Exception) { }
            item.playerHeldBy = null;
        }

        // Takes the item off the ship's books on this machine.
        private static void TakeFromShip(GrabbableObject item)
        {
            // The local player's SetItemInElevator removes the item from the ship on this machine.
            // The flags are then cleared directly in case that call was skipped or threw.
            PlayerControllerB me = LocalPlayer;
            try
            {
                if (me != null)
                {
                    if (item.isInShipRoom || item.isInElevator)
                    {
                        me.SetItemInElevator(false, false, item);
                    }
                }
            }
            catch (Exception) { }
            item.isInShipRoom = false;
            item.isInElevator = false;
        }

        private void Pocket(GrabbableObject item)
        {
            // The first Pocket records the old grabbable flag. A second Pocket of the same item
            // must not overwrite it with false.
            if (!stash.Contains(item))
            {
                stash.Add(item);
            }
            // remember whether it was grabbable, for when it is dropped again
            if (!wasGrabbable.ContainsKey(item))
            {
                wasGrabbable[item] = item.grabbable;
            }
            // Players and other enemies cannot grab it while he holds it, and it hangs from
            // GrabTarget, or from him when that bone was not found.
            item.grabbable = false;
            item.grabbableToEnemies = false;
            item.parentObject = grab != null ? grab : transform;
            item.hasHitGround = false;
            item.isHeldByEnemy = true;

            try
            {
                // GrabItemFromEnemy may throw, and the item is still parented with physics off and
                // meshes shown.
                item.GrabItemFromEnemy(this);
            }
            catch (Exception) { }
            item.EnablePhysics(false);
            item.EnableItemMeshes(true);
            // The most recently pocketed item becomes the one in his hand.
            inHand = item;
        }

        // Out of his hand. The server decides where it goes, everyone else applies exactly the same thing.
        private void DropLocal(List<GrabbableObject> items, Vector3 at, bool ship, int firstIndex = 0)
        {
            // Drops each item on a spiral around at, parenting it to the ship or the props
            // container, restoring grabbability and setting up its fall to the floor.
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                return;
            }
            PlayerControllerB me = LocalPlayer;
            for (int i = 0; i < items.Count; i++)
            {
                GrabbableObject g = items[i];
                if (g == null)
                {
                    continue;
                }
                // The item leaves the stash before the try, so a failed drop does not leave it
                // counted as carried.
                stash.Remove(g);
                if (g == inHand)
                {
                    inHand = null;
                }
                try
                {
                    bool grabbable;
                    // Items with no recorded flag, for example from a drop whose Pocket never ran
                    // here, become grabbable.
                    if (!wasGrabbable.TryGetValue(g, out grabbable))
                    {
                        grabbable = true;
                    }
                    wasGrabbable.Remove(g);

                    // Ship drops are parented to the ship so they stay with it. Other drops go to
                    // the props container.
                    Transform parent = ship ? sor.elevatorTransform : sor.propsContainer;
                    // Index n turns by n * 2.39996 rad. Its radius is 0.25 m for n = 0 and 0.45 +
                    // 0.15 * sqrt(n) otherwise, so n = 1 lands 0.6 m out and n = 4 lands 0.75 m
                    // out. Each item starts 1.3 m above at.
                    float ang = (firstIndex + i) * 2.39996f;
                    float rad = (firstIndex + i) == 0 ? 0.25f : 0.45f + 0.15f * Mathf.Sqrt(firstIndex + i);
                    Vector3 spot = at + new Vector3(Mathf.Cos(ang) * rad, 1.3f, Mathf.Sin(ang) * rad);

                    g.parentObject = null;
                    g.transform.SetParent(parent, true);
                    g.transform.position = spot;
                    g.EnablePhysics(true);
                    g.EnableItemMeshes(true);
                    g.isHeldByEnemy = false;
                    g.grabbable = grabbable;
                    g.grabbableToEnemies = true;
                    // isInFactory is set from the ship flag alone.
                    g.isInFactory = !ship;

                    // Fall start and target are set in the parent's local space, matching the
                    // parent chosen above.
                    Vector3 floor = g.GetItemFloorPosition(spot);
                    g.fallTime = 0f;
                    g.hasHitGround = false;
                    g.startFallingPosition = parent.InverseTransformPoint(spot);
                    g.targetFloorPosition = parent.InverseTransformPoint(floor);
                    g.floorYRot = -1;
                    // On the ship, the local player registers the item as in the elevator and ship
                    // room.
                    if (ship && me != null)
                    {
                        me.SetItemInElevator(true, true, g);
                    }
                    g.DiscardItemFromEnemy();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not drop " + g.name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Hides an item's meshes and turns off a flashlight that is on, swallowing any error.
        /// </summary>
        private static void Conceal(GrabbableObject g)
        {
            if (g == null)
            {
                return;
            }
            try
            {
                g.EnableItemMeshes(false);
                FlashlightItem f = g as FlashlightItem;
                if (f != null && f.isBeingUsed)
                {
                    f.SwitchFlashlight(false);
                }
            }
            catch (Exception) { }
        }

        // =====================================================================
        // visuals (everyone)
        // =====================================================================

        private void SetHidden(bool hide)
        {
            // Returns early when nothing changes, because UpdateView calls this every frame.
            if (hide == hidden)
            {
                return;
            }
            hidden = hide;
            if (modelGo != null)
            {
                modelGo.SetActive(!hide);
            }
            if (collisionGo != null)
            {
                collisionGo.SetActive(!hide);
            }
            if (scanGo != null)
            {
                scanGo.SetActive(!hide);
            }
            if (dotGo != null)
            {
                dotGo.SetActive(!hide);
            }
        }

        private void UpdateView(float dt)
        {
            // Clients derive inSpecialAnimation from state, since the host's Poof and Appear set
            // it only on the host.
            if (!IsServer && !isEnemyDead)
            {
                inSpecialAnimation = scState == StGone || atShip;
            }
            // Gone hides him unless he is dead. Death always shows the body.
            SetHidden(scState == StGone && !isEnemyDead);

            Anim mode;
            if (isEnemyDead)
            {
                mode = Anim.Dead;
            }
            else if (stunNormalizedTimer > 0f)
            {
                mode = Anim.Stunned;
            }
            else
            {
                // Wander and Chase both walk, Gone and Raid idle, and Dance dances. Death and stun
                // take priority.
                switch (scState)
                {
                    case StChase:
                        mode = Anim.Walk;
                        break;
                    case StDance:
                        mode = Anim.Dance;
                        break;
                    case StGone:
                    case StRaid:
                        mode = Anim.Idle;
                        break;
                    default:
                        mode = Anim.Walk;
                        break;
                }
            }

            if (anim != null)
            {
                anim.SetMode(mode);
                anim.leanWorld = Vector3.zero;
                // Dance playback starts at the configured offset plus the time in the state, so
                // clients with a synced stateStart reach the same frame.
                anim.danceTime = Mathf.Max(0f, Plugin.ScDanceStart.Value) + StateAge;
                PlayerControllerB tgt = PlayerById(targetId);
                // Head tracking follows the target's camera only in Chase or Dance, while both are
                // alive.
                anim.lookTarget = !isEnemyDead && tgt != null && (scState == StChase || scState == StDance) && !tgt.isPlayerDead ? tgt.gameplayCamera.transform : null;
            }

            // During a chase, the target's own machine bumps fear every 0.6 s while they are
            // inside the facility.
            if (!isEnemyDead && scState == StChase)
            {
                fearTimer -= dt;
                if (fearTimer <= 0f)
                {
                    fearTimer = 0.6f;
                    PlayerControllerB me = LocalPlayer;
                    if (me != null && (int)me.playerClientId == targetId && !me.isPlayerDead && me.isInsideFactory)
                    {
                        me.JumpToFearLevel(0.45f, true);
                    }
                }
            }
        }
    }
}
