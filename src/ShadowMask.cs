/*
 * Rasterises shadows on to a w by h grid covering a rectangle of the sheet plane at depth sheetZ,
 * each cell holding a coverage from 0 to 1 in mask. Points are projected centrally from a light on
 * to that plane. Triangles set on/off pixels on a fine grid of twice the resolution, whose touched
 * rectangle is tracked so Clear wipes only that; Resolve turns each 2x2 block into a coverage.
 * Capsules and balls write soft-edged coverage straight into mask, and both paths keep the larger
 * value per cell.
 */
using System;
using UnityEngine;
namespace JalmeNex
{
    internal sealed class ShadowMask
    {
        public readonly int w, h;
        public readonly float[] mask;
        /// <summary>
        /// sx and sy are cells per sheet unit; x0 and y0 are the sheet coordinates of cell 0's
        /// corner.
        /// </summary>
        readonly float x0, y0, sx, sy;
        public float sheetZ;
        readonly byte[] fine; readonly int fw, fh;
        /// <summary>
        /// Bounds of fine pixels set since the last Clear; fMaxX of -1 means none.
        /// </summary>
        int fMinX, fMinY, fMaxX, fMaxY;
        public ShadowMask(int w, int h, float xMin, float xMax, float yMin, float yMax, float sheetZ)
        {
            this.w = w; this.h = h; mask = new float[w * h];
            x0 = xMin; y0 = yMin; sx = w / (xMax - xMin); sy = h / (yMax - yMin);
            this.sheetZ = sheetZ;
            fw = w * 2; fh = h * 2; fine = new byte[fw * fh];
            fMinX = fMinY = int.MaxValue; fMaxX = fMaxY = -1;
        }

        public void Clear()
        {
            Array.Clear(mask, 0, mask.Length);
            if (fMaxX < 0) return;
            // Only rows and columns inside the recorded bounds can hold set pixels, so this resets
            // the whole fine grid.
            for (int y = fMinY; y <= fMaxY; y++) Array.Clear(fine, y * fw + fMinX, fMaxX - fMinX + 1);
            fMinX = fMinY = int.MaxValue; fMaxX = fMaxY = -1;
        }
        // Central projection from the light on to the sheet plane, in cells.
        // Points less than half a unit beyond the light along -z are rejected;
        // `scale` is the magnification at the sheet.
        bool Project(Vector3 light, Vector3 p, out float px, out float py, out float scale)
        {
            px = py = scale = 0;
            float denom = p.z - light.z;
            if (denom > -.5f) return false;
            // Example: light.z 0, sheetZ -20 and p.z -10 give u 2, so the point's offset from the
            // light doubles on the sheet.
            float u = (sheetZ - light.z) / denom;
            px = (light.x + (p.x - light.x) * u - x0) * sx;
            py = (light.y + (p.y - light.y) * u - y0) * sy;
            scale = u;
            return true;
        }
        // Same projection, in half-cell coordinates for rasterisation.
        public bool ProjectFine(Vector3 light, float x, float y, float z, out float fx, out float fy)
        {
            float denom = z - light.z;
            if (denom > -.5f) { fx = fy = 0; return false; }
            float u = (sheetZ - light.z) / denom;
            fx = (light.x + (x - light.x) * u - x0) * sx * 2;
            fy = (light.y + (y - light.y) * u - y0) * sy * 2;
            return true;
        }
        // The constants of ProjectFine for one light, so a caller can project
        // many points itself; the depth test is left to the caller.
        public void FineProjection(Vector3 light, out float num, out float cx, out float cy, out float kx, out float ky)
        {
            num = sheetZ - light.z;
            kx = sx * 2; ky = sy * 2;
            cx = (light.x - x0) * kx; cy = (light.y - y0) * ky;
        }

