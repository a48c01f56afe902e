// Stand-in for the Laravel progression rules: seasons, tiers by points, the level/XP curve and
// the stats, all computed from an account's match history.
namespace Backend;

public partial class BackendState
{
    public static readonly (string key, string label, long min)[] Tiers =
        { ("noob", "Noob", 0), ("pro", "Pro", 500), ("legend", "Legend", 1500), ("titan", "Titan", 3000) };

    public static readonly Dictionary<string, long> PointsTable = new() { ["win"] = 30, ["loss"] = -10, ["mvp"] = 10 };

    public const int MaxLevel = 30;

    /// <summary>Total XP needed to reach each level, 1-based: level 1 needs 0, level 2 needs 100, level 3 300…</summary>
    public static readonly List<long> Levels = Enumerable.Range(1, MaxLevel).Select(l => 50L * (l - 1) * l).ToList();

    /// <summary>Seasons are calendar quarters, keyed e.g. "2025-Q1".</summary>
    public (string key, DateTime start, DateTime end) Season(DateTime? at = null)
    {
        DateTime t = at ?? Now;
        var start = new DateTime(t.Year, (t.Month - 1) / 3 * 3 + 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return ($"{t.Year}-Q{(t.Month - 1) / 3 + 1}", start, start.AddMonths(3));
    }

    public static bool TryParseSeason(string key, out DateTime start)
    {
        start = default;
        string[] parts = key?.Split("-Q") ?? Array.Empty<string>();
        if (parts.Length != 2 || !int.TryParse(parts[0], out int year) || !int.TryParse(parts[1], out int q)
            || q < 1 || q > 4 || year < 2000 || year > 2100) return false;
        start = new DateTime(year, (q - 1) * 3 + 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return true;
    }

    public IEnumerable<MatchEntry> InWindow(Account a, DateTime from, DateTime to) =>
        a.Matches.Where(m => m.FinishedAt >= from && m.FinishedAt < to);

    public static long PointsOf(IEnumerable<MatchEntry> matches) => Math.Max(0, matches.Sum(m => (long)m.PointsDelta));

    public long SeasonPoints(Account a)
    {
        var season = Season();
        return PointsOf(InWindow(a, season.start, season.end));
    }

    public static string TierFor(long points) => Tiers.Last(t => points >= t.min).key;

    public static int TierRank(string key) => Array.FindIndex(Tiers, t => t.key == key);

    public static long Xp(Account a) => Math.Max(0, a.Matches.Sum(m => (long)m.XpDelta));

    public static int LevelFor(long xp) => Levels.FindLastIndex(need => xp >= need) + 1;

    public static (int wins, int losses, int current, int best) Stats(IEnumerable<MatchEntry> matches)
    {
        int wins = 0, losses = 0, run = 0, best = 0;
        foreach (MatchEntry m in matches.OrderBy(m => m.FinishedAt))
        {
            if (m.Outcome == "win") { wins++; run++; best = Math.Max(best, run); }
            else { losses++; run = 0; }
        }
        return (wins, losses, run, best);
    }

    /// <summary>Matchmaking rating: 1000 plus the season's points.</summary>
    public double Mmr(Account a) => a == null ? 1000 : 1000 + SeasonPoints(a);

    /// <summary>Adds made-up finished matches to an account's history (the dev "simulate" tool).</summary>
    public int Simulate(Account a, int count)
    {
        string[] modes = { "1v1", "2v2", "5v5", "FFA" };
        var random = new Random();
        for (int i = 0; i < count; i++)
        {
            bool win = random.Next(2) == 0;
            bool mvp = win && random.Next(4) == 0;
            a.Matches.Add(new MatchEntry
            {
                MatchId = "sim-" + RandomToken(8),
                Mode = modes[random.Next(modes.Length)],
                Outcome = win ? "win" : "loss",
                PointsDelta = (int)(win ? PointsTable["win"] + (mvp ? PointsTable["mvp"] : 0) : PointsTable["loss"]),
                XpDelta = win ? 120 : 60,
                FinishedAt = Now.AddMinutes(-(i + 1) * 97 - random.Next(30)),
                Scene = Settings.MatchScene,
                Altitude = random.Next(40, 400),
                Falls = random.Next(0, 7),
                Coins = random.Next(5, 60),
                Mvp = mvp,
                Dev = true,
            });
        }
        return count;
    }
}
