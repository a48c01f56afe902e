using System.Collections.Generic;
using Mirror;
using Mirror.Discovery;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// LAN discovery / host / join controller.
//
// Keeps the scanned servers in a dictionary keyed by server id, raises its own
// event whenever that set changes, can fill a server list with one button per
// server, and exposes plain public methods so the same Find / Host / Connect
// actions can be wired to separate menu and in-game buttons.
[AddComponentMenu("Network/Network Discovery Buttons")]
public class NetworkDiscoveryButtons : MonoBehaviour
{
    [Tooltip("NetworkDiscovery to drive. If empty, it is resolved from this GameObject, the NetworkManager, or the scene at Awake.")]
    public NetworkDiscovery networkDiscovery;

    /// <summary>
    /// Keyed by serverId so a server that answers several discovery requests replaces its own entry
    /// instead of adding a duplicate button.
    /// </summary>
    private readonly Dictionary<long, ServerResponse> discoveredServers = new Dictionary<long, ServerResponse>();

    [Header("Server List UI (optional - auto-populates a scroll view)")]
    [Tooltip("Button prefab instantiated once per discovered server. Should contain a Button plus a Text or TMP_Text somewhere in its hierarchy.")]
    public GameObject serverButtonPrefab;
    [Tooltip("Parent transform the server buttons are instantiated under (e.g. your Scroll View's Content).")]
    public Transform serverListContent;

    [Header("Events")]
    [Tooltip("Raised whenever the discovered-server list changes. Hook additional UI refresh logic here if needed.")]
    public UnityEvent OnServersUpdated;

    private readonly List<GameObject> spawnedServerButtons = new List<GameObject>();

    /// <summary>
    /// Returns a fresh copy each call, so callers can hold it while discovery keeps changing the
    /// dictionary; order follows the dictionary and is not guaranteed to match discovery order.
    /// </summary>
    public IReadOnlyList<ServerResponse> DiscoveredServers => new List<ServerResponse>(discoveredServers.Values);
    public int DiscoveredCount => discoveredServers.Count;

    void Awake()
    {
        ResolveDiscovery();
    }

    /// <summary>
    /// Lookup order is this GameObject, then the NetworkManager's object, then any in the scene; an
    /// inspector-assigned reference always wins and is never replaced.
    /// </summary>
    void ResolveDiscovery()
    {
        if (networkDiscovery != null)
            return;

        networkDiscovery = GetComponent<NetworkDiscovery>();

        if (networkDiscovery == null && NetworkManager.singleton != null)
            networkDiscovery = NetworkManager.singleton.GetComponent<NetworkDiscovery>();

        if (networkDiscovery == null)
            networkDiscovery = FindAnyObjectByType<NetworkDiscovery>();
    }

    void OnEnable()
    {
        // Subscribed in OnEnable and removed in OnDisable so a disabled or destroyed controller
        // stops receiving discovery callbacks and no stale handler is left on the static event.
        NetworkDiscoveryHUD.OnDiscoverServerAction += OnDiscoveredServer;
    }

    void OnDisable()
    {
        NetworkDiscoveryHUD.OnDiscoverServerAction -= OnDiscoveredServer;
    }

    // ---- Public API: wire these straight onto Buttons (UnityEvent-friendly void()) ----

    /// <summary>Clears the server list and starts LAN discovery.</summary>
    public void FindServers()
    {
        if (!Ready()) return;

        // Clearing before StartDiscovery drops servers from an earlier scan, so the list only
        // shows hosts that answer this one.
        discoveredServers.Clear();
        NotifyServersChanged();

        networkDiscovery.StartDiscovery();
    }

    /// <summary>Starts Host Mode (server + local client) and advertises on the LAN.</summary>
    public void StartHost()
    {
        if (!Ready()) return;

        // The host's own list is emptied so buttons from an earlier scan cannot be used to join
        // another server while hosting.
        discoveredServers.Clear();
        NotifyServersChanged();

        NetworkManager.singleton.StartHost();

        // Broadcast presence so other clients can find this host.
        networkDiscovery.AdvertiseServer();
    }

    /// <summary>Starts a dedicated server and advertises it on the LAN. You do NOT play on this instance.</summary>
    public void StartServer()
    {
        if (!Ready()) return;

        discoveredServers.Clear();
        NotifyServersChanged();

        NetworkManager.singleton.StartServer();
        networkDiscovery.AdvertiseServer();
    }

    /// <summary>Stops the server (if hosting), the client, and discovery.</summary>
    public void StopHost()
    {
        if (NetworkManager.singleton != null)
            NetworkManager.singleton.StopHost();

        if (networkDiscovery != null)
            networkDiscovery.StopDiscovery();
    }

    /// <summary>Stops the dedicated server and discovery.</summary>
    public void StopServer()
    {
        if (NetworkManager.singleton != null)
            NetworkManager.singleton.StopServer();

        if (networkDiscovery != null)
            networkDiscovery.StopDiscovery();
    }

    /// <summary>Disconnects the client and cancels discovery, without stopping the server.</summary>
    public void StopClient()
    {
        if (NetworkManager.singleton != null)
            NetworkManager.singleton.StopClient();

        if (networkDiscovery != null)
            networkDiscovery.StopDiscovery();
    }

    /// <summary>
    /// Stops whatever mode is currently active (host, server, or client) and cancels discovery.
    /// Handy as a single "Cancel"/"Back" button regardless of how you got into a lobby.
    /// </summary>
    public void Stop()
    {
        if (NetworkManager.singleton != null)
        {
            // Host is checked first because a host has both the server active and the client
            // connected; testing the client alone first would stop only the local client and leave
            // the server running.
            if (NetworkServer.active && NetworkClient.isConnected)
                NetworkManager.singleton.StopHost();
            else if (NetworkClient.isConnected)
                NetworkManager.singleton.StopClient();
            else if (NetworkServer.active)
                NetworkManager.singleton.StopServer();
        }

        if (networkDiscovery != null)
            networkDiscovery.StopDiscovery();
    }

