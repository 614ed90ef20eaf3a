// Stand-in for Unity's UNet networking layer (UnityEngine.Networking), which can't be had here: a small
// in-process transport. The server and every client that the host makes live in this one process; a
// message is written to bytes by its sender and read back from those bytes by each receiver's handler.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) => writer.Write(value);
        public void Write(string value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public int ReadInt32() => reader.ReadInt32();
        public string ReadString() => reader.ReadString();
    }

    public class NetworkMessage
    {
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            T msg = new T();
            msg.Deserialize(reader);
            return msg;
        }

        internal static void Deliver(Dictionary<short, NetworkMessageDelegate> handlers, short msgType, MessageBase msg)
        {
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            if (handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                handler(new NetworkMessage { reader = new NetworkReader(writer.ToArray()) });
        }
    }

    // One client's link to the server.
    public class NetworkConnection
    {
        internal NetworkClient client;
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly List<NetworkConnection> connections = new List<NetworkConnection>();

        public static bool active { get; private set; }

        // Starts a new server session, with no client connected yet.
        public static void Listen()
        {
            active = true;
            connections.Clear();
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public static void SendToAll(short msgType, MessageBase msg)
        {
            foreach (NetworkConnection c in connections.ToArray())
                NetworkMessage.Deliver(c.client.handlers, msgType, msg);
        }
    }

    public class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkConnection connection { get; private set; }

        // Connects to the server in this process.
        public void Connect()
        {
            connection = new NetworkConnection { client = this };
            NetworkServer.connections.Add(connection);
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public void Send(short msgType, MessageBase msg)
        {
            if (NetworkServer.active) NetworkMessage.Deliver(NetworkServer.handlers, msgType, msg);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;

        private void Awake() { singleton = this; }

        // Starts the server and this machine's own client on it, as a host does.
        public NetworkClient StartHost()
        {
            NetworkServer.Listen();
            client = new NetworkClient();
            client.Connect();
            return client;
        }
    }
}
