// Test-only admin hooks (no counterpart in the real servers): ban/unban an account, decide an
// appeal, move the clock. Mapped under /api/_test only when the TestHooks setting is on; tests
// running the backend in-process call the same BackendState methods directly.
namespace Backend;

public static class TestHooks
{
    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        if (!s.Settings.TestHooks) return;

        Account Target(Call c) =>
            (c.Long("user_id") is long id ? s.Accounts.GetValueOrDefault(id) : null)
            ?? s.ByName(c.Str("username")) ?? s.ByCode(c.Str("account_code")) ?? s.ByNakamaId(c.Str("nakama_user_id"))
            ?? throw ApiError.NotFound("player_not_found", "No such account.");

        // Body {user_id|username|account_code|nakama_user_id, reason?, minutes? (absent: permanent)}.
        r.Map(s, "POST", "/_test/ban", c =>
        {
            Account a = Target(c);
            int? minutes = c.Int("minutes");
            s.BanAccount(a.Id, c.Str("reason"), minutes.HasValue ? TimeSpan.FromMinutes(minutes.Value) : null);
            return new { ban = Views.Ban(s, a) };
        });

        r.Map(s, "POST", "/_test/unban", c =>
        {
            s.Unban(Target(c).Id);
            return new { ok = true };
        });

        // Body {user_id…, accept: bool, note?}.
        r.Map(s, "POST", "/_test/appeal", c =>
        {
            Account a = Target(c);
            if (a.Ban?.Appeal == null) throw new ApiError(409, "no_appeal", "There is no appeal to decide.");
            s.ResolveAppeal(a.Id, c.Str("accept") == "true", c.Str("note"));
            return new { ok = true };
        });

        // Body {minutes}: moves the server clock forward (or back) by that much.
        r.Map(s, "POST", "/_test/clock", c =>
        {
            s.ClockOffset += TimeSpan.FromMinutes(c.Int("minutes") ?? 0);
            return new { now = s.Now };
        });
    }
}
