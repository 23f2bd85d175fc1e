/*
 * Builds one skeletal pose per call from procedural formulas. Evaluate resets the per-frame
 * scratch state with Begin, then one clip method sets the local rotations and hip offset of the
 * torso chain and calls Frames to get the realized model-space joints. After that it places arms
 * and legs by direction or two-bone IK from those realized frames, and End copies every result
 * into the Pose. The order matters: torso values and Look come before Frames, and ShoulderM,
 * HeadPoint, ArmIK, LegIK and HandModel come after it, because they read the realized frames. The
 * scratch fields belong to the instance and are overwritten on every call.
 */
using UnityEngine;

namespace JalmeNex
{
	/// Procedural skeletal posing. Every joint is a LOCAL rotation relative to its parent, solved each
	/// frame from scratch in model space, with the origin of the spine chain at the hips rest position.
	/// Arms and legs are placed either by direction or by two-bone IK.
	public sealed class PoseSolver
	{
		// ---- per-frame scratch (reset in Begin) ----------------------------------------------------

		private Vector3 hipsOff;                          // metres from the rest position
		/// <summary>
		/// Local rotations of the torso chain, each relative to its parent joint; Begin sets them
		/// to M.Id.
		/// </summary>
		private Quaternion hipsRot, spineRot, chestRot, neckRot, headRot;
		/// <summary>
		/// Per-side limb rotations: index 0 is the left side and 1 the right, as chosen by I(side).
		/// </summary>
		private readonly Quaternion[] ua = new Quaternion[2], la = new Quaternion[2], hand = new Quaternion[2];
		private readonly Quaternion[] th = new Quaternion[2], sh = new Quaternion[2], foot = new Quaternion[2];

		// realized model-space frames and joint positions (valid after Frames)
		private Vector3 hipsPosM, spinePosM, chestPosM, neckPosM, headPosM;
		/// <summary>
		/// Model-space rotations, each built by Frames from its parent's realized rotation times
		/// the local one.
		/// </summary>
		private Quaternion hipsRotM, spineRotM, chestRotM, neckRotM, headRotM;

		// whole-body displacement of the root, used by Startle and Dead
		private Vector3 rootPos;
		/// <summary>
		/// Begin resets both, so a clip that does not set them leaves the root in place.
		/// </summary>
		private Quaternion rootRot;

		/// <summary>
		/// Negative side gives 0 (left) and any other value gives 1, so side 0 counts as right:
		/// I(-1)=0, I(1)=1.
		/// </summary>
		private static int I(int side) => side >= 0 ? 1 : 0;
		private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

		// ===============================================================================================
		// core

		private void Begin()
		{
			// The reset is required because most clips assign only some fields (Stunned never sets
			// hipsRot, Moonwalk never sets hands), and Look multiplies onto neckRot and headRot,
			// which would build up across calls without it.
			hipsOff = V(0, 0, 0);
			hipsRot = spineRot = chestRot = neckRot = headRot = M.Id;
			for (int s = 0; s < 2; s++)
				ua[s] = la[s] = hand[s] = th[s] = sh[s] = foot[s] = M.Id;
			rootPos = V(0, 0, 0);
			rootRot = M.Id;
		}

		/// Forward kinematics in model space.
		private void Frames()
		{
			// Each joint sits at its parent's position plus the parent's model rotation applied to
			// the rest offset between the two joints. So hipsOff moves the whole chain, and a hips
			// rotation swings every joint above it.
			hipsPosM = Rig.Rest[Rig.Hips] + hipsOff;
			hipsRotM = hipsRot;
			spinePosM = hipsPosM + hipsRotM * (Rig.Rest[Rig.Spine] - Rig.Rest[Rig.Hips]);
			spineRotM = hipsRotM * spineRot;
			chestPosM = spinePosM + spineRotM * (Rig.Rest[Rig.Chest] - Rig.Rest[Rig.Spine]);
			chestRotM = spineRotM * chestRot;
			neckPosM = chestPosM + chestRotM * (Rig.Rest[Rig.Neck] - Rig.Rest[Rig.Chest]);
			neckRotM = chestRotM * neckRot;
			headPosM = neckPosM + neckRotM * (Rig.Rest[Rig.Head] - Rig.Rest[Rig.Neck]);
			headRotM = neckRotM * headRot;
		}

		/// model-space point given as an offset from the head joint in the head's current orientation.
		private Vector3 HeadPoint(Vector3 localFromHeadJoint) => headPosM + headRotM * localFromHeadJoint;

		/// <summary>
		/// Upper-arm joint in model space, from the chest frame and the rest offset chest to upper
		/// arm; valid only after Frames.
		/// </summary>
		private Vector3 ShoulderM(int side) =>
			chestPosM + chestRotM * (Rig.Rest[side < 0 ? Rig.LUpperArm : Rig.RUpperArm] - Rig.Rest[Rig.Chest]);

