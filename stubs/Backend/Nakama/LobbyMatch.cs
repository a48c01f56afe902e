// Stand-in for the game's authoritative Nakama match module: the matchmade players join it, it
// announces the roster (op 3), charges the entry fee and sends each player an assignment (op 1:
// game-server host/port from the settings, a one-use ticket, team and slot), or cancels with a
// reason (op 2). The game server redeems tickets through rpc_gs_validate_ticket.
using System.Text;
using System.Text.Json;

namespace Backend;

public partial class Realtime
{
    void StartMatch(List<WaitingTicket> group)
    {
        string mode = group[0].Strings.GetValueOrDefault("mode") ?? "1v1";
        var match = new MatchRecord
        {
            Id = Guid.NewGuid() + ".standin", Mode = mode, Scene = Settings.MatchScene, CreatedAt = _s.Now,
            JoinDeadline = _s.Now.AddSeconds(Settings.MatchJoinTimeoutSeconds),
        };
        // Highest rating first, dealt to the teams in snake order (0,1,1,0,…); free-for-all is a team each.
        var ordered = group.OrderByDescending(t => t.Numbers.GetValueOrDefault("mmr", 1000)).ToList();
        var teamSizes = new Dictionary<int, int>();
        for (int i = 0; i < ordered.Count; i++)
        {
            int team = mode == "FFA" ? i : (i % 4 == 0 || i % 4 == 3) ? 0 : 1;
            teamSizes[team] = teamSizes.GetValueOrDefault(team) + 1;
            SocketSession x = ordered[i].Session;
            match.Seats.Add(new MatchSeat
            {
                UserId = x.User.Id, SessionId = x.Id, Username = NameOf(x.User), AccountId = x.User.AccountId,
                Team = team, Slot = teamSizes[team] - 1, Mmr = ordered[i].Numbers.GetValueOrDefault("mmr", 1000),
            });
        }
        _s.Matches[match.Id] = match;

        var users = group.Select(t => new
        {
            presence = Presence(t.Session, NameOf(t.Session.User)), string_properties = t.Strings, numeric_properties = t.Numbers,
        }).ToList();
        for (int i = 0; i < group.Count; i++)
            Send(group[i].Session, new { matchmaker_matched = new { ticket = group[i].Ticket, match_id = match.Id, users, self = users[i] } });
    }

    object JoinMatch(SocketSession session, string matchId)
    {
        if (matchId == null || !_s.Matches.TryGetValue(matchId, out MatchRecord match) || match.Over)
            throw new NakamaError(0, 4, "Match not found");
        MatchSeat seat = match.Seats.FirstOrDefault(x => x.UserId == session.User.Id)
                         ?? throw new NakamaError(0, 5, "Match join rejected");
        seat.Joined = true;
        seat.SessionId = session.Id;
        var joined = match.Seats.Where(x => x.Joined && SessionOf(x.SessionId) != null).ToList();
        var reply = new
        {
            match_id = match.Id, authoritative = true, label = JsonSerializer.Serialize(new { mode = match.Mode }, Api.Json),
            size = joined.Count,
            presences = joined.Where(x => x != seat).Select(x => Presence(SessionOf(x.SessionId), x.Username)),
            self = Presence(session, seat.Username),
        };
        // The reply goes out first, then the roster, then (once everyone is in) the assignments.
        _afterReply.Add(() => Announce(match));
        return reply;
    }

    void Announce(MatchRecord match)
    {
        if (match.Over) return;
        Broadcast(match, 3, new
        {
            mode = match.Mode,
            players = match.Seats.Select(x => new { userId = x.UserId, username = x.Username, team = x.Team, slot = x.Slot, joined = x.Joined }),
        });
        if (match.Seats.All(x => x.Joined)) Assign(match);
    }

