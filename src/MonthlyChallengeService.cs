using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The wire behind the monthly challenge: this month's word and track, finishing it,
/// picking the reward, and redeeming the premium pass.
///
/// <para>Everything returns an <see cref="ApiResult{T}"/>, and every failure carries a code and
/// a message, so a panel can show the reason rather than "something failed".</para>
/// </summary>
public static class MonthlyChallengeService
{
    /// <summary>The reward for this month was already claimed.</summary>
    public const string CodeRewardClaimed = "reward_claimed";

    /// <summary>The reward can't be picked yet.</summary>
    public const string CodeRewardLocked = "reward_locked";

    /// <summary>The server has no finish for that match id.</summary>
    public const string CodeUnknownMatch = "unknown_match";

    /// <summary>The finish was sent for a different month.</summary>
    public const string CodeWrongMonth = "wrong_month";

    /// <summary>The finish was for a different month's track.</summary>
    public const string CodeWrongChallenge = "wrong_challenge";

    /// <summary>The status reported when no request went out.</summary>
    internal const int StatusNotSent = -1;

    /// <summary>
    /// Fires once a change to the month's state or the wallet has been applied.
    /// </summary>
    public static event Action Changed;

    // ----- The two GETs ------------------------------------------------------

    /// <summary>
    /// This month's word and track - for the given month, or the current one.
    /// </summary>
    public static async Task<ApiResult<ChallengesResponse>> FetchAsync(string month = null)
    {
        // Stops with the shared sign-in and configuration codes before any request is built.
        if (!Available(out (string code, string message) failure))
            return ApiResult<ChallengesResponse>.Fail(failure.code, failure.message);

        try
        {
            ChallengesResponse response =
                await LaravelApi.GetAsync<ChallengesResponse>("/challenges" + Query(month));

            // A reply missing the month key or the track key is treated as a failure, so callers
            // never see half a snapshot.
            if (!IsWhole(response))
                return ApiResult<ChallengesResponse>.Fail("unexpected", L10n.Get("challenge.load_failed"));

            return ApiResult<ChallengesResponse>.Success(response);
        }
        catch (LaravelApiException e)
        {
            return Fail<ChallengesResponse>(e, "challenge.load_failed");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{nameof(MonthlyChallengeService)}: {e.Message}");
            return ApiResult<ChallengesResponse>.Fail("unexpected", L10n.Get("challenge.load_failed"));
        }
    }

    // ----- Finishing the challenge ------------------------------------------

    /// <summary>
    /// Send the finish the match queued.
    /// </summary>
    public static async Task<ApiResult<ChallengesResponse>> ReportCompletionAsync(
        string matchId, string month, string challengeKey)
        => (await PostCompletionAsync(matchId, month, challengeKey)).Result;

    /// <summary>
    /// As <see cref="ReportCompletionAsync"/>, but reporting the HTTP status too
    /// (<see cref="StatusNotSent"/> when nothing went out).
    /// </summary>
    internal static async Task<(ApiResult<ChallengesResponse> Result, int Status)> PostCompletionAsync(
        string matchId, string month, string challengeKey)
    {
        if (!Available(out (string code, string message) failure))
            return (ApiResult<ChallengesResponse>.Fail(failure.code, failure.message), StatusNotSent);

        try
        {
            ChallengesResponse response = await LaravelApi.PostAsync<object, ChallengesResponse>(
                "/challenges/complete" + Query(month), new { matchId, month, challengeKey });

            // Listeners hear the change only after the call succeeded, or after an unreadable 2xx
            // reply.
            Deliver(() => Changed?.Invoke());
            // Success is reported as 200 even when the server answered with another 2xx code.
            return (ApiResult<ChallengesResponse>.Success(response), 200);
        }
        catch (LaravelApiException e)
        {
            // A 2xx that couldn't be read still changed the server's state.
            if (e.StatusCode >= 200 && e.StatusCode < 300) Deliver(() => Changed?.Invoke());
            // The real HTTP status goes back to the caller, so it can tell a refusal apart from a
            // timeout.
            return (Fail<ChallengesResponse>(e, "challenge.complete_failed"), e.StatusCode);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{nameof(MonthlyChallengeService)}: {e.Message}");
            return (ApiResult<ChallengesResponse>.Fail("unexpected", L10n.Get("challenge.complete_failed")),
                StatusNotSent);
        }
    }