		/// <summary>
		/// The arm chain composes as chestRotM * ua * la * hand (see HandModel), so `upper` is
		/// taken in chest space and `lower` is brought into the upper arm's frame through
		/// M.Inv(ua[k]) before la is built.
		/// </summary>
		private void ArmDir(int side, Vector3 upper, Vector3 lower)
		{
			int k = I(side);
			ua[k] = M.FromTo(M.Down, upper);
			la[k] = M.FromTo(M.Down, M.Inv(ua[k]) * M.N(lower));
		}

		/// Two-bone IK for a model-space hand target, with an elbow hint in chest space.
		private void ArmIK(int side, Vector3 targetModel, Vector3 hintChest)
		{
			// The hand target is measured from the shoulder and carried into chest space through
			// M.Inv(chestRotM), matching the chest-space elbow hint; M.TwoBone's two segment
			// directions then go through ArmDir.
			M.TwoBone(M.Inv(chestRotM) * (targetModel - ShoulderM(side)), Rig.UpperArmLen, Rig.LowerArmLen,
				hintChest, out Vector3 upper, out Vector3 lower);
			ArmDir(side, upper, lower);
		}

		/// Hand whose realized model-space rotation is `modelRot`.
		private void HandModel(int side, Quaternion modelRot)
		{
			int k = I(side);
			// Chooses hand so that chestRotM * ua * la * hand equals modelRot; it must follow that
			// side's ArmIK or ArmDir, otherwise it works from the identity ua and la left by
			// Begin.
			hand[k] = M.Inv(chestRotM * ua[k] * la[k]) * modelRot;
		}

		/// <summary>
		/// Sets the hand rotation directly, relative to the lower arm, with no model-space
		/// correction.
		/// </summary>
		private void HandLocal(int side, Quaternion q) => hand[I(side)] = q;

		/// Two-bone leg IK for a model-space ankle target with a model-space foot orientation.
		private void LegIK(int side, Vector3 ankleModel, Quaternion footModel, Vector3 kneeHint)
		{
			int k = I(side);
			// Legs hang from the hips frame, not the spine, so the hip joint and the ankle offset
			// are both expressed through hipsRotM; foot is then solved so hipsRotM * th * sh *
			// foot equals footModel.
			Vector3 hip = hipsPosM + hipsRotM * (Rig.Rest[side < 0 ? Rig.LUpperLeg : Rig.RUpperLeg] - Rig.Rest[Rig.Hips]);
			M.TwoBone(M.Inv(hipsRotM) * (ankleModel - hip), Rig.ThighLen, Rig.ShinLen, kneeHint,
				out Vector3 upper, out Vector3 lower);
			th[k] = M.FromTo(M.Down, upper);
			sh[k] = M.FromTo(M.Down, M.Inv(th[k]) * lower);
			foot[k] = M.Inv(hipsRotM * th[k] * sh[k]) * footModel;
		}

		private void Legs(Vector3 leftAnkle, float leftPitch, Vector3 rightAnkle, float rightPitch,
			float toeOut, float kneeOut)
		{
			// Toe-out and knee hints are mirrored: the left foot gets M.Y(-toeOut) and the hint
			// (-kneeOut, 0, 1), the right gets the positive forms, each with pitch multiplied
			// after the yaw.
			LegIK(-1, leftAnkle, M.Y(-toeOut) * M.X(leftPitch), V(-kneeOut, 0, 1));
			LegIK(1, rightAnkle, M.Y(toeOut) * M.X(rightPitch), V(kneeOut, 0, 1));
		}

		/// Turn neck and head toward the look target, weighted.
		private void Look(ref AnimIn a, float weight)
		{
			// Yaw is clamped to ±75° and pitch to ±35° before weighting, then split 40% neck and
			// 60% head. Example: lookYaw 100 with weight 0.5 gives 75 * 0.5 = 37.5, so the neck
			// gets 15° and the head 22.5°.
			float yaw = Mathf.Clamp(a.lookYaw, -75f, 75f) * weight;
			float pitch = Mathf.Clamp(a.lookPitch, -35f, 35f) * weight;
			// Multiplies onto what the clip already set, so clips call Look after their own neck
			// and head values and before Frames.
			neckRot = neckRot * M.Y(yaw * 0.4f) * M.X(pitch * 0.4f);
			headRot = headRot * M.Y(yaw * 0.6f) * M.X(pitch * 0.6f);
		}

		private void End(Pose p)
		{
			p.rot[Rig.Hips] = hipsRot;
			p.rot[Rig.Spine] = spineRot;
			p.rot[Rig.Chest] = chestRot;
			p.rot[Rig.Neck] = neckRot;
			p.rot[Rig.Head] = headRot;
			p.rot[Rig.LUpperArm] = ua[0]; p.rot[Rig.LLowerArm] = la[0]; p.rot[Rig.LHand] = hand[0];
			p.rot[Rig.RUpperArm] = ua[1]; p.rot[Rig.RLowerArm] = la[1]; p.rot[Rig.RHand] = hand[1];
			p.rot[Rig.LUpperLeg] = th[0]; p.rot[Rig.LLowerLeg] = sh[0]; p.rot[Rig.LFoot] = foot[0];
			p.rot[Rig.RUpperLeg] = th[1]; p.rot[Rig.RLowerLeg] = sh[1]; p.rot[Rig.RFoot] = foot[1];
			// Recomputed from rest plus hipsOff, the same value Frames uses for hipsPosM.
			p.hipsPos = Rig.Rest[Rig.Hips] + hipsOff;
			p.rootPos = rootPos;
			p.rootRot = rootRot;
		}

