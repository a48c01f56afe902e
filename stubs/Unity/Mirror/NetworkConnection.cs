// Stand-in for Mirror's connections. A client of another process is a connection on the loopback wire (Wire.cs); a
// remote client may also be a NetworkConnectionToClient that tests drive (NetworkServer.ConnectRemote(conn),
// conn.Receive(msg), conn.SendCommand(...)), what the server sends it kept in conn.Sent. The host's own client
// talks to the server through LocalConnectionToClient / NetworkConnectionToServer, whose messages are delivered on
// the next network update of the loop.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public abstract partial class NetworkConnection
    {
        public const int LocalConnectionId = 0;
        public readonly int connectionId;
        public bool isAuthenticated;
        public bool isReady;
        public NetworkIdentity identity { get; internal set; }
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        protected NetworkConnection(int networkConnectionId) { connectionId = networkConnectionId; }
        protected NetworkConnection() : this(0) { }

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage => Deliver(message);
        internal abstract void Deliver(NetworkMessage message);
        public abstract void Disconnect();
        public override string ToString() => $"connection({connectionId})";
    }

    public partial class NetworkConnectionToClient : NetworkConnection
    {
        /// <summary>Every message the server sent this client, in order.</summary>
        public readonly List<NetworkMessage> Sent = new List<NetworkMessage>();
        /// <summary>True once the connection was dropped (by either side).</summary>
        public bool disconnected { get; internal set; }

        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "localhost") : base(networkConnectionId) { }

        internal override void Deliver(NetworkMessage message)
        {
            if (disconnected) return;
            Sent.Add(message);
        }

        /// <summary>A message from this client arrives at the server.</summary>
        public void Receive<T>(T message) where T : struct, NetworkMessage => NetworkServer.OnMessage(this, message);

        /// <summary>This client calls a [Command] on a spawned component (argument list without the sender).</summary>
        public void SendCommand(NetworkBehaviour target, string functionName, params object[] args)
        {
            Receive(new CommandMessage
            {
                netId = target.netId,
                componentIndex = (byte)target.ComponentIndex,
                functionName = functionName,
                args = args ?? Array.Empty<object>(),
            });
        }

        public override void Disconnect()
        {
            if (disconnected) return;
            isReady = false;
            NetworkServer.OnDisconnected(this);
            disconnected = true;
        }
    }

    /// <summary>The server's side of the host's own client.</summary>
    public partial class LocalConnectionToClient : NetworkConnectionToClient
    {
        internal NetworkConnectionToServer connectionToServer;
        public LocalConnectionToClient() : base(LocalConnectionId) { }

        internal override void Deliver(NetworkMessage message)
        {
            if (disconnected) return;
            Sent.Add(message);
            NetworkClient.EnqueueFromServer(message);
        }

        public override void Disconnect()
        {
            if (disconnected) return;
            isReady = false;
            NetworkServer.OnDisconnected(this);
            disconnected = true;
            NetworkClient.OnTransportDisconnected();
        }
    }

    /// <summary>The client's connection to the server of this process.</summary>
    public partial class NetworkConnectionToServer : NetworkConnection
    {
        internal LocalConnectionToClient connectionToClient;
        /// <summary>The wire to a server of another process.</summary>
        internal WireLink link;

        internal override void Deliver(NetworkMessage message)
        {
            if (link != null) link.Send(message);
            else NetworkClient.EnqueueToServer(message);
        }

        public override void Disconnect() => NetworkClient.Disconnect();
    }
}
