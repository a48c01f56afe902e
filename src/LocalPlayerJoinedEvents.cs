using Mirror;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Re-broadcasts the static local-player start/stop events as inspector-wired UnityEvents on this
/// object.
/// </summary>
public class LocalPlayerJoinedEvents : MonoBehaviour
{
    [Tooltip("Invoked on the local client when the local player has spawned and is controllable (joined the match). Wire this to hide the Network Discovery UI.")]
    public UnityEvent OnLocalPlayerJoined;

    [Tooltip("Invoked when the local player is despawned or disconnected. Wire this to show the Network Discovery UI again.")]
    public UnityEvent OnLocalPlayerLeft;

    /// <summary>
    /// Subscribes before the catch-up check so a join raised later is still heard; an
    /// already-spawned player is reported once here.
    /// </summary>
    void OnEnable()
    {
        PlayerNetworkEvents.LocalPlayerStarted += RaiseJoined;
        PlayerNetworkEvents.LocalPlayerStopped += RaiseLeft;

        // If a NetworkManager is already running and the local player has already spawned
        // (e.g. the host, whose player spawns when the scene/server start), fire right away.
        if (NetworkClient.localPlayer != null)
        {
            OnLocalPlayerJoined?.Invoke();
        }
    }

    /// <summary>
    /// Unsubscribes so the static events hold no reference to a disabled or destroyed component.
    /// </summary>
    void OnDisable()
    {
        PlayerNetworkEvents.LocalPlayerStarted -= RaiseJoined;
        PlayerNetworkEvents.LocalPlayerStopped -= RaiseLeft;
    }

    void RaiseJoined()
    {
        OnLocalPlayerJoined?.Invoke();
    }

    void RaiseLeft()
    {
        OnLocalPlayerLeft?.Invoke();
    }
}
