/*
 * Builds, once per process, the network prefabs and enemy definitions for two enemies: a main
 * enemy and a second variant whose failure leaves only the main one spawnable. EnsureBuilt runs
 * Build first, which creates the hidden holder, the first skinned model and the shared materials;
 * only then does BuildSc run, reusing those materials and the holder through BuildBody. BuildModel
 * loads the head texture and builds the materials lazily, before BuildMapDot needs the map-dot
 * material. BuildPuppet later reuses the built meshes and materials to make extra skinned copies
 * with their own skeletons and self-lit material copies.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;
using System;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine.AI;

namespace JalmeNex {
    /// <summary>
    /// All state is static, so every caller shares one set of prefabs, meshes, materials and
    /// textures for the whole process.
    /// </summary>
    static class MJAssets {
        /// <summary>
        /// Name of the empty child placed on the right-hand bone of the variant-1 model only, so
        /// other code can locate it by name.
        /// </summary>
        public const string GrabName = "GrabTarget";
        /// <summary>
        /// Assigned only as the last step of a successful Build, so a non-null value means the
        /// whole main prefab finished building.
        /// </summary>
        public static GameObject Prefab;
        public static EnemyType Type;
        public static GameObject ScPrefab;       // 2 (Smooth Criminal), null = disabled
        public static EnemyType ScType;

        static GameObject holder;                // scene parking
        /// <summary>
        /// tried stops EnsureBuilt from retrying after a failure; headTried and headOk make the
        /// head texture load run once and remember whether it worked.
        /// </summary>
        static bool tried, headTried, headOk;
        /// <summary>
        /// Kept after building so BuildPuppet can share them with later copies instead of
        /// rebuilding the geometry.
        /// </summary>
        static Mesh bodyMesh, scMesh;
        static Material bodyMat, glowMat, sequinMat, headMat, dotMat, pinMat, headMatSc;
        static Texture2D paletteTex, sequinTex, headTex, pinTex, headTexSc;

        public const string BodyName = "Body";
        public const string ModelName = "Model";
        public const string HairName = "Hair";

        /// <summary>
        /// Self-lit material sets for puppets, one per variant, created on the first BuildPuppet
        /// call for that variant and reused afterwards.
        /// </summary>
        static Material[] showMats, showMatsSc;

        /// <summary>
        /// Returns true once the main prefab exists; the second prefab is optional and its failure
        /// does not change the result.
        /// </summary>
        public static bool EnsureBuilt() {
            if (Prefab != null) return true;
            // A failed attempt is not repeated: every later call returns false at once, without
            // logging again.
            if (tried)  return false;
            tried = true;
            try {
                Build();
                Plugin.Log.LogInfo("Enemy prefab built (" + bodyMesh.vertexCount + " vertices).");
            } catch (Exception e) {
                Plugin.Log.LogError("Failed to build the enemy prefab: " + e);
                Prefab = null;
            }
            // Build can throw partway through (for example when no shader is found), so the second
            // prefab is only attempted after the main one succeeded.
            if (Prefab == null) return false;
            // BuildSc depends on the holder and the materials that Build created, so it must come
            // after it.
            try {
                BuildSc();
                Plugin.Log.LogInfo("Smooth Criminal prefab built (" + scMesh.vertexCount + " vertices).");
            } catch (Exception e) {
                Plugin.Log.LogError("Failed to build the Smooth Criminal; only the original spawns: " + e);
                ScPrefab = null;
                ScType = null;
            }
            return true;
        }

        /// <summary>
        /// NameToLayer returns -1 for an undefined layer name, which is replaced here by the given
        /// fallback.
        /// </summary>
        static int Layer(string name, int fallback) { int l = LayerMask.NameToLayer(name); return l >= 0 ? l : fallback; }

        /// <summary>
        /// Assigning a tag that the project does not define throws; the object then stays untagged
        /// and building goes on.
        /// </summary>
        static void TrySetTag(GameObject go, string tag) {
            try { go.tag = tag; } catch (Exception) { Plugin.Log.LogWarning("Tag '" + tag + "' is not defined in this game version."); }
        }

        // Body, feet, hitbox, agent, scan node shared by both entities.
        static GameObject BuildBody(string name, string hashId, int variant, string scanHeader, string scanSub,
            out NavMeshAgent agentOut, out Transform eye, out GameObject col) {
            int layer = Layer("Enemies", 19);
            var body = new GameObject(name);
            // holder is created in Build, so this method can only run after Build has succeeded.
            body.transform.SetParent(holder.transform, false);
            body.layer = layer;
            // The id string decides the network prefab hash, so each entity must pass its own
            // distinct id.
            SetPrefabHash(body.AddComponent<NetworkObject>(), hashId);

            // Same agent settings as the main enemy in Build: a 0.45 radius and 2.9 height,
            // matching the hitbox capsule below.
            var agent = body.AddComponent<NavMeshAgent>();
            agent.radius = 0.45f;
            agent.height = 2.9f;
            agent.baseOffset = 0f;
            agent.speed = 4f;
            agent.angularSpeed = 320f;
            agent.acceleration = 22f;
            agent.stoppingDistance = 0f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            agent.avoidancePriority = 45;
            agentOut = agent;

            // Builds the skinned model, fills eye, and as a side effect creates the shared
            // materials if they do not exist yet.
            BuildModel(body.transform, layer, out eye, variant);

            col = new GameObject("Collision");
            col.transform.SetParent(body.transform, false);
            col.layer = layer;
            TrySetTag(col, "Enemy");
            // The trigger capsule spans 0 to 2.9 in height (centre 1.45 with height 2.9), so it
            // covers the whole agent height.
            var capsule = col.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            capsule.center = new Vector3(0f, 1.45f, 0f);
            capsule.radius = 0.6f;
            capsule.height = 2.9f;
            // A trigger only reports contacts when a Rigidbody is involved; making it kinematic
            // and gravity-free keeps physics from moving it.
            var rb = col.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            // Scan point sits at 2.3, near head height, and is only scannable from 1 to 16 units
            // away with line of sight.
            var node = new GameObject("ScanNode");
            node.transform.SetParent(body.transform, false);
            node.transform.localPosition = new Vector3(0f, 2.3f, 0f);
            node.layer = Layer("ScanNode", 22);
            node.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            var sp = node.AddComponent<ScanNodeProperties>();
            sp.headerText = scanHeader;
            sp.subText = scanSub;
            sp.nodeType = 1;
            sp.minRange = 1;
            sp.maxRange = 16;
            sp.requiresLineOfSight = true;
            sp.creatureScanID = -1;

            // Must come after BuildModel, because the map dot uses the material that
            // BuildMaterials creates there.
            BuildMapDot(body.transform);
            return body;
        }

        /// <summary>
        /// Fills an enemy definition with the same values Build sets by hand, taking PowerLevel and
        /// MaxCount from the config at build time.
        /// </summary>
        static EnemyType MakeType(string name, string enemyName, GameObject prefab, int hp) {
            var t = ScriptableObject.CreateInstance<EnemyType>();
            t.name = name;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.enemyName = enemyName;
            t.enemyPrefab = prefab;
            // Two keys at value 1 make the curve flat, so spawn weight stays the same across the
            // whole 0 to 1 range.
            t.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            t.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            t.useNumberSpawnedFalloff = false;
            t.spawningDisabled = false;
            t.PowerLevel = Plugin.PowerLevel.Value;
            t.DiversityPowerLevel = 0;
            // A config value of 0 or less still gives a cap of 1.
            t.MaxCount = Mathf.Max(1, Plugin.MaxCount.Value);
            t.isOutsideEnemy = false;
            t.isDaytimeEnemy = false;
            t.canDie = true;
            t.canBeStunned = true;
            t.canBeDestroyed = true;
            t.destroyOnDeath = false;
            t.canSeeThroughFog = true;
            t.disableAnimatorWhenFar = false;
            t.stunTimeMultiplier = 1f;
            t.doorSpeedMultiplier = 1.3f;
            t.SizeLimit = NavSizeLimit.NoLimit;
            t.EnemySize = EnemySize.Giant;
            t.WaterType = EnemyWaterType.Walk;
            t.timeToPlayAudio = 15f;
            t.loudnessMultiplier = 1f;
            t.miscAnimations = new MiscAnimation[0];
            t.audioClips = new AudioClip[0];
            return t;
        }

        // Entity 2: Smooth Criminal, own body (variant 1), voice, HP.
        static void BuildSc() {
            // Also the hash source for SetPrefabHash, so changing this string changes the network
            // id of the second prefab on every client.
            const string eid = "JalmeNex.SmoothCriminalEnemy";
            NavMeshAgent agent; Transform eye; GameObject col;
            // Built with the variant-1 mesh, which also gives it the grab point on the right hand.
            GameObject body = BuildBody("SmoothCriminalEnemy", eid, Rig.VariantSC,
                "Smooth Criminal", "Hold on to your stuff.", out agent, out eye, out col);

            AudioSource voice = MakeAudio(body.transform, "Voice", 2.5f, 4f, 34f, true);
            AudioSource sfx = MakeAudio(body.transform, "SFX", 1.2f, 2f, 20f, true);

            // A configured HP of 0 or below is raised to 1.
            int hp = Mathf.Max(1, Plugin.ScHealth.Value);
            ScType = MakeType("SmoothCriminal", "Smooth Criminal", body, hp);

            // Wired like the main AI in Build, but with a larger position-sync threshold of 0.12
            // instead of 0.08.
            var ai = body.AddComponent<SmoothCriminalAI>();
            ai.enemyType = ScType;
            ai.agent = agent;
            ai.eye = eye;
            ai.creatureVoice = voice;
            ai.creatureSFX = sfx;
            ai.creatureAnimator = null;
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.12f;
            ai.syncMovementSpeed = 0.15f;
            ai.exitVentAnimationTime = 1.0f;
            ai.enemyHP = hp;
            ai.currentSearch = new AISearchRoutine();
            ai.enemyBehaviourStates = SmoothCriminalAI.MakeStates();

            body.AddComponent<MJAnimator>();
            col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            ScPrefab = body;
        }

        /// <summary>
        /// Everything goes under one holder, and Prefab is assigned only at the end, so an
        /// exception at any step leaves Prefab null.
        /// </summary>
        static void Build() {
            // Kept inactive and across scene loads, so the prefab templates under it do not run
            // their components; a copy made from a child is still active, because only the holder
            // is switched off.
            holder = new GameObject("JalmeNex_PrefabHolder");
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.SetActive(false);

            int enemyLayer = Layer("Enemies", 19);

            // Root
            var body = new GameObject("MichaelJacksonEnemy");
            body.transform.SetParent(holder.transform, false);
            body.layer = enemyLayer;

            var netObj = body.AddComponent<NetworkObject>();
            // The hash has to be set before the prefab is registered with the network manager, or
            // clients could not match spawned objects to it.
            SetPrefabHash(netObj, "JalmeNex.MichaelJacksonEnemy");

            var agent = body.AddComponent<NavMeshAgent>();
            agent.radius = 0.45f;
            agent.height = 2.9f;
            agent.baseOffset = 0f;
            agent.speed = 4f;
            agent.angularSpeed = 320f;
            agent.acceleration = 22f;
            agent.stoppingDistance = 0f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            agent.avoidancePriority = 45;

            // Visual, animated skeleton
            Transform eye;
            // The first BuildModel call also loads the head texture once and builds the shared
            // materials.
            BuildModel(body.transform, enemyLayer, out eye, Rig.VariantST);

            // Player hitbox
            var col = new GameObject("Collision");
            col.transform.SetParent(body.transform, false);
            col.layer = enemyLayer;
            TrySetTag(col, "Enemy");
            var capsule = col.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            capsule.center = new Vector3(0f, 1.45f, 0f);
            capsule.radius = 0.6f;
            capsule.height = 2.9f;
            // Kinematic and gravity-free so that trigger contacts are reported without physics
            // ever moving the hitbox.
            var rb = col.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;

            // Scan node
            var node = new GameObject("ScanNode");
            node.transform.SetParent(body.transform, false);
            node.transform.localPosition = new Vector3(0f, 2.3f, 0f);
            node.layer = Layer("ScanNode", 22);
            node.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            var sp = node.AddComponent<ScanNodeProperties>();
            sp.headerText = "Michael Jackson";
            sp.subText = "Don't let him watch you.";
            sp.nodeType = 1;
            sp.minRange = 1;
            sp.maxRange = 16;
            sp.requiresLineOfSight = true;
            sp.creatureScanID = -1;

            // dotMat already exists here because BuildModel above ran BuildMaterials.
            BuildMapDot(body.transform);

            // Audio
            AudioSource voice = MakeAudio(body.transform, "Voice", 2.5f, 3f, 30f, true);
            AudioSource sfx = MakeAudio(body.transform, "SFX", 1.2f, 2f, 20f, true);
            AudioSource far = MakeAudio(body.transform, "FarVoice", 2.5f, 6f, 85f, true);
            // The echo filter only sits on the far voice source, so the near voice and SFX stay
            // dry; the delay is in milliseconds.
            var echo = far.gameObject.AddComponent<AudioEchoFilter>();
            echo.delay = 330f;
            echo.decayRatio = 0.5f;
            echo.dryMix = 1f;
            echo.wetMix = 0.85f;

            // Switched to looping after MakeAudio, which creates every source non-looping.
            AudioSource music = MakeAudio(body.transform, "Music", 1.6f, 4f, 45f, true);
            music.loop = true;
            // In Unity a lower priority number is more important (the default is 128), so this
            // source is less likely to be dropped when voices run out.
            music.priority = 40;

            // The enemy's own data
            Type = ScriptableObject.CreateInstance<EnemyType>();
            Type.name = "MichaelJackson";
            Type.hideFlags = HideFlags.HideAndDontSave;
            Type.enemyName = "Michael Jackson";
            Type.enemyPrefab = body;
            Type.probabilityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            Type.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 1f));
            Type.useNumberSpawnedFalloff = false;
            Type.spawningDisabled = false;
            Type.PowerLevel = Plugin.PowerLevel.Value;
            Type.DiversityPowerLevel = 0;
            Type.MaxCount = Mathf.Max(1, Plugin.MaxCount.Value);
            Type.isOutsideEnemy = false;
            Type.isDaytimeEnemy = false;
            Type.canDie = true;
            Type.canBeStunned = true;
            Type.canBeDestroyed = true;
            Type.destroyOnDeath = false;
            Type.canSeeThroughFog = true;
            Type.disableAnimatorWhenFar = false;
            Type.stunTimeMultiplier = 1f;
            Type.doorSpeedMultiplier = 1.3f;
            Type.SizeLimit = NavSizeLimit.NoLimit;
            Type.EnemySize = EnemySize.Giant;
            Type.WaterType = EnemyWaterType.Walk;
            Type.timeToPlayAudio = 15f;
            Type.loudnessMultiplier = 1f;
            Type.miscAnimations = new MiscAnimation[0];
            Type.audioClips = new AudioClip[0];

            // AI, fully assembled on the prefab.
            var ai = body.AddComponent<MichaelJacksonAI>();
            ai.enemyType = Type;
            ai.agent = agent;
            ai.eye = eye;
            ai.creatureVoice = voice;
            ai.creatureSFX = sfx;
            ai.creatureAnimator = null;
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.08f;
            ai.syncMovementSpeed = 0.15f;
            ai.exitVentAnimationTime = 1.0f;
            // A configured health of 0 or below becomes 1, so the enemy can always be damaged to
            // death.
            ai.enemyHP = Mathf.Max(1, Plugin.Health.Value);
            ai.currentSearch = new AISearchRoutine();
            ai.enemyBehaviourStates = MichaelJacksonAI.MakeStates();

            // Hit relay
            body.AddComponent<MJAnimator>();
            // Hits on the trigger capsule are passed to the AI on the root through mainScript.
            col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            // Only this assignment marks the build as done, which is what EnsureBuilt checks on
            // later calls.
            Prefab = body;
        }

        // GlobalObjectIdHash derived from the id: stable across games and clients.
        static void SetPrefabHash(NetworkObject netObj, string id) {
            // MD5 of the UTF-8 id bytes, with the first 4 bytes read as a uint in machine byte
            // order; the same id gives the same hash on every machine of that byte order.
            uint hash;
            using (var md5 = MD5.Create())
                hash = BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(id)), 0);
            // Reflection reaches the field even when it is not public.
            var f = typeof(NetworkObject).GetField("GlobalObjectIdHash",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Throwing here aborts the whole build, which EnsureBuilt catches and logs.
            if (f == null) throw new MissingFieldException("NetworkObject.GlobalObjectIdHash not found");
            f.SetValue(netObj, hash);
        }

        /// <summary>
        /// Every source is fully 3D with linear falloff from minDist to maxDist; for example, with
        /// 3 and 30 the volume is full up to 3 units and fades to silence at 30.
        /// </summary>
        static AudioSource MakeAudio(Transform parent, string name, float height, float minDist, float maxDist, bool occlude) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = false;
            // Doppler 0 keeps pitch steady while the enemy moves.
            s.spatialBlend = 1f;
            s.dopplerLevel = 0f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = minDist;
            s.maxDistance = maxDist;
            s.spread = 30f;
            // Every caller in this file passes true, so all sources get the occlusion component
            // with reverb turned on.
            if (occlude) go.AddComponent<OccludeAudio>().useReverb = true;
            return s;
        }

        /// <summary>
        /// Returns false, and the caller falls back to the built-in head, when either bundled asset
        /// is missing, the image fails to decode, or it is under 64 pixels wide.
        /// </summary>
        static bool LoadHeadTexture() {
            // Both the head mesh and its atlas must be present, since the imported head is only
            // used together with its texture.
            if (Plugin.Head == null || Plugin.HeadAtlas == null) return false;
            try {
                var t = new Texture2D(4, 4, TextureFormat.RGB24, true);
                t.name = "MJ_Head";
                t.hideFlags = HideFlags.HideAndDontSave;
                // LoadImage resizes the 4x4 placeholder to the image size, so the width check
                // tests the decoded image.
                if (!ImageConversion.LoadImage(t, Plugin.HeadAtlas, false) || t.width < 64) return false;
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 4;
                // Compression is optional and any failure is ignored; it runs before Apply because
                // Apply with true drops the CPU-side pixel copy.
                try { t.Compress(false); } catch (Exception) {}
                t.Apply(false, true);
                headTex = t;
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning("Could not decode the head texture, using the built in head: " + e.Message);
                return false;
            }
        }

        // Null if the bundled file is missing or broken.
        static Texture2D DecodeAtlas(byte[] bytes, string name) {
            // Same decoding as LoadHeadTexture, but it returns the texture or null instead of
            // setting headTex.
            if (bytes == null) return null;
            var t = new Texture2D(4, 4, TextureFormat.RGB24, true);
            t.name = name;
            t.hideFlags = HideFlags.HideAndDontSave;
            if (!ImageConversion.LoadImage(t, bytes, false) || t.width < 64) return null;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            try { t.Compress(false); } catch (Exception) {}
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// The first call decides head texture and mesh for the whole process; later calls reuse
        /// that decision.
        /// </summary>
        static void BuildModel(Transform root, int layer, out Transform eye, int variant) {
            if (!headTried) {
                headTried = true;
                // Must run before BuildMaterials below, which reads headTex and Rig.ImportedHead
                // to pick the eye material.
                headOk = LoadHeadTexture();
                // null keeps the built in mesh.
                Rig.UseImportedHead(headOk ? Plugin.Head : null);
            }

            bool sc = variant == Rig.VariantSC;   // Smooth Criminal: own mesh and materials
            // The variant's head atlas is only tried when the regular head loaded; if it fails,
            // the regular head texture is used instead.
            if (sc && headOk && headTexSc == null) {
                try { headTexSc = DecodeAtlas(Plugin.HeadAtlasSc, "MJ_Head_SC"); }
                catch (Exception ex) { Plugin.Log.LogWarning("White hat texture unavailable: " + ex.Message); }
                if (headTexSc == null) headTexSc = headTex;   // fall back to the regular head
            }

            // Geometry comes from Rig as parallel per-vertex lists (position, normal, uv,
            // material, colour, bones, weight) plus four triangle lists.
            var md = Rig.Build(variant);
            int total = md.verts.Count;

            var model = new GameObject(ModelName);
            model.transform.SetParent(root, false);
            // Rest positions are in model units, so this uniform scale converts the whole skeleton
            // and mesh to world size.
            model.transform.localScale = new Vector3(Rig.WorldScale, Rig.WorldScale, Rig.WorldScale);
            model.layer = layer;
            // Bones
            var bones = MakeSkeleton(model.transform, layer);

            // Vertex data
            var uvs = new List<Vector2>(total);
            // One entry per vertex, filled in the same order as md.verts.
            var weights = new BoneWeight[total];
            float paletteLen = Rig.Palette.Length;
            for (int i = 0; i < total; i++) {
                // A negative u means the vertex has no authored UV and gets a generated one
                // instead.
                if (md.uv[i].x >= 0f) {
                    uvs.Add(md.uv[i]);
                } else if (md.vmat[i] == Rig.MatSequin) {
                    var sv = md.verts[i];
                    // Planar projection: for vertex (0.5, 1.0, 0.2), u = (0.5 + 0.122) x 3.2 =
                    // 1.99 and v = 3.2; the sequin texture repeats, so values above 1 tile.
                    uvs.Add(new Vector2((sv.x + sv.z * 0.61f) * 3.2f, sv.y * 3.2f));
                } else {
                    // Points at the centre of the vertex's palette pixel: with 20 colours, index 3
                    // gives 3.5 / 20 = 0.175, inside that pixel's 0.15 to 0.2 span, so point
                    // filtering returns exactly that colour.
                    uvs.Add(new Vector2((md.color[i] + 0.5f) / paletteLen, 0.5f));
                }
                // A second bone blends in with the clamped weight; for example, weight2 0.3 gives
                // 0.7 and 0.3, and 1.4 is clamped to 1, which leaves weight0 at 0.
                if (md.bone2[i] >= 0) {
                    float w = Mathf.Clamp01(md.weight2[i]);
                    weights[i] = new BoneWeight {
                        boneIndex0 = md.bone[i], weight0 = 1f - w,
                        boneIndex1 = md.bone2[i], weight1 = w
                    };
                } else weights[i] = new BoneWeight { boneIndex0 = md.bone[i], weight0 = 1f };
            }

            // Mesh
            var mesh = new Mesh();
            mesh.name = sc ? "MJ_Body_SC" : "MJ_Body";
            mesh.hideFlags = HideFlags.HideAndDontSave;
            // 16-bit indices only reach 65535, so larger meshes switch to 32-bit indices.
            if (total > 60000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(md.verts);
            mesh.SetNormals(new List<Vector3>(md.normals));
            mesh.SetUVs(0, uvs);
            // Submesh order must match the material array order set on the renderer below.
            mesh.subMeshCount = 4;                 // palette / eyes / sequins / head
            mesh.SetTriangles(md.tris, 0);
            mesh.SetTriangles(md.glowTris, 1);
            mesh.SetTriangles(md.sparkTris, 2);
            mesh.SetTriangles(md.headTris, 3);
            mesh.boneWeights = weights;
            if (sc) scMesh = mesh; else bodyMesh = mesh;

            // Renderer
            var bodyGo = new GameObject(BodyName);
            bodyGo.transform.SetParent(model.transform, false);
            bodyGo.layer = layer;
            // Bind poses are taken while the bones are still at their rest pose, relative to the
            // body object, so the mesh is undeformed at rest.
            var bindPoses = new Matrix4x4[Rig.SkinBoneCount];
            for (int i = 0; i < Rig.SkinBoneCount; i++)
                bindPoses[i] = bones[i].worldToLocalMatrix * bodyGo.transform.localToWorldMatrix;
            mesh.bindposes = bindPoses;
            mesh.RecalculateBounds();
            // Built on the first model only and shared afterwards; building them here is what
            // makes dotMat exist before BuildMapDot.
            if (bodyMat == null) BuildMaterials();
            // The variant materials clone headMat, so they need BuildMaterials to have run first.
            if (sc && pinMat == null) BuildScMaterials();

            var smr = bodyGo.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            smr.rootBone = bones[Rig.Hips];
            smr.sharedMaterials = sc
                ? new[] { bodyMat, glowMat, pinMat, headMatSc }
                : new[] { bodyMat, glowMat, sequinMat, headMat };
            // Only the variant-1 model gets the grab point, offset slightly below and in front of
            // the right hand.
            if (sc) {
                var grab = new GameObject(GrabName) { layer = layer };
                grab.transform.SetParent(bones[Rig.RHand], false);
                grab.transform.localPosition = new Vector3(0f, -0.11f, 0.035f);
                grab.transform.localRotation = Quaternion.identity;
            }
            // Fixed bounds large enough for the animated poses, so the renderer does not recompute
            // them each frame.
            smr.localBounds = new Bounds(new Vector3(0f, 0.1f, 0f), new Vector3(3.0f, 3.2f, 3.0f));
            smr.updateWhenOffscreen = false;
            smr.shadowCastingMode = ShadowCastingMode.On;
            smr.receiveShadows = true;
            // Two bone influences per vertex, matching the at most two weights written above.
            smr.quality = SkinQuality.Bone2;

            // Gaze source
            var e = new GameObject("Eye");
            // Child of the root and not of a bone, so the gaze point stays at a fixed height and
            // does not follow the animated head.
            e.transform.SetParent(root, false);
            e.transform.localPosition = new Vector3(0f, 2.35f, 0.12f);
            e.layer = layer;
            eye = e.transform;
        }

        // Bones placed at their rest positions relative to their parents; the hair bone hangs off the head.
        static Transform[] MakeSkeleton(Transform model, int layer) {
            // The array has SkinBoneCount slots: the loop fills the first Rig.Count, and the hair
            // bone fills index HairBone.
            var bones = new Transform[Rig.SkinBoneCount];
            // Each parent index has to be lower than its child's, because bones[p] must already
            // exist when the child is parented to it.
            for (int i = 0; i < Rig.Count; i++) {
                var go = new GameObject(Rig.Names[i]);
                go.layer = layer;
                int p = Rig.Parent[i];
                go.transform.SetParent(p < 0 ? model : bones[p], false);
                // Rest positions are in model space and all rotations are identity, so the offset
                // to the parent is a subtraction: hips at (0,1,0) and spine at (0,1.3,0) give the
                // spine (0,0.3,0).
                go.transform.localPosition = p < 0
                    ? Rig.Rest[i]
                    : Rig.Rest[i] - Rig.Rest[p];
                go.transform.localRotation = Quaternion.identity;
                bones[i] = go.transform;
            }
            // The hair bone sits at HairPivot but moves with the head because it is parented to
            // it.
            var hair = new GameObject(HairName);
            hair.layer = layer;
            hair.transform.SetParent(bones[Rig.Head], false);
            hair.transform.localPosition = Rig.HairPivot - Rig.Rest[Rig.Head];
            hair.transform.localRotation = Quaternion.identity;
            bones[Rig.HairBone] = hair.transform;
            return bones;
        }

        // Clone with self-luminance where the shader supports albedo-driven emission.
        static Material SelfLit(Material src, float glow) {
            // Works on a copy, so the shared source material keeps its look on the real enemies.
            var m = new Material(src);
            m.name = src.name + "_Show";
            m.hideFlags = HideFlags.HideAndDontSave;
            // Shaders without this property keep their copy unchanged apart from validation.
            if (m.HasProperty("_AlbedoAffectEmissive"))
                SelfGlow(m, glow, Color.black);
            Validate(m);
            return m;
        }

        // Emission from the base colour when supported, otherwise from the given colour scaled by amount.
        internal static void SelfGlow(Material m, float amount, Color typical) {
            // Exposure weight 0 is set in both branches, before the emissive colour.
            SetF(m, 0f, "_EmissiveExposureWeight");
            // With albedo-driven emission, amount is a grey scale on the base colour, so 0.5 gives
            // (0.5, 0.5, 0.5); otherwise typical (1, 0.5, 0) at 2 gives emission (2, 1, 0).
            if (m.HasProperty("_AlbedoAffectEmissive")) {
                m.SetFloat("_AlbedoAffectEmissive", 1f);
                SetCol(m, new Color(amount, amount, amount, 1f), "_EmissiveColor");
            } else {
                SetCol(m, new Color(typical.r * amount, typical.g * amount, typical.b * amount, 1f), "_EmissiveColor");
            }
        }

        /// <summary>
        /// The root, the skeleton and the renderer of one puppet, so callers can pose the bones
        /// directly.
        /// </summary>
        internal sealed class Puppet { public Transform model; public Transform[] bones; public SkinnedMeshRenderer skin; }

        /// <summary>
        /// Always builds the main-enemy look.
        /// </summary>
        internal static Puppet BuildPuppet(Transform parent, int layer, float glow) {
            return BuildPuppet(parent, layer, glow, false);
        }

        /// <summary>
        /// Returns null until a successful Build has stored bodyMesh and bodyMat.
        /// </summary>
        internal static Puppet BuildPuppet(Transform parent, int layer, float glow, bool sc) {
            // A request for the variant look quietly falls back to the main look when any of its
            // assets is missing.
            if (sc && (scMesh == null || pinMat == null || headMatSc == null)) sc = false;
            if (bodyMesh == null || bodyMat == null) return null;
            Material[] mats;
            if (sc) {
                // The glow value only counts on the first call per variant, because the material
                // set is cached and reused afterwards.
                if (showMatsSc == null) showMatsSc = new[] { SelfLit(bodyMat, glow), SelfLit(glowMat, glow), SelfLit(pinMat, glow), SelfLit(headMatSc, glow) };
                mats = showMatsSc;
            } else {
                // The sequin material glows 1.6 times stronger than the other three; for example,
                // glow 0.5 gives 0.8.
                if (showMats == null) showMats = new[] { SelfLit(bodyMat, glow), SelfLit(glowMat, glow), SelfLit(sequinMat, glow * 1.6f), SelfLit(headMat, glow) };
                mats = showMats;
            }
            // Shares the mesh and materials with the other puppets but gets its own skeleton, so
            // each puppet can be posed on its own.
            var go = new GameObject("MJ_Performer");
            go.transform.SetParent(parent, false);
            go.layer = layer;
            var p = new Puppet();
            p.model = go.transform;
            p.bones = MakeSkeleton(go.transform, layer);
            var body = new GameObject(BodyName);
            body.transform.SetParent(go.transform, false);
            body.layer = layer;
            var smr = body.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = sc ? scMesh : bodyMesh;
            smr.bones = p.bones;
            smr.rootBone = p.bones[Rig.Hips];
            smr.sharedMaterials = mats;
            smr.localBounds = new Bounds(new Vector3(0f, 0.1f, 0f), new Vector3(3.4f, 3.6f, 3.4f));
            smr.updateWhenOffscreen = false;
            // Unlike the enemy body, puppets neither cast nor receive shadows.
            smr.shadowCastingMode = ShadowCastingMode.Off;
            smr.receiveShadows = false;
            smr.quality = SkinQuality.Bone2;
            p.skin = smr;
            return p;
        }

        // First shader found among the names, or null.
        internal static Shader FindShader(params string[] names) {
            // Names are tried in the order given, so an earlier name wins when several shaders
            // exist.
            foreach (var n in names) { var s = Shader.Find(n); if (s != null) return s; }
            return null;
        }

        static void BuildMaterials() {
            // Palette as a texture with one pixel per colour and point filtering: exact colours for vertex indexing.
            int n = Rig.Palette.Length;
            // One pixel per palette entry, matching the centred UVs computed in BuildModel.
            paletteTex = new Texture2D(n, 1, TextureFormat.RGBA32, false);
            paletteTex.name = "MJ_Palette";
            paletteTex.hideFlags = HideFlags.HideAndDontSave;
            paletteTex.filterMode = FilterMode.Point;
            paletteTex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[n];
            for (int i = 0; i < n; i++) px[i] = new Color(Rig.Palette[i][0], Rig.Palette[i][1], Rig.Palette[i][2], 1f);
            paletteTex.SetPixels(px);
            paletteTex.Apply(false, false);

            // HDRP/Lit with its defaults, validated like the stock enemies.
            Shader hdrp = FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
            // This exception aborts Build, so no prefab is made when no shader is found.
            if (hdrp == null) throw new Exception("No usable shader found (HDRP/Lit missing).");

            bodyMat = new Material(hdrp);
            bodyMat.name = "MJ_Body";
            bodyMat.hideFlags = HideFlags.HideAndDontSave;
            SetTex(bodyMat, paletteTex, "_BaseColorMap", "_MainTex");
            SetCol(bodyMat, Color.white, "_BaseColor", "_Color");
            SetF(bodyMat, 0.22f, "_Smoothness", "_Glossiness");
            SetF(bodyMat, 0f, "_Metallic");
            Validate(bodyMat);

            var eyeRgb = Rig.Palette[Rig.CEye];
            var iris = new Color(eyeRgb[0], eyeRgb[1], eyeRgb[2], 1f);
            glowMat = new Material(hdrp);
            glowMat.name = "MJ_Eyes";
            glowMat.hideFlags = HideFlags.HideAndDontSave;
            // With the imported head, the eye submesh samples the head atlas; otherwise it is a
            // flat colour from the palette entry at CEye.
            if (headTex != null && Rig.ImportedHead != null) {
                SetTex(glowMat, headTex, "_BaseColorMap", "_MainTex");
                SetCol(glowMat, Color.white, "_BaseColor", "_Color");
            } else {
                SetCol(glowMat, iris, "_BaseColor", "_Color");
            }
            SetF(glowMat, 0.6f, "_Smoothness", "_Glossiness");
            // The emission keyword is on while the emissive colour stays black, so the eyes start
            // unlit and can glow by changing only the colour.
            SetF(glowMat, 0f, "_EmissiveExposureWeight");
            SetCol(glowMat, Color.black, "_EmissiveColor", "_EmissionColor");
            glowMat.EnableKeyword("_EMISSION");
            Validate(glowMat);

            // Sequins: noise on black; point filtered so the sparkle dots stay crisp
            sequinTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            sequinTex.name = "MJ_Sequins";
            sequinTex.hideFlags = HideFlags.HideAndDontSave;
            sequinTex.filterMode = FilterMode.Point;
            sequinTex.wrapMode = TextureWrapMode.Repeat;
            // A fixed seed makes the sequin pattern the same on every run and every client.
            var rng = new System.Random(1983);
            var sq = new Color[64 * 64];
            for (int i = 0; i < sq.Length; i++) {
                double r = rng.NextDouble();
                // About 9% of pixels are bright (0.75 to 1.0), about 9% medium (0.22 to 0.37) and
                // the other 82% nearly black (0.018 to 0.038).
                float v = r > 0.91 ? 0.75f + 0.25f * (float)rng.NextDouble() :
                          r > 0.82 ? 0.22f + 0.15f * (float)rng.NextDouble() :
                                     0.018f + 0.02f * (float)rng.NextDouble();
                // Blue is scaled by 1.04, so each dot is a little cooler than grey.
                sq[i] = new Color(v, v, v * 1.04f, 1f);
            }
            sequinTex.SetPixels(sq);
            sequinTex.Apply(false, false);

            sequinMat = new Material(hdrp);
            sequinMat.name = "MJ_Sequins";
            sequinMat.hideFlags = HideFlags.HideAndDontSave;
            SetTex(sequinMat, sequinTex, "_BaseColorMap", "_MainTex");
            SetCol(sequinMat, Color.white, "_BaseColor", "_Color");
            SetF(sequinMat, 0.72f, "_Smoothness", "_Glossiness");
            SetF(sequinMat, 0.35f, "_Metallic");
            Validate(sequinMat);

            headMat = new Material(hdrp);
            headMat.name = "MJ_Head";
            headMat.hideFlags = HideFlags.HideAndDontSave;
            if (headTex != null) SetTex(headMat, headTex, "_BaseColorMap", "_MainTex");
            SetCol(headMat, Color.white, "_BaseColor", "_Color");
            SetF(headMat, 0.28f, "_Smoothness", "_Glossiness");
            SetF(headMat, 0f, "_Metallic");
            Validate(headMat);

            // The map dot stays visible because of its strong emissive red, not because of the
            // lighting.
            dotMat = new Material(hdrp);   // emissive red
            dotMat.name = "MJ_MapDot";
            dotMat.hideFlags = HideFlags.HideAndDontSave;
            SetCol(dotMat, new Color(0.8f, 0.05f, 0.05f, 1f), "_BaseColor", "_Color");
            SetF(dotMat, 0f, "_EmissiveExposureWeight");
            SetCol(dotMat, new Color(1.6f, 0.08f, 0.08f, 1f), "_EmissiveColor", "_EmissionColor");
            dotMat.EnableKeyword("_EMISSION");
            Validate(dotMat);
        }

        // Smooth Criminal only: pinstripe suit fabric and its own head material.
        static void BuildScMaterials() {
            // Assumes BuildMaterials already found a shader; it looks the shaders up again by the
            // same names.
            var hdrp = FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
            // Built with mipmaps, unlike the point-filtered textures, because it is sampled with
            // trilinear filtering.
            pinTex = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            pinTex.name = "MJ_Pinstripe";
            pinTex.hideFlags = HideFlags.HideAndDontSave;
            pinTex.filterMode = FilterMode.Trilinear;
            pinTex.anisoLevel = 4;
            pinTex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[64 * 64];
            var r = new System.Random(1988);
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                float n = 0.985f + 0.03f * (float)r.NextDouble();            // wool mottle
                // Columns 0, 4, 8 and so on are stripes, which gives 16 stripes across the
                // 64-pixel width.
                var c = (x % 4 == 0) ? new Color(0.60f, 0.62f, 0.68f, 1f)    // stripe, blue-grey
                                     : new Color(0.92f, 0.92f, 0.90f, 1f);   // body, off-white
                // Each pixel is scaled by a random factor between 0.985 and 1.015, a slight mottle
                // that keeps the stripes visible.
                px[y * 64 + x] = c * n;
            }
            pinTex.SetPixels(px);
            // Builds the mipmaps and then drops the CPU-side pixel copy.
            pinTex.Apply(true, true);

            pinMat = new Material(hdrp);
            pinMat.name = "MJ_Pinstripe";
            pinMat.hideFlags = HideFlags.HideAndDontSave;
            SetTex(pinMat, pinTex, "_BaseColorMap", "_MainTex");
            SetCol(pinMat, Color.white, "_BaseColor", "_Color");
            SetF(pinMat, 0.3f, "_Smoothness", "_Glossiness");
            SetF(pinMat, 0f, "_Metallic");
            Validate(pinMat);

            // Copies the regular head's settings, then swaps in the variant's atlas when one was
            // loaded.
            headMatSc = new Material(headMat);
            headMatSc.name = "MJ_Head_SC";
            headMatSc.hideFlags = HideFlags.HideAndDontSave;
            if (headTexSc != null) SetTex(headMatSc, headTexSc, "_BaseColorMap", "_MainTex");
            Validate(headMatSc);
        }

        /// <summary>
        /// Properties the shader lacks are skipped, so passing both the HDRP and the Standard name
        /// lets one call work under either shader.
        /// </summary>
        internal static void SetTex(Material m, Texture t, params string[] props) {
            foreach (var p in props) if (m.HasProperty(p)) m.SetTexture(p, t);
        }
        internal static void SetCol(Material m, Color c, params string[] props) {
            foreach (var p in props) if (m.HasProperty(p)) m.SetColor(p, c);
        }
        internal static void SetF(Material m, float v, params string[] props) {
            foreach (var p in props) if (m.HasProperty(p)) m.SetFloat(p, v);
        }

        internal static void Validate(Material m) {
            try {
                // Looked up by reflection, so without the HDRP assembly the type is null and
                // validation does nothing; any error while calling is ignored.
                var t = System.Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime");
                var mi = t?.GetMethod("ValidateMaterial", BindingFlags.Public | BindingFlags.Static,
                                      null, new System.Type[] { typeof(Material) }, null);
                mi?.Invoke(null, new object[] { m });
            } catch (Exception) {}
        }

        /// <summary>
        /// Marker for the map view: a red disc 0.6 units above the root, on the map radar layer.
        /// </summary>
        static void BuildMapDot(Transform root) {
            var go = new GameObject("MapDot");
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            go.layer = Layer("MapRadar", 14);
            TrySetTag(go, "DoNotSet");

            // Flat disc, seen from above by the map camera.
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            verts.Add(new Vector3(0f, 0f, 0f)); norms.Add(Vector3.up);    // centre
            // 14 ring vertices plus the centre make 15 vertices and 14 triangles, with radius
            // 0.55.
            const int ring = 14;
            for (int i = 0; i < ring; i++) {
                float a = 2f * Mathf.PI * i / ring;
                verts.Add(new Vector3(Mathf.Cos(a) * 0.55f, 0f, Mathf.Sin(a) * 0.55f));
                norms.Add(Vector3.up);
            }
            for (int i = 0; i < ring; i++) {
                // The modulo closes the ring: for i = 13, b wraps back to vertex 1.
                int a = 1 + i, b = 1 + (i + 1) % ring;
                // Centre, next, current runs clockwise when seen from above, which is Unity's
                // front face, so the disc shows to a camera looking down.
                tris.Add(0); tris.Add(b); tris.Add(a);
            }

            var m = new Mesh();
            m.name = "MJ_MapDot";
            m.hideFlags = HideFlags.HideAndDontSave;
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            // dotMat is created in BuildMaterials, which has to have run before this method.
            mr.sharedMaterial = dotMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
    }
}
