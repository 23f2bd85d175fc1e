// The example host: loads the mod as BepInEx would into a game folder, builds the small game
// scene, then reads commands (one a line) and prints what the game would show.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JalmeNex.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument is the game folder; without one, a JalmeNexGame folder in the
            // temp directory is used, the same on every run.
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "JalmeNexGame");
            Directory.CreateDirectory(root);
            Console.WriteLine("[host] game folder: " + Path.GetFullPath(root));
            // Subscribed before the mod loads, so sounds played while it and the scene wake are
            // printed too.
            AudioSource.Played += (src, clip, oneShot) =>
                Console.WriteLine("[sound] " + src.gameObject.name + (oneShot ? " plays once: " : " plays: ") + (clip != null ? clip.name : "nothing"));
            GameScene.LoadMod(root);
            GameScene s = GameScene.Build();
            Console.WriteLine("[host] ready: land, wait <s>, press <key>, goto <x> <y> <z> | goto enemy [d], look <x> <y> <z> | look enemy, hold <item>, drop, hit, stun [s], spawn <enemy>, status, quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Words are split on spaces with empties dropped; blank lines and lines starting
                // with # are skipped, and quit or the end of input stops the loop.
                string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                if (w[0] == "quit") break;
                // A failing command prints its message and the loop goes on: 'goto 1 2' fails on
                // the missing z.
                try { Command(s, w); }
                catch (Exception e) { Console.WriteLine("[host] " + w[0] + " failed: " + e.Message); }
            }
            return 0;
        }

        private static float F(string v)
        {
            // Invariant culture, so '2.5' reads the same whatever the machine's locale.
            return float.Parse(v, CultureInfo.InvariantCulture);
        }

        private static void Command(GameScene s, string[] w)
        {
            // The words after the command rejoined with single spaces, so 'hold gold   bar' asks
            // for 'gold bar'; empty when there are none.
            string rest = string.Join(" ", w.Skip(1));
            switch (w[0])
            {
                case "land":
                    // No number lands on moon 0; Land clamps any other.
                    s.Land(w.Length > 1 ? int.Parse(w[1]) : 0);
                    Console.WriteLine("[host] landed on " + s.Round.currentLevel.PlanetName);
                    Engine.Step();
                    break;
                case "wait":
                    // Advances the engine by the given seconds; the number is required.
                    Engine.Run(F(w[1]));
                    break;
                case "press":
                    // Key names ignore case, so 'press space' gives Key.Space; an unknown name
                    // throws and is reported by the loop.
                    Keyboard.current.Press((Key)Enum.Parse(typeof(Key), w[1], true));
                    Engine.Step();
                    break;
                case "goto":
                    // goto enemy [d]: d m (8 unless given) in front of the nearest enemy, in his view.
                    EnemyAI ahead = s.NearestEnemy();
                    // Blocked movement wins over both forms. 'goto enemy 5' with the enemy at (10,
                    // 0, 10) facing +z puts the player at (10, 0, 15); with no live enemy nothing
                    // moves and nothing is printed.
                    if (s.Player.disableMoveInput) Console.WriteLine("[host] " + s.Player.playerUsername + " cannot move");
                    else if (w[1] == "enemy" && ahead != null) s.Goto(ahead.transform.position + ahead.transform.forward * (w.Length > 2 ? F(w[2]) : 8f));
                    else if (w[1] != "enemy") s.Goto(new Vector3(F(w[1]), F(w[2]), F(w[3])));
                    Engine.Step();
                    break;
                case "look":
                    EnemyAI near = s.NearestEnemy();
                    if (s.Player.disableLookInput) Console.WriteLine("[host] " + s.Player.playerUsername + " cannot look away");
                    else if (w[1] == "enemy" && near != null) s.Look(near.transform.position + Vector3.up * 1.5f);
                    else if (w[1] != "enemy") s.Look(new Vector3(F(w[1]), F(w[2]), F(w[3])));
                    Engine.Step();
                    break;
                case "hold":
                    // An empty name matches the first free scrap, since every name contains the
                    // empty string.
                    Console.WriteLine(s.Hold(rest) != null ? "[host] holding " + rest : "[host] no " + rest + " to pick up");
                    Engine.Step();
                    break;
                case "drop":
                    // Read before the drop so its name can still be printed after.
                    GrabbableObject held = s.Player.currentlyHeldObjectServer;
                    s.Player.DiscardHeldObject();
                    Console.WriteLine(held != null ? "[host] dropped " + held.itemProperties.itemName : "[host] nothing in hand");
                    Engine.Step();
                    break;
                case "hit":
                    EnemyAI hit = s.Hit();
                    // The HP shown is read after the hit.
                    Console.WriteLine(hit != null ? "[host] hit " + hit.enemyType.enemyName + " (HP " + hit.enemyHP + ")" : "[host] nothing in reach");
                    Engine.Step();
                    break;
                case "stun":
                    // What a stun grenade does to the nearest enemy: stunned for s seconds (1 unless given).
                    EnemyAI stunned = s.NearestEnemy();
                    if (stunned != null) stunned.stunNormalizedTimer = w.Length > 1 ? F(w[1]) : 1f;
                    Console.WriteLine(stunned != null ? "[host] stunned " + stunned.enemyType.enemyName : "[host] no enemy to stun");
                    Engine.Step();
                    break;
                case "spawn":
                    // Only a failure is printed.
                    EnemyAI e = s.Spawn(rest);
                    if (e == null) Console.WriteLine("[host] no " + rest + " on this moon");
                    Engine.Step();
                    break;
                case "status":
                    // No Step here, so status does not move time on.
                    Status(s);
                    break;
                default:
                    Console.WriteLine("[host] unknown command " + w[0]);
                    break;
            }
        }

        /// <summary>
        /// Prints the time, the local player, every enemy and every scrap piece still in the scene;
        /// enemies that are MichaelJacksonAI with an MJAnimator get a second line.
        /// </summary>
        private static void Status(GameScene s)
        {
            PlayerControllerB p = s.Player;
            Console.WriteLine("[status] t=" + Time.time.ToString("0.0") + " " + p.playerUsername + " at " + p.transform.position
                              + " health " + p.health + (p.isPlayerDead ? " (dead: " + p.causeOfDeath + ")" : "")
                              + " inside=" + p.isInsideFactory + " items: "
                              + string.Join(", ", p.ItemSlots.Where(i => i != null).Select(i => i.itemProperties.itemName)));
            foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                Console.WriteLine("[status] " + e.enemyType.enemyName + " at " + e.transform.position + " HP " + e.enemyHP
                                  + (e.isEnemyDead ? " dead" : "") + " state " + e.currentBehaviourStateIndex);
                MJAnimator anim = e.GetComponent<MJAnimator>();
                if (e is MichaelJacksonAI mj && anim != null)
                {
                    // What is seen of him: his pose, the lean out of cover, where his head turns, his eyes.
                    MaterialPropertyBlock eyes = new MaterialPropertyBlock();
                    // Fills the block of the renderer's material at index 1; only the red channel
                    // of its _EmissiveColor is printed.
                    e.GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(eyes, 1);
                    Console.WriteLine("[status] " + e.enemyType.enemyName + " " + anim.Mode + (mj.Peeking ? " leaning " + mj.LeanWorld : "")
                                      + (anim.lookTarget != null ? ", head follows " + anim.lookTarget.GetComponentInParent<PlayerControllerB>().playerUsername + "'s camera" : "")
                                      + ", eye glow " + eyes.GetColor("_EmissiveColor").r.ToString("0.##") + ", speed " + e.agent.speed.ToString("0.##"));
                }
            }
            foreach (GrabbableObject g in s.Scrap)
            {
                // The bare g test skips scrap destroyed since Build.
                if (g) Console.WriteLine("[status] " + g.itemProperties.itemName + " at " + g.transform.position
                                         + (g.isHeld ? " held" : "") + (g.isHeldByEnemy ? " held by enemy" : "") + (g.isInShipRoom ? " in ship" : ""));
            }
        }
    }
}