		// ---- authored part rotations (model space) ------------------------------------------------

		private static Quaternion Claw(int side, float tilt) => M.X(tilt) * M.Y(side * 90f) * M.X(180f);

		// ===============================================================================================

		/// Solve one pose into `p`.
		public void Evaluate(Anim anim, ref AnimIn a, Pose p)
		{
			// Begin must run before the clip and End after it, or values from the previous call
			// would leak into this pose.
			Begin();
			switch (anim)
			{
				// Any Anim value without a case of its own is posed as Idle.
				default: Idle(ref a); break;
				case Anim.Walk: Walk(ref a); break;
				case Anim.Sneak: Sneak(ref a); break;
				case Anim.Peek: Peek(ref a); break;
				case Anim.Startle: Startle(ref a); break;
				case Anim.Moonwalk: Moonwalk(ref a); break;
				case Anim.Windup: Windup(ref a); break;
				case Anim.Dance: Dance(ref a); break;
				case Anim.Stunned: Stunned(ref a); break;
				case Anim.Dead: Dead(ref a); break;
			}
			End(p);
		}

		// ---------------------------------------------------------------- Idle : breathing stance
		private void Idle(ref AnimIn a)
		{
			float br = M.Sin01(a.time * 0.32f);   // breathing
			float sw = M.Sin01(a.time * 0.24f);

			// The hips sit 1.2 cm below rest and sway sideways with br, while hips and spine roll
			// by opposite signs (-2.2° and +2.0° times br).
			hipsOff = V(0.016f * br, -0.012f, 0);
			hipsRot = M.Z(-2.2f * br);
			spineRot = M.Z(2.0f * br) * M.X(-1.5f);
			chestRot = M.Z(1.0f * br) * M.X(1.2f * sw);
			headRot = M.X(6.0f);
			Look(ref a, 1f);

			// Frames runs after the torso and Look are set and before any limb work that reads the
			// realized chest and hips.
			Frames();

			// Arms hanging down, slightly outward and forward.
			for (int side = -1; side <= 1; side += 2)
			{
				// ArmDir directions in chest space; side flips the x component so both arms
				// mirror.
				Vector3 outward = V(side * 0.1f, -1f, 0.03f);
				Vector3 forearm = V(side * 0.05f, -1f, 0.2f + 0.03f * sw);
				ArmDir(side, outward, forearm);
			}
			// Ankles rest at height 0.07 m, the grounded ankle height used by the other clips; the
			// right foot is 2 cm forward.
			Legs(V(-0.105f, 0.07f, 0f), 0f, V(0.105f, 0.07f, 0.02f), 0f, 9f, 0.12f);
		}

		// ---------------------------------------------------------------------------- Walk : gait cycle
		private void Walk(ref AnimIn a)
		{
			// a.phase drives one step cycle; WalkFoot offsets the right leg by half a cycle
			// inside.
			float phase = a.phase;                       // 0..1 per step
			float ph = M.Cos01(phase);
			float du = M.Sin01(phase);
			hipsOff = V(-0.022f * du, -0.03f - 0.016f * M.Cos01(phase * 2f), 0);
			hipsRot = M.Y(7f * ph) * M.Z(2.5f * du);
			spineRot = M.Y(-6f * ph) * M.X(-3f);
			chestRot = M.Y(-7f * ph) * M.Z(-3f * du);
			neckRot = M.Y(3f * ph);
			headRot = M.Y(3f * ph) * M.X(5f + 2f * M.Cos01(phase * 2f));
			Look(ref a, 0.5f);

			Frames();

			Vector3 af, an; float pf, pn;
			WalkFoot(-1, phase, StepHalfStep, StepLift, out af, out pf);
			WalkFoot(1, phase, StepHalfStep, StepLift, out an, out pn);
			Legs(af, pf, an, pn, 6f, 0.1f);

			// Arms swing opposite to each other.
			float armF = -WalkArmSwing * ph, armN = WalkArmSwing * ph;
			// The left arm uses armF = -26 * ph and the right armN = +26 * ph, so they swing in
			// opposite senses; each forearm is pitched a further 24° forward.
			ArmDir(-1, SwingDir(-1, armF, WalkArmOut), SwingDir(-1, armF + WalkArmFwd, 0.03f));
			ArmDir(1, SwingDir(1, armN, WalkArmOut), SwingDir(1, armN + WalkArmFwd, 0.03f));
		}

		/// <summary>
		/// Gait tunables: swing and forward values are in degrees, step, lift and outward values in
		/// metres.
		/// </summary>
		private static float WalkArmSwing => 26f;
		private static float StepHalfStep => 0.26f;
		private static float StepLift => 0.11f;
		private static float WalkArmFwd => 24f;
		private static float WalkArmOut => 0.09f;