    // ---- Public API: join a specific server ----

    /// <summary>Joins a specific discovered server. Used internally by the server-list UI, but callable directly.</summary>
    public void Connect(ServerResponse info)
    {
        if (!Ready()) return;

        // Discovery is stopped before joining so broadcasts stop once a server is chosen.
        networkDiscovery.StopDiscovery();
        NetworkManager.singleton.StartClient(info.uri);
    }

    /// <summary>Joins the discovered server with the given id (see <see cref="DiscoveredServers" />).</summary>
    public void ConnectById(long serverId)
    {
        if (discoveredServers.TryGetValue(serverId, out ServerResponse info))
        {
            Connect(info);
        }
        else
        {
            Debug.LogWarning($"[NetworkDiscoveryButtons] No discovered server with id {serverId}.");
        }
    }

    /// <summary>Joins the first discovered server whose IP matches the given string.</summary>
    public void ConnectByAddress(string address)
    {
        foreach (ServerResponse info in discoveredServers.Values)
        {
            if (info.EndPoint != null && info.EndPoint.Address.ToString() == address)
            {
                Connect(info);
                return;
            }
        }
        Debug.LogWarning($"[NetworkDiscoveryButtons] No discovered server at address {address}.");
    }

    /// <summary>Joins whichever server was discovered first - handy for quickmatch.</summary>
    public void ConnectToFirstDiscovered()
    {
        // Takes the first value the dictionary yields, which is not guaranteed to be the earliest
        // discovered server; with an empty list it only logs a warning.
        foreach (ServerResponse info in discoveredServers.Values)
        {
            Connect(info);
            return;
        }
        Debug.LogWarning("[NetworkDiscoveryButtons] No discovered servers to connect to.");
    }

    // ---- Discovery event ----

    /// <summary>
    /// Called through NetworkDiscoveryHUD.OnDiscoverServerAction whenever a server is found.
    /// Servers are added to (or updated in) the internal dictionary keyed by serverId, and
    /// the optional server-list UI is refreshed automatically.
    /// </summary>
    public void OnDiscoveredServer(ServerResponse info)
    {
        // Indexer assignment adds a new server or overwrites a repeat response with the latest
        // data.
        discoveredServers[info.serverId] = info;
        NotifyServersChanged();
    }

    /// <summary>Wipes the current discovered-server list (e.g. when leaving a menu/HUD screen).</summary>
    public void ClearDiscoveredServers()
    {
        discoveredServers.Clear();
        NotifyServersChanged();
    }

    void NotifyServersChanged()
    {
        // The UI is rebuilt before the event fires, so OnServersUpdated listeners see the spawned
        // buttons already in place.
        RefreshServerList();
        OnServersUpdated?.Invoke();
    }

    /// <summary>
    /// Rebuilds the spawned server-list buttons from the current discovered set.
    /// No-op unless both <see cref="serverListContent" /> and <see cref="serverButtonPrefab" /> are assigned.
    /// </summary>
    public void RefreshServerList()
    {
        if (serverListContent == null || serverButtonPrefab == null)
            return;

        // Every change destroys and respawns all buttons; null entries are skipped because the
        // objects may already have been destroyed outside this class.
        for (int i = 0; i < spawnedServerButtons.Count; i++)
        {
            if (spawnedServerButtons[i] != null)
                Destroy(spawnedServerButtons[i]);
        }
        spawnedServerButtons.Clear();

        foreach (ServerResponse info in discoveredServers.Values)
        {
            // Copied to a local so each button's click handler keeps its own server.
            ServerResponse captured = info;
            GameObject buttonObj = Instantiate(serverButtonPrefab, serverListContent);
            // Forced active so a prefab saved inactive, as a hidden template, still shows up.
            buttonObj.SetActive(true);
            spawnedServerButtons.Add(buttonObj);

            // The IP address is the label when an endpoint is known, otherwise the full uri.
            string label = info.EndPoint != null ? info.EndPoint.Address.ToString() : info.uri.ToString();

            // The true argument also searches inactive children; TMP text is preferred and legacy
            // Text is only the fallback.
            TMP_Text tmp = buttonObj.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
            {
                tmp.text = label;
            }
            else
            {
                Text txt = buttonObj.GetComponentInChildren<Text>(true);
                if (txt != null)
                    txt.text = label;
            }

            Button button = buttonObj.GetComponent<Button>();
            if (button == null)
                button = buttonObj.GetComponentInChildren<Button>(true);

            if (button != null)
            {
                // Clears listeners copied from the prefab so a click only runs this Connect.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => Connect(captured));
            }
            else
            {
                Debug.LogWarning("[NetworkDiscoveryButtons] serverButtonPrefab has no Button component.");
            }
        }
    }

    bool Ready()
    {
        if (NetworkManager.singleton == null)
        {
            Debug.LogWarning("[NetworkDiscoveryButtons] NetworkManager.singleton is null. Is a NetworkManager in the scene?");
            return false;
        }

        if (networkDiscovery == null)
        {
            // Resolves again here because the NetworkDiscovery may have been created after Awake
            // ran.
            ResolveDiscovery();
        }

        if (networkDiscovery == null)
        {
            Debug.LogWarning("[NetworkDiscoveryButtons] No NetworkDiscovery assigned or found in the scene.");
            return false;
        }

        return true;
    }
}
