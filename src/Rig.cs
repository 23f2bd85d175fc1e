/*
 * Defines a 17-bone skeleton as parallel tables indexed by the bone constants, plus palette,
 * material and variant slots, and builds the character's skinned rest-pose mesh. Build assembles
 * one variant into a MeshData, setting mesh.mat before each group of parts so that shared field
 * decides the material of what is added after it, and caches the result per variant.
 * UseImportedHead swaps the cartoon neck, face, hair and hat for a HeadMesh and clears that cache,
 * so it has to be called before the Build whose output should include it. Pose.Solve walks Parent
 * and Rest in index order to place the bones.
 */
using UnityEngine;

namespace JalmeNex
{
    // ---------------------------------------------------------------------------------------------
    // Skeleton
    // ---------------------------------------------------------------------------------------------
    public static class Rig
    {
        /// <summary>
        /// Bone indices into Names, Parent, Rest and Pose.rot; each limb uses three consecutive
        /// indices from its root outward, left side before right.
        /// </summary>
        public const int Hips     = 0;
        public const int Spine    = 1;
        public const int Chest    = 2;
        public const int Neck     = 3;
        public const int Head     = 4;
        public const int LUpperArm = 5;
        public const int LLowerArm = 6;
        public const int LHand     = 7;
        public const int RUpperArm = 8;
        public const int RLowerArm = 9;
        public const int RHand     = 10;
        public const int LUpperLeg = 11;
        public const int LLowerLeg = 12;
        public const int LFoot     = 13;
        public const int RUpperLeg = 14;
        public const int RLowerLeg = 15;
        public const int RFoot     = 16;
        /// <summary>
        /// Count sizes the pose arrays; HairBone (17) lies past it, so it has no entry in Names,
        /// Parent or Rest.
        /// </summary>
        public const int Count     = 17;

        /// <summary>
        /// Order must match the index constants, so Names[LHand] is "Hand.L".
        /// </summary>
        public static readonly string[] Names =
        {
            "Hips","Spine","Chest","Neck","Head",
            "UpperArm.L","LowerArm.L","Hand.L","UpperArm.R","LowerArm.R","Hand.R",
            "UpperLeg.L","LowerLeg.L","Foot.L","UpperLeg.R","LowerLeg.R","Foot.R"
        };

        /// <summary>
        /// Every parent index is smaller than its child's (arms hang from Chest, 2; legs from Hips,
        /// 0), which lets Pose.Solve fill all bones in one forward pass; only Hips has -1.
        /// </summary>
        public static readonly int[] Parent =
        {
             -1, 0, 1, 2, 3,
             2, 5, 6,
             2, 8, 9,
             0, 11, 12,
             0, 14, 15
        };

        /// <summary>
        /// Model-space joint positions of the rest pose, all with z = 0 and the L side at negative
        /// x. Pose.Solve uses the difference to the parent as the bone's offset: LLowerArm minus
        /// LUpperArm is (0, -0.36, 0).
        /// </summary>
        public static readonly Vector3[] Rest =
        {
            new Vector3(  0.000f, 0.92f, 0),
            new Vector3(  0.000f, 1.03f, 0),
            new Vector3(  0.000f, 1.27f, 0),
            new Vector3(  0.000f, 1.60f, 0),
            new Vector3(  0.000f, 1.76f, 0),
            new Vector3( -0.235f, 1.54f, 0),
            new Vector3( -0.235f, 1.18f, 0),
            new Vector3( -0.235f, 0.8499999f, 0),
            new Vector3(  0.235f, 1.54f, 0),
            new Vector3(  0.235f, 1.18f, 0),
            new Vector3(  0.235f, 0.8499999f, 0),
            new Vector3( -0.095f, 0.89f, 0),
            new Vector3( -0.095f, 0.47f, 0),
            new Vector3( -0.095f, 0.07f, 0),
            new Vector3(  0.095f, 0.89f, 0),
            new Vector3(  0.095f, 0.47f, 0),
            new Vector3(  0.095f, 0.07f, 0)
        };

