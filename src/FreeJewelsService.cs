using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

[Serializable] public class RewardsStateDto
{
    public string         Day;
    public string         NextResetAt;
    public DailyLoginDto  Daily;
    public RewardedAdsDto Ads;
    public ReferralDto    Referral;
    public bool           Dev;

    public WalletDto      Wallet;
    public DailyClaimDto  Claimed;
    public AdGrantDto     Ad;
}

[Serializable] public class DailyLoginDto
{
    public bool                 ClaimedToday;
    public int                  Streak;
    public int                  StreakDay;
    public DailyOfferDto        Today;
    public List<DailyCardDto>   Cards;
    public DailyAmountsDto      Amounts;
}

[Serializable] public class DailyOfferDto { public int Jewels; public int Bonus; public string Kind; }
[Serializable] public class DailyCardDto { public int Day; public int Jewels; public int Bonus; public string State; }
[Serializable] public class DailyAmountsDto
{
    public int Daily, Irregular, WeeklyBonus;
}

[Serializable] public class DailyClaimDto
{
    public int    Jewels;
    public int    Bonus;
    public int    StreakDay;
    public string Kind;
}

[Serializable] public class RewardedAdsDto
{
    public bool        Available;
    public int         Watched, Max;
    public List<int>   Steps;
    public int         Rounds;
    public AdNextDto   Next;
}
[Serializable] public class AdNextDto { public int Round, Step, Jewels; }

[Serializable] public class AdGrantDto
{
    public int  Slot;
    public int  Jewels;
    public bool Replayed;
}

[Serializable] public class ReferralDto
{
    public string Code;
    public int    Jewels, Invited, Paid, Earned;
    public string InvitedBy;
    public bool   CanEnterCode;
    public int    WindowDays;
}

/// <summary>
/// Free Jewels - the daily login, rewarded ad and referral rewards.
///
/// Every claim returns the full rewards state; a wallet in that state is
/// passed on to WalletService.Apply so the balance stays in one place.
/// </summary>
public static class FreeJewelsService
{
    /// <summary>
    /// While non-null, every RefreshAsync caller gets this same task instead of starting a new
    /// request.
    /// </summary>
    static Task _inFlight;

    /// <summary>Last /rewards snapshot, or null before the first success. Listen for
    /// <see cref="Changed"/>.</summary>
    public static RewardsStateDto Current { get; private set; }

    public static event Action Changed;

    public static bool DailyReady => Current?.Daily != null && !Current.Daily.ClaimedToday;

    /// <summary>
    /// Pull /rewards, at most one request in flight. Failures are swallowed
    /// and logged.
    /// </summary>
    public static Task RefreshAsync()
    {
        // The check and the assignment are not locked, so the single-request rule holds only while
        // callers run on one thread.
        if (_inFlight != null && !_inFlight.IsCompleted) return _inFlight;
        _inFlight = FetchAsync();
        return _inFlight;
    }

    static async Task FetchAsync()
    {
        try
        {
            // Returning here leaves Current unchanged and raises no Changed.
            if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return;
            Apply(await LaravelApi.GetAsync<RewardsStateDto>("/rewards"));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"FreeJewelsService: could not load rewards ({e.Message}).");
        }
        finally
        {
            // Cleared even on failure; otherwise one failed fetch would block every later refresh.
            _inFlight = null;
        }
    }

    public static Task<ApiResult<RewardsStateDto>> ClaimDailyAsync()
        => PostAsync("/rewards/daily/claim", new { });

    /// <remarks>
    /// Failures are returned rather than thrown, so the screen can tell an
    /// exhausted round from a lost connection.
    /// </remarks>
    public static async Task<ApiResult<RewardsStateDto>> ClaimAdAsync(RewardedAdResult ad)
    {
        var body = new { view_id = ad.ViewId, provider = ad.Provider };
        // The retry resends the same view_id and provider.
        var result = await PostAsync("/rewards/ads/claim", body);

        // 'ad_busy' gets one retry; a second one surfaces like any other failure.
        if (!result.Ok && result.Code == "ad_busy")
            result = await PostAsync("/rewards/ads/claim", body);

        return result;
    }

    public static Task<ApiResult<RewardsStateDto>> EnterReferralAsync(string code)
        => PostAsync("/rewards/referral", new { code });

    /// <summary>
    /// Developer only - moves the rewards on to the next day.
    /// </summary>
    public static Task<ApiResult<RewardsStateDto>> DevNextDayAsync()
        => PostAsync("/rewards/dev/next-day", new { });

    /// <summary>
    /// Forget the snapshot and tell listeners.
    /// </summary>
    public static void Invalidate()
    {
        Current = null;
        Changed?.Invoke();
    }

    static async Task<ApiResult<RewardsStateDto>> PostAsync(string path, object body)
    {
        // Reported as not_signed_in even when it is the configuration that is missing.
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured)
            return ApiResult<RewardsStateDto>.Fail("not_signed_in", L10n.Get("auth.sign_in_first"));
        try
        {
            var data = await LaravelApi.PostAsync<object, RewardsStateDto>(path, body);
            Apply(data);
            return ApiResult<RewardsStateDto>.Success(data);
        }
        catch (LaravelApiException e)
        {
            // A rejected claim usually means the snapshot on screen is stale,
            // so reload it.
            _ = RefreshAsync();
            // The reload is not awaited, so this failure reaches the caller before the fresh
            // snapshot does; Changed fires later.
            return ApiResult<RewardsStateDto>.Fail(e.Code, MessageFor(e));
        }
    }

    static void Apply(RewardsStateDto state)
    {
        // A null response keeps the previous snapshot and raises no Changed.
        if (state == null) return;
        Current = state;
        // The wallet is applied before Changed, so listeners already see the new balance.
        if (state.Wallet != null) WalletService.Apply(state.Wallet);
        Changed?.Invoke();
    }

    static string MessageFor(LaravelApiException e)
    {
        switch (e.Code)
        {
            case "daily_claimed": return L10n.Get("rewards.error.daily_claimed");
            case "ads_unavailable": return L10n.Get("rewards.error.ads_unavailable");
            case "ads_exhausted": return L10n.Get("rewards.error.ads_exhausted");
            case "referral_unknown": return L10n.Get("rewards.error.referral_unknown");
            case "referral_self": return L10n.Get("rewards.error.referral_self");
            case "referral_already": return L10n.Get("rewards.error.referral_already");
            case "referral_too_late": return L10n.Get("rewards.error.referral_too_late");
            case "referral_refused": return L10n.Get("rewards.error.referral_refused");
            // Unknown codes never show the server's text, only the generic message.
            default:
                Debug.LogWarning($"FreeJewelsService: {e.Code} ({e.StatusCode}) - {e.Message}");
                return L10n.Get("common.something_wrong");
        }
    }
}
