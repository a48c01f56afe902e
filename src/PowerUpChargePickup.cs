/*
 * Spins and bobs a collectible around its spawn position, then on a qualifying trigger entry adds
 * gear charges, plays optional effect and sound, and hides itself. Awake caches the start
 * position, renderers and collider that the other methods use. The _collected flag is the shared
 * state: it stops the motion in Update and the pickup logic in OnTriggerEnter until the
 * Invoke-scheduled Respawn clears it and shows the pickup again.
 */
using TELVOVIO.Audio;
using UnityEngine;

/// <summary>
/// Collectible that grants charges of ONE gear power-up (GearCharges). Only a "Player"-tagged
/// collider collects it, and only when that player is the local owner (or has no PlayerController).
/// World-found gear is also subject to GearCharges.CanPickUpWorldFound.
/// </summary>
[RequireComponent(typeof(Collider))]
public class PowerUpChargePickup : MonoBehaviour
{
    [Header("Grant")]
    [Tooltip("Which gear this pickup gives a charge of.")]
    public PowerUp powerUp = PowerUp.Smoke;
    [Tooltip("Charges added per pickup.")]
    public int charges = 1;

    [Header("Presentation")]
    public float rotationSpeed = 90f;
    public float floatAmplitude = 0.25f;
    public float floatSpeed = 2f;
    [Tooltip("Optional one-shot effect spawned where the pickup was collected.")]
    public GameObject collectEffect;

    [Tooltip("Sound played on collection (AudioManager library name). Empty = none.")]
    public string collectSfx = "powerup_equip";

    [Header("Respawn")]
    [Tooltip("Seconds until the pickup reappears. 0 = stays collected for the match.")]
    public float respawnSeconds = 20f;

    private Vector3 _startPos;
    private bool _collected;
    private Renderer[] _renderers;
    private Collider _collider;

    /// <summary>
    /// Runs when the component is added or reset in the editor, making the collider a trigger so
    /// OnTriggerEnter is called.
    /// </summary>
    private void Reset()
    {
        var col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void Awake()
    {
        _startPos = transform.position;
        // Passing true also collects inactive child renderers, so SetVisible reaches them too.
        _renderers = GetComponentsInChildren<Renderer>(true);
        _collider = GetComponent<Collider>();
    }

    private void Update()
    {
        if (_collected) return;
        transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        // With amplitude 0.25 and speed 2, Y swings between startY-0.25 and startY+0.25 about
        // every 3.14 seconds; X and Z stay pinned to the start.
        float newY = _startPos.y + Mathf.Sin(Time.time * floatSpeed) * floatAmplitude;
        transform.position = new Vector3(_startPos.x, newY, _startPos.z);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_collected || !other.CompareTag("Player")) return;
        var player = other.GetComponentInParent<PlayerController>();
        // Charges are LOCAL inventory (GearCharges) — only the human who walked into it collects.
        if (player != null && !player.IsLocalOwner) return;
        if (GearCharges.IsWorldFound(powerUp) && !GearCharges.CanPickUpWorldFound()) return;

        _collected = true;
        // Max makes a charges value of 0 or less still grant one charge.
        GearCharges.Add(powerUp, Mathf.Max(1, charges));

        if (collectEffect != null)
        {
            var effect = Instantiate(collectEffect, transform.position, Quaternion.identity);
            Destroy(effect, 4f);
        }
        if (!string.IsNullOrEmpty(collectSfx))
            GameplayAudio.PlayFor(player, collectSfx, transform.position, 1f, 1f);

        SetVisible(false);
        // A respawnSeconds of zero or less schedules nothing, so the pickup stays hidden and
        // inert.
        if (respawnSeconds > 0f)
            Invoke(nameof(Respawn), respawnSeconds);
    }

    private void Respawn()
    {
        _collected = false;
        transform.position = _startPos;
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        if (_renderers != null)
            foreach (var rend in _renderers)
                if (rend != null) rend.enabled = visible;
        // Disabling the collider keeps hidden pickups from receiving triggers.
        if (_collider != null) _collider.enabled = visible;
    }
}
