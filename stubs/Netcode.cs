// Stand-in for Unity Netcode for GameObjects and Unity.Collections: a NetworkManager that runs as a
// host (alone, or listening on a loopback TCP port) or joins one, named messages carried between the
// players and handled on the main thread during a frame, FastBufferWriter/Reader that really encode,
// and the RPC plumbing that the game's own classes use here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly int maxSize;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1) { this.maxSize = maxSize < 0 ? size : maxSize; }

        public int Length => (int)stream.Length;

        void Write(byte[] bytes)
        {
            if (stream.Length + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer.");
            stream.Write(bytes, 0, bytes.Length);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var bytes = new byte[Unsafe.SizeOf<T>()];
            Unsafe.WriteUnaligned(ref bytes[0], value);
            Write(bytes);
        }

        /// <summary>
        /// oneByteChars is ignored, so each char is written as two bytes, whereas Netcode writes
        /// one byte per char when it is true. The reader ignores it as well, so both ends still
        /// agree.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            foreach (var c in s) WriteValueSafe(c);
        }

        public byte[] ToArray() => stream.ToArray();
        /// <summary>
        /// Dispose frees nothing here, unlike Netcode's writer, which owns native memory that must
        /// be disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;

        public FastBufferReader(byte[] data) { this.data = data; }

        public int Length => data.Length;
        public int Position { get; private set; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (Position + size > data.Length) throw new OverflowException("Reading past the end of the buffer.");
            value = Unsafe.ReadUnaligned<T>(ref data[Position]);
            Position += size;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            if (length > (data.Length - Position) / 2) throw new OverflowException("Reading past the end of the buffer.");
            var chars = new char[length];
            for (int i = 0; i < chars.Length; i++) ReadValueSafe(out chars[i]);
            s = new string(chars);
        }
    }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }

    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }

    public struct __RpcParams { public ServerRpcParams Server; }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored. Every message goes over the TCP stream, so it arrives
        /// reliably and in order whatever is asked for.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(clientId, name, writer.ToArray());

        internal void Receive(ulong sender, string name, byte[] data)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            try { handler(sender, new FastBufferReader(data)); }
            catch (Exception e) { Debug.LogError($"[Netcode] Message {name} from client {sender} failed: {e.Message}"); }
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// Raised on the host when a player joins, with the client id and the name it joined with.
        public event Action<ulong, string> OnClientConnectedCallback;

        readonly List<ulong> connected = new List<ulong>();
        readonly Dictionary<ulong, Stream> peers = new Dictionary<ulong, Stream>();
        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        TcpListener listener;
        ulong nextClientId = 1;

        void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// Starts as host; with a port, players on this machine can join it there.
        public bool StartHost(int port = 0)
        {
            IsServer = true;
            connected.Add(LocalClientId = ServerClientId);
            if (port <= 0) return true;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return true;
        }

        /// Joins the host on this machine's `port` under the player's name.
        public bool StartClient(int port, string playerName)
        {
            var stream = new TcpClient("127.0.0.1", port).GetStream();
            WriteFrame(stream, playerName, new byte[0]);
            ReadFrame(stream, out _, out var id);
            LocalClientId = BitConverter.ToUInt64(id, 0);
            peers[ServerClientId] = stream;
            new Thread(() => ReadLoop(ServerClientId, stream)) { IsBackground = true }.Start();
            return true;
        }

        void AcceptLoop()
        {
            while (true)
            {
                var stream = listener.AcceptTcpClient().GetStream();
                ReadFrame(stream, out var playerName, out _);
                ulong id;
                lock (peers) id = nextClientId++;
                WriteFrame(stream, "", BitConverter.GetBytes(id));
                inbox.Enqueue(() =>
                {
                    peers[id] = stream;
                    connected.Add(id);
                    Debug.Log($"[Netcode] {playerName} joined as client {id}.");
                    OnClientConnectedCallback?.Invoke(id, playerName);
                });
                new Thread(() => ReadLoop(id, stream)) { IsBackground = true }.Start();
            }
        }

        void ReadLoop(ulong sender, Stream stream)
        {
            try
            {
                while (true)
                {
                    ReadFrame(stream, out var name, out var data);
                    inbox.Enqueue(() => CustomMessagingManager.Receive(sender, name, data));
                }
            }
            catch (IOException)
            {
                inbox.Enqueue(() =>
                {
                    peers.Remove(sender);
                    connected.Remove(sender);
                    Debug.Log(IsServer ? $"[Netcode] Client {sender} left." : "[Netcode] The host is gone.");
                });
            }
        }

        void Update()
        {
            while (inbox.TryDequeue(out var action)) action();
        }

        internal void Send(ulong clientId, string name, byte[] data)
        {
            if (!peers.TryGetValue(clientId, out var stream)) return;
            try { lock (stream) WriteFrame(stream, name, data); }
            catch (IOException) { }
        }

        static void WriteFrame(Stream stream, string name, byte[] data)
        {
            var w = new BinaryWriter(stream);
            w.Write(name);
            w.Write(data.Length);
            w.Write(data);
            w.Flush();
        }

        static void ReadFrame(Stream stream, out string name, out byte[] data)
        {
            var r = new BinaryReader(stream);
            name = r.ReadString();
            int length = r.ReadInt32();
            data = r.ReadBytes(length);
            if (data.Length < length) throw new IOException("Connection closed.");
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        /// On the host: sends a ClientRpc to every joined player; it is handled there by the
        /// handler registered under the same name.
        protected void SendClientRpc(string rpc, Action<FastBufferWriter> write)
        {
            if (!IsServer) return;
            foreach (var id in NetworkManager.ConnectedClientsIds.Where(id => id != NetworkManager.LocalClientId))
                SendRpc(rpc, id, write);
        }

        protected void SendRpc(string rpc, ulong clientId, Action<FastBufferWriter> write)
        {
            using var writer = new FastBufferWriter(256, Collections.Allocator.Temp, 65536);
            write(writer);
            NetworkManager.CustomMessagingManager.SendNamedMessage("rpc." + rpc, clientId, writer);
        }

        protected void RegisterRpc(string rpc, HandleNamedMessageDelegate handler) =>
            NetworkManager?.CustomMessagingManager.RegisterNamedMessageHandler("rpc." + rpc, handler);
    }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>
        /// Spawn only logs the name and position. Unlike Netcode, nothing is created on the other
        /// players' machines.
        /// </summary>
        public void Spawn() => Debug.Log($"Spawned {name.Replace("(Clone)", "")} at {transform.position}.");

        /// <summary>
        /// This always reparents, keeping the world position, and returns true. Netcode returns
        /// false when the parent is not allowed, such as a parent without a NetworkObject.
        /// </summary>
        public bool TrySetParent(Transform parent)
        {
            transform.SetParent(parent, true);
            return true;
        }
    }
}
