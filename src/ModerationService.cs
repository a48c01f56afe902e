using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Account-level moderation against the backend: our ban, our appeal, our block list,
/// the reasons a player can be reported for, and filing a report.
///
/// This is a *service* rather than a panel - any panel can read the ban or file a report -
/// and everything is best-effort: failures come back as an <see cref="ApiResult{T}"/>
/// instead of being thrown.
/// </summary>
public static class ModerationService
{
    /// <summary>
    /// The marker a ban rejection carries in its message - see <see cref="IsBanError"/>.
    /// </summary>
    public const string BanSentinel = "jd_banned";

    /// <summary>Sent when there's no saved Laravel session to act on.</summary>
    public const string CodeNotSignedIn = "not_signed_in";

    /// <summary>Sent when no Laravel base URL is configured for this build.</summary>
    public const string CodeNotConfigured = "not_configured";

    /// <summary>The ban on this account, or <c>null</c> when there isn't one.</summary>
    public static BanDto ActiveBan { get; private set; }

    /// <summary>True while there's an <see cref="ActiveBan"/>.</summary>
    public static bool IsBanned => ActiveBan != null;

    /// <summary>
    /// Fires when the ban turns on, off or is edited - <c>null</c> when it's cleared.
    /// Only fires on an actual change.
    /// </summary>
    public static event Action<BanDto> BanChanged;

    /// <summary>
    /// Static state survives between play sessions when domain reload is off, so the ban, its
    /// listeners and the cached reasons are cleared before each run.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlayMode()
    {
        ActiveBan = null;
        BanChanged = null;
        _reasons = null;
    }

    // ----- the ban ----------------------------------------------------------

    /// <summary>Adopt a full user payload's ban.</summary>
    public static void Apply(UserDto user)
    {
        if (user == null) return;
        Set(user.Ban);
    }

    /// <summary>Drop the ban.</summary>
    public static void Clear() => Set(null);

    /// <summary>
    /// Every path that changes the ban comes through here, so the expiry rule and the change check
    /// apply the same way to a payload, a refresh and a clear.
    /// </summary>
    static void Set(BanDto ban)
    {
        // Treat an expired timed ban as no ban here too, without waiting for a refresh.
        if (ban != null && !ban.Permanent && ban.Until.HasValue
            && ban.Until.Value.ToUniversalTime() <= DateTime.UtcNow)
        {
            ban = null;
        }

        // Compared before assigning, so listeners hear only a real change, which includes an
        // appeal status moving on the same ban.
        bool changed = !Same(ActiveBan, ban);
        ActiveBan = ban;
        if (changed) BanChanged?.Invoke(ban);
    }

    static bool Same(BanDto a, BanDto b)
    {
        // Two nulls count as the same, and a null against a ban is always a change.
        if (a == null || b == null) return (a == null) == (b == null);
        return a.Id == b.Id
            && a.Until == b.Until
            && a.Permanent == b.Permanent
            && a.Appeal?.Status == b.Appeal?.Status;
    }

    /// <summary>
    /// Re-read the ban from the server - used when one of our calls reports <c>banned</c>.
    /// Returns the ban now in force (or <c>null</c>).
    /// </summary>
    public static async Task<BanDto> RefreshBanAsync()
    {
        await TryRefreshBanAsync();
        return ActiveBan;
    }

    /// <summary>
    /// False means no answer was read, either because the guard stopped the call or the request
    /// threw, and the caller then has to decide for itself.
    /// </summary>
    static async Task<bool> TryRefreshBanAsync()
    {
        if (GuardCode() != null) return false;

        try
        {
            BanResponse response = await LaravelApi.GetAsync<BanResponse>("/moderation/ban");
            // A reply without a ban clears it, so a ban lifted on the server disappears here.
            Set(response?.Ban);
            return true;
        }
        catch (LaravelApiException e)
        {
            UnityEngine.Debug.LogWarning($"{nameof(ModerationService)}: could not refresh the ban ({e.Code}).");
            return false;
        }
    }

    /// <summary>
    /// True when an error message is the server's ban rejection.
    /// </summary>
    public static bool IsBanError(string message)
        => !string.IsNullOrEmpty(message) && message.Contains(BanSentinel);

    /// <summary>The line a ban is shown with - how long is left, or that it never ends.</summary>
    public static string BanMessage(BanDto ban)
    {
        if (ban == null) return L10n.Get("moderation.ban.generic");
        return ban.Permanent || !ban.Until.HasValue
            ? L10n.Get("moderation.ban.permanent")
            : L10n.Get("moderation.ban.until", Until(ban));
    }

