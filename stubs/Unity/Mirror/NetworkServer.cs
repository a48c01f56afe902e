// Stand-in for Mirror.NetworkServer: the server of this process. Connections are the host's local one, the clients
// of other processes on the transport's loopback wire (Wire.cs) and the remote ones tests hand it (ConnectRemote);
// messages reach the handlers registered for their type; spawning gives objects a netId and their server/client
// callbacks, and tells ready remote connections (SpawnMessage, with the [SyncVar] state).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public static partial class NetworkServer
    {
        sealed class Handler { public Action<NetworkConnectionToClient, NetworkMessage> invoke; public bool requireAuthentication; }
        static readonly Dictionary<Type, Handler> s_handlers = new Dictionary<Type, Handler>();
        static uint s_nextNetId = 1;

        public static bool active { get; internal set; }
        public static bool dontListen;
        public static bool isLoadingScene;
        public static int maxConnections;
        public static LocalConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;
        /// <summary>The transport port this server listens on (0 when no PortTransport is active).</summary>
        public static ushort listenPort { get; private set; }
        internal static double startTime;

        // ---- start / stop ------------------------------------------------------------------------------
        public static void Listen(int maxConns)
        {
            NetworkLoop.Ensure();
            maxConnections = maxConns;
            listenPort = (Transport.active as PortTransport)?.Port ?? 0;
            if (!active) startTime = Time.unscaledTimeAsDouble;
            active = true;
            if (!s_handlers.ContainsKey(typeof(ReadyMessage))) RegisterHandler<ReadyMessage>((c, m) => SetClientReady(c));
            RegisterHandler<CommandMessage>(OnCommandMessage);
            RegisterHandler<TransformMessage>(NetworkTransform.OnServerMessage);
            // Mirror's Listen starts Transport.active whenever dontListen is false. Here the
            // server opens only the loopback Wire, and only when the active transport is a
            // PortTransport with a nonzero port, so any other transport is never started.
            if (!dontListen && listenPort != 0) Wire.Listen(listenPort);
            Debug.Log($"Server: listening on port {listenPort}.");
        }

        /// <summary>
        /// Mirror's Shutdown also sets dontListen back to false. This one leaves dontListen as it
        /// was, along with maxConnections and the netId counter, so only ResetStatics returns those
        /// to their starting values.
        /// </summary>
        public static void Shutdown()
        {
            if (active) DisconnectAll();
            Wire.StopListening();
            foreach (var identity in spawned.Values.ToList()) CleanupSpawned(identity);
            spawned.Clear();
            active = false;
            isLoadingScene = false;
            s_handlers.Clear();
            connections.Clear();
            localConnection = null;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            listenPort = 0;
        }

        static void CleanupSpawned(NetworkIdentity identity)
        {
            if (identity == null) return;
            identity.Teardown();
            if (identity.isSceneObject) { identity.ResetState(); identity.gameObject.SetActive(false); }
            else UnityEngine.Object.Destroy(identity.gameObject);
        }

        internal static void ResetStatics()
        {
            Wire.StopListening();
            s_handlers.Clear(); connections.Clear(); spawned.Clear();
            active = false; dontListen = false; isLoadingScene = false; maxConnections = 0; localConnection = null;
            OnConnectedEvent = null; OnDisconnectedEvent = null; listenPort = 0; s_nextNetId = 1; startTime = 0;
        }

        // ---- connections -------------------------------------------------------------------------------
        /// <summary>A remote client connects (what the transport would report): the connect/authenticate flow runs.</summary>
        public static bool ConnectRemote(NetworkConnectionToClient conn)
        {
            if (conn == null) throw new ArgumentNullException(nameof(conn));
            if (!active || dontListen)
            {
                Debug.LogWarning($"Server: {conn} refused, no server is listening.");
                conn.disconnected = true;
                return false;
            }
            if (conn.connectionId == NetworkConnection.LocalConnectionId || connections.ContainsKey(conn.connectionId))
            {
                Debug.LogError($"Server: connectionId {conn.connectionId} is reserved or already in use; kicking the connection.");
                conn.disconnected = true;
                return false;
            }
            if (connections.Count >= maxConnections)
            {
                Debug.LogWarning($"Server full, kicked client {conn.connectionId}");
                conn.disconnected = true;
                return false;
            }
            conn.disconnected = false;
            connections[conn.connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
            return true;
        }

        internal static void AddLocalConnection(LocalConnectionToClient conn)
        {
            localConnection = conn;
            connections[conn.connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
        }

        internal static void OnDisconnected(NetworkConnectionToClient conn)
        {
            if (!connections.TryGetValue(conn.connectionId, out var known) || known != conn) return;
            connections.Remove(conn.connectionId);
            if (conn == localConnection) localConnection = null;
            foreach (var identity in spawned.Values) identity.observers.Remove(conn);
            conn.isReady = false;
            if (OnDisconnectedEvent != null) OnDisconnectedEvent(conn);
            else DestroyPlayerForConnection(conn);
        }

        public static void DisconnectAll()
        {
            foreach (var conn in connections.Values.ToList()) conn.Disconnect();
            connections.Clear();
            localConnection = null;
        }

        // ---- messages ----------------------------------------------------------------------------------
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            // Registering a second handler for a message type silently replaces the first here.
            // Mirror's RegisterHandler logs a warning suggesting ReplaceHandler before it replaces
            // the handler.
            s_handlers[typeof(T)] = new Handler { invoke = (c, m) => handler(c, (T)m), requireAuthentication = requireAuthentication };
        }
        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
            => RegisterHandler(handler, requireAuthentication);
        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage => s_handlers.Remove(typeof(T));

        internal static void OnMessage(NetworkConnectionToClient conn, NetworkMessage message)
        {
            if (!active || !connections.TryGetValue(conn.connectionId, out var known) || known != conn)
            {
                Debug.LogWarning($"Server: {message.GetType().Name} from {conn}, which is not connected; dropped.");
                return;
            }
            if (!s_handlers.TryGetValue(message.GetType(), out var handler))
            {
                Debug.LogWarning($"Unknown message {message.GetType().Name} for connection: {conn}. This can happen if no handler was registered for this message.");
                conn.Disconnect();
                return;
            }
            if (handler.requireAuthentication && !conn.isAuthenticated)
            {
                Debug.LogWarning($"Disconnecting connection: {conn}. It is not authenticated and sent {message.GetType().Name}.");
                conn.Disconnect();
                return;
            }
            handler.invoke(conn, message);
        }

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false) where T : struct, NetworkMessage
        {
            if (!active) { Debug.LogWarning("Can not send using NetworkServer.SendToAll<T>(T msg) because NetworkServer is not active"); return; }
            foreach (var conn in connections.Values.ToList())
                if (!sendToReadyOnly || conn.isReady) conn.Send(message, channelId);
        }

        static void OnCommandMessage(NetworkConnectionToClient conn, CommandMessage msg)
        {
            if (!spawned.TryGetValue(msg.netId, out var identity) || identity == null)
            {
                Debug.LogWarning($"Spawned object not found when handling Command message {msg.functionName} netId={msg.netId}");
                return;
            }
            var behaviours = identity.NetworkBehaviours;
            if (msg.componentIndex >= behaviours.Length) { Debug.LogWarning($"Component [{msg.componentIndex}] not found for [netId={msg.netId}]"); return; }
            NetworkBehaviour.InvokeCommand(behaviours[msg.componentIndex], msg.functionName, msg.args, conn);
        }

        // ---- readiness ---------------------------------------------------------------------------------
        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            foreach (var identity in spawned.Values.OrderBy(i => i.netId).ToList()) ShowTo(conn, identity);
        }

        public static void SetClientNotReady(NetworkConnectionToClient conn)
        {
            if (!conn.isReady) return;
            conn.isReady = false;
            foreach (var identity in spawned.Values) identity.observers.Remove(conn);
            conn.Send(new NotReadyMessage());
        }

        public static void SetAllClientsNotReady()
        {
            foreach (var conn in connections.Values.ToList()) SetClientNotReady(conn);
        }

        static void ShowTo(NetworkConnectionToClient conn, NetworkIdentity identity)
        {
            if (identity == null || !identity.isServer) return;
            if (conn is LocalConnectionToClient)
            {
                if (identity.isClient || !NetworkClient.isConnected) return;
                identity.observers.Add(conn);
                identity.HostClientStart(conn.identity == identity, identity.connectionToClient == conn);
                return;
            }
            if (!identity.observers.Add(conn)) return;
            var t = identity.transform;
            conn.Send(new SpawnMessage
            {
                netId = identity.netId,
                isLocalPlayer = conn.identity == identity,
                isOwner = identity.connectionToClient == conn,
                sceneId = identity.sceneId,
                assetId = identity.assetId,
                position = t.localPosition,
                rotation = t.localRotation,
                scale = t.localScale,
                payload = identity.NetworkBehaviours.Select(b => (object)b.SyncVarValues()).ToArray(),
            });
        }

        internal static void SendToObservers<T>(NetworkIdentity identity, T message, bool includeLocal) where T : struct, NetworkMessage
        {
            foreach (var conn in identity.observers.ToList())
                if (conn.isReady && (includeLocal || !(conn is LocalConnectionToClient))) conn.Send(message);
        }

        // ---- spawning ----------------------------------------------------------------------------------
        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (obj == null || !obj.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }
            if (EngineLoop.IsPrefab(obj))
            {
                Debug.LogError($"GameObject {obj.name} is a prefab, it can't be spawned. Instantiate it first.");
                return;
            }
            if (identity.isServer && spawned.ContainsKey(identity.netId))
            {
                Debug.LogWarning($"{identity} with netId={identity.netId} was already spawned.");
                return;
            }
            identity.ServerStart(s_nextNetId++, ownerConnection as NetworkConnectionToClient);
            spawned[identity.netId] = identity;
            identity.CallStartServer();
            foreach (var conn in connections.Values.ToList())
                if (conn.isReady) ShowTo(conn, identity);
        }

        /// <summary>Spawns the scene's NetworkIdentity objects that are not spawned yet (activating them, as Mirror does).</summary>
        public static bool SpawnObjects()
        {
            if (!active) return false;
            var identities = EngineLoop.AllGameObjects()
                .Where(g => !g._destroyQueued)
                .Select(g => g.GetComponent<NetworkIdentity>())
                .Where(i => i != null && i.isSceneObject && !i.isServer)
                .OrderBy(i => i.GetInstanceID())
                .ToList();
            foreach (var identity in identities)
                if (ValidParent(identity)) identity.gameObject.SetActive(true);
            foreach (var identity in identities)
                if (identity != null && !identity.isServer && ValidParent(identity)) Spawn(identity.gameObject, identity.connectionToClient);
            return true;
        }
        static bool ValidParent(NetworkIdentity identity) => identity.transform.parent == null || identity.transform.parent.gameObject.activeInHierarchy;

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            if (player == null || !player.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogWarning($"AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            identity.connectionToClient = conn;
            SetClientReady(conn);
            if (identity.isServer) { foreach (var c in connections.Values.ToList()) if (c.isReady) ShowTo(c, identity); }
            else Spawn(player, conn);
            return true;
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (var identity in conn.owned.ToList())
                if (identity != null && identity.isServer) Destroy(identity.gameObject);
            if (conn.identity != null) { if (conn.identity.isServer) Destroy(conn.identity.gameObject); conn.identity = null; }
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            if (obj.TryGetComponent(out NetworkIdentity identity) && identity.isServer)
            {
                identity.Teardown();
            }
            UnityEngine.Object.Destroy(obj);
        }

        internal static void Forget(NetworkIdentity identity)
        {
            if (spawned.TryGetValue(identity.netId, out var known) && known == (object)identity)
            {
                spawned.Remove(identity.netId);
                SendToObservers(identity, new ObjectDestroyMessage { netId = identity.netId }, false);
            }
        }
    }
}
