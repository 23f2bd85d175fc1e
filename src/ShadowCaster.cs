/*
 * Casts the shadows of skinned and rigid meshes from a point light on to the flat sheet of a
 * ShadowMask. Meshes are added once, with skinning weights packed per vertex. Snapshot then stores
 * each bone's or transform's matrix for the frame in the sheet's space, along with the bones' mean
 * depth. Draw later skins and projects every vertex with those stored numbers and rasterises each
 * triangle whose three corners all project. CastWith replaces Snapshot for one part whose bone
 * matrices the caller supplies.
 */
using System.Collections.Generic;
using UnityEngine;
namespace JalmeNex
{
    internal sealed class ShadowCaster
    {
        /// <summary>
        /// One added mesh. With bind set it is skinned and uses one 3x4 block of m per bind pose;
        /// with bind null it is rigid, follows single and uses the first block. fx, fy and ok are
        /// refilled by every Draw.
        /// </summary>
        sealed class Part
        {
            public Transform single;        // null: a deforming mesh
            public Transform[] bones;       // the renderer's bones
            public Matrix4x4[] bind;
            public Vector3[] v;             // positions in binding pose
            public int[] wFrom;             // per vertex, first entry in wBone/wAmt (one extra at the end)
            public int[] wBone;             // bone indices
            public float[] wAmt, fx, fy;
            public bool[] ok;
            public int[] tris;
            public float[] m;               // world_to_sheet * bone_world * bind_pose, 3x4 each
            /// <summary>
            /// Set by Snapshot or CastWith; Draw(mask, ...) passes over a part with this set.
            /// </summary>
            public bool skip;
        }
        readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Mean sheet-space z of the bones seen by the last Snapshot or CastWith, used only when
        /// level &gt; 0.
        /// </summary>
        float depth;

        public int Count => parts.Count;
        public int Vertices { get { int n = 0; foreach (var p in parts) n += p.v.Length; return n; } }
        public int Triangles { get { int n = 0; foreach (var p in parts) n += p.tris.Length / 3; return n; } }

        // The mesh's own buffers. cell > 0 first merges the vertices that share
        // a grid cell of that size and a dominant bone, and drops the triangles
        // that collapse.
        public bool AddSkinned(Vector3[] v, BoneWeight[] bw, int[] tris, Matrix4x4[] bind, Transform[] bones, float cell)
        {
            if (v == null || bw == null || tris == null || bind == null || bw.Length != v.Length
                || v.Length == 0 || tris.Length < 3) return false;
            // Simplify replaces the three arrays through ref, so the overload below receives the
            // reduced mesh with the same bind poses and bones.
            if (cell > 0) Simplify(ref v, ref bw, ref tris, cell);
            return AddSkinned(v, bw, tris, bind, bones);
        }

        static void Simplify(ref Vector3[] v, ref BoneWeight[] bw, ref int[] tris, float cell)
        {
            int n = v.Length;
            var remap = new int[n];
            var map = new Dictionary<long, int>(n);
            var nv = new List<Vector3>(n / 2);
            var nbw = new List<BoneWeight>(n / 2);
            float inv = 1 / cell;
            for (int i = 0; i < n; i++)
            {
                var b = bw[i];
                // The dominant bone has the largest weight; the strict comparisons let a tie keep
                // the earlier slot.
                int bone = b.boneIndex0; float wgt = b.weight0;
                if (b.weight1 > wgt) { bone = b.boneIndex1; wgt = b.weight1; }
                if (b.weight2 > wgt) { bone = b.boneIndex2; wgt = b.weight2; }
                if (b.weight3 > wgt) { bone = b.boneIndex3; wgt = b.weight3; }
                // The key packs the low 16 bits of each cell index and the low 15 of the bone, so
                // vertices merge only when all four match. With cell 0.1, x values 0.03 and 0.07
                // both floor to 0, while -0.03 floors to -1.
                long a = ((long)Mathf.FloorToInt(v[i].x * inv) & 0xffff)
                       | (((long)Mathf.FloorToInt(v[i].y * inv) & 0xffff) << 16)
                       | (((long)Mathf.FloorToInt(v[i].z * inv) & 0xffff) << 32)
                       | (((long)bone & 0x7fff) << 48);
                // The first vertex to reach a key gives the merged vertex its position and
                // weights; later ones only remap to it.
                if (!map.TryGetValue(a, out int s)) { s = nv.Count; map[a] = s; nv.Add(v[i]); nbw.Add(b); }
                remap[i] = s;
            }
            var nt = new List<int>(tris.Length / 2);
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = remap[tris[t]], b = remap[tris[t + 1]], c = remap[tris[t + 2]];
                if (a == b || b == c || a == c) continue;
                nt.Add(a); nt.Add(b); nt.Add(c);
            }
            v = nv.ToArray(); bw = nbw.ToArray(); tris = nt.ToArray();
        }

