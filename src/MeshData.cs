using System.Collections.Generic;
using UnityEngine;

namespace JalmeNex
{
    /// <summary>
    /// An actual 3D model. Every vertex knows which bone moves it, so the whole creature animates like one connected
    /// body. Geometry is built one part at a time (loft / box / ellipsoid / strip), always wound so faces point out.
    /// </summary>
    public sealed class MeshData
    {
        public readonly List<Vector3> verts = new();
        public readonly List<int> bone = new();
        public readonly List<int> color = new();
        public readonly List<int> tris = new();
        public readonly List<int> glowTris = new();
        public readonly List<int> sparkTris = new();
        public readonly List<int> headTris = new();
        // Material of each vertex - preserved from the import so the skin, glowing eyes, mouth and armour stay apart.
        public readonly List<int> vmat = new();
        public readonly List<int> bone2 = new();
        public readonly List<float> weight2 = new();
        public readonly List<Vector2> uv = new();
        private readonly List<Vector3> fixedNormals = new();
        public Vector3[] normals;
        public int mat; // which list newly built geometry goes into: 0 = body, 1 = glowing stuff, 2 = sparks
        private int cur;

        public struct Ring
        {
            public Vector3 c;
            public Vector3 u;
            public Vector3 v;

            public Ring(Vector3 c, Vector3 u, Vector3 v)
            {
                this.c = c;
                this.u = u;
                this.v = v;
            }
        }

        private List<int> Begin(bool glow)
        {
            // Glow geometry always goes to list 1, whatever mat says. cur also stamps vmat on
            // every vertex Add creates, so Begin must run before the part's Add calls.
            cur = glow ? Rig.MatGlow : mat;
            return cur == Rig.MatGlow ? glowTris : cur == Rig.MatSequin ? sparkTris : tris;
        }

        private int Add(Vector3 p, int col, int b)
        {
            verts.Add(p);
            color.Add(col);
            bone.Add(b);
            vmat.Add(cur);
            // bone2 = -1 with weight 0 marks a vertex moved by its one bone only.
            bone2.Add(-1); weight2.Add(0f);
            uv.Add(new Vector2(-1f, -1f)); // no texture - only the imported meshes use it
            // A zero fixed normal tells ComputeNormals to use the face-summed normal for this
            // vertex.
            fixedNormals.Add(new Vector3(0, 0, 0));
            return verts.Count - 1;
        }

        /// <summary>Add a vertex exactly as the export defined it, normal and texture included.</summary>
        public int AddImported(Vector3 p, Vector3 normal, Vector2 texcoord, int boneA, int boneB, float weightB, int material)
        {
            verts.Add(p);
            color.Add(0);
            bone.Add(boneA);
            vmat.Add(material);
            // Second-bone weights of 0.002 or less are dropped, so the vertex follows boneA alone.
            bone2.Add(weightB > 0.002f ? boneB : -1);
            weight2.Add(weightB > 0.002f ? weightB : 0f);
            uv.Add(texcoord);
            fixedNormals.Add(normal);
            return verts.Count - 1;
        }

        public void AddImportedTri(int material, int a, int b, int c)
        {
            // Every material other than 1 lands in headTris. ComputeNormals never sums headTris,
            // so these vertices depend on their imported normal.
            List<int> list = material == Rig.MatGlow ? glowTris : headTris; // head artwork gets its own texture material
            list.Add(a); list.Add(b); list.Add(c);
        }

        private void Tri(List<int> list, int a, int b, int c)
        {
            list.Add(a); list.Add(b); list.Add(c);
        }

