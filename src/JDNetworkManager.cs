using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Game-server NetworkManager for Just Drop.
///
/// The server spawns each authenticated connection at its matchmade team's spawn
/// point. The client half shows a loading cover during scene switches and asks for
/// a player once it has landed in the match scene.
/// </summary>
public class JDNetworkManager : NetworkManager
{
    /// <summary>
    /// Fired on the server once a connection's player object has been spawned,
    /// with the connection and its team.
    /// </summary>
    public static event System.Action<NetworkConnectionToClient, int> OnPlayerSpawned;

    /// <summary>
    /// Scene the game server idles in between matches. Never pushed to clients.
    /// </summary>
    [Tooltip("Scene the game server idles in between matches. Never pushed to clients.")]
    public string lobbySceneName = "Home";

    /// <summary>
    /// Picks a spawn for the connection's team and slot. The fallback order is:
    ///
    ///   1. the exact (team, slot) spawn point
    ///   2. another slot on the same team
    ///   3. the team's n-th spawn point in team/slot order
    ///   4. Mirror's start positions
    ///   5. nothing, logged as an error
    /// </summary>
    private Transform ResolveSpawn(int team, int slot)
    {
        // An exact match on both team and slot wins; seats sharing a team without their own point
        // fall through to the next step.
        Transform exact = TeamSpawnPoint.Find(team, slot);
        if (exact != null)
        {
            return exact;
        }

        // Several players can land on the same point here, since slots on the team are not checked
        // for occupancy.
        Transform otherSlot = TeamSpawnPoint.AnyForTeam(team);
        if (otherSlot != null)
        {
            Debug.LogWarning($"JDNetworkManager: no spawn for team {team} slot {slot}; " +
                "using another slot on the same team.");
            return otherSlot;
        }

        Transform nth = TeamSpawnPoint.Nth(team);
        if (nth != null)
        {
            // The message prints the team number as the spawn index, so team 2 reports spawn #2.
            Debug.LogWarning($"JDNetworkManager: no TeamSpawnPoint for team {team}; using spawn " +
                $"#{team} in team/slot order. Add a TeamSpawnPoint with teamId {team} " +
                "to place this seat deliberately.");
            return nth;
        }

        // GetStartPosition follows Mirror's playerSpawnMethod, so this may be random or
        // round-robin rather than a fixed order.
        if (startPositions.Count > 0)
        {
            Debug.LogWarning($"JDNetworkManager: no TeamSpawnPoint for team {team}; " +
                "falling back to Mirror start positions.");
            return GetStartPosition();
        }

        Debug.LogError("JDNetworkManager: no spawn points at all; spawning at the origin.");
        // Null makes OnServerAddPlayer instantiate at the prefab's own position instead.
        return null;
    }

    /// <summary>
    /// Server: spawns the player at the spawn for the ticket's team and slot.
    /// </summary>
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // Team 0 slot 0 is the default for a connection without a ticket identity, so it competes
        // with a real team-0 seat.
        int team = 0;
        int slot = 0;

        // The identity is keyed by connectionId and is removed in OnServerDisconnect, so it only
        // exists while the connection is alive.
        if (MirrorTicketAuthenticator.Authed.TryGetValue(conn.connectionId, out MirrorTicketAuthenticator.AuthedPlayer identity))
        {
            team = identity.Team;
            slot = identity.Slot;
        }
        else
        {
            // Shouldn't happen with authentication enabled — kept as a loud fallback
            // so a misrouted connection is visible rather than silently on team 0.
            Debug.LogWarning($"JDNetworkManager: connection {conn.connectionId} has no ticket " +
                "identity; spawning at the default position.");
        }

        Transform spawn = ResolveSpawn(team, slot);
        GameObject player = spawn != null
            ? Instantiate(playerPrefab, spawn.position, spawn.rotation)
            : Instantiate(playerPrefab);

        // The name carries team and slot, e.g. "Player [T1:2]", so seats can be told apart in the
        // hierarchy.
        player.name = $"{playerPrefab.name} [T{team}:{slot}]";
        // The player must be added for the connection before the event fires, so listeners see a
        // spawned object with an owner.
        NetworkServer.AddPlayerForConnection(conn, player);

