using System.IO;
using UnityEngine;

namespace JalmeNex
{
	/// Scripted camera track.
	///
	/// Track file format v1 (little-endian), samples at fixed fps:
	///   int32 magic "CMJ1", int32 frameCount, float32 fps
	///   frameCount * 9 * float32 : pos.xyz, rot.xyzw, fov, cut(0/1).
	public sealed class CamTrack
	{
		public int frameCount;
		public float fps = 30f;
		public float Length => frameCount / fps;

		public const int Magic = 0x314A4D43;   // bytes 'C','M','J','1'
		private const int Stride = 9;
		private float[] data;

		public static CamTrack Load(Stream stream)
		{
			using (BinaryReader r = new BinaryReader(stream))
			{
				if (r.ReadInt32() != Magic) return null;
				CamTrack c = new CamTrack();
				c.frameCount = r.ReadInt32();
				c.fps = r.ReadSingle();
				// The fps floor of 1 keeps Length finite.
				if (c.frameCount < 2 || c.frameCount > 400000 || c.fps < 1f) return null;
				c.data = new float[c.frameCount * Stride];
				for (int i = 0; i < c.data.Length; i++) c.data[i] = r.ReadSingle();
				return c;
			}
		}

		/// Interpolate the camera state at `time`; a frame flagged as a cut is held without
		/// blending into the next one.
		public void Sample(float time, out Vector3 pos, out Quaternion rot, out float fov)
		{
			// Not looped: the time is clamped to the track's ends.
			float f = Mathf.Clamp(time * fps, 0f, frameCount - 1);
			int a = Mathf.Min((int)f, frameCount - 1);
			// On the last frame a equals b, so the result holds that frame.
			int b = Mathf.Min(a + 1, frameCount - 1);
			float u = f - a;
			int o0 = a * Stride, o1 = b * Stride;
			// A cut flag on frame a holds that frame until the next one begins, so the camera
			// jumps instead of sweeping.
			if (data[o0 + 8] > 0.5f) u = 0f;
			pos = new Vector3(
				M.Lerp(data[o0 + 0], data[o1 + 0], u), M.Lerp(data[o0 + 1], data[o1 + 1], u),
				M.Lerp(data[o0 + 2], data[o1 + 2], u));
			Quaternion q0 = new Quaternion(data[o0 + 3], data[o0 + 4], data[o0 + 5], data[o0 + 6]);
			Quaternion q1 = new Quaternion(data[o1 + 3], data[o1 + 4], data[o1 + 5], data[o1 + 6]);
			rot = M.Slerp(q0, q1, u);
			fov = M.Lerp(data[o0 + 7], data[o1 + 7], u);
		}
	}
}
