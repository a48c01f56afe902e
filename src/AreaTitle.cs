using UnityEngine;

// Says what an area of the island is called the first time the player is in it.
//
// One of these per area. The title is shown through MatchUI.ShowToast, so it
// appears in the HUD rather than floating in world space.
public class AreaTitle : MonoBehaviour
{
    public string title = "SMALL BIG WORLD";

    [Tooltip("The area, in world space: its centre and size.")]
    public Bounds area = new Bounds(Vector3.zero, Vector3.one * 10f);

    private bool _shown;
    private float _next;

    private void Awake()
    {
        // A headless batch-mode build has no HUD, so the check is turned off there.
        if (Application.isBatchMode) enabled = false;
    }

    private void Update()
    {
        // The area check runs at most four times a second, and never again once shown.
        if (_shown || Time.time < _next) return;
        _next = Time.time + 0.25f;

        // Uses the session's player when there is one, otherwise the local player.
        var player = MatchSession.Player != null ? MatchSession.Player : PlayerController.Local;
        if (player == null || !area.Contains(player.transform.position)) return;
        // Without a HUD the title waits, and _shown stays false so it is tried again.
        if (MatchUI.Instance == null) return;

        MatchUI.Instance.ShowToast(title);
        _shown = true;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.85f, 0.3f, 0.6f);
        Gizmos.DrawWireCube(area.center, area.size);
    }
}
