/*
 * Declares the animation states and a plain data struct bundling timing, lean, look angles and
 * beat values for animation input.
 */
using UnityEngine;

namespace JalmeNex {
    public enum Anim { Idle, Walk, Sneak, Peek, Startle, Moonwalk, Windup, Dance, Stunned, Dead }

    public struct AnimIn {
        public float time;
        public float phase;
        public Vector3 lean;
        public float lookYaw;
        public float lookPitch;
        public float stateTime;
        public float beat;
    }
}