    // ----- The reward --------------------------------------------------------

    /// <summary>Pick one of the month's reward faces by its index.</summary>
    public static async Task<ApiResult<ChallengeRewardPickResponse>> PickRewardAsync(int index, string month = null)
    {
        if (!Available(out (string code, string message) failure))
            return ApiResult<ChallengeRewardPickResponse>.Fail(failure.code, failure.message);

        try
        {
            ChallengeRewardPickResponse response = await LaravelApi
                .PostAsync<object, ChallengeRewardPickResponse>("/challenges/reward" + Query(month),
                    new { index, month });

            // A reply without faces can't be shown, so it fails but still resyncs, because the
            // pick may have landed.
            if (response == null || response.Faces == null)
            {
                Deliver(Resync);
                return ApiResult<ChallengeRewardPickResponse>.Fail("unexpected", L10n.Get("challenge.reward_failed"));
            }

            // The wallet is applied before Changed fires, so listeners read the new balance.
            Deliver(() => { WalletService.Apply(response.Wallet); Changed?.Invoke(); });
            return ApiResult<ChallengeRewardPickResponse>.Success(response);
        }
        catch (LaravelApiException e)
        {
            // A claimed or locked reward, or a 2xx that couldn't be read, means the local picture is stale.
            if (e.Code == CodeRewardClaimed || e.Code == CodeRewardLocked || e.StatusCode >= 200 && e.StatusCode < 300)
                Deliver(Resync);
            return Fail<ChallengeRewardPickResponse>(e, "challenge.reward_failed");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{nameof(MonthlyChallengeService)}: {e.Message}");
            return ApiResult<ChallengeRewardPickResponse>.Fail("unexpected", L10n.Get("challenge.reward_failed"));
        }
    }

    /// <summary>Send an IAP receipt to redeem the premium pass.</summary>
    public static async Task<ApiResult<PremiumRedeemResponse>> RedeemPremiumAsync(string receipt)
    {
        if (!Available(out (string code, string message) failure))
            return ApiResult<PremiumRedeemResponse>.Fail(failure.code, failure.message);

        try
        {
            PremiumRedeemResponse response = await LaravelApi.PostAsync<object, PremiumRedeemResponse>(
                "/monthly-pass/premium" + MonthlyChallengeStatus.MonthQuery, new { receipt });

            if (response == null)
                return ApiResult<PremiumRedeemResponse>.Fail("unexpected", L10n.Get("pass.premium_failed"));

            // The redeem reply is not applied piecemeal, and a full resync brings back the wallet
            // and the month.
            Deliver(Resync);
            return ApiResult<PremiumRedeemResponse>.Success(response);
        }
        catch (LaravelApiException e)
        {
            return Fail<PremiumRedeemResponse>(e, "pass.premium_failed");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{nameof(MonthlyChallengeService)}: {e.Message}");
            return ApiResult<PremiumRedeemResponse>.Fail("unexpected", L10n.Get("pass.premium_failed"));
        }
    }

    // ----- Development only ---------------------------------------------------

    /// <summary>
    /// Count this month's challenge as won, without running it.
    /// </summary>
    public static Task<ApiResult<ChallengesResponse>> DevSimulateCompletionAsync()
        => DevAsync("/challenges/dev/complete");

    /// <summary>
    /// Reset this month's challenge state.
    /// </summary>
    public static Task<ApiResult<ChallengesResponse>> DevResetMonthAsync()
        => DevAsync("/challenges/dev/reset");

