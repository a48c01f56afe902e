using System;
using System.Collections;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Server-to-server calls from the game server to Nakama's runtime RPCs, authorised with the
/// runtime HTTP key rather than a player session: <c>POST /v2/rpc/{id}?http_key=…&amp;unwrap</c>
/// with the payload as the raw JSON body, the reply being the RPC's own JSON. The URL and key
/// come from the command line (<see cref="GameServerBootstrap"/>), else from the OnlineConfig the
/// scene's MatchmakingService holds.
/// </summary>
public class NakamaServerApi
{
    private const int TimeoutSeconds = 10;

    private static NakamaServerApi _instance;
    public static NakamaServerApi Instance => _instance ??= new NakamaServerApi();

    private NakamaServerApi() { }

    public bool IsConfigured => !string.IsNullOrEmpty(BaseUrl) && !string.IsNullOrEmpty(HttpKey);

    public string BaseUrl
    {
        get
        {
            if (!string.IsNullOrEmpty(GameServerBootstrap.NakamaUrl)) return GameServerBootstrap.NakamaUrl;
            OnlineConfig config = Config;
            return config != null && !string.IsNullOrEmpty(config.nakamaHost)
                ? $"{config.nakamaScheme}://{config.nakamaHost}:{config.nakamaPort}"
                : null;
        }
    }

    public string HttpKey
    {
        get
        {
            if (!string.IsNullOrEmpty(GameServerBootstrap.NakamaHttpKey)) return GameServerBootstrap.NakamaHttpKey;
            return Config?.nakamaHttpKey;
        }
    }

    private static OnlineConfig Config
    {
        get
        {
            MatchmakingService service =
                NetworkManager.singleton != null ? NetworkManager.singleton.GetComponent<MatchmakingService>() : null;
            return service != null ? service.Config : null;
        }
    }

    /// <summary>
    /// Calls RPC <paramref name="id"/> with <paramref name="json"/>; <paramref name="done"/> gets
    /// (true, the reply) or (false, what went wrong). Run it as a coroutine.
    /// </summary>
    public IEnumerator Rpc(string id, string json, Action<bool, string> done)
    {
        if (!IsConfigured)
        {
            done?.Invoke(false, "Nakama server API is not configured.");
            yield break;
        }

        string url = BaseUrl + "/v2/rpc/" + UnityWebRequest.EscapeURL(id)
                   + "?http_key=" + UnityWebRequest.EscapeURL(HttpKey) + "&unwrap";

        using (var request = new UnityWebRequest(url, "POST"))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(json) ? "{}" : json));
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Accept", "application/json");
            request.timeout = TimeoutSeconds;

            yield return request.SendWebRequest();

            string body = request.downloadHandler.text ?? string.Empty;
            if (request.result == UnityWebRequest.Result.Success && request.responseCode >= 200 && request.responseCode < 300)
            {
                done?.Invoke(true, body);
            }
            else
            {
                string why = request.result == UnityWebRequest.Result.ProtocolError
                    ? $"HTTP {request.responseCode}: {body}"
                    : request.error ?? "request failed";
                done?.Invoke(false, why);
            }
        }
    }
}
