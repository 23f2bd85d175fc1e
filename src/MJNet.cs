/*
 * Packs hunter and Smooth Criminal state into fixed-size byte blocks, sends them as named Netcode
 * messages, and unpacks them on the receiving side. Sync, sound and Smooth Criminal blocks are
 * sent only by a listening server. Receivers accept them only when the sender is the server, and
 * find the target AI by scanning spawned instances for a matching network object id. Show messages
 * go both ways: a client sends to the server, which checks that the player slot belongs to that
 * client, applies it and relays it to everyone. Every send calls Register first, so the handlers
 * follow whichever messaging manager is current.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace JalmeNex
{
    // Small custom network messages that keep the hunter in step across the crew.
    internal static class MJNet
    {
        /// <summary>
        /// Handlers are looked up by these strings, so every peer must use the same names.
        /// </summary>
        private const string SyncName = "JalmeNex.Sync";
        private const string SfxName = "JalmeNex.Sfx";
        private const string ShowName = "JalmeNex.Show";
        private const string ScName = "JalmeNex.SC";
        /// <summary>
        /// Payload sizes in bytes. Each receiver reads exactly this many, so a layout change must
        /// be made on sender and receiver together. ScSize is public because callers build the
        /// Smooth Criminal buffer themselves.
        /// </summary>
        public const int ScSize = 96;
        private const int SyncSize = 24;
        private const int SfxSize = 12;
        private const int ShowSize = 8;
        /// <summary>
        /// Manager the handlers were last attached to. It is compared by reference, so a new
        /// manager gets fresh registrations while repeat calls on the same one do nothing.
        /// </summary>
        private static CustomMessagingManager registeredOn;

        // Handlers are registered again whenever the messaging manager changes.
        public static void Register()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.CustomMessagingManager == null) return;
                if (registeredOn == nm.CustomMessagingManager) return;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SyncName, OnSync);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SfxName, OnSfx);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(ShowName, OnShow);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(ScName, OnSc);
                registeredOn = nm.CustomMessagingManager;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not register network messages: " + e);
            }
        }

        /// <summary>
        /// Only a listening server may send the host-driven messages; nm is filled even when this
        /// returns false.
        /// </summary>
        private static bool CanSend(out NetworkManager nm)
        {
            nm = NetworkManager.Singleton;
            return nm != null && nm.IsServer && nm.IsListening && nm.CustomMessagingManager != null;
        }

        public static void SendSync(MichaelJacksonAI ai)
        {
            if (!CanSend(out NetworkManager nm) || ai == null || !ai.IsSpawned) return;
            Register();
            try
            {
                // Layout: bytes 0–7 network object id, 8 state, 9 flags (bit 0 peeking, bit 1
                // relentless), 10 target id, 11 chase count, 12–15 lean x, 16–19 lean z, 20–23
                // state age. Lean y is not sent.
                byte[] b = new byte[SyncSize];
                Buffer.BlockCopy(BitConverter.GetBytes(ai.NetworkObjectId), 0, b, 0, 8);
                b[8] = (byte)ai.MjState;
                b[9] = (byte)((ai.Peeking ? 1 : 0) | (ai.Relentless ? 2 : 0));
                // Target id is stored as a signed byte, so -1 goes out as 0xFF and OnSync reads it
                // back as -1; ids outside -128..127 wrap.
                b[10] = unchecked((byte)(sbyte)ai.TargetId);
                // Chase count is clamped, so 300 arrives as 255 instead of wrapping to 44.
                b[11] = (byte)Mathf.Clamp(ai.ChaseCount, 0, 255);
                Buffer.BlockCopy(BitConverter.GetBytes(ai.LeanWorld.x), 0, b, 12, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(ai.LeanWorld.z), 0, b, 16, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(ai.StateAge), 0, b, 20, 4);
                using FastBufferWriter w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp);
                // The writer's 32-byte capacity leaves room above the 24-byte payload.
                w.WriteBytesSafe(b, SyncSize, 0);
                // Reliable sequenced delivery keeps sync blocks in send order, so a client does
                // not apply an older state after a newer one.
                nm.CustomMessagingManager.SendNamedMessageToAll(SyncName, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sync send failed: " + e.Message); }
        }

        public static void SendSfx(MichaelJacksonAI ai, int kind, int index, int playerId)
        {
            if (!CanSend(out NetworkManager nm) || ai == null || !ai.IsSpawned) return;
            Register();
            try
            {
                // Layout: bytes 0–7 network object id, 8 kind, 9–10 index as low then high byte,
                // 11 player id as a signed byte. An index of 700 goes out as 0xBC, 0x02; anything
                // above 65535 loses its upper bits.
                byte[] b = new byte[SfxSize];
                Buffer.BlockCopy(BitConverter.GetBytes(ai.NetworkObjectId), 0, b, 0, 8);
                b[8] = (byte)kind;
                b[9] = (byte)(index & 0xff);
                b[10] = (byte)((index >> 8) & 0xff);
                b[11] = unchecked((byte)(sbyte)playerId);
                using FastBufferWriter w = new FastBufferWriter(20, Unity.Collections.Allocator.Temp);
                w.WriteBytesSafe(b, SfxSize, 0);
                nm.CustomMessagingManager.SendNamedMessageToAll(SfxName, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sound send failed: " + e.Message); }
        }

        /// <summary>
        /// Unlike the other sends, this one also works from clients. A server broadcasts to
        /// everyone; a client sends only to the server, which validates and relays it in OnShow.
        /// </summary>
        public static void SendShow(int playerId, int state)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
                Register();
                byte[] b = new byte[ShowSize];
                // Both ints are written with BitConverter in the machine's byte order and read
                // back in OnShow with the matching calls.
                Buffer.BlockCopy(BitConverter.GetBytes(playerId), 0, b, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(state), 0, b, 4, 4);
                using FastBufferWriter w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
                w.WriteBytesSafe(b, ShowSize, 0);
                if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(ShowName, w, NetworkDelivery.ReliableSequenced);
                else nm.CustomMessagingManager.SendNamedMessage(ShowName, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Stage message send failed: " + e.Message); }
        }

        private static void OnShow(ulong sender, FastBufferReader reader)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null) return;
                byte[] b = new byte[ShowSize];
                reader.ReadBytesSafe(ref b, ShowSize);
                int playerId = BitConverter.ToInt32(b, 0);
                int state = BitConverter.ToInt32(b, 4);
                if (nm.IsServer)
                {
                    // A client's request is accepted only for an in-range player slot whose
                    // actualClientId is the sender, so one client cannot change another player's
                    // entry. After applying it, the server rebroadcasts through SendShow.
                    if (sender != NetworkManager.ServerClientId)
                    {
                        StartOfRound sor = StartOfRound.Instance;
                        if (sor == null || playerId < 0 || playerId >= sor.allPlayerScripts.Length) return;
                        if (sor.allPlayerScripts[playerId].actualClientId != sender) return;
                        // State 1 gives (true, true), state 2 gives (false, false), and any other
                        // value, such as 0, gives (false, true).
                        MJShow.ApplyTaken(playerId, state == 1, state != 2);
                        SendShow(playerId, state);
                        return;
                    }
                }
                else if (sender != NetworkManager.ServerClientId) return;
                MJShow.ApplyTaken(playerId, state == 1, state != 2);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Stage message receive failed: " + e.Message); }
        }

        /// <summary>
        /// The caller fills bytes 8 onward; this method overwrites bytes 0–7 of the caller's array
        /// with the network object id. The server runs the event on its own instance first, and if
        /// that throws, the error is logged and the broadcast still goes out.
        /// </summary>
        public static void SendSc(SmoothCriminalAI ai, byte[] buf)
        {
            // Any buffer that is not exactly ScSize bytes is dropped without a log entry.
            if (ai == null || buf == null || buf.Length != ScSize) return;
            if (!CanSend(out NetworkManager nm) || !ai.IsSpawned) return;
            Buffer.BlockCopy(BitConverter.GetBytes(ai.NetworkObjectId), 0, buf, 0, 8);
            try { ai.OnNetEvent(buf); } catch (Exception e) { Plugin.Log.LogError("Smooth Criminal event failed: " + e); }
            Register();
            try
            {
                using FastBufferWriter w = new FastBufferWriter(104, Unity.Collections.Allocator.Temp);
                w.WriteBytesSafe(buf, ScSize, 0);
                nm.CustomMessagingManager.SendNamedMessageToAll(ScName, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Smooth Criminal send failed: " + e.Message); }
        }

        private static void OnSc(ulong sender, FastBufferReader reader)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only clients apply these, since the server already ran the event in SendSc
                // before sending.
                if (nm == null || nm.IsServer) return;
                if (sender != NetworkManager.ServerClientId) return;
                byte[] b = new byte[ScSize];
                reader.ReadBytesSafe(ref b, ScSize);
                ulong id = BitConverter.ToUInt64(b, 0);
                var all = SmoothCriminalAI.All;
                for (int i = 0; i < all.Count; i++)
                {
                    SmoothCriminalAI ai = all[i];
                    // The first spawned instance with a matching id handles the block; if none
                    // matches, the message is ignored.
                    if (ai != null && ai.IsSpawned && ai.NetworkObjectId == id) { ai.OnNetEvent(b); return; }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Smooth Criminal receive failed: " + e.Message); }
        }

        /// <summary>
        /// Linear scan of live instances by network object id. Returns null when none with that id
        /// is spawned, so messages arriving before spawn or after despawn are dropped by the
        /// callers.
        /// </summary>
        private static MichaelJacksonAI Find(ulong id)
        {
            var all = MichaelJacksonAI.All;
            for (int i = 0; i < all.Count; i++)
            {
                MichaelJacksonAI ai = all[i];
                if (ai != null && ai.IsSpawned && ai.NetworkObjectId == id) return ai;
            }
            return null;
        }

        private static void OnSync(ulong sender, FastBufferReader reader)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.IsServer) return;            // the host is the source of this state
                if (sender != NetworkManager.ServerClientId) return;
                byte[] b = new byte[SyncSize];
                reader.ReadBytesSafe(ref b, SyncSize);
                ulong id = BitConverter.ToUInt64(b, 0);
                MichaelJacksonAI ai = Find(id);
                if (ai == null) return;
                // Lean y is fixed at 0 because only x and z travel in the block.
                Vector3 lean = new Vector3(BitConverter.ToSingle(b, 12), 0f, BitConverter.ToSingle(b, 16));
                // Flags and the signed target byte are unpacked from the same bit positions
                // SendSync wrote them to.
                ai.ApplySync(b[8], (b[9] & 1) != 0, (b[9] & 2) != 0, unchecked((sbyte)b[10]), b[11], lean,
                    BitConverter.ToSingle(b, 20));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sync receive failed: " + e.Message); }
        }

        private static void OnSfx(ulong sender, FastBufferReader reader)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null) return;
                // There is no server check here, unlike OnSync, so any peer, the host included,
                // plays the sound as long as the sender is the server.
                if (sender != NetworkManager.ServerClientId) return;
                byte[] b = new byte[SfxSize];
                reader.ReadBytesSafe(ref b, SfxSize);
                MichaelJacksonAI ai = Find(BitConverter.ToUInt64(b, 0));
                if (ai == null) return;
                // The index is rebuilt from its two bytes, e.g. 0xBC | 0x02 << 8 = 700.
                ai.PlaySfxLocal(b[8], b[9] | (b[10] << 8), unchecked((sbyte)b[11]));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sound receive failed: " + e.Message); }
        }
    }
}
