// Stand-in for Unity.Netcode (and Unity.Collections' Allocator): the network manager, spawned network objects and
// behaviours, named messages over a plain transport, and the buffers they carry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unity.Collections { public enum Allocator { Invalid, None, Temp, TempJob, Persistent } }

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> connected = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>Hands a message (to, name, from, bytes) to another peer; set by the host's part that wires the peers.</summary>
        public Action<ulong, string, ulong, byte[]> Transport;
        /// <summary>Told of each object the server despawns, so the host's part can mirror it to clients.</summary>
        public Action<ulong> Despawned;
        internal ulong lastObjectId;
        void Awake() { Singleton = this; }
        public bool StartHost() { Start(ServerClientId, true); connected.Add(ServerClientId); return true; }
        public bool StartClient(ulong clientId) { Start(clientId, false); return true; }
        void Start(ulong id, bool server) { IsListening = true; IsServer = server; LocalClientId = id; CustomMessagingManager = new CustomMessagingManager(this); }
        /// <summary>The host's part connects a client to this server.</summary>
        public void Connect(ulong clientId) { if (!connected.Contains(clientId)) connected.Add(clientId); }
        /// <summary>A message arrives from another peer; its handler runs during this peer's next frame.</summary>
        public void Receive(string name, ulong sender, byte[] payload) => CustomMessagingManager?.inbox.Add((name, sender, payload));
        void Update() { CustomMessagingManager?.Deliver(); }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager network;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal readonly List<(string name, ulong sender, byte[] payload)> inbox = new List<(string, ulong, byte[])>();
        internal CustomMessagingManager(NetworkManager network) { this.network = network; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>Sending to a client that is not connected goes nowhere.</summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            bool reachable = network.IsServer ? network.ConnectedClientsIds.Contains(clientId) : clientId == NetworkManager.ServerClientId;
            if (!network.IsListening || !reachable) return;
            byte[] bytes = messageStream.ToArray();
            if (clientId == network.LocalClientId) inbox.Add((name, clientId, bytes));
            else network.Transport?.Invoke(clientId, name, network.LocalClientId, bytes);
        }
        internal void Deliver()
        {
            var now = inbox.ToArray(); inbox.Clear();
            foreach (var (name, sender, payload) in now) if (handlers.TryGetValue(name, out HandleNamedMessageDelegate h)) h(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }
        /// <summary>Spawns on the network; an id the host's part set beforehand (a client's replica) is kept.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            // There is no server check here, unlike Netcode, which throws when a client spawns an
            // object; the id comes from the singleton's counter, so a manager must have run Awake
            // first.
            if (NetworkObjectId == 0) NetworkObjectId = ++NetworkManager.Singleton.lastObjectId;
            IsSpawned = true;
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            NetworkManager network = NetworkManager.Singleton;
            if (network && network.IsServer) network.Despawned?.Invoke(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject && NetworkManager.Singleton && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public virtual void OnNetworkDespawn() { }
    }

    /// <summary>The size given is also the limit: a write past it fails.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        readonly List<byte> bytes = new List<byte>(); readonly int limit;
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1) { limit = Math.Max(size, maxSize); }
        void Put(byte[] data) { if (bytes.Count + data.Length > limit) throw new OverflowException("Writing past the end of the buffer"); bytes.AddRange(data); }
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] text = oneByteChars ? s.Select(c => (byte)c).ToArray() : Encoding.Unicode.GetBytes(s);
            Put(BitConverter.GetBytes((uint)s.Length).Concat(text).ToArray());
        }
        public void WriteValueSafe(uint value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(bool value) => Put(new[] { value ? (byte)1 : (byte)0 });
        public byte[] ToArray() => bytes.ToArray();
        /// <summary>
        /// Does nothing here, unlike Netcode, whose writer frees its native buffer on Dispose; this
        /// writer keeps a managed list, so an undisposed writer holds nothing native.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data; int at;
        public FastBufferReader(byte[] data) { this.data = data; }
        byte[] Take(int n) { if (at + n > data.Length) throw new OverflowException("Reading past the end of the buffer"); var part = new byte[n]; Array.Copy(data, at, part, 0, n); at += n; return part; }
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int length = (int)BitConverter.ToUInt32(Take(4), 0);
            s = oneByteChars ? new string(Take(length).Select(b => (char)b).ToArray()) : Encoding.Unicode.GetString(Take(length * 2));
        }
        public void ReadValueSafe(out uint value) => value = BitConverter.ToUInt32(Take(4), 0);
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
    }
}
