// Stand-in for Unity's physics (UnityEngine.Collider, BoxCollider, CapsuleCollider, Rigidbody,
// Physics): no simulation; Linecast and Raycast test the scene's enabled BoxColliders.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World-space box around the collider.
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        // World AABB of a local box given by its center and size.
        protected Bounds LocalBoxToWorld(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 h = size * 0.5f;
            Bounds b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                b.Encapsulate(m.MultiplyPoint3x4(center + c));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get { return LocalBoxToWorld(center, size); }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                size[direction] = Mathf.Max(height, radius * 2f);
                return LocalBoxToWorld(center, size);
            }
        }
    }

    /// <summary>
    /// Nothing here moves a body: velocity and useGravity are only stored, whereas Unity's
    /// Rigidbody applies gravity and velocity on each physics step.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// This always gives the hit collider's own transform, whereas Unity gives the transform of
        /// the attached Rigidbody when there is one.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Cast(start, d, d.magnitude, layerMask, queryTriggerInteraction, out _);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        }

        // Nearest hit along the ray against every enabled BoxCollider on an active object whose
        // layer is in the mask. A box that contains the origin is not hit, as in Unity.
        static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            float len = direction.magnitude;
            if (len < 1e-6f) return false;
            Vector3 dir = direction / len;
            bool found = false;
            float best = maxDistance;
            // Only BoxColliders are tested, so a CapsuleCollider or any other shape is never hit,
            // unlike Unity, whose queries test every collider type.
            foreach (BoxCollider c in Object.FindObjectsOfType<BoxCollider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                // In the box's local space the ray stays straight and t stays the world distance.
                Matrix4x4 m = c.transform.worldToLocalMatrix;
                Vector3 o = m.MultiplyPoint3x4(origin);
                Vector3 d = m.MultiplyVector(dir);
                Vector3 h = c.size * 0.5f;
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float lo = c.center[i] - Math.Abs(h[i]), hi = c.center[i] + Math.Abs(h[i]);
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        if (o[i] < lo || o[i] > hi) miss = true;
                        continue;
                    }
                    float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                    if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                    if (t1 > tMin) { tMin = t1; axis = i; }
                    if (t2 < tMax) tMax = t2;
                    if (tMin > tMax) miss = true;
                }
                if (miss || axis < 0 || tMin < 0f || tMin > best) continue;
                Vector3 n = Vector3.zero;
                n[axis] = d[axis] > 0f ? -1f : 1f;
                best = tMin;
                found = true;
                hit = new RaycastHit
                {
                    point = origin + dir * tMin,
                    distance = tMin,
                    normal = c.transform.TransformDirection(n).normalized,
                    collider = c
                };
            }
            return found;
        }
    }
}
