/*
 * Grants the dash ability to a tagged player who touches the pickup's trigger, then hides the
 * pickup and optionally brings it back. On entry the handler finds the character's DashSystem,
 * adding one to a CharacterController object if none exists, and activates it for duration. The
 * _taken flag blocks repeat pickups and stops the idle spin while the pickup is hidden.
 */
using UnityEngine;

/// <summary>
/// A collectible dash power-up orb. Place on a GameObject with a Collider set
/// to IsTrigger. When the local player's character touches it, it calls
/// DashSystem.Activate(duration) on the player and disables itself.
/// </summary>
[RequireComponent(typeof(Collider))]
public class DashPickup : MonoBehaviour
{
    [Tooltip("Seconds of dash ability the player receives on pickup.")]
    public float duration = 10f;

    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Idle spin speed in degrees/second so it reads as a pickup. 0 = no spin.")]
    public float spinSpeed = 60f;

    [Tooltip("If greater than 0, the orb reappears this many seconds after pickup. 0 = stays gone.")]
    public float respawnSeconds = 0f;

    private bool _taken;
    private Collider _col;
    private Renderer[] _renderers;

    /// <summary>
    /// Runs when the component is added in the editor and makes the collider a trigger, so
    /// OnTriggerEnter can fire.
    /// </summary>
    private void Reset()
    {
        var c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    private void Awake()
    {
        _col = GetComponent<Collider>();
        // Inactive children are included so that hiding and showing covers every renderer.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    private void Update()
    {
        if (!_taken && spinSpeed != 0f)
            transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_taken) return;
        if (!other.CompareTag(playerTag)) return;

        // The search goes up through parents because the touching collider may be a child. If
        // neither component is found, the pickup is still consumed.
        var dash = other.GetComponentInParent<DashSystem>();
        if (dash == null)
        {
            var cc = other.GetComponentInParent<CharacterController>();
            if (cc != null) dash = cc.gameObject.AddComponent<DashSystem>();
        }
        if (dash != null) dash.Activate(duration);

        _taken = true;
        SetVisible(false);
        // With respawnSeconds 0 no Respawn is scheduled and the pickup stays hidden.
        if (respawnSeconds > 0f) Invoke(nameof(Respawn), respawnSeconds);
    }

    private void Respawn()
    {
        _taken = false;
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        if (_renderers != null)
            foreach (var r in _renderers) if (r != null) r.enabled = visible;
        // Disabling the collider also stops trigger events while the pickup is hidden.
        if (_col != null) _col.enabled = visible;
    }
}
