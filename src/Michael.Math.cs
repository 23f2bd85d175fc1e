/*
 * Static helpers for quaternion building (axis-angle, per-axis, Euler order), normalisation, slerp
 * and from-to rotations, plus scalar easing, periodic waves and an analytic two-bone solve. FromTo
 * builds on N and AA, Slerp and FromTo finish through Norm, and TwoBone uses N and the shared
 * read-only axis constants. None of the methods keep state between calls.
 */
using UnityEngine;

namespace JalmeNex;

// Hand-built vector and quaternion helpers.

public static class M
{
    public static readonly Vector3 Down = new Vector3(0f, -1f, 0f);
    public static readonly Vector3 Up = new Vector3(0f, 1f, 0f);
    public static readonly Vector3 Fwd = new Vector3(0f, 0f, 1f);
    public static readonly Vector3 Right = new Vector3(1f, 0f, 0f);
    public static readonly Quaternion Id = new Quaternion(0f, 0f, 0f, 1f);

    /// <summary>
    /// Degrees to radians: 180 * D2R is about 3.14159.
    /// </summary>
    public const float D2R = 0.017453292f;

    public static Quaternion AA(Vector3 axis, float deg)
    {
        // The sine is divided by the axis length, so the axis need not be unit length. For
        // example, axis (0,2,0) at 90 degrees gives y = 0.707/2*2 = 0.707 and w = 0.707.
        float len = Mathf.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
        if (len < 1e-6f)
        {
            return Id;
        }
        float half = deg * D2R * 0.5f;
        float s = Mathf.Sin(half) / len;
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
    }

    public static Quaternion X(float deg)
    {
        float h = deg * D2R * 0.5f;
        return new Quaternion(Mathf.Sin(h), 0f, 0f, Mathf.Cos(h));
    }

    public static Quaternion Y(float deg)
    {
        float h = deg * D2R * 0.5f;
        return new Quaternion(0f, Mathf.Sin(h), 0f, Mathf.Cos(h));
    }

    public static Quaternion Z(float deg)
    {
        float h = deg * D2R * 0.5f;
        return new Quaternion(0f, 0f, Mathf.Sin(h), Mathf.Cos(h));
    }

    public static Quaternion Euler(float x, float y, float z)
    {
        // With Unity's quaternion product, Z is applied to a vector first, then X, then Y.
        return Y(y) * X(x) * Z(z);
    }

