using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The server's side of one match. When a team wins (MatchGoalArbiter) or is left alone because
/// every runner of the other teams dropped, it tells the clients and holds the result for
/// <see cref="resultHoldSeconds"/> so the clients can read it and head home; then it reloads the
/// map, taking anyone still connected with it, and the server is ready for its next match. If
/// everyone leaves, it reloads at once.
/// </summary>
[DisallowMultipleComponent]
public class MatchLifecycle : NetworkBehaviour
{
    public static MatchLifecycle Instance { get; private set; }

    [Tooltip("Real seconds the result is held before the server reloads the map. Keep it above "
           + "MatchUI's returnSeconds plus reportHoldSeconds.")]
    [Min(0f)] public float resultHoldSeconds = 25f;

    [Tooltip("Real seconds before an empty server reloads the map.")]
    [Min(0f)] public float emptyResetSeconds = 1f;

    private bool _ended;
    private Coroutine _reset;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Server: the match is decided. Later calls are ignored.</summary>
    public void EndMatch(int winningTeam)
    {
        if (!NetworkServer.active || _ended) return;
        _ended = true;
        Debug.Log($"MatchLifecycle: team {winningTeam} won; holding the result for {resultHoldSeconds:0.#} s.");

        ScheduleReset(resultHoldSeconds);
    }

    /// <summary>
    /// Server: a runner dropped (its ticket identity is still readable). A match left with one
    /// team is won by that team; an empty server resets.
    /// </summary>
    public void HandleDisconnect(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active || conn == null) return;

        var teams = new HashSet<int>();
        int others = 0;
        foreach (var kv in NetworkServer.connections)
        {
            if (kv.Value == null || kv.Key == conn.connectionId || kv.Value == NetworkServer.localConnection) continue;
            others++;
            if (MirrorTicketAuthenticator.Authed.TryGetValue(kv.Key, out var authed)) teams.Add(authed.Team);
        }

        if (others == 0)
        {
            Debug.Log("MatchLifecycle: everyone left; resetting the map.");
            ScheduleReset(emptyResetSeconds);
            return;
        }

        if (_ended) return;

        bool dropperKnown = MirrorTicketAuthenticator.Authed.TryGetValue(conn.connectionId, out var dropper);
        if (dropperKnown && teams.Count == 1 && !teams.Contains(dropper.Team))
        {
            int winner = 0;
            foreach (int t in teams) winner = t;
            Debug.Log($"MatchLifecycle: team {dropper.Team} has no runners left; team {winner} wins by forfeit.");
            RpcMatchWon(winner);
            EndMatch(winner);
        }
    }

    [ClientRpc]
    private void RpcMatchWon(int winningTeam)
    {
        GameManager.RaiseMatchWon(winningTeam);
    }

    private void ScheduleReset(float seconds)
    {
        if (_reset != null) StopCoroutine(_reset);
        _reset = StartCoroutine(ResetAfter(seconds));
    }

    private IEnumerator ResetAfter(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        _reset = null;
        NetworkManager manager = NetworkManager.singleton;
        if (manager == null || !NetworkServer.active) yield break;
        string scene = SceneManager.GetActiveScene().name;
        Debug.Log($"MatchLifecycle: reloading '{scene}' for the next match.");
        manager.ServerChangeScene(scene);
    }
}
