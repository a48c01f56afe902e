using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A spawn marker placed in the scene for one slot of one team. Every enabled marker is
/// listed in <see cref="All"/>.
/// </summary>
[DisallowMultipleComponent]
public class TeamSpawnPoint : MonoBehaviour
{
    /// <summary>0 = Team A, 1 = Team B. Free For All uses 0-3, one per player.</summary>
    [Tooltip("0 = Team A, 1 = Team B. Free For All uses 0-3, one per player.")]
    [Range(0, 3)]
    public int teamId;

    /// <summary>Position within the team, 0-based. Must be unique per team.</summary>
    [Tooltip("Position within the team, 0-based. Must be unique per team.")]
    [Min(0)]
    public int slot;

    public static readonly List<TeamSpawnPoint> All = new List<TeamSpawnPoint>();

    void OnEnable()
    {
        // The check guards against adding this twice, so a marker appears in All at most once.
        if (!All.Contains(this))
        {
            All.Add(this);
        }
    }

    void OnDisable()
    {
        All.Remove(this);
    }

    /// <summary>
    /// The point for one (team, slot), or null if none was placed there. The slot is
    /// 0-based.
    /// </summary>
    public static Transform Find(int teamId, int slot)
    {
        foreach (var p in All)
        {
            // With duplicate (team, slot) markers, the first one in All wins, and All follows
            // enable order.
            if (p != null && p.teamId == teamId && p.slot == slot)
            {
                return p.transform;
            }
        }

        return null;
    }

    /// <summary>
    /// The point at <paramref name="index"/> in team-then-slot order, or null if there are
    /// not that many.
    /// </summary>
    public static Transform Nth(int index)
    {
        if (index < 0 || All.Count == 0)
        {
            return null;
        }

        // A sorted copy per call, so All keeps its enable order for Find and AnyForTeam.
        var sorted = new List<TeamSpawnPoint>();
        foreach (var p in All)
        {
            if (p != null)
            {
                sorted.Add(p);
            }
        }

        sorted.Sort((a, b) =>
        {
            if (a.teamId != b.teamId)
            {
                return a.teamId.CompareTo(b.teamId);
            }

            return a.slot.CompareTo(b.slot);
        });

        return index < sorted.Count ? sorted[index].transform : null;
    }

    /// <summary>
    /// The team's point with the lowest slot that exists, found through the same
    /// <see cref="All"/> list as <see cref="Find"/> — so a map with slot 1 and no slot 0
    /// still has an answer. Null if the team has none.
    /// </summary>
    public static Transform AnyForTeam(int teamId)
    {
        TeamSpawnPoint best = null;
        foreach (var p in All)
        {
            if (p == null || p.teamId != teamId)
            {
                continue;
            }

            // Strictly lower wins, so among equal slots the earliest in All stays.
            if (best == null || p.slot < best.slot)
            {
                best = p;
            }
        }

        return best != null ? best.transform : null;
    }
}
