/*
 * BankAsync posts the coins counted by CoinTracker plus the objective and risk bonuses, set
 * earlier through their setters, either to the match route or, when there is no match id, to the
 * practice route keyed by a run id. An accepted post sets Reported, records the credited amount
 * and applies the returned wallet; later calls then return false without posting. Reset must run
 * at the start of each match to clear these values and issue a fresh run id.
 */
using System;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// one POST of this match's coin total to laravel.
/// reset per match, failures logged and swallowed.
/// </summary>
public static class MatchCoinsService
{
    public static bool Reported { get; private set; } //server already accepted the award
    /// <summary>
    /// The counter goes up before the await and down in the finally block, so this is true only
    /// while a post is pending.
    /// </summary>
    public static bool InFlight => _inFlight > 0;
    public static int LastAwarded { get; private set; } //server-side amount credited this match (after clamping)

    //attempts in flight.
    static int _inFlight;

    /// <summary>
    /// Sent only with practice posts; it stays null until Reset or the first practice bank creates
    /// it.
    /// </summary>
    static string _runId;

    //the objective layer's share of this match's award, set by the objective's server before the post.
    public static int ObjectiveBonus { get; private set; }

    //the Save vs Risk layer's share. Separate so the captain's breakdown keeps the two ideas apart.
    public static int RiskBonus { get; private set; }

    public static void Reset()
    {
        Reported = false;
        LastAwarded = 0;
        ObjectiveBonus = 0;
        RiskBonus = 0;
        _runId = Guid.NewGuid().ToString("N"); //fresh idempotency key for the next match
    }

    /// <summary>
    /// the objective's server sets the bonus before the match is reported, and it rides along on the
    /// same POST instead of growing it a second endpoint.
    /// </summary>
    public static void SetObjectiveBonus(int coins)
    {
        // Negative values are stored as 0.
        ObjectiveBonus = Mathf.Max(0, coins);
    }

    /// <summary>The same deal for the Save vs Risk layer.</summary>
    public static void SetRiskBonus(int coins)
    {
        RiskBonus = Mathf.Max(0, coins);
    }

    /// <summary>
    /// posts this match's live gathered coins. returns true once the server has accepted the award.
    /// returning false means it could not be banked (guest, timeout, bad response), so the coins stay local, never lost.
    /// </summary>
    public static async Task<bool> BankAsync()
    {
        // After an accepted post, false here means already banked, not a failure.
        if (Reported) return false;

        int coins = CoinTracker.Count; //gathered this match
        int bonus = ObjectiveBonus;
        int riskBonus = RiskBonus;
        // Nothing is posted when all three amounts are zero or less.
        if (coins <= 0 && bonus <= 0 && riskBonus <= 0) return false;
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return false;

        string matchId = CurrentMatchId();
        bool practice = string.IsNullOrEmpty(matchId);
        // Creates a key lazily if Reset never ran, so practice posts always carry one.
        if (practice && string.IsNullOrEmpty(_runId)) _runId = Guid.NewGuid().ToString("N");

        _inFlight++;
        try
        {
            //a practice match has no match id, so it is idempotent by this run's key instead.
            MatchCoinsResponse response = practice
                ? await LaravelApi.PostAsync<object, MatchCoinsResponse>(
                    "/me/coins", new { coins = coins, objective_bonus = bonus, risk_bonus = riskBonus, run_id = _runId })
                : await LaravelApi.PostAsync<object, MatchCoinsResponse>(
                    "/match/" + matchId + "/coins", new { coins = coins, objective_bonus = bonus, risk_bonus = riskBonus });
            Reported = true;
            // A null response still counts as accepted but records 0 awarded.
            LastAwarded = response != null ? response.CoinsAwarded : 0;

            if (response?.Wallet != null) WalletService.Apply(response.Wallet);

            //never fail-fast: a clamped award is only surfaced as a warning.
            if (response is { Clamped: true })
                Debug.LogWarning($"MatchCoins: reported {coins} coins, a {bonus} objective bonus and a " +
                                 $"{riskBonus} risk bonus but the server clamped the award to " +
                                 $"{response.CoinsAwarded}. Raise economy.match_coins_max, " +
                                 "economy.objective_bonus_max or economy.risk_bonus_max if the route, the map's objectives or its Save vs Risk rules legitimately pay more than that.");
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"MatchCoins: could not bank {coins} coins, a {bonus} objective bonus and a " +
                             $"{riskBonus} risk bonus ({e.Message}).");
            // Reported stays false, so a later call can retry, and a practice retry reuses the
            // same run id.
            return false;
        }
        finally
        {
            _inFlight--;
        }
    }

    static string CurrentMatchId()
    {
        NetworkManager manager = NetworkManager.singleton;
        if (manager == null) return null;

        MatchmakingService matchmaking = manager.GetComponent<MatchmakingService>();
        // Null when there is no MatchmakingService, no assignment or no id, which BankAsync treats
        // as practice.
        return matchmaking?.Assignment?.matchId;
    }
}