        /// <summary>
        /// These repeat Rest values: the shoulder (±0.235, 1.54) is the upper-arm rest point and
        /// the lengths are rest differences, e.g. 1.54 - 1.18 = 0.36 and 0.47 - 0.07 = 0.40. Build
        /// places limbs with these constants while Solve uses Rest, so changing only one of them
        /// moves the mesh off its joints.
        /// </summary>
        public const float ShoulderX   = 0.235f;
        public const float ShoulderY   = 1.54f;
        public const float HipX        = 0.095f;
        public const float UpperArmLen = 0.36f;
        public const float LowerArmLen = 0.33f;
        public const float ThighLen    = 0.42f;
        public const float ShinLen     = 0.40f;
        public const float AnkleY      = 0.07f;

        // Armature scale.
        public const float WorldScale = 1.35f;
        // Shared head-size factor.
        public const float HeadScale = 1.12f;

        // Convenient elbow / wrist heights for building a silhouette.
        private const float ElbowY = 1.18f;
        /// <summary>
        /// WristY, HipY and KneeY equal the rest heights of Hand, UpperLeg and LowerLeg.
        /// </summary>
        private const float WristY = 0.8499999f;
        private const float HipY   = 0.89f;
        private const float KneeY  = 0.47f;

        // ---------- optional external head mesh -----------------------------
        // When set, it is appended instead of the cartoon head below.
        public static HeadMesh ImportedHead;

        /// <summary>
        /// Skin-only bone index used by the cartoon hair locks; SkinBoneCount counts it, and
        /// HeadMesh.Load uses that count as its bone-index bound.
        /// </summary>
        public const int HairBone = 17;
        public const int SkinBoneCount = 18;

        // Attach points on the hair piece: where the brim's front band sits (relative
        // to the HEAD bone) and the hair's spin centre in model space.
        public static Vector3 BrimGrip = new Vector3(0.112f, 0.2744f, 0.196f);
        /// <summary>
        /// BrimGrip is stored relative to the Head bone's rest point and HairPivot in model space:
        /// the default BrimGrip y of 0.2744 plus Rest[Head].y of 1.76 puts the brim at 2.0344.
        /// </summary>
        public static Vector3 HairPivot = new Vector3(0f, 1.9820001f, -0.0224f);

        /// <summary>
        /// Three floats per row, one row per C* slot constant, indexed by those constants. readonly
        /// only fixes the outer array; UseImportedHead replaces row 0 (CSkin), and that change
        /// reaches every later build.
        /// </summary>
        public static readonly float[][] Palette =
        {
            new float[]{0.74f, 0.71f, 0.66f},
            new float[]{0.9f, 0.9f, 0.88f},
            new float[]{0.03f, 0.03f, 0.035f},
            new float[]{0.93f, 0.93f, 0.92f},
            new float[]{0.13f, 0.13f, 0.15f},
            new float[]{0.025f, 0.022f, 0.022f},
            new float[]{0.16f, 0.02f, 0.03f},
            new float[]{0.86f, 0.83f, 0.7f},
            new float[]{0.1f, 0.08f, 0.09f},
            new float[]{0.96f, 0.96f, 0.96f},
            new float[]{0.05f, 0.05f, 0.06f},
            new float[]{0.02f, 0.02f, 0.02f},
            new float[]{0.52f, 0.48f, 0.45f},
            new float[]{0.1f, 0.33f, 0.72f}
        };

        /// <summary>
        /// Clears both cached variants first so the next Build of either one reflects the change.
        /// Passing null restores the cartoon head but leaves BrimGrip, HairPivot and Palette[0] as
        /// the last imported head set them.
        /// </summary>
        public static void UseImportedHead(HeadMesh head)
        {
            ImportedHead = head;
            for (int i = 0; i < cached.Length; i++) cached[i] = null;
            if (head == null) return;          // bake the cartoon head; keep its grips
            // The head file gives the grip in model space; subtracting Head's rest point (0, 1.76,
            // 0) makes it Head-relative, e.g. (0.112, 2.0344, 0.196) becomes the default (0.112,
            // 0.2744, 0.196).
            BrimGrip   = head.brimGrip - Rest[Head];
            HairPivot  = head.hairPivot;
            // Affects every part built with CSkin, including the SC variant's hands and wrists,
            // not only the head.
            Palette[0] = new float[]{0.75f, 0.58f, 0.49f};
        }