    void Assign(MatchRecord match)
    {
        if (string.IsNullOrEmpty(Settings.GameServerHost) || Settings.GameServerPort <= 0)
        {
            Cancel(match, "no game server available");
            return;
        }
        long fee = Settings.Fees.GetValueOrDefault(match.Mode);
        // Players without a REST account have no wallet, so nothing is charged to them.
        var payers = match.Seats.Select(x => x.AccountId is long id ? _s.Accounts.GetValueOrDefault(id) : null).Where(a => a != null).ToList();
        Account poor = payers.FirstOrDefault(a => a.Coins < fee);
        if (poor != null)
        {
            Cancel(match, $"insufficient coins for the entry fee ({poor.Username})");
            return;
        }
        foreach (Account a in payers) a.Coins -= fee;
        match.Assigned = true;
        foreach (MatchSeat seat in match.Seats)
        {
            seat.Ticket = BackendState.RandomToken();
            _s.Tickets[seat.Ticket] = new IssuedTicket { Ticket = seat.Ticket, MatchId = match.Id, Seat = seat, Mode = match.Mode, Scene = match.Scene };
            SendData(SessionOf(seat.SessionId), match, 1, new
            {
                host = Settings.GameServerHost, port = Settings.GameServerPort, ticket = seat.Ticket, team = seat.Team, slot = seat.Slot,
                mode = match.Mode, scene = match.Scene, matchId = match.Id,
            });
        }
    }

    void Cancel(MatchRecord match, string reason)
    {
        if (match.Over) return;
        Broadcast(match, 2, new { reason });
        match.CancelReason = reason;
    }

    void Broadcast(MatchRecord match, int opCode, object data)
    {
        foreach (MatchSeat seat in match.Seats.Where(x => x.Joined)) SendData(SessionOf(seat.SessionId), match, opCode, data);
    }

    void SendData(SocketSession session, MatchRecord match, int opCode, object data) =>
        Send(session, new
        {
            match_data = new
            {
                match_id = match.Id, op_code = opCode.ToString(), reliable = true,
                data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, Api.Json))),
            },
        });

    bool LeaveMatch(SocketSession session, string matchId)
    {
        if (matchId != null && _s.Matches.TryGetValue(matchId, out MatchRecord match))
        {
            MatchSeat seat = match.Seats.FirstOrDefault(x => x.SessionId == session.Id && x.Joined);
            if (seat != null && !match.Over)
            {
                seat.Joined = false;
                Cancel(match, "a player left before the match started");
            }
        }
        return true;
    }

    void Disconnected(SocketSession session)
    {
        _waiting.RemoveAll(t => t.Session == session);
        foreach (MatchRecord match in _s.Matches.Values.Where(m => !m.Over && m.Seats.Any(x => x.SessionId == session.Id && x.Joined)).ToList())
        {
            match.Seats.First(x => x.SessionId == session.Id).Joined = false;
            Cancel(match, "a player left before the match started");
        }
    }

    /// <summary>Forms matches from the waiting tickets, oldest first, and cancels matches whose players did not all
    /// join in time; run by the server's timer.</summary>
    public void Tick()
    {
        lock (_s.Sync)
        {
            foreach (WaitingTicket t in _waiting.ToList())
                if (_waiting.Contains(t)) TryForm(t);
            foreach (MatchRecord match in _s.Matches.Values.Where(m => !m.Over && _s.Now > m.JoinDeadline).ToList())
                Cancel(match, "a player timed out before the match started");
        }
    }

    /// <summary>rpc_gs_validate_ticket: a ticket this server issued, redeemed once; anything else is refused.</summary>
    public object ValidateTicket(string ticket, string serverId)
    {
        if (ticket == null || !_s.Tickets.TryGetValue(ticket, out IssuedTicket issued))
            return new { ok = false, reason = "unknown ticket" };
        if (issued.Used) return new { ok = false, reason = "ticket already used" };
        issued.Used = true;
        issued.ServerId = serverId;
        return new
        {
            ok = true, user_id = issued.Seat.UserId, username = issued.Seat.Username, match_id = issued.MatchId,
            mode = issued.Mode, scene = issued.Scene, team = issued.Seat.Team, slot = issued.Seat.Slot,
        };
    }
}