		// Arm swing as a direction: pitch `deg` about the X axis, spread `outward` outward (signed).
		private static Vector3 SwingDir(int side, float deg, float outward)
		{
			// Pitch 0 gives (side * outward, -1, 0), straight down; 90° gives (side * outward, 0,
			// 1), forward. Example deg 26: (side * outward, -0.899, 0.438).
			float r = deg * Mathf.Deg2Rad;
			return V(side * outward, -Mathf.Cos(r), Mathf.Sin(r));
		}

		/// Ankle target and foot pitch for this leg at walk phase `phase` (0..1 per step).
		private static void WalkFoot(int side, float phase, float halfStep, float lift,
			out Vector3 ankle, out float pitch)
		{
			// Each leg's own phase; the right leg is shifted half a cycle so the feet alternate.
			float t = M.Frac(phase + (side > 0 ? 0.5f : 0f));
			float x = side * 0.088f;
			if (t < 0.5f)                                 // stance: foot moves back, then pushes off
			{
				// In stance the ankle z runs linearly from +halfStep to -halfStep: with 0.26 it is
				// 0.26 at s=0, 0 at s=0.5 and -0.26 at s=1. push, from M.Smooth over s between 0.7
				// and 1, raises the ankle by up to 3.5 cm and adds up to 26° of pitch.
				float s = t / 0.5f;
				float push = M.Smooth(0.7f, 1f, s);
				pitch = M.Lerp(-12f, 0f, M.Smooth(s * 5f)) + 26f * push;
				ankle = V(x, 0.07f + 0.035f * push, halfStep - 2f * halfStep * s);
			}
			else                                          // swing forward
			{
				// The swing carries the foot back from -halfStep, lifted by lift * sin(pi s) (0.11
				// m at s=0.5); at s=1 both height terms are zero, so the ankle is back at 0.07 m,
				// and pitch has gone from 26° to -12°.
				float s = (t - 0.5f) / 0.5f;
				pitch = M.Lerp(26f, -12f, s);
				ankle = V(x, 0.07f + 0.035f * (1f - s) + lift * Mathf.Sin(Mathf.PI * s),
					-halfStep + 2f * halfStep * M.Smooth(s));
			}
		}

		// ---------------------------------------------------------------- Sneak : low crouched walk
		private void Sneak(ref AnimIn a)
		{
			float phase = a.phase;
			float cyc = M.Cos01(phase);
			float du = M.Sin01(phase);
			hipsOff = V(-0.02f * du, -0.17f + 0.02f * M.Cos01(phase * 2f), -0.03f);   // crouched ~17 cm lower
			hipsRot = M.X(10f) * M.Y(5f * cyc);
			spineRot = M.X(17f) * M.Y(-4f * cyc);
			chestRot = M.X(13f) * M.Y(-4f * cyc);
			neckRot = M.X(-14f);
			headRot = M.X(-12f);
			Look(ref a, 0.8f);
			Frames();

			Vector3 af, an; float pf, pn;
			SneakFoot(-1, phase, out af, out pf);
			SneakFoot(1, phase, out an, out pn);
			Legs(af, pf, an, pn, 4f, 0.22f);

			// Hands held up in front of the chest, lifting alternately.
			for (int side = -1; side <= 1; side += 2)
			{
				// The half-cycle offset makes the hands rise alternately, by up to 5 cm.
				float lift = 0.05f * M.Sin01(phase + (side > 0 ? 0.5f : 0f));
				// The target is given in the chest frame and carried into model space, so the
				// hands follow the forward-bent torso.
				Vector3 handTarget = chestPosM + chestRotM * V(side * 0.15f, 0.2f + lift, 0.36f + lift * 0.5f);
				ArmIK(side, handTarget, V(side * 0.9f, -0.6f, -0.1f));
				HandModel(side, M.X(-50f) * M.Y(side * 60f));
			}
		}

		private static void SneakFoot(int side, float phase, out Vector3 ankle, out float pitch)
		{
			float t = M.Frac(phase + (side > 0 ? 0.5f : 0f));
			float x = side * 0.1f;
			// During drag the foot keeps a fixed 24° pitch and slides from z 0.17 to -0.17.
			if (t < 0.5f)              // drag backward
			{
				float s = t / 0.5f;
				pitch = 24f;
				ankle = V(x, 0.115f, 0.17f - 0.34f * s);
			}
			else                       // lift clear and tuck forward
			{
				float s = (t - 0.5f) / 0.5f;
				// At mid-swing (s=0.5) the ankle is 0.115 + 0.19 = 0.305 m high and the pitch
				// peaks at 46°.
				pitch = 24f + 22f * Mathf.Sin(Mathf.PI * s);
				ankle = V(x, 0.115f + 0.19f * Mathf.Sin(Mathf.PI * s), -0.17f + 0.34f * M.Smooth(s));
			}
		}

