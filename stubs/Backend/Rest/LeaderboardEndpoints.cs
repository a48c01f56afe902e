// Stand-in for the Laravel leaderboard route: global, region and friends scopes over the season,
// today, week, month or all time, ranked by the points of the matches in that window, 20 a page,
// with the caller's own rank.
namespace Backend;

public static class LeaderboardEndpoints
{
    const int PerPage = 20;

    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/leaderboards", c =>
        {
            Account me = c.Me;
            string scope = c.Query("scope") ?? "global";
            string window = c.Query("window") ?? "season";
            int page = Math.Max(1, int.TryParse(c.Query("page"), out int p) ? p : 1);
            if (scope != "global" && scope != "region" && scope != "friends") throw ApiError.Invalid("scope", "Unknown scope.");

            var season = s.Season();
            if (c.Query("season") is string key)
            {
                if (!BackendState.TryParseSeason(key, out DateTime start) || start > s.Now)
                    throw ApiError.Invalid("season", "There is no such season.", "invalid_season");
                season = s.Season(start);
            }
            DateTime now = s.Now, today = now.Date;
            (DateTime from, DateTime to) range = window switch
            {
                "season" => (season.start, season.end),
                "today" => (today, today.AddDays(1)),
                "week" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today.AddDays(1)),
                "month" => (new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc), today.AddDays(1)),
                "all" => (DateTime.MinValue, DateTime.MaxValue),
                _ => throw ApiError.Invalid("window", "Unknown window."),
            };
            if (scope == "friends" && window != "season")
                throw ApiError.Invalid("window", "The friends board only covers the season.", "friends_unavailable");

            string region = null;
            IEnumerable<Account> pool = s.Accounts.Values;
            if (scope == "region")
            {
                region = c.Query("region") ?? Views.Region(me.Country);
                if (region == null || !Views.RegionKeys.Contains(region))
                    throw ApiError.Invalid("region", "That region is not known.", "region_unknown");
                pool = pool.Where(a => Views.Region(a.Country) == region);
            }
            else if (scope == "friends")
            {
                var friends = s.Friendships.Where(f => f.Accepted && (f.From == me.Id || f.To == me.Id))
                    .Select(f => f.From == me.Id ? f.To : f.From).Append(me.Id).ToHashSet();
                pool = pool.Where(a => friends.Contains(a.Id));
            }

            var ranked = pool.Select(a => (a, matches: s.InWindow(a, range.from, range.to).ToList()))
                .Where(x => x.matches.Count > 0)
                .Select(x => (x.a, points: BackendState.PointsOf(x.matches), stats: BackendState.Stats(x.matches)))
                .OrderByDescending(x => x.points).ThenBy(x => x.a.Id).ToList();

            var entries = ranked.Select((x, i) => new
            {
                rank = i + 1, user_id = x.a.Id, username = x.a.Username, country = x.a.Country, region = Views.Region(x.a.Country),
                tier = BackendState.TierFor(s.SeasonPoints(x.a)), points = x.points, current_streak = x.stats.current,
                wins = x.stats.wins, losses = x.stats.losses,
                ratio = x.stats.wins + x.stats.losses == 0 ? 0f : (float)Math.Round((double)x.stats.wins / (x.stats.wins + x.stats.losses), 3),
            }).ToList();

            int mine = ranked.FindIndex(x => x.a.Id == me.Id);
            long myPoints = BackendState.PointsOf(s.InWindow(me, range.from, range.to));
            return new
            {
                entries = entries.Skip((page - 1) * PerPage).Take(PerPage),
                page,
                per_page = PerPage,
                has_more = page * PerPage < entries.Count,
                me = new { rank = mine >= 0 ? mine + 1 : (int?)null, points = myPoints, tier = BackendState.TierFor(s.SeasonPoints(me)), ranked = mine >= 0 },
                season = season.key,
                window,
                scope,
                region,
            };
        });
    }
}
