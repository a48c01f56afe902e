using System;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

[System.Serializable]
public class MatchAssignment
{
    public string host;
    public int port;
    public string ticket;
    public int team;
    public int slot;
    public string mode;
    public string scene;
    public string matchId;

    /// <summary>
    /// Team, slot, mode and scene are not checked; an assignment needs only host, a positive port
    /// and a ticket.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(host) && port > 0 && !string.IsNullOrEmpty(ticket);

    public override string ToString() =>
        $"{mode} on {host}:{port} as team {team} slot {slot} (match {matchId})";
}

// --- Roster ------------------------------------------------------------
//
// Teams are matchmade, not chosen. The game server announces the current
// team assignment as a roster.
// -----------------------------------------------------------------------

/// <summary>One matchmade player as the game server sees them.</summary>
[System.Serializable]
public class RosterPlayer
{
    public string userId;
    public string username;
    public int team;
    public int slot;
    public bool joined;
}

/// <summary>The server's current team assignment.</summary>
[System.Serializable]
public class MatchRoster
{
    public string mode;
    public System.Collections.Generic.List<RosterPlayer> players =
        new System.Collections.Generic.List<RosterPlayer>();

    /// <summary>
    /// A null player list counts as 0 instead of throwing.
    /// </summary>
    public int Count => players?.Count ?? 0;

    /// <summary>Players on one team, sorted by slot.</summary>
    public System.Collections.Generic.List<RosterPlayer> Team(int team)
    {
        var result = new System.Collections.Generic.List<RosterPlayer>();
        if (players == null) return result;
        foreach (var p in players) if (p.team == team) result.Add(p);
        // Sorting the copy leaves the roster's own order untouched; equal slots keep no guaranteed
        // order.
        result.Sort((a, b) => a.slot.CompareTo(b.slot));
        return result;
    }
}

/// <summary>
/// The server ended the match before anyone won.
/// </summary>
[System.Serializable]
public class MatchCancelled
{
    public string reason;
}