		// ---------------------------------------------------------------- Peek : lean out from cover
		private void Peek(ref AnimIn a)
		{
			// Only the horizontal lean counts; it is scaled down to at most 0.55 m while keeping
			// its direction. Example (0.6, 0, 0.3): length 0.671, scaled by 0.82 to (0.492, 0,
			// 0.246), f = 1.
			Vector3 lean = V(a.lean.x, 0, a.lean.z);
			float l = lean.magnitude;
			if (l > MaxPeekLean) { lean *= MaxPeekLean / l; l = MaxPeekLean; }
			float f = l / MaxPeekLean;                  // 0 upright .. 1 fully leaning
			// Below 2 cm of lean the direction falls back to +x instead of dividing by a near-zero
			// length.
			Vector3 d = l > 0.02f ? lean / l : V(1, 0, 0);
			// Axis perpendicular to the lean direction, used to roll the body toward it.
			Vector3 rollAxis = V(d.z, 0, -d.x);
			float wobble = PeekWobble * M.Sin01(a.time * 0.27f);

			// At full lean the hips shift by 38% of the lean and drop 4.5 cm.
			hipsOff = V(lean.x * PeekHipOffset, -PeekHipDrop * f, lean.z * PeekHipOffset);
			hipsRot = M.AA(rollAxis, PeekHipRoll * f);
			spineRot = M.AA(rollAxis, PeekSpineRoll * f + wobble);
			chestRot = M.AA(rollAxis, PeekSpineRoll * f);
			// Neck and head take negative angles, the opposite sense to the hips, spine and chest
			// roll.
			neckRot = M.AA(rollAxis, -PeekNeckRoll * f);
			headRot = M.AA(rollAxis, -PeekHeadRoll * f) * M.Z(3f * M.Sin01(a.time * 0.15f)) * M.X(4f);
			Look(ref a, 1f);
			Frames();

			Legs(V(-0.1f, 0.07f, -0.01f), 0f, V(0.1f, 0.07f, 0.01f), 0f, 8f, 0.14f);

			// When lean.x is at least -0.02 the right arm (+1) braces on cover, otherwise the
			// left; the other arm hangs by direction.
			int cover = lean.x >= -0.02f ? 1 : -1, far = -cover;
			// Absolute model-space target about 1.34 m up, 27 cm to the cover side of the lean, so
			// it ignores the torso frame.
			Vector3 handTarget = V(lean.x + cover * 0.27f,
				1.34f + 0.01f * M.Sin01(a.time * 0.2f), lean.z + 0.17f);
			ArmIK(cover, handTarget, V(cover * 0.5f, -1f, -0.3f));
			HandModel(cover, Claw(cover, 20f));
			ArmDir(far, V(far * 0.06f, -1f, -0.04f), V(far * -0.1f, -0.95f, 0.3f));
		}

		private static float MaxPeekLean => 0.55f;
		private static float PeekWobble => 1.6f;
		private static float PeekHipOffset => 0.38f;
		private static float PeekHipDrop => 0.045f;
		private static float PeekHipRoll => 6f;
		private static float PeekSpineRoll => 13f;
		private static float PeekNeckRoll => 7f;
		private static float PeekHeadRoll => 9f;

		// ---------------------------------------------------------------- Startle : jump back, grab hat
		private void Startle(ref AnimIn a)
		{
			// up rises over the first 0.16 s of stateTime and the tremble fades over 0.7 s. The
			// root hop peaks at 5 cm at 0.14 s and is zero from 0.28 s on, since the ratio is
			// capped at 1 and sin(pi) is 0.
			float up = M.Smooth(a.stateTime / 0.16f);
			float trembleGate = (1f - M.Smooth(a.stateTime / 0.7f)) * M.Sin01(a.time * 13f);
			hipsOff = V(0.01f * trembleGate, M.Lerp(-0.04f, 0.045f, up), 0.035f * up);
			hipsRot = M.X(-6f * up);
			spineRot = M.X(-5f * up) * M.Z(2f * trembleGate);
			chestRot = M.X(-6f * up);
			neckRot = M.X(8f * up);
			headRot = M.X(16f * up) * M.Y(-8f * up);
			// Whole-body hop of up to 5 cm.
			rootPos = V(0, 0.05f * Mathf.Sin(Mathf.PI * Mathf.Min(a.stateTime / 0.28f, 1f)), 0);

			Frames();

			float ankleLift = 0.105f * up;
			// Calls LegIK directly because the knee hints point inward (left +0.3, right -0.3),
			// the reverse of the sign pattern Legs uses; the ankles draw up 10.5 cm with up to 52°
			// of pitch.
			LegIK(-1, V(-0.065f, 0.07f + ankleLift, 0.02f), M.Y(-6f) * M.X(52f * up), V(0.3f, 0, 1));
			LegIK(1, V(0.065f, 0.07f + ankleLift, -0.03f), M.Y(6f) * M.X(52f * up), V(-0.3f, 0, 1));

			// Right hand goes to the hat brim; left arm flies out.
			Vector3 brim = HeadPoint(Rig.BrimGrip);
			// The right hand blends from a point below its shoulder to the brim grip on the head,
			// which HeadPoint takes in the realized head frame.
			Vector3 restHand = ShoulderM(1) + V(0.05f, -0.5f, 0.05f);
			ArmIK(1, M.Lerp(restHand, brim, up), V(1, 0.1f, 0.15f));
			ArmDir(-1, M.Lerp(V(-0.1f, -1, 0), V(-0.72f, -0.66f, -0.12f), up),
				M.Lerp(V(-0.05f, -1, 0.2f), V(-0.86f, -0.5f, 0.06f), up));
			// Left hand rolled directly in lower-arm space.
			HandLocal(-1, M.Z(-20f * up));
		}