        // Half-cell coverage on the grid in fine pixels: one byte a pixel,
        // Resolve turns each four of them into a cell's coverage.
        public void FineTriangle(float ax, float ay, float bx, float by, float cx, float cy)
        {
            float cr = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);   // 2x signed area
            if (cr == 0 || float.IsNaN(cr)) return;
            // Swapping b and c gives every kept triangle positive area, the winding the edge tests
            // below assume.
            if (cr < 0) { float t; t = bx; bx = cx; cx = t; t = by; by = cy; cy = t; }
            float minX = ax < bx ? (ax < cx ? ax : cx) : (bx < cx ? bx : cx);
            float maxX = ax > bx ? (ax > cx ? ax : cx) : (bx > cx ? bx : cx);
            float minY = ay < by ? (ay < cy ? ay : cy) : (by < cy ? by : cy);
            float maxY = ay > by ? (ay > cy ? ay : cy) : (by > cy ? by : cy);
            // Pixel x has its centre at x + .5, so shifting the box by half a pixel and rounding
            // inward picks the pixels whose centres lie in it. Example: minX 1.2 and maxX 3.9 give
            // ox0 0.7 and ox1 3.4, hence pixels 1 to 3.
            float ox0 = minX - .5f, ox1 = maxX - .5f, oy0 = minY - .5f, oy1 = maxY - .5f;
            if (ox1 < 0 || oy1 < 0) return;
            int ix0 = 0, iy0 = 0;
            if (ox0 > 0) { ix0 = (int)ox0; if (ix0 < ox0) ix0++; }
            if (oy0 > 0) { iy0 = (int)oy0; if (iy0 < oy0) iy0++; }
            int ix1 = (int)ox1, iy1 = (int)oy1;
            if (ix1 > fw - 1) ix1 = fw - 1;
            if (iy1 > fh - 1) iy1 = fh - 1;
            if (ix0 > ix1 || iy0 > iy1) return;
            float dx0 = bx - ax, dy0 = by - ay, dx1 = cx - bx, dy1 = cy - by, dx2 = ax - cx, dy2 = ay - cy;
            bool any = false;
            for (int y = iy0; y <= iy1; y++)
            {
                float py = y + .5f;
                int row = y * fw;
                for (int x = ix0; x <= ix1; x++)
                {
                    float qx = x + .5f;
                    // Each test is a cross product of an edge with the vector to the centre; a
                    // centre exactly on an edge counts as inside, so pixels on a shared edge are
                    // set by both triangles.
                    if (dx0 * (py - ay) - dy0 * (qx - ax) < 0) continue;
                    if (dx1 * (py - by) - dy1 * (qx - bx) < 0) continue;
                    if (dx2 * (py - cy) - dy2 * (qx - cx) < 0) continue;
                    // Pixels are set, not added to, so overlapping triangles count once.
                    fine[row + x] = 1; any = true;
                }
            }
            if (!any) return;
            if (ix0 < fMinX) fMinX = ix0;
            if (ix1 > fMaxX) fMaxX = ix1;
            if (iy0 < fMinY) fMinY = iy0;
            if (iy1 > fMaxY) fMaxY = iy1;
        }

