/*
 * Reads a binary stage file into a StageData. Sections come in a fixed order with no markers
 * between them: textures as raw byte blobs, materials, keyframed parts, the loop length, then
 * geometry chunks. Load returns null if the magic number is wrong, if a count is out of range, or
 * if a chunk names a part or material that does not exist. ReadCount also rejects counts that
 * cannot fit in the bytes left on a seekable stream. Part.Eval later turns a part's keys into a
 * position and rotation for any frame.
 */
using System.IO;
using UnityEngine;

namespace JalmeNex
{
    public sealed class StageData
    {
        /// <summary>
        /// Each entry is one texture's bytes as stored, looked up through Mat.tex; Load does not
        /// check that index against this array.
        /// </summary>
        public byte[][] textures;
        public Mat[] mats;
        public Part[] parts;
        public Chunk[] chunks;
        /// <summary>
        /// Load always overwrites this with the value from the stream, so 160 only applies to
        /// objects built without Load.
        /// </summary>
        public float loopFrames = 160f;

        public sealed class Mat {
            public int tex;
            public int kind;
            public Color tint;
            public int order;
            public Vector2 scroll;
            public float glow;
            public float smooth;
            public Color typical;
        }

        public sealed class Key {
            public float frame;
            public Vector3 pos;
            public Quaternion rot;
        }

        public sealed class Part {
            public int parent;
            public Vector3 rest;
            public Key[] keys;

            /// <summary>
            /// Uses the first pair of neighbouring keys whose frames bracket frame. If none does,
            /// from and to stay the first and last key. With keys at 0, 10 and 20, frame 15 picks
            /// 10..20 and t = 0.5. Frame 30 brackets nothing, so the span is 0..20 and t clamps to
            /// 1, giving the last key. Frame -5 clamps to 0, giving the first key.
            /// </summary>
            public void Eval(float frame, out Vector3 pos, out Quaternion rot)
            {
                pos = new Vector3(0f, 0f, 0f);
                rot = M.Id;
                if (keys == null || keys.Length == 0) return;
                Key from = keys[0];
                Key to = keys[keys.Length - 1];
                for (int i = 0; i + 1 < keys.Length; i++)
                {
                    if (frame >= keys[i].frame && frame <= keys[i + 1].frame)
                    {
                        from = keys[i];
                        to = keys[i + 1];
                        break;
                    }
                }
                float span = to.frame - from.frame;
                // A span of zero or near zero, such as two keys on the same frame, gives t = 0
                // instead of dividing by it.
                float t = span > 0.0001f ? Mathf.Clamp01((frame - from.frame) / span) : 0f;
                pos = M.Lerp(from.pos, to.pos, t);
                rot = M.Slerp(from.rot, to.rot, t);
            }
        }

        public sealed class Chunk {
            public int part;
            public int mat;
            public Vector3[] pos;
            public Vector2[] uv;
            public Vector3[] delta;
            public int[] tris;
            public bool oneSided;
            public Vector3 normal;
            public Vector3 centre;
        }

        /// <summary>
        /// Must match the first little-endian int32 of the stream.
        /// </summary>
        public const int Magic = 0x31475453;

