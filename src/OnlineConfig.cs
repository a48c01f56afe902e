using UnityEngine;

/// <summary>
/// Where the game's servers are and how online play behaves. One asset, held by the scene's
/// MatchmakingService (reached through the NetworkManager) and handed to LaravelApi, AuthFlow and
/// NakamaConnection.
/// </summary>
[CreateAssetMenu(menuName = "Online/Online Config", fileName = "OnlineConfig")]
public class OnlineConfig : ScriptableObject
{
    [Header("Laravel REST backend")]
    [Tooltip("Sign-in, profile, wallet, store and progression go through the REST backend.")]
    public bool enableLaravel;
    [Tooltip("Base URL of the REST API, e.g. http://127.0.0.1:8080/api")]
    public string laravelBaseUrl;

    [Header("Nakama")]
    public string nakamaScheme;
    public string nakamaHost;
    public int nakamaPort;
    [Tooltip("The Nakama server key clients authenticate with.")]
    public string nakamaServerKey;
    [Tooltip("The Nakama runtime HTTP key the game server uses for server-to-server RPCs.")]
    public string nakamaHttpKey;

    [Header("Match flow")]
    public bool enableTextChat;
    [Min(1f)] public float matchmakingTimeoutSeconds;
    [Min(1f)] public float matchReadyTimeoutSeconds;
    [Min(0f)] public float matchIntroSeconds;
}
