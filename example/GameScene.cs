// The game's part, on the stand-ins: BepInEx loading the mod, then a small game scene (moons with
// their enemies, a facility with walls and AI nodes, the local player, scrap and the ship) and the
// host's actions on it. The example's commands and the tests both use it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace JalmeNex.Example
{
    /// <summary>
    /// Get instances from Build: every public instance method reads Round, Rounds, Player, Scrap or
    /// Moon, which only Build and Land fill in.
    /// </summary>
    public sealed class GameScene
    {
        public NetworkManager Network;
        public StartOfRound Round;
        public RoundManager Rounds;
        public PlayerControllerB Player;
        public readonly List<GrabbableObject> Scrap = new List<GrabbableObject>();
        public EnemyType Bracken;
        /// <summary>
        /// Index into Round.levels of the moon landed on; Land clamps and stores it, Spawn reads
        /// its enemy list, and before any Land it is 0.
        /// </summary>
        public int Moon;

        // Facility bounds (inside the building) and the ship's spot outside.
        public static readonly Vector3 FacilityMin = new Vector3(0f, -1f, 0f);
        /// <summary>
        /// Matches the floor from BuildFacility, 60 by 40 centred at (30, -0.5, 20): x runs 0 to 60
        /// and z 0 to 40, y from -1 to 6 around the 5 m walls.
        /// </summary>
        public static readonly Vector3 FacilityMax = new Vector3(60f, 6f, 40f);
        public static readonly Vector3 ShipSpot = new Vector3(-40f, 0f, 0f);
        public static readonly Vector3 Entrance = new Vector3(3f, 0f, 3f);

        // What BepInEx does: its folders under the game folder, the plugin copied into its own
        // folder under BepInEx/plugins, then loaded; Unity runs its Awake.
        public static void LoadMod(string gameRoot)
        {
            // Must run first: PluginPath, used next, is derived from this root as
            // <root>/BepInEx/plugins.
            Paths.SetGameRoot(gameRoot);
            string dir = Path.Combine(Paths.PluginPath, "JalmeNex");
            Directory.CreateDirectory(dir);
            string dll = typeof(Plugin).Assembly.Location;
            // Overwrites any earlier copy. The chainloader reuses an assembly already loaded under
            // the same simple name, so the running Plugin assembly is used, not this copy.
            File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)), true);
            // One process may load the mod more than once (tests): patches start clean each time.
            new Harmony("JalmeNex").UnpatchAll("JalmeNex");
            Chainloader.LoadPlugins();
        }

        // What the game does: its objects wake (GameNetworkManager.Start, StartOfRound.Awake/Start).
        public static GameScene Build()
        {
            GameScene s = new GameScene();
            GameObject net = new GameObject("NetworkManager", typeof(NetworkManager));
            s.Network = net.GetComponent<NetworkManager>();
            GameNetworkManager gnm = net.AddComponent<GameNetworkManager>();
            // The main menu: the network manager starts (the host) before the game scene wakes.
            Engine.Step();

            // Made while the StartOfRound object is still inactive, so these managers exist when
            // it wakes near the end of Build.
            new GameObject("SoundManager").AddComponent<SoundManager>().diageticMixer =
                AudioMixer.Create("Diagetic", "Master", "SFX", "SFXNoReverb");
            TimeOfDay tod = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            tod.sunDirect = new GameObject("SunDirect").AddComponent<Light>();
            tod.sunIndirect = new GameObject("SunIndirect").AddComponent<Light>();
            InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
            actions.actions.Add(new InputAction("Jump", Key.Space));
            GameObject settings = new GameObject("IngamePlayerSettings");
            settings.AddComponent<PlayerInput>().actions = actions;
            settings.AddComponent<IngamePlayerSettings>().playerInput = settings.GetComponent<PlayerInput>();
            new GameObject("HUDManager").AddComponent<HUDManager>();
            s.Rounds = new GameObject("RoundManager").AddComponent<RoundManager>();

            s.BuildFacility();
            s.Bracken = EnemyTypeOf<FlowermanAI>("Flowerman", "Bracken", true);
            EnemyType thumper = EnemyTypeOf<EnemyAI>("Crawler", "Thumper", false);
            EnemyType hoarder = EnemyTypeOf<EnemyAI>("Hoarding bug", "Hoarding bug", false);
            s.Bracken.probabilityCurve = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(1f, 1f));

            GameObject roundGo = new GameObject("StartOfRound");
            // Inactive so the StartOfRound added next does not run Awake until levels, ship,
            // players and scrap are set; activating the object wakes it.
            roundGo.SetActive(false);
            s.Round = roundGo.AddComponent<StartOfRound>();
            // Land picks by index: 0 Experimentation, 1 Rend, 2 Dine. Each pair is an enemy type
            // and its rarity; Dine has no Bracken, so spawning one there gives null.
            s.Round.levels = new[]
            {
                Level("41 Experimentation", (thumper, 40), (hoarder, 60), (s.Bracken, 3)),
                Level("85 Rend", (thumper, 30), (s.Bracken, 56)),
                Level("7 Dine", (hoarder, 80))
            };
            GameObject ship = new GameObject("HangarShip");
            ship.transform.position = ShipSpot;
            BoxCollider shipFloor = ship.AddComponent<BoxCollider>();
            // Centre 0.5 down and 1 tall puts the box from y -1 to 0, its top level with ShipSpot,
            // where the players stand.
            shipFloor.center = new Vector3(0f, -0.5f, 0f);
            shipFloor.size = new Vector3(12f, 1f, 8f);
            s.Round.elevatorTransform = ship.transform;
            s.Round.propsContainer = new GameObject("Props").transform;
            s.Round.playerSpawnPositions = new[] { ship.transform };
            s.Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            s.Round.unlockablesList.unlockables.Add(new UnlockableItem
            {
                unlockableName = "Orange suit",
                suitMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "OrangeSuit" }
            });

            s.Player = s.BuildPlayer("Player", 0);
            // Slot 1 is filled but disabled and not controlled, so only the local player acts.
            PlayerControllerB other = s.BuildPlayer("Player #1", 1);
            other.isPlayerControlled = false;
            other.gameObject.SetActive(false);
            s.Round.allPlayerScripts = new[] { s.Player, other };
            s.Round.localPlayerController = s.Player;
            gnm.localPlayerController = s.Player;
            // The game draws the local player's camera into a texture that the HUD shows.
            s.Player.gameplayCamera.targetTexture = new RenderTexture(860, 520, 24, RenderTextureFormat.ARGB32) { name = "PlayerScreen" };
            HUDManager.Instance.playerScreenTexture.texture = s.Player.gameplayCamera.targetTexture;

            // Two pieces lie in the facility; the bell starts in the ship, 1 m off ShipSpot.
            s.Scrap.Add(s.Item("Large axle", 18f, new Vector3(20f, 0.3f, 10f), false));
            s.Scrap.Add(s.Item("Gold bar", 25f, new Vector3(40f, 0.3f, 30f), false));
            s.Scrap.Add(s.Item("Brass bell", 10f, ShipSpot + new Vector3(1f, 0.3f, 0f), true));

            // Activation wakes StartOfRound with all it is given already set; the scrap is spawned
            // only after the following Step.
            roundGo.SetActive(true);
            Engine.Step();
            // The host is up: the scrap becomes network objects, as the game spawns it.
            foreach (GrabbableObject g in s.Scrap) g.NetworkObject.Spawn();
            return s;
        }

        /// <summary>
        /// The asset name drops spaces and adds Level, so '41 Experimentation' gives
        /// '41ExperimentationLevel'; PlanetName keeps the text, and each (type, rarity) pair
        /// becomes one enemy entry, in the order passed.
        /// </summary>
        private static SelectableLevel Level(string name, params (EnemyType type, int rarity)[] enemies)
        {
            SelectableLevel l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.name = name.Replace(" ", "") + "Level";
            l.PlanetName = name;
            foreach ((EnemyType type, int rarity) in enemies) l.Enemies.Add(new SpawnableEnemyWithRarity(type, rarity));
            return l;
        }

        // An enemy type with its prefab: a networked body, the AI and, for the Bracken, a skinned
        // humanoid body.
        private static EnemyType EnemyTypeOf<T>(string name, string scanName, bool humanoid) where T : EnemyAI
        {
            GameObject holder = new GameObject(name + "Prefabs");
            // The inactive holder keeps the prefab body from waking; the body itself stays active,
            // so a copy instantiated as a root object starts active.
            holder.SetActive(false);
            GameObject body = new GameObject(name);
            body.transform.SetParent(holder.transform, false);
            body.AddComponent<NetworkObject>();
            NavMeshAgent agent = body.AddComponent<NavMeshAgent>();
            agent.speed = 5f;
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = name;
            // Spawn matches against enemyName, the first argument, so 'flower' finds the Bracken;
            // the scan name goes only on the scan node.
            type.enemyName = name;
            type.enemyPrefab = body;
            T ai = body.AddComponent<T>();
            ai.enemyType = type;
            ai.agent = agent;
            GameObject scan = new GameObject("ScanNode");
            scan.transform.SetParent(body.transform, false);
            scan.AddComponent<ScanNodeProperties>().headerText = scanName;
            GameObject col = new GameObject("Collision");
            col.transform.SetParent(body.transform, false);
            col.AddComponent<BoxCollider>().isTrigger = true;
            col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            // 2.2 scales the whole rig: Humanoid.Build multiplies every bone offset and box size
            // by it.
            if (humanoid) Humanoid.Build(body.transform, name + "Model", 2.2f);
            return type;
        }

        // Floor, outer and inner walls (cover to hide behind), and a grid of AI nodes.
        private void BuildFacility()
        {
            GameObject root = new GameObject("Facility");
            // Each part is a box collider centred on its position. The outer walls are 1 thick and
            // centred half a metre outside the floor, so their inner faces lie at x 0 and 60 and z
            // 0 and 40.
            Wall(root, "Floor", new Vector3(30f, -0.5f, 20f), new Vector3(60f, 1f, 40f));
            Wall(root, "WallSouth", new Vector3(30f, 2.5f, -0.5f), new Vector3(60f, 5f, 1f));
            Wall(root, "WallNorth", new Vector3(30f, 2.5f, 40.5f), new Vector3(60f, 5f, 1f));
            Wall(root, "WallWest", new Vector3(-0.5f, 2.5f, 20f), new Vector3(1f, 5f, 40f));
            Wall(root, "WallEast", new Vector3(60.5f, 2.5f, 20f), new Vector3(1f, 5f, 40f));
            Wall(root, "Pillar1", new Vector3(10f, 2.5f, 20f), new Vector3(2f, 5f, 2f));
            Wall(root, "Pillar2", new Vector3(30f, 2.5f, 25f), new Vector3(2f, 5f, 2f));
            Wall(root, "Pillar3", new Vector3(50f, 2.5f, 20f), new Vector3(2f, 5f, 2f));
            Wall(root, "Divider", new Vector3(30f, 2.5f, 10f), new Vector3(10f, 5f, 1f));
            // Nodes sit mid-cell on a 10 m grid, x 5 to 55 and z 5 to 35: 24 nodes at floor
            // height. None falls inside a pillar (x 9 to 11, 29 to 31, 49 to 51) or the divider (z
            // 9.5 to 10.5).
            for (int x = 5; x < 60; x += 10)
            {
                for (int z = 5; z < 40; z += 10)
                {
                    GameObject node = new GameObject("AINode");
                    node.tag = "AINode";
                    node.transform.SetParent(root.transform, false);
                    node.transform.position = new Vector3(x, 0f, z);
                }
            }
        }

        private static void Wall(GameObject root, string name, Vector3 center, Vector3 size)
        {
            GameObject w = new GameObject(name);
            w.layer = 8;
            w.transform.SetParent(root.transform, false);
            w.transform.position = center;
            // Size is the full extent around the centre: the floor, 1 tall at y -0.5, spans y -1
            // to 0.
            w.AddComponent<BoxCollider>().size = size;
        }

        private PlayerControllerB BuildPlayer(string name, ulong id)
        {
            GameObject go = new GameObject(name);
            go.layer = 3;
            go.transform.position = ShipSpot;
            CapsuleCollider col = go.AddComponent<CapsuleCollider>();
            col.height = 2f;
            col.radius = 0.4f;
            // Height 2 centred 1 up spans the body from the feet at the object's origin to 2 m.
            col.center = Vector3.up;
            PlayerControllerB p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = id;
            p.actualClientId = id;
            p.playerUsername = name;
            p.thisPlayerBody = go.transform;
            GameObject cam = new GameObject("MainCamera");
            cam.transform.SetParent(go.transform, false);
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();
            p.thisPlayerModel = Humanoid.Build(go.transform, "ScavengerModel", 1.8f);
            p.playerBodyAnimator = go.AddComponent<Animator>();
            p.usernameCanvas = new GameObject("UsernameCanvas").AddComponent<Canvas>();
            p.usernameCanvas.transform.SetParent(go.transform, false);
            p.quickMenuManager = go.AddComponent<QuickMenuManager>();
            return p;
        }

        private GrabbableObject Item(string name, float weight, Vector3 at, bool inShip)
        {
            GameObject go = new GameObject(name);
            go.layer = 6; // Props: not in the floor and sight casts
            go.transform.position = at;
            go.AddComponent<NetworkObject>();
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            go.AddComponent<MeshRenderer>();
            GrabbableObject g = go.AddComponent<GrabbableObject>();
            g.itemProperties = ScriptableObject.CreateInstance<Item>();
            g.itemProperties.itemName = name;
            g.itemProperties.isScrap = true;
            // 1 plus the given weight over 105: 18 gives about 1.17, 25 about 1.24, 10 about 1.10.
            g.itemProperties.weight = 1f + weight / 105f;
            g.isInShipRoom = inShip;
            // All three flags follow inShip: in the ship room and elevator and not in the factory,
            // or the reverse.
            g.isInElevator = inShip;
            g.isInFactory = !inShip;
            // Needs Round set first. The world position is kept, so the bell stays at ShipSpot +
            // (1, 0.3, 0), now a child of the ship.
            if (inShip) go.transform.SetParent(Round.elevatorTransform, true);
            return g;
        }

        public static bool InFacility(Vector3 p)
        {
            // Inclusive on every side: (0, 0, 0) and (60, 6, 40) count as inside, while ShipSpot
            // (-40, 0, 0) is outside.
            return p.x >= FacilityMin.x && p.x <= FacilityMax.x && p.z >= FacilityMin.z && p.z <= FacilityMax.z
                   && p.y >= FacilityMin.y && p.y <= FacilityMax.y;
        }

        // The ship lands on a moon: the level loads and the player walks in through the main entrance.
        public void Land(int moon)
        {
            // Out-of-range numbers are clamped: with three levels, 5 gives 2 (Dine) and -1 gives
            // 0.
            Moon = Mathf.Clamp(moon, 0, Round.levels.Length - 1);
            Round.currentLevel = Round.levels[Moon];
            Rounds.LoadNewLevel(Moon, Round.levels[Moon]);
            // Entrance (3, 0, 3) lies inside the facility box, so the player lands counted as
            // inside the factory.
            Goto(Entrance);
        }

        public void Goto(Vector3 p)
        {
            // Moves the body straight there, with no path or collision check; only the factory
            // flag follows from the point.
            Player.transform.position = p;
            Player.isInsideFactory = InFacility(p);
        }

        public void Look(Vector3 target)
        {
            Vector3 d = target - Player.gameplayCamera.transform.position;
            // The body only turns about the vertical, its direction dropping the height
            // difference, while the camera also pitches; both directions start at the camera, 1.6
            // m above the feet.
            Player.transform.rotation = Quaternion.LookRotation(new Vector3(d.x, 0f, d.z));
            Player.gameplayCamera.transform.rotation = Quaternion.LookRotation(d);
        }

        // The game's own spawn: an entry of the moon's enemy list, at an AI node.
        public EnemyAI Spawn(string enemyName)
        {
            List<SpawnableEnemyWithRarity> list = Round.levels[Moon].Enemies;
            // Case-insensitive substring of enemyName, first match in list order: 'bug' on
            // Experimentation gives index 1, the Hoarding bug; an empty name matches the first
            // entry.
            int i = list.FindIndex(e => e.enemyType != null
                                        && e.enemyType.enemyName.IndexOf(enemyName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (i < 0) return null;
            GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
            // Any of the 24 nodes; Random.Range with ints excludes its upper end, so the index
            // stays in range.
            Vector3 at = nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position;
            NetworkObjectReference r = Rounds.SpawnEnemyGameObject(at, 0f, i, list[i].enemyType);
            return r.TryGet(out NetworkObject no) ? no.GetComponent<EnemyAI>() : null;
        }

        public EnemyAI NearestEnemy()
        {
            Vector3 me = Player.transform.position;
            // Every EnemyAI in the scene that is not dead, closest by straight-line distance; null
            // when none is alive.
            return Object.FindObjectsOfType<EnemyAI>().Where(e => !e.isEnemyDead)
                         .OrderBy(e => Vector3.Distance(e.transform.position, me)).FirstOrDefault();
        }

        // A shovel swing at the nearest enemy within reach.
        public EnemyAI Hit()
        {
            EnemyAI e = NearestEnemy();
            // Only the nearest enemy is tried, and reach is 3 m between the two origins: at 3.5 m
            // nothing is hit.
            if (e == null || Vector3.Distance(e.transform.position, Player.transform.position) > 3f) return null;
            e.HitEnemy(1, Player, true, -1);
            return e;
        }

        public GrabbableObject Hold(string itemName)
        {
            // First scrap in list order that still exists, is held by no one and whose name
            // contains the text, ignoring case: 'bar' gives the Gold bar. The bare s test is
            // Unity's, false for destroyed objects.
            GrabbableObject g = Scrap.FirstOrDefault(s => s && !s.isHeld && !s.isHeldByEnemy
                && s.itemProperties.itemName.IndexOf(itemName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (g != null) Player.GrabItem(g);
            return g;
        }
    }

    // A skinned humanoid: a rig of named bones and a mesh of one box per bone.
    public static class Humanoid
    {
        /// <summary>
        /// Each bone is its name, its parent's name (null for the root) and its offset from the
        /// parent, in units of the model's height. Parents come before their children, as Build
        /// needs when it looks a parent up.
        /// </summary>
        private static readonly (string name, string parent, float x, float y, float z)[] Bones =
        {
            ("spine", null, 0f, 0.55f, 0f), ("spine.001", "spine", 0f, 0.08f, 0f), ("spine.002", "spine.001", 0f, 0.08f, 0f),
            ("spine.003", "spine.002", 0f, 0.1f, 0f), ("neck", "spine.003", 0f, 0.1f, 0f), ("head", "neck", 0f, 0.06f, 0f),
            ("shoulder.L", "spine.003", -0.04f, 0.06f, 0f), ("upper_arm.L", "shoulder.L", -0.1f, 0f, 0f),
            ("forearm.L", "upper_arm.L", -0.15f, 0f, 0f), ("hand.L", "forearm.L", -0.14f, 0f, 0f),
            ("shoulder.R", "spine.003", 0.04f, 0.06f, 0f), ("upper_arm.R", "shoulder.R", 0.1f, 0f, 0f),
            ("forearm.R", "upper_arm.R", 0.15f, 0f, 0f), ("hand.R", "forearm.R", 0.14f, 0f, 0f),
            ("thigh.L", "spine", -0.06f, -0.03f, 0f), ("shin.L", "thigh.L", 0f, -0.25f, 0f),
            ("foot.L", "shin.L", 0f, -0.24f, 0f), ("toe.L", "foot.L", 0f, -0.02f, 0.08f),
            ("thigh.R", "spine", 0.06f, -0.03f, 0f), ("shin.R", "thigh.R", 0f, -0.25f, 0f),
            ("foot.R", "shin.R", 0f, -0.24f, 0f), ("toe.R", "foot.R", 0f, -0.02f, 0.08f)
        };

        public static SkinnedMeshRenderer Build(Transform parent, string name, float height)
        {
            GameObject model = new GameObject(name);
            model.transform.SetParent(parent, false);
            Transform rig = new GameObject("metarig").transform;
            rig.SetParent(model.transform, false);
            float k = height;
            Dictionary<string, Transform> made = new Dictionary<string, Transform>();
            foreach ((string n, string p, float x, float y, float z) in Bones)
            {
                Transform b = new GameObject(n).transform;
                b.SetParent(p == null ? rig : made[p], false);
                // Offsets scale with height: the head sits 0.55 + 0.08 + 0.08 + 0.1 + 0.1 + 0.06 =
                // 0.97 heights above the rig, 1.746 m for a 1.8 m player.
                b.localPosition = new Vector3(x, y, z) * k;
                made[n] = b;
            }
            // Bone index i below, in weights and bindposes, is the position in this array, and the
            // renderer gets the same array, so the indices line up.
            Transform[] bones = made.Values.ToArray();
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<BoneWeight> weights = new List<BoneWeight>();
            Matrix4x4[] bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // Maps model space into the bone's rest space; the skin object sits at the model's
                // origin, so mesh space is model space.
                bind[i] = bones[i].worldToLocalMatrix * model.transform.localToWorldMatrix;
                Vector3 c = model.transform.InverseTransformPoint(bones[i].position);
                int at = verts.Count;
                for (int v = 0; v < 8; v++)
                {
                    // Bits of v pick the corner: bit 0 x, bit 1 y, bit 2 z, each ±0.04 times
                    // height, so at 1.8 each box is 0.144 m a side.
                    verts.Add(c + new Vector3((v & 1) == 0 ? -0.04f : 0.04f, (v & 2) == 0 ? -0.04f : 0.04f, (v & 4) == 0 ? -0.04f : 0.04f) * k);
                    weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
                }
                // Twelve triangles, two per face, over the eight corners; adding at points them at
                // this box's vertices. 22 bones give 176 vertices and 792 indices.
                int[] box = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                foreach (int t in box) tris.Add(at + t);
            }
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bind;
            mesh.RecalculateBounds();
            GameObject skin = new GameObject(name + "LOD0");
            skin.transform.SetParent(model.transform, false);
            SkinnedMeshRenderer smr = skin.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            smr.rootBone = made["spine"];
            smr.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = name + "Mat" } };
            return smr;
        }
    }
}
