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
    public bool enableLaravel = true;
    [Tooltip("Base URL of the REST API, e.g. http://127.0.0.1:8080/api")]
    public string laravelBaseUrl = "http://127.0.0.1:8080/api";

    [Header("Nakama")]
    public string nakamaScheme = "http";
    public string nakamaHost = "127.0.0.1";
    public int nakamaPort = 7350;
    [Tooltip("The Nakama server key clients authenticate with.")]
    public string nakamaServerKey = "defaultkey";
    [Tooltip("The Nakama runtime HTTP key the game server uses for server-to-server RPCs.")]
    public string nakamaHttpKey = "defaulthttpkey";

    [Header("Match flow")]
    public bool enableTextChat = true;
    [Min(1f)] public float matchmakingTimeoutSeconds = 60f;
    [Min(1f)] public float matchReadyTimeoutSeconds = 20f;
    [Min(0f)] public float matchIntroSeconds = 5f;
}
