using System.IO;
using UnityEngine;

namespace JalmeNex
{
	/// Recorded dance clip.
	///
	/// File format v1 (all little-endian):
	///   int32 magic "DMJ1", int32 frameCount, float32 fps, int32 boneCount (= 17)
	///   then per frame: float32[3] hips position, int16[17*4] bone rotations as quaternions (x,y,z,w) * 32767
	public sealed class DanceClip
	{
		public int frameCount;
		public float fps = 30f;

		/// <summary>
		/// Stored in frame-major order, 17 bones of 4 components each, scaled to short.
		/// </summary>
		private short[] quats;   // frameCount*17*4
		private float[] hips;    // frameCount*3

		/// <summary>
		/// Integer over float gives fractional seconds.
		/// </summary>
		public float Length => frameCount / fps;

		public const int Magic = 0x314A4D44;   // bytes 'D','M','J','1'

		/// Parse a clip; null when the stream does not hold a valid v1 clip of 17 bones.
		public static DanceClip Load(Stream stream)
		{
			using (BinaryReader r = new BinaryReader(stream))
			{
				// A wrong magic rejects the stream before any allocation.
				if (r.ReadInt32() != Magic) return null;
				DanceClip c = new DanceClip();
				c.frameCount = r.ReadInt32();
				c.fps = r.ReadSingle();
				// At least 2 frames are needed to interpolate; the 200000 cap bounds the
				// allocation. A short stream throws EndOfStreamException rather than returning
				// null.
				if (r.ReadInt32() != Rig.Count || c.frameCount <= 1 || c.frameCount > 200000) return null;
				c.quats = new short[c.frameCount * Rig.Count * 4];
				c.hips = new float[c.frameCount * 3];
				for (int f = 0; f < c.frameCount; f++)
				{
					for (int k = 0; k < 3; k++) c.hips[f * 3 + k] = r.ReadSingle();
					int at = f * Rig.Count * 4;
					for (int i = 0; i < Rig.Count * 4; i++) c.quats[at + i] = r.ReadInt16();
				}
				return c;
			}
		}

		private Quaternion Q(int frame, int bone)
		{
			int o = (frame * Rig.Count + bone) * 4;
			// Converts back to about -1..1; the result is not renormalized.
			const float inv = 1f / 32767f;
			return new Quaternion(quats[o] * inv, quats[o + 1] * inv, quats[o + 2] * inv, quats[o + 3] * inv);
		}

		/// Pose at `time` seconds (looped; interpolated between the adjacent frames).
		public void Sample(float time, Pose p)
		{
			float frame = time * fps;
			// Wrapping uses frameCount-1 intervals. With 31 frames at 30 fps, time 1.0 maps to
			// frame 30, which wraps to 0.
			float n = frameCount - 1;                  // final frame coincides with the first (looped seam)
			// A floored modulo, so negative times also wrap forward.
			frame -= n * Mathf.Floor(frame / n);
			// Clamping keeps b within the data at the seam.
			int a = Mathf.Clamp((int)frame, 0, frameCount - 2);
			float u = frame - a;
			int b = a + 1;
			for (int i = 0; i < Rig.Count; i++) p.rot[i] = M.Slerp(Q(a, i), Q(b, i), u);
			p.hipsPos = new Vector3(
				M.Lerp(hips[a * 3 + 0], hips[b * 3 + 0], u),
				M.Lerp(hips[a * 3 + 1], hips[b * 3 + 1], u),
				M.Lerp(hips[a * 3 + 2], hips[b * 3 + 2], u));
			p.rootPos = Vector3.zero;
			p.rootRot = M.Id;
		}
	}
}
