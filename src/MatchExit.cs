using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class MatchExit
{
    public const string HomeScene = "Home";

    public static bool InProgress { get; private set; }

    static GameMode? _pendingRequeue;

    // Editor play mode keeps static fields across play sessions by default.
    // Without this, exiting during one session leaves InProgress true, and the
    // next match's end screen silently does nothing.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOnPlay()
    {
        InProgress = false;
        _pendingRequeue = null;

        // The flag is also cleared whenever the active scene changes.
        SceneManager.activeSceneChanged -= HandleSceneChanged;
        SceneManager.activeSceneChanged += HandleSceneChanged;
    }

    static void HandleSceneChanged(Scene _, Scene __) => InProgress = false;

    // Home by default. Detaches from the server first; a matchmaking service
    // handles the way home itself, otherwise the loading overlay loads the
    // given scene.
    public static void Leave(string homeSceneName = HomeScene)
    {
        // Guards against a double press. Only a scene change or a new play session clears the
        // flag.
        if (InProgress) return;
        InProgress = true;

        // Fire and forget. The coins are banked before the network shuts down, and the scene load
        // does not wait for them.
        MatchCoinsService.BankAsync();

        // Solo World skips network teardown and goes straight to the scene load.
        if (GlobalScript.CurrentGameMode != GameMode.SoloWorld)
        {
            NetworkManager manager = NetworkManager.singleton;
            if (manager != null)
            {
                MatchmakingService service = manager.GetComponent<MatchmakingService>();
                if (service != null)
                {
                    service.QuitToHome();
                    // The matchmaking service takes care of the scene load, so the loading overlay
                    // is not used here.
                    return;
                }
                else if (NetworkServer.active && NetworkClient.isConnected)
                    manager.StopHost();
                else if (NetworkClient.isConnected || NetworkClient.active)
                    manager.StopClient();
                else if (NetworkServer.active)
                    manager.StopServer();
            }
        }

        LoadingOverlay.Instance?.LoadScene(homeSceneName, LoadingOverlay.Reason.ReturnHome);
    }

    // An offline mode reloads its scene in place; an online mode goes home
    // and leaves a request for a new match there.
    public static void Requeue()
    {
        if (InProgress) return;

        GameMode mode = GlobalScript.CurrentGameMode;

        if (!mode.IsOnline())
        {
            InProgress = true;
            MatchCoinsService.BankAsync();

            LoadingOverlay.Instance?.LoadScene(
                SceneManager.GetActiveScene().name, LoadingOverlay.Reason.Solo);
            return;
        }

        // Set before Leave so the home scene finds the request when it loads.
        _pendingRequeue = mode;
        Leave(HomeScene);
    }

    // Consumed once by the home scene, which then files a ticket as if the
    // player had pressed Quick Play there.
    public static bool TakePendingRequeue(out GameMode mode)
    {
        // With no request, mode is the enum's default value, and the method returns false.
        mode = _pendingRequeue.GetValueOrDefault();

        bool requested = _pendingRequeue != null;
        _pendingRequeue = null;
        return requested;
    }
}
