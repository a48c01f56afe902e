// Stand-in for the Laravel monthly-challenge routes: this month's challenge, completion by a match
// the player was in, the three-card reward pick, the premium pass redeemed from a store receipt,
// the dev complete/reset tools and ?month= time travel.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend;

public static class ChallengeEndpoints
{
    public const string PremiumProductId = "jd_monthly_premium";
    public const string PremiumPrice = "AED 20";

    static readonly (string key, string zone, string name, string objective)[] Challenges =
    {
        ("drifting_rocks", "sky_garden", "Drifting Rocks", "Cross the drifting rocks without falling."),
        ("gummy_tower", "giants_room", "Gummy Tower", "Climb the gummy tower to its top."),
        ("southern_isles", "sky_garden", "Southern Isles", "Hop across the southern isles."),
        ("beanstalk", "beanstalk", "Beanstalk", "Climb the beanstalk to the canopy."),
        ("letter_blocks", "giants_room", "Letter Blocks", "Scale the letter blocks."),
        ("northern_arc", "sky_garden", "Northern Arc", "Run the northern arc end to end."),
    };

    static readonly int[] BaseFaces = { 100, 250, 500 };

    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/challenges", c => Snapshot(s, c.Me, Month(c)));

        r.Map(s, "POST", "/challenges/complete", c =>
        {
            Account me = c.Me;
            DateTime month = Month(c);
            if (c.Str("month") != Key(month)) throw ApiError.Invalid("month", "That is not the month being played.", "wrong_month");
            if (c.Str("challenge_key") != ChallengeOf(month).key)
                throw ApiError.Invalid("challenge_key", "That is not this month's challenge.", "wrong_challenge");
            string matchId = c.Str("match_id");
            if (matchId == null || !s.Matches.TryGetValue(matchId, out MatchRecord match) || !match.Assigned
                || !match.Seats.Any(seat => seat.AccountId == me.Id))
                throw ApiError.NotFound("unknown_match", "That match is not one you played.");
            MonthProgress p = Progress(me, month);
            p.CompletedMatchId ??= matchId;
            return Snapshot(s, me, month);
        });

        r.Map(s, "POST", "/challenges/reward", c =>
        {
            Account me = c.Me;
            DateTime month = c.Str("month") != null ? ParseMonth(c.Str("month"), s) : Month(c);
            int index = c.Int("index") ?? -1;
            if (index < 0 || index >= BaseFaces.Length) throw ApiError.Invalid("index", "Pick one of the three cards.");
            MonthProgress p = Progress(me, month);
            if (p.CompletedMatchId == null) throw new ApiError(409, "reward_locked", "Finish the challenge to open its reward.");
            if (p.Picked != null) throw new ApiError(409, "reward_claimed", "This month's reward has already been taken.");
            List<int> faces = Faces(me, month, p.Premium);
            p.Picked = index;
            p.Coins = faces[index];
            p.PickedWithPremium = p.Premium;
            me.Coins += faces[index];
            return new { month = Key(month), picked = index, coins = faces[index], faces, premium = p.Premium, wallet = Views.Wallet(me) };
        });

        r.Map(s, "POST", "/monthly-pass/premium", c =>
        {
            Account me = c.Me;
            DateTime month = Month(c);
            string transaction = CheckReceipt(c.Required("receipt"));
            if (s.Receipts.TryGetValue(transaction, out var used) && (used.account != me.Id || used.month != Key(month)))
                throw new ApiError(409, "receipt_used", "That purchase has already been redeemed.");
            bool replayed = used.account == me.Id;
            s.Receipts[transaction] = (me.Id, Key(month));
            MonthProgress p = Progress(me, month);
            if (!p.Premium)
            {
                p.Premium = true;
                p.Receipt = transaction;
                // A reward taken before the pass is topped up to the premium face.
                if (p.Picked != null && !p.PickedWithPremium)
                {
                    int premiumCoins = Faces(me, month, true)[p.Picked.Value];
                    me.Coins += premiumCoins - (p.Coins ?? 0);
                    p.Coins = premiumCoins;
                    p.ToppedUp = true;
                }
            }
            return new { month = Key(month), replayed, premium = Premium(p) };
        });

        r.Map(s, "POST", "/challenges/dev/complete", c =>
        {
            c.Dev();
            DateTime month = Month(c);
            Progress(c.Me, month).CompletedMatchId ??= "dev-" + BackendState.RandomToken(6);
            return Snapshot(s, c.Me, month);
        });

