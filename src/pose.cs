using UnityEngine;

namespace JalmeNex
{
    // A rotation per bone plus the hips' position and the sampled root motion.
    public sealed class Pose
    {
        public readonly Quaternion[] rot = new Quaternion[Rig.Count];
        /// <summary>
        /// Applied as the hips' position in Solve, replacing the hips rest position.
        /// </summary>
        public Vector3 hipsPos;      // root-local height the pelvis rides at
        public Vector3 rootPos;      // sampled loop-root translation, root-local
        public Quaternion rootRot;   // sampled loop-root rotation, root-local

        public Pose() { Reset(); }

        public void Reset()
        {
            for (int i = 0; i < rot.Length; i++) rot[i] = M.Id;
            hipsPos = Rig.Rest[Rig.Hips];
            rootPos = Vector3.zero;
            rootRot = M.Id;
        }

        public void CopyFrom(Pose o)
        {
            for (int i = 0; i < rot.Length; i++) rot[i] = o.rot[i];
            hipsPos = o.hipsPos;
            rootPos = o.rootPos;
            rootRot = o.rootRot;
        }

        // k = 1 replaces the current value, k = 0 keeps it.
        public void BlendTowards(Pose target, float k)
        {
            // Per-bone blend; all fields move by the same k.
            for (int i = 0; i < rot.Length; i++) rot[i] = M.Slerp(rot[i], target.rot[i], k);
            hipsPos = M.Lerp(hipsPos, target.hipsPos, k);
            rootPos = M.Lerp(rootPos, target.rootPos, k);
            rootRot = M.Slerp(rootRot, target.rootRot, k);
        }

        // Forward kinematics: world position and rotation for every bone in this pose.
        public void Solve(Vector3[] outPos, Quaternion[] outRot)
        {
            // Relies on Parent listing each parent before its child, so outPos[p] and outRot[p]
            // are already filled.
            for (int i = 0; i < Rig.Count; i++)
            {
                int p = Rig.Parent[i];
                if (p < 0)
                {
                    outPos[i] = hipsPos;
                    outRot[i] = rot[i];
                }
                else
                {
                    // The rest offset from the parent is turned by the parent's world rotation, so
                    // bone lengths stay fixed; only the hips take a free position.
                    outPos[i] = outPos[p] + outRot[p] * (Rig.Rest[i] - Rig.Rest[p]);
                    outRot[i] = outRot[p] * rot[i];
                }
            }
        }
    }
}
