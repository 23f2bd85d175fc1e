// Stand-in for Unity's navigation (UnityEngine.AI.NavMesh, NavMeshAgent, NavMeshPath): the whole
// world is walkable but for the walls (tall boxes on the Room and Colliders layers); a path bends
// round their corners and an agent walks it at its speed.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0,
        LowQualityObstacleAvoidance = 1,
        MedQualityObstacleAvoidance = 2,
        GoodQualityObstacleAvoidance = 3,
        HighQualityObstacleAvoidance = 4
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The nearest point on the mesh: the point itself, or out of the walls it stands in.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 p = Walls.Out(Walls.Around(sourcePosition.y, 0.5f), sourcePosition);
            float d = Vector3.Distance(p, sourcePosition);
            hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, mask = 1, hit = d <= maxDistance };
            return hit.hit;
        }
    }

    // Shortest way round the walls: from corner to corner of the walls, each grown by the
    // walker's radius (the mesh keeps that far from them). A start or goal in a wall is moved out.
    internal static class Walls
    {
        private const int Layers = (1 << 8) | (1 << 11);

        // The walls (seen from above, grown by radius) a walker at height y meets.
        public static List<Rect> Around(float y, float radius)
        {
            List<Rect> walls = new List<Rect>();
            foreach (BoxCollider c in Object.FindObjectsOfType<BoxCollider>())
            {
                if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
                if ((Layers & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                // Only what stands in a walker's way, from knee to head height.
                if (b.max.y < y + 0.5f || b.min.y > y + 1.8f) continue;
                walls.Add(new Rect(b.min.x - radius, b.min.z - radius, b.size.x + 2f * radius, b.size.z + 2f * radius));
            }
            return walls;
        }

        // The nearest point out of every wall.
        public static Vector3 Out(List<Rect> walls, Vector3 p)
        {
            for (int k = 0; k < 4; k++)
            {
                Rect r = walls.Find(w => In(w, p));
                if (r.width <= 0f) break;
                float[] gaps = { p.x - r.xMin, r.xMax - p.x, p.z - r.yMin, r.yMax - p.z };
                int i = Array.IndexOf(gaps, Mathf.Min(gaps));
                if (i == 0) p.x = r.xMin - 0.02f;
                else if (i == 1) p.x = r.xMax + 0.02f;
                else if (i == 2) p.z = r.yMin - 0.02f;
                else p.z = r.yMax + 0.02f;
            }
            return p;
        }

        public static Vector3[] Route(Vector3 from, Vector3 to, float radius)
        {
            List<Rect> walls = Around(from.y, radius);
            Vector3 start = Out(walls, from);
            to = Out(walls, to);
            // A walker standing in a wall's margin first steps out of it.
            List<Vector3> nodes = new List<Vector3> { start, to };
            foreach (Rect r in walls)
            {
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p = new Vector3((i & 1) == 0 ? r.xMin - 0.02f : r.xMax + 0.02f, from.y, (i & 2) == 0 ? r.yMin - 0.02f : r.yMax + 0.02f);
                    if (!walls.Exists(w => In(w, p))) nodes.Add(p);
                }
            }
            // Dijkstra from the start (0) to the goal (1).
            int n = nodes.Count;
            float[] dist = new float[n];
            int[] prev = new int[n];
            bool[] done = new bool[n];
            for (int i = 0; i < n; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
            dist[0] = 0f;
            while (true)
            {
                int u = -1;
                for (int i = 0; i < n; i++) if (!done[i] && dist[i] < float.MaxValue && (u < 0 || dist[i] < dist[u])) u = i;
                if (u < 0 || u == 1) break;
                done[u] = true;
                for (int v = 0; v < n; v++)
                {
                    if (done[v]) continue;
                    float d = dist[u] + Vector3.Distance(nodes[u], nodes[v]);
                    if (d < dist[v] && !walls.Exists(w => Crosses(w, nodes[u], nodes[v]))) { dist[v] = d; prev[v] = u; }
                }
            }
            // No way round (another part of the map): null; callers go straight there, a partial path.
            if (prev[1] < 0) return null;
            List<Vector3> path = new List<Vector3>();
            for (int i = 1; i >= 0; i = prev[i]) path.Insert(0, nodes[i]);
            if (start != from) path.Insert(0, from);
            return path.ToArray();
        }

        private static bool In(Rect r, Vector3 p)
        {
            return p.x > r.xMin && p.x < r.xMax && p.z > r.yMin && p.z < r.yMax;
        }

        // Whether the segment a-b passes through the inside of r (seen from above).
        private static bool Crosses(Rect r, Vector3 a, Vector3 b)
        {
            float t0 = 0f, t1 = 1f;
            float[] o = { a.x, a.z }, d = { b.x - a.x, b.z - a.z }, lo = { r.xMin, r.yMin }, hi = { r.xMax, r.yMax };
            for (int i = 0; i < 2; i++)
            {
                if (Math.Abs(d[i]) < 1e-6f)
                {
                    if (o[i] <= lo[i] || o[i] >= hi[i]) return false;
                    continue;
                }
                float u0 = (lo[i] - o[i]) / d[i], u1 = (hi[i] - o[i]) / d[i];
                if (u0 > u1) { float t = u0; u0 = u1; u1 = t; }
                t0 = Math.Max(t0, u0);
                t1 = Math.Min(t1, u1);
                if (t1 - t0 <= 1e-4f) return false;
            }
            return true;
        }
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, corners.Length);
            Array.Copy(corners, results, n);
            return n;
        }

        public void ClearCorners()
        {
            corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public int avoidancePriority { get; set; } = 50;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public Vector3 velocity { get; set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh { get { return enabled && gameObject.activeInHierarchy; } }

        private Vector3 dest;
        private Vector3[] route = new Vector3[0];
        private int leg;

        public Vector3 destination
        {
            get { return dest; }
            set { SetDestination(value); }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            dest = target;
            route = Walls.Route(transform.position, target, radius) ?? new[] { transform.position, target };
            leg = 1;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        // The path from the agent round the walls to the target.
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.ClearCorners();
            if (!isOnNavMesh) return false;
            path.corners = Walls.Route(transform.position, targetPosition, radius);
            path.status = path.corners != null ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            path.corners = path.corners ?? new[] { transform.position, targetPosition };
            return true;
        }

        // Walks the path corner by corner, stopping at stoppingDistance from the destination.
        void Update()
        {
            if (!hasPath)
            {
                velocity = Vector3.zero;
                return;
            }
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            while (leg < route.Length - 1 && Vector3.Distance(pos, route[leg]) < Mathf.Max(0.05f, speed * dt))
            {
                leg++;
            }
            bool last = leg >= route.Length - 1;
            Vector3 to = route[leg] - pos;
            float dist = to.magnitude;
            float left = dist - (last ? stoppingDistance : 0f);
            if (left <= 1e-4f || dt <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 dir = to / dist;
            float step = Mathf.Min(speed * dt, left);
            velocity = dir * (step / dt);
            transform.position = pos + dir * step;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
