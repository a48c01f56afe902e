// Builds scene objects as the Unity player would load them; see Scenes.cs.
// The network rig every menu scene holds (minimal form; helper areaC1 takes this file over): the
// NetworkManager the code reaches through NetworkManager.singleton, with its matchmaking service holding
// the OnlineConfig, the game-server launcher and the ticket authenticator. Mirror keeps the first one
// across scene loads and destroys a later duplicate.
using Mirror;
using UnityEngine;

public static partial class NetworkRig
{
    public static GameObject Build(OnlineConfig config)
    {
        var go = new GameObject("NetworkManager");
        go.AddComponent<KcpTransport>();
        go.AddComponent<MirrorTicketAuthenticator>();
        go.AddComponent<JDNetworkManager>();
        Serialized.Set(go.AddComponent<MatchmakingService>(), "config", config);
        go.AddComponent<GameServerLauncher>();
        return go;
    }
}