        OnPlayerSpawned?.Invoke(conn, team);
    }

    /// <summary>
    /// Server: once back in the lobby scene, clears the network scene name so no
    /// scene is pushed to clients that connect later.
    /// </summary>
    public override void OnServerSceneChanged(string sceneName)
    {
        // The base call runs first so Mirror finishes its own scene bookkeeping before the name is
        // cleared here.
        base.OnServerSceneChanged(sceneName);

        if (sceneName == lobbySceneName)
        {
            // An empty networkSceneName keeps Mirror from sending a scene message to clients that
            // connect while the server idles.
            NetworkManager.networkSceneName = string.Empty;
            Debug.Log("JDNetworkManager: back in the lobby scene; no scene will be pushed to new clients.");
        }
    }

    /// <summary>
    /// Server: a client dropped. The match lifecycle handles it first, then its
    /// ticket identity is removed and the chat recounts who is online.
    /// </summary>
    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // The lifecycle runs before the identity is removed, so it can still read the dropping
        // player's team and slot.
        MatchLifecycle.Instance?.HandleDisconnect(conn);
        MirrorTicketAuthenticator.Authed.Remove(conn.connectionId);

        if (MatchChat.Instance != null)
        {
            // After the removal above, so the dropping player is no longer counted.
            MatchChat.Instance.RecountOnline();
        }

        // The base call destroys the player's objects, so it comes last, after everything that may
        // still need them.
        base.OnServerDisconnect(conn);
    }

    /// <summary>
    /// Client: the socket to the game server is open. Game-server builds pass
    /// straight through; a client tells its matchmaking service.
    /// </summary>
    public override void OnClientConnect()
    {
        base.OnClientConnect();

        // A game server build also runs client callbacks, but it has no matchmaking service to
        // notify.
        if (GameServerBootstrap.IsGameServer) return;

        GetComponent<MatchmakingService>()?.HandleGameServerConnected();
    }

    /// <summary>
    /// Client: a server-driven scene switch is starting. A normal switch shows the
    /// loading cover and lets it track the Mirror scene load.
    /// </summary>
    public override void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
    {
        base.OnClientChangeScene(newSceneName, sceneOperation, customHandling);

        // With customHandling the caller loads the scene itself, so no cover is tied to Mirror's
        // load here.
        if (GameServerBootstrap.IsGameServer || customHandling) return;

        // Only a normal scene switch begins a load worth covering.
        if (sceneOperation != SceneOperation.Normal) return;

        // Comparing against offlineScene decides whether the cover reads as returning home or as a
        // match starting.
        bool enteringOffline = (newSceneName == offlineScene);
        LoadingOverlay overlay = LoadingOverlay.Instance;
        if (overlay == null) return;

        overlay.Show(enteringOffline
            ? LoadingOverlay.Reason.ReturnHome
            : LoadingOverlay.Reason.MatchStarting);

        overlay.TrackMirrorSceneLoad(enteringOffline);
    }

    /// <summary>
    /// Client: a scene load has fully finished. Completes the loading cover, and
    /// when the client has landed in the match scene without a local player,
    /// readies the connection and asks for one.
    /// </summary>
    public override void OnClientSceneChanged()
    {
        base.OnClientSceneChanged();

        if (GameServerBootstrap.IsGameServer) return;

        // Exists is checked instead of Instance, which keeps a missing cover from being touched
        // here.
        if (LoadingOverlay.Exists)
        {
            LoadingOverlay.Instance.Complete();
        }

        // A player already present means no new request, so a repeat scene change never spawns
        // twice.
        if (NetworkClient.localPlayer != null) return;
        // AddPlayer before authentication finishes would be refused, so only authenticated
        // connections ask.
        if (NetworkClient.connection == null || !NetworkClient.connection.isAuthenticated) return;

        string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        if (!IsMatchScene(sceneName)) return;

        // Mirror needs the connection marked ready before it accepts AddPlayer; Ready is skipped
        // when it is already set.
        if (!NetworkClient.ready) NetworkClient.Ready();
        NetworkClient.AddPlayer();
        Debug.Log($"JDNetworkManager: requested player spawn in '{sceneName}'.");
    }

    /// <summary>
    /// True when <paramref name="sceneName"/> is the match scene — the assignment's
    /// scene when there is one, otherwise the configured online scene's own
    /// file name.
    /// </summary>
    private bool IsMatchScene(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName)) return false;

        string assigned = GetComponent<MatchmakingService>()?.Assignment?.scene;
        // The assignment's scene takes priority over the configured online scene; with one set,
        // onlineScene is never consulted.
        if (!string.IsNullOrEmpty(assigned)) return sceneName == assigned;

        return !string.IsNullOrEmpty(onlineScene)
            && sceneName == System.IO.Path.GetFileNameWithoutExtension(onlineScene);
    }

    /// <summary>
    /// Client: the socket to the game server closed. A client tells its
    /// matchmaking service.
    /// </summary>
    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();

        if (GameServerBootstrap.IsGameServer) return;

        GetComponent<MatchmakingService>()?.HandleGameServerDisconnected();
    }
}