    static async Task<ApiResult<ChallengesResponse>> DevAsync(string path)
    {
        if (!Available(out (string code, string message) failure))
            return ApiResult<ChallengesResponse>.Fail(failure.code, failure.message);

        try
        {
            // Posts without a body, and the month is taken from the status month query.
            ChallengesResponse response = await LaravelApi.PostAsync<ChallengesResponse>(
                path + MonthlyChallengeStatus.MonthQuery);

            Deliver(() => Changed?.Invoke());
            return ApiResult<ChallengesResponse>.Success(response);
        }
        catch (LaravelApiException e)
        {
            return Fail<ChallengesResponse>(e, "challenge.dev_failed", dev: true);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{nameof(MonthlyChallengeService)}: {e.Message}");
            return ApiResult<ChallengesResponse>.Fail("unexpected", L10n.Get("challenge.dev_failed"));
        }
    }

    // ----- Plumbing ----------------------------------------------------------

    static string Query(string month)
        => !string.IsNullOrEmpty(month)
            ? "?month=" + Uri.EscapeDataString(month)
            : MonthlyChallengeStatus.MonthQuery;

    /// <summary>
    /// True when a reply carries both a month and a track, each with a key.
    /// </summary>
    static bool IsWhole(ChallengesResponse response)
        => response != null && response.Month != null && !string.IsNullOrEmpty(response.Month.Key)
           && response.Challenge != null && !string.IsNullOrEmpty(response.Challenge.Key);

    /// <summary>
    /// Re-reads the wallet and tells listeners to re-read this month's state - for the moments
    /// the server's picture has moved on from the local one.
    /// </summary>
    static void Resync()
    {
        // Not awaited, so Changed fires before the wallet reply comes in, and the wallet reports
        // on its own.
        WalletService.RefreshAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Run a reply's side-effects, so a listener that throws doesn't turn a success into a failure.
    /// </summary>
    static void Deliver(Action apply)
    {
        try { apply(); }
        catch (Exception e)
        {
            Debug.LogError($"{nameof(MonthlyChallengeService)}: the change landed but something threw showing it - {e}");
        }
    }

    static bool Available(out (string code, string message) failure)
    {
        if (!LaravelApi.IsConfigured)
        {
            // Uses the moderation codes, so every service fails with the same two codes.
            failure = (ModerationService.CodeNotConfigured, L10n.Get("challenge.unavailable"));
            return false;
        }

        if (!LaravelSession.IsLoggedIn)
        {
            failure = (ModerationService.CodeNotSignedIn, L10n.Get("challenge.sign_in"));
            return false;
        }

        failure = default;
        return true;
    }

    static ApiResult<T> Fail<T>(LaravelApiException e, string fallbackKey, bool dev = false)
    {
        Debug.LogWarning($"{nameof(MonthlyChallengeService)}: {e.Code} ({e.StatusCode}) - {e.Message}");
        return ApiResult<T>.Fail(e.Code, L10n.Get(MessageKey(e, fallbackKey, dev)));
    }

    /// <summary>The localisation key for a failure's message.</summary>
    static string MessageKey(LaravelApiException e, string fallbackKey, bool dev)
    {
        // A server without the dev endpoints answers 404.
        if (dev && e.StatusCode == 404) return "challenge.error.dev_off";

        // A 429 gets the busy message whatever code comes with it.
        if (e.StatusCode == 429) return "challenge.error.busy";

        return e.Code switch
        {
            CodeRewardClaimed => "challenge.error.reward_claimed",
            CodeRewardLocked => "challenge.error.reward_locked",
            CodeUnknownMatch => "challenge.error.unknown_match",
            CodeWrongMonth => "challenge.error.wrong_month",
            CodeWrongChallenge => "challenge.error.wrong_challenge",
            _ => fallbackKey,
        };
    }
}
