/*
 * Data for a level's optional objectives: an enum of objective kinds, a serializable objective
 * with a target, a reward and an optional label key, and a ScriptableObject asset holding them as
 * an ordered list. Label builds the panel text through L10n. It prefers the authored key and
 * otherwise builds the text from the type and target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unity stores enum fields as their numbers, so changing these values would change the meaning of
/// objectives already saved in assets.
/// </summary>
public enum MatchObjectiveType
{
    ReachTheTop = 0,
    CollectCoins = 1,
    FinishWithin = 2,
    NoFalls = 3,
    ReachCheckpoint = 4,
}

// One optional objective inside a MatchObjectiveSet.
[Serializable]
public class MatchObjective
{
    public MatchObjectiveType type;

    [Tooltip("Coins for CollectCoins, seconds for FinishWithin, checkpoints for ReachCheckpoint. Unused by ReachTheTop and NoFalls.")]
    [Min(0)]
    public int target;

    [Tooltip("Coins added to the run's award when this is completed. The server clamps the run's total bonus to OBJECTIVE_BONUS_MAX.")]
    [Min(0)]
    public int reward;

    [Tooltip("UI-table key for what the objectives panel says. Empty writes it from the type and target, such as \"Collect 50 coins\".")]
    public string label;

    public string Label
    {
        get
        {
            // An authored key takes precedence over the generated wording for every type.
            if (!string.IsNullOrEmpty(label))
                return L10n.Get(label);

            switch (type)
            {
                case MatchObjectiveType.ReachTheTop:
                    return L10n.Get("objective.reach_the_top");

                case MatchObjectiveType.CollectCoins:
                    return L10n.Get("objective.collect_coins", target);

                case MatchObjectiveType.FinishWithin:
                    // A target of 120 reads as 2 minutes and 90 as 90 seconds. A target of 0
                    // passes the check and reads as 0 minutes.
                    return target % 60 == 0
                        ? L10n.Get("objective.complete_in_minutes", target / 60)
                        : L10n.Get("objective.complete_in_seconds", target);

                case MatchObjectiveType.NoFalls:
                    return L10n.Get("objective.no_falls");

                case MatchObjectiveType.ReachCheckpoint:
                    // Exactly one checkpoint uses the singular wording; any other count is passed
                    // in.
                    return target == 1
                        ? L10n.Get("objective.reach_a_checkpoint")
                        : L10n.Get("objective.reach_checkpoints", target);

                default:
                    // A value outside the named cases shows its enum name, or its number if it has
                    // no name.
                    return type.ToString();
            }
        }
    }
}

// Optional objectives for a level, shown in the panel in the order they were
// authored.
[CreateAssetMenu(fileName = "Objectives", menuName = "VelvoDor/Match Objectives")]
public class MatchObjectiveSet : ScriptableObject
{
    [Tooltip("Shown top to bottom in the objectives panel, which is laid out for up to four.")]
    public List<MatchObjective> objectives = new List<MatchObjective>();
}
