/*
 * Plays a short explosion effect: Spawn makes sure the shared sphere mesh and the fire and smoke
 * materials exist, places a new object at the given world position and has Build fill it with 26
 * sphere puffs and a point light. Each frame, Update drives every puff's scale and position and
 * the light's intensity from one age counter, and destroys the whole object when that age reaches
 * Life. The mesh and both materials are static and shared by every explosion; each explosion owns
 * only its own puffs and light.
 */
using System;
using UnityEngine;

namespace JalmeNex;

internal sealed class MJFire : MonoBehaviour
{
    /// <summary>
    /// Doubles as the ready flag: once it holds a mesh, Ensure skips all setup.
    /// </summary>
    private static Mesh sphere;
    private static Material fireMat, smokeMat;

    /// <summary>
    /// Puff is a struct, so Update reads a copy, but that copy's Transform field still points at
    /// the live puff object, so its changes take effect.
    /// </summary>
    private struct Puff
    {
        public Transform t;
        public Vector3 dir;
        public float delay, size, speed;
        public bool fire;
    }

    private readonly System.Collections.Generic.List<Puff> puffs = new();
    private float age;
    /// <summary>
    /// Total lifetime in seconds; it is also the outward speed factor for fire puffs.
    /// </summary>
    private const float Life = 2.2f;
    private Light flash;

    /// <summary>
    /// Failures are logged and swallowed, and a missing shader means no effect at all, so callers
    /// never have to handle an error here.
    /// </summary>
    public static void Spawn(Transform parent, Vector3 worldPos, float size)
    {
        try
        {
            if (!Ensure())
            {
                return;
            }

            var go = new GameObject("MJ_Explosion");
            go.transform.SetParent(parent, true);
            // The world position is set after parenting, so the parent's transform cannot shift
            // the explosion.
            go.transform.position = worldPos;
            go.AddComponent<MJFire>().Build(size);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Explosion effect unavailable: " + e.Message);
        }
    }

    private static bool Ensure()
    {
        if (sphere != null)
        {
            return true;
        }

        // The first shader found in the list is used.
        var sh = MJAssets.FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
        if (sh == null)
        {
            return false;
        }

        fireMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        MJAssets.SetCol(fireMat, new Color(1f, 0.55f, 0.12f, 1), "_BaseColor", "_Color");
        MJAssets.SetF(fireMat, 0f, "_EmissiveExposureWeight");
        MJAssets.SetCol(fireMat, new Color(6f, 2.6f, 0.5f, 1), "_EmissiveColor", "_EmissionColor");
        fireMat.EnableKeyword("_EMISSION");
        MJAssets.Validate(fireMat);

        smokeMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        MJAssets.SetCol(smokeMat, new Color(0.2f, 0.18f, 0.17f, 1), "_BaseColor", "_Color");
        MJAssets.SetF(smokeMat, 0f, "_EmissiveExposureWeight");
        MJAssets.SetCol(smokeMat, new Color(0.25f, 0.12f, 0.05f, 1), "_EmissiveColor", "_EmissionColor");
        MJAssets.Validate(smokeMat);

        // A temporary primitive is created only to take its sphere mesh, then destroyed.
        var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere = prim.GetComponent<MeshFilter>().sharedMesh;
        Destroy(prim);
        return sphere != null;
    }

    private void Build(float size)
    {
        var rnd = new System.Random(Environment.TickCount);
        // Indices 0 to 15 become fire puffs and 16 to 25 become smoke puffs.
        for (int i = 0; i < 26; ++i)
        {
            bool fire = i < 16;
            var go = new GameObject(fire ? "Fire" : "Smoke");
            go.transform.SetParent(transform, false);
            float a = (float)(rnd.NextDouble() * Math.PI * 2);
            // The angle picks a horizontal heading, and the upward part is between 0.4 and 1.4
            // before normalising, so every puff leans upward.
            var dir = new Vector3(Mathf.Cos(a), 0.4f + (float)rnd.NextDouble(), Mathf.Sin(a)).normalized;
            go.transform.localPosition = dir * (0.2f * size);
            // A zero scale keeps each puff invisible until its delay has passed.
            go.transform.localScale = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = sphere;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = fire ? fireMat : smokeMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Fire starts within 0.08 s and smoke starts 0.15 to 0.40 s in. Peak size is 0.77 to
            // 1.43 times size for fire and 1.12 to 2.08 times size for smoke.
            puffs.Add(new Puff
            {
                t = go.transform, dir = dir, fire = fire,
                delay = fire ? 0.08f * (float)rnd.NextDouble() : 0.15f + 0.25f * (float)rnd.NextDouble(),
                size = (fire ? 1.1f : 1.6f) * (0.7f + 0.6f * (float)rnd.NextDouble()) * size,
                speed = (fire ? Life : 1.2f) * size,
            });
        }

        var lgo = new GameObject("Flash");
        lgo.transform.SetParent(transform, false);
        lgo.transform.localPosition = new Vector3(0, 0.5f * size, 0);
        flash = lgo.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(1f, 0.6f, 0.25f);
        flash.range = 30 * size;
        flash.intensity = 8000;
        try
        {
            // The HDRP light settings sit inside a try block; if they fail, the plain Light values
            // set above are kept.
            var hd = lgo.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            UnityEngine.Rendering.HighDefinition.HDAdditionalLightData.InitDefaultHDAdditionalLightData(hd);
            hd.SetRange(30 * size);
            hd.SetIntensity(8000, UnityEngine.Rendering.HighDefinition.LightUnit.Candela);
            hd.EnableShadows(false);
        }
        catch (Exception)
        {
        }
    }

    private void Update()
    {
        // Unscaled time keeps the effect running while game time is slowed or paused, and the 0.1
        // s cap limits how far one long frame can move it.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        age += dt;
        if (age >= Life)
        {
            Destroy(gameObject);
            return;
        }

        for (int i = 0; i < puffs.Count; ++i)
        {
            var p = puffs[i];
            // u is each puff's own progress from 0 to 1 after its delay; before the delay it stays
            // 0, so the scale stays 0.
            float u = Mathf.Clamp01((age - p.delay) / (Life - p.delay));
            float grow = Mathf.Clamp01(u / (p.fire ? 0.12f : 0.3f));
            // The fade begins at u 0.2 for fire and 0.45 for smoke and lasts 0.55 of the span.
            // Fire is gone by u 0.75, while smoke shrinks until u 1.
            float fade = 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((u - (p.fire ? 0.2f : 0.45f)) / 0.55f));
            float s = p.size * Mathf.Sin(grow * Mathf.PI * 0.5f) * fade;
            p.t.localScale = new Vector3(s, s, s);
            // The outward drift slows linearly to zero as u nears 1, on top of a steady rise of
            // 0.8 for fire or 1.4 for smoke per second.
            p.t.localPosition += (p.dir * p.speed * (1 - u) + Vector3.up * (p.fire ? 0.8f : 1.4f)) * dt;
        }

        if (flash != null)
        {
            // The squared falloff ends the flash at 0.6 s. At 0.3 s, f is 0.5 and the intensity is
            // 8000 × 0.25 = 2000.
            float f = Mathf.Clamp01(1 - age / 0.6f);
            flash.intensity = 8000 * f * f;
            try
            {
                var hd = flash.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                if (hd != null)
                {
                    hd.SetIntensity(8000 * f * f, UnityEngine.Rendering.HighDefinition.LightUnit.Candela);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
