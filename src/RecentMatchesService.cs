using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Fetches <c>GET /me/matches</c>: the signed-in player's recent matches, the single
/// source behind both match-history surfaces — the profile row and the paginated history
/// panel.
///
/// Best-effort by design: every failure becomes an <see cref="ApiResult"/> carrying a line
/// the caller can show quietly.
/// </summary>
public static class RecentMatchesService
{
    /// <summary>How many entries the profile panel asks for, with no pagination.</summary>
    public const int ProfileCount = 3;

    /// <summary>How many entries one page of the match-history panel holds.</summary>
    public const int HistoryPageSize = 20;

    /// <summary>
    /// <c>GET /me/matches?page=&amp;per_page=</c> — one page, with the paging meta the
    /// history panel pages from.
    /// </summary>
    public static async Task<ApiResult<RecentMatchesResponse>> FetchAsync(int page, int perPage)
    {
        if (!LaravelApi.IsConfigured)
        {
            return ApiResult<RecentMatchesResponse>.Fail("not_configured", L10n.Get("matches.unavailable"));
        }

        if (!LaravelSession.IsLoggedIn)
        {
            return ApiResult<RecentMatchesResponse>.Fail("not_signed_in", L10n.Get("matches.sign_in_to_see"));
        }

        try
        {
            var response = await LaravelApi.GetAsync<RecentMatchesResponse>(
                $"/me/matches?page={page}&per_page={perPage}");

            // A null body or null list becomes an empty one, so callers can iterate Matches
            // without checking.
            response ??= new RecentMatchesResponse();
            response.Matches ??= new List<RecentMatchDto>();

            return ApiResult<RecentMatchesResponse>.Success(response);
        }
        catch (LaravelApiException e)
        {
            Debug.LogWarning($"RecentMatchesService: {e.Code} ({e.StatusCode}) - {e.Message}");
            return ApiResult<RecentMatchesResponse>.Fail(
                e.Code, e.Code == "connection_failed"
                    ? L10n.Get("common.server_unreachable")
                    : L10n.Get("matches.load_failed"));
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"RecentMatchesService: {e.Message}");
            return ApiResult<RecentMatchesResponse>.Fail("unexpected", L10n.Get("matches.load_failed"));
        }
    }

    /// <summary>
    /// DEV ONLY: asks the backend to synthesise <paramref name="count"/> fake matches so the
    /// history list can be tested without playing one.
    /// </summary>
    public static Task<ApiResult<SimulatedMatchesResponse>> SimulateAsync(int count)
    {
        // The anonymous type serialises as a body carrying only "count".
        return DevAsync("/me/matches/dev/simulate", new { count });
    }

    /// <summary>DEV ONLY: asks the backend to delete the simulated matches.</summary>
    public static Task<ApiResult<SimulatedMatchesResponse>> ClearSimulatedAsync()
    {
        return DevAsync("/me/matches/dev/clear", new { });
    }

    /// <summary>The one round trip behind both dev actions.</summary>
    static async Task<ApiResult<SimulatedMatchesResponse>> DevAsync(string path, object body)
    {
        // Both missing states report as not signed in, unlike FetchAsync, which tells them apart.
        if (!LaravelApi.IsConfigured || !LaravelSession.IsLoggedIn)
        {
            return ApiResult<SimulatedMatchesResponse>.Fail("not_signed_in", L10n.Get("matches.sign_in_to_see"));
        }

        try
        {
            var response = await LaravelApi.PostAsync<object, SimulatedMatchesResponse>(path, body);
            // An empty answer is still a success, with a default response.
            return ApiResult<SimulatedMatchesResponse>.Success(response ?? new SimulatedMatchesResponse());
        }
        catch (LaravelApiException e)
        {
            Debug.LogWarning($"RecentMatchesService: {path} {e.Code} ({e.StatusCode}) - {e.Message}");
            return ApiResult<SimulatedMatchesResponse>.Fail(
                e.Code, e.Code == "connection_failed"
                    ? L10n.Get("common.server_unreachable")
                    : L10n.Get("history.dev.failed"));
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"RecentMatchesService: {path} {e.Message}");
            return ApiResult<SimulatedMatchesResponse>.Fail("unexpected", L10n.Get("history.dev.failed"));
        }
    }
}
