/*
 * Turns a trigger volume into a goal: when the local player enters it, optionally only while
 * grounded, it marks the summit reached on MatchSession and reports to GameManager, at most once
 * when oneShot is set.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class VPlatformGoal : MonoBehaviour
{
    [Tooltip("Optional: require the player to be grounded, so brushing the volume mid-jump does not count.")]
    [SerializeField] private bool requireGrounded;

    [Tooltip("Only fire once per match.")]
    [SerializeField] private bool oneShot = true;

    private bool _fired;

    /// <summary>
    /// Editor-time Reset makes the required collider a trigger, which OnTriggerEnter depends on.
    /// </summary>
    private void Reset()
    {
        var col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_fired && oneShot) return;
        var pc = other.GetComponentInParent<PlayerController>();
        if (pc == null) return;

        var localPlayer = GameManager.Instance != null ? GameManager.Instance.MyPlayer : null;
        if (localPlayer == null || pc != localPlayer) return;

        if (requireGrounded && !pc.IsGrounded) return;

        _fired = true;
        MatchSession.LocalReachedSummit = true;
        GameManager.ReportLocalPlayerReachedGoal();
    }
}