        // ---------------------------------------------------------------------
        // Build the mesh. It is kept in REST pose; the animation is LBS at runtime.
        // ---------------------------------------------------------------------

        private static readonly MeshData[] cached = new MeshData[2];

        private static Vector3 V(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Returns the rest-pose mesh for a variant, building it on the first request. The result
        /// is the cached instance itself, so later calls with the same variant hand back the same
        /// object and any change a caller makes to it persists.
        /// </summary>
        public static MeshData Build(int variant = 0)
        {
            // Out-of-range values fall back to ST, so Build(5) returns and caches the ST mesh.
            if (variant < 0 || variant >= VariantCount) variant = VariantST;
            if (cached[variant] != null) return cached[variant];

            // crop selects SC; each crop test below switches a part's colour, material or geometry
            // between the two outfits.
            bool crop = variant == VariantSC;
            var mesh = new MeshData();

            // pelvis
            if (crop) mesh.mat = MatSequin;
            // Only SC sets MatSequin here; for ST the pelvis gets whatever material a new MeshData
            // starts with.
            mesh.Ellipsoid(V(0f, 0.905f, 0f), V(0.168f, 0.125f, 0.12f), CPants, Hips, 12, 6, false);

            // torso
            mesh.mat = MatSequin;
            // Two stacks, one passed Spine and one passed Chest; the first reaches 1.3 and the
            // second starts at 1.25, so their height ranges overlap.
            mesh.Stack(new float[]{0.835f, 0.196f, 0.132f, 0.95f, 0.182f, 0.124f, 1.04f, 0.172f, 0.117f,
                                   1.18f, 0.176f, 0.119f, 1.3f, 0.19f, 0.126f},
                       V(0f, 0f, 0f), M.Id, true, true, CBlack, Spine, 12);
            mesh.Stack(new float[]{1.25f, 0.188f, 0.125f, 1.4f, 0.212f, 0.136f, 1.51f, 0.222f, 0.128f,
                                   1.57f, 0.18f, 0.104f, 1.605f, 0.085f, 0.072f},
                       V(0f, 0f, 0f), M.Id, true, true, CBlack, Chest, 12);
            // side runs -1 then 1; multiplying x and the rotation angle by side mirrors each part
            // across x = 0, and the same loop form recurs below.
            for (int side = -1; side <= 1; side += 2)
                mesh.Ellipsoid(V(side * 0.228f, 1.56f, 0f), V(0.092f, 0.06f, 0.09f), M.Z(side * 10f), CBlack, Chest, 10, 5, false);
            // Parts added from here use MatBody until mat is set again; each sequin group below
            // sets it back to MatBody afterwards.
            mesh.mat = MatBody;

            // front stripe
            int stripe = crop ? CBlue : CShirt;
            // Four chained segments down the front, each starting at or near the previous end; the
            // first two are given Chest and the last two Spine.
            mesh.Strip(V(0f, 1.585f, 0.112f), V(0f, 1.43f, 0.143f), 0.125f, 0.012f, V(0f, 0.2f, 1f), stripe, Chest, false);
            mesh.Strip(V(0f, 1.432f, 0.143f), V(0f, 1.255f, 0.131f), 0.118f, 0.012f, V(0f, 0f, 1f), stripe, Chest, false);
            mesh.Strip(V(0f, 1.295f, 0.1305f), V(0f, 1.04f, 0.1225f), 0.118f, 0.012f, V(0f, 0f, 1f), stripe, Spine, false);
            mesh.Strip(V(0f, 1.042f, 0.1225f), V(0f, 0.905f, 0.133f), 0.13f, 0.012f, V(0f, 0f, 1f), stripe, Spine, false);

            // SC-only white and blue details layered over the stripe.
            if (crop)
            {
                mesh.Box(V(0f, 1.552f, 0.13f), V(0.04f, 0.036f, 0.026f), M.X(-12f), CWhite, Chest, false);
                mesh.Strip(V(0f, 1.536f, 0.138f), V(0f, 1.43f, 0.152f), 0.034f, 0.008f, V(0f, 0.2f, 1f), CWhite, Chest, false);
                mesh.Strip(V(0f, 1.432f, 0.152f), V(0f, 1.262f, 0.14f), 0.04f, 0.008f, V(0f, 0f, 1f), CWhite, Chest, false);
                mesh.Strip(V(0f, 1.3f, 0.1395f), V(0f, 1.12f, 0.1315f), 0.044f, 0.008f, V(0f, 0f, 1f), CWhite, Spine, false);
                mesh.Box(V(0f, 1.108f, 0.1315f), V(0.031f, 0.031f, 0.008f), M.Z(45f), CWhite, Spine, false);
                for (int side = -1; side <= 1; side += 2)
                    mesh.Strip(V(side * 0.04f, 1.598f, 0.092f), V(side * 0.082f, 1.528f, 0.128f), 0.034f, 0.01f,
                               V(side * 0.35f, 0.3f, 1f), CBlue, Chest, false);
                mesh.Strip(V(-0.128f, 1.432f, 0.111f), V(-0.122f, 1.402f, 0.116f), 0.046f, 0.01f, V(-0.42f, 0f, 0.91f), CBlue, Chest, false);
                mesh.Box(V(-0.118f, 1.44f, 0.111f), V(0.02f, 0.02f, 0.01f), M.Euler(0f, -25f, 45f), CBlue, Chest, false);
            }

            // Two skin strips at the collar, added only for the cartoon head.
            if (ImportedHead == null)
            {
                mesh.Strip(V(-0.03f, 1.612f, 0.078f), V(0f, 1.515f, 0.126f), 0.036f, 0.016f, V(0f, 0.3f, 1f), CSkin, Chest, false);
                mesh.Strip(V(0.03f, 1.612f, 0.078f), V(0f, 1.515f, 0.126f), 0.036f, 0.016f, V(0f, 0.3f, 1f), CSkin, Chest, false);
            }

            if (ImportedHead != null)
            {
                // An imported head replaces the neck, face, hair and hat below, and the ScaleFrom
                // call at the end does not touch its vertices.
                ImportedHead.AppendTo(mesh);
            }
            else
            {
                // neck and head
                mesh.Capsule(V(0f, 1.56f, 0f), V(0f, 1.775f, 0.012f), 0.046f, 0.04f, CSkin, Neck, 8, 1f, true, true);
                // Vertex count before the first head part; ScaleFrom receives it as the start of
                // its range, so the neck capsule above stays outside that range.
                int headStart = mesh.verts.Count;
                mesh.Ellipsoid(V(0f, 1.888f, 0.012f), V(0.104f, 0.156f, 0.112f), CSkin, Head, 12, 8, false);
                mesh.Ellipsoid(V(0f, 1.8f, 0.03f), V(0.082f, 0.104f, 0.086f), CSkin, Head, 10, 6, false);
                mesh.Ellipsoid(V(0f, 1.866f, 0.116f), V(0.011f, 0.032f, 0.016f), M.X(-8f), CSkinDark, Head, 6, 4, false);

                for (int side = -1; side <= 1; side += 2)
                {
                    mesh.Ellipsoid(V(side * 0.062f, 1.858f, 0.078f), V(0.022f, 0.036f, 0.012f), M.Y(side * 32f), CSkinDark, Head, 6, 4, false);
                    // eye
                    mesh.Ellipsoid(V(side * 0.046f, 1.928f, 0.094f), V(0.042f, 0.041f, 0.02f), M.Y(side * 14f), CSocket, Head, 10, 5, false);
                    mesh.Ellipsoid(V(side * 0.046f, 1.928f, 0.103f), V(0.031f, 0.031f, 0.021f), M.Y(side * 14f), CEye, Head, 10, 6, true);
                    mesh.Ellipsoid(V(side * 0.043f, 1.926f, 0.1235f), V(0.0065f, 0.0065f, 0.004f), CBlack, Head, 6, 4, false);
                    // brow
                    mesh.Strip(V(side * 0.08f, 1.972f, 0.078f), V(side * 0.046f, 1.992f, 0.097f), 0.007f, 0.008f, V(0f, 0f, 1f), CHair, Head, false);
                    mesh.Strip(V(side * 0.046f, 1.992f, 0.097f), V(side * 0.016f, 1.984f, 0.106f), 0.007f, 0.008f, V(0f, 0f, 1f), CHair, Head, false);

                    // mouth
                    Vector3 corner = V(side * 0.083f, 1.846f, 0.07f);
                    Vector3 lipOuter = V(side * 0.058f, 1.808f, 0.094f);
                    Vector3 lipInner = V(side * 0.029f, 1.787f, 0.11f);
                    Vector3 lipMid = V(0f, 1.781f, 0.115f);
                    Vector3 nCorner = V(side * 0.5f, 0f, 1f);
                    Vector3 nOuter = V(side * 0.2f, 0f, 1f);
                    Vector3 nMid = V(0f, 0f, 1f);
                    mesh.Strip(corner, lipOuter, 0.034f, 0.01f, nCorner, CMouth, Head, false);
                    mesh.Strip(lipOuter, lipInner, 0.046f, 0.01f, nOuter, CMouth, Head, false);
                    mesh.Strip(lipInner, lipMid, 0.05f, 0.01f, nMid, CMouth, Head, false);
                    Vector3 teethOffset = V(0f, 0f, 0.004f);
                    mesh.Strip(corner + teethOffset, lipOuter + teethOffset, 0.02f, 0.01f, nCorner, CTeeth, Head, false);
                    mesh.Strip(lipOuter + teethOffset, lipInner + teethOffset, 0.032f, 0.01f, nOuter, CTeeth, Head, false);
                    mesh.Strip(lipInner + teethOffset, lipMid + teethOffset, 0.036f, 0.01f, nMid, CTeeth, Head, false);
                    Vector3 seamOffset = V(0f, 0f, 0.007f);
                    mesh.Strip(corner + seamOffset, lipOuter + seamOffset, 0.0035f, 0.01f, nCorner, CMouth, Head, false);
                    mesh.Strip(lipOuter + seamOffset, lipInner + seamOffset, 0.0035f, 0.01f, nOuter, CMouth, Head, false);
                    mesh.Strip(lipInner + seamOffset, lipMid + seamOffset, 0.0035f, 0.01f, nMid, CMouth, Head, false);
                    for (int gap = 0; gap < 4; gap++)
                    {
                        // f samples the middles of four equal slices: 0.125, 0.375, 0.625, 0.875.
                        // Below 0.5 the point lies between lipMid and lipInner, otherwise between
                        // lipInner and lipOuter, each time with parameter 0.25 or 0.75.
                        float f = (gap + 0.5f) / 4f;
                        Vector3 at = f < 0.5f ? M.Lerp(lipMid, lipInner, f * 2f) : M.Lerp(lipInner, lipOuter, (f - 0.5f) * 2f);
                        // The centre-most gap mark is added only for side -1, so that side gets
                        // four marks and the other three.
                        if (gap != 0 || side <= 0)
                            mesh.Strip(at + V(0f, 0.015f, 0.008f), at + V(0f, -0.015f, 0.008f), 0.003f, 0.01f,
                                       V(side * 0.25f, 0f, 1f), CMouth, Head, false);
                    }
                }

                // hair
                mesh.Ellipsoid(V(0f, 1.88f, -0.034f), V(0.112f, 0.15f, 0.104f), CHair, Head, 12, 7, false);
                // Each row holds the top point xyz, the tip point xyz, then the thickness passed
                // to both capsules; x is mirrored by side.
                float[][] locks =
                {
                    new float[]{0.096f, 1.96f, 0.05f, 0.104f, 1.64f, 0.086f, 0.015f},
                    new float[]{0.108f, 1.95f, 0.01f, 0.128f, 1.54f, 0.06f, 0.016f},
                    new float[]{0.112f, 1.94f, -0.03f, 0.142f, 1.5f, 0.004f, 0.017f},
                    new float[]{0.1f, 1.93f, -0.075f, 0.118f, 1.47f, -0.07f, 0.017f},
                    new float[]{0.06f, 1.92f, -0.118f, 0.066f, 1.45f, -0.122f, 0.018f},
                    new float[]{0.086f, 1.965f, 0.075f, 0.082f, 1.76f, 0.1f, 0.009f}
                };
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int l = 0; l < locks.Length; l++)
                    {
                        float[] lk = locks[l];
                        // Left locks end 0.035 lower than right ones, and every third lock repeats
                        // the 0, 0.012, 0.024 lift: lock 1's left tip is at 1.54 - 0.035 + 0.012 =
                        // 1.517.
                        float drop = (side > 0 ? 0f : -0.035f) + 0.012f * (l % 3);
                        Vector3 top = V(side * lk[0], lk[1], lk[2]);
                        Vector3 tip = V(side * lk[3], lk[4] + drop, lk[5]);
                        // The midpoint is pushed 0.01 outward and 0.006 forward so each lock bends
                        // instead of running straight.
                        Vector3 mid = M.Lerp(top, tip, 0.5f) + V(side * 0.01f, 0f, 0.006f);
                        // The two halves taper the thickness to 0.8 and then 0.35 of lk[6] and
                        // pass HairBone, unlike the scalp ellipsoid and the two front strands,
                        // which pass Head.
                        mesh.Capsule(top, mid, lk[6], lk[6] * 0.8f, CHair, HairBone, 6, 0.6f, true, true);
                        mesh.Capsule(mid, tip, lk[6] * 0.8f, lk[6] * 0.35f, CHair, HairBone, 6, 0.6f, true, true);
                    }
                }
                mesh.Capsule(V(0f, 1.92f, -0.13f), V(0f, 1.455f, -0.136f), 0.02f, 0.008f, CHair, HairBone, 6, 0.6f, true, true);
                mesh.Capsule(V(0.02f, 1.99f, 0.1f), V(0.034f, 1.895f, 0.118f), 0.006f, 0.0035f, CHair, Head, 5, 1f, true, true);
                mesh.Capsule(V(-0.058f, 1.985f, 0.088f), V(-0.07f, 1.88f, 0.098f), 0.0055f, 0.0035f, CHair, Head, 5, 1f, true, true);

                // hat
                Quaternion hatRot = M.Euler(7f, 0f, -3f);
                Vector3 hatAt = V(0f, 1.985f, 0.01f);
                int hatColor = crop ? CWhite : CShoe;
                int bandColor = crop ? CBlack : CBand;
                mesh.Stack(new float[]{-0.007f, 0.192f, 0.208f, 0.007f, 0.192f, 0.208f}, hatAt, hatRot, true, true, hatColor, Head, 16);
                mesh.Stack(new float[]{0.005f, 0.116f, 0.126f, 0.085f, 0.11f, 0.12f, 0.128f, 0.1f, 0.11f, 0.14f, 0.078f, 0.092f},
                           hatAt, hatRot, false, true, hatColor, Head, 14);
                mesh.Stack(new float[]{0.007f, 0.119f, 0.129f, 0.042f, 0.117f, 0.127f}, hatAt, hatRot, false, true, bandColor, Head, 14);

                // Scales the head range by HeadScale (1.12) about (0, 1.73, 0), a point between
                // the rest heights of Neck and Head.
                mesh.ScaleFrom(headStart, new Vector3(0f, 1.73f, 0f), HeadScale);
            }

