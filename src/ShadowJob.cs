/*
 * Gathers one frame's work for a ShadowMask on the calling thread and draws it later on another.
 * Begin empties the lists, Add snapshots a caster's matrices at once so Run reads only stored
 * numbers, and AddFigure copies a pose into preallocated arrays. Run then clears the mask, draws
 * casters and figures, and resolves the fine coverage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace JalmeNex
{
    /// <summary>
    /// Draws one frame's casters and figures into a mask. Work runs it off the
    /// main thread, records an error message if one occurs, and sets state to 2
    /// when done.
    /// </summary>
    internal sealed class ShadowJob
    {
        public readonly ShadowMask mask;
        readonly List<ShadowCaster> casters = new List<ShadowCaster>();
        readonly List<Vector3> lights = new List<Vector3>();
        readonly List<float> levels = new List<float>();
        const int MaxFigures = 8;
        readonly Vector3[][] figP = new Vector3[MaxFigures][];
        readonly Quaternion[][] figR = new Quaternion[MaxFigures][];
        readonly Vector3[] figLight = new Vector3[MaxFigures];
        readonly float[] figBulk = new float[MaxFigures];
        int figs; float perUnit;
        public volatile int state;
        public volatile string error;

        public ShadowJob(ShadowMask mask)
        {
            this.mask = mask;
            // Pose buffers are allocated once per job, so AddFigure only copies into them.
            for (int i = 0; i < MaxFigures; i++) { figP[i] = new Vector3[Rig.Count]; figR[i] = new Quaternion[Rig.Count]; }
        }

        public void Begin(float perUnit) { casters.Clear(); lights.Clear(); levels.Clear(); figs = 0; this.perUnit = perUnit; }
        public void Add(ShadowCaster c, Vector3 light, float level, Matrix4x4 worldToSheet)
        {
            c.Snapshot(worldToSheet);
            casters.Add(c); lights.Add(light); levels.Add(level);
        }
        public void AddFigure(Vector3 light, Vector3[] p, Quaternion[] q, float bulk)
        {
            // Figures beyond eight are dropped without notice.
            if (figs >= MaxFigures) return;
            Array.Copy(p, figP[figs], Rig.Count); Array.Copy(q, figR[figs], Rig.Count);
            figLight[figs] = light; figBulk[figs] = bulk;
            figs++;
        }

        public void Run()
        {
            try
            {
                mask.Clear();
                for (int i = 0; i < casters.Count; i++) casters[i].Draw(mask, lights[i], levels[i]);
                // Casters fill the fine grid and figures write straight into the mask; both merge
                // by maximum, so order does not change the result.
                for (int i = 0; i < figs; i++) mask.Figure(figLight[i], figP[i], figR[i], perUnit, figBulk[i], true);
                mask.Resolve();
            }
            catch (Exception e) { error = e.Message; }
        }

        public static void Work(object o)
        {
            var j = (ShadowJob)o;
            j.Run();
            // state becomes 2 even after a failure, so a poller must also read error; both are
            // volatile for reads from other threads.
            j.state = 2;
        }
    }
}
