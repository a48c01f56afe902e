/*
 * A spinning trigger orb that grants timed wall climbing. When a collider with the player tag
 * enters, it calls Activate on the player's WallClimbSystem and hides its own renderers and
 * collider. If respawnSeconds is positive, it brings itself back after that delay through Invoke.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class WallClimbPickup : MonoBehaviour
{
    [Tooltip("Seconds of wall-climb ability the player receives on pickup.")]
    public float duration = 10f;

    [Tooltip("Seconds before the orb reappears after being collected. 0 = stays gone.")]
    public float respawnSeconds = 15f;

    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Idle spin speed in degrees/second so it reads as a pickup. 0 = no spin.")]
    public float spinSpeed = 60f;

    private bool _taken;
    private Collider _col;
    private Renderer[] _renderers;

    void Reset()
    {
        var col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    void Awake()
    {
        _col = GetComponent<Collider>();
        // Passing true includes inactive children, so SetVisible reaches them too.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    void Update()
    {
        if (!_taken && spinSpeed != 0f)
            transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.Self);
    }

    void OnTriggerEnter(Collider other)
    {
        if (_taken) return;
        // The tag is checked on the entering collider's own GameObject, not on its parents.
        if (!other.CompareTag(playerTag)) return;

        // Use the player's WallClimbSystem, adding one next to its
        // PlayerTraversalController if it has none yet.
        var system = other.GetComponentInParent<WallClimbSystem>();
        // With no WallClimbSystem above the collider, one is added beside the
        // PlayerTraversalController it needs; if neither exists, the orb is still consumed without
        // effect.
        if (system == null)
        {
            var traversal = other.GetComponentInParent<PlayerTraversalController>();
            if (traversal != null)
                system = traversal.gameObject.AddComponent<WallClimbSystem>();
        }

        if (system != null) system.Activate(duration);

        _taken = true;
        SetVisible(false);

        if (respawnSeconds > 0f) Invoke(nameof(Respawn), respawnSeconds);
    }

    void Respawn()
    {
        _taken = false;
        SetVisible(true);
    }

    void SetVisible(bool visible)
    {
        if (_renderers != null)
        {
            foreach (var r in _renderers)
                if (r != null) r.enabled = visible;
        }
        if (_col != null) _col.enabled = visible;
    }
}
