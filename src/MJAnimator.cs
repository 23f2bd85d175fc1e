using System;
using UnityEngine;

namespace JalmeNex
{
    /// <summary>
    /// Drives the humanoid model every frame from its measured speed, the current mode and an
    /// optional look target. Dance mode samples a dance clip; every other mode is evaluated by
    /// the pose solver. The result is blended into the bones, and the hair trails the head.
    /// </summary>
    public class MJAnimator : MonoBehaviour
    {
        Transform modelRoot;
        Transform[] bones;
        Transform hair;
        SkinnedMeshRenderer skin;
        MaterialPropertyBlock eyeBlock;
        bool bound;

        Anim mode;
        float modeStart;
        float phase;
        float speed;
        Vector3 lastPos;
        Quaternion hairRot;
        bool hairInit;

        readonly Pose cur = new Pose();
        readonly Pose target = new Pose();
        readonly PoseSolver solver = new PoseSolver();
        bool first = true;
        float eyeGlow = -1f;

        /// <summary>Side-step travel direction in world space; drives the lean.</summary>
        [NonSerialized] public Vector3 leanWorld;
        /// <summary>Stalker looks here.</summary>
        [NonSerialized] public Transform lookTarget;
        /// <summary>Dance beat phase, set by the dance module.</summary>
        [NonSerialized] public float beat;
        /// <summary>Seconds since the current dance began.</summary>
        [NonSerialized] public float danceTime;
        /// <summary>The dance clip this animator plays; Plugin.Dance is used when it is not set.</summary>
        [NonSerialized] public DanceClip clip;
        [NonSerialized] public float blendRate = 13f;

        public float Speed { get { return speed; } }
        public Anim Mode { get { return mode; } }

        void Awake() { Bind(); }
        void OnEnable() { lastPos = transform.position; }

        // ── binding ──────────────────────────────────────────────────────────

        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        void Bind()
        {
            if (bound) return;
            modelRoot = transform.Find("Model");
            // Bind is retried from LateUpdate until the model and all 17 bones exist; bound stays
            // false until then.
            if (modelRoot == null) return; // not instantiated yet — retry next frame

            bones = new Transform[Rig.Count];
            for (int i = 0; i < Rig.Count; i++)
            {
                bones[i] = FindDeep(modelRoot, Rig.Names[i]);
                if (bones[i] == null) return;
            }
            hair = FindDeep(modelRoot, "Hair");
            var body = modelRoot.Find("Body");
            skin = body != null ? body.GetComponent<SkinnedMeshRenderer>() : null;
            bound = true;
            modeStart = Time.time;
            lastPos = transform.position;
        }

        public void SetMode(Anim m)
        {
            if (m == mode) return;
            mode = m;
            modeStart = Time.time;
        }

        /// <summary>Restart the per-mode timer without changing mode (a fresh dance from rest).</summary>
        public void Retrigger() { modeStart = Time.time; }

        /// <summary>
        /// Sets the eye emission intensity through a property block on the body's second
        /// material. Skipped when the value has not changed noticeably.
        /// </summary>
        public void SetEyeGlow(float intensity)
        {
            if (!bound || skin == null) return;
            // Changes below 0.004 are ignored to avoid re-uploading the property block every
            // frame.
            if (Mathf.Abs(intensity - eyeGlow) < 0.004f) return;
            eyeGlow = intensity;
            try
            {
                if (eyeBlock == null) eyeBlock = new MaterialPropertyBlock();
                var c = new Color(intensity, intensity, intensity, 1f);
                eyeBlock.SetColor("_EmissiveColor", c);
                eyeBlock.SetColor("_EmissionColor", c);
                // Material index 1 is the body material that carries the eyes.
                skin.SetPropertyBlock(eyeBlock, 1);
            }
            catch (Exception) { }
        }

        // ── evaluate + commit ────────────────────────────────────────────────

