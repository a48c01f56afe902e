using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>The match's result, captured once when it ends</summary>
public static class MatchResult
{
    /// <summary>Ranked, the winning team first - the order Results draws the rows in.</summary>
    public static IReadOnlyList<MatchResultRow> Rows => _rows;

    /// <summary>The runner this device controls.</summary>
    public static MatchResultRow Local { get; private set; }

    /// <summary>True only if the match was won.</summary>
    public static bool Won { get; private set; }

    /// <summary>The match's mode, so the screens that read this one don't reach back into the switch.</summary>
    public static GameMode Mode { get; private set; }

    /// <summary>Coins this run added up to.</summary>
    public static int CoinsEarned { get; private set; }

    /// <summary>Objectives settled Done at capture time.</summary>
    public static int ObjectivesDone { get; private set; }

    /// <summary>A team's name</summary>
    public static string TeamName(int team) =>
        team >= 0 && team < TeamNameKeys.Length
            ? L10n.Get(TeamNameKeys[team])
            : L10n.Get("results.team.numbered", team + 1);

    /// <summary>The highest-ranked runner besides the local one on the local team</summary>
    public static MatchResultRow BestTeammate
    {
        get
        {
            if (Local == null)
                return null;

            foreach (var row in _rows)
                if (!row.IsLocal && row.Team == Local.Team)
                    return row;

            return null;
        }
    }

    //  Localisation keys of the team names, by team index
    private static readonly string[] TeamNameKeys = { "matchstart.team.alpha", "matchstart.team.nova" };

    private static readonly List<MatchResultRow> _rows = new();

    /// <summary>Cleared on entering play mode.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ClearOnPlay()
    {
        _rows.Clear();
        Local = null;
    }

    /// <summary>Take the picture. Call once, while the remote runners are still around to be read.</summary>
    public static void Capture()
    {
        _rows.Clear();

        Mode = GlobalScript.CurrentGameMode;
        Won = MatchSession.Won;

        // The run's coins are the ones picked up plus the objective bonus plus SaveOrRisk's share;
        // the bonus is whatever the last Refresh settled on.
        CoinsEarned = MatchSession.CoinsCollected + MatchObjectives.BonusEarned + SaveOrRisk.CoinsEarned;

        ObjectivesDone = 0;
        for (var index = 0; index < MatchObjectives.Count; index++)
            if (MatchObjectives.StateOf(index) == MatchObjectiveState.Done)
                ObjectivesDone++;

        // Can be null when there is no player object; the local row then has no altitude and ranks
        // below runners that have one.
        var local = MatchSession.Player;

        Local = new MatchResultRow
        {
            Name = LocalName(),
            Team = MatchSession.LocalTeam,
            IsLocal = true,
            AltitudeMetres = local != null ? Mathf.Max(0f, local.transform.position.y) : null,
            Falls = MatchSession.Falls,
            Coins = MatchSession.CoinsCollected,
            CoinsOnRoute = MatchSession.CoinsOnRoute
        };
        // Local is added before the remote runners, so the roster pass can still correct its team.
        _rows.Add(Local);

        //  Offline modes have no other runners to read
        if (Mode.IsOnline())
            AddRemoteRunners();

        // Ranking must come last: roster rows and team fixes change the order, and Rank also sets
        // Rank and Mvp.
        Rank();
    }

    /// <summary>What the native share sheet is handed</summary>
    public static string ShareText
    {
        get
        {
            var summit = L10n.Get(Won ? "share.summit_reached" : "share.summit_missed");

            if (Local == null)
                return summit;

            var parts = new List<string>();
            if (Local.AltitudeMetres.HasValue)
                parts.Add(L10n.Get("share.altitude", Local.AltitudeMetres.Value.ToString("N0")));
            // Unknown falls count as 0 and take the plural wording.
            parts.Add(Local.Falls.GetValueOrDefault() == 1
                ? L10n.Get("share.fall_one")
                : L10n.Get("share.falls", Local.Falls.GetValueOrDefault()));
            parts.Add(L10n.Get("share.coins", Local.Coins.GetValueOrDefault(), Local.CoinsOnRoute.GetValueOrDefault()));

            return $"{summit} {string.Join(" - ", parts)}";
        }
    }

    private static string LocalName()
    {
        //  Profile first, then the Laravel session, then the Nakama connection
        var name = ProfileService.Last?.Username;
        if (string.IsNullOrEmpty(name))
            name = LaravelSession.Username;
        if (string.IsNullOrEmpty(name))
            name = NakamaConnection.Instance?.Username;

        return string.IsNullOrEmpty(name) ? L10n.Get("results.you") : name;
    }

