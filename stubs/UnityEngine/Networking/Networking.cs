// Stand-in for Unity's old networking layer (UNet, UnityEngine.Networking): server, client scene,
// connections, messages and network identities over a loopback in one process. The host is server
// and client at once; NetworkHost (the marked host part) lets a host or a test act as a remote
// client. Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value { get; }

        public NetworkInstanceId(uint value) { Value = value; }

        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>A network message; what its Serialize writes is all that travels.</summary>
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    /// <summary>Writes a message's bytes.</summary>
    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }

        public void Write(int value) => writer.Write(value);
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);

        internal byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    /// <summary>Reads a message's bytes back in the order they were written.</summary>
    public class NetworkReader
    {
        private readonly BinaryReader reader;

        internal NetworkReader(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes)); }

        public int ReadInt32() => reader.ReadInt32();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }

    public class NetworkMessage
    {
        public short msgType;
        /// <summary>On the server: the sending client's connection. On a client: its connection to the server.</summary>
        public NetworkConnection conn;
        internal byte[] bytes;

        /// <summary>The wire: what arrives is the bytes the message wrote when sent.</summary>
        internal static NetworkMessage Wrap(short msgType, MessageBase msg, NetworkConnection conn)
        {
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            return new NetworkMessage { msgType = msgType, conn = conn, bytes = writer.ToArray() };
        }

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(new NetworkReader(bytes));
            return msg;
        }
    }

    public class NetworkConnection
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        /// <summary>What the server sent to this client while it was not this client's turn.</summary>
        internal readonly List<NetworkMessage> inbox = new List<NetworkMessage>();

        public int connectionId { get; }

        internal NetworkConnection(int id) { connectionId = id; }

        /// <summary>The client's handler for a message type that the server sends (one per type).</summary>
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        /// <summary>Sends a message to the server: delivered at once in the server's view, otherwise
        /// when the remote client's turn ends (NetworkHost.AsClient).</summary>
        public bool Send(short msgType, MessageBase msg)
        {
            NetworkHost.ToServer(NetworkMessage.Wrap(msgType, msg, this));
            return true;
        }

        internal void Receive(NetworkMessage msg)
        {
            if (handlers.TryGetValue(msg.msgType, out NetworkMessageDelegate handler)) handler(msg);
            else Debug.LogError("Client " + this + ": unknown message type " + msg.msgType);
        }

        public override string ToString() => "connection " + connectionId;
    }

    public static class NetworkServer
    {
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();
        private static uint nextId;

        /// <summary>True in the host's view, false while NetworkHost.AsClient plays a remote client.</summary>
        public static bool active => NetworkHost.clientView == null;

        /// <summary>One handler per message type: registering again replaces it.</summary>
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => spawned.TryGetValue(netId, out GameObject go) && go ? go : null;

        /// <summary>Sends a message to every client, the host's own included (netMsg.conn is the
        /// receiving client's connection). A remote client gets it when its turn comes (NetworkHost.AsClient).</summary>
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            if (!active) return false;
            foreach (NetworkConnection conn in NetworkHost.Connections) NetworkHost.ToClient(conn, NetworkMessage.Wrap(msgType, msg, conn));
            return true;
        }

        public static bool Spawn(GameObject obj) => SpawnWith(obj, null);

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn) => SpawnWith(obj, conn);

        /// <summary>Removes a spawned object from the network and destroys it.</summary>
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity) spawned.Remove(identity.netId);
            Object.Destroy(obj);
        }

        private static bool SpawnWith(GameObject obj, NetworkConnection owner)
        {
            if (!active) { Debug.LogError("NetworkServer.Spawn: the server is not active"); return false; }
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!identity) { Debug.LogError("NetworkServer.Spawn: " + (obj ? obj.name : "null") + " has no NetworkIdentity"); return false; }
            if (identity.netId.Value == 0) identity.netId = new NetworkInstanceId(++nextId);
            identity.clientAuthorityOwner = owner;
            spawned[identity.netId] = obj;
            return true;
        }

        internal static void Deliver(NetworkMessage msg)
        {
            if (handlers.TryGetValue(msg.msgType, out NetworkMessageDelegate handler)) handler(msg);
            else Debug.LogError("NetworkServer: unknown message type " + msg.msgType + " from " + msg.conn);
        }
    }

    public static class ClientScene
    {
        /// <summary>This process's connection to the server: the host's local one, or the remote
        /// client's while NetworkHost.AsClient plays it.</summary>
        public static NetworkConnection readyConnection => NetworkHost.clientView ?? NetworkHost.LocalConnection;

        /// <summary>The client's copy of a spawned object (one process: the server's object itself).</summary>
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private NetworkInstanceId id;
        private NetworkConnection owner;

        /// <summary>Given by NetworkServer.Spawn; 0 until then.</summary>
        public NetworkInstanceId netId { get => id; internal set => id = value; }

        /// <summary>The client connection that controls this object (SpawnWithClientAuthority), or null.</summary>
        public NetworkConnection clientAuthorityOwner { get => owner; internal set => owner = value; }

        /// <summary>In the host's view: objects the host controls or nobody does. In a remote client's
        /// view: objects owned by that client's connection.</summary>
        public bool hasAuthority => NetworkServer.active
            ? owner == null || owner == NetworkHost.LocalConnection
            : owner != null && owner == ClientScene.readyConnection;
    }

    /// <summary>
    /// The host part (UNet has no such API): the host's local connection, extra connections that play
    /// remote clients, and switching the process into a remote client's view and back.
    /// </summary>
    public static class NetworkHost
    {
        private static readonly List<NetworkMessage> toServer = new List<NetworkMessage>();
        internal static readonly List<NetworkConnection> Connections = new List<NetworkConnection>();
        internal static NetworkConnection clientView;

        /// <summary>The host's own client connection to its server.</summary>
        public static NetworkConnection LocalConnection { get; } = AddClient();

        /// <summary>A new remote client connected to this server.</summary>
        public static NetworkConnection AddClient()
        {
            var conn = new NetworkConnection(Connections.Count);
            Connections.Add(conn);
            return conn;
        }

        /// <summary>
        /// Plays the remote client `conn` until the returned object is disposed: NetworkServer.active
        /// is false and ClientScene.readyConnection is conn. First what the server sent it reaches its
        /// handlers; on dispose, what it sent reaches the server's handlers with netMsg.conn = conn.
        /// </summary>
        public static IDisposable AsClient(NetworkConnection conn)
        {
            if (clientView != null) throw new InvalidOperationException("Already playing a remote client.");
            clientView = conn ?? throw new ArgumentNullException(nameof(conn));
            var turn = new ClientTurn();
            try
            {
                NetworkMessage[] received = conn.inbox.ToArray();
                conn.inbox.Clear();
                foreach (NetworkMessage msg in received) conn.Receive(msg);
            }
            catch
            {
                turn.Dispose();
                throw;
            }
            return turn;
        }

        internal static void ToServer(NetworkMessage msg)
        {
            if (clientView == null) NetworkServer.Deliver(msg);
            else toServer.Add(msg);
        }

        internal static void ToClient(NetworkConnection conn, NetworkMessage msg)
        {
            if (conn == (clientView ?? LocalConnection)) conn.Receive(msg);
            else conn.inbox.Add(msg);
        }

        private sealed class ClientTurn : IDisposable
        {
            private bool done;

            public void Dispose()
            {
                if (done) return;
                done = true;
                clientView = null;
                NetworkMessage[] pending = toServer.ToArray();
                toServer.Clear();
                foreach (NetworkMessage msg in pending) NetworkServer.Deliver(msg);
            }
        }
    }
}
