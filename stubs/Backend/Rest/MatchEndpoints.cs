// Stand-in for the Laravel match-economy routes: entry fees per mode and the coins a run banks,
// online (once per player and match) or in practice (once per run id), clamped to the server caps.
namespace Backend;

public static class MatchEndpoints
{
    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/match/fees", c =>
        {
            _ = c.Me;
            return new { fees = s.Settings.Fees };
        });

        r.Map(s, "POST", "/match/{id}/coins", c =>
        {
            Account me = c.Me;
            string id = c.Route("id");
            if (!s.Matches.TryGetValue(id, out MatchRecord match) || !match.Assigned || !match.Seats.Any(x => x.AccountId == me.Id))
                throw ApiError.NotFound("unknown_match", "That match is not one you played.");
            if (me.Replies.ContainsKey("match:" + id))
                throw new ApiError(409, "already_reported", "Coins for this match were already banked.");
            return me.Replies["match:" + id] = Bank(s, c, me);
        });

        r.Map(s, "POST", "/me/coins", c =>
        {
            Account me = c.Me;
            string run = c.Required("run_id", "run id");
            if (me.Replies.TryGetValue("run:" + run, out object replay)) return replay;
            return me.Replies["run:" + run] = Bank(s, c, me);
        });
    }

    static object Bank(BackendState s, Call c, Account me)
    {
        int coins = c.Int("coins") ?? 0, bonus = c.Int("objective_bonus") ?? 0, risk = c.Int("risk_bonus") ?? 0;
        if (coins < 0 || bonus < 0 || risk < 0) throw ApiError.Invalid("coins", "Amounts cannot be negative.");
        int gotCoins = Math.Min(coins, s.Settings.MatchCoinsMax);
        int gotBonus = Math.Min(bonus, s.Settings.ObjectiveBonusMax);
        int gotRisk = Math.Min(risk, s.Settings.RiskBonusMax);
        me.Coins += gotCoins + gotBonus + gotRisk;
        return new
        {
            coins_awarded = gotCoins, bonus_awarded = gotBonus, risk_bonus_awarded = gotRisk,
            clamped = gotCoins < coins || gotBonus < bonus || gotRisk < risk, wallet = Views.Wallet(me),
        };
    }
}