		// ---------------------------------------------------------------- Moonwalk : backward slide
		private void Moonwalk(ref AnimIn a)
		{
			float phase = a.phase;     // 0..1 per step
			float ph = M.Cos01(phase);
			float du = M.Sin01(phase);
			hipsOff = V(-0.012f * du, -0.022f + 0.01f * M.Cos01(phase * 2f), 0.01f);
			hipsRot = M.Y(4f * ph) * M.X(2f);
			spineRot = M.X(7f) * M.Y(-3f * ph);
			chestRot = M.X(6f) * M.Z(3.5f * du) * M.Y(-3f * ph);
			neckRot = M.X(6f);
			headRot = M.X(12f) * M.Y(4f * du);

			Frames();

			Vector3 af, an; float pf, pn;
			MoonFoot(-1, phase, out af, out pf);
			MoonFoot(1, phase, out an, out pn);
			Legs(af, pf, an, pn, 2f, 0.05f);

			// The arms swing opposite each other, with forearms pitched 30° beyond the upper arms.
			float armF = -20f * ph, armN = 20f * ph;
			ArmDir(-1, SwingDir(-1, armN - 4f, 0.1f), SwingDir(-1, armN + 30f, 0.02f));
			ArmDir(1, SwingDir(1, armF - 4f, 0.1f), SwingDir(1, armF + 30f, 0.02f));
		}

		private static void MoonFoot(int side, float phase, out Vector3 ankle, out float pitch)
		{
			float t = M.Frac(phase + (side > 0 ? 0.5f : 0f));
			float x = side * 0.078f;
			if (t < 0.5f)              // heel raised, foot moving forward
			{
				float s = t / 0.5f;
				// The 0.55 exponent flattens the top of the lift: at s=0.25, sin is 0.707, raised
				// to 0.827, giving 41° of pitch and 9.5 cm of extra height.
				float lift = Mathf.Pow(Mathf.Sin(Mathf.PI * s), 0.55f);
				pitch = 50f * lift;
				ankle = V(x, 0.07f + 0.115f * lift, -0.21f + 0.42f * s);
			}
			else                       // flat foot sliding back
			{
				// The second half keeps the foot flat at 0.07 m while it slides from z 0.21 back
				// to -0.21.
				float s = (t - 0.5f) / 0.5f;
				pitch = 0f;
				ankle = V(x, 0.07f, 0.21f - 0.42f * s);
			}
		}

		// ---------------------------------------------------------------- Windup : crouch, then rise
		private void Windup(ref AnimIn a)
		{
			// up spans 1.05 s of stateTime and late the final quarter of it; the tremble amplitude
			// is 4° times (1 - up), so it dies out as the body rises.
			float up = M.Smooth(a.stateTime / 1.05f);
			float late = M.Smooth(0.75f, 1f, a.stateTime / 1.05f);
			float tremble = (1f - up) * 4f * M.Sin01(a.time * 7f);    // tremble, fading as it rises
			hipsOff = V(0, M.Lerp(-0.24f, -0.09f, up), 0);
			hipsRot = M.X(M.Lerp(14f, 2f, up));
			spineRot = M.X(M.Lerp(34f, 6f, up)) * M.Z(tremble);
			chestRot = M.X(M.Lerp(22f, 4f, up));
			neckRot = M.X(M.Lerp(22f, -4f, late));
			headRot = M.X(M.Lerp(28f, -8f, late)) * M.Z(M.Lerp(0f, -14f, late));
			// The look weight grows with late, up to 0.6.
			Look(ref a, late * 0.6f);

			Frames();

			Legs(V(-0.16f, 0.07f, 0f), 0f, V(0.16f, 0.07f, 0.03f), 0f, 14f, 0.3f);

			for (int side = -1; side <= 1; side += 2)
			{
				// As up goes to 1 the arms move from hanging to raised forward, with the forearms
				// tipping up (y from -1 to 0.45), while each hand turns from M.Id toward
				// Claw(side, 35).
				Vector3 forward = M.Lerp(V(side * 0.12f, -1, 0.1f), V(side * 0.3f, -0.35f, 0.85f), up);
				Vector3 forearm = M.Lerp(V(side * 0.04f, -1, 0.2f), V(side * 0.05f, 0.45f, 0.9f), up);
				ArmDir(side, forward, forearm);
				HandModel(side, M.Slerp(M.Id, Claw(side, 35f), up));
			}
		}

