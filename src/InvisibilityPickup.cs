/*
 * Makes a trigger orb a pickup for invisibility. When a collider tagged as the player enters, it
 * finds or adds an InvisibilitySystem on the player and starts it, then hides the orb. The _taken
 * flag stops further pickups and the idle spin until Respawn clears it.
 */
using UnityEngine;

/// <summary>
/// Collect to turn invisible for a timed window.
///
/// On pickup the player's <see cref="InvisibilitySystem"/> (added to the player's CharacterController
/// object if missing) is activated for <see cref="duration"/> seconds, the orb is hidden and its collider
/// disabled, and it reappears after <see cref="respawnSeconds"/> (0 = stays gone).
/// </summary>
[RequireComponent(typeof(Collider))]
public class InvisibilityPickup : MonoBehaviour
{
    [Tooltip("Seconds of invisibility the player receives on pickup.")]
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
    /// Unity calls Reset when the component is added or reset in the editor; the collider must be a
    /// trigger for OnTriggerEnter to fire.
    /// </summary>
    void Reset()
    {
        Collider col = GetComponent<Collider>();
        if (col != null)
        {
            col.isTrigger = true;
        }
    }

    void Awake()
    {
        _col = GetComponent<Collider>();
        // Passing true also collects renderers under inactive children, so SetVisible reaches them
        // too.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    void Update()
    {
        if (!_taken && spinSpeed != 0f)
        {
            transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (_taken)
        {
            return;
        }
        if (!other.CompareTag(playerTag))
        {
            return;
        }

        // Parents are searched so a child collider on the player still finds the system. If no
        // CharacterController exists either, the orb is still consumed but grants nothing.
        InvisibilitySystem sys = other.GetComponentInParent<InvisibilitySystem>();
        if (sys == null)
        {
            CharacterController cc = other.GetComponentInParent<CharacterController>();
            if (cc != null)
            {
                sys = cc.gameObject.AddComponent<InvisibilitySystem>();
            }
        }
        if (sys != null)
        {
            sys.Activate(duration);
        }

        _taken = true;
        SetVisible(false);
        // A zero or negative respawn time schedules nothing, so the orb stays hidden for good.
        if (respawnSeconds > 0f)
        {
            Invoke(nameof(Respawn), respawnSeconds);
        }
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
            foreach (Renderer r in _renderers)
            {
                if (r != null)
                {
                    r.enabled = visible;
                }
            }
        }
        if (_col != null)
        {
            _col.enabled = visible;
        }
    }
}
