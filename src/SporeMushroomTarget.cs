using UnityEngine;

/// <summary>
/// Optional: puts a mushroom's launch where the player lands instead of straight
/// up. Add this component to a mushroom and drag a landing marker (on the next
/// platform) into its landing slot.
///
/// SporeMushroomField solves the gravity equation between the start point and
/// this landing point, so the throw follows wherever you drop the marker. The
/// Gizmos line below previews the arc in the editor.
/// </summary>
[DisallowMultipleComponent]
public class SporeMushroomTarget : MonoBehaviour
{
    [Tooltip("Where the player lands. A marker on the next platform.")]
    public Transform landing;
    [Tooltip("Optional: where the throw starts (the player is pulled here during the squash). Empty = the mushroom's own base."), ]
    public Transform launchPoint;
    [Tooltip("How far the arc rises above the higher of take-off and landing (metres). Higher = floatier."), Range(0.8f, 6f)]
    public float arcHeight = 1.8f;

    void OnDrawGizmosSelected()
    {
        if (landing == null) return;
        Gizmos.color = new Color(1f, 0.85f, 0.3f);
        // The preview starts 1.5 m above the mushroom and ignores launchPoint, so it only
        // approximates the real start.
        var a = transform.position + Vector3.up * 1.5f;
        var b = landing.position;
        var peak = Mathf.Max(a.y, b.y) + arcHeight;
        var p0 = a;
        for (int i = 1; i <= 24; i++)
        {
            float u = i / 24f;
            // An approximate parabola from take-off to landing.
            var p = Vector3.Lerp(a, b, u);
            // Linear height between the ends plus a bump of 4k·u(1−u), with k = arcHeight + half
            // the height gap. The bump peaks at u = 0.5.
            p.y = Mathf.Lerp(a.y, b.y, u) + 4f * (peak - Mathf.Max(a.y, b.y) + Mathf.Abs(a.y - b.y) * 0.5f) * u * (1f - u);
            Gizmos.DrawLine(p0, p);
            p0 = p;
        }
        Gizmos.DrawWireSphere(b, 0.4f);
    }
}