            // arms
            for (int side = -1; side <= 1; side += 2)
            {
                int upper = side < 0 ? LUpperArm : RUpperArm;
                int lower = side < 0 ? LLowerArm : RLowerArm;
                int hand = side < 0 ? LHand : RHand;
                // x matches the arm bones' rest x: -0.235 for the L bones when side is -1.
                float x = side * ShoulderX;

                // The upper and lower arm get the sequin material; mat returns to MatBody before
                // the band, cuffs and hands.
                mesh.mat = MatSequin;
                mesh.Capsule(V(x, ShoulderY, 0f), V(x, ElbowY, 0f), 0.06f, 0.05f, CBlack, upper, 8, 1f, true, true);
                mesh.Capsule(V(x, ElbowY, 0f), V(x, 0.8799999f, 0f), 0.05f, 0.04f, CBlack, lower, 8, 1f, true, false);
                mesh.mat = MatBody;

                // Band around the right upper arm only.
                if (side > 0)
                    mesh.Stack(new float[]{1.2149999f, 0.056f, 0.056f, 1.295f, 0.059f, 0.059f}, V(x, 0f, 0f), M.Id, true, true,
                               crop ? CBlue : CWhite, upper, 10);

                // SC shows skin hands below a blue cuff; ST uses white for the hand, fingers and
                // thumb.
                int handColor = crop ? CSkin : CWhite;
                if (crop)
                    mesh.Stack(new float[]{0.84799993f, 0.042f, 0.045f, 0.8949999f, 0.046f, 0.048f}, V(x, 0f, 0f), M.Id, true, true, CBlue, hand, 8);
                else
                    mesh.Stack(new float[]{0.8299999f, 0.04f, 0.043f, 0.8949999f, 0.045f, 0.047f}, V(x, 0f, 0f), M.Id, true, true, CWhite, hand, 8);
                if (crop)
                    mesh.Capsule(V(x, 0.8549999f, 0.004f), V(x, 0.8099999f, 0.004f), 0.026f, 0.03f, CSkin, hand, 8, 1.4f, true, true);

                mesh.Ellipsoid(V(x, 0.7749999f, 0.004f), V(0.028f, 0.068f, 0.054f), handColor, hand, 8, 5, false);
                for (int finger = 0; finger < 4; finger++)
                {
                    // Fingers are spaced 0.0255 apart in z from -0.038 (about -0.038, -0.0125,
                    // 0.013, 0.0385); the outer two are shorter, 0.1 and 0.115, against 0.135 for
                    // the middle two.
                    float z = -0.038f + finger * 0.0255f;
                    float len;
                    switch (finger)
                    {
                        case 0: len = 0.1f; break;
                        case 3: len = 0.115f; break;
                        default: len = 0.135f; break;
                    }
                    Vector3 knuckle = V(x, 0.7249999f, z);
                    // Tips spread by 1.5 in z and move 0.006 toward the centre line: for side -1,
                    // x goes from -0.235 to -0.229.
                    Vector3 tip = V(x - side * 0.006f, 0.7249999f - len, z * 1.5f + 0.004f);
                    mesh.Capsule(knuckle, tip, 0.0125f, 0.0085f, handColor, hand, 6, 1f, true, true);
                }
                mesh.Capsule(V(x, 0.7999999f, 0.046f), V(x - side * 0.006f, 0.7149999f, 0.092f), 0.0145f, 0.0105f, handColor, hand, 6, 1f, true, true);
            }