    public static StageData Load(Stream stream)
    {
        // Disposing the reader also closes the caller's stream.
        using var r = new BinaryReader(stream);
        if (r.ReadInt32() != Magic) return null;
        var d = new StageData();

        int texCount = r.ReadInt32();
        if (texCount < 0 || texCount > 256) return null;
        d.textures = new byte[texCount][];
        for (int i = 0; i < texCount; i++)
        {
            // An item size of 1 means the length is compared with the remaining bytes directly.
            int texLength = ReadCount(r, 1);
            if (texLength < 0) return null;
            d.textures[i] = r.ReadBytes(texLength);
        }

        int matCount = r.ReadInt32();
        if (matCount < 0 || matCount > 1024) return null;
        d.mats = new Mat[matCount];
        for (int i = 0; i < matCount; i++)
        {
            var m = new Mat();
            m.tex = r.ReadInt32();
            m.kind = r.ReadInt32();
            float tr = r.ReadSingle(), tg = r.ReadSingle(), tb = r.ReadSingle(), ta = r.ReadSingle();
            m.tint = new Color(tr, tg, tb, ta);
            m.order = r.ReadInt32();
            float sx = r.ReadSingle(), sy = r.ReadSingle();
            m.scroll = new Vector2(sx, sy);
            m.glow = r.ReadSingle();
            m.smooth = r.ReadSingle();
            // Only RGB is stored for the typical colour, and its alpha is fixed at 1.
            float cr = r.ReadSingle(), cg = r.ReadSingle(), cb = r.ReadSingle();
            m.typical = new Color(cr, cg, cb, 1f);
            d.mats[i] = m;
        }

        int partCount = r.ReadInt32();
        // At least one part is required, while every other section may be empty.
        if (partCount < 1 || partCount > 4096) return null;
        d.parts = new Part[partCount];
        for (int i = 0; i < partCount; i++)
        {
            var p = new Part();
            p.parent = r.ReadInt32();
            p.rest = V3(r);
            // 32 bytes per key: 4 for the frame, 12 for the position and 16 for the rotation.
            int keyCount = ReadCount(r, 32);
            if (keyCount < 0) return null;
            p.keys = new Key[keyCount];
            for (int k = 0; k < keyCount; k++)
            {
                var key = new Key();
                key.frame = r.ReadSingle();
                key.pos = V3(r);
                float qx = r.ReadSingle(), qy = r.ReadSingle(), qz = r.ReadSingle(), qw = r.ReadSingle();
                key.rot = M.Norm(new Quaternion(qx, qy, qz, qw));
                p.keys[k] = key;
            }
            d.parts[i] = p;
        }

        d.loopFrames = r.ReadSingle();

        int chunkCount = r.ReadInt32();
        if (chunkCount < 0 || chunkCount > 65536) return null;
        d.chunks = new Chunk[chunkCount];
        for (int i = 0; i < chunkCount; i++)
        {
            var c = new Chunk();
            c.part = r.ReadInt32();
            c.mat = r.ReadInt32();
            // 20 bytes per vertex: 12 for the position and 8 for the UV.
            int vertCount = ReadCount(r, 20);
            if (vertCount < 0) return null;
            // A nonzero flag means a normal and centre follow before the vertices; otherwise both
            // stay zero vectors.
            if (r.ReadInt32() != 0)
            {
                c.oneSided = true;
                c.normal = V3(r);
                c.centre = V3(r);
            }
            c.pos = new Vector3[vertCount];
            c.uv = new Vector2[vertCount];
            for (int v = 0; v < vertCount; v++)
            {
                c.pos[v] = V3(r);
                float u = r.ReadSingle(), w = r.ReadSingle();
                c.uv[v] = new Vector2(u, w);
            }
            // Deltas appear only when flagged; otherwise delta stays null. Each delta stores two
            // floats, with z set to 0.
            if (r.ReadInt32() != 0)
            {
                c.delta = new Vector3[vertCount];
                for (int v = 0; v < vertCount; v++)
                {
                    float dx = r.ReadSingle(), dy = r.ReadSingle();
                    c.delta[v] = new Vector3(dx, dy, 0f);
                }
            }
            int triCount = ReadCount(r, 4);
            if (triCount < 0) return null;
            c.tris = new int[triCount];
            for (int t = 0; t < triCount; t++)
                c.tris[t] = r.ReadInt32();
            // Part and material indices are checked only after the whole chunk is read, so a bad
            // chunk still consumes its bytes before Load returns null.
            if (c.part < 0 || c.part >= partCount || c.mat < 0 || c.mat >= matCount) return null;
            d.chunks[i] = c;
        }
            return d;
        }

        /// <summary>
        /// The product is taken in long so that a large n times itemSize cannot overflow int. On a
        /// stream that cannot seek, only negative counts are rejected.
        /// </summary>
        private static int ReadCount(BinaryReader r, int itemSize)
        {
            int n = r.ReadInt32();
            if (n < 0) return -1;
            Stream s = r.BaseStream;
            if (s.CanSeek && (long)n * itemSize > s.Length - s.Position) return -1;
            return n;
        }

        private static Vector3 V3(BinaryReader r)
        {
            float x = r.ReadSingle();
            float y = r.ReadSingle();
            float z = r.ReadSingle();
            return new Vector3(x, y, z);
        }
    }
}
