// Stand-in for the Laravel profile routes: GET/PATCH /me (with the wallet), the match history with its
// dev simulate/clear tools, and the progression config (season, tiers, points, level curve).
using System.Text.RegularExpressions;

namespace Backend;

public static class ProfileEndpoints
{
    static readonly Regex UsernameFormat = new(@"^[A-Za-z0-9_]{3,16}$");

    public static void CheckUsername(BackendState s, string name, long selfId)
    {
        if (name.Length < 3) throw ApiError.Invalid("username", "Username must be at least 3 characters.");
        if (name.Length > 16) throw ApiError.Invalid("username", "Username may not be longer than 16 characters.");
        if (!UsernameFormat.IsMatch(name)) throw ApiError.Invalid("username", "Username may only contain letters, numbers and underscores.");
        if (s.UsernameTaken(name, selfId)) throw ApiError.Invalid("username", "That username is already taken.", "username_taken");
    }

    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/me", c =>
        {
            Account me = c.Me;
            return new { user = Views.User(s, me), wallet = Views.Wallet(me), stats = Views.Stats(s, me), progression = Views.Progression(s, me) };
        });

        r.Map(s, "PATCH", "/me", c =>
        {
            Account me = c.Me;
            string username = c.Str("username")?.Trim();
            string country = c.Str("country")?.Trim();
            if (username == null && country == null) throw ApiError.Invalid("username", "Nothing to update.");
            if (username != null) CheckUsername(s, username, me.Id);
            if (country != null && !Regex.IsMatch(country, "^[A-Za-z]{2}$"))
                throw ApiError.Invalid("country", "The country must be a two-letter country code.");
            if (username != null) me.Username = username;
            if (country != null) me.Country = country.ToUpperInvariant();
            return new { user = Views.User(s, me) };
        });

        r.Map(s, "GET", "/me/matches", c =>
        {
            Account me = c.Me;
            int page = Math.Max(1, int.TryParse(c.Query("page"), out int p) ? p : 1);
            int perPage = Math.Clamp(int.TryParse(c.Query("per_page"), out int pp) ? pp : 20, 1, 50);
            var all = me.Matches.OrderByDescending(m => m.FinishedAt).ToList();
            var rows = all.Skip((page - 1) * perPage).Take(perPage).Select(m => new
            {
                match_id = m.MatchId, mode = m.Mode, outcome = m.Outcome, points_delta = m.PointsDelta, xp_delta = m.XpDelta,
                finished_at = m.FinishedAt, scene = m.Scene, altitude = m.Altitude, falls = m.Falls, coins = m.Coins, mvp = m.Mvp,
            });
            return new { matches = rows, page, per_page = perPage, has_more = page * perPage < all.Count, total = all.Count, dev = s.Settings.DevEndpoints };
        });

        r.Map(s, "POST", "/me/matches/dev/simulate", c =>
        {
            c.Dev();
            int count = c.Int("count") ?? 5;
            if (count < 1 || count > 50) throw ApiError.Invalid("count", "The count must be between 1 and 50.");
            return new { added = s.Simulate(c.Me, count), removed = 0 };
        });

        r.Map(s, "POST", "/me/matches/dev/clear", c =>
        {
            c.Dev();
            return new { added = 0, removed = c.Me.Matches.RemoveAll(m => m.Dev) };
        });

        r.Map(s, "GET", "/progression/config", c =>
        {
            _ = c.Me;
            var season = s.Season();
            return new
            {
                season = new { key = season.key, starts_at = Api.Iso(season.start), ends_at = Api.Iso(season.end) },
                tiers = BackendState.Tiers.Select(t => new { key = t.key, label = t.label, min_points = t.min }),
                points = BackendState.PointsTable,
                levels = BackendState.Levels,
                max_level = BackendState.MaxLevel,
            };
        });
    }
}