            // legs
            for (int side = -1; side <= 1; side += 2)
            {
                int thigh = side < 0 ? LUpperLeg : RUpperLeg;
                int shin = side < 0 ? LLowerLeg : RLowerLeg;
                int foot = side < 0 ? LFoot : RFoot;
                float x = side * HipX;

                // SC legs have sequin thighs and shins ending at 0.185, a separate blue cuff and a
                // fuller white shoe; ST runs the pants to 0.2 and covers the ankle with white
                // sequin parts.
                if (crop)
                {
                    mesh.mat = MatSequin;
                    mesh.Capsule(V(x, HipY, 0f), V(x, KneeY, 0f), 0.08f, 0.062f, CPants, thigh, 8, 1f, true, true);
                    mesh.Capsule(V(x, KneeY, 0f), V(x, 0.185f, 0f), 0.062f, 0.054f, CPants, shin, 8, 1f, true, false);
                    mesh.Stack(new float[]{0.178f, 0.058f, 0.06f, 0.218f, 0.059f, 0.061f}, V(x, 0f, 0f), M.Id, true, true, CPants, shin, 10);
                    mesh.mat = MatBody;
                    mesh.Capsule(V(x, 0.2f, 0f), V(x, 0.11f, 0f), 0.04f, 0.038f, CBlue, shin, 8, 1f, false, true);
                    mesh.Ellipsoid(V(x, 0.084f, 0.004f), V(0.047f, 0.054f, 0.052f), CWhite, foot, 8, 5, false);
                    mesh.Ellipsoid(V(x, 0.054f, 0.05f), V(0.057f, 0.04f, 0.094f), CWhite, foot, 10, 6, false);
                    mesh.Ellipsoid(V(x, 0.036f, 0.068f), V(0.051f, 0.036f, 0.134f), CShoe, foot, 10, 6, false);
                    mesh.Box(V(x, 0.007f, 0.062f), V(0.094f, 0.014f, 0.246f), M.Id, CShoe, foot, false);
                }
                else
                {
                    mesh.Capsule(V(x, HipY, 0f), V(x, KneeY, 0f), 0.08f, 0.06f, CPants, thigh, 8, 1f, true, true);
                    mesh.Capsule(V(x, KneeY, 0f), V(x, 0.2f, 0f), 0.06f, 0.05f, CPants, shin, 8, 1f, true, false);
                    mesh.mat = MatSequin;
                    mesh.Capsule(V(x, 0.22f, 0f), V(x, AnkleY, 0f), 0.04f, 0.038f, CWhite, shin, 8, 1f, false, true);
                    mesh.Ellipsoid(V(x, AnkleY, 0.004f), V(0.04f, 0.04f, 0.046f), CWhite, foot, 8, 5, false);
                    mesh.mat = MatBody;
                    mesh.Ellipsoid(V(x, 0.036f, 0.068f), V(0.051f, 0.036f, 0.134f), CShoe, foot, 10, 6, false);
                    mesh.Box(V(x, 0.007f, 0.062f), V(0.094f, 0.014f, 0.246f), M.Id, CShoe, foot, false);
                }
            }

            // Runs after all parts, an imported head included, have been added.
            mesh.ComputeNormals();
            // Stored before returning; UseImportedHead is the only shown code that clears it.
            cached[variant] = mesh;
            return mesh;
        }

        // Variant 0 = ST (striped top / black shorts).
        // Variant 1 = SC: crop top + shorts.
        public const int MatBody = 0;
        /// <summary>
        /// Material indices for mesh.mat and AddImported; HeadMesh uses MatGlow for eye vertices
        /// and MatHead for the rest.
        /// </summary>
        public const int MatGlow = 1;
        public const int MatSequin = 2;
        public const int MatHead = 3;

        // Build variants.
        public const int VariantST = 0;
        /// <summary>
        /// Variant ids double as indices into cached, so VariantCount must equal its length.
        /// </summary>
        public const int VariantSC = 1;
        public const int VariantCount = 2;

        // Palette slots.
        public const int CSkin = 0, CShirt = 1, CBlack = 2, CWhite = 3, CBand = 4,
                         CHair = 5, CMouth = 6, CTeeth = 7, CSocket = 8, CEye = 9,
                         CPants = 10, CShoe = 11, CSkinDark = 12, CBlue = 13;
    }
}
