using System.Collections.Generic;
using UnityEngine;

/// <summary>Evaluates the active map's objective set against the live session. Reset when a match arms it</summary>
public static class MatchObjectives
{
    /// <summary>
    /// Parallel to _states by index: Begin always adds to both together, so an index valid for one
    /// is valid for the other.
    /// </summary>
    private static readonly List<MatchObjective> _objectives = new();
    private static readonly List<MatchObjectiveState> _states = new();

    /// <summary>How many are set</summary>
    public static int Count => _objectives.Count;

    /// <summary>Coins the completed ones add, to <see cref="MatchSession.CoinsCollected"/> at the end.</summary>
    public static int BonusEarned { get; private set; }

    /// <summary>The objective at this index.</summary>
    public static MatchObjective Get(int index) => _objectives[index];

    /// <summary>Where the objective at this index stands.</summary>
    public static MatchObjectiveState StateOf(int index) => _states[index];

    /// <summary>Cleared on entering play mode.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ClearOnPlay() => Begin(null);

    /// <summary>Load a map's set, every one back to <see cref="MatchObjectiveState.Open"/>. Null clears it.</summary>
    public static void Begin(MatchObjectiveSet set)
    {
        _objectives.Clear();
        _states.Clear();
        BonusEarned = 0;

        if (set == null)
            return;

        foreach (var objective in set.objectives)
        {
            if (objective == null)
                continue;

            _objectives.Add(objective);
            _states.Add(MatchObjectiveState.Open);
        }
    }

    /// <summary>
    /// Re-judge each objective off <see cref="MatchSession"/> — call when the match says something worth
    /// judging against happened: a coin picked up, the result recorded, a second joining the party.
    /// A decided one doesn't move again.
    /// </summary>
    public static void Refresh()
    {
        // The bonus is summed afresh on every pass, so a Done objective keeps counting its reward
        // without being stored twice.
        var bonus = 0;
        for (var index = 0; index < _objectives.Count; index++)
        {
            // Only Open ones are judged again, so a Done or Failed state stays fixed even if the
            // session's counters later change.
            if (_states[index] == MatchObjectiveState.Open)
                _states[index] = Evaluate(_objectives[index]);

            if (_states[index] == MatchObjectiveState.Done)
                bonus += _objectives[index].reward;
        }

        // The coins service is told only when the total changes, so repeated refreshes with
        // nothing new cost no call.
        if (bonus == BonusEarned)
            return;

        BonusEarned = bonus;
        MatchCoinsService.SetObjectiveBonus(bonus);
    }

    /// <summary>How far along it stands in <see cref="MatchSession"/> right now — what the checklist shows beside the state.</summary>
    public static int ProgressOf(int index)
    {
        var objective = _objectives[index];
        switch (objective.type)
        {
            case MatchObjectiveType.CollectCoins:
                return Mathf.Min(MatchSession.CoinsCollected, objective.target);

            case MatchObjectiveType.FinishWithin:
                //  Counts down, so an open one is always showing the clock that is on you
                return Mathf.Max(0, objective.target - Mathf.FloorToInt(MatchSession.Elapsed));

            case MatchObjectiveType.ReachCheckpoint:
                return Mathf.Min(MatchSession.CheckpointsReached, objective.target);

            default:
                return 0;
        }
    }

    /// <summary>The <see cref="ProgressOf"/> or a count of it a checklist should show, written ready to draw.</summary>
    public static string ValueOf(int index)
    {
        var objective = _objectives[index];
        var value = ProgressOf(index);

        switch (objective.type)
        {
            case MatchObjectiveType.CollectCoins:
            case MatchObjectiveType.ReachCheckpoint:
                return $"{value}/{objective.target}";

            case MatchObjectiveType.FinishWithin:
                // Seconds as minutes and seconds, so 75 is drawn as "01:15".
                return $"{value / 60:00}:{value % 60:00}";

            default:
                return string.Empty;   //  The other two are judged on the way up, there is nothing to count yet
        }
    }

    /// <summary>
    /// Open means still undecided; missed turns every undecided outcome into Failed once the
    /// session is over.
    /// </summary>
    private static MatchObjectiveState Evaluate(MatchObjective objective)
    {
        //  Once the match is over, anything not done yet has failed
        var missed = MatchSession.IsOver ? MatchObjectiveState.Failed : MatchObjectiveState.Open;

        switch (objective.type)
        {
            case MatchObjectiveType.ReachTheTop:
                return MatchSession.Won ? MatchObjectiveState.Done : missed;

            case MatchObjectiveType.CollectCoins:
                return MatchSession.CoinsCollected >= objective.target ? MatchObjectiveState.Done : missed;

            case MatchObjectiveType.FinishWithin:
                //  Past the time limit it has failed, whatever happens next
                if (MatchSession.Elapsed > objective.target)
                    return MatchObjectiveState.Failed;

                return MatchSession.Won ? MatchObjectiveState.Done : missed;

            case MatchObjectiveType.NoFalls:
                if (MatchSession.Falls > 0)
                    return MatchObjectiveState.Failed;

                return MatchSession.Won ? MatchObjectiveState.Done : missed;

            case MatchObjectiveType.ReachCheckpoint:
                return MatchSession.CheckpointsReached >= objective.target ? MatchObjectiveState.Done : missed;

            default:
                // Unknown types stay Open for good and never add a reward.
                return MatchObjectiveState.Open;
        }
    }
}