        /// <summary>Make every triangle point away from <paramref name="centroid"/>.</summary>
        private void FixWinding(List<int> list, int start, Vector3 centroid)
        {
            // Starts at start so only triangles added by the current part are checked, not earlier
            // parts in the same list.
            for (int i = start; i + 2 < list.Count; i += 3)
            {
                Vector3 a = verts[list[i]], b = verts[list[i + 1]], c = verts[list[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                Vector3 here = (a + b + c) / 3f - centroid;
                // A face whose normal points back toward the centroid is flipped by swapping two
                // corners. This assumes the part is roughly convex around the centroid.
                if (Vector3.Dot(face, here) < 0f)
                {
                    int t = list[i + 1]; list[i + 1] = list[i + 2]; list[i + 2] = t;
                }
            }
        }

        /// <summary>
        /// Loft a closed tube through cross-section rings.
        /// capA/capB cap the ends with a face; leave them open when the two ends are meant to blend into other geometry.
        /// </summary>
        public void Loft(IList<Ring> rings, int segs, bool capA, bool capB, int col, int b, bool glow = false)
        {
            List<int> list = Begin(glow);
            int start = list.Count;
            // Vertices are ring-major: ring k, segment s sits at baseIndex + k * segs + s. The
            // quad indices below depend on that layout.
            int baseIndex = verts.Count;
            Vector3 sum = Vector3.zero;
            for (int k = 0; k < rings.Count; k++)
            {
                sum += rings[k].c;
                for (int s = 0; s < segs; s++)
                {
                    float a = Mathf.PI * 2f * s / segs;
                    Add(rings[k].c + rings[k].u * Mathf.Cos(a) + rings[k].v * Mathf.Sin(a), col, b);
                }
            }
            // The centroid is the mean of the ring centres, which is only used to decide which way
            // each face turns.
            Vector3 centroid = sum / rings.Count;

            // Side faces need at least two rings. Each ring pair gives segs quads, two triangles
            // each.
            for (int k = 0; k < rings.Count - 1; k++)
            {
                for (int s = 0; s < segs; s++)
                {
                    // The modulo wraps the last segment back to segment 0 to close the tube.
                    int s2 = (s + 1) % segs;
                    int p00 = baseIndex + k * segs + s, p01 = baseIndex + k * segs + s2;
                    int p10 = baseIndex + (k + 1) * segs + s, p11 = baseIndex + (k + 1) * segs + s2;
                    Tri(list, p00, p10, p11);
                    Tri(list, p00, p11, p01);
                }
            }
            if (capA) Cap(list, rings[0], segs, col, b);
            if (capB) Cap(list, rings[rings.Count - 1], segs, col, b);
            // Winding runs after the caps so cap triangles are turned outward too.
            FixWinding(list, start, centroid);
        }

        private void Cap(List<int> list, Ring ring, int segs, int col, int b)
        {
            // The cap gets its own centre and rim vertices instead of reusing the ring, so its
            // flat normal stays separate from the side's smooth normals.
            int center = Add(ring.c, col, b);
            int firstRim = verts.Count;
            for (int s = 0; s < segs; s++)
            {
                float a = Mathf.PI * 2f * s / segs;
                Add(ring.c + ring.u * Mathf.Cos(a) + ring.v * Mathf.Sin(a), col, b);
            }
            for (int s = 0; s < segs; s++)
                Tri(list, center, firstRim + s, firstRim + (s + 1) % segs);
        }

        /// <summary>Rotated ellipsoid - the body lump.</summary>
        public void Ellipsoid(Vector3 center, Vector3 radii, Quaternion rot, int col, int b, int segs = 10, int stacks = 6, bool glow = false)
        {
            List<Ring> rings = new List<Ring>();
            Vector3 hx = rot * new Vector3(radii.x, 0, 0), hy = rot * new Vector3(0, radii.y, 0), hz = rot * new Vector3(0, 0, radii.z);
            for (int i = 0; i <= stacks; i++)
            {
                float th = Mathf.PI * i / stacks;
                float r = Mathf.Sin(th), y = Mathf.Cos(th);
                // At the poles sin is only near zero in floats. Forcing 0 collapses the ring to a
                // point, and those zero-area triangles add nothing to the normals.
                if (i == 0 || i == stacks) r = 0f; // taper the poles to a point
                // i = 0 gives y = 1, so the first ring is at center - hy and the last at center +
                // hy.
                rings.Add(new Ring(center - hy * y, hx * r, hz * r));
            }
            // open at both ends, the poles already close to a point
            Loft(rings, segs, false, false, col, b, glow);
        }

        public void Ellipsoid(Vector3 center, Vector3 radii, int col, int b, int segs = 10, int stacks = 6, bool glow = false)
        {
            Ellipsoid(center, radii, M.Id, col, b, segs, stacks, glow);
        }

        private static void Basis(Vector3 axis, out Vector3 u, out Vector3 v)
        {
            Vector3 a = M.N(axis);
            // The helper axis is switched when the axis lies close to x, so the cross product
            // never comes from two near-parallel vectors.
            Vector3 tmp = Mathf.Abs(a.x) > 0.85f ? M.Fwd : M.Right;
            v = M.N(Vector3.Cross(a, tmp));
            u = M.N(Vector3.Cross(v, a));
        }

        /// <summary>Round-ended bar - a single tentacle segment, or a cylinder when both ends are flat.</summary>
        public void Capsule(Vector3 p0, Vector3 p1, float r0, float r1, int col, int b, int segs = 8,
            float flat = 1f, bool roundA = true, bool roundB = true)
        {
            Vector3 axis = M.N(p1 - p0);
            Basis(axis, out Vector3 u, out Vector3 v);
            List<Ring> rings = new List<Ring>();
            if (roundA)
                for (int i = 0; i < 3; i++)
                {
                    // The angle steps are 0, 30 and 60 degrees. With r0 = 1 the rings sit 1, 0.866
                    // and 0.5 behind p0, with radii 0, 0.5 and 0.866.
                    float th = Mathf.PI / 2f * i / 3f;
                    float s = Mathf.Sin(th), c = Mathf.Cos(th);
                    if (i == 0) s = 0f;                       // taper the tip to a point
                    // flat squashes only the v radius, which gives an elliptic cross-section.
                    rings.Add(new Ring(p0 - axis * (r0 * c), u * (r0 * s), v * (r0 * s * flat)));
                }
            rings.Add(new Ring(p0, u * r0, v * (r0 * flat)));
            rings.Add(new Ring(p1, u * r1, v * (r1 * flat)));
            if (roundB)
                for (int i = 2; i >= 0; i--)
                {
                    float th = Mathf.PI / 2f * i / 3f;
                    float s = Mathf.Sin(th), c = Mathf.Cos(th);
                    if (i == 0) s = 0f;
                    rings.Add(new Ring(p1 + axis * (r1 * c), u * (r1 * s), v * (r1 * s * flat)));
                }
            // An end is capped only when it is not rounded. A rounded end already closes at its
            // tip.
            Loft(rings, segs, !roundA, !roundB, col, b);
        }

        /// <summary>
        /// Surface of revolution from a profile. <paramref name="yrr"/> is a flat list of triples: height along the
        /// axis, then two radii.
        /// </summary>
        public void Stack(float[] yrr, Vector3 origin, Quaternion rot, bool capA, bool capB, int col, int b, int segs = 12)
        {
            List<Ring> rings = new List<Ring>();
            // A trailing partial triple in yrr is ignored.
            for (int i = 0; i + 2 < yrr.Length; i += 3)
                rings.Add(new Ring(origin + rot * new Vector3(0, yrr[i], 0),
                    rot * new Vector3(yrr[i + 1], 0, 0), rot * new Vector3(0, 0, yrr[i + 2])));
            Loft(rings, segs, capA, capB, col, b);
        }

        /// <summary>Rotated box, so it reads as a flat plate.</summary>
        public void Box(Vector3 center, Vector3 size, Quaternion rot, int col, int b, bool glow = false)
        {
            List<int> list = Begin(glow);
            int start = list.Count;
            Vector3 h = size * 0.5f;
            Vector3[] corner = new Vector3[8];
            // Bit 0 of i picks the x side, bit 1 the y side and bit 2 the z side, so corner 7 is
            // (+h.x, +h.y, +h.z).
            for (int i = 0; i < 8; i++)
                corner[i] = center + rot * new Vector3(
                    (i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                              new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } };
            for (int f = 0; f < 6; f++)
            {
                // Each face adds four fresh vertices, so the box keeps hard edges with flat
                // normals per face.
                int a = Add(corner[faces[f][0]], col, b), bq = Add(corner[faces[f][1]], col, b);
                int c = Add(corner[faces[f][2]], col, b), d = Add(corner[faces[f][3]], col, b);
                Tri(list, a, bq, c);
                Tri(list, a, c, d);
            }
            // The face lists are not wound consistently. FixWinding against the box centre makes
            // them all face out.
            FixWinding(list, start, center);
        }

        /// <summary>Flat oriented slab between two points.</summary>
        public void Strip(Vector3 p0, Vector3 p1, float width, float thick, Vector3 normal, int col, int b, bool glow = false)
        {
            Vector3 axis = p1 - p0; float len = axis.magnitude;
            Vector3 d = M.N(axis);
            // The part of normal that lies along the axis is removed, so n2 is perpendicular to
            // the strip's length.
            Vector3 n2 = M.N(normal - d * Vector3.Dot(normal, d));
            Vector3 w = M.N(Vector3.Cross(d, n2));
            List<int> list = Begin(glow);
            int start = list.Count;
            Vector3 mid = (p0 + p1) * 0.5f;
            Vector3[] cor = new Vector3[8];
            for (int i = 0; i < 8; i++)
                cor[i] = mid + d * (((i & 1) == 0 ? -len * 0.5f : len * 0.5f)) +
                    w * (((i & 2) == 0 ? -width * 0.5f : width * 0.5f)) +
                    n2 * (((i & 4) == 0 ? -thick * 0.5f : thick * 0.5f));
            int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                              new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } };
            for (int f = 0; f < 6; f++)
            {
                int A = Add(cor[faces[f][0]], col, b), B = Add(cor[faces[f][1]], col, b);
                int C = Add(cor[faces[f][2]], col, b), D = Add(cor[faces[f][3]], col, b);
                Tri(list, A, B, C);
                Tri(list, A, C, D);
            }
            FixWinding(list, start, mid);
        }

