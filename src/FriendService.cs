using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Friends, laravel-backed: list, requests, search, add, accept and remove.
/// </summary>
public static class FriendService
{
    // This service's own codes, distinct from the backend's message text, which
    // is shown as is when present.
    public const string CodeTargetRequired = "target_required";
    public const string CodePlayerNotFound = "player_not_found";
    public const string CodeNotSignedIn = "not_signed_in";

    /// <summary>
    /// The client was never pointed at a server - LaravelApi.Configure has not
    /// been called. Separate from CodeNotSignedIn, so the user gets a message
    /// saying the server is missing rather than being asked to sign in.
    /// </summary>
    public const string CodeNotConfigured = "not_configured";

    public static Task<ApiResult<FriendsResponse>> ListAsync()
        => GetAsync<FriendsResponse>("/friends", L10n.Get("friends.load_failed"));

    public static Task<ApiResult<FriendRequestsResponse>> RequestsAsync()
        => GetAsync<FriendRequestsResponse>("/friends/requests", L10n.Get("friends.requests_load_failed"));

    /// <summary>
    /// Search for players. Queries shorter than two characters are refused
    /// without a request.
    /// </summary>
    public static Task<ApiResult<FriendSearchResponse>> SearchAsync(string query)
    {
        // Null counts as empty. Trimming happens before the length check, so " a " is refused.
        var q = query?.Trim() ?? string.Empty;
        if (q.Length < 2)
            return Task.FromResult(ApiResult<FriendSearchResponse>.Fail("query_too_short", L10n.Get("friends.search_too_short")));

        // Escaped so characters like & or # in the query cannot add or cut off URL parameters.
        return GetAsync<FriendSearchResponse>("/friends/search?q=" + UnityWebRequest.EscapeURL(q),
            L10n.Get("friends.search_failed"));
    }

    /// <summary>
    /// Send a request. Address by accountCode whenever there is one, otherwise by
    /// username. Supplying neither is reported as target_required rather than
    /// being sent as an empty body.
    /// </summary>
    public static async Task<ApiResult<FriendRequestCreatedDto>> AddAsync(string accountCode = null, string username = null)
    {
        var code = GuardCode();
        if (code != null)
            return ApiResult<FriendRequestCreatedDto>.Fail(code, GuardMessage(code, L10n.Get("friends.sign_in_to_add")));

        object body;
        // When both are given, accountCode wins and username is ignored.
        if (!string.IsNullOrWhiteSpace(accountCode)) body = new { accountCode = accountCode.Trim() };
        else if (!string.IsNullOrWhiteSpace(username)) body = new { username = username.Trim() };
        else return ApiResult<FriendRequestCreatedDto>.Fail(CodeTargetRequired, L10n.Get("friends.target_required"));

        try
        {
            return ApiResult<FriendRequestCreatedDto>.Success(
                await LaravelApi.PostAsync<object, FriendRequestCreatedDto>("/friends/requests", body));
        }
        catch (LaravelApiException e)
        {
            return ApiResult<FriendRequestCreatedDto>.Fail(e.Code, MessageFor(e, L10n.Get("friends.request_failed")));
        }
    }

    public static async Task<ApiResult<bool>> AcceptAsync(long friendshipId)
    {
        var code = GuardCode();
        if (code != null)
            return ApiResult<bool>.Fail(code, GuardMessage(code, L10n.Get("friends.sign_in_to_accept")));

        try
        {
            // The response body is discarded; success means only that no exception was thrown.
            await LaravelApi.PostAsync<object>($"/friends/requests/{friendshipId}/accept");
            return ApiResult<bool>.Success(true);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<bool>.Fail(e.Code, MessageFor(e, L10n.Get("friends.accept_failed")));
        }
    }

    /// <summary>
    /// Cancel an outgoing request, or unfriend.
    /// </summary>
    public static async Task<ApiResult<bool>> RemoveAsync(long friendshipId)
    {
        var code = GuardCode();
        if (code != null)
            return ApiResult<bool>.Fail(code, GuardMessage(code, L10n.Get("auth.sign_in_first")));

        try
        {
            await LaravelApi.DeleteAsync($"/friends/{friendshipId}");
            return ApiResult<bool>.Success(true);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<bool>.Fail(e.Code, MessageFor(e, L10n.Get("friends.remove_failed")));
        }
    }

    /// <summary>
    /// Checks configuration before sign-in, so a build that was never pointed at
    /// a server is not reported as a missing sign-in.
    /// </summary>
    static string GuardCode()
    {
        // Configuration is checked first, so an unconfigured client always reports not_configured,
        // signed in or not.
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning("FriendService: LaravelApi.Configure has not been called, so no request " +
                             "can be made. It is called from LoginScreen on sign-in and from " +
                             "HomeManager.ValidateSessionAsync on resume.");
            return CodeNotConfigured;
        }

        if (!LaravelSession.IsLoggedIn)
            return CodeNotSignedIn;

        return null;
    }

    // What the screen shows for a guard failure. Kept beside GuardCode so the two cannot drift
    // apart: every method in this class goes through both.
    static string GuardMessage(string code, string signedOutMessage)
        => code == CodeNotConfigured ? L10n.Get("friends.unavailable") : signedOutMessage;

    static async Task<ApiResult<T>> GetAsync<T>(string path, string fallbackMessage)
    {
        var code = GuardCode();
        if (code != null)
            return ApiResult<T>.Fail(code, GuardMessage(code, L10n.Get("friends.sign_in_to_see")));

        try
        {
            return ApiResult<T>.Success(await LaravelApi.GetAsync<T>(path));
        }
        catch (LaravelApiException e)
        {
            return ApiResult<T>.Fail(e.Code, MessageFor(e, fallbackMessage));
        }
    }

    // The server's own messages are passed through. Only the codes handled here
    // and failures without any server text get a wording of their own.
    static string MessageFor(LaravelApiException e, string fallback)
    {
        // These codes get local wording even when the server sent text. connection_failed is
        // mapped so a network failure does not show raw transport text.
        switch (e.Code)
        {
            case CodePlayerNotFound: return L10n.Get("friends.player_not_found");
            case CodeTargetRequired: return L10n.Get("friends.target_required");
            case "connection_failed": return L10n.Get("common.server_unreachable");
        }

        // Any server text takes precedence over the fallback. Only failures without text are
        // logged.
        if (!string.IsNullOrEmpty(e.Message)) return e.Message;

        Debug.LogWarning($"FriendService: {e.Code} ({e.StatusCode}).");

        return fallback;
    }
}
