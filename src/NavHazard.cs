using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An area on the nav map that can be dangerous.
///
/// An arrow's danger stage is read from the hazards covering its position, staged
/// by how close the player is. Permanent hazards are always dangerous; timed
/// hazards set IsDangerous from their own script.
/// </summary>
public class NavHazard : MonoBehaviour
{
    public static readonly List<NavHazard> All = new List<NavHazard>();

    [Tooltip("Arrows within this many metres of this object are affected.")]
    public float radius = 8f;
    [Tooltip("Permanent hazards stay live. Timed hazards leave this off and set IsDangerous from script.")]
    public bool alwaysDangerous;

    [Header("Staging by player distance")]
    [Tooltip("Red first appears when the player is this close.")]
    public float appearDistance = 30f;
    [Tooltip("Red starts pulsing when the player is this close.")]
    public float pulseDistance = 15f;
    [Tooltip("Red pulses fast when the player is this close.")]
    public float urgentDistance = 8f;

    private bool _live;

    public bool IsDangerous
    {
        // A permanent hazard stays dangerous whatever a script writes; the setter only changes the
        // timed flag.
        get { return alwaysDangerous || _live; }
        set { _live = value; }
    }

    /// <summary>
    /// The Contains check keeps a hazard from being listed twice.
    /// </summary>
    void OnEnable() { if (!All.Contains(this)) All.Add(this); }
    void OnDisable() { All.Remove(this); }

    public bool Covers(Vector3 point)
    {
        // Squared distances avoid a square root; the edge of the radius counts as covered.
        return (transform.position - point).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Stages run 0 none, 1 shown, 2 pulsing, 3 urgent. The checks assume appearDistance &gt;
    /// pulseDistance &gt; urgentDistance.
    /// </summary>
    public int StageFor(Vector3 playerPos)
    {
        if (!IsDangerous) return 0;
        float d = Vector3.Distance(transform.position, playerPos);
        if (d > appearDistance) return 0;
        if (d > pulseDistance) return 1;
        if (d > urgentDistance) return 2;
        return 3;
    }

    /// <summary>
    /// Overlapping hazards take the most urgent stage among those covering the arrow; with no
    /// hazards the stage is 0.
    /// </summary>
    public static int StageAt(Vector3 arrowPos, Vector3 playerPos)
    {
        int worst = 0;
        for (int i = 0; i < All.Count; i++)
        {
            NavHazard h = All[i];
            if (h == null) continue;
            if (!h.Covers(arrowPos)) continue;
            int s = h.StageFor(playerPos);
            if (s > worst) worst = s;
        }
        return worst;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.2f, 0.2f, 0.5f);
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
