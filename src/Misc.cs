/*
 * Builds and drives three timed parts of the stage show: a colour and light-pool schedule, a
 * curtain that opens, and a swaying crowd. Each part reads a time in seconds, and the curtain and
 * crowd turn it into frames at 30 per second. Both the curtain and the crowd are built once from
 * the stage root and a shader, which is used as their material's shader, and are then driven once
 * per frame. The curtain reshapes its mesh only when its opening changes and redraws its light
 * texture only when the caller reports that the shadows have changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalmeNex;

// ------------------------------------------------------------- lighting ---
// Colour schedule keyed on audio time, with a 0.25 s crossfade into each
// entry, and the level of the light pools over the show.
internal static class ScLights
{
    /// <summary>
    /// The times in At and the colours in Col go together by index, and both arrays hold 13
    /// entries. The times must rise.
    /// </summary>
    private static readonly float[] At = {
        0f, 36.1f, 58.4f, 92.3f, 127.3f, 155.4f, 183.6f, 196.5f, 210.6f, 227f, 254.3f, 263f, 281f
    };
    private static readonly Color[] Col =
    {
        new(.25f,.40f,1f), new(.30f,.45f,1f), new(1f,.25f,.85f), new(.25f,1f,.30f),
        new(.95f,.95f,1f), new(1f,.72f,.18f), new(.20f,.30f,1f), new(1f,.18f,.15f),
        new(.15f,.95f,.95f), new(.95f,.20f,1f), new(1f,.88f,.62f), new(.90f,.93f,1f),
        new(.70f,.75f,.90f),
    };

    /// <summary>
    /// The loop finds the last entry whose time is at or before t, and times before the first entry
    /// use colour 0. Example: at t = 36.2, i is 1 and 0.1 s has passed since that entry, so the
    /// result is 40% of the way from Col[0] to Col[1].
    /// </summary>
    public static Color Now(float t)
    {
        int i = 0;
        while (i + 1 < At.Length && t >= At[i + 1])
        {
            i++;
        }

        if (i > 0 && t - At[i] < 0.25f)
        {
            return Color.Lerp(Col[i - 1], Col[i], (t - At[i]) / 0.25f);
        }

        return Col[i];
    }

    /// <summary>
    /// The level is 0 before 58 s, then 1, then falls linearly from 1 at 281 s to 0 at 283 s. At
    /// 282 s it returns 0.5, and after 283 s it returns 0.
    /// </summary>
    public static float PoolLevel(float t)
    {
        if (t < 58f || t > 283f)
        {
            return 0f;
        }

        if (t > 281f)
        {
            return 1f - (t - 281f) / 2f;
        }

        return 1f;
    }
}

// -------------------------------------------------------------- curtain ---
// A wavy curtain mesh that opens between frames 1695 and 1826 and is gone at
// 1830. Its light is baked into a texture: a dim wash that brightens into a
// brighter pool, multiplied by the shadow mask.
internal sealed class ScCurtain
{
    public const float HalfWidth = 100f;
    public const float Height = 122f;
    public const float Z = -25.1f;
    /// <summary>
    /// The grid is NX columns by NY rows of vertices, so x/60 and y/24 run from 0 to 1 across the
    /// mesh.
    /// </summary>
    private const int NX = 61, NY = 25;
    private const float OpenFrom = 1695f, OpenTo = 1826f;
    private const float GoneAt = 1830f;

    public const float LampLevelMJ = 15;

    public static readonly Vector3 LightMJ = new(0f, 3f, 94f);
    public static readonly Vector3 LightDancers = new(0f, 3f, 400f);

    public GameObject go;
    private Mesh mesh;
    private Vector3[] verts;
    private Color32[] cols;
    private Texture2D tex;
    private Color32[] px;
    public ShadowMask shadows;
    /// <summary>
    /// Starts at -1 so that the first call to Drive always rebuilds the shape.
    /// </summary>
    private float lastShape = -1;
    private float[] dimLight;
    private float[] brightLight;

    public static ScCurtain Build(Transform stageRoot, Shader layer)
    {
        var c = new ScCurtain();
        c.go = new GameObject("Curtain");
        c.go.transform.SetParent(stageRoot, false);
        c.mesh = new Mesh { name = "MJ_Curtain", hideFlags = HideFlags.HideAndDontSave };
        // MarkDynamic suits the vertex uploads that Drive makes on every frame while the curtain
        // is opening.
        c.mesh.MarkDynamic();
        c.verts = new Vector3[NX * NY];
        c.cols = new Color32[NX * NY];
        var uv = new Vector2[NX * NY];
        var idx = new List<int>();
        for (int y = 0; y < NY; y++)
        for (int x = 0; x < NX; x++)
        {
            // The v coordinate is flipped, so row 0 is the top edge of the curtain at v = 1.
            uv[y * NX + x] = new Vector2(x / 60f, 1 - y / 24f);
            if (x + 1 < NX && y + 1 < NY)
            {
                // Each grid cell gives two triangles, making 60 × 24 × 2 = 2880 in all.
                int i = y * NX + x, j = i + 1, k = i + NX, l = k + 1;
                idx.Add(i); idx.Add(j); idx.Add(k);
                idx.Add(j); idx.Add(l); idx.Add(k);
            }
        }

        // The mesh starts fully closed.
        c.Shape(0);
        c.mesh.vertices = c.verts;
        c.mesh.uv = uv;
        c.mesh.colors32 = c.cols;
        c.mesh.triangles = idx.ToArray();
        // The bounds are fixed and large enough for every shape that Shape makes, so the later
        // vertex updates need no bounds recalculation.
        c.mesh.bounds = new Bounds(new Vector3(0, Height / 2, Z), new Vector3(HalfWidth * 2.4f, 158.6f, 60));

        c.tex = new Texture2D(384, 234, TextureFormat.RGBA32, false)
        {
            name = "MJ_CurtainLight", hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
        };
        c.px = new Color32[384 * 234];
        // Drive reads the mask with the same index as the texture pixels, so it uses the texture's
        // 384 × 234 size.
        c.shadows = new ShadowMask(384, 234, -HalfWidth, HalfWidth, 0, Height, Z);

        // Light brightness at each pixel, before the shadow mask: a dim wash
        // and a brighter one with a pool at the bottom centre.
        c.dimLight = new float[384 * 234];
        c.brightLight = new float[384 * 234];
        for (int j = 0; j < 234; j++)
        {
            float v = (j + 0.5f) / 234f;
            for (int i = 0; i < 384; i++)
            {
                float u = (i + 0.5f) / 384f - 0.5f;
                // u runs from -0.5 to 0.5 and v from 0 to 1. The wash keeps 65% of its level at
                // the side edges and 75% at v = 1.
                c.dimLight[j * 384 + i] = 0.62f * (1 - 0.25f * v) * (1 - 0.35f * u * u * 4);
                float pool = Mathf.Exp(-(u * u) / 0.05f - v * v / 0.12f);
                // The pool peaks where u and v are 0, and that sum is capped at 1. At that peak it
                // reaches 0.55 + 0.65 = 1.2, so the result is clamped to 1.
                c.brightLight[j * 384 + i] = Mathf.Min(1f, 0.55f * (1 - 0.3f * v) * (1 - 0.3f * u * u * 4) + 0.65f * pool);
            }
        }

        var mat = new Material(layer)
        {
            name = "MJ_Curtain", hideFlags = HideFlags.HideAndDontSave, mainTexture = c.tex,
            renderQueue = 2992,
        };
        if (mat.HasProperty("_Color"))
        {
            mat.SetColor("_Color", Color.white);
        }

        c.go.AddComponent<MeshFilter>().sharedMesh = c.mesh;
        var r = c.go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return c;
    }

    /// <summary>
    /// open runs from 0 to 1 and rebuilds every vertex position and shade in place. The caller must
    /// upload verts and cols to the mesh afterwards.
    /// </summary>
    private void Shape(float open)
    {
        for (int y = 0; y < NY; y++)
        {
            float fy = y / 24f;
            for (int x = 0; x < NX; x++)
            {
                float u = x / 60f * 2 - 1, X = u * HalfWidth;
                // Each column opens on its own, starting from the centre. At |u| = 0 it is fully
                // open once open reaches 0.4, and at the side edges (|u| = 1) only when open
                // reaches 1.
                float local = Mathf.Clamp01(open * 2.5f - Mathf.Abs(u) * 1.5f);
                // As a column opens, its lower rows are pulled up toward the top edge. When local
                // is 1, the whole column sits at Height.
                float Y = Height - fy * Height * (1 - local);
                float au = Mathf.Abs(u);
                au = au * au * au;
                // The folds repeat every 18 units across the curtain, with a small shift that
                // varies down its height.
                float ph = X / 18f * 6.2832f + 0.6f * Mathf.Sin(fy * 3.1f);
                // The fold depth grows toward the sides, with the cube of |u|, and grows up to
                // four times as the curtain opens.
                float bulge = 1.3f * (1 + 1.6f * au) * (1 + 3 * local);
                float D = Z + bulge * Mathf.Sin(ph) - 6 * local * fy;
                verts[y * NX + x] = new Vector3(X, Y, D);
                // The folds are shaded from about 0.6 to 1.0 by the cosine of the fold phase.
                // Lower rows darken by up to 30% as they open.
                byte s = (byte)(Mathf.Clamp01((0.8f + 0.2f * Mathf.Cos(ph)) * (1 - 0.3f * local * fy)) * 255);
                cols[y * NX + x] = new Color32(s, s, s, 255);
            }
        }
    }

    /// <summary>
    /// Returns false while the curtain is hidden, which happens from frame 1830 (61 s) onward.
    /// </summary>
    public bool Drive(float t, bool shadowsChanged)
    {
        float f = t * 30;
        bool inShow = f < GoneAt;
        if (go.activeSelf != inShow)
        {
            go.SetActive(inShow);
        }

        if (!inShow)
        {
            return false;
        }

        float open = Mathf.Clamp01((f - OpenFrom) / (OpenTo - OpenFrom));
        // The threshold skips mesh uploads while open is unchanged, before the opening starts and
        // after it ends.
        if (Mathf.Abs(open - lastShape) > 1e-4f)
        {
            Shape(open);
            mesh.vertices = verts;
            mesh.colors32 = cols;
            lastShape = open;
        }

        // fadeIn rises from 2.5 s to 4.5 s, and bright from 36 s to 36.4 s.
        float fadeIn = Mathf.Clamp01((t - 2.5f) / 2f), bright = Mathf.Clamp01((t - 36f) / 0.4f);
        // Without a shadow change, the texture keeps the light it was last drawn with. The fade
        // and the brightening appear only on frames where the caller passes true.
        if (!shadowsChanged)
        {
            return true;
        }

        // Shadows darken by up to 72% while the curtain is closed and disappear once it is fully
        // open.
        float shadowed = 0.72f * (1 - open);
        var mk = shadows.mask;
        int n = px.Length;
        for (int i = 0; i < n; i++)
        {
            // The dim and bright washes are blended by bright, scaled by fadeIn and shadowed, then
            // given a 0.03 floor. Example: l = 0.5 gives the colour (112, 118, 127).
            float l = Mathf.Min(1, (dimLight[i] + (brightLight[i] - dimLight[i]) * bright) * fadeIn
                                 * (1 - shadowed * mk[i]) + 0.03f);
            byte r = (byte)(l * 225), g = (byte)(l * 236), b = (byte)(l * 255);
            px[i] = new Color32(r, g, b, 255);
        }

        tex.SetPixels32(px);
        // No mipmaps are built, and the pixels stay readable for the next rewrite.
        tex.Apply(false, false);
        return true;
    }
}

// --------------------------------------------------------------- crowd ---
// One flat billboard per 6-byte record (three Int16 coordinates in tenths),
// each in a colour from the palette. A blend shape moves the top of every
// billboard sideways and down, and Drive sways it on the beat.
internal sealed class ScCrowd
{
    public SkinnedMeshRenderer smr;
    public int count;

    private static readonly Color32[] Palette =
    {
        new(255, 70, 190, 255), new(80, 255, 110, 255), new(255, 230, 60, 255),
        new(240, 240, 255, 255), new(80, 120, 255, 255), new(190, 90, 255, 255),
        new(60, 230, 255, 255), new(255, 140, 40, 255),
    };

    public static ScCrowd Build(Transform stageRoot, Shader layer, byte[] data)
    {
        // Bytes left over after the last whole record are ignored. With fewer than 6 bytes there
        // is no crowd, and null is returned.
        int n = data.Length / 6;
        if (n == 0)
        {
            return null;
        }

        var c = new ScCrowd();
        c.count = n;
        var vertices = new Vector3[n * 4];
        var swayDeltas = new Vector3[n * 4];
        var colors = new Color32[n * 4];
        var uv = new Vector2[n * 4];
        var indices = new int[n * 6];
        // The fixed seed gives the same leans and colours on every run.
        var rng = new System.Random(4242);
        for (int i = 0; i < n; i++)
        {
            // The values are read in the platform's byte order. A stored 123 becomes 12.3.
            float x = BitConverter.ToInt16(data, i * 6) * 0.1f, y = BitConverter.ToInt16(data, i * 6 + 2) * 0.1f,
                z = BitConverter.ToInt16(data, i * 6 + 4) * 0.1f;
            // The head is offset sideways by up to ±0.6 from the feet, on a figure 0.55 wide and
            // 3.4 tall.
            float lateral = (float)(rng.NextDouble() - 0.5) * 1.2f;
            var feet = new Vector3(x, y, z);
            var head = new Vector3(x + lateral, y + 3.4f, z);
            int v = i * 4;
            vertices[v + 0] = feet + new Vector3(-0.275f, 0, 0);
            vertices[v + 1] = head + new Vector3(-0.275f, 0, 0);
            vertices[v + 2] = head + new Vector3(0.275f, 0, 0);
            vertices[v + 3] = feet + new Vector3(0.275f, 0, 0);
            // Only the two head vertices get this delta, so at full weight the top moves 2.4
            // sideways and 0.5 down while the feet stay put.
            var wave = new Vector3(2.4f, -0.5f, 0);
            swayDeltas[v + 1] = wave;
            swayDeltas[v + 2] = wave;
            var outfit = Palette[rng.Next(Palette.Length)];
            colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = outfit;
            uv[v + 0] = new Vector2(0, 0);
            uv[v + 1] = new Vector2(0, 1);
            uv[v + 2] = new Vector2(1, 1);
            uv[v + 3] = new Vector2(1, 0);
            int p = i * 6;
            indices[p] = v;
            indices[p + 1] = v + 1;
            indices[p + 2] = v + 2;
            indices[p + 3] = v;
            indices[p + 4] = v + 2;
            indices[p + 5] = v + 3;
        }

        var m = new Mesh { name = "MJ_Crowd", hideFlags = HideFlags.HideAndDontSave };
        // 32-bit indices allow more than 65,535 vertices, which means more than 16,383 figures.
        m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = vertices;
        m.colors32 = colors;
        m.uv = uv;
        m.triangles = indices;
        m.AddBlendShapeFrame("sway", 100f, swayDeltas, null, null);
        // These bounds leave out the blend shape, which is why the renderer's bounds are enlarged
        // below.
        m.RecalculateBounds();

        // Body silhouette: tapering to the sides, cut off at the top, brighter
        // upwards, with a lighter stripe down the middle.
        var tint = new Texture2D(8, 32, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
        };
        var shade = new Color[8 * 32];
        for (int j = 0; j < 32; j++)
        {
            float v = (j + 0.5f) / 32f;
            for (int i = 0; i < 8; i++)
            {
                float side = Mathf.Abs((i + 0.5f) / 8f * 2 - 1);
                // The alpha falls from 1 at the centre to 0.1 at the edges, drops to 0 over the
                // top tenth and rises from 0.55 at the bottom to 1 at the top.
                float alpha = Mathf.Clamp01(1.2f - side * 1.1f) * Mathf.Clamp01(1 - Mathf.Max(0, v - 0.9f) * 10)
                              * (0.55f + 0.45f * v);
                float glow = Mathf.Clamp01(1 - side * 2.2f) * 0.6f;
                shade[j * 8 + i] = new Color(1, 1, 1, alpha) + new Color(glow, glow, glow, 0);
            }
        }

        tint.SetPixels(shade);
        // The second argument releases the texture's CPU copy once it has been uploaded.
        tint.Apply(false, true);

        var mat = new Material(layer)
        {
            name = "MJ_Crowd", hideFlags = HideFlags.HideAndDontSave, renderQueue = 2994,
            mainTexture = tint,
        };

        var go = new GameObject("Crowd");
        go.transform.SetParent(stageRoot, false);
        c.smr = go.AddComponent<SkinnedMeshRenderer>();
        c.smr.sharedMesh = m;
        c.smr.sharedMaterial = mat;
        var bounds = m.bounds;
        // The 8-unit margin covers the 2.4 sideways sway. With updateWhenOffscreen off, these
        // fixed bounds are what is used for culling.
        bounds.Expand(8);
        c.smr.localBounds = bounds;
        c.smr.updateWhenOffscreen = false;
        c.smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        c.smr.receiveShadows = false;
        return c;
    }

    public void Drive(float t, float beatFrames, float firstBeatFrame)
    {
        // One full sway every two beats, in step with the first beat.
        float phase = (t * 30 - firstBeatFrame) / (beatFrames * 2);
        // w runs from 0 to 1. It is 0.5 on the first beat and reaches 1 half a beat later, when
        // phase is 0.25.
        float w = 0.5f + 0.5f * Mathf.Sin(phase * 6.2832f);
        // Index 0 is the single "sway" shape, and 100 is its full weight.
        smr.SetBlendShapeWeight(0, w * 100f);
    }
}
