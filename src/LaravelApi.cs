/*
 * Sends JSON requests to the REST API over UnityWebRequest and turns every non-success into a
 * LaravelApiException. Configure must run first, because every send checks IsConfigured. The typed
 * helpers serialize bodies with the shared settings and hand off to SendAsync, and only GetAsync
 * goes through SendWithRetryAsync. SendAsync builds the URL, adds the token from LaravelSession,
 * and awaits completion. It then maps transport errors to status 0, sends non-2xx responses
 * through LaravelApiException.FromResponse, and parses success bodies into the requested type.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// JSON client for the Laravel REST API. Sends the signed-in session's bearer
/// token and maps failures to <see cref="LaravelApiException"/>.
/// </summary>
public static class LaravelApi
{
    /// <summary>
    /// Per-request limit in seconds, applied through UnityWebRequest.timeout.
    /// </summary>
    private const int TimeoutSeconds = 10;

    private static string _baseUrl;

    /// <summary>
    /// Used both to serialize request bodies and to parse responses. PascalCase members map to
    /// snake_case keys (HasMore to has_more), and null members are left out.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        NullValueHandling = NullValueHandling.Ignore
    };

    public static bool IsConfigured => !string.IsNullOrEmpty(_baseUrl);

    public static void Configure(OnlineConfig config)
    {
        // Trailing slashes are stripped so the path join in SendAsync yields exactly one slash. A
        // null config or URL leaves the client unconfigured.
        _baseUrl = config != null ? config.laravelBaseUrl?.TrimEnd('/') : null;
    }

    public static Task<T> GetAsync<T>(string path) =>
        SendWithRetryAsync<T>("GET", path, null);

    public static Task<TRes> PostAsync<TReq, TRes>(string path, TReq body) =>
        SendAsync<TRes>("POST", path, JsonConvert.SerializeObject(body, JsonSettings));

    /// <summary>
    /// Sends an empty JSON object so the request still carries a body and the JSON Content-Type
    /// header.
    /// </summary>
    public static Task<TRes> PostAsync<TRes>(string path) =>
        SendAsync<TRes>("POST", path, "{}");

    public static Task<T> PatchAsync<TReq, T>(string path, TReq body) =>
        SendAsync<T>("PATCH", path, JsonConvert.SerializeObject(body, JsonSettings));

    /// <summary>
    /// EmptyResponse makes SendAsync skip parsing, so any response body is ignored.
    /// </summary>
    public static Task DeleteAsync(string path) =>
        SendAsync<EmptyResponse>("DELETE", path, null);

    /// <summary>
    /// Retries up to twice, with a doubling delay, on connection failures and
    /// server errors.
    /// </summary>
    private static async Task<T> SendWithRetryAsync<T>(string method, string path, string body)
    {
        int delayMs = 500;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return await SendAsync<T>(method, path, body);
            }
            catch (LaravelApiException e) when (attempt < 2 && (e.StatusCode == 0 || e.StatusCode >= 500))
            {
                // Status 0 (no HTTP response) and 5xx are retried, but 4xx is not. Against a
                // server that keeps answering 503: send, wait 500 ms, send, wait 1000 ms, send.
                // The third failure fails the filter because attempt is 2, so it propagates.
                await Task.Delay(delayMs);
                delayMs *= 2;
            }
        }
    }

    private static async Task<T> SendAsync<T>(string method, string path, string body)
    {
        if (!IsConfigured)
        {
            throw new LaravelApiException(0, "not_configured", "LaravelApi.Configure was never called.");
        }

        // Paths with or without a leading slash both work: "me" and "/me" both become the base
        // plus "/me".
        string url = _baseUrl + (path.StartsWith("/") ? path : "/" + path);

        using (UnityWebRequest request = new UnityWebRequest(url, method))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = TimeoutSeconds;
            request.SetRequestHeader("Accept", "application/json");

            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }

            string token = LaravelSession.Token;
            if (!string.IsNullOrEmpty(token))
            {
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }

            // Bridges the AsyncOperation completion callback into an awaitable task. The request
            // stays alive until the using block ends after the await.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += _ => tcs.TrySetResult(true);
            await tcs.Task;

            // These results carry no usable HTTP status, so they become status 0
            // "connection_failed", which the retry filter and LeaderboardService both recognise.
            // HTTP error statuses fall through to the range check below.
            if (request.result == UnityWebRequest.Result.ConnectionError
                || request.result == UnityWebRequest.Result.DataProcessingError)
            {
                throw new LaravelApiException(0, "connection_failed", request.error ?? "Connection failed.");
            }

            string text = request.downloadHandler.text;
            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                throw LaravelApiException.FromResponse((int)request.responseCode, text);
            }

            // default(T) is null for reference types, so an empty 2xx body yields null and callers
            // must allow for it.
            if (typeof(T) == typeof(EmptyResponse) || string.IsNullOrEmpty(text))
            {
                return default(T);
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(text, JsonSettings);
            }
            catch (JsonException e)
            {
                // Keeps the success status but uses a distinct code, so a parse failure is not
                // mistaken for an HTTP error and is not retried.
                throw new LaravelApiException((int)request.responseCode, "bad_payload",
                    "Could not parse response from " + path + ": " + e.Message);
            }
        }
    }

    public sealed class EmptyResponse
    {
    }
}

/// <summary>
/// Thrown for anything the Laravel side reports as a failure. Carries the HTTP
/// status and, when the server produced one, its field-level validation errors.
/// </summary>
public class LaravelApiException : Exception
{
    /// <summary>
    /// 0 when no HTTP response was received.
    /// </summary>
    public int StatusCode { get; }
    public string Code { get; }
    public System.Collections.Generic.Dictionary<string, string[]> FieldErrors { get; }
    public string Body { get; private set; }

    public LaravelApiException(int statusCode, string code, string message,
        System.Collections.Generic.Dictionary<string, string[]> fieldErrors = null)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        FieldErrors = fieldErrors;
    }

    /// <summary>
    /// Reads message, code and errors from a JSON error body, falling back to http_&lt;status&gt;
    /// and localized text. A body that cannot be parsed becomes the message itself. Example: status
    /// 422 with only a message gives Code "http_422".
    /// </summary>
    public static LaravelApiException FromResponse(int statusCode, string body)
    {
        try
        {
            ErrorBody parsed = JsonConvert.DeserializeObject<ErrorBody>(body);
            if (parsed != null)
            {
                return new LaravelApiException(
                    statusCode,
                    parsed.Code ?? $"http_{statusCode}",
                    parsed.Message ?? L10n.Get("common.request_failed"),
                    parsed.Errors) { Body = body };
            }
        }
        catch
        {
            // Not JSON (proxy error page, connection reset mid-body, etc.).
        }

        return new LaravelApiException(statusCode, $"http_{statusCode}",
            string.IsNullOrEmpty(body) ? L10n.Get("common.request_failed") : body) { Body = body };
    }

    /// <summary>
    /// Read with default Newtonsoft settings, whose case-insensitive matching lets the lowercase
    /// keys fill these members.
    /// </summary>
    private class ErrorBody
    {
        public string Message;
        public string Code;
        public System.Collections.Generic.Dictionary<string, string[]> Errors;
    }
}
