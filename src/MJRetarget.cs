/*
 * Builds a standalone mirror of a skinned character. It gathers the bind pose of every bone used
 * by the source renderers and passes names, parents and poses to RetargetCore.Analyze. It then
 * creates one flat level of bone objects under a new root, plus new skinned renderers that share
 * the source meshes but use copied materials. Build must succeed before anything else is used.
 * Apply then solves through the core and writes the results onto the mirror bones, and HeadFrame
 * and HipsNow read the same solved arrays, so they reflect the last Apply.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalmeNex
{
    // Wrapper around RetargetCore: builds a copy of a character's skeleton with its meshes
    // and poses that copy from the core each frame.
    internal sealed class MJRetarget
    {
        public Transform root;                 // mirror root; Apply writes every bone
        /// <summary>
        /// One new renderer per accepted source renderer, in source order.
        /// </summary>
        public readonly List<SkinnedMeshRenderer> skins = new List<SkinnedMeshRenderer>();
        public Vector3 headTop;                // height above the source origin
        /// <summary>
        /// Head radius from MeasureHead: within 0.05–0.4 when measured from vertices, 0.06–0.3 from
        /// bounds, and 0.11 only when there is no main mesh.
        /// </summary>
        public float headRadius;
        /// <summary>
        /// Log summary: bone count, core description, mesh counts and head size on success, or the
        /// reason for failure.
        /// </summary>
        public string report = "";
        /// <summary>
        /// Set in Make by Analyze; Apply, HeadFrame and HipsNow rely on a successful Build having
        /// set it.
        /// </summary>
        private RetargetCore core;
        /// <summary>
        /// Mirror bones, indexed like the core's arrays, in order of first appearance across the
        /// source renderers.
        /// </summary>
        private Transform[] bones;
        // Source material -> its stage copy.
        private readonly Dictionary<Material, Material> matMap = new Dictionary<Material, Material>();

        // Copies all skinned meshes of an entity onto one new skeleton.
        // Null when the skeleton is not understood or the copy fails.
        public static MJRetarget Build(IList<SkinnedMeshRenderer> smrs, Transform srcRoot,
            Material forcedMaterial, float glow, bool withAttachments, Transform parent, string name)
        {
            MJRetarget c = new MJRetarget();
            try
            {
                if (!c.Make(smrs, srcRoot, forcedMaterial, glow, withAttachments, parent, name))
                {
                    // Objects and material copies made before the failure are destroyed, so a
                    // rejected build leaves nothing behind.
                    if (c.root != null) Object.Destroy(c.root.gameObject);
                    foreach (Material m in c.matMap.Values) Object.Destroy(m);
                    Plugin.Log.LogWarning("No stage copy of " + name + ": " + c.report);
                    return null;
                }
                Plugin.Log.LogInfo("Stage copy of " + name + ": " + c.report);
                return c;
            }
            catch (System.Exception e)
            {
                // The same cleanup runs when a step throws partway, for example inside Analyze or
                // while copying materials.
                if (c.root != null) Object.Destroy(c.root.gameObject);
                foreach (Material m in c.matMap.Values) Object.Destroy(m);
                Plugin.Log.LogWarning("Stage copy of " + name + " failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// Returns false with report set when the core rejects the skeleton or no renderer can be
        /// copied; root may already exist then, and Build destroys it.
        /// </summary>
        private bool Make(IList<SkinnedMeshRenderer> smrs, Transform srcRoot, Material forcedMaterial,
            float glow, bool withAttachments, Transform parentT, string name)
        {
            List<Transform> srcBones = new List<Transform>();
            Dictionary<Transform, int> index = new Dictionary<Transform, int>();
            List<Matrix4x4> fromBind = new List<Matrix4x4>();
            // All poses are expressed in the source root's local space, so the result does not
            // depend on where the source stands in the world.
            Matrix4x4 toRoot = srcRoot.worldToLocalMatrix;
            foreach (SkinnedMeshRenderer smr in smrs)
            {
                if (smr == null || smr.sharedMesh == null) continue;
                Transform[] bs = smr.bones;
                Matrix4x4[] bp = smr.sharedMesh.bindposes;
                // Renderers whose bone and bind-pose counts differ are skipped, since bind poses
                // could then not be paired with bones.
                if (bs == null || bp == null || bs.Length == 0 || bp.Length != bs.Length) continue;
                Matrix4x4 m = toRoot * smr.transform.localToWorldMatrix;
                for (int i = 0; i < bs.Length; i++)
                {
                    // A bone shared by several renderers is recorded once, with the bind pose from
                    // the first renderer that lists it.
                    if (bs[i] == null || index.ContainsKey(bs[i])) continue;
                    index[bs[i]] = srcBones.Count;
                    srcBones.Add(bs[i]);
                    // The inverse bind pose maps bone space to mesh space, and m maps mesh space
                    // to root space, so the product is the bone's rest transform in root space.
                    fromBind.Add(m * bp[i].inverse);
                }
            }
            int count = srcBones.Count;
            int[] parents = new int[count];
            string[] names = new string[count];
            Vector3[] pos = new Vector3[count];
            Quaternion[] rot = new Quaternion[count];
            Vector3[] sc = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                parents[i] = -1;
                // The parent is the nearest ancestor that is itself a collected bone; transforms
                // in between are skipped, and a bone with no such ancestor keeps -1.
                for (Transform p = srcBones[i].parent; p != null; p = p.parent)
                {
                    int pi;
                    if (index.TryGetValue(p, out pi)) { parents[i] = pi; break; }
                }
                names[i] = srcBones[i].name;
                RetargetCore.Decompose(fromBind[i], out pos[i], out rot[i], out sc[i]);
            }
            // SoleLevel gives the core the lowest point of the body, or NaN when no renderer has a
            // mesh.
            core = RetargetCore.Analyze(names, parents, pos, rot, SoleLevel(smrs, toRoot));
            if (!core.Ok)
            {
                report = core.error ?? "skeleton not understood";
                return false;
            }
            float scale = core.scale;

            // The mirror skeleton, one flat level under the root, in the core's rest pose.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parentT, false);
            root = go.transform;
            bones = new Transform[count];
            // Every bone sits directly under root, so each local pose is a root-space pose and
            // Apply can write the core's results without walking parents. Scale is the source bone
            // scale times core.scale.
            for (int i = 0; i < count; i++)
            {
                GameObject gb = new GameObject(names[i]);
                gb.transform.SetParent(root, false);
                gb.transform.localPosition = core.restPos[i];
                gb.transform.localRotation = core.restRot[i];
                gb.transform.localScale = sc[i] * scale;
                bones[i] = gb.transform;
            }

            int made = 0;
            foreach (SkinnedMeshRenderer old in smrs)
            {
                if (old == null || old.sharedMesh == null) continue;
                Transform[] bs = old.bones;
                if (bs == null || old.sharedMesh.bindposes.Length != bs.Length) continue;
                Transform[] binds = new Transform[bs.Length];
                for (int i = 0; i < bs.Length; i++)
                {
                    int k;
                    // Null bones, or bones missing from the index, are bound to the hips so every
                    // vertex still follows some mirror bone.
                    binds[i] = (bs[i] != null && index.TryGetValue(bs[i], out k)) ? bones[k] : bones[core.hips];
                }
                GameObject skinGo = new GameObject(old.name);
                skinGo.transform.SetParent(root, false);
                SkinnedMeshRenderer newer = skinGo.AddComponent<SkinnedMeshRenderer>();
                // The mesh is shared, not duplicated; only the materials are copied.
                newer.sharedMesh = old.sharedMesh;
                newer.bones = binds;
                newer.rootBone = bones[core.hips];
                newer.sharedMaterials = Materials(old.sharedMaterials, forcedMaterial, glow, matMap);
                // Bounds are recomputed every frame, so culling does not hide the mirror when its
                // bones move outside the mesh's stored bounds.
                newer.updateWhenOffscreen = true;
                newer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                newer.receiveShadows = false;
                newer.quality = old.quality;
                skins.Add(newer);
                try
                {
                    // Blend shape weights are copied once; if this throws, the failure is ignored
                    // and the remaining weights are left unset.
                    for (int i = 0; i < old.sharedMesh.blendShapeCount; i++)
                        newer.SetBlendShapeWeight(i, old.GetBlendShapeWeight(i));
                }
                catch (System.Exception) { }
                made++;
            }
            if (made == 0) { report = "no meshes"; return false; }

            // Rigid mesh parts under the bones go along too, kept at their pose relative to
            // their nearest bone.
            int extra = 0;
            if (withAttachments)
            {
                // Inactive children are included in the search, but renderers that are disabled or
                // lack a mesh are skipped.
                foreach (MeshRenderer mr in srcRoot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null || !mr.enabled) continue;
                    int p = -1;
                    // Walks up to the nearest ancestor that is a collected bone; parts with no
                    // such ancestor are left out.
                    for (Transform t = mr.transform.parent; t != null && p < 0; t = t.parent)
                    {
                        int pi;
                        if (index.TryGetValue(t, out pi)) p = pi;
                    }
                    if (p < 0) continue;
                    Vector3 ap, asc;
                    Quaternion arot;
                    // The offset uses the current pose of the source bone and part, not a bind
                    // pose, and stays fixed under the mirror bone from then on.
                    RetargetCore.Decompose(srcBones[p].worldToLocalMatrix * mr.transform.localToWorldMatrix,
                        out ap, out arot, out asc);
                    GameObject g = new GameObject(mr.name);
                    g.transform.SetParent(bones[p], false);
                    g.transform.localPosition = ap;
                    g.transform.localRotation = arot;
                    g.transform.localScale = asc;
                    g.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer r = g.AddComponent<MeshRenderer>();
                    // Attached parts never take the forced material; they get copies of their own
                    // materials, shared through the same cache.
                    r.sharedMaterials = Materials(mr.sharedMaterials, null, glow, matMap);
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    extra++;
                }
            }
            // Head measurement uses only the first renderer in the list.
            MeasureHead(smrs[0], srcRoot, index, parents, pos);
            report = count + " bones, " + core.Describe(names) + ", meshes " + made
                + (extra > 0 ? ", attached parts " + extra : "")
                + ", head top " + headTop.ToString("0.00") + " r " + headRadius.ToString("0.000");
            return true;
        }

        // Lowest point the source body reaches, in the source root's space.
        private static float SoleLevel(IList<SkinnedMeshRenderer> smrs, Matrix4x4 toRoot)
        {
            float sole = float.MaxValue;
            foreach (SkinnedMeshRenderer smr in smrs)
            {
                if (smr == null || smr.sharedMesh == null) continue;
                Matrix4x4 m = toRoot * smr.transform.localToWorldMatrix;
                Mesh mesh = smr.sharedMesh;
                bool used = false;
                try
                {
                    // A readable mesh gives the exact lowest vertex; otherwise the eight corners
                    // of the mesh bounds are used, which can lie below the real sole.
                    if (mesh.isReadable)
                    {
                        foreach (Vector3 v in mesh.vertices) sole = Mathf.Min(sole, m.MultiplyPoint3x4(v).y);
                        used = true;
                    }
                }
                catch (System.Exception) { }
                if (used) continue;
                Bounds b = mesh.bounds;
                // Each bit of i picks the sign on one axis: i = 5 gives (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    sole = Mathf.Min(sole, m.MultiplyPoint3x4(p).y);
                }
            }
            // NaN signals that no renderer contributed a point.
            return sole != float.MaxValue ? sole : float.NaN;
        }

        // Top of the head and head radius from the vertices weighted to the head. Falls back
        // to the mesh bounds and then to fixed proportions.
        private void MeasureHead(SkinnedMeshRenderer main, Transform srcRoot, Dictionary<Transform, int> index,
            int[] parents, Vector3[] pos)
        {
            float scale = core.scale;
            Vector3 org = core.origin;
            // Without a head bone, the hips serve as the centre and only the bounds path below can
            // run.
            int headIdx = core.head >= 0 ? core.head : core.hips;
            // Positions are moved into the core's frame by subtracting core.origin and multiplying
            // by core.scale.
            Vector3 headCenter = (pos[headIdx] - org) * scale;
            headTop = headCenter + new Vector3(0f, 0.2f, 0f);              // safety net
            headRadius = 0.11f;
            if (main == null || main.sharedMesh == null)
                return;
            Matrix4x4 toRoot = srcRoot.worldToLocalMatrix * main.transform.localToWorldMatrix;
            Mesh mesh = main.sharedMesh;
            if (core.head >= 0 && mesh.isReadable)
            {
                try
                {
                    // Marks each renderer bone that is the head or lies below it, by walking the
                    // parent chain up from the bone.
                    bool[] infHead = new bool[main.bones.Length];
                    for (int bi = 0; bi < main.bones.Length; bi++)
                    {
                        int k;
                        if (main.bones[bi] == null || !index.TryGetValue(main.bones[bi], out k)) continue;
                        for (int p = k; p >= 0; p = parents[p])
                            if (p == core.head) { infHead[bi] = true; break; }
                    }
                    Vector3[] vs = mesh.vertices;
                    BoneWeight[] ws = mesh.boneWeights;
                    if (ws != null && ws.Length == vs.Length)
                    {
                        float top = float.MinValue;
                        List<Vector3> hv = new List<Vector3>();
                        for (int i = 0; i < vs.Length; i++)
                        {
                            BoneWeight w = ws[i];
                            // A vertex counts as head when its first listed influence is one of
                            // those bones with weight of at least 0.5.
                            if (w.boneIndex0 < 0 || w.boneIndex0 >= infHead.Length
                                || !infHead[w.boneIndex0] || w.weight0 < 0.5f) continue;
                            Vector3 p = (toRoot.MultiplyPoint3x4(vs[i]) - org) * scale;
                            hv.Add(p);
                            top = Mathf.Max(top, p.y);
                        }
                        // More than 20 such vertices, reaching above the head bone, are needed for
                        // this measure; otherwise the bounds fallback runs.
                        if (hv.Count > 20 && top > headCenter.y)
                        {
                            float span = top - headCenter.y;
                            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                            Vector3 crownPos = Vector3.zero;
                            int crownN = 0;
                            foreach (Vector3 p in hv)
                            {
                                // Width comes from the upper 55% of the span and the crown from
                                // the top 15%. With head centre 1.5 and top 1.7, width uses y ≥
                                // 1.61 and the crown uses y > 1.67.
                                if (p.y < top - span * 0.55f) continue;
                                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
                                if (p.y > top - span * 0.15f) { crownPos += p; crownN++; }
                            }
                            crownPos = crownN > 0 ? crownPos / crownN : headCenter;
                            headTop = new Vector3(crownPos.x, top, crownPos.z);
                            // A quarter of the summed x and z widths is their mean half-width:
                            // widths 0.2 and 0.24 give 0.11.
                            headRadius = Mathf.Clamp(0.25f * ((maxX - minX) + (maxZ - minZ)), 0.05f, 0.4f);
                            return;
                        }
                    }
                }
                catch (System.Exception) { }
            }
            // Fallback: the top of the mesh bounds, moved into the same frame, sets the span above
            // the head centre.
            Bounds b = mesh.bounds;
            float yMax = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                yMax = Mathf.Max(yMax, ((toRoot.MultiplyPoint3x4(p) - org) * scale).y);
            }
            // The span is kept within 0.08–0.8; a span of 0.25 gives a radius of 0.105.
            float boundsSpan = Mathf.Clamp(yMax - headCenter.y, 0.08f, 0.8f);
            headTop = new Vector3(headCenter.x, headCenter.y + boundsSpan, headCenter.z + 0.02f);
            headRadius = Mathf.Clamp(boundsSpan * 0.42f, 0.06f, 0.3f);
        }

        /// <summary>
        /// Returns one entry per source slot, each replaced by a copy. Through the cache, a
        /// material used by several slots or renderers is copied once, and every copy lands in
        /// matMap for cleanup. With forced set, every slot gets forced's copy; null slots stay
        /// null, and a null source array gives an empty array.
        /// </summary>
        private static Material[] Materials(Material[] src, Material forced, float glow,
            Dictionary<Material, Material> cache)
        {
            Material[] mats = new Material[src != null ? src.Length : 0];
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = forced != null ? forced : src[i];
                if (m == null) continue;
                Material copy;
                if (!cache.TryGetValue(m, out copy))
                {
                    copy = new Material(m);
                    copy.name = m.name + "_Stage";
                    // Copies are created at runtime and kept out of the scene and saving; Build
                    // destroys them with the root when the copy fails.
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    if (glow > 0f)
                    {
                        // The glow colour is 60% of the base colour, taken from _BaseColor in
                        // linear space when present, otherwise mid grey.
                        Color baseCol = new Color(0.5f, 0.5f, 0.5f, 1f);
                        try { if (copy.HasProperty("_BaseColor")) baseCol = copy.GetColor("_BaseColor").linear; }
                        catch (System.Exception) { }
                        MJAssets.SelfGlow(copy, glow, baseCol * 0.6f);
                        MJAssets.Validate(copy);
                    }
                    cache[m] = copy;
                }
                mats[i] = copy;
            }
            return mats;
        }

        /// <summary>
        /// Solves through the core with the given pose arrays, then copies each solved position and
        /// rotation to the mirror bone with the same index; the rotation is the core's D applied
        /// over the rest rotation. Needs a successful Build, since core and bones are unset
        /// otherwise.
        /// </summary>
        public void Apply(Vector3[] fkPos, Quaternion[] fkRot)
        {
            core.Solve(fkPos, fkRot);
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = core.P[i];
                bones[i].localRotation = core.D[i] * core.restRot[i];
            }
        }

        // Head position and orientation for the follow cameras.
        public void HeadFrame(out Vector3 pos, out Quaternion rot)
        {
            // Falls back to the hips without a head bone. The rest offset from that bone to
            // headTop is rotated by its current rotation and added to its position; with D as
            // identity, the result is P + headTop - restPos.
            int h = core.head >= 0 ? core.head : core.hips;
            rot = core.D[h];
            pos = core.P[h] + core.D[h] * (headTop - core.restPos[h]);
        }

        /// <summary>
        /// Hips position from the most recent Apply, in the root's local space.
        /// </summary>
        public Vector3 HipsNow { get { return core.P[core.hips]; } }

        /// <summary>
        /// Toggles the whole mirror only when the state changes, and does nothing before a root
        /// exists.
        /// </summary>
        public void SetVisible(bool on)
        {
            if (root != null && root.gameObject.activeSelf != on)
                root.gameObject.SetActive(on);
        }
    }
}
