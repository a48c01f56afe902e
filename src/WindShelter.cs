using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Something that blocks the wind for whatever is downwind of it.
///
/// Two queries: Factor works from the registered shelters' positions and a wind
/// direction, giving a sheltered strip behind each one; Cover casts rays from a
/// wind source to a player and counts only colliders that belong to an enabled
/// shelter. Shelters register themselves in a static list, so nothing has to be
/// wired up in the editor.
/// </summary>
public class WindShelter : MonoBehaviour
{
    [Tooltip("Half-width of the sheltered strip (m).")]
    public float radius = 2.2f;

    [Tooltip("How far downwind the shelter reaches (m).")]
    public float coverLength = 4.5f;

    [Tooltip("0..1 - how much of the wind is blocked in the lee.")]
    [Range(0f, 1f)] public float strength = 0.9f;

    public static readonly List<WindShelter> All = new List<WindShelter>();

    /// <summary>
    /// Registration follows enabled state, so disabled shelters are dropped from Factor.
    /// </summary>
    private void OnEnable() { All.Add(this); }
    private void OnDisable() { All.Remove(this); }

    /// <summary>Multiplier on wind-driven pushes at world point p. windDir need not be normalised.</summary>
    public static float Factor(Vector3 p, Vector3 windDir)
    {
        windDir.y = 0f;
        // A vertical or zero wind direction has no lee, so nothing is sheltered.
        if (windDir.sqrMagnitude < 0.0001f) return 1f;
        windDir.Normalize();

        float f = 1f;
        foreach (WindShelter s in All)
        {
            Vector3 d = p - s.transform.position;
            d.y = 0f;
            float along = Vector3.Dot(d, windDir);
            // The strip starts half a radius upwind of the shelter and ends coverLength downwind.
            if (along < -s.radius * 0.5f || along > s.coverLength) continue;
            float across = (d - windDir * along).magnitude;
            if (across > s.radius) continue;

            // Full cover for the first 70 percent of the length, fading linearly to none at the
            // end; with 4.5 m, full to 3.15 m.
            float along01 = along <= s.coverLength * 0.7f ? 1f
                : Mathf.Clamp01(1f - (along - s.coverLength * 0.7f) / (s.coverLength * 0.3f));
            float across01 = across <= s.radius * 0.75f ? 1f
                : Mathf.Clamp01(1f - (across - s.radius * 0.75f) / (s.radius * 0.25f));
            // Overlapping shelters do not stack; the strongest wins.
            f = Mathf.Min(f, 1f - s.strength * along01 * across01);
        }
        return f;
    }

    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    // Rays from the source to the player's body at 1 m and 1.6 m up. The lower
    // ray decides whether there is cover at all; if the upper one is blocked too
    // the shelter counts in full. Only colliders under an enabled shelter count.
    public static float Cover(Vector3 source, Vector3 p)
    {
        float f = 1f;
        float lo = Blocked(source, p + Vector3.up * 1f);
        float hi = Blocked(source, p + Vector3.up * 1.6f);
        // A blocked low ray alone blocks 85 percent of strength; strength 0.9 gives 0.235, or 0.1
        // with both rays blocked. Only the upper ray blocked gives no cover.
        if (lo > 0f) f = Mathf.Min(f, 1f - lo * (hi > 0f ? 1f : 0.85f));
        return f;
    }

    private static float Blocked(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        float dist = d.magnitude;
        if (dist < 0.01f) return 0f;
        // Only the first 16 hits count; triggers are ignored and every layer is tested.
        int n = Physics.RaycastNonAlloc(from, d / dist, Hits, dist, ~0,
            QueryTriggerInteraction.Ignore);
        float best = 0f;
        for (int i = 0; i < n; i++)
        {
            WindShelter s = Hits[i].collider.GetComponentInParent<WindShelter>();
            if (s != null && s.enabled) best = Mathf.Max(best, s.strength);
        }
        return best;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.3f, 0.9f, 0.5f, 0.6f);
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
