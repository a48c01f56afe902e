// Stand-in for the sockets under kcp2k's KcpTransport: a loopback wire at the transport's port, so the dedicated game
// server and each client run as processes of their own. TCP on 127.0.0.1; each message is one frame — a 4-byte
// little-endian length, then UTF-8 "<message type, assembly>\n<JSON>" — its fields serialized with Newtonsoft by
// Unity's rules (as JsonUtility), networked objects (NetworkIdentity, NetworkBehaviour, GameObject) as their netId.
// A thread reads each socket; frames are handled on the main thread in the network update. Values typed object
// (Command/Rpc arguments, [SyncVar] values) arrive as JSON and take the type of the parameter or field they fill.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Mirror
{
    /// <summary>One socket: frames written on the caller's thread, read by a thread of its own into Inbox.</summary>
    internal sealed class WireLink
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        internal readonly ConcurrentQueue<string> Inbox = new ConcurrentQueue<string>();
        internal volatile bool Closed;

        WireLink(TcpClient tcp)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
            new Thread(ReadLoop) { IsBackground = true, Name = "mirror-wire" }.Start();
        }

        internal static WireLink Connect(ushort port)
        {
            var tcp = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                // Unlike kcp2k, whose client connect returns at once and reports a failed
                // handshake later through its disconnect callback, this blocks the calling thread
                // for up to two seconds and gives null when nothing answers on the port.
                if (tcp.ConnectAsync(IPAddress.Loopback, port).Wait(2000)) return new WireLink(tcp);
            }
            catch (AggregateException) { }
            tcp.Dispose();
            return null;
        }

        internal static WireLink Accepted(TcpClient tcp) => new WireLink(tcp);

        void ReadLoop()
        {
            var head = new byte[4];
            try
            {
                while (true)
                {
                    _stream.ReadExactly(head, 0, 4);
                    var body = new byte[BitConverter.ToInt32(head, 0)];
                    _stream.ReadExactly(body, 0, body.Length);
                    Inbox.Enqueue(Encoding.UTF8.GetString(body));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException) { }
            Closed = true;
        }

        internal void Send(NetworkMessage message)
        {
            if (Closed) return;
            var body = Encoding.UTF8.GetBytes(Wire.Encode(message));
            var frame = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            body.CopyTo(frame, 4);
            try { lock (_stream) _stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { Closed = true; }
        }

        internal void Close()
        {
            Closed = true;
            _tcp.Close();
        }
    }

    /// <summary>A client of this server on the wire.</summary>
    internal sealed class WireConnectionToClient : NetworkConnectionToClient
    {
        internal readonly WireLink link;
        internal WireConnectionToClient(int id, WireLink link) : base(id, "127.0.0.1") { this.link = link; }
        /// <summary>
        /// Every message goes down the one ordered TCP stream whatever channel it was sent on, so
        /// messages that kcp2k would send unreliably are never dropped or reordered here.
        /// </summary>
        internal override void Deliver(NetworkMessage message) { if (!disconnected) link.Send(message); }
        public override void Disconnect()
        {
            base.Disconnect();
            link.Close();
        }
    }

    internal static class Wire
    {
        static TcpListener s_listener;
        static readonly ConcurrentQueue<WireLink> s_accepted = new ConcurrentQueue<WireLink>();
        static readonly List<WireConnectionToClient> s_clients = new List<WireConnectionToClient>();
        static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        static int s_nextId = 1;

        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new JsonUtility.UnityContract(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new NetRefConverter() },
        });

        // ---- server --------------------------------------------------------------------------------------
        internal static void Listen(ushort port)
        {
            StopListening();
            try
            {
                // Bound to loopback only, so just processes on this machine can join, where
                // kcp2k's server binds to any address.
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                s_listener = listener;
                new Thread(() =>
                {
                    try { while (true) s_accepted.Enqueue(WireLink.Accepted(listener.AcceptTcpClient())); }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { }
                }) { IsBackground = true, Name = "mirror-listen" }.Start();
            }
            catch (SocketException e)
            {
                Debug.LogWarning($"Server: could not listen on 127.0.0.1:{port} ({e.SocketErrorCode}); only this process's client can join.");
            }
        }

        internal static void StopListening()
        {
            s_listener?.Stop();
            s_listener = null;
            while (s_accepted.TryDequeue(out var link)) link.Close();
            foreach (var conn in s_clients) conn.link.Close();
            s_clients.Clear();
        }

        /// <summary>Main thread, each network update: new connections, then each connection's frames, then drops.</summary>
        internal static void Pump()
        {
            while (s_accepted.TryDequeue(out var link))
            {
                while (NetworkServer.connections.ContainsKey(s_nextId) || s_nextId == NetworkConnection.LocalConnectionId) s_nextId++;
                var conn = new WireConnectionToClient(s_nextId++, link);
                if (NetworkServer.ConnectRemote(conn)) s_clients.Add(conn);
                else link.Close();
            }
            foreach (var conn in s_clients.ToArray())
            {
                bool closed = conn.link.Closed;
                while (!conn.disconnected && conn.link.Inbox.TryDequeue(out var text))
                {
                    var message = Decode(text);
                    if (message != null) NetworkServer.OnMessage(conn, message);
                }
                if (closed || conn.disconnected)
                {
                    conn.Disconnect();
                    s_clients.Remove(conn);
                }
            }
            NetworkClient.PumpWire();
        }

        // ---- messages ------------------------------------------------------------------------------------
        internal static string Encode(NetworkMessage message)
        {
            var type = message.GetType();
            var json = new StringWriter();
            Serializer.Serialize(json, message);
            // Each message is named by its full type name and assembly as text, where Mirror puts
            // a 2-byte hash of the type name ahead of each message.
            return type.FullName + ", " + type.Assembly.GetName().Name + "\n" + json;
        }

        internal static NetworkMessage Decode(string text)
        {
            int split = text.IndexOf('\n');
            string name = split > 0 ? text.Substring(0, split) : "";
            if (!s_types.TryGetValue(name, out var type))
            {
                type = Type.GetType(name, false);
                if (type != null && (!type.IsValueType || !typeof(NetworkMessage).IsAssignableFrom(type))) type = null;
                s_types[name] = type;
            }
            if (type == null) { Debug.LogWarning($"Mirror wire: unknown message type '{name}'; dropped."); return null; }
            using var reader = new JsonTextReader(new StringReader(text.Substring(split + 1)));
            return (NetworkMessage)Serializer.Deserialize(reader, type);
        }

        /// <summary>A value as the type it fills: a value read from the wire is converted, a local one passed on.</summary>
        internal static object As(object value, Type type)
        {
            if (value is JToken token)
                return token.Type == JTokenType.Null ? (type.IsValueType ? Activator.CreateInstance(type) : null) : token.ToObject(type, Serializer);
            if (value == null || type.IsInstanceOfType(value)) return value;
            return JToken.FromObject(value, Serializer).ToObject(type, Serializer);
        }

        /// <summary>A networked object as its netId (and component index), found again among the spawned objects.</summary>
        sealed class NetRefConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => typeof(NetworkIdentity).IsAssignableFrom(t) || typeof(NetworkBehaviour).IsAssignableFrom(t) || t == typeof(GameObject);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var identity = value as NetworkIdentity ?? (value as NetworkBehaviour)?.netIdentity ?? (value as GameObject)?.GetComponent<NetworkIdentity>();
                // A null or unspawned object goes out as JSON null, where Mirror writes a netId of
                // 0; both read back as null.
                if (identity == null || identity.netId == 0) { writer.WriteNull(); return; }
                writer.WriteStartObject();
                writer.WritePropertyName("netId");
                writer.WriteValue(identity.netId);
                if (value is NetworkBehaviour b) { writer.WritePropertyName("component"); writer.WriteValue(b.ComponentIndex); }
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type t, object existing, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                if (token.Type != JTokenType.Object) return null;
                uint netId = token.Value<uint>("netId");
                NetworkIdentity identity = null;
                if (NetworkServer.active) NetworkServer.spawned.TryGetValue(netId, out identity);
                if (identity == null) NetworkClient.spawned.TryGetValue(netId, out identity);
                if (identity == null) return null;
                if (t == typeof(GameObject)) return identity.gameObject;
                if (!typeof(NetworkBehaviour).IsAssignableFrom(t)) return identity;
                int index = token.Value<int?>("component") ?? -1;
                var behaviours = identity.NetworkBehaviours;
                return index >= 0 && index < behaviours.Length ? behaviours[index] : identity.GetComponent(t);
            }
        }
    }
}