        public void Resolve()
        {
            if (fMaxX < 0) return;
            // Cell cx holds fine columns 2cx and 2cx + 1 of rows 2cy and 2cy + 1, so halving the
            // fine bounds gives the cells to visit.
            int cx0 = fMinX >> 1, cx1 = fMaxX >> 1;
            int cy0 = fMinY >> 1, cy1 = fMaxY >> 1;
            for (int cy = cy0; cy <= cy1; cy++)
            {
                int row0 = cy * 2 * fw, row1 = row0 + fw;
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    int cov = fine[row0 + cx * 2] + fine[row0 + cx * 2 + 1]
                            + fine[row1 + cx * 2] + fine[row1 + cx * 2 + 1];
                    if (cov == 0) continue;
                    // Example: three of four pixels set give .75; a larger value already in mask,
                    // as from a capsule, is kept.
                    float v = cov * .25f;
                    int i = cy * w + cx;
                    if (v > mask[i]) mask[i] = v;
                }
            }
        }

        // A segment with radius ra at a and rb at b, projected and drawn with a soft edge.
        public void Capsule(Vector3 light, Vector3 a, Vector3 b, float ra, float rb)
        {
            // If either end fails the depth test the whole capsule is dropped.
            if (!Project(light, a, out float ax, out float ay, out float sa)) return;
            if (!Project(light, b, out float bx, out float by, out float sb)) return;
            // Radii become cells: world radius times the magnification at each end times sx, used
            // for both axes.
            float mr = ra * sa * sx, mR = rb * sb * sx;
            // The pad adds the .9-cell soft edge and a margin, so the box holds every cell that
            // can get coverage.
            float pad = Mathf.Max(mr, mR) + 1.5f;
            int x0 = Mathf.Max(0, (int)(Mathf.Min(ax, bx) - pad));
            int x1 = Mathf.Min(w - 1, (int)(Mathf.Max(ax, bx) + pad) + 1);
            int y0 = Mathf.Max(0, (int)(Mathf.Min(ay, by) - pad));
            int y1 = Mathf.Min(h - 1, (int)(Mathf.Max(ay, by) + pad) + 1);
            if (x0 > x1 || y0 > y1) return;
            float px = bx - ax, py = by - ay;
            float len2 = px * px + py * py;
            for (int y = y0; y <= y1; y++)
            {
                float dy = y + .5f - ay;
                int row = y * w;
                for (int x = x0; x <= x1; x++)
                {
                    float dx = x + .5f - ax;
                    // t picks the closest point on the segment, clamped to its ends, which rounds
                    // both ends; a segment shorter than about 0.001 cells becomes a disc around a.
                    float t = len2 > 1e-6f ? (dx * px + dy * py) / len2 : 0;
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    float ex = dx - px * t, ey = dy - py * t;
                    // Coverage is 1 within r - .9 of the segment, 0 beyond r + .9, linear between:
                    // with r 3, a centre 3 cells away gets .5.
                    float r = mr + (mR - mr) * t;
                    // Soft edge over 1.8 cells.
                    float cover = (r + .9f - Mathf.Sqrt(ex * ex + ey * ey)) / 1.8f;
                    if (cover <= 0) continue;
                    if (cover > 1) cover = 1;
                    int i = row + x;
                    if (cover > mask[i]) mask[i] = cover;
                }
            }
        }
        public void Ball(Vector3 light, Vector3 c, float r) { Capsule(light, c, c, r, r); }

        // A stick figure from 17 joint points and rotations, x and z flipped
        // and scaled by 1/perUnit: torso capsules, a ball for the head, two
        // arms, two legs and, if asked, a hat.
        static Vector3 D(Vector3 m, float perUnit) => new Vector3(-m.x, m.y, -m.z) / perUnit;
        public void Figure(Vector3 light, Vector3[] p, Quaternion[] q, float perUnit, float bulk, bool hat)
        {
            // k puts the rig's radii into the same units as the positions D returns; every radius
            // is scaled by bulk.
            float k = 1 / perUnit;
            var hips = D(p[Rig.Hips], perUnit); var spine = D(p[Rig.Spine], perUnit);
            var chest = D(p[Rig.Chest], perUnit); var neck = D(p[Rig.Neck], perUnit);
            var head = D(p[Rig.Head], perUnit);
            // The offset is turned by the head's rotation before D flips and scales it, so the
            // ball follows the head.
            var top = D(p[Rig.Head] + q[Rig.Head] * new Vector3(0, .11f, .02f), perUnit);
            Capsule(light, hips, spine, .15f * bulk * k, .14f * bulk * k);
            Capsule(light, spine, chest, .14f * bulk * k, .16f * bulk * k);
            Capsule(light, chest, neck, .15f * bulk * k, .06f * bulk * k);
            Capsule(light, neck, head, .06f * bulk * k, .07f * bulk * k);
            Ball(light, top, .115f * bulk * k);
            Arm(light, p, q, Rig.LUpperArm, Rig.LLowerArm, Rig.LHand, perUnit, bulk);
            Arm(light, p, q, Rig.RUpperArm, Rig.RLowerArm, Rig.RHand, perUnit, bulk);
            Leg(light, p, q, Rig.LUpperLeg, Rig.LLowerLeg, Rig.LFoot, perUnit, bulk);
            Leg(light, p, q, Rig.RUpperLeg, Rig.RLowerLeg, Rig.RFoot, perUnit, bulk);
            if (hat)
            {
                // A brim across and along the head, and a crown above it,
                // placed in the head's own axes.
                Vector3 axis = q[Rig.Head] * Vector3.up, lat = q[Rig.Head] * Vector3.right;
                var fwd = q[Rig.Head] * Vector3.forward;
                var anchor = p[Rig.Head] + axis * (.19f * bulk) + fwd * .02f;
                // Brim thickness .035 is not scaled by bulk, unlike its length and the crown.
                Capsule(light, D(anchor - lat * (.17f * bulk) - fwd * .02f, perUnit),
                    D(anchor + lat * (.17f * bulk) - fwd * .02f, perUnit), .035f * k, .035f * k);
                Capsule(light, D(anchor - fwd * (.14f * bulk), perUnit),
                    D(anchor + fwd * (.17f * bulk), perUnit), .035f * k, .035f * k);
                Ball(light, D(anchor + axis * (.07f * bulk), perUnit), .10f * bulk * k);
            }
        }

        void Arm(Vector3 light, Vector3[] p, Quaternion[] q, int up, int lo, int hand, float perUnit, float bulk)
        {
            float k = 1 / perUnit;
            var shoulder = D(p[up], perUnit); var elbow = D(p[lo], perUnit);
            var wrist = D(p[hand], perUnit);
            // The fingertip point lies .15 along the hand's negative local y.
            var fingers = D(p[hand] + q[hand] * new Vector3(0, -.15f, 0), perUnit);
            Capsule(light, shoulder, elbow, .055f * bulk * k, .048f * bulk * k);
            Capsule(light, elbow, wrist, .046f * bulk * k, .038f * bulk * k);
            Capsule(light, wrist, fingers, .045f * bulk * k, .030f * bulk * k);
        }
        void Leg(Vector3 light, Vector3[] p, Quaternion[] q, int up, int lo, int foot, float perUnit, float bulk)
        {
            float k = 1 / perUnit;
            var hip = D(p[up], perUnit); var knee = D(p[lo], perUnit);
            var ankle = D(p[foot], perUnit);
            var toe = D(p[foot] + q[foot] * new Vector3(0, -.05f, .17f), perUnit);
            Capsule(light, hip, knee, .080f * bulk * k, .060f * bulk * k);
            Capsule(light, knee, ankle, .060f * bulk * k, .045f * bulk * k);
            Capsule(light, ankle, toe, .050f * bulk * k, .040f * bulk * k);
        }
    }
}