        /// <summary>Scale a range of vertices about a pivot.</summary>
        public void ScaleFrom(int from, Vector3 pivot, float scale)
        {
            // This scales every vertex from from to the end. Record verts.Count before building a
            // part to scale just that part.
            for (int i = from; i < verts.Count; i++)
                verts[i] = pivot + (verts[i] - pivot) * scale;
        }

        /// <summary>Per-vertex normal = sum of the faces that use it, unless an imported normal is present.</summary>
        public void ComputeNormals()
        {
            // The normals array is rebuilt from scratch, so this can be called again after
            // vertices move.
            normals = new Vector3[verts.Count];
            Accumulate(tris);
            Accumulate(glowTris);
            Accumulate(sparkTris);

            // Prefer the normal exported with the imported mesh.
            for (int i = 0; i < normals.Length; i++)
            {
                // Fixed normals with squared length 0.01 or less count as absent.
                Vector3 n = M.N(fixedNormals[i].sqrMagnitude > 0.01f ? fixedNormals[i] : normals[i]);
                // After normalising, a squared length under 0.5 can only mean a zero vector.
                if (n.sqrMagnitude < 0.5f) n = M.Up;   // near-zero normal falls back to an upward one
                normals[i] = n;
            }
        }

        private void Accumulate(List<int> list)
        {
            for (int i = 0; i < list.Count; i += 3)
            {
                Vector3 a = verts[list[i]], b = verts[list[i + 1]], c = verts[list[i + 2]];
                // The cross product is left unnormalised, so larger faces weigh more in the vertex
                // sum.
                Vector3 n = Vector3.Cross(b - a, c - a);
                normals[list[i]] += n; normals[list[i + 1]] += n; normals[list[i + 2]] += n;
            }
        }
    }
}