        public bool AddSkinned(Vector3[] v, BoneWeight[] bw, int[] tris, Matrix4x4[] bind, Transform[] bones)
        {
            if (v == null || bw == null || tris == null || bind == null || bw.Length != v.Length
                || v.Length == 0 || tris.Length < 3) return false;
            int nb = bind.Length;
            var p = new Part { bones = bones, bind = bind, v = v, tris = tris, m = new float[nb * 12] };
            // wFrom has one extra entry so vertex i's weights are always the range wFrom[i] to
            // wFrom[i + 1], the last vertex included.
            p.wFrom = new int[v.Length + 1];
            var wb = new List<int>(v.Length * 2); var wa = new List<float>(v.Length * 2);
            for (int i = 0; i < v.Length; i++)
            {
                p.wFrom[i] = wb.Count;
                var w = bw[i];
                float sum = 0; int k0 = wb.Count;
                Take(w.boneIndex0, w.weight0, nb, wb, wa, ref sum);
                Take(w.boneIndex1, w.weight1, nb, wb, wa, ref sum);
                Take(w.boneIndex2, w.weight2, nb, wb, wa, ref sum);
                Take(w.boneIndex3, w.weight3, nb, wb, wa, ref sum);
                // For weights .6, .3, .005 and 0, Take keeps the first two, the sum is .9, and
                // they become about .667 and .333. A vertex with nothing kept gets an empty range,
                // which Draw leaves unprojected.
                if (sum > 0 && System.Math.Abs(sum - 1) > 1e-4f)
                    for (int k = k0; k < wa.Count; k++) wa[k] /= sum;
            }
            p.wFrom[v.Length] = wb.Count;
            p.wBone = wb.ToArray(); p.wAmt = wa.ToArray();
            p.fx = new float[v.Length]; p.fy = new float[v.Length]; p.ok = new bool[v.Length];
            parts.Add(p);
            return true;
        }
        static void Take(int bone, float w, int nb, List<int> wb, List<float> wa, ref float sum)
        {
            // Dropping indices outside the bind poses keeps Draw from reading past the end of m.
            if (w < .01f || bone < 0 || bone >= nb) return;
            wb.Add(bone); wa.Add(w); sum += w;
        }

        // A rigid mesh that follows one transform.
        public bool AddRigid(Vector3[] v, int[] tris, Transform t)
        {
            if (v == null || tris == null || v.Length == 0 || tris.Length < 3) return false;
            // No bind poses and no weight table: bind == null is what Snapshot takes as the mark
            // of a rigid part.
            var p = new Part { single = t, v = v, tris = tris, m = new float[12] };
            p.fx = new float[v.Length]; p.fy = new float[v.Length]; p.ok = new bool[v.Length];
            parts.Add(p);
            return true;
        }

        // Stores this frame's matrices in the sheet's space, and the mean
        // depth of the bones.
        public void Snapshot(Matrix4x4 worldToSheet)
        {
            float zSum = 0; int zn = 0;
            for (int c = 0; c < parts.Count; c++)
            {
                var p = parts[c];
                // A rigid part is told by its missing bind poses, so one whose transform was
                // destroyed is skipped, not taken for a skinned part.
                if (p.bind == null)
                {
                    p.skip = p.single == null || !p.single.gameObject.activeInHierarchy;
                    if (!p.skip) Store(p.m, 0, worldToSheet * p.single.localToWorldMatrix);
                    continue;
                }
                p.skip = false;
                for (int i = 0; i < p.bind.Length; i++)
                {
                    // A missing bone gets a zero matrix, so its share of any vertex adds nothing,
                    // and it counts nothing towards depth.
                    var t = i < p.bones.Length ? p.bones[i] : null;
                    if (t == null) Store(p.m, i, Matrix4x4.zero);
                    else
                    {
                        Matrix4x4 b = worldToSheet * (t.localToWorldMatrix * p.bind[i]);
                        Store(p.m, i, b);
                        zSum += worldToSheet.MultiplyPoint3x4(t.position).z;
                        zn++;
                    }
                }
            }
            // Only skinned parts' bones count; with none found the previous depth is kept.
            if (zn > 0) depth = zSum / zn;
        }

        // With level > 0 the light is put at that height and the shadow is
        // shifted by a lift that follows from the stored depth.
        public void Draw(ShadowMask mask, Vector3 light, float level)
        {
            float lift = 0;
            if (level > 0)
            {
                // f is the magnification at the stored depth, falling back to 1 (no lift) when the
                // bones are not half a unit beyond the light. Example: light.z 0, sheetZ -20 and
                // depth -10 give f 2; with level 3 the lift is 3. For a point at exactly that
                // depth the lift cancels the move of the light to y = level, placing it as a light
                // at y 0 would.
                float f = depth - light.z < -.5f ? (mask.sheetZ - light.z) / (depth - light.z) : 1;
                lift = level * (f - 1);
                light.y = level;
            }
            for (int c = 0; c < parts.Count; c++)
                if (!parts[c].skip) Draw(parts[c], mask, light, lift);
        }