		// ---------------------------------------------------------------- Dance : 3-section routine
		// A 16-beat loop: shuffle (beats 0-8), floor pose (8-12), vogue (12-16), with stomping feet throughout.
		private void Dance(ref AnimIn a)
		{
			float bt = a.beat;
			// Floor keeps the wrap correct for negative beats: bt -1 gives c 15, bt 19.5 gives c
			// 3.5.
			float c = bt - 16f * Mathf.Floor(bt / 16f);        // beat within the 16-beat loop
			float kick = M.Pulse(bt, 5.5f);
			int beatIndex = (int)Mathf.Floor(c);
			// One StompFoot cycle spans two beats, and the right foot runs half a cycle behind the
			// left.
			float step = bt * 0.5f;
			float push = 0.05f * kick;
			float sw = M.Sin01(step);

			Vector3 afStomp, anStomp; float pfStomp, pnStomp;
			// Foot targets are computed before the stage branch because every stage uses them;
			// they are applied after the branch, once that stage's Frames has run.
			StompFoot(-1, step, out afStomp, out pfStomp);
			StompFoot(1, step, out anStomp, out pnStomp);

			if (c < 8f) // stage 1 Shuffle
			{
				// Beats 0-1 give +1, 2-3 give -1, 4-5 give +1, 6-7 give -1; the raised arm is on
				// the sgn side.
				int sgn = (beatIndex / 2 % 2 == 0) ? 1 : -1;  // side alternates every two beats
				hipsOff = V(-sgn * 0.035f - 0.015f * sw, -0.105f - push, 0);
				hipsRot = M.Y(-sgn * 6f) * M.Z(sgn * 4f);
				spineRot = M.Y(sgn * 9f) * M.Z(-sgn * 6f) * M.X(5f);
				chestRot = M.Y(sgn * 11f) * M.Z(-sgn * 7f);
				neckRot = M.Y(sgn * 10f);
				headRot = M.Y(sgn * 18f) * M.Z(-sgn * 10f) * M.X(-6f + 10f * kick);
				Look(ref a, 0.35f);

				Frames();

				float lift = 0.11f * kick;
				// Absolute model-space targets, so the arms do not follow the twisting torso.
				Vector3 armUp = V(sgn * 0.5f, 1.78f - lift, 0.22f);
				Vector3 armDown = V(sgn * 0.14f, 1.62f - lift, 0.38f);
				ArmIK(sgn, armUp, V(sgn * 0.7f, -1, -0.3f));
				ArmIK(-sgn, armDown, V(-sgn * 0.6f, -1, -0.2f));
				HandModel(sgn, Claw(sgn, 25f + 30f * kick) * M.Z(-sgn * 15f));
				HandModel(-sgn, Claw(-sgn, 25f + 30f * kick) * M.Z(-sgn * 15f));
			}
			else if (c < 12f) // stage 2 Floor pose
			{
				// In the floor pose the side alternates every beat.
				int sgn = (beatIndex % 2 == 0) ? 1 : -1;
				hipsOff = V(sgn * 0.03f, -0.115f - push, -0.01f);
				hipsRot = M.Z(-sgn * 4f);
				spineRot = M.X(12f) * M.Z(sgn * 5f);
				chestRot = M.X(6f) * M.Z(sgn * 11f) * M.Y(sgn * 5f);
				neckRot = M.Z(-sgn * 8f);
				headRot = M.Z(-sgn * 14f) * M.X(-10f + 8f * kick);
				Look(ref a, 0.35f);

				Frames();

				for (int side = -1; side <= 1; side += 2)
				{
					// The arm on the sgn side rises 10 cm and the other drops 6 cm, and both dip a
					// further 5 cm with kick.
					float lift = (side == sgn ? 0.1f : -0.06f) - 0.05f * kick;
					Vector3 target = chestPosM + chestRotM * V(side * 0.19f, 0.2f + lift, 0.54f);
					ArmIK(side, target, V(side * 0.5f, -1, -0.2f));
					HandModel(side, M.X(55f) * M.Y(side * 80f) * M.X(180f));
				}
			}
			else // stage 3 Vogue
			{
				// Even beats put the arms straight up at 2.12 m with the torso leaning back; odd
				// beats put them out to the sides at 1.12 m with the torso bent forward and the
				// hips 8 cm lower.
				bool armsUp = beatIndex % 2 == 0;
				hipsOff = V(0, (armsUp ? -0.07f : -0.15f) - push, armsUp ? 0.02f : -0.02f);
				hipsRot = M.X(armsUp ? -4f : 6f);
				spineRot = M.X(armsUp ? -7f : 14f);
				chestRot = M.X(armsUp ? -7f : 10f);
				neckRot = M.X(armsUp ? -8f : 6f);
				headRot = M.X(armsUp ? -14f : 12f) * M.Z(armsUp ? 0f : 8f);
				Look(ref a, 0.25f);

				Frames();

				for (int side = -1; side <= 1; side += 2)
				{
					if (armsUp)          // arms straight up
					{
						Vector3 target = V(side * 0.32f, 2.12f, 0.1f);
						ArmIK(side, target, V(side * 1f, -0.2f, -0.3f));
						HandModel(side, Claw(side, 15f));
					}
					else               // arms out to the sides
					{
						Vector3 target = V(side * 0.62f, 1.12f, 0.12f);
						ArmIK(side, target, V(side * 0.6f, 0.3f, -1f));
						HandModel(side, M.Z(side * 35f) * M.X(-20f));
					}
				}
			}
			// Valid here because every branch has already called Frames, so the hips frame used by
			// LegIK is current.
			Legs(afStomp, pfStomp, anStomp, pnStomp, 16f, 0.34f);  // stomps during every stage
		}