    /// <summary>When a ban ends, local time - or "indefinite" for one with nothing to end.</summary>
    public static string Until(BanDto ban)
        => ban?.Until.HasValue == true
            ? ban.Until.Value.ToLocalTime().ToString("d MMM yyyy, HH:mm")
            : L10n.Get("moderation.ban.never");

    // ----- the appeal -------------------------------------------------------

    /// <summary>
    /// Submit an appeal against the active ban. The ban is read again afterwards, whether the
    /// appeal went through or not.
    /// </summary>
    public static async Task<ApiResult<BanAppealDto>> AppealAsync(string message)
    {
        // The guard runs before the length check, so a signed-out player sees the sign-in message
        // and not the length one.
        string guard = GuardCode();
        if (guard != null) return ApiResult<BanAppealDto>.Fail(guard, GuardMessage(guard));

        string text = message?.Trim() ?? string.Empty;
        // Length is counted after trimming, so a message padded with spaces still has to carry 10
        // real characters.
        if (text.Length < 10)
            return ApiResult<BanAppealDto>.Fail("too_short", L10n.Get("moderation.appeal_too_short"));

        try
        {
            AppealResponse response = await LaravelApi.PostAsync<object, AppealResponse>(
                "/moderation/appeal", new { message = text });

            // Read again after a successful appeal because an accepted appeal may already have
            // lifted the ban.
            if (!await TryRefreshBanAsync())
            {
                // The ban endpoint is the reliable read; if it just failed, fall back to what
                // the appeal call told us rather than leaving the screen on a stale ban.
                if (response?.Appeal?.Status == "accepted") Set(null);
            }

            return ApiResult<BanAppealDto>.Success(response?.Appeal);
        }
        catch (LaravelApiException e)
        {
            // A failed appeal can still have changed the ban, for example when it lapsed
            // meanwhile, so the ban is re-read before the failure is returned.
            await TryRefreshBanAsync();
            return ApiResult<BanAppealDto>.Fail(e.Code, MessageFor(e, L10n.Get("moderation.appeal_failed")));
        }
    }

    // ----- reasons ----------------------------------------------------------

    private static List<ReportReasonDto> _reasons;

    /// <summary>
    /// The reasons a player can be reported for - cached after the first successful load.
    /// </summary>
    public static async Task<ApiResult<List<ReportReasonDto>>> ReasonsAsync()
    {
        // Only a successful load is cached, so a failed one is tried again next time, and an empty
        // list from the server is cached as empty.
        if (_reasons != null) return ApiResult<List<ReportReasonDto>>.Success(_reasons);

        string guard = GuardCode();
        if (guard != null) return ApiResult<List<ReportReasonDto>>.Fail(guard, GuardMessage(guard));

        try
        {
            ReportReasonsResponse response =
                await LaravelApi.GetAsync<ReportReasonsResponse>("/moderation/reasons");
            // A reply with no list becomes an empty one, so callers never get a null list on
            // success.
            _reasons = response?.Reasons ?? new List<ReportReasonDto>();
            return ApiResult<List<ReportReasonDto>>.Success(_reasons);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<List<ReportReasonDto>>.Fail(e.Code,
                MessageFor(e, L10n.Get("moderation.reasons_failed")));
        }
    }

    // ----- reports ----------------------------------------------------------

    /// <summary>
    /// File a report against a player by their Nakama account id, with an optional note and
    /// the id of the match it happened in.
    /// </summary>
    public static async Task<ApiResult<ReportCreatedDto>> ReportAsync(
        string nakamaUserId, string reason, string note = null, string matchId = null)
    {
        string guard = GuardCode();
        if (guard != null) return ApiResult<ReportCreatedDto>.Fail(guard, GuardMessage(guard));

        // Checked in the client so that an empty target never reaches the server, using the same
        // code the server's not-found reply would use.
        if (string.IsNullOrEmpty(nakamaUserId))
            return ApiResult<ReportCreatedDto>.Fail("player_not_found", L10n.Get("moderation.report_no_target"));

        if (string.IsNullOrEmpty(reason))
            return ApiResult<ReportCreatedDto>.Fail("bad_reason", L10n.Get("moderation.report_no_reason"));

        // A blank note and an empty match id are sent as null, not as empty strings.
        string notes = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        string match = string.IsNullOrEmpty(matchId) ? null : matchId;

        try
        {
            return ApiResult<ReportCreatedDto>.Success(
                await LaravelApi.PostAsync<object, ReportCreatedDto>(
                    "/moderation/reports",
                    new { nakamaUserId, reason, note = notes, matchId = match }));
        }
        catch (LaravelApiException e)
        {
            ApiResult<ReportCreatedDto> failure = ApiResult<ReportCreatedDto>.Fail(e.Code,
                MessageFor(e, L10n.Get("moderation.report_failed")));

            // A refused report may still carry a readable body.
            failure.Data = ParseBody<ReportCreatedDto>(e.Body);
            return failure;
        }
    }