        // Draws one part only, posed with the given bone matrices instead of
        // the snapshot's; the mean depth of those bones replaces the stored one.
        public void CastWith(int part, Matrix4x4[] boneToWorld, ShadowMask mask, Vector3 light, float level, Matrix4x4 worldToSheet)
        {
            // Only a skinned part works here, and boneToWorld needs an entry for each of its bind
            // poses.
            var p = parts[part];
            float zSum = 0;
            for (int i = 0; i < p.bind.Length; i++)
            {
                Store(p.m, i, worldToSheet * boneToWorld[i] * p.bind[i]);
                zSum += worldToSheet.MultiplyPoint3x4(new Vector3(
                    boneToWorld[i].m03, boneToWorld[i].m13, boneToWorld[i].m23)).z;
            }
            depth = zSum / Mathf.Max(1, p.bind.Length);
            p.skip = false;
            // These flags stay until the next Snapshot recomputes every part's, so a later Draw
            // without one still draws this part alone.
            for (int i = 0; i < parts.Count; i++) parts[i].skip = i != part;
            Draw(mask, light, level);
        }

        /// <summary>
        /// Keeps the top three rows of x at block b; the dropped bottom row is why Draw adds m[o +
        /// 3] and the like as translation.
        /// </summary>
        static void Store(float[] m, int b, Matrix4x4 x)
        {
            int o = b * 12;
            m[o] = x.m00; m[o + 1] = x.m01; m[o + 2] = x.m02; m[o + 3] = x.m03;
            m[o + 4] = x.m10; m[o + 5] = x.m11; m[o + 6] = x.m12; m[o + 7] = x.m13;
            m[o + 8] = x.m20; m[o + 9] = x.m21; m[o + 10] = x.m22; m[o + 11] = x.m23;
        }

        static void Draw(Part p, ShadowMask mask, Vector3 light, float lift)
        {
            var m = p.m;
            var v = p.v;
            var fx = p.fx; var fy = p.fy; var ok = p.ok;
            int n = v.Length;
            // Projecting with these constants equals ProjectFine: fx = cx + (x - light.x) * num /
            // dz * kx.
            mask.FineProjection(light, out float num, out float cx, out float cy, out float kx, out float ky);
            cy += lift * ky;
            float lx = light.x, ly = light.y, lz = light.z;
            var wFrom = p.wFrom; var wBone = p.wBone; var wAmt = p.wAmt;
            // A part without a weight table is drawn rigidly with the first block of m.
            bool single = p.single != null || wFrom == null;
            for (int i = 0; i < n; i++)
            {
                float x = v[i].x, y = v[i].y, z = v[i].z;
                float px, py, pz;
                if (single)
                {
                    px = m[0] * x + m[1] * y + m[2] * z + m[3];
                    py = m[4] * x + m[5] * y + m[6] * z + m[7];
                    pz = m[8] * x + m[9] * y + m[10] * z + m[11];
                }
                else
                {   // Linear blend skinning, straight into the sheet's space
                    px = 0; py = 0; pz = 0;
                    int a = wFrom[i], b = wFrom[i + 1];
                    if (a == b) { ok[i] = false; continue; }
                    for (; a < b; a++)
                    {
                        int o = wBone[a] * 12;
                        float w = wAmt[a];
                        px += w * (m[o] * x + m[o + 1] * y + m[o + 2] * z + m[o + 3]);
                        py += w * (m[o + 4] * x + m[o + 5] * y + m[o + 6] * z + m[o + 7]);
                        pz += w * (m[o + 8] * x + m[o + 9] * y + m[o + 10] * z + m[o + 11]);
                    }
                }
                float dz = pz - lz;
                // Same test as ProjectFine: a point must lie more than half a unit beyond the
                // light along -z, which also keeps dz from zero.
                if (dz > -.5f) { ok[i] = false; continue; }
                float u = num / dz;
                fx[i] = cx + (px - lx) * u * kx;
                fy[i] = cy + (py - ly) * u * ky;
                ok[i] = true;
            }
            var tris = p.tris;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                // Triangles with any unprojected corner are dropped whole, not clipped.
                if (!ok[a] || !ok[b] || !ok[c]) continue;
                mask.FineTriangle(fx[a], fy[a], fx[b], fy[b], fx[c], fy[c]);
            }
        }

        // A readable skinned mesh; detail > 0 sets the simplifying cell as a
        // fraction of the mesh's largest extent.
        public bool AddRenderer(SkinnedMeshRenderer smr, float detail)
        {
            if (smr == null || smr.sharedMesh == null) return false;
            var m = smr.sharedMesh;
            if (!m.isReadable) return false;
            var bones = smr.bones; var bind = m.bindposes;
            if (bones == null || bind == null || bind.Length == 0 || bones.Length != bind.Length) return false;
            var bb = m.bounds;
            // Example: bounds of 0.4 by 1.8 by 0.3 with detail 0.02 give a cell of 0.036; detail 0
            // or less skips simplifying.
            float cell = detail > 0 ? Mathf.Max(bb.size.x, Mathf.Max(bb.size.y, bb.size.z)) * detail : 0;
            return AddSkinned(m.vertices, m.boneWeights, m.triangles, bind, bones, cell);
        }

        public bool AddRigidRenderer(MeshFilter mf)
        {
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return false;
            return AddRigid(mf.sharedMesh.vertices, mf.sharedMesh.triangles, mf.transform);
        }
    }
}
