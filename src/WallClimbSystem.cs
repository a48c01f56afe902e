using UnityEngine;

/// <summary>
/// Time-limited wall-climbing ability. When active, the host
/// PlayerTraversalController treats any layer in <see cref="climbableWhileActive"/>
/// as climbable in addition to its normal set, which lets the player begin a
/// climb against surfaces the controller would otherwise refuse. Pickups call
/// <see cref="Activate"/>; the countdown is driven in Update.
/// </summary>
[RequireComponent(typeof(PlayerTraversalController))]
public class WallClimbSystem : MonoBehaviour
{
    /// <summary>The most recently awakened or explicitly bound instance.</summary>
    public static WallClimbSystem Instance;

    [Tooltip("Layers that become climbable while the power-up is active. Everything (the default) lets the player climb any surface. This is OR-ed with the controller's normal climbable layers.")]
    public LayerMask climbableWhileActive = ~0;

    private PlayerTraversalController _ptc;
    private float _remaining;
    private bool _widened;
    private LayerMask _originalMask;

    /// <summary>True while the timed ability is running.</summary>
    public bool IsActive => _remaining > 0f;

    /// <summary>Seconds left on the timed ability (0 when inactive).</summary>
    public float Remaining => Mathf.Max(0f, _remaining);

    void Awake()
    {
        _ptc = GetComponent<PlayerTraversalController>();
        // The last instance to wake takes over Instance; BindLocalInstance lets the right one
        // claim it on purpose.
        Instance = this;
    }

    void OnEnable()
    {
        if (Instance == null)
            Instance = this;
    }

    public void BindLocalInstance() => Instance = this;

    /// <summary>
    /// Activates wall-climbing for <paramref name="duration"/> seconds. Calling
    /// while already active extends the remaining time rather than stacking.
    /// </summary>
    public void Activate(float duration)
    {
        // Taking the larger value means a second pickup resets the time to at least its own
        // duration; durations do not add up.
        _remaining = Mathf.Max(_remaining, duration);

        // The original mask is saved only on the first widening, so a repeat Activate cannot save
        // the widened mask as the original.
        if (!_widened && _ptc != null)
        {
            _originalMask = _ptc.climbableLayer;
            _ptc.climbableLayer = _originalMask | climbableWhileActive;
            _widened = true;
        }
    }

    void Update()
    {
        if (_remaining <= 0f) return;
        _remaining -= Time.deltaTime;

        // The mask is restored on the frame the time runs out; _remaining may dip slightly below
        // zero.
        if (_remaining <= 0f && _widened && _ptc != null)
        {
            _ptc.climbableLayer = _originalMask;
            _widened = false;
        }
    }

    void OnDisable()
    {
        // Disabling puts the mask back and clears the timer, so the ability does not stay on while
        // the component is off.
        if (_widened && _ptc != null)
            _ptc.climbableLayer = _originalMask;
        _widened = false;
        _remaining = 0f;
    }
}
