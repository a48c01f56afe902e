// Stand-in for Laravel's API resources: the JSON shapes of users, wallets, stats, progression, bans
// and friend cards, as src/LaravelDtos.cs reads them (snake_case field names).
namespace Backend;

public static class Views
{
    public static object Wallet(Account a) => new { coins = a.Coins, diamonds = a.Diamonds };

    public static object Stats(BackendState s, Account a)
    {
        var st = BackendState.Stats(a.Matches);
        return new { wins = st.wins, losses = st.losses, current_streak = st.current, best_streak = st.best };
    }

    public static object Progression(BackendState s, Account a)
    {
        long points = s.SeasonPoints(a);
        long xp = BackendState.Xp(a);
        int level = BackendState.LevelFor(xp);
        var season = s.Season();
        return new
        {
            season = season.key,
            points,
            tier = BackendState.TierFor(points),
            xp,
            level,
            next_level_xp = level < BackendState.MaxLevel ? BackendState.Levels[level] : (long?)null,
            ranked = s.InWindow(a, season.start, season.end).Any(),
        };
    }

    public static object Ban(BackendState s, Account a)
    {
        Ban b = s.ActiveBan(a);
        if (b == null) return null;
        return new
        {
            id = b.Id, reason = b.Reason, until = b.Until, permanent = b.Permanent, strike = b.Strike,
            permanent_after = b.PermanentAfter, appeal = Appeal(b.Appeal),
        };
    }

    public static object Appeal(Appeal p) => p == null ? null : new
    {
        status = p.Status, submitted_at = p.SubmittedAt, resolution_note = p.ResolutionNote, automatic = p.Automatic,
    };

    public static object User(BackendState s, Account a) => new
    {
        id = a.Id,
        username = a.Username,
        account_code = a.AccountCode,
        joined_at = a.JoinedAt,
        country = a.Country,
        region = Region(a.Country),
        is_guest = a.IsGuest,
        is_verified = a.IsVerified,
        linked_providers = a.Linked.Keys.ToArray(),
        stats = Stats(s, a),
        progression = Progression(s, a),
        ban = Ban(s, a),
    };

    public static object Card(BackendState s, Account a)
    {
        long points = s.SeasonPoints(a);
        return new
        {
            id = a.Id, username = a.Username, account_code = a.AccountCode, country = a.Country,
            region = Region(a.Country), tier = BackendState.TierFor(points), points,
            level = BackendState.LevelFor(BackendState.Xp(a)),
        };
    }

    public static object Auth(BackendState s, Account a, string token, string devCode = null) => new
    {
        token, nakama_custom_id = a.NakamaCustomId, user = User(s, a), dev_code = s.Settings.ReturnDevCodes ? devCode : null,
    };

    static readonly Dictionary<string, string[]> RegionCountries = new()
    {
        ["mena"] = new[] { "AE", "SA", "QA", "KW", "BH", "OM", "EG", "JO", "LB", "MA", "TN", "DZ", "IQ" },
        ["eu"] = new[] { "GB", "IE", "FR", "DE", "ES", "IT", "NL", "BE", "PT", "SE", "NO", "DK", "FI", "PL", "AT", "CH", "GR", "TR" },
        ["na"] = new[] { "US", "CA", "MX" },
        ["asia"] = new[] { "IN", "PK", "CN", "JP", "KR", "SG", "MY", "ID", "PH", "TH", "VN" },
    };

    public static IEnumerable<string> RegionKeys => RegionCountries.Keys.Append("other");

    /// <summary>The leaderboard region of a country; "other" for any country not listed, null without one.</summary>
    public static string Region(string country) =>
        country == null ? null : RegionCountries.FirstOrDefault(r => r.Value.Contains(country)).Key ?? "other";
}
