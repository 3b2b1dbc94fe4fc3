/*
 * Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and the Allocator of Unity.Collections:
 * NetworkManager peers in this process, their named messages, the buffers that carry a string,
 * network objects and behaviours, and network variables. A host makes a NetworkManager component
 * per peer and calls StartHost on one and StartClient on the others; a named message sent goes at
 * once to the handler that the target peer registered, with NetworkManager.Singleton set to that
 * peer while the handler runs. Spawned network objects are shared by every peer, as one scene is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        public NetworkTime(double time) => Time = time;
        public double Time { get; }
    }

    public class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> peers = new();
        private static ulong lastClientId;

        /// <summary>The peer this machine is; the first one started, or whichever the host sets.</summary>
        public static NetworkManager? Singleton { get; set; }

        internal static IEnumerable<NetworkManager> Peers => peers.ToArray();

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkSpawnManager? SpawnManager { get; private set; }
        public CustomMessagingManager? CustomMessagingManager { get; private set; }
        public NetworkTime ServerTime => new(UnityEngine.Time.time);

        /// <summary>Server and local client at once, with the server's client id 0.</summary>
        public bool StartHost() => Listen(true, 0);

        public bool StartClient() => Listen(false, ++lastClientId);

        public void Shutdown()
        {
            peers.Remove(this);
            IsServer = IsListening = false;
            SpawnManager = null;
            CustomMessagingManager = null;
        }

        private bool Listen(bool host, ulong clientId)
        {
            IsServer = host;
            IsListening = true;
            LocalClientId = clientId;
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            peers.Add(this);
            Singleton ??= this;
            return true;
        }
    }

    public class CustomMessagingManager : Il2CppSystem.Object
    {
        /// <summary>An IL2CPP delegate: DelegateSupport.ConvertDelegate wraps an Action&lt;ulong, FastBufferReader&gt; in it.</summary>
        public sealed class HandleNamedMessageDelegate : Il2CppSystem.MulticastDelegate
        {
            public void Invoke(ulong senderClientId, FastBufferReader messagePayload) =>
                ((Action<ulong, FastBufferReader>)Managed!)(senderClientId, messagePayload);
        }

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

        /// <summary>One handler per name; registering again replaces it.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var peer in NetworkManager.Peers)
                if (peer.LocalClientId == clientId) Deliver(peer, messageName, messageStream);
        }

        /// <summary>Server only: to every connected client, the host's own included.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!owner.IsServer) throw new InvalidOperationException("Only the server can send a named message to all clients.");
            foreach (var peer in NetworkManager.Peers) Deliver(peer, messageName, messageStream);
        }

        private void Deliver(NetworkManager to, string name, FastBufferWriter message)
        {
            if (to.CustomMessagingManager is not { } target || !target.handlers.TryGetValue(name, out var handler)) return;
            var was = NetworkManager.Singleton;
            NetworkManager.Singleton = to;
            try { handler.Invoke(owner.LocalClientId, new FastBufferReader(message)); }
            finally { NetworkManager.Singleton = was; }
        }
    }

    /// <summary>Strings go as a 4-byte length, then one or two bytes per char.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly List<byte> bytes;
        private readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            bytes = new List<byte>(size);
            capacity = Math.Max(size, maxSize);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (bytes.Count + 4 + s.Length * (oneByteChars ? 1 : 2) > capacity)
                throw new OverflowException("Writing past the end of the buffer");
            bytes.AddRange(BitConverter.GetBytes((uint)s.Length));
            foreach (char c in s)
                if (oneByteChars) bytes.Add((byte)c);
                else bytes.AddRange(BitConverter.GetBytes(c));
        }

        internal byte[] ToArray() => bytes.ToArray();

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] bytes;
        private int position;

        internal FastBufferReader(FastBufferWriter writer)
        {
            bytes = writer.ToArray();
            position = 0;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var chars = new char[BitConverter.ToUInt32(bytes, position)];
            position += 4;
            for (int i = 0; i < chars.Length; i++, position += oneByteChars ? 1 : 2)
                chars[i] = oneByteChars ? (char)bytes[position] : BitConverter.ToChar(bytes, position);
            s = new string(chars);
        }

        public void Dispose() { }
    }

    public class NetworkSpawnManager
    {
        private static readonly Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkObject> spawned = new();

        /// <summary>The same objects for every peer.</summary>
        public Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkObject> SpawnedObjects => spawned;

        internal static void Add(NetworkObject o) => spawned[o.NetworkObjectId] = o;
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong lastId;

        public ulong NetworkObjectId { get; private set; }

        /// <summary>Gives the object its id and lists it with the spawned objects.</summary>
        public void Spawn()
        {
            NetworkObjectId = ++lastId;
            NetworkSpawnManager.Add(this);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId { get; set; }

        /// <summary>Owned by this machine's client (client 0 when there is no network).</summary>
        public bool IsOwner => OwnerClientId == (NetworkManager.Singleton?.LocalClientId ?? 0);
    }

    public class NetworkVariable<T>
    {
        public T Value { get; set; } = default!;
    }
}