		/// A stomp step: drag back, then lift, kick forward and slam down.
		private static void StompFoot(int side, float phase, out Vector3 ankle, out float pitch)
		{
			float t = M.Frac(phase + (side > 0 ? 0.5f : 0f));
			// Feet 16.5 cm either side, wider than the other gaits.
			float x = side * 0.165f;   // feet wide apart
			if (t < 0.5f)              // drag back
			{
				float s = t / 0.5f;
				pitch = 0f;
				ankle = V(x, 0.07f, 0.22f - 0.44f * s);
			}
			else                       // lift, kick forward, slam down
			{
				float s = (t - 0.5f) / 0.5f;
				// The 0.8 exponent moves the peak earlier: sin reaches 1 when s^0.8 = 0.5, at s ≈
				// 0.42, when the ankle is 17 cm up.
				float lift = Mathf.Sin(Mathf.PI * Mathf.Pow(s, 0.8f));
				pitch = -14f * lift;                          // toe rising during the forward kick
				ankle = V(x, 0.07f + 0.17f * lift, -0.22f + 0.44f * M.Smooth(s));
			}
		}

		// ---------------------------------------------------------------- Stunned : reel, dazed
		private void Stunned(ref AnimIn a)
		{
			// sl is a slow sway and jt a fast jitter; hipsRot is never set here, so it stays M.Id
			// from Begin.
			float sl = M.Sin01(a.time * 1.4f);
			float jt = M.Sin01(a.time * 9f);
			hipsOff = V(0.02f * sl, -0.10f, -0.02f);
			spineRot = M.X(26f) * M.Z(4f * sl);
			chestRot = M.X(16f) * M.Z(2f * jt);
			neckRot = M.X(14f);
			headRot = M.X(18f) * M.Z(7f * sl + 2f * jt);           // dazed roll

			Frames();

			// Wide stance with knees spread by 0.25 to keep the reeling figure planted.
			Legs(V(-0.13f, 0.07f, 0f), 0f, V(0.13f, 0.07f, 0.02f), 0f, 10f, 0.25f);
			for (int side = -1; side <= 1; side += 2)
			{
				ArmDir(side, V(side * 0.12f + 0.04f * sl, -1f, 0.2f), V(side * 0.04f + 0.06f * sl, -1f, 0.3f));
			}
		}

		// ---------------------------------------------------------------- Dead : fall onto the back
		private void Dead(ref AnimIn a)
		{
			// fall spans 0.75 s, and squash = fall² makes the tip-over lag behind it: at fall 0.5,
			// squash 0.25 gives a -22° root rotation. settle uses stateTime between 0.75 and 1.1.
			float fall = M.Smooth(a.stateTime / 0.75f);
			float squash = fall * fall;
			float settle = M.Smooth(0.75f, 1.1f, a.stateTime);
			// The whole body tips over backward at the root.
			rootRot = M.X(-88f * squash);
			rootPos = V(0, 0.13f * squash, -0.1f * squash);
			// The hips dip and then return: at fall 0.5 the offset is -0.10 * 0.5 * 0.75 = -0.0375
			// m, and at fall 1 it is zero.
			hipsOff = V(0, -0.10f * fall * (1f - squash), 0);
			hipsRot = M.Y(8f * settle) ;
			spineRot = M.X(M.Lerp(14f * fall, -4f, squash)) * M.Z(5f * settle);
			chestRot = M.X(M.Lerp(10f * fall, -4f, squash));
			neckRot = M.X(M.Lerp(20f * fall, -6f, squash)) * M.Y(18f * settle);
			headRot = M.Z(-16f * settle) * M.Y(22f * settle);

			Frames();

			// Limbs splay out once the body has settled.
			LegIK(-1, V(-0.1f - 0.1f * settle, 0.07f + 0.02f * settle, 0.02f), M.Y(-10f - 40f * settle) * M.X(18f * settle), V(-0.5f * settle, 0, 1));
			// Each leg calls LegIK with its own targets so the sides splay differently; the right
			// ankle rises up to 16 cm and moves 10 cm forward as settle reaches 1.
			LegIK(1, V(0.1f + 0.06f * settle, 0.07f + 0.16f * settle, 0.1f * settle), M.Y(10f + 30f * settle) * M.X(18f * settle), V(0.6f * settle, 0, 1));
			// Both arms blend from hanging to splayed as settle goes 0 to 1; the left ends
			// reaching up and outward, the right outward and down.
			ArmDir(-1, M.Lerp(V(-0.12f, -1, 0.15f), V(-0.95f, 0.25f, -0.05f), settle),
				M.Lerp(V(-0.05f, -1, 0.3f), V(-0.55f, 0.8f, -0.02f), settle));
			ArmDir(1, M.Lerp(V(0.12f, -1, 0.15f), V(0.8f, -0.55f, -0.05f), settle),
				M.Lerp(V(0.05f, -1, 0.3f), V(0.9f, -0.4f, 0.02f), settle));
		}
	}
}
