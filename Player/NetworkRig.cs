// Builds scene objects as the Unity player would load them; see Scenes.cs.
// The network rig the Home scene holds: the NetworkManager (JDNetworkManager) the code reaches through
// NetworkManager.singleton, on the KCP transport, with the ticket authenticator, the runner prefab as its
// player, the match map as its online scene, the matchmaking service holding the OnlineConfig and the
// game-server launcher. Mirror keeps the first one across scene loads and destroys a later duplicate.
// A dedicated game server (GameServerBootstrap) starts its server on this same rig.
// BuildLan: the LAN rig (NetworkDiscoveryButtons' host/find/join): the same manager without the ticket
// authenticator — LAN players hold no Nakama ticket — with LAN discovery and its server list.
using kcp2k;
using Mirror;
using Mirror.Discovery;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class NetworkRig
{
    /// <summary>The scene a match is played in (the backend's assignments name it too).</summary>
    public const string MatchSceneName = "Map_2";

    public static GameObject Build(OnlineConfig config)
    {
        var go = new GameObject("NetworkManager");
        var manager = Manager(go);
        var auth = go.AddComponent<MirrorTicketAuthenticator>();
        manager.authenticator = auth;
        // JDNetworkManager asks for the player itself once the client lands in the match scene.
        manager.autoCreatePlayer = false;
        Serialized.Set(go.AddComponent<MatchmakingService>(), "config", config);
        go.AddComponent<GameServerLauncher>();
        return go;
    }

    public static GameObject BuildLan()
    {
        var go = new GameObject("LanNetworkManager");
        var manager = Manager(go);
        var discovery = go.AddComponent<NetworkDiscovery>();
        discovery.transport = manager.transport;

        // The LAN panel: its buttons call NetworkDiscoveryButtons' public methods; found servers list under it.
        var canvas = new GameObject("LanPanel");
        canvas.transform.SetParent(go.transform, false);
        canvas.AddComponent<Canvas>();
        var buttons = go.AddComponent<NetworkDiscoveryButtons>();
        buttons.networkDiscovery = discovery;
        Button(canvas.transform, "LanHost", "Host").onClick.AddListener(buttons.StartHost);
        Button(canvas.transform, "LanServer", "Server").onClick.AddListener(buttons.StartServer);
        Button(canvas.transform, "LanFind", "Find").onClick.AddListener(buttons.FindServers);
        Button(canvas.transform, "LanJoin", "Join").onClick.AddListener(buttons.ConnectToFirstDiscovered);
        Button(canvas.transform, "LanStop", "Stop").onClick.AddListener(buttons.Stop);
        var list = new GameObject("LanServers", typeof(RectTransform));
        list.transform.SetParent(canvas.transform, false);
        buttons.serverListContent = list.transform;
        using (EngineLoop.BuildPrefab(out var prefab, "LanServerButton"))
        {
            prefab.AddComponent<RectTransform>();
            prefab.AddComponent<Button>();
            var label = new GameObject("Label");
            label.transform.SetParent(prefab.transform, false);
            label.AddComponent<TextMeshProUGUI>();
            buttons.serverButtonPrefab = prefab;
        }

        // Shows the LAN panel until the local runner joins, and again when it leaves.
        var joined = go.AddComponent<LocalPlayerJoinedEvents>();
        joined.OnLocalPlayerJoined = new UnityEngine.Events.UnityEvent();
        joined.OnLocalPlayerLeft = new UnityEngine.Events.UnityEvent();
        joined.OnLocalPlayerJoined.AddListener(() => canvas.SetActive(false));
        joined.OnLocalPlayerLeft.AddListener(() => canvas.SetActive(true));
        return go;
    }

    static JDNetworkManager Manager(GameObject go)
    {
        var transport = go.AddComponent<KcpTransport>();
        var manager = go.AddComponent<JDNetworkManager>();
        manager.transport = transport;
        manager.playerPrefab = PlayerPrefab.Get();
        manager.onlineScene = MatchSceneName;
        return manager;
    }

    static Button Button(Transform parent, string name, string text)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var button = go.AddComponent<Button>();
        var label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(go.transform, false);
        label.AddComponent<TextMeshProUGUI>().text = text;
        return button;
    }
}
