/*
 * Grants a timed double jump through a trigger pickup. When a collider tagged playerTag enters, it
 * finds or adds a DoubleJumpSystem on the player, activates it, and then hides its renderers and
 * collider. The _taken flag blocks repeat pickups until Respawn clears it.
 */
using UnityEngine;

// A single double-jump charge pickup. When taken, the player's DoubleJumpSystem is activated for
// `duration` seconds and lets them jump a second time in mid-air. The duration is tuned per instance.
[RequireComponent(typeof(Collider))]
public class DoubleJumpPickup : MonoBehaviour
{
    [Tooltip("Seconds of double-jump the player receives on pickup.")]
    public float duration = 10f;

    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("If greater than 0, the orb reappears this many seconds after pickup. 0 = stays gone.")]
    public float respawnSeconds = 0f;

    [Tooltip("Idle spin speed in degrees/second so it reads as a pickup. 0 = no spin.")]
    public float spinSpeed = 60f;

    bool _taken;
    Collider _col;
    Renderer[] _renderers;

    /// <summary>
    /// Runs when the component is added or reset in the editor; the collider must be a trigger for
    /// OnTriggerEnter to fire.
    /// </summary>
    void Reset()
    {
        var c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    void Awake()
    {
        _col = GetComponent<Collider>();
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
        if (!other.CompareTag(playerTag)) return;

        // If neither a DoubleJumpSystem nor a CharacterController is found, the orb is still
        // consumed but grants nothing.
        var system = other.GetComponentInParent<DoubleJumpSystem>();
        if (system == null)
        {
            var cc = other.GetComponentInParent<CharacterController>();
            if (cc != null) system = cc.gameObject.AddComponent<DoubleJumpSystem>();
        }

        // Activate keeps the longer of the time left and duration, so taking a 10 s orb with 4 s
        // left gives 10 s, not 14 s.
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
            foreach (var r in _renderers) if (r != null) r.enabled = visible;
        // Disabling the collider stops trigger events while the orb is hidden.
        if (_col != null) _col.enabled = visible;
    }
}