    /// <summary>Every remote runner, named off the match roster - the row carries the userId a report needs</summary>
    private static void AddRemoteRunners()
    {
        //  Positions off the avatars on the map, grouped by team
        var byTeam = new Dictionary<int, List<PlayerAvatarSync>>();
        // Only active avatars are found, so a runner whose avatar is gone keeps a roster row but
        // no altitude.
        foreach (var avatar in Object.FindObjectsByType<PlayerAvatarSync>(FindObjectsInactive.Exclude))
        {
            // Owned avatars are skipped, so the local row's altitude comes only from
            // MatchSession.Player.
            if (avatar.isOwned)    //  The local runner is in the row already, with its counters
                continue;

            if (!byTeam.TryGetValue(avatar.Team, out var inTeam))
                byTeam[avatar.Team] = inTeam = new List<PlayerAvatarSync>();

            inTeam.Add(avatar);
        }

        var matchmaking = NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>()
            : null;
        var roster = matchmaking != null ? matchmaking.LastRoster : null;
        var userId = NakamaConnection.Instance?.UserId;

        var remote = new Dictionary<int, List<MatchResultRow>>();

        //  The roster has the names and user ids of the runners
        if (roster != null && roster.players != null)
        {
            foreach (var player in roster.players)
            {
                if (player == null)
                    continue;

                //  The roster's entry for this device is the local row
                if (!string.IsNullOrEmpty(userId) && player.userId == userId)
                {
                    // Overrides the team taken from MatchSession, which can change where the local
                    // row ranks and which runner BestTeammate finds.
                    Local.Team = player.team;     //  The roster is the server's word for the team it seated
                    continue;
                }

                var row = new MatchResultRow
                {
                    Name = player.username,
                    Team = player.team,
                    UserId = player.userId
                };

                _rows.Add(row);

                if (!remote.TryGetValue(row.Team, out var rows))
                    remote[row.Team] = rows = new List<MatchResultRow>();

                rows.Add(row);
            }
        }
        else    //  No roster at all: one unnamed row per avatar on the map
        {
            foreach (var pair in byTeam)
                foreach (var avatar in pair.Value)
                    _rows.Add(new MatchResultRow
                    {
                        Name = L10n.Get("common.runner_caps"),
                        Team = pair.Key,
                        AltitudeMetres = Mathf.Max(0f, avatar.transform.position.y)
                    });

            // Rows without a roster carry no user id, so the results table never makes them
            // tappable for a report.
            return;
        }

        //  A roster row gets an altitude only when its team has exactly one row and one avatar
        foreach (var pair in remote)
        {
            // Avatars carry no user id, so an altitude is matched only when one row and one avatar
            // make the pairing certain; any other team's rows rank at the bottom with a dash.
            if (pair.Value.Count != 1 || !byTeam.TryGetValue(pair.Key, out var onMap) || onMap.Count != 1)
                continue;

            pair.Value[0].AltitudeMetres = Mathf.Max(0f, onMap[0].transform.position.y);
        }
    }

    /// <summary>
    /// The table's order: the winning team first, other teams by their index, and inside a team
    /// rows with an altitude before those without, highest first. On a tie the local row goes first.
    /// The first row is the MVP when it is on the winning team.
    /// </summary>
    private static void Rank()
    {
        var winner = MatchSession.WinningTeam;

        // List.Sort is not stable, so rows equal on every key below can come out in any order.
        _rows.Sort((a, b) =>
        {
            // The winning team sorts first even when its index is higher than another team's.
            var onTop = a.Team == winner;
            var secondOnTop = b.Team == winner;
            if (onTop != secondOnTop)
                return onTop ? -1 : 1;

            if (a.Team != b.Team)
                return a.Team.CompareTo(b.Team);

            if (a.AltitudeMetres.HasValue != b.AltitudeMetres.HasValue)
                return a.AltitudeMetres.HasValue ? -1 : 1;   //  A runner with no altitude still has a row, at the bottom of the team

            // Compares b to a for descending altitude; both are known here, so the 0 default never
            // applies.
            var altitude = b.AltitudeMetres.GetValueOrDefault().CompareTo(a.AltitudeMetres.GetValueOrDefault());
            if (altitude != 0)
                return altitude;

            //  Same altitude: the local row goes first
            if (a.IsLocal != b.IsLocal)
                return a.IsLocal ? -1 : 1;

            return 0;
        });

        for (var index = 0; index < _rows.Count; index++)
        {
            _rows[index].Rank = index + 1;
            // Only the top row can be MVP, and only when it is on the winning team; a lost match
            // with no winning team at the top has no MVP.
            _rows[index].Mvp = index == 0 && _rows[index].Team == winner;
        }
    }
}
