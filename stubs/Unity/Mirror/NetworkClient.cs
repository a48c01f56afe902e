// Stand-in for Mirror.NetworkClient: the client of this process. It reaches a server of this process (host mode, or
// StartServer + StartClient toward this machine at the listening port) directly, and a server of another process on
// this machine over the transport's loopback wire (Wire.cs), where it keeps its own copies of the spawned objects; a
// connect that finds no server, or toward another machine, is reported on the next frame as a failed connect
// (OnDisconnectedEvent).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkClient
    {
        enum ConnectState { None, Connecting, Connected, Disconnected }
        sealed class Handler { public Action<NetworkMessage> invoke; public bool requireAuthentication; }
        static readonly Dictionary<Type, Handler> s_handlers = new Dictionary<Type, Handler>();
        static readonly Queue<NetworkMessage> s_fromServer = new Queue<NetworkMessage>();
        static readonly Queue<NetworkMessage> s_toServer = new Queue<NetworkMessage>();
        static ConnectState s_state;
        static bool s_pendingConnect;
        static ushort s_port;

        public static bool active => s_state == ConnectState.Connecting || s_state == ConnectState.Connected;
        public static bool isConnecting => s_state == ConnectState.Connecting;
        public static bool isConnected => s_state == ConnectState.Connected;
        public static bool ready { get; internal set; }
        public static bool isLoadingScene;
        public static NetworkConnection connection { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static string serverAddress { get; private set; } = "";
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();
        public static Action OnConnectedEvent;
        public static Action OnDisconnectedEvent;

        // ---- connecting ----------------------------------------------------------------------------------
        public static void Connect(string address)
        {
            var port = (Transport.active as PortTransport)?.Port ?? 0;
            BeginConnect(address, port);
        }

        public static void Connect(Uri uri)
        {
            var port = uri.IsDefaultPort || uri.Port <= 0 ? (Transport.active as PortTransport)?.Port ?? 0 : (ushort)uri.Port;
            BeginConnect(uri.Host, port);
        }

        static void BeginConnect(string address, ushort port)
        {
            NetworkLoop.Ensure();
            RegisterSystemHandlers();
            serverAddress = address ?? "";
            s_port = port;
            s_state = ConnectState.Connecting;
            connection = new NetworkConnectionToServer();
            s_pendingConnect = true;
        }

        /// <summary>Host mode: the client of the server in this process, connected at once.</summary>
        public static void ConnectHost()
        {
            NetworkLoop.Ensure();
            RegisterSystemHandlers();
            serverAddress = "localhost";
            s_port = NetworkServer.listenPort;
            s_state = ConnectState.Connecting;
            connection = new NetworkConnectionToServer();
            s_pendingConnect = false;
            ConnectLocal();
        }

        static void ConnectLocal()
        {
            var toClient = new LocalConnectionToClient();
            var toServer = (NetworkConnectionToServer)connection;
            toServer.connectionToClient = toClient;
            toClient.connectionToServer = toServer;
            s_state = ConnectState.Connected;
            NetworkServer.AddLocalConnection(toClient);
            OnConnectedEvent?.Invoke();
        }

        /// <summary>Runs each network update: the pending connect is resolved against this process's server.</summary>
        internal static void ResolvePendingConnect()
        {
            if (!s_pendingConnect) return;
            s_pendingConnect = false;
            if (s_state != ConnectState.Connecting) return;
            if (ServerListensAt(serverAddress, s_port)) { ConnectLocal(); return; }
            var link = s_port != 0 && IsThisMachine(serverAddress) ? WireLink.Connect(s_port) : null;
            if (link != null)
            {
                ((NetworkConnectionToServer)connection).link = link;
                s_state = ConnectState.Connected;
                OnConnectedEvent?.Invoke();
                return;
            }
            Debug.LogWarning($"Client: could not connect to {serverAddress}:{s_port}: no server answered.");
            OnTransportDisconnected();
        }

        static bool ServerListensAt(string address, ushort port)
        {
            if (!NetworkServer.active || NetworkServer.dontListen || NetworkServer.localConnection != null) return false;
            return port == NetworkServer.listenPort && IsThisMachine(address);
        }

        internal static bool IsThisMachine(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            address = address.Trim().Trim('[', ']');
            if (address.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (address.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!IPAddress.TryParse(address, out var ip)) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Any(u => u.Address.Equals(ip));
            }
            catch (Exception) { return false; }
        }

        public static void Disconnect()
        {
            if (!active) return;
            if (s_state == ConnectState.Connecting) { s_pendingConnect = false; OnTransportDisconnected(); return; }
            var local = (connection as NetworkConnectionToServer)?.connectionToClient;
            if (local != null && !local.disconnected) local.Disconnect();
            else OnTransportDisconnected();
        }

        internal static void OnTransportDisconnected()
        {
            if (s_state != ConnectState.Connecting && s_state != ConnectState.Connected) return;
            s_state = ConnectState.Disconnected;
            ready = false;
            if (connection != null) connection.isReady = false;
            (connection as NetworkConnectionToServer)?.link?.Close();
            s_fromServer.Clear();
            s_toServer.Clear();
            foreach (var identity in spawned.Values.OrderByDescending(i => i.netId).ToList())
                if (identity != null) { identity.HostClientStop(); if (!identity.isServer) DestroyCopy(identity); }
            spawned.Clear();
            localPlayer = null;
            OnDisconnectedEvent?.Invoke();
        }

        public static void Shutdown()
        {
            if (active) Disconnect();
            s_state = ConnectState.None;
            s_pendingConnect = false;
            s_handlers.Clear();
            s_fromServer.Clear();
            s_toServer.Clear();
            spawned.Clear();
            ready = false;
            isLoadingScene = false;
            connection = null;
            localPlayer = null;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
        }

        internal static void ResetStatics()
        {
            s_handlers.Clear(); s_fromServer.Clear(); s_toServer.Clear(); spawned.Clear(); prefabs.Clear();
            s_state = ConnectState.None; s_pendingConnect = false; ready = false; isLoadingScene = false;
            connection = null; localPlayer = null; serverAddress = "";
            OnConnectedEvent = null; OnDisconnectedEvent = null;
        }

        // ---- messages ------------------------------------------------------------------------------------
        static void RegisterSystemHandlers()
        {
            if (!s_handlers.ContainsKey(typeof(NotReadyMessage)))
                RegisterHandler<NotReadyMessage>(_ => { ready = false; if (connection != null) connection.isReady = false; });
            RegisterHandler<SpawnMessage>(OnSpawn);
            RegisterHandler<ObjectDestroyMessage>(OnObjectDestroy);
            RegisterHandler<SyncVarMessage>(OnSyncVar);
            RegisterHandler<RpcMessage>(OnRpc);
            RegisterHandler<TransformMessage>(NetworkTransform.OnClientMessage);
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            s_handlers[typeof(T)] = new Handler { invoke = m => handler((T)m), requireAuthentication = requireAuthentication };
        }
        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => s_handlers.Remove(typeof(T));

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null) { Debug.LogError("NetworkClient Send with no connection"); return; }
            if (!isConnected) { Debug.LogError("NetworkClient Send when not connected to a server"); return; }
            connection.Send(message, channelId);
        }

        internal static void EnqueueToServer(NetworkMessage message)
        {
            if (isConnected) s_toServer.Enqueue(message);
        }
        internal static void EnqueueFromServer(NetworkMessage message)
        {
            if (isConnected) s_fromServer.Enqueue(message);
        }

        /// <summary>Handles what the server of another process sent, in order (held while a scene loads).</summary>
        internal static void PumpWire()
        {
            var link = (connection as NetworkConnectionToServer)?.link;
            if (link == null || !isConnected) return;
            bool closed = link.Closed;
            while (isConnected && !isLoadingScene && link.Inbox.TryDequeue(out var text))
            {
                var message = Wire.Decode(text);
                if (message != null) Handle(message);
            }
            if (closed && isConnected && link.Inbox.IsEmpty) OnTransportDisconnected();
        }

        /// <summary>Delivers the messages between the host's client and the server, in order.</summary>
        internal static void Flush()
        {
            int guard = 0;
            while ((s_toServer.Count > 0 || s_fromServer.Count > 0) && guard++ < 10000)
            {
                if (s_toServer.Count > 0)
                {
                    var m = s_toServer.Dequeue();
                    var local = (connection as NetworkConnectionToServer)?.connectionToClient;
                    if (local != null && isConnected) NetworkServer.OnMessage(local, m);
                    continue;
                }
                var msg = s_fromServer.Dequeue();
                if (isConnected) Handle(msg);
            }
        }

        static void Handle(NetworkMessage message)
        {
            if (!s_handlers.TryGetValue(message.GetType(), out var handler))
            {
                Debug.LogWarning($"NetworkClient: unknown message {message.GetType().Name}. This can happen if no handler was registered for this message.");
                return;
            }
            if (handler.requireAuthentication && (connection == null || !connection.isAuthenticated))
            {
                Debug.LogWarning($"NetworkClient: the server sent {message.GetType().Name} before the client was authenticated; disconnecting.");
                Disconnect();
                return;
            }
            handler.invoke(message);
        }

        // ---- copies of the server's objects (a client of another process) -----------------------------------
        static void OnSpawn(SpawnMessage msg)
        {
            // Unlike Mirror, which applies position, scale and payload again to an object it
            // already knows, this stub takes only the ownership from a repeated spawn.
            if (spawned.TryGetValue(msg.netId, out var known) && known != null)
            {
                if (msg.isOwner && !known.isOwned) { known.isOwned = true; foreach (var b in known.NetworkBehaviours) b.OnStartAuthority(); }
                return;
            }
            NetworkIdentity identity;
            if (msg.sceneId != 0)
            {
                identity = EngineLoop.AllGameObjects().Where(g => !g._destroyQueued).Select(g => g.GetComponent<NetworkIdentity>())
                    .FirstOrDefault(i => i != null && i.isSceneObject && !i.isClient && i.SceneIdOf() == msg.sceneId);
                if (identity == null) { Debug.LogError($"Spawn scene object not found for {msg.sceneId:X}. Make sure that client and server use exactly the same project."); return; }
                identity.transform.localPosition = msg.position;
                identity.transform.localRotation = msg.rotation;
                identity.transform.localScale = msg.scale;
                identity.gameObject.SetActive(true);
            }
            else
            {
                if (!prefabs.TryGetValue(msg.assetId, out var prefab)) { Debug.LogError($"Failed to spawn server object, did you forget to add it to the NetworkManager? assetId={msg.assetId} netId={msg.netId}"); return; }
                identity = UnityEngine.Object.Instantiate(prefab, msg.position, msg.rotation).GetComponent<NetworkIdentity>();
                identity.transform.localScale = msg.scale;
            }
            identity.netId = msg.netId;
            identity.sceneId = msg.sceneId;
            var behaviours = identity.NetworkBehaviours;
            for (int i = 0; i < behaviours.Length && msg.payload != null && i < msg.payload.Length; i++)
                behaviours[i].ApplySpawnState(msg.payload[i]);
            identity.HostClientStart(msg.isLocalPlayer, msg.isOwner);
        }

        static void OnObjectDestroy(ObjectDestroyMessage msg)
        {
            if (!spawned.TryGetValue(msg.netId, out var identity) || identity == null) return;
            identity.HostClientStop();
            DestroyCopy(identity);
        }

        static void DestroyCopy(NetworkIdentity identity)
        {
            if (identity == null) return;
            if (identity.isSceneObject) { identity.ResetState(); identity.gameObject.SetActive(false); }
            else UnityEngine.Object.Destroy(identity.gameObject);
        }

        static void OnSyncVar(SyncVarMessage msg)
        {
            if (spawned.TryGetValue(msg.netId, out var identity) && identity != null && msg.componentIndex < identity.NetworkBehaviours.Length)
                identity.NetworkBehaviours[msg.componentIndex].ApplySyncVar(msg.field, msg.value);
        }

        static void OnRpc(RpcMessage msg)
        {
            if (!spawned.TryGetValue(msg.netId, out var identity) || identity == null || msg.componentIndex >= identity.NetworkBehaviours.Length)
            {
                Debug.LogWarning($"Could not find target object with netId:{msg.netId} for RPC call {msg.functionName}");
                return;
            }
            NetworkBehaviour.InvokeRpc(identity.NetworkBehaviours[msg.componentIndex], msg.functionName, msg.args);
        }

        // ---- ready / player ------------------------------------------------------------------------------
        public static bool Ready()
        {
            if (ready) { Debug.LogError("NetworkClient is already ready. It shouldn't be called twice."); return false; }
            if (connection == null) { Debug.LogError("Ready() called with invalid connection object: conn=null"); return false; }
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        public static bool AddPlayer()
        {
            if (connection == null) { Debug.LogError("AddPlayer requires a valid NetworkClient.connection."); return false; }
            if (!ready) { Debug.LogError("AddPlayer requires a ready NetworkClient."); return false; }
            if (connection.identity != null) { Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?"); return false; }
            connection.Send(new AddPlayerMessage());
            return true;
        }

        public static void RegisterPrefab(GameObject prefab)
        {
            if (prefab == null) { Debug.LogError("Could not register prefab because it was null"); return; }
            var identity = prefab.GetComponent<NetworkIdentity>();
            if (identity == null) { Debug.LogError($"Could not register '{prefab.name}' since it contains no NetworkIdentity component"); return; }
            // Unlike Mirror, which logs an error and refuses a prefab with an empty assetId, this
            // stub gives the prefab an id hashed from its name.
            if (identity.assetId == 0) identity.assetId = NetworkIdentity.StableHash(prefab.name);
            prefabs[identity.assetId] = prefab;
        }
    }
}
