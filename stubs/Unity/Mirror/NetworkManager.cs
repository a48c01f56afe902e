// Stand-in for Mirror.NetworkManager: starts and stops the server and client of this process (host, server only,
// client only), runs the connect → authenticate → ready → add player flow through the authenticator and the
// virtual callbacks, and changes scenes through SceneManager (onlineScene/offlineScene, ServerChangeScene).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    [DisallowMultipleComponent]
    public partial class NetworkManager : MonoBehaviour
    {
        public bool dontDestroyOnLoad = true;
        public bool runInBackground = true;
        public string offlineScene = "";
        public string onlineScene = "";
        public Transport transport;
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public NetworkAuthenticator authenticator;
        public GameObject playerPrefab;
        public bool autoCreatePlayer = true;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public static NetworkManager singleton { get; internal set; }
        public static string networkSceneName { get; protected set; } = "";
        public static List<Transform> startPositions = new List<Transform>();
        public static AsyncOperation loadingSceneAsync;

        public NetworkManagerMode mode { get; private set; }
        protected bool clientLoadedScene;

        bool _finishStartHostPending;
        SceneOperation _clientSceneOperation;

        // ---- Unity messages ------------------------------------------------------------------------------
        public virtual void Awake()
        {
            NetworkLoop.Ensure();
            if (!InitializeSingleton()) return;
        }
        public virtual void Start() { }
        public virtual void OnDestroy() { }

        bool InitializeSingleton()
        {
            if (singleton != null && singleton == this) return true;
            if (dontDestroyOnLoad)
            {
                if (singleton != null)
                {
                    Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                    Destroy(gameObject);
                    return false;
                }
                singleton = this;
                transform.SetParent(null);
                DontDestroyOnLoad(gameObject);
            }
            else singleton = this;
            if (transport == null) transport = GetComponent<Transport>();
            if (authenticator == null) authenticator = GetComponent<NetworkAuthenticator>();
            if (transport == null) Debug.LogError("No Transport on Network Manager...add a transport and assign it.");
            Transport.active = transport;
            return true;
        }

        internal static void ResetStatics()
        {
            singleton = null;
            networkSceneName = "";
            startPositions.Clear();
            loadingSceneAsync = null;
        }

        // ---- start ---------------------------------------------------------------------------------------
        public void StartServer()
        {
            if (NetworkServer.active) { Debug.LogWarning("Server already started."); return; }
            mode = NetworkManagerMode.ServerOnly;
            SetupServer();
            OnStartServer();
            if (IsServerOnlineSceneChangeNeeded()) ServerChangeScene(onlineScene);
            else NetworkServer.SpawnObjects();
        }

        public void StartClient()
        {
            if (NetworkClient.active) { Debug.LogWarning("Client already started."); return; }
            mode = NetworkServer.active ? NetworkManagerMode.Host : NetworkManagerMode.ClientOnly;
            SetupClient();
            if (string.IsNullOrWhiteSpace(networkAddress)) { Debug.LogError("Must set the Network Address field in the manager"); return; }
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        public void StartClient(Uri uri)
        {
            if (NetworkClient.active) { Debug.LogWarning("Client already started."); return; }
            mode = NetworkServer.active ? NetworkManagerMode.Host : NetworkManagerMode.ClientOnly;
            SetupClient();
            networkAddress = uri.Host;
            NetworkClient.Connect(uri);
            OnStartClient();
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active) { Debug.LogWarning("Server or Client already started."); return; }
            mode = NetworkManagerMode.Host;
            SetupServer();
            OnStartHost();
            if (IsServerOnlineSceneChangeNeeded())
            {
                _finishStartHostPending = true;
                ServerChangeScene(onlineScene);
            }
            else FinishStartHost();
        }

        void FinishStartHost()
        {
            OnStartServer();
            NetworkServer.SpawnObjects();
            SetupClient();
            NetworkClient.ConnectHost();
            OnStartClient();
        }

        void SetupServer()
        {
            InitializeSingleton();
            if (runInBackground) Application.runInBackground = true;
            if (authenticator != null)
            {
                authenticator.OnStartServer();
                authenticator.OnServerAuthenticated.AddListener(OnServerAuthenticatedInternal);
            }
            NetworkServer.Listen(maxConnections);
            NetworkServer.OnConnectedEvent = OnServerConnectInternal;
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.RegisterHandler<AddPlayerMessage>(OnServerAddPlayerInternal);
            NetworkServer.ReplaceHandler<ReadyMessage>(OnServerReadyMessageInternal);
        }

        void SetupClient()
        {
            InitializeSingleton();
            if (runInBackground) Application.runInBackground = true;
            if (authenticator != null)
            {
                authenticator.OnStartClient();
                authenticator.OnClientAuthenticated.AddListener(OnClientAuthenticatedInternal);
            }
            NetworkClient.OnConnectedEvent = OnClientConnectInternal;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnectInternal;
            NetworkClient.RegisterHandler<NotReadyMessage>(OnClientNotReadyMessageInternal);
            NetworkClient.RegisterHandler<SceneMessage>(OnClientSceneInternal, false);
            if (playerPrefab != null) NetworkClient.RegisterPrefab(playerPrefab);
            foreach (var prefab in spawnPrefabs) if (prefab != null) NetworkClient.RegisterPrefab(prefab);
        }

        bool IsServerOnlineSceneChangeNeeded() =>
            !string.IsNullOrWhiteSpace(onlineScene) && !IsSceneActive(onlineScene) && onlineScene != offlineScene;

        static bool IsSceneActive(string scene)
        {
            var active = SceneManager.GetActiveScene();
            return active.path == scene || active.name == scene;
        }

        // ---- stop ----------------------------------------------------------------------------------------
        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated.RemoveListener(OnServerAuthenticatedInternal);
                authenticator.OnStopServer();
            }
            // Leave DontDestroyOnLoad before going to the offline scene, so that scene's own manager takes over.
            if (transform.root.gameObject._dontDestroy && !string.IsNullOrWhiteSpace(offlineScene) && !IsSceneActive(offlineScene))
            {
                transform.root.gameObject._dontDestroy = false;
                transform.root.gameObject._sceneHandle = SceneManager.GetActiveScene().handle;
            }
            OnStopServer();
            NetworkServer.Shutdown();
            mode = NetworkManagerMode.Offline;
            if (!string.IsNullOrWhiteSpace(offlineScene)) ServerChangeScene(offlineScene);
            networkSceneName = "";
        }

        public void StopClient()
        {
            if (mode == NetworkManagerMode.Offline) return;
            NetworkClient.Disconnect();
        }

        // ---- server flow ---------------------------------------------------------------------------------
        void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            if (authenticator != null) authenticator.OnServerAuthenticate(conn);
            else OnServerAuthenticatedInternal(conn);
        }

        void OnServerAuthenticatedInternal(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            if (!(conn is LocalConnectionToClient) && !string.IsNullOrEmpty(networkSceneName) && networkSceneName != offlineScene)
                conn.Send(new SceneMessage { sceneName = networkSceneName });
            OnServerConnect(conn);
        }

        void OnServerReadyMessageInternal(NetworkConnectionToClient conn, ReadyMessage msg) => OnServerReady(conn);

        void OnServerAddPlayerInternal(NetworkConnectionToClient conn, AddPlayerMessage msg)
        {
            if (autoCreatePlayer && playerPrefab == null) { Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object."); return; }
            if (autoCreatePlayer && playerPrefab.GetComponent<NetworkIdentity>() == null) { Debug.LogError("The PlayerPrefab does not have a NetworkIdentity. Please add a NetworkIdentity to the player prefab."); return; }
            if (conn.identity != null) { Debug.LogError("There is already a player for this connection."); return; }
            OnServerAddPlayer(conn);
        }

        // ---- client flow ---------------------------------------------------------------------------------
        void OnClientConnectInternal()
        {
            if (authenticator != null) authenticator.OnClientAuthenticate();
            else OnClientAuthenticatedInternal();
        }

        void OnClientAuthenticatedInternal()
        {
            if (NetworkClient.connection != null) NetworkClient.connection.isAuthenticated = true;
            clientLoadedScene = !(string.IsNullOrWhiteSpace(onlineScene) || onlineScene == offlineScene || IsSceneActive(onlineScene));
            OnClientConnect();
        }

        void OnClientDisconnectInternal()
        {
            if (mode == NetworkManagerMode.ServerOnly || mode == NetworkManagerMode.Offline) return;
            OnClientDisconnect();
            if (authenticator != null)
            {
                authenticator.OnClientAuthenticated.RemoveListener(OnClientAuthenticatedInternal);
                authenticator.OnStopClient();
            }
            mode = mode == NetworkManagerMode.Host ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
            OnStopClient();
            NetworkClient.Shutdown();
            if (mode == NetworkManagerMode.Offline)
            {
                if (!string.IsNullOrWhiteSpace(offlineScene) && !IsSceneActive(offlineScene) && loadingSceneAsync == null && !NetworkServer.active)
                    ClientChangeScene(offlineScene, SceneOperation.Normal);
                networkSceneName = "";
            }
        }

        void OnClientNotReadyMessageInternal(NotReadyMessage msg)
        {
            NetworkClient.ready = false;
            if (NetworkClient.connection != null) NetworkClient.connection.isReady = false;
            OnClientNotReady();
        }

        void OnClientSceneInternal(SceneMessage msg)
        {
            if (NetworkClient.isConnected) ClientChangeScene(msg.sceneName, msg.sceneOperation, msg.customHandling);
        }

        // ---- scenes --------------------------------------------------------------------------------------
        public virtual void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrWhiteSpace(newSceneName)) { Debug.LogError("ServerChangeScene empty scene name"); return; }
            if (NetworkServer.isLoadingScene && newSceneName == networkSceneName) { Debug.LogError($"Scene change is already in progress for {newSceneName}"); return; }
            if (NetworkServer.active) NetworkServer.SetAllClientsNotReady();
            networkSceneName = newSceneName;
            OnServerChangeScene(newSceneName);
            NetworkServer.isLoadingScene = true;
            LoadScene(newSceneName);
            if (NetworkServer.active) NetworkServer.SendToAll(new SceneMessage { sceneName = newSceneName });
            startPositions.Clear();
        }

        void ClientChangeScene(string newSceneName, SceneOperation sceneOperation = SceneOperation.Normal, bool customHandling = false)
        {
            if (string.IsNullOrWhiteSpace(newSceneName)) { Debug.LogError("ClientChangeScene empty scene name"); return; }
            OnClientChangeScene(newSceneName, sceneOperation, customHandling);
            // The server of this process loads the scene; its client follows it.
            if (NetworkServer.active) return;
            NetworkClient.isLoadingScene = true;
            _clientSceneOperation = sceneOperation;
            if (customHandling) return;
            switch (sceneOperation)
            {
                case SceneOperation.Normal: LoadScene(newSceneName); networkSceneName = newSceneName; break;
                case SceneOperation.LoadAdditive: LoadScene(newSceneName, LoadSceneMode.Additive); break;
                case SceneOperation.UnloadAdditive:
                    loadingSceneAsync = SceneManager.UnloadSceneAsync(SceneName(newSceneName));
                    // The handle is dropped and FinishLoadScene runs at once, before the unload
                    // completes. Mirror waits for the unload operation to finish before it treats
                    // the scene change as done.
                    loadingSceneAsync = null;
                    FinishLoadScene();
                    break;
            }
        }

        /// <summary>
        /// Only the file name without its extension reaches SceneManager, so a scene path and a
        /// bare scene name load the same scene. Mirror passes the string unchanged.
        /// </summary>
        static string SceneName(string scene) => Path.GetFileNameWithoutExtension(scene);

        void LoadScene(string scene, LoadSceneMode loadMode = LoadSceneMode.Single)
        {
            var op = SceneManager.LoadSceneAsync(SceneName(scene), loadMode);
            loadingSceneAsync = op;
            op.completed += _ =>
            {
                if (loadingSceneAsync != op) return;
                loadingSceneAsync = null;
                if (this == null) { NetworkServer.isLoadingScene = false; NetworkClient.isLoadingScene = false; return; }
                FinishLoadScene();
            };
        }

        void FinishLoadScene()
        {
            NetworkClient.Flush();
            NetworkServer.isLoadingScene = false;
            NetworkClient.isLoadingScene = false;
            if (mode == NetworkManagerMode.Host)
            {
                if (_finishStartHostPending)
                {
                    _finishStartHostPending = false;
                    FinishStartHost();
                    OnServerSceneChanged(networkSceneName);
                }
                else
                {
                    NetworkServer.SpawnObjects();
                    OnServerSceneChanged(networkSceneName);
                    if (NetworkClient.isConnected) OnClientSceneChanged();
                }
            }
            else if (mode == NetworkManagerMode.ServerOnly)
            {
                NetworkServer.SpawnObjects();
                OnServerSceneChanged(networkSceneName);
            }
            else if (mode == NetworkManagerMode.ClientOnly)
            {
                if (NetworkClient.isConnected) OnClientSceneChanged();
            }
        }

        // ---- start positions -----------------------------------------------------------------------------
        public virtual Transform GetStartPosition()
        {
            startPositions.RemoveAll(t => t == null);
            if (startPositions.Count == 0) return null;
            // This always picks a start position at random. Mirror also offers round-robin
            // selection through its playerSpawnMethod setting, which this stub does not have.
            return startPositions[UnityEngine.Random.Range(0, startPositions.Count)];
        }

        // ---- virtual callbacks ---------------------------------------------------------------------------
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartHost() { }
        public virtual void OnStopHost() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);
        public virtual void OnServerReady(NetworkConnectionToClient conn)
        {
            NetworkServer.SetClientReady(conn);
        }
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            Transform start = GetStartPosition();
            GameObject player = start != null ? Instantiate(playerPrefab, start.position, start.rotation) : Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }
        public virtual void OnServerChangeScene(string newSceneName) { }
        public virtual void OnServerSceneChanged(string sceneName) { }

        public virtual void OnClientConnect()
        {
            if (!clientLoadedScene)
            {
                if (!NetworkClient.ready) NetworkClient.Ready();
                if (autoCreatePlayer) NetworkClient.AddPlayer();
            }
        }
        public virtual void OnClientDisconnect()
        {
            if (mode == NetworkManagerMode.Offline) return;
            StopClient();
        }
        public virtual void OnClientNotReady() { }
        public virtual void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling) { }
        public virtual void OnClientSceneChanged()
        {
            if (NetworkClient.connection == null || !NetworkClient.connection.isAuthenticated) return;
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (_clientSceneOperation == SceneOperation.Normal && autoCreatePlayer && NetworkClient.localPlayer == null)
                NetworkClient.AddPlayer();
        }
    }
}
