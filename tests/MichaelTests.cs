using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using JalmeNex.Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace JalmeNex.Tests
{
    public class MichaelTests
    {
        private readonly ITestOutputHelper output;
        public MichaelTests(ITestOutputHelper output) { this.output = output; }

        static object F(object o, string n) { return o.GetType().GetField(n, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(o); }

        [Fact]
        public void Scratch()
        {
            string cfg = Environment.GetEnvironmentVariable("MJCFG") ?? "";
            GameScene s = TestGame.Start("[Debug]\nLogStates = true\n" + cfg.Replace("|", "\n"));
            var lines = new System.Collections.Generic.List<string>();
            Action<AudioSource, AudioClip, bool> h = (src, clip, one) => lines.Add("  [sound] " + Time.time.ToString("0.0") + " " + src.gameObject.name + " " + clip.name);
            AudioSource.Played += h;
            int logAt = 0;
            try
            {
                s.Land(1);
                Engine.Step();
                var mj = (MichaelJacksonAI)s.Spawn("Michael");
                string script = Environment.GetEnvironmentVariable("MJSCRIPT") ?? "wait 30";
                foreach (string cmd in script.Split(';'))
                {
                    string[] w = cmd.Trim().Split(' ');
                    float secs = 0f;
                    if (w[0] == "wait") secs = float.Parse(w[1]);
                    else if (w[0] == "goto") { s.Goto(new Vector3(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3]))); Engine.Step(); }
                    else if (w[0] == "look") { if (w[1] == "enemy") s.Look(mj.transform.position + Vector3.up * 1.5f); else s.Look(new Vector3(float.Parse(w[1]), float.Parse(w[2]), float.Parse(w[3]))); Engine.Step(); }
                    else if (w[0] == "lookhead") { s.Look(mj.transform.position + mj.LeanWorld + Vector3.up * 2.35f); Engine.Step(); }
                    else if (w[0] == "front") { s.Goto(mj.transform.position + mj.transform.forward * float.Parse(w[1])); Engine.Step(); }
                    else if (w[0] == "hit") { s.Hit(); Engine.Step(); }
                    else if (w[0] == "mjat") { mj.transform.position = new Vector3(float.Parse(w[1]), 0, float.Parse(w[2])); }
                    if (w[0] == "probe")
                    {
                        Vector3 eye = mj.transform.position + Vector3.up * 2.35f, cam = s.Player.gameplayCamera.transform.position;
                        RaycastHit hit;
                        bool b = Physics.Raycast(eye, cam - eye, out hit, Vector3.Distance(eye, cam), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                        lines.Add("probe " + eye + " -> " + cam + " blocked=" + b + " by " + (b ? hit.collider.name + " at " + hit.point : ""));
                        foreach (var c in UnityEngine.Object.FindObjectsOfType<Collider>()) if (c.gameObject.activeInHierarchy) lines.Add("  col " + c.GetType().Name + " " + c.name + " layer " + c.gameObject.layer + " trig " + c.isTrigger + " " + c.bounds.center + " " + c.bounds.size);
                    }
                    for (float t = 0; t < secs; t += 0.5f)
                    {
                        Engine.Run(0.5f);
                        var anim = mj.GetComponent<MJAnimator>();
                        var log = BepInEx.Logging.Logger.Lines;
                        for (; logAt < log.Count; logAt++) lines.Add("  " + log[logAt]);
                        lines.Add(Time.time.ToString("0.0") + " st=" + mj.MjState + " ph=" + F(mj, "phase") + " peek=" + mj.Peeking + " pos=" + mj.transform.position + " lean=" + mj.LeanWorld
                            + " anim=" + anim?.Mode + " glow=" + F(mj, "eyeGlow") + " watch=" + F(mj, "watchTimer") + " spd=" + mj.agent.speed + " dest=" + mj.destination
                            + " look=" + (anim?.lookTarget != null) + " pl=" + s.Player.transform.position + " hp=" + s.Player.health + " lockMove=" + s.Player.disableMoveInput);
                    }
                }
            }
            catch (Exception e) { lines.Add(e.ToString()); }
            AudioSource.Played -= h;
            var log2 = BepInEx.Logging.Logger.Lines;
            for (; logAt < log2.Count; logAt++) lines.Add("  " + log2[logAt]);
            System.IO.File.WriteAllLines("/tmp/mjtrace.txt", lines);
        }
    }
}
