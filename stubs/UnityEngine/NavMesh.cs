// Stand-in for Unity's navigation (UnityEngine.AI.NavMesh, NavMeshAgent, NavMeshPath): the whole
// world is walkable; an agent walks straight to its destination at its speed.
using System;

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

        // Every point is on the mesh: the nearest point is the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, mask = 1, hit = true };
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
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public Vector3 velocity { get; set; }
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public bool pathPending { get { return false; } }
        public bool isOnNavMesh { get { return enabled && gameObject.activeInHierarchy; } }

        private Vector3 dest;
        private Vector3 next;

        public Vector3 destination
        {
            get { return dest; }
            set { SetDestination(value); }
        }

        public Vector3 nextPosition
        {
            get { return hasPath ? next : transform.position; }
            set { next = value; }
        }

        public float remainingDistance
        {
            get { return hasPath ? Vector3.Distance(transform.position, dest) : 0f; }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            dest = target;
            next = transform.position;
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
            next = newPosition;
            ResetPath();
            return true;
        }

        // The straight path from the agent to the target.
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.ClearCorners();
            if (!isOnNavMesh) return false;
            path.corners = new Vector3[] { transform.position, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        // Walks straight toward the destination, stopping at stoppingDistance.
        void Update()
        {
            if (!hasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            Vector3 to = dest - pos;
            float dist = to.magnitude;
            float left = dist - stoppingDistance;
            if (left <= 1e-4f || dt <= 0f)
            {
                velocity = Vector3.zero;
                next = pos;
                return;
            }
            Vector3 dir = to / dist;
            float step = Mathf.Min(speed * dt, left);
            next = pos + dir * step;
            velocity = dir * (step / dt);
            if (updatePosition) transform.position = next;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}
