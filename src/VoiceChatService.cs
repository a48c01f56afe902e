using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The per-match voice channel.
///
/// A persistent singleton. Joining, leaving, scoping and muting are inert in this build:
/// they complete at once and change nothing, so the service reports itself as neither
/// connected nor available.
/// </summary>
public class VoiceChatService : MonoBehaviour
{
    public static VoiceChatService Instance { get; private set; }

    /// <summary>Fires on join, leave, and mute state changes — the lobby label repaints here.</summary>
    public static event Action StateChanged;

    string _channelName;
    string _matchId;
    int _team;
    bool _teamScope;     // the room's active voice scope

    public bool IsConnected { get; private set; }
    public bool IsAvailable { get; private set; }
    /// <summary>
    /// Starts muted; nothing in this build ever changes it.
    /// </summary>
    public bool IsMuted { get; private set; } = true;
    public string ChannelName => _channelName;

    /// <summary>
    /// Creates the service as a persistent object if none exists yet.
    /// </summary>
    public static void EnsureExists()
    {
        if (Instance != null)
        {
            return;
        }

        var go = new GameObject("VoiceChatService");
        // Awake already marks the object persistent; this also covers the time before Awake runs.
        DontDestroyOnLoad(go);
        go.AddComponent<VoiceChatService>();
    }

    void Awake()
    {
        // A second copy, such as one placed in a loaded scene, destroys itself so that only one
        // instance lives.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        // Whichever copy wakes first becomes the instance and the later ones remove themselves.
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    static void RaiseStateChanged() => StateChanged?.Invoke();

    /// <summary>Joins the voice room of one team of one match. Inert in this build.</summary>
    public Task JoinForMatchAsync(string matchId, int team)     => Task.CompletedTask;
    /// <summary>Leaves the current voice room. Inert in this build.</summary>
    public Task LeaveAsync()                                    => Task.CompletedTask;
    /// <summary>Switches between team-only and everyone. Inert in this build.</summary>
    public Task SetScopeAsync(bool teamOnly)                     => Task.CompletedTask;

    /// <summary>Sets the microphone mute. Inert in this build.</summary>
    public void SetMuted(bool muted)                            { }
    /// <summary>Toggles the microphone mute. Inert in this build.</summary>
    public void ToggleMute()                                    { }

    /// <summary>The relay channel id for one team of one match. Exactly one room.</summary>
    public static string ChannelFor(string matchId, int team) => $"jd-{matchId}-t{team}";

    /// <summary>The relay channel id for a whole match.</summary>
    public static string ChannelFor(string matchId)           => $"jd-{matchId}";
}
