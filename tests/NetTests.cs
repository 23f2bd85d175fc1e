/*
 * Tests the mod's named network messages between a host and client peers that run in this process,
 * each with its own copy of every Michael. AsPeer swaps NetworkManager.Singleton so code runs as a
 * given peer; Join starts a client with MJNet's handlers; Listen starts a peer that only records
 * raw bytes; Send writes hand-made bytes; CopyOn finds a client's copy of a host object by
 * NetworkObjectId. The checks cover copies following the host's Sync and Sfx, the byte layout,
 * dropping clients' own messages and unknown ids, relaying show reports, and how the target and
 * sound index are packed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using JalmeNex.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace JalmeNex.Tests
{
    // Network messages keep clients in step. A client is a second peer in this process with
    // its own copy of each Michael, as a real client instantiates it.
    public class NetTests
    {
        // Runs an action as the peer would in its own process.
        private static void AsPeer(NetworkManager peer, Action a)
        {
            // The old singleton is put back in finally so a throwing action does not leave the
            // peer in charge for the rest of the test.
            NetworkManager prev = NetworkManager.Singleton;
            NetworkManager.Singleton = peer;
            try
            {
                a();
            }
            finally
            {
                NetworkManager.Singleton = prev;
            }
        }

        // A client joins; its own game registers the mod's messages, as StartOfRound.Awake does.
        private static NetworkManager Join(ulong id = 1)
        {
            NetworkManager c = new GameObject("Client " + id, typeof(NetworkManager)).GetComponent<NetworkManager>();
            c.StartClient(id);
            // Register runs with the client as singleton, so the handlers land on the client's
            // messaging manager.
            AsPeer(c, MJNet.Register);
            return c;
        }

        // A peer that only records what it gets: (name, sender, bytes).
        private static List<(string name, ulong sender, byte[] bytes)> Listen(ulong id, params string[] names)
        {
            NetworkManager c = new GameObject("Listener", typeof(NetworkManager)).GetComponent<NetworkManager>();
            c.StartClient(id);
            var got = new List<(string, ulong, byte[])>();
            foreach (string name in names)
            {
                // Each handler copies the whole payload; `got` holds messages in arrival order,
                // and names not listed are not recorded.
                c.CustomMessagingManager.RegisterNamedMessageHandler(name, (sender, r) =>
                {
                    byte[] b = new byte[r.Length];
                    r.ReadBytesSafe(ref b, r.Length);
                    got.Add((name, sender, b));
                });
            }
            return got;
        }

        private static void Send(NetworkManager from, string name, byte[] b, ulong to = NetworkManager.ServerClientId)
        {
            using FastBufferWriter w = new FastBufferWriter(b.Length, Unity.Collections.Allocator.Temp);
            w.WriteBytesSafe(b, b.Length, 0);
            // The server sends to every client; a client sends only to `to`, the server by
            // default.
            if (from.IsServer) from.CustomMessagingManager.SendNamedMessageToAll(name, w, NetworkDelivery.ReliableSequenced);
            else from.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
        }

        private static T CopyOn<T>(NetworkManager peer, T hostOne) where T : Component
        {
            // SpawnedObjects is keyed by NetworkObjectId; the cast goes through object because T
            // is only known to be a Component.
            return peer.SpawnManager.SpawnedObjects[((NetworkBehaviour)(object)hostOne).NetworkObjectId].GetComponent<T>();
        }

        private static (GameScene, MichaelJacksonAI) Michael()
        {
            GameScene s = TestGame.Start();
            s.Land(1);
            MichaelJacksonAI mj = (MichaelJacksonAI)s.Spawn("Michael");
            Engine.Run(0.5f);
            return (s, mj);
        }

        [Fact]
        public void AClientsMichaelFollowsTheHostsSyncAndSounds()
        {
            (GameScene s, MichaelJacksonAI mj) = Michael();
            // The listener is client 2 so it does not clash with Join's default id 1.
            var bytes = Listen(2, "JalmeNex.Sync", "JalmeNex.Sfx");
            NetworkManager client = Join();
            MichaelJacksonAI copy = CopyOn(client, mj);
            Assert.NotSame(mj, copy);
            Engine.Step();
            var heard = new List<AudioSource>();
            Action<AudioSource, AudioClip, bool> played = (src, clip, oneShot) => heard.Add(src);
            AudioSource.Played += played;
            try
            {
                // A hit counts as being spotted: he flees (or chases), crying out at the player.
                s.Goto(mj.transform.position + mj.transform.forward * 1.5f);
                s.Hit();
                Engine.Run(0.2f);
            }
            finally
            {
                AudioSource.Played -= played;
            }
            // He has left state 0, and the copy matches the host in state, target, chase count,
            // and state age to within 0.1 s.
            Assert.NotEqual(0, mj.MjState);
            Assert.Equal(mj.MjState, copy.MjState);
            Assert.Equal(mj.TargetId, copy.TargetId);
            Assert.Equal(mj.ChaseCount, copy.ChaseCount);
            Assert.Equal(mj.StateAge, copy.StateAge, 0.1f);
            // The sound played on a source under the host's Michael and on one under the client's
            // copy.
            Assert.Contains(heard, a => a.transform.IsChildOf(mj.transform));
            Assert.Contains(heard, a => a.transform.IsChildOf(copy.transform));

            // The bytes follow the layout in MJNet.cs.
            byte[] sync = bytes.FindLast(m => m.name == "JalmeNex.Sync").bytes;
            // Sync is 24 bytes: object id at 0, state at 8, flags at 9 (1 Peeking, 2 Relentless),
            // target as a signed byte at 10, chase count at 11.
            Assert.Equal(24, sync.Length);
            Assert.Equal(mj.NetworkObjectId, BitConverter.ToUInt64(sync, 0));
            Assert.Equal(mj.MjState, sync[8]);
            Assert.Equal((mj.Peeking ? 1 : 0) | (mj.Relentless ? 2 : 0), sync[9]);
            Assert.Equal(mj.TargetId, (sbyte)sync[10]);
            Assert.Equal(mj.ChaseCount, sync[11]);
            byte[] sfx = bytes.FindLast(m => m.name == "JalmeNex.Sfx").bytes;
            // Sfx is 12 bytes starting with the same object id.
            Assert.Equal(12, sfx.Length);
            Assert.Equal(mj.NetworkObjectId, BitConverter.ToUInt64(sfx, 0));
            // Everything the listener got came from the server.
            Assert.All(bytes, m => Assert.Equal(NetworkManager.ServerClientId, m.sender));
        }

        // A message by hand: the object id, then bytes 8 and 9.
        private static byte[] Msg(int size, ulong id, byte b8, byte b9 = 0)
        {
            // A zero-filled buffer with the id in the first 8 bytes and the given values at bytes
            // 8 and 9.
            byte[] b = new byte[size];
            BitConverter.GetBytes(id).CopyTo(b, 0);
            b[8] = b8;
            b[9] = b9;
            return b;
        }

        [Fact]
        public void OnlyTheHostsMessagesAboutKnownObjectsAreApplied()
        {
            (GameScene s, MichaelJacksonAI mj) = Michael();
            SmoothCriminalAI sc = (SmoothCriminalAI)s.Spawn("Smooth");
            Engine.Step();
            NetworkManager host = s.Network, client = Join();
            Engine.Step();
            MichaelJacksonAI mjCopy = CopyOn(client, mj);
            SmoothCriminalAI scCopy = CopyOn(client, sc);
            int mjState = mj.MjState, scState = sc.ScState, mjCopyState = mjCopy.MjState;
            var heard = new List<AudioSource>();
            Action<AudioSource, AudioClip, bool> played = (src, clip, oneShot) => heard.Add(src);
            AudioSource.Played += played;
            try
            {
                // A client's own Sync, Sfx and SC messages are dropped by the host.
                Send(client, "JalmeNex.Sync", Msg(24, mj.NetworkObjectId, 3));
                Send(client, "JalmeNex.Sfx", Msg(12, mj.NetworkObjectId, 1));
                Send(client, "JalmeNex.SC", Msg(96, sc.NetworkObjectId, 0, 3));
                Assert.Equal(mjState, mj.MjState);
                Assert.Equal(scState, sc.ScState);
                // The host's messages about an object the client does not have are dropped there.
                Send(host, "JalmeNex.Sync", Msg(24, 999, 3));
                Send(host, "JalmeNex.Sfx", Msg(12, 999, 1));
                Send(host, "JalmeNex.SC", Msg(96, 999, 0, 3));
                Assert.Equal(mjCopyState, mjCopy.MjState);
                Assert.NotEqual(3, scCopy.ScState);
                // No sound played from either batch.
                Assert.Empty(heard);
            }
            finally
            {
                AudioSource.Played -= played;
            }
            // The host's Smooth Criminal event runs on the matching one of the client's.
            byte[] ev = Msg(MJNet.ScSize, 0, 0, 3);
            MJNet.SendSc(sc, ev);
            Assert.Equal(3, scCopy.ScState);
            // The host's own Smooth Criminal keeps its state after sending.
            Assert.Equal(scState, sc.ScState);
            Assert.DoesNotContain("receive failed", TestGame.Log);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void AShowReportCountsOnlyForTheSendersOwnSlot(int slot, bool applied)
        {
            GameScene s = TestGame.Start();
            PlayerControllerB other = s.Round.allPlayerScripts[1];
            // Slot 1 is made an active, controlled player so a report about it can apply.
            other.gameObject.SetActive(true);
            other.isPlayerControlled = true;
            var relayed = Listen(2, "JalmeNex.Show");
            NetworkManager client = Join(1);
            // Client 1 reports slot `slot`; only slot 1, its own, is applied and relayed to the
            // listener as two int32s: the slot, then 1.
            AsPeer(client, () => MJNet.SendShow(slot, 1));
            Assert.Equal(applied, MJShow.IsTaken(s.Round.allPlayerScripts[slot]));
            Assert.Equal(applied ? 1 : 0, relayed.Count);
            if (applied)
            {
                Assert.Equal(NetworkManager.ServerClientId, relayed[0].sender);
                Assert.Equal(slot, BitConverter.ToInt32(relayed[0].bytes, 0));
                Assert.Equal(1, BitConverter.ToInt32(relayed[0].bytes, 4));
            }
        }

        [Theory]
        [InlineData(-1, -1)]
        [InlineData(200, -56)]
        public void TheTargetTravelsAsASignedByte(int target, int received)
        {
            (GameScene s, MichaelJacksonAI mj) = Michael();
            NetworkManager client = Join();
            Engine.Step();
            // targetId is set by reflection: -1 arrives as -1, while 200 does not fit a signed
            // byte and arrives as 200 - 256 = -56.
            typeof(MichaelJacksonAI).GetField("targetId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mj, target);
            MJNet.SendSync(mj);
            Assert.Equal(received, CopyOn(client, mj).TargetId);
        }

        [Theory]
        [InlineData(300, 6)]
        [InlineData(65541, 5)]
        public void TheSoundIndexTravelsInTwoBytes(int index, int clip)
        {
            (GameScene s, MichaelJacksonAI mj) = Michael();
            var bytes = Listen(2, "JalmeNex.Sfx");
            NetworkManager client = Join();
            Engine.Step();
            MichaelJacksonAI copy = CopyOn(client, mj);
            // MJSounds.Roam is a shared static list, so it is saved and restored in finally.
            var saved = new List<AudioClip>(MJSounds.Roam);
            var heard = new List<(AudioSource src, AudioClip clip)>();
            Action<AudioSource, AudioClip, bool> played = (src, c, oneShot) => heard.Add((src, c));
            AudioSource.Played += played;
            try
            {
                MJSounds.Roam.Clear();
                // Seven clips named roam0 to roam6 on the client side.
                for (int i = 0; i < 7; i++) MJSounds.Roam.Add(AudioClip.Create("roam" + i, 4410, 1, 44100, false));
                // Bytes 9 and 10 carry the index low byte first; 65541 is 0x10005, so only 5
                // survives.
                MJNet.SendSfx(mj, 1, index, -1);
                Assert.Equal(new byte[] { (byte)(index & 0xff), (byte)(index >> 8 & 0xff) }, bytes[0].bytes[9..11]);
                // 300 plays roam6 and 5 plays roam5, matching the index wrapped by the seven clips
                // (300 = 42 × 7 + 6).
                Assert.Contains(heard, h => h.src.transform.IsChildOf(copy.transform) && h.clip.name == "roam" + clip);
            }
            finally
            {
                AudioSource.Played -= played;
                MJSounds.Roam.Clear();
                MJSounds.Roam.AddRange(saved);
            }
        }
    }
}
