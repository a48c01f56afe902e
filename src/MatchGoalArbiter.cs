using Mirror;
using UnityEngine;

/// <summary>
/// one per match, on the server. the first team whose player steps on the goal decides the match.
/// </summary>
[RequireComponent(typeof(NetworkIdentity))]
public class MatchGoalArbiter : NetworkBehaviour
{
    public static MatchGoalArbiter Instance { get; private set; }

    // how far (m) the server's copy of the sender's runner may stand from the goal volume: its capsule, and the
    // poses still on their way from its owner.
    const float GoalReachSlack = 2f;

    [SyncVar] bool _decided;

    public bool Decided => _decided;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>sent by a client whose player (any team) triggered the goal volume.</summary>
    [Command(requiresAuthority = false)]
    public void CmdReportGoal(NetworkConnectionToClient sender = null)
    {
        if (_decided || sender == null) return;
        //the sender's own runner must be at the goal on the server too, so a report alone ends nothing.
        var goal = FindAnyObjectByType<VPlatformGoal>();
        if (goal == null || sender.identity == null
            || goal.GetComponent<Collider>().bounds.SqrDistance(sender.identity.transform.position) > GoalReachSlack * GoalReachSlack) return;

        //team comes from the sender's AUTHENTICATED ticket via MirrorTicketAuthenticator.Authed, never
        //from a client-supplied value, so a peer cannot end the match for another team.
        int winningTeam = 0;
        if (MirrorTicketAuthenticator.Authed.TryGetValue(sender.connectionId, out MirrorTicketAuthenticator.AuthedPlayer authed))
        {
            winningTeam = authed.Team;
        }
        else
        {
            Debug.LogWarning($"MatchGoalArbiter: connection {sender.connectionId} reached the goal " +
                             "but has no authenticated ticket; reporting team 0.");
        }

        _decided = true;
        Debug.Log($"MatchGoalArbiter: team {winningTeam} reached the summit; ending match.");

        RpcMatchWon(winningTeam);

        if (MatchLifecycle.Instance != null)
            MatchLifecycle.Instance.EndMatch(winningTeam);
    }

    [ClientRpc]
    void RpcMatchWon(int winningTeam)
    {
        GameManager.RaiseMatchWon(winningTeam);
    }
}
