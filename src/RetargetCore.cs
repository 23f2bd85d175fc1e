using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalmeNex;

// ======================================================================
//  Stalker retarget core.
//
//  A rest-pose bone table plus per-bone drivers.  Every frame:
//   1. take the driver rotations + hips translation,
//   2. forward-kinematically walk the table -> world transform of
//      every bone,
//   3. read each bone's world rotation and position back out of D / P.
//
//  Any rig is handled the same way - rigs only differ in the bone list
//  passed in.
// ======================================================================

public sealed class RetargetCore
{
    public int count;
    public int[] parent;
    /// <summary>
    /// Driver indices are slots into the fkRot array given to Solve: 0 hips, 1 body, 2 upper body,
    /// 3 neck, 4 head, 5-7 left arm, 8-10 right arm, 11-13 left leg, 14-16 right leg.
    /// </summary>
    public int[] driver;     // -1 = carried (copies its parent's final transform)
    public Quaternion[] align;
    public Vector3[] restPos;
    public Quaternion[] restRot;
    public int[] order;      // slot indices, parents first
    public int[] legL, legR;
    public int[] armL, armR;
    public int hips = -1, head = -1, neck = -1, chest = -1;
    public float scale;
    public Vector3 hipsOffset;
    public Vector3 origin;   // rest-space point that maps to world (0,0,0)
    public string error;

    /// <summary>
    /// Output of Solve, one entry per bone slot: D holds world rotations and P holds world
    /// positions, both in the scaled rest space.
    /// </summary>
    public readonly Quaternion[] D;
    public readonly Vector3[] P;

    bool[] underHips;

    RetargetCore(int n)
    {
        count = n;
        D = new Quaternion[n];
        P = new Vector3[n];
    }

    // ------------------------------------------------------------------
    //  Rest-pose analysis.  Reads names, parents and world positions.
    // ------------------------------------------------------------------

    public static RetargetCore Analyze(string[] boneNames, int[] parents, Vector3[] pos, Quaternion[] rot)
        => Analyze(boneNames, parents, pos, rot, float.NaN);

    // `floorY` is where the feet plant on the floor.  Default is the lowest
    // bone.
    public static RetargetCore Analyze(string[] boneNames, int[] parents, Vector3[] pos, Quaternion[] rot, float floorY)
    {
        int n = pos.Length;
        RetargetCore c = new RetargetCore(n);
        c.parent = parents;
        // With fewer than six bones no rig can hold two three-bone legs plus hips, so it is
        // rejected. The other fields stay unset, and Ok is false.
        if (n < 6)
        {
            c.error = "only " + n + " bones";
            return c;
        }

        // Lower-case the names ONCE; everything below only does a single
        // Contains/EndsWith.
        string[] nl = new string[n];
        for (int i = 0; i < n; i++)
        {
            // A null name becomes empty, so the name tests below never throw and simply match
            // nothing.
            nl[i] = (boneNames[i] ?? "").ToLowerInvariant();
        }

        // ---- topology ----
        List<int>[] kids = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            kids[i] = new List<int>();
        }
        for (int i = 0; i < n; i++)
        {
            // Any negative parent marks a root, and roots get no entry in the child lists.
            if (parents[i] >= 0)
            {
                kids[parents[i]].Add(i);
            }
        }

