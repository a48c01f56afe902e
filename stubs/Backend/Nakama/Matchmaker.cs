// Stand-in for Nakama's matchmaker: tickets with string/numeric properties and a query
// ("+properties.mode:1v1 +properties.queue:random +properties.tier_rank:>=0 …"; "+" required,
// "-" excluded, ranges >=, <=, >, <). As Nakama's matchmaker runs on an interval, matches form on the
// server's tick (after each matchmaker_add was answered) once enough mutually matching tickets of
// different users wait; each is sent matchmaker_matched for the authoritative match it starts.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Backend;

public sealed class WaitingTicket
{
    public string Ticket;
    public SocketSession Session;
    public int MinCount, MaxCount;
    public List<(char op, string field, string value)> Terms;
    public Dictionary<string, string> Strings = new();
    public Dictionary<string, double> Numbers = new();
}

public partial class Realtime
{
    readonly List<WaitingTicket> _waiting = new();

    /// <summary>Tickets waiting now (for tests and the lobby screen's own checks).</summary>
    public int WaitingCount { get { lock (_s.Sync) return _waiting.Count; } }

    string AddTicket(SocketSession session, JsonObject m)
    {
        Account account = _s.ByNakamaId(session.User.Id);
        if (account != null && _s.ActiveBan(account) != null)
            throw new NakamaError(0, 3, "jd_banned: this account is banned from matchmaking.");
        int min = (int?)m["min_count"] ?? 0, max = (int?)m["max_count"] ?? 0;
        if (min < 2) throw new NakamaError(0, 3, "Invalid minimum count, must be >= 2");
        if (max < min) throw new NakamaError(0, 3, "Invalid maximum count, must be >= minimum count");
        if (_waiting.Count(t => t.Session == session) >= 3) throw new NakamaError(0, 3, "Too many matchmaker tickets");
        var ticket = new WaitingTicket
        {
            Ticket = Guid.NewGuid().ToString(), Session = session, MinCount = min, MaxCount = max,
            Terms = Parse((string)m["query"] ?? "*"),
        };
        foreach (var p in m["string_properties"] as JsonObject ?? new JsonObject()) ticket.Strings[p.Key] = (string)p.Value;
        foreach (var p in m["numeric_properties"] as JsonObject ?? new JsonObject()) ticket.Numbers[p.Key] = (double)p.Value;
        _waiting.Add(ticket);
        return ticket.Ticket;
    }

    bool RemoveTicket(SocketSession session, string ticket)
    {
        if (_waiting.RemoveAll(t => t.Ticket == ticket && t.Session == session) == 0)
            throw new NakamaError(0, 3, "Matchmaker ticket not found");
        return true;
    }

    static List<(char op, string field, string value)> Parse(string query)
    {
        var terms = new List<(char, string, string)>();
        foreach (string raw in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw == "*") continue;
            char op = raw[0] == '+' || raw[0] == '-' ? raw[0] : ' ';
            string term = op == ' ' ? raw : raw.Substring(1);
            int colon = term.IndexOf(':');
            if (colon <= 0 || colon == term.Length - 1) throw new NakamaError(0, 3, "Invalid matchmaker query: " + raw);
            terms.Add((op, term.Substring(0, colon), term.Substring(colon + 1).Trim('"')));
        }
        return terms;
    }

    /// <summary>Whether the other ticket's properties meet every required and excluded term of this query.</summary>
    static bool Accepts(WaitingTicket query, WaitingTicket other)
    {
        foreach (var (op, field, value) in query.Terms)
        {
            if (op == ' ') continue; // optional terms only rank candidates
            string name = field.StartsWith("properties.") ? field.Substring(11) : field;
            bool hit = Holds(other, name, value);
            if (op == '+' ? !hit : hit) return false;
        }
        return true;
    }

    static bool Holds(WaitingTicket t, string name, string value)
    {
        if (t.Numbers.TryGetValue(name, out double n))
        {
            string[] ops = { ">=", "<=", ">", "<" };
            string op = ops.FirstOrDefault(value.StartsWith) ?? "=";
            if (!double.TryParse(op == "=" ? value : value.Substring(op.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return false;
            return op switch { ">=" => n >= v, "<=" => n <= v, ">" => n > v, "<" => n < v, _ => n == v };
        }
        return t.Strings.TryGetValue(name, out string s) && s == value;
    }

    /// <summary>Gathers mutually matching tickets of other users, oldest first; forms a match once the size is met.</summary>
    void TryForm(WaitingTicket fresh)
    {
        int size = fresh.MaxCount;
        var group = new List<WaitingTicket> { fresh };
        foreach (WaitingTicket t in _waiting)
        {
            if (group.Count == size) break;
            if (t == fresh || t.MinCount > size || t.MaxCount < size) continue;
            if (group.Any(g => g.Session.User.Id == t.Session.User.Id || !Accepts(g, t) || !Accepts(t, g))) continue;
            group.Add(t);
        }
        if (group.Count < Math.Max(size, fresh.MinCount)) return;
        foreach (WaitingTicket t in group) _waiting.Remove(t);
        StartMatch(group);
    }
}