        r.Map(s, "POST", "/challenges/dev/reset", c =>
        {
            c.Dev();
            DateTime month = Month(c);
            c.Me.Months.Remove(Key(month));
            return Snapshot(s, c.Me, month);
        });
    }

    /// <summary>The month asked for with ?month=yyyy-MM (time travel, dev servers only), else the real one.</summary>
    static DateTime Month(Call c) => c.Query("month") is string m ? ParseMonth(m, c.State) : Real(c.State);

    static DateTime Real(BackendState s) => new(s.Now.Year, s.Now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

    static DateTime ParseMonth(string text, BackendState s)
    {
        if (!DateTime.TryParseExact(text, "yyyy-MM", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime month))
            throw ApiError.Invalid("month", "The month must look like 2025-03.", "wrong_month");
        month = DateTime.SpecifyKind(month, DateTimeKind.Utc);
        if (month != Real(s) && !s.Settings.DevEndpoints)
            throw ApiError.Invalid("month", "Time travel is not available on this server.", "wrong_month");
        return month;
    }

    static string Key(DateTime month) => month.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    static (string key, string zone, string name, string objective) ChallengeOf(DateTime month) =>
        Challenges[(month.Year * 12 + month.Month - 1) % Challenges.Length];

    static MonthProgress Progress(Account a, DateTime month)
    {
        if (!a.Months.TryGetValue(Key(month), out MonthProgress p)) a.Months[Key(month)] = p = new MonthProgress();
        return p;
    }

    /// <summary>The three card values, in an order fixed per player and month; doubled with the premium pass.</summary>
    static List<int> Faces(Account a, DateTime month, bool premium)
    {
        var random = new Random((int)(a.Id * 7919 + month.Year * 12 + month.Month));
        return BaseFaces.OrderBy(_ => random.Next()).Select(f => premium ? f * 2 : f).ToList();
    }

    static object Premium(MonthProgress p) => new { product_id = PremiumProductId, price_label = PremiumPrice, unlocked = p?.Premium ?? false };

    static object Snapshot(BackendState s, Account a, DateTime month)
    {
        var challenge = ChallengeOf(month);
        a.Months.TryGetValue(Key(month), out MonthProgress p);
        DateTime ends = month.AddMonths(1);
        bool done = p?.CompletedMatchId != null;
        bool claimed = p?.Picked != null;
        DateTime previous = month.AddMonths(-1);
        a.Months.TryGetValue(Key(previous), out MonthProgress last);
        bool carry = last?.CompletedMatchId != null && last.Picked == null;
        return new
        {
            month = new { key = Key(month), ends_at = Api.Iso(ends), days_left = Math.Max(0, (int)Math.Ceiling((ends - Max(s.Now, month)).TotalDays)) },
            challenge = new { key = challenge.key, zone = challenge.zone, name = challenge.name, objective = challenge.objective, scene = s.Settings.MatchScene },
            completion = new { state = done ? "verified" : "open" },
            reward = new
            {
                state = claimed ? "claimed" : done ? "ready" : "locked",
                premium = claimed ? p.PickedWithPremium || p.ToppedUp : p?.Premium ?? false,
                picked = p?.Picked,
                coins = p?.Coins,
                faces = claimed ? Faces(a, month, p.PickedWithPremium || p.ToppedUp) : null,
                topped_up = p?.ToppedUp ?? false,
            },
            carryover = carry ? new { month = Key(previous), challenge_key = ChallengeOf(previous).key } : null,
            premium = Premium(p),
            time_travel = new { enabled = s.Settings.DevEndpoints, real_month = Key(Real(s)), dev = month != Real(s) },
        };
    }

    static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>
    /// Accepts only the in-app-purchase stand-in's receipts:
    /// {"Store":"StandInStore","TransactionID":"standin-…","Payload":"&lt;base64 of {productId, orderId, purchaseTime}&gt;"}
    /// for the premium product, the order id being the transaction id. Returns the transaction id.
    /// </summary>
    static string CheckReceipt(string receipt)
    {
        var bad = ApiError.Invalid("receipt", "That receipt could not be verified.", "invalid_receipt");
        try
        {
            var root = JsonNode.Parse(receipt) as JsonObject;
            string transaction = (string)root?["TransactionID"];
            if ((string)root?["Store"] != "StandInStore" || transaction == null || !transaction.StartsWith("standin-")
                || transaction.Length <= "standin-".Length) throw bad;
            var payload = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)root["Payload"]))) as JsonObject;
            if ((string)payload?["productId"] != PremiumProductId || payload["orderId"]?.ToString() != transaction
                || payload["purchaseTime"] == null) throw bad;
            return transaction;
        }
        catch (Exception e) when (e is not ApiError) { throw bad; }
    }
}