        float floor = float.MaxValue, top = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            floor = Mathf.Min(floor, pos[i].y);
            top = Mathf.Max(top, pos[i].y);
        }
        // Clamped so a flat rig (all bones at one height) still gives nonzero thresholds. Example:
        // a 1.8 m tall rig makes the side margin in Lowest 0.036 m and the centre band for the
        // spine 0.144 m.
        float height = Mathf.Max(0.01f, top - floor);

        // Model centre line = median bone x (robust to a wide foot)
        float[] xs = new float[n];
        for (int i = 0; i < n; i++)
        {
            xs[i] = pos[i].x;
        }
        Array.Sort(xs);
        // Upper median for even counts. With n = 6, xs[3] is the fourth of six sorted values.
        float midX = xs[n / 2];

        // ---- feet = lowest lateral bone on each side ----
        int footL = Lowest(pos, nl, -1, height, midX);
        int footR = Lowest(pos, nl, 1, height, midX);
        if (footL < 0 || footR < 0)
        {
            c.error = "no feet found";
            return c;
        }
        // Chains run from the bone up to the root, so index 0 is the foot itself.
        List<int> chainL = c.Chain(footL);
        List<int> chainR = c.Chain(footR);

        // ---- hips = deepest common ancestor of the two feet ----
        // (the pelvis sits behind the spine, so a child-count heuristic would
        //  pick the spine instead)
        foreach (int b in chainL)
        {
            if (chainR.Contains(b))
            {
                c.hips = b;
                break;
            }
        }
        if (c.hips < 0)
        {
            c.error = "legs not joined";
            return c;
        }
        int hips = c.hips;

        List<int> legBonesL = Below(chainL, hips);
        List<int> legBonesR = Below(chainR, hips);
        c.legL = Limb(legBonesL, pos, nl);
        c.legR = Limb(legBonesR, pos, nl);
        if (c.legL == null || c.legR == null)
        {
            c.error = "legs too short";
            return c;
        }

        // ---- spine = apex-most bone below hips on the centre line ----
        HashSet<int> legs = new HashSet<int>(legBonesL);
        legs.UnionWith(legBonesR);
        int apex = -1;
        // Pass 0 accepts only bones with "head" in the name. Pass 1 runs only if pass 0 found
        // nothing, and then takes the highest centred bone.
        for (int pass = 0; pass < 2 && apex < 0; pass++)
        {
            for (int i = 0; i < n; i++)
            {
                // A bone that is not under the hips can never be the apex, so the spine always
                // hangs off the hips.
                if (legs.Contains(i) || i == hips || !c.IsBelow(i, hips))
                {
                    continue;
                }
                if (Mathf.Abs(pos[i].x - pos[hips].x) > height * 0.08f)
                {
                    continue; // not centred
                }
                // a bone whose name is literally an END is a whisker, not the
                // torso no matter how high or how centred it sits
                if (IsEnd(nl[i]))
                {
                    continue;
                }
                // pass 0 prefers something explicitly named like a head
                if (pass == 0 && !nl[i].Contains("head"))
                {
                    continue;
                }
                if (apex < 0 || pos[i].y > pos[apex].y)
                {
                    apex = i;
                }
            }
        }
        // the chain from the hips up to the apex
        List<int> spineUp = apex >= 0 ? Below(c.Chain(apex), hips) : new List<int>();

        // ---- arms = outermost bones above the waist ----
        float waistY = pos[hips].y;
        // Both hands are searched only above the hips height and outside the leg and spine sets.
        int handL = Outer(pos, -1, waistY, legs, spineUp, hips);
        int handR = Outer(pos, 1, waistY, legs, spineUp, hips);

        int collarL = -1, collarR = -1;
        if (handL >= 0 && handR >= 0)
        {
            List<int> chainUpL = c.Chain(handL);
            List<int> chainUpR = c.Chain(handR);

            // The collar is where the arm chain first meets the spine, or the hips when the arm
            // hangs off the hips directly.
            collarL = FirstOn(chainUpL, spineUp, hips);
            collarR = FirstOn(chainUpR, spineUp, hips);

            if (collarL >= 0 && collarR >= 0)
            {
                c.armL = Limb(Below(chainUpL, collarL), pos, nl);
                c.armR = Limb(Below(chainUpR, collarR), pos, nl);
                if (c.armL != null && c.armR != null)
                {
                    // the deeper of the two collar attaches is the chest
                    c.chest = spineUp.IndexOf(collarL) > spineUp.IndexOf(collarR) ? collarL : collarR;
                }
            }
        }
        // Arms are all or nothing: one failed side clears both, and SetLimb and Collar are then
        // skipped.
        if (c.armL == null || c.armR == null)
        {
            c.armL = c.armR = null;
        }

        // ---- chest / neck / head ----
        int chestAt = c.chest >= 0 ? spineUp.IndexOf(c.chest) : Mathf.Max(0, spineUp.Count - 3);
        if (c.chest == hips)
        {
            // A chest at the hips means the whole spineUp list lies above the chest, so the
            // cervical scan starts at index 0.
            chestAt = -1;
        }

        List<int> cervical = new List<int>();
        for (int i = chestAt + 1; i < spineUp.Count; i++)
        {
            if (IsEnd(nl[spineUp[i]]))
            {
                // The scan stops at the first end marker, so whisker bones never become neck or
                // head.
                break;
            }
            cervical.Add(spineUp[i]);
        }
        foreach (int b in cervical)
        {
            if (c.neck < 0 && nl[b].Contains("neck"))
            {
                c.neck = b;
            }
            else if (c.head < 0 && nl[b].Contains("head"))
            {
                c.head = b;
            }
        }
        if (c.head < 0)
        {
            foreach (int b in cervical)
            {
                // A bone with three or more children is taken as the head, since eyes, jaw and
                // similar bones often branch from it.
                if (kids[b].Count >= 3)
                {
                    c.head = b;
                    break;
                }
            }
        }
        if (c.head < 0 && cervical.Count > 0)
        {
            if (cervical.Count >= 3 && kids[cervical[cervical.Count - 1]].Count == 0)
            {
                cervical.RemoveAt(cervical.Count - 1); // the end marker
            }
            // With a neck found, the head is the next bone after it, clamped to the list end.
            // Without a neck, cervical[1] is used, leaving cervical[0] as the neck below.
            c.head = cervical.Count == 1 ? cervical[0] : cervical[c.neck >= 0 ? Mathf.Min(cervical.Count - 1, cervical.IndexOf(c.neck) + 1) : 1];
        }
        if (c.neck < 0 && c.head >= 0)
        {
            int hi = cervical.IndexOf(c.head);
            if (hi >= 1)
            {
                c.neck = cervical[hi - 1];
            }
        }
        // The fallback chest is only set when spineUp has a bone at chestAt.
        if (c.chest < 0 && spineUp.Count > 0 && chestAt >= 0)
        {
            c.chest = spineUp[chestAt];
        }

        // ---- scale the legs to 0.82 m ----
        float legLen = 0.5f * (Seg(pos, c.legL[0], c.legL[1]) + Seg(pos, c.legL[1], c.legL[2]) + Seg(pos, c.legR[0], c.legR[1]) + Seg(pos, c.legR[1], c.legR[2]));
        if (legLen < 1e-5f)
        {
            c.error = "zero leg length";
            return c;
        }
        c.scale = 0.82f / legLen;

        // ---- drivers ----
        c.driver = new int[n];
        c.align = new Quaternion[n];
        for (int k = 0; k < n; k++)
        {
            c.driver[k] = -1;
            // Undriven bones keep the identity align and -1 driver, so Solve carries them from
            // their parent.
            c.align[k] = M.Id;
        }

        c.driver[hips] = Rig.Hips;
        // Every spine bone up to and including chestAt is driven. The chest bone gets the
        // upper-body slot and those below it get the body slot.
        for (int i = 0; i <= chestAt && i < spineUp.Count; i++)
        {
            c.driver[spineUp[i]] = spineUp[i] == c.chest ? Rig.Chest : Rig.Spine;
        }
        if (c.neck >= 0)
        {
            c.driver[c.neck] = Rig.Neck;
        }
        if (c.head >= 0)
        {
            c.driver[c.head] = Rig.Head;
        }

        c.SetLimb(c.legL, pos, Rig.LUpperLeg, Rig.LLowerLeg, Rig.LFoot);
        c.SetLimb(c.legR, pos, Rig.RUpperLeg, Rig.RLowerLeg, Rig.RFoot);
        if (c.armL != null)
        {
            c.SetLimb(c.armL, pos, Rig.LUpperArm, Rig.LLowerArm, Rig.LHand);
            // Runs after SetLimb, so Collar only fills in the gaps above the arm root and never
            // overwrites the arm drivers.
            c.Collar(collarL, c.armL[0]);
            c.SetLimb(c.armR, pos, Rig.RUpperArm, Rig.RLowerArm, Rig.RHand);
            c.Collar(collarR, c.armR[0]);
        }

        // ---- rest matrices ----
        c.restPos = new Vector3[n];
        // The caller's array is kept, not copied, so later changes to rot show up here.
        c.restRot = rot;
        // The origin sits under the hips at floor height, so restPos has y = 0 at the floor and
        // x,z = 0 at the hips.
        c.origin = new Vector3(pos[hips].x, float.IsNaN(floorY) ? floor : floorY, pos[hips].z);
        for (int i = 0; i < n; i++)
        {
            c.restPos[i] = (pos[i] - c.origin) * c.scale;
        }
        // Offset between this rig's scaled hips and the reference hips in Rig.Rest[0]; Solve adds
        // it to the driven hips position.
        c.hipsOffset = c.restPos[hips] - Rig.Rest[Rig.Hips];

        // parents-first walk order = bones sorted by depth
        int[] depth = new int[n];
        for (int i = 0; i < n; i++)
        {
            // This walk assumes the parent links have no cycles; a cycle would loop here forever.
            for (int p = parents[i]; p >= 0; p = parents[p])
            {
                depth[i]++;
            }
        }
        List<int> ord = new List<int>();
        for (int i = 0; i < n; i++)
        {
            ord.Add(i);
        }
        // Depth first, then index, so the order is stable and every parent comes before its
        // children for the pass in Solve.
        ord.Sort((a, b) => depth[a] != depth[b] ? depth[a].CompareTo(depth[b]) : a.CompareTo(b));
        c.order = ord.ToArray();

        c.underHips = new bool[n];
        for (int i = 0; i < n; i++)
        {
            c.underHips[i] = c.IsBelow(i, hips);
        }
        return c;
    }

    /// <summary>
    /// A rig that failed Analyze must not be passed to Solve or Describe, since their arrays are
    /// null.
    /// </summary>
    public bool Ok => error == null && driver != null;

    List<int> Chain(int b)
    {
        List<int> r = new List<int>();
        int x = b;
        while (x >= 0)
        {
            r.Add(x);
            x = parent[x];
        }
        return r;
    }

    bool IsBelow(int b, int anc)
    {
        // Starts at the parent, so a bone is never counted as below itself.
        int x = parent[b];
        while (x >= 0)
        {
            if (x == anc)
            {
                return true;
            }
            x = parent[x];
        }
        return false;
    }

    static bool IsEnd(string s)
    {
        // Plain substring tests, so a name such as "laptop" would also count as an end marker.
        return s.EndsWith("end") || s.Contains("_end") || s.Contains(".end") || s.Contains("tip") || s.Contains("nub") || s.EndsWith("top");
    }

    static float Seg(Vector3[] pos, int a, int b)
    {
        return (pos[b] - pos[a]).magnitude;
    }

    // Bones from the hips down to the end of a chain, in order
    static List<int> Below(List<int> chainUp, int top)
    {
        List<int> r = new List<int>();
        int ti = chainUp.IndexOf(top);
        if (ti < 0)
        {
            return r;
        }
        // Chains are stored bone-to-root; walking back from just below `top` gives the bones in
        // top-to-end order, excluding `top`.
        for (int i = ti - 1; i >= 0; i--)
        {
            r.Add(chainUp[i]);
        }
        return r;
    }

    static int FirstOn(List<int> chainUp, List<int> spine, int hips)
    {
        foreach (int b in chainUp)
        {
            if (spine.Contains(b) || b == hips)
            {
                return b;
            }
        }
        return -1;
    }

    // Hip->end chain -> {upper, lower, end}.  Prefers LABELLED bones: some
    // real rigs put a decoy upper-leg bone in the chain while the true thigh
    // carries a plain label - and an angle picker then chooses the decoy.
    static int[] Limb(List<int> chain, Vector3[] pos, string[] names)
    {
        if (chain.Count < 3)
        {
            return null;
        }
        int up = -1, lo = -1, en = -1;
        for (int i = 0; i < chain.Count; i++)
        {
            string s = names[chain[i]];
            bool isUp = s.Contains("upper") || s.Contains("thigh") || s.Contains("upleg") || s.Contains("uparm");
            bool isLo = s.Contains("lower") || s.Contains("shin") || s.Contains("calf") || s.Contains("fore") || s.Contains("knee") || s.Contains("elbow");
            bool isEn = s.Contains("foot") || s.Contains("toe") || s.Contains("hand") || s.Contains("ankle") || s.Contains("wrist") || s.Contains("finger") || s.Contains("thumb") || s.Contains("heel");
            // The labels must appear in order (upper, then lower, then end). Each slot takes the
            // first match, and "upperarm" is counted as upper even though it contains "arm".
            if (isUp && up < 0 && lo < 0 && en < 0) { up = i; }
            else if (isLo && !isUp && lo < 0 && up >= 0 && en < 0) { lo = i; }
            else if (isEn && en < 0 && lo >= 0) { en = i; }
        }
        if (up >= 0 && lo > up && en > lo)
        {
            return new[] { chain[up], chain[lo], chain[en] };
        }

        // Fallback: the three consecutive bones spanning the most ground.
        int best = -1;
        float bestLen = 0f;
        for (int i = 0; i + 2 < chain.Count; i++)
        {
            float len = Seg(pos, chain[i], chain[i + 1]) + Seg(pos, chain[i + 1], chain[i + 2]);
            // A longer span must win by more than 0.1%, so among near-equal spans the one nearer
            // the hips is kept.
            if (len > bestLen * 1.001f)
            {
                bestLen = len;
                best = i;
            }
        }
        if (best < 0)
        {
            return null;
        }
        return new[] { chain[best], chain[best + 1], chain[best + 2] };
    }

    // The lowest LABELLED bone on this side, else the lowest one at all.
    // Labelled wins by a hair: an end marker sits a millimetre *below* the
    // foot pivot it ends ("toe_end.R" at y=0.0003 vs "foot.R" at -0.0009),
    // and picking the geometrically lowest one aims every step at the ground
    // under the model - legs then sweep back and forth without ever landing.
    static int Lowest(Vector3[] pos, string[] names, int side, float height, float midX)
    {
        float lowest = float.MaxValue;
        for (int i = 0; i < pos.Length; i++)
        {
            // Only bones more than 2% of the height out to this side count; bones at the centre
            // line are never feet.
            if ((pos[i].x - midX) * side > height * 0.02f)
            {
                lowest = Mathf.Min(lowest, pos[i].y);
            }
        }
        if (lowest == float.MaxValue)
        {
            return -1;
        }
        int best = -1;
        int bestScore = int.MinValue;
        for (int i = 0; i < pos.Length; i++)
        {
            // Candidates are the bones within 3% of the height above the lowest one on this side.
            if ((pos[i].x - midX) * side <= height * 0.02f || pos[i].y > lowest + height * 0.03f)
            {
                continue;
            }
            string s = names[i];
            // prefer a bone that says what it is; among equals, the lowest one
            int score = (s.Contains("toe") ? 3 : 0) + (s.Contains("foot") ? 2 : 0)
                        - (s.Contains("heel") ? 3 : 0)
                        // controller-shape bones are decoys, not the foot
                        - ((s.Contains("ik") || s.Contains("pole") || s.Contains("target"))
                            ? 5 : 0);
            // The score ranks the candidates first; among equal scores the lower bone wins.
            if (best < 0 || score > bestScore || (score == bestScore && pos[i].y < pos[best].y))
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    // Outermost bone on one side, above the waist, not part of a leg or spine.
    static int Outer(Vector3[] pos, int side, float waistY, HashSet<int> legs, List<int> spine, int hips)
    {
        int best = -1;
        for (int i = 0; i < pos.Length; i++)
        {
            if (legs.Contains(i) || spine.Contains(i) || i == hips || pos[i].y < waistY || (pos[i].x - pos[hips].x) * side <= 0f)
            {
                continue;
            }
            // Picks the bone furthest out on this side. Ties keep the earlier index.
            if (best < 0 || pos[i].x * side > pos[best].x * side)
            {
                best = i;
            }
        }
        return best;
    }

    void SetLimb(int[] l, Vector3[] pos, int upper, int lower, int end)
    {
        Quaternion s0 = Line(pos[l[1]] - pos[l[0]]);
        Quaternion s1 = Line(pos[l[2]] - pos[l[1]]);
        driver[l[0]] = upper;
        // The lower and end bones share s1, so the end bone follows the shin or forearm direction
        // rather than its own.
        align[l[0]] = s0;
        driver[l[1]] = lower;
        align[l[1]] = s1;
        driver[l[2]] = end;
        align[l[2]] = s1;
    }

    // Rotation that turns a rest bone direction onto -Y; bones already
    // pointing roughly down keep the identity.
    static Quaternion Line(Vector3 dir)
    {
        dir = M.N(dir);
        // 0.866 is cos 30°, so bones within 30° of straight down are left unaligned.
        if (Vector3.Dot(dir, M.Down) > 0.866f)
        {
            return M.Id;
        }
        return M.FromTo(dir, M.Down);
    }

    // The undriven bones from the collar attach down to the arm root ride
    // the upper-body driver.
    void Collar(int attach, int upper)
    {
        int x = parent[upper];
        // If the attach point is never reached, the walk goes all the way to the root.
        while (x >= 0 && x != attach)
        {
            if (driver[x] < 0)
            {
                driver[x] = Rig.Chest;
            }
            x = parent[x];
        }
    }

    // ------------------------------------------------------------------
    //  Solve + forward kinematics.  Pure math: no Unity calls except the
    //  Quaternion arithmetic itself.
    // ------------------------------------------------------------------

    public void Solve(Vector3[] fkPos, Quaternion[] fkRot)
    {
        // world rotation of a carried bone outside the hips = hips world rot * align
        Quaternion hipsFinal = fkRot[Rig.Hips] * align[hips];

        D[hips] = hipsFinal;
        // The hips position is taken from fkPos[0] plus the rig offset; fkPos is not read for any
        // other bone.
        P[hips] = fkPos[Rig.Hips] + hipsOffset;

        for (int k = 0; k < order.Length; k++)
        {
            int i = order[k];
            if (i == hips)
            {
                continue;
            }
            int p = parent[i];
            // Bones under the hips chain off their parent. Any other bone is placed rigidly from
            // the hips using its rest offset, so parts above the hips follow them.
            bool rooted = p >= 0 && (p == hips || underHips[p]);
            D[i] = driver[i] >= 0 ? fkRot[driver[i]] * align[i] : (rooted ? D[p] : hipsFinal);
            P[i] = rooted ? P[p] + D[p] * (restPos[i] - restPos[p]) : P[hips] + hipsFinal * (restPos[i] - restPos[hips]);
        }
    }

    // Rotation matrix -> quaternion (Shepperd)
    public static Quaternion FromAxes(Vector3 x, Vector3 y, Vector3 z)
    {
        float m00 = x.x, m01 = x.y, m02 = x.z;
        float m10 = y.x, m11 = y.y, m12 = y.z;
        float m20 = z.x, m21 = z.y, m22 = z.z;
        float tr = m00 + m11 + m22;
        Quaternion q;
        // Each branch divides by the largest available term, which keeps s away from zero for any
        // rotation.
        if (tr > 0f)
        {
            float s = Mathf.Sqrt(tr + 1f) * 2f;
            q = new Quaternion((m12 - m21) / s, (m20 - m02) / s, (m01 - m10) / s, 0.25f * s);
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
            q = new Quaternion(0.25f * s, (m10 + m01) / s, (m20 + m02) / s, (m12 - m21) / s);
        }
        else if (m11 > m22)
        {
            float s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
            q = new Quaternion((m10 + m01) / s, 0.25f * s, (m21 + m12) / s, (m20 - m02) / s);
        }
        else
        {
            float s = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
            q = new Quaternion((m20 + m02) / s, (m21 + m12) / s, 0.25f * s, (m01 - m10) / s);
        }
        return M.Norm(q);
    }

    // Decompose a (possibly scaled) TRS matrix
    public static void Decompose(Matrix4x4 m, out Vector3 pos, out Quaternion rot, out Vector3 scale)
    {
        pos = new Vector3(m.m03, m.m13, m.m23);
        Vector3 ax = new Vector3(m.m00, m.m10, m.m20);
        Vector3 ay = new Vector3(m.m01, m.m11, m.m21);
        Vector3 az = new Vector3(m.m02, m.m12, m.m22);
        scale = new Vector3(ax.magnitude, ay.magnitude, az.magnitude);
        // A degenerate axis gives identity rotation with the measured scale, so there is no divide
        // by zero.
        if (scale.x < 1e-9f || scale.y < 1e-9f || scale.z < 1e-9f)
        {
            rot = M.Id;
            return;
        }
        if (Vector3.Dot(Vector3.Cross(ax, ay), az) < 0f)
        {
            // For a mirrored matrix, the flip goes onto x so the remaining axes still form a
            // right-handed rotation.
            scale.x = -scale.x;
        }
        Vector3 nx = ax / scale.x, ny = ay / scale.y, nz = az / scale.z;
        // Gram-Schmidt re-orthonormalise
        nz = M.N(nz);
        // z is kept as the exact direction; x and then y are rebuilt from it, so shear in the
        // input is dropped.
        nx = M.N(Vector3.Cross(ny, nz));
        ny = Vector3.Cross(nz, nx);
        rot = FromAxes(nx, ny, nz);
    }

    public string Describe(string[] names)
    {
        Func<int, string> n = (int i) => i >= 0 ? names[i] : "-";
        // Reads legL and legR without a check, so it only works on a rig where Ok is true.
        return "hips '" + n(hips) + "', legs '" + n(legL[0]) + "/" + n(legL[1]) + "/" + n(legL[2]) + "' + '" + n(legR[0]) + "/" + n(legR[1]) + "/" + n(legR[2]) + "'" + (armL != null ? ", arms '" + n(armL[0]) + "/" + n(armL[1]) + "/" + n(armL[2]) + "' + '" + n(armR[0]) + "/" + n(armR[1]) + "/" + n(armR[2]) + "'" : ", arms not found") + ", chest '" + n(chest) + "', neck '" + n(neck) + "', head '" + n(head) + "', scale " + scale.ToString("0.000");
    }
}
