/*
 * Builds a leaderboard query from scope, window, page, region and season, and sends it through
 * LaravelApi.GetAsync. The outcome is wrapped in an ApiResult, so callers get a code and a
 * localized message instead of an exception. The configuration and sign-in checks come first, and
 * failing either returns without sending a request.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Competitive ranking, served from Laravel.
/// </summary>
public static class LeaderboardService
{
    /// <summary>
    /// Scope and window values go into the query unescaped, while region and season are
    /// URL-escaped.
    /// </summary>
    public const string ScopeGlobal = "global";
    public const string ScopeRegion = "region";
    public const string ScopeFriends = "friends";

    public const string WindowSeason = "season";
    public const string WindowToday = "today";
    public const string WindowWeek = "week";
    public const string WindowMonth = "month";
    public const string WindowAll = "all";

    /// <summary>
    /// Compared against LaravelApiException.Code in MessageFor to pick localized text.
    /// </summary>
    public const string CodeRegionUnknown = "region_unknown";
    public const string CodeFriendsUnavailable = "friends_unavailable";

    public const string CodeInvalidSeason = "invalid_season";
    public const string CodeNotSignedIn = "not_signed_in";
    public const string CodeNotConfigured = "not_configured";

    /// <summary>
    /// Only the season window has a points figure to show.
    /// </summary>
    public static bool WindowHasPoints(string window) => window == WindowSeason;

    public static async Task<ApiResult<LeaderboardResponse>> FetchAsync(
        string scope = ScopeGlobal,
        string window = WindowSeason,
        int page = 1,
        string region = null,
        string season = null)
    {
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning("LeaderboardService: LaravelApi.Configure has not been called, so no request can be made. " +
                "It is called from LoginScreen on sign-in and from HomeManager.ValidateSessionAsync on resume - a " +
                "screen reached without passing through either will land here.");
            return ApiResult<LeaderboardResponse>.Fail(CodeNotConfigured, L10n.Get("leaderboard.unavailable"));
        }

        if (!LaravelSession.IsLoggedIn)
        {
            return ApiResult<LeaderboardResponse>.Fail(CodeNotSignedIn, L10n.Get("leaderboard.sign_in_to_see"));
        }

        if (scope == ScopeFriends)
        {
            // The friends scope is only served for the season window.
            window = WindowSeason;
        }

        // Page is clamped to at least 1, so page 0 or -3 requests page 1.
        string query = $"/leaderboards?scope={scope}&window={window}&page={Mathf.Max(1, page)}";
        if (!string.IsNullOrEmpty(region))
        {
            query += "&region=" + UnityWebRequest.EscapeURL(region);
        }
        if (!string.IsNullOrEmpty(season))
        {
            query += "&season=" + UnityWebRequest.EscapeURL(season);
        }

        try
        {
            // GetAsync retries connection failures and 5xx responses up to twice before an
            // exception reaches the catch below.
            return ApiResult<LeaderboardResponse>.Success(await LaravelApi.GetAsync<LeaderboardResponse>(query));
        }
        catch (LaravelApiException e)
        {
            // Only LaravelApiException is caught. Its code is passed through so callers can
            // compare it with the constants above.
            return ApiResult<LeaderboardResponse>.Fail(e.Code, MessageFor(e));
        }
    }

    private static string MessageFor(LaravelApiException e)
    {
        switch (e.Code)
        {
            case CodeRegionUnknown:
                return L10n.Get("leaderboard.region_unknown");
            case CodeFriendsUnavailable:
                return L10n.Get("leaderboard.friends_unavailable");
            case CodeInvalidSeason:
                return L10n.Get("leaderboard.invalid_season");
            // Status-0 connection failures that remain after the retries map to the shared
            // unreachable message.
            case "connection_failed":
                return L10n.Get("common.server_unreachable");
        }

        // A server-set message wins over the generic fallback.
        Debug.LogWarning($"LeaderboardService: {e.Code} ({e.StatusCode}) - {e.Message}");
        // For example, a 403 whose message is "Forbidden" returns "Forbidden", while an empty
        // message falls back to the generic load-failure text.
        return string.IsNullOrEmpty(e.Message) ? L10n.Get("leaderboard.load_failed") : e.Message;
    }
}
