using UnityEngine;

/// <summary>
/// Dash ability: while active, a dash key instantly lunges the character
/// forward a short fixed distance (an instant displacement, not velocity).
/// Attach to the player's CharacterController GameObject.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class DashSystem : MonoBehaviour
{
    [Tooltip("How far forward each dash moves the player, in metres.")]
    public float dashDistance = 1f;

    [Tooltip("Key that performs a dash while the power-up is active.")]
    public KeyCode dashKey = KeyCode.F;

    [Tooltip("Minimum seconds between dashes.")]
    public float dashCooldown = 0.4f;

    public static DashSystem Instance;

    /// <summary>
    /// Zero or below means inactive; the timer can go slightly negative after the last frame.
    /// </summary>
    public bool IsActive => _remaining > 0f;
    public float Remaining => Mathf.Max(0f, _remaining);

    private CharacterController _cc;
    private float _remaining;
    private float _cooldownTimer;

    private void Awake()
    {
        _cc = GetComponent<CharacterController>();
        // Awake always takes the static slot, so the most recently created instance wins.
        Instance = this;
    }

    private void OnEnable()
    {
        // Only fills an empty slot, without displacing an instance already bound.
        if (Instance == null) Instance = this;
    }

    /// <summary>
    /// Lets the local player's instance reclaim the static slot explicitly.
    /// </summary>
    public void BindLocalInstance()
    {
        Instance = this;
    }

    /// <summary>Called by DashPickup. Extends the timer if already active.</summary>
    public void Activate(float duration)
    {
        // Takes the longer of the two, so a shorter pickup never cuts an active dash short;
        // durations do not add.
        _remaining = Mathf.Max(_remaining, duration);
    }

    private void Update()
    {
        // Cooldown counts down even when the ability is inactive.
        if (_cooldownTimer > 0f) _cooldownTimer -= Time.deltaTime;
        if (_remaining <= 0f) return;

        _remaining -= Time.deltaTime;

        if (Input.GetKeyDown(dashKey))
            TryDash();
    }

    /// <summary>
    /// Moves the character dashDistance forward instantly (a single CharacterController.Move
    /// displacement, not a velocity/force) if a dash is available and the cooldown has elapsed.
    /// </summary>
    public bool TryDash()
    {
        if (_remaining <= 0f) return false;
        if (_cooldownTimer > 0f) return false;
        if (_cc == null || !_cc.enabled) return false;

        Vector3 forward = transform.forward;
        forward.y = 0f;
        // When facing straight up or down the flattened vector is near zero, so the full facing is
        // used instead.
        if (forward.sqrMagnitude < 0.0001f) forward = transform.forward;
        forward.Normalize();

        // One displacement through CharacterController.Move, so collisions still stop the
        // character.
        _cc.Move(forward * dashDistance);

        _cooldownTimer = dashCooldown;
        return true;
    }
}
