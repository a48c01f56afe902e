// Stand-in for the Laravel friends routes: the friend list, incoming/outgoing requests, player
// search, adding by account code or username (mutual requests become friendships), accept, remove.
namespace Backend;

public static class FriendsEndpoints
{
    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/friends", c =>
        {
            Account me = c.Me;
            return new { friends = s.Friendships.Where(f => f.Accepted && (f.From == me.Id || f.To == me.Id))
                .Select(f => Views.Card(s, s.Accounts[f.From == me.Id ? f.To : f.From])) };
        });

        r.Map(s, "GET", "/friends/requests", c =>
        {
            Account me = c.Me;
            object Row(Friendship f, long other) => new { id = f.Id, user = Views.Card(s, s.Accounts[other]), requested_at = Api.Iso(f.RequestedAt) };
            return new
            {
                incoming = s.Friendships.Where(f => !f.Accepted && f.To == me.Id).Select(f => Row(f, f.From)),
                outgoing = s.Friendships.Where(f => !f.Accepted && f.From == me.Id).Select(f => Row(f, f.To)),
            };
        });

        r.Map(s, "GET", "/friends/search", c =>
        {
            Account me = c.Me;
            string q = c.Query("q")?.Trim() ?? "";
            if (q.Length < 2) throw ApiError.Invalid("q", "Type at least two characters.", "query_too_short");
            return new
            {
                results = s.Accounts.Values
                    .Where(a => a.Id != me.Id && !s.IsBlockedEitherWay(me, a)
                                && (a.Username.Contains(q, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(a.AccountCode, q, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(a => a.Username).Take(20).Select(a => Views.Card(s, a)),
            };
        });

        r.Map(s, "POST", "/friends/requests", c =>
        {
            Account me = c.Me;
            string code = c.Str("account_code")?.Trim(), name = c.Str("username")?.Trim();
            if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(name))
                throw ApiError.Invalid("account_code", "Enter a friend code or a username.", "target_required");
            Account target = !string.IsNullOrEmpty(code) ? s.ByCode(code) : s.ByName(name);
            if (target == null || s.IsBlockedEitherWay(me, target))
                throw ApiError.NotFound("player_not_found", "No player goes by that.");
            if (target.Id == me.Id) throw ApiError.Invalid("account_code", "You cannot add yourself.", "cannot_add_self");
            Friendship existing = Between(s, me.Id, target.Id);
            if (existing != null && !existing.Accepted && existing.To == me.Id) existing.Accepted = true;
            else if (existing == null)
                s.Friendships.Add(existing = new Friendship { Id = s.NextId(), From = me.Id, To = target.Id, RequestedAt = s.Now });
            return new { id = existing.Id, status = existing.Accepted ? "accepted" : "pending", user = Views.Card(s, target) };
        });

        r.Map(s, "POST", "/friends/requests/{id}/accept", c =>
        {
            Account me = c.Me;
            long id = long.TryParse(c.Route("id"), out long v) ? v : 0;
            Friendship f = s.Friendships.FirstOrDefault(x => x.Id == id && x.To == me.Id && !x.Accepted)
                           ?? throw ApiError.NotFound("request_not_found", "That friend request is gone.");
            f.Accepted = true;
            return new { ok = true, user = Views.Card(s, s.Accounts[f.From]) };
        });

        // The id is a friendship (request) id, or else a friend's user id as the friend list gives it.
        r.Map(s, "DELETE", "/friends/{id}", c =>
        {
            Account me = c.Me;
            long id = long.TryParse(c.Route("id"), out long v) ? v : 0;
            Friendship f = s.Friendships.FirstOrDefault(x => x.Id == id && (x.From == me.Id || x.To == me.Id))
                           ?? Between(s, me.Id, id) ?? throw ApiError.NotFound("friend_not_found", "That player is not a friend.");
            s.Friendships.Remove(f);
            return new { ok = true };
        });
    }

    static Friendship Between(BackendState s, long a, long b) =>
        s.Friendships.FirstOrDefault(f => (f.From == a && f.To == b) || (f.From == b && f.To == a));
}
