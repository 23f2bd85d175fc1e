/*
 * Parses a binary head mesh and merges it into a MeshData. Load checks a four-byte tag, reads four
 * counts, two attach points, one fixed-size record per vertex and three triangle index lists, and
 * returns null as soon as the vertex count, a bone index or a triangle index is out of range.
 * AppendTo adds each vertex once, routing eye-triangle vertices to the glow material, and adds
 * extra back faces for the two-sided list; Rig.UseImportedHead stores the result and Rig.Build
 * calls AppendTo.
 */
using System.IO;
using UnityEngine;

namespace JalmeNex
{
    // A skinned head read from a binary stream: vertices with two bone weights,
    // plus skin, eye and two-sided triangle lists.
    public sealed class HeadMesh
    {
        /// <summary>
        /// Parallel per-vertex arrays, all of length nv; index i in each describes the same vertex.
        /// </summary>
        public Vector3[] pos;
        public Vector3[] nrm;
        public Vector2[] uv;
        public byte[]    boneA;
        public byte[]    boneB;
        public byte[]    weightB;
        public ushort[]  skinTris;
        public ushort[]  eyeTris;
        public ushort[]  twoSidedTris;
        public Vector3 brimGrip, hairPivot;

        public static HeadMesh Load(Stream stream)
        {
            // Disposing the reader also closes the stream passed in; a stream that ends early
            // makes a read throw instead of returning null.
            using (var r = new BinaryReader(stream))
            {
                if (r.ReadByte() != 'H' || r.ReadByte() != 'M' ||
                    r.ReadByte() != 'J' || r.ReadByte() != '1') return null;
                int nv = (int)r.ReadUInt32(), nt = (int)r.ReadUInt32();
                int ne = (int)r.ReadUInt32(), ntwo = (int)r.ReadUInt32();
                // The upper bound keeps every vertex addressable by a ushort index, the type the
                // triangle lists use.
                if (nv <= 0 || nv > 65535) return null;
                var h = new HeadMesh();
                h.brimGrip  = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                h.hairPivot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                h.pos = new Vector3[nv]; h.nrm = new Vector3[nv]; h.uv = new Vector2[nv];
                h.boneA = new byte[nv]; h.boneB = new byte[nv]; h.weightB = new byte[nv];
                for (int i = 0; i < nv; i++)
                {
                    h.pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // Signed bytes map to roughly -1..1: 127 gives 1 and -64 gives about -0.504.
                    h.nrm[i] = new Vector3(r.ReadSByte() / 127f, r.ReadSByte() / 127f, r.ReadSByte() / 127f);
                    h.uv[i]  = new Vector2(r.ReadUInt16() / 65535f, r.ReadUInt16() / 65535f);
                    h.boneA[i] = r.ReadByte(); h.boneB[i] = r.ReadByte(); h.weightB[i] = r.ReadByte();
                    // The bound is Rig.SkinBoneCount (18), so index 17, the hair bone, is
                    // accepted; the first bad vertex discards the whole mesh.
                    if (h.boneA[i] >= Rig.SkinBoneCount || h.boneB[i] >= Rig.SkinBoneCount) return null;
                }
                h.skinTris = Read(r, nt, nv);
                h.eyeTris  = Read(r, ne, nv);
                h.twoSidedTris = Read(r, ntwo, nv);
                return h.skinTris != null && h.eyeTris != null && h.twoSidedTris != null ? h : null;
            }
        }

        /// <summary>
        /// Reads count * 3 indices and gives null at the first one not below nv; with nv = 100, an
        /// index of 100 fails.
        /// </summary>
        private static ushort[] Read(BinaryReader r, int count, int nv)
        {
            var t = new ushort[count * 3];
            for (int i = 0; i < t.Length; i++)
            {
                t[i] = r.ReadUInt16();
                if (t[i] >= nv) return null;
            }
            return t;
        }

        // Appends into the body's MeshData: eye vertices go to the glow material,
        // everything else to the head material.
        public void AppendTo(MeshData m)
        {
            int nv = pos.Length;
            var isEye = new bool[nv];
            // A vertex used by any eye triangle is flagged, even if skin triangles share it, and
            // is then added with the glow material.
            for (int i = 0; i < eyeTris.Length; i++) isEye[eyeTris[i]] = true;

            // map[i] holds the index AddImported returned for vertex i; every triangle below goes
            // through it.
            var map = new int[nv];
            for (int i = 0; i < nv; i++)
                map[i] = m.AddImported(pos[i], nrm[i], uv[i], boneA[i], boneB[i],
                                       weightB[i] / 255f, isEye[i] ? Rig.MatGlow : Rig.MatHead);

            for (int t = 0; t < skinTris.Length; t += 3)
                m.AddImportedTri(Rig.MatHead, map[skinTris[t]], map[skinTris[t + 1]], map[skinTris[t + 2]]);
            for (int t = 0; t < eyeTris.Length; t += 3)
                m.AddImportedTri(Rig.MatGlow, map[eyeTris[t]], map[eyeTris[t + 1]], map[eyeTris[t + 2]]);

            // Two-sided triangles: duplicate each used vertex with a flipped normal
            // and add the reversed triangle as the far face.
            var back = new int[nv];
            // -1 marks a vertex with no back copy yet, so a vertex shared by several two-sided
            // triangles is duplicated only once.
            for (int i = 0; i < nv; i++) back[i] = -1;
            for (int t = 0; t < twoSidedTris.Length; t += 3)
            {
                int a = twoSidedTris[t], b = twoSidedTris[t + 1], c = twoSidedTris[t + 2];
                m.AddImportedTri(Rig.MatHead, map[a], map[b], map[c]);
                if (back[a] < 0) back[a] = m.AddImported(pos[a], nrm[a] * -1f, uv[a], boneA[a], boneB[a], weightB[a] / 255f, Rig.MatHead);
                if (back[b] < 0) back[b] = m.AddImported(pos[b], nrm[b] * -1f, uv[b], boneA[b], boneB[b], weightB[b] / 255f, Rig.MatHead);
                if (back[c] < 0) back[c] = m.AddImported(pos[c], nrm[c] * -1f, uv[c], boneA[c], boneB[c], weightB[c] / 255f, Rig.MatHead);
                // The order a, c, b reverses the winding of the front face a, b, c, so this face
                // points the other way, matching the negated normals.
                m.AddImportedTri(Rig.MatHead, back[a], back[c], back[b]);
            }
        }
    }
}
