// Stand-in for Unity Netcode for GameObjects (Unity.Netcode: NetworkManager, NetworkObject,
// NetworkBehaviour, named messages, FastBufferWriter/Reader) and Unity.Collections.Allocator:
// every peer lives in this process; a message is handed to the receivers' handlers at once.
// A client peer gets its own instance of each spawned object made from a registered network
// prefab (as a real client instantiates it); other spawned objects (scene objects) are shared.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // Listening managers in this process: the host and its clients.
        internal static readonly List<NetworkManager> Peers = new List<NetworkManager>();

        // The manager of "this" process (the host); set to the receiving peer while a message is
        // handled, and by a test that plays a client.
        public static NetworkManager Singleton { get; set; }

        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        /// <summary>
        /// Stays false here because nothing sets it, whereas Netcode sets it to true while a
        /// shutdown is under way.
        /// </summary>
        public bool ShutdownInProgress { get; private set; }
        public List<GameObject> NetworkPrefabs { get; } = new List<GameObject>();

        private CustomMessagingManager messaging;
        private NetworkSpawnManager spawnManager;
        internal ulong nextObjectId = 1;

        public CustomMessagingManager CustomMessagingManager
        {
            get { return messaging ??= new CustomMessagingManager(this); }
        }

        public NetworkSpawnManager SpawnManager
        {
            get { return spawnManager ??= new NetworkSpawnManager(); }
        }

        void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        void OnDestroy()
        {
            Peers.Remove(this);
            IsListening = IsServer = false;
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (!NetworkPrefabs.Contains(prefab)) NetworkPrefabs.Add(prefab);
        }

        /// <summary>
        /// Always returns true here, whereas Netcode's StartHost returns false when the host cannot
        /// be started.
        /// </summary>
        public bool StartHost()
        {
            LocalClientId = ServerClientId;
            IsServer = IsListening = true;
            Listen();
            Singleton = this;
            return true;
        }

        // A client peer in the same process (Singleton stays the host's): it has the host's network
        // prefabs and joins late, getting the objects the host has spawned.
        public bool StartClient(ulong clientId = 1)
        {
            LocalClientId = clientId;
            IsServer = false;
            IsListening = true;
            Listen();
            if (Singleton == null) Singleton = this;
            NetworkManager host = Peers.Find(p => p.IsServer);
            if (host != null)
            {
                foreach (GameObject prefab in host.NetworkPrefabs) AddNetworkPrefab(prefab);
                foreach (NetworkObject no in new List<NetworkObject>(host.SpawnManager.SpawnedObjects.Values)) Replicate(no);
            }
            return true;
        }

        private void Listen()
        {
            Peers.RemoveAll(p => p == null);
            if (!Peers.Contains(this)) Peers.Add(this);
        }

        // A client's side of a host's spawn: its own instance of the registered prefab with the
        // same id (matched by GlobalObjectIdHash), else the host's object itself.
        internal void Replicate(NetworkObject original)
        {
            NetworkObject no = original;
            GameObject prefab = NetworkPrefabs.Find(p => p != null && p.GetComponent<NetworkObject>() != null
                && p.GetComponent<NetworkObject>().GlobalObjectIdHash != 0
                && p.GetComponent<NetworkObject>().GlobalObjectIdHash == original.GlobalObjectIdHash);
            if (prefab != null)
            {
                no = Instantiate(prefab, original.transform.position, original.transform.rotation).GetComponent<NetworkObject>();
                no.NetworkObjectId = original.NetworkObjectId;
                no.spawned = true;
                no.Manager = this;
            }
            SpawnManager.SpawnedObjects[original.NetworkObjectId] = no;
            if (no != original)
            {
                foreach (NetworkBehaviour b in no.GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
            }
        }
    }

    public class CustomMessagingManager
    {
        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            this.owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        /// <summary>
        /// The delivery mode is ignored here; in Netcode it sets reliability and ordering over the
        /// transport. Here each listening peer's handler runs at once, before this call returns.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!owner.IsServer) throw new InvalidOperationException("Only the server can send a named message to all clients.");
            byte[] bytes = messageStream.ToArray();
            foreach (NetworkManager peer in NetworkManager.Peers.ToArray()) Deliver(peer, messageName, bytes);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!owner.IsListening) throw new InvalidOperationException("The network manager is not listening.");
            if (!owner.IsServer && clientId != NetworkManager.ServerClientId)
                throw new InvalidOperationException("A client can only send to the server.");
            byte[] bytes = messageStream.ToArray();
            NetworkManager peer = NetworkManager.Peers.Find(p => p.IsListening && p.LocalClientId == clientId);
            if (peer != null) Deliver(peer, messageName, bytes);
        }

        // Runs the receiver's handler with the receiver as Singleton, as it would be in its own
        // process.
        private void Deliver(NetworkManager peer, string name, byte[] bytes)
        {
            if (!peer.IsListening || !peer.CustomMessagingManager.handlers.TryGetValue(name, out var h) || h == null) return;
            NetworkManager prev = NetworkManager.Singleton;
            NetworkManager.Singleton = peer;
            try
            {
                h(owner.LocalClientId, new FastBufferReader(bytes, Allocator.Temp));
            }
            finally
            {
                NetworkManager.Singleton = prev;
            }
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    // Shared storage so that copies of a writer or reader struct see the same bytes.
    internal sealed class ByteBuffer
    {
        public byte[] Data;
        public int Length;
        public int Max;
        public int Position;
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly ByteBuffer buf;

        /// <summary>
        /// The allocator is ignored and a managed array holds the bytes, whereas Netcode allocates
        /// native memory with it, which Dispose must free.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buf = new ByteBuffer { Data = new byte[Math.Max(size, 0)], Max = Math.Max(size, maxSize) };
        }

        public int Length { get { return buf.Length; } }

        private void Reserve(int n)
        {
            int need = buf.Length + n;
            if (need > buf.Max) throw new OverflowException("Writing past the end of the buffer");
            if (need > buf.Data.Length)
            {
                byte[] d = new byte[Math.Min(buf.Max, Math.Max(need, buf.Data.Length * 2))];
                Array.Copy(buf.Data, d, buf.Length);
                buf.Data = d;
            }
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            Reserve(size);
            Array.Copy(value, offset, buf.Data, buf.Length, size);
            buf.Length += size;
        }

        public byte[] ToArray()
        {
            byte[] r = new byte[buf.Length];
            Array.Copy(buf.Data, r, buf.Length);
            return r;
        }

        /// <summary>
        /// Does nothing here, so a disposed writer stays usable; Netcode's writer releases its
        /// native buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly ByteBuffer buf;

        // Reads a copy of length bytes of buffer from offset (the rest when length < 0).
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            byte[] d = new byte[length];
            Array.Copy(buffer, offset, d, 0, length);
            buf = new ByteBuffer { Data = d, Length = length, Max = length };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset)
        {
        }

        public int Length { get { return buf.Length; } }
        public int Position { get { return buf.Position; } }

        private void Check(int n)
        {
            if (buf.Position + n > buf.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Check(size);
            if (value == null || value.Length < offset + size) Array.Resize(ref value, offset + size);
            Array.Copy(buf.Data, buf.Position, value, offset, size);
            buf.Position += size;
        }

        /// <summary>
        /// Likewise empty here, while Netcode frees the reader's native copy of the bytes.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        // Set on prefabs (MJAssets sets it by reflection); kept as a public field.
        public uint GlobalObjectIdHash;

        public ulong NetworkObjectId { get; internal set; }

        // The peer this instance lives on (set when spawned), and whether it is spawned there.
        internal NetworkManager Manager;
        internal bool spawned;

        // Spawned as seen from the current peer (Singleton): its table holds this instance.
        public bool IsSpawned
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (!spawned) return false;
                if (nm == null) return true;
                return nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o) && ReferenceEquals(o, this);
            }
        }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
            NetworkObjectId = nm.nextObjectId++;
            spawned = true;
            Manager = nm;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
            foreach (NetworkManager peer in NetworkManager.Peers.ToArray())
            {
                if (peer != nm && peer.IsListening) peer.Replicate(this);
            }
        }

        public void Despawn(bool destroy = true)
        {
            if (!spawned) return;
            Unregister();
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }

        // Removes this instance from every peer; a host's object takes the clients' instances with it.
        private void Unregister()
        {
            spawned = false;
            foreach (NetworkManager peer in NetworkManager.Peers.ToArray())
            {
                if (!peer.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o)) continue;
                if (ReferenceEquals(o, this)) peer.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                else if (Manager != null && Manager.IsServer && o.Manager == peer) o.Despawn();
            }
        }

        void OnDestroy()
        {
            if (spawned) Unregister();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // The peer of this object's instance (a client's own copy has the client), else Singleton.
        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject no = NetworkObject;
                return no != null && no.Manager != null ? no.Manager : NetworkManager.Singleton;
            }
        }
        public bool IsServer { get { NetworkManager nm = NetworkManager; return nm != null && nm.IsServer; } }
        /// <summary>
        /// Ownership here is simply being the server. In Netcode, IsOwner compares the object's
        /// owner client id with the local client id, so a client can own an object.
        /// </summary>
        public bool IsOwner { get { return IsServer; } }
        public NetworkObject NetworkObject { get { return GetComponentInParent<NetworkObject>(); } }
        public bool IsSpawned { get { NetworkObject no = NetworkObject; return no != null && no.IsSpawned; } }
        public ulong NetworkObjectId { get { NetworkObject no = NetworkObject; return no != null ? no.NetworkObjectId : 0; } }

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        public virtual void OnDestroy()
        {
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("The network object is not spawned.", nameof(networkObject));
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null)
        {
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            if (networkManager == null) networkManager = NetworkManager.Singleton;
            if (networkManager == null) return false;
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject)
        {
            return new NetworkObjectReference(networkObject);
        }

        public static implicit operator NetworkObject(NetworkObjectReference reference)
        {
            return reference.TryGet(out NetworkObject no) ? no : null;
        }

        public static implicit operator NetworkObjectReference(GameObject gameObject)
        {
            return new NetworkObjectReference(gameObject);
        }

        public static implicit operator GameObject(NetworkObjectReference reference)
        {
            return reference.TryGet(out NetworkObject no) ? no.gameObject : null;
        }
    }
}