        void LateUpdate()
        {
            if (!bound)
            {
                Bind();
                if (!bound) return;
            }
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // Speed: horizontal travel per second, smoothed.
            var p = transform.position;
            var d = p - lastPos;
            d.y = 0f;
            lastPos = p;
            float raw = d.magnitude / dt;
            // A jump above 40 units per second counts as zero speed, so a teleport never drives
            // the stride or the blend.
            if (raw > 40f) raw = 0f; // a respawn/teleport frame, not a run
            // Frame-rate independent smoothing: at 60 fps the step is about 1 - e^-0.15, roughly
            // 14% of the gap per frame.
            speed = Mathf.Lerp(speed, raw, 1f - Mathf.Exp(-9 * dt));

            // A walk that has nearly stopped plays as idle, so the stride doesn't shrink to nothing.
            var m = mode;
            if (mode == Anim.Walk && speed < 0.35f) m = Anim.Idle;

            float scale = 0f;
            switch (m)
            {
                case Anim.Walk:     scale = Mathf.Min(speed / (1.04f * Rig.WorldScale), 2.4f); break;
                case Anim.Sneak:    scale = Mathf.Min(speed / (0.68f * Rig.WorldScale), 2.7f); break;
                case Anim.Moonwalk: scale = Mathf.Min(speed / (0.84f * Rig.WorldScale), 1.9f); break;
            }
            // Stride phase advances in proportion to speed over a per-mode stride length; for
            // example, walking at 2.8 gives 2.8 / 1.404, about 2 cycles per second, capped at 2.4.
            phase += scale * dt;
            // Wrapping by a whole 1000 keeps float precision without a visible jump, provided the
            // pose solver treats phase as periodic in whole units.
            if (phase > 1000f) phase -= 1000f;

            float stateTime = Time.time - modeStart;
            float rate = blendRate;
            var dclip = clip ?? Plugin.Dance;

            if (m == Anim.Dance && dclip != null)
            {
                // Authored loops: sampled at the time since the dance began.
                dclip.Sample(Mathf.Max(0f, danceTime), target);
                // The blend starts soft at 9 and stiffens to 45 over the first half second, so
                // entering a dance eases in and then tracks the clip closely.
                rate = Mathf.Lerp(9f, 45f, Mathf.Clamp01(stateTime / 0.5f));
            }
            else
            {
                var inp = default(AnimIn);
                inp.time = Time.time;
                inp.phase = phase;
                inp.stateTime = stateTime;
                inp.beat = beat;
                // Side-step direction in the body's own frame.
                var ll = transform.InverseTransformDirection(leanWorld);
                // Lean is divided by the same world scale that root motion is later multiplied
                // by, so both share one scale.
                inp.lean = new Vector3(ll.x / Rig.WorldScale, 0f, ll.z / Rig.WorldScale);

                if (lookTarget != null)
                {
                    var eye = p + Vector3.up * 2.35f;
                    if (m == Anim.Peek)
                        eye += new Vector3(leanWorld.x, 0f, leanWorld.z);
                    var to = transform.InverseTransformDirection(lookTarget.position - eye);
                    float flat = Mathf.Sqrt(to.x * to.x + to.z * to.z);
                    // Below 0.05 of horizontal distance the yaw is unstable, so the look angles
                    // stay at zero, which leaves the head unturned.
                    if (flat > 0.05f)
                    {
                        inp.lookYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                        inp.lookPitch = -Mathf.Atan2(to.y, flat) * Mathf.Rad2Deg;
                    }
                }

                solver.Evaluate(m, ref inp, target);
            }

            // The first evaluated pose is copied outright so the model does not blend in from its
            // rest pose.
            if (first)
            {
                cur.CopyFrom(target);
                first = false;
            }
            else
                cur.BlendTowards(target, 1f - Mathf.Exp(-rate * dt));

            // Writes assume every one of the 17 bones was found, which Bind guarantees before it
            // sets bound.
            for (int i = 0; i < Rig.Count; i++) bones[i].localRotation = cur.rot[i];
            bones[Rig.Hips].localPosition = cur.hipsPos;
            modelRoot.localPosition = cur.rootPos * Rig.WorldScale;
            modelRoot.localRotation = cur.rootRot;

            // Hair trails the head, eased toward a blend of the head and body rotations.
            if (hair != null)
            {
                // While dead, the hair weight slides from 0.8 to 0.1 over 0.8 seconds, so the hair
                // follows the falling head more closely.
                float k = m == Anim.Dead ? Mathf.Lerp(0.8f, 0.1f, Mathf.Clamp01(stateTime / 0.8f)) : 0.8f;
                var want = Quaternion.Slerp(bones[Rig.Head].rotation, transform.rotation, k);
                // The first frame snaps the hair to its target so it does not swing in from
                // identity.
                if (!hairInit) { hairRot = want; hairInit = true; }
                hairRot = Quaternion.Slerp(hairRot, want, 1f - Mathf.Exp(-7f * dt));
                hair.rotation = hairRot;
            }
        }
    }
}
