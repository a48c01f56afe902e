using System;
using Mirror;
using UnityEngine;

/// <summary>
/// The match scene's hub: who the local runner is, the map's height range, and the win. Any
/// client whose runner reaches the goal reports it here; online the server's MatchGoalArbiter
/// decides and announces the winner to everyone, offline the local team wins at once.
/// </summary>
[DisallowMultipleComponent]
public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    /// <summary>A match was won, by this team.</summary>
    public static event Action<int> OnMatchWon;

    [Tooltip("World height of the bottom of the climb.")]
    public float minimumHeight = 0f;
    [Tooltip("World height of the summit.")]
    public float maximumHeight = 100f;

    /// <summary>The runner this computer controls, or null before it spawns.</summary>
    public PlayerController MyPlayer => PlayerController.Local;

    /// <summary>The local runner's height, or the bottom of the climb without one.</summary>
    public float CurrentHeight => MyPlayer != null ? MyPlayer.transform.position.y : minimumHeight;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("GameManager: a second GameManager in the scene; the newest one is used.", this);
        }
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static void RaiseMatchWon(int winningTeam)
    {
        OnMatchWon?.Invoke(winningTeam);
    }

    /// <summary>
    /// The local runner reached the goal. Online the server is asked to decide (the first team
    /// to report wins); offline this computer's team wins.
    /// </summary>
    public static void ReportLocalPlayerReachedGoal()
    {
        if (NetworkClient.active)
        {
            if (MatchGoalArbiter.Instance != null)
                MatchGoalArbiter.Instance.CmdReportGoal();
            else
                Debug.LogWarning("GameManager: the goal was reached but the scene has no MatchGoalArbiter to report to.");
            return;
        }

        RaiseMatchWon(MatchSession.LocalTeam);
    }
}