    // ----- blocks -----------------------------------------------------------

    /// <summary>
    /// Mute a player by their Nakama account id.
    /// </summary>
    public static Task<ApiResult<BlockCreatedDto>> BlockByNakamaIdAsync(string nakamaUserId)
        => BlockAsync(new { nakamaUserId });

    /// <summary>Mute a player by their Laravel user id - for surfaces that already have it.</summary>
    public static Task<ApiResult<BlockCreatedDto>> BlockByUserIdAsync(long userId)
        => BlockAsync(new { userId });

    /// <summary>
    /// One body object per identity, nakamaUserId or userId, and the server's JSON names follow
    /// from these property names.
    /// </summary>
    static async Task<ApiResult<BlockCreatedDto>> BlockAsync(object body)
    {
        string guard = GuardCode();
        if (guard != null) return ApiResult<BlockCreatedDto>.Fail(guard, GuardMessage(guard));

        try
        {
            return ApiResult<BlockCreatedDto>.Success(
                await LaravelApi.PostAsync<object, BlockCreatedDto>("/moderation/blocks", body));
        }
        catch (LaravelApiException e)
        {
            return ApiResult<BlockCreatedDto>.Fail(e.Code, MessageFor(e, L10n.Get("moderation.block_failed")));
        }
    }

    /// <summary>Lift a block by the muted player's Laravel user id.</summary>
    public static async Task<ApiResult<bool>> UnblockAsync(long userId)
    {
        string guard = GuardCode();
        if (guard != null) return ApiResult<bool>.Fail(guard, GuardMessage(guard));

        try
        {
            await LaravelApi.DeleteAsync($"/moderation/blocks/{userId}");
            return ApiResult<bool>.Success(true);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<bool>.Fail(e.Code, MessageFor(e, L10n.Get("moderation.unblock_failed")));
        }
    }

    /// <summary>Everyone this account has muted - the manage list's source.</summary>
    public static async Task<ApiResult<List<FriendCardDto>>> BlockedAsync()
    {
        string guard = GuardCode();
        if (guard != null) return ApiResult<List<FriendCardDto>>.Fail(guard, GuardMessage(guard));

        try
        {
            BlockedPlayersResponse response =
                await LaravelApi.GetAsync<BlockedPlayersResponse>("/moderation/blocks");
            // A reply with no list becomes an empty one, so the manage list can always be drawn.
            return ApiResult<List<FriendCardDto>>.Success(response?.Blocked ?? new List<FriendCardDto>());
        }
        catch (LaravelApiException e)
        {
            return ApiResult<List<FriendCardDto>>.Fail(e.Code,
                MessageFor(e, L10n.Get("moderation.blocked_load_failed")));
        }
    }

    // ----- shared plumbing --------------------------------------------------

    private static T ParseBody<T>(string json) where T : class
    {
        // Returns null both for an empty body and for one that isn't the expected JSON, so the
        // caller only has to check for null.
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonConvert.DeserializeObject<T>(json); }
        catch (JsonException) { return null; }
    }

    private static string GuardCode()
    {
        // Configuration is checked first, so a build with no base URL reports that and not a
        // missing sign-in.
        if (!LaravelApi.IsConfigured) return CodeNotConfigured;
        if (!LaravelSession.IsLoggedIn) return CodeNotSignedIn;
        return null;
    }

    private static string GuardMessage(string code)
        => L10n.Get(code == CodeNotConfigured ? "moderation.unavailable" : "auth.sign_in_first");

    private static string MessageFor(LaravelApiException e, string fallback)
    {
        switch (e.Code)
        {
            case "connection_failed":
                return L10n.Get("common.server_unreachable");
            case "player_not_found":
                return L10n.Get("moderation.player_not_found");
            // The refresh is fired without awaiting it, so the failure comes back at once and
            // BanChanged follows when the re-read lands.
            case "banned":
                // The server banned us mid-call - pick the ban up.
                _ = RefreshBanAsync();
                return e.Message;
        }

        // The server's own message wins over the localised fallback for every code not handled
        // above.
        if (!string.IsNullOrEmpty(e.Message)) return e.Message;

        Debug.LogWarning($"{nameof(ModerationService)}: {e.Code} ({e.StatusCode}).");
        return fallback;
    }
}