    public static Quaternion Inv(Quaternion q)
    {
        // The conjugate equals the inverse only for unit quaternions.
        return new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    public static Quaternion Norm(Quaternion q)
    {
        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        // A near-zero quaternion returns identity instead of dividing by almost zero.
        if (m < 1e-8f)
        {
            return Id;
        }
        return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        if (t <= 0f)
        {
            return a;
        }
        if (t >= 1f)
        {
            return b;
        }
        float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        // q and -q are the same rotation; flipping b keeps the blend on the shorter arc.
        if (d < 0f)
        {
            b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            d = -d;
        }
        float wa, wb;
        // Near-parallel inputs make sin(th) close to zero, so plain linear weights are used and
        // Norm restores unit length.
        if (d > 0.9995f)
        {
            wa = 1f - t;
            wb = t;
        }
        else
        {
            float th = Mathf.Acos(Mathf.Clamp(d, -1f, 1f));
            float s = Mathf.Sin(th);
            wa = Mathf.Sin((1f - t) * th) / s;
            wb = Mathf.Sin(t * th) / s;
        }
        return Norm(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
    }

    // From-To, handles the antiparallel case
    public static Quaternion FromTo(Vector3 a, Vector3 b)
    {
        a = N(a);
        b = N(b);
        float dot = Vector3.Dot(a, b);
        if (dot > 0.99999f)
        {
            return Id;
        }
        if (dot < -0.99999f)
        {
            // Any axis perpendicular to a works for a 180 degree turn. Crossing with Right fails
            // when a lies along x, so Fwd is tried next.
            Vector3 o = Vector3.Cross(a, Right);
            if (o.sqrMagnitude < 1e-4f)
            {
                o = Vector3.Cross(a, Fwd);
            }
            return AA(o, 180f);
        }
        Vector3 c = Vector3.Cross(a, b);
        // Normalising (a×b, 1+dot) gives half the angle. For a=(1,0,0) and b=(0,1,0) this is
        // (0,0,1,1), which becomes (0,0,0.707,0.707), a 90 degree turn about z.
        return Norm(new Quaternion(c.x, c.y, c.z, 1f + dot));
    }

    public static Vector3 N(Vector3 v)
    {
        float m = Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        // A near-zero input yields the zero vector, not a unit vector.
        return m < 1e-7f ? V(0f, 0f, 0f) : V(v.x / m, v.y / m, v.z / m);
    }

    public static Vector3 V(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    public static float Clamp01(float t)
    {
        return t < 0f ? 0f : (t > 1f ? 1f : t);
    }

    public static float Smooth(float t)
    {
        t = Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    public static float Smooth(float a, float b, float x)
    {
        return Smooth((x - a) / (b - a));
    }

    public static float Frac(float x)
    {
        // The result stays in [0,1) for negative inputs too: -0.25 gives 0.75.
        return x - Mathf.Floor(x);
    }

    public static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
        return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static float Sin01(float cycles)
    {
        // 6.2831855 is 2π, so input is in cycles: 0.25 gives 1.
        return Mathf.Sin(cycles * 6.2831855f);
    }

    public static float Cos01(float cycles)
    {
        return Mathf.Cos(cycles * 6.2831855f);
    }

    // 1 on the beat, decaying through it
    public static float Pulse(float beats, float sharp)
    {
        // The value resets at each whole beat. Beat 2.5 with sharp 4 gives exp(-2), about 0.135.
        return Mathf.Exp(-Frac(beats) * sharp);
    }

    // Analytic two-bone solve.  d1 is the world direction for the upper
    // bone (unit length), d2 for the lower bone.  The pole hint is given
    // per call.
    public static void TwoBone(Vector3 target, float l1, float l2, Vector3 hint, out Vector3 d1, out Vector3 d2)
    {
        float dist = Mathf.Sqrt(target.x * target.x + target.y * target.y + target.z * target.z);
        // The reach is clamped just short of full extension and just above the fully folded
        // length.
        float max = l1 + l2 - 0.002f;
        float min = Mathf.Abs(l1 - l2) + 0.02f;
        Vector3 want;
        if (dist < 1e-5f)
        {
            // A target at the origin has no direction, so the limb aims down at the minimum reach.
            want = Down;
            dist = min;
        }
        else
        {
            want = V(target.x / dist, target.y / dist, target.z / dist);
        }
        if (dist > max)
        {
            dist = max;
        }
        if (dist < min)
        {
            dist = min;
        }
        // Law of cosines for the angle between the upper bone and the target line. With l1=l2=0.41
        // and dist 0.6, this gives 0.36/0.492, about 0.732.
        float cos1 = (l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist);
        cos1 = Mathf.Clamp(cos1, -1f, 1f);
        float sin1 = Mathf.Sqrt(Mathf.Max(0f, 1f - cos1 * cos1));
        // The hint is projected perpendicular to the target line. If it lies along the target
        // line, Fwd and then Right are used instead.
        Vector3 pole = hint - want * Vector3.Dot(hint, want);
        if (pole.sqrMagnitude < 1e-6f)
        {
            pole = Fwd - want * Vector3.Dot(Fwd, want);
            if (pole.sqrMagnitude < 1e-6f)
            {
                pole = Right - want * Vector3.Dot(Right, want);
            }
        }
        pole = N(pole);
        d1 = N(want * cos1 + pole * sin1);
        Vector3 elbow = d1 * l1;
        // The lower bone aims at the clamped point want*dist, not at the raw target.
        d2 = N((want * dist) - elbow);
    }
}
