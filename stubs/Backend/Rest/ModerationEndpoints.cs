// Stand-in for the Laravel moderation routes: the ban and its appeal, report reasons, player
// reports (with their refusal codes) and blocks.
namespace Backend;

public static class ModerationEndpoints
{
    public static readonly (string key, string label)[] Reasons =
    {
        ("cheating", "Cheating or hacking"), ("harassment", "Harassment or hate"), ("offensive_name", "Offensive name"),
        ("griefing", "Griefing or sabotage"), ("afk", "Idle or leaving matches"), ("other", "Something else"),
    };

    static readonly TimeSpan ReportCooldown = TimeSpan.FromHours(24);

    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/moderation/ban", c => new { ban = Views.Ban(s, c.Me) });

        r.Map(s, "POST", "/moderation/appeal", c =>
        {
            Account me = c.Me;
            Ban ban = s.ActiveBan(me) ?? throw new ApiError(409, "not_banned", "There is no ban to appeal.");
            if (ban.Appeal != null) throw new ApiError(409, "appeal_exists", "This ban has already been appealed.");
            string message = c.Str("message")?.Trim() ?? "";
            if (message.Length < 10) throw ApiError.Invalid("message", "The appeal must be at least 10 characters.", "too_short");
            if (message.Length > 1000) throw ApiError.Invalid("message", "The appeal may not be longer than 1000 characters.");
            ban.Appeal = new Appeal { SubmittedAt = s.Now, Message = message };
            return new { appeal = Views.Appeal(ban.Appeal) };
        });

        r.Map(s, "GET", "/moderation/reasons", c =>
        {
            _ = c.Me;
            return new { reasons = Reasons.Select(x => new { key = x.key, label = x.label }) };
        });

        r.Map(s, "POST", "/moderation/reports", c =>
        {
            Account me = c.Me;
            if (s.ActiveBan(me) != null)
                throw new ApiError(403, "banned", "Your account is banned, so it cannot send reports.");
            Account target = s.ByNakamaId(c.Str("nakama_user_id"));
            if (target == null || target.Id == me.Id)
                throw ApiError.NotFound("player_not_found", "That player could not be found.");
            string reason = c.Str("reason");
            if (!Reasons.Any(x => x.key == reason)) throw ApiError.Invalid("reason", "Choose one of the listed reasons.", "bad_reason");
            string note = c.Str("note")?.Trim();
            if (note?.Length > 500) throw ApiError.Invalid("note", "The note may not be longer than 500 characters.");

            // A report also blocks the player for the reporter.
            bool blocked = Block(s, me, target);
            if (me.ReportsByTarget.TryGetValue(target.Id, out Report last) && s.Now - last.At < ReportCooldown)
                throw new ApiError(429, "report_cooldown", "You have already reported this player recently.",
                    extra: new { id = last.Id, status = last.Status, blocked });

            var report = new Report
            {
                Id = s.NextId(), Reporter = me.Id, Target = target.Id, Reason = reason,
                Note = note, MatchId = c.Str("match_id"), At = s.Now,
            };
            s.Reports.Add(report);
            me.ReportsByTarget[target.Id] = report;
            return new { id = report.Id, status = report.Status, blocked };
        });

        r.Map(s, "POST", "/moderation/blocks", c =>
        {
            Account me = c.Me;
            Account target = c.Has("user_id") ? s.Accounts.GetValueOrDefault(c.Long("user_id") ?? 0) : s.ByNakamaId(c.Str("nakama_user_id"));
            if (target == null) throw ApiError.NotFound("player_not_found", "That player could not be found.");
            if (target.Id == me.Id) throw ApiError.Invalid("user_id", "You cannot block yourself.", "cannot_block_self");
            Block(s, me, target);
            return new { ok = true, user = Views.Card(s, target) };
        });

        r.Map(s, "DELETE", "/moderation/blocks/{userId}", c =>
        {
            Account me = c.Me;
            long id = long.TryParse(c.Route("userId"), out long v) ? v : 0;
            if (!s.Accounts.ContainsKey(id)) throw ApiError.NotFound("player_not_found", "That player could not be found.");
            me.Blocked.Remove(id);
            return new { ok = true };
        });

        r.Map(s, "GET", "/moderation/blocks", c =>
        {
            Account me = c.Me;
            return new { blocked = me.Blocked.Select(id => Views.Card(s, s.Accounts[id])) };
        });
    }

    /// <summary>Blocks target for me and ends any friendship or request between the two.</summary>
    public static bool Block(BackendState s, Account me, Account target)
    {
        me.Blocked.Add(target.Id);
        s.Friendships.RemoveAll(f => (f.From == me.Id && f.To == target.Id) || (f.From == target.Id && f.To == me.Id));
        return true;
    }
}
