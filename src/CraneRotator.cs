/*
 * Rotates a PhysicsMover-driven crane about world Y once the tagged player has stood on it long
 * enough, and turns it back after they leave. Awake registers the component as the mover's
 * controller, so the mover calls UpdateMovement for a goal pose on each of its updates. That
 * method detects the player and advances a 0–1 progress value toward the current target. It eases
 * the progress into an angle added to the starting rotation and layers a time-based wobble on top.
 * The selection gizmo draws the start and end headings.
 */
using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// A crane that performs an exaggerated, many-degree rotation around a pivot.
/// The player standing on the crane is carried with it, so it actually reads
/// as a real rotation instead of the player sliding off.
///
/// Put this on the crane (the part that rotates). Then on it:
///   rotationDelta        -> degrees to turn, e.g. 236
///   rotateDuration / returnDuration -> how slow and heavy it feels
///   activationDelay      -> seconds the player must stand before it starts
///   returnDelay          -> seconds after stepping off before it returns
///   shakeAngle/shakeSpeed/tiltFactor -> the frantic, deliberately-off shake
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class CraneRotator : MonoBehaviour, IMoverController
{
    [Header("Rotation")]
    [Tooltip("Degrees to rotate around Y from the starting angle. Positive = one way, negative = the other. Example 152 -> 388 is +236. Set to 180 for a literal 'opposite' turn.")]
    public float rotationDelta = 236f;

    [Tooltip("Seconds it takes to complete the slew. Longer = heavier/slower.")]
    public float rotateDuration = 6f;

    [Tooltip("Seconds it takes to return to the start when the player leaves.")]
    public float returnDuration = 6f;

    [Header("Timing")]
    [Tooltip("Seconds the player must stand on the crane before it starts turning.")]
    public float activationDelay = 2f;

    [Tooltip("Seconds after the player steps off before it starts returning.")]
    public float returnDelay;

    [Header("Heavy shake")]
    [Tooltip("Peak wobble in degrees while turning (keep small).")]
    public float shakeAngle = 1.5f;

    [Tooltip("How fast the wobble oscillates. Lower = heavier, groaning sway.")]
    public float shakeSpeed = 9f;

    [Tooltip("How much of the shake also tilts the crane (strain). 0 = pure yaw wobble.")]
    [Range(0f, 1f)]
    public float tiltFactor = 0.35f;

    [Header("Player")]
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Extra downward distance (world units) used to detect the player standing on the crane.")]
    public float groundCheckMargin = 1.5f;

    [Tooltip("Carry the player around the crane's pivot while it turns (recommended).")]
    public bool carryPlayer = true;

    [Tooltip("Also rotate the player's facing with the crane. Off = player keeps their own facing.")]
    public bool rotatePlayerFacing = false;

    /// <summary>
    /// Every goal rotation is built from this Awake-time rotation, so progress 0 always returns the
    /// crane to that pose.
    /// </summary>
    private Quaternion _startRot;
    /// <summary>
    /// Progress from 0 (start) to 1 (full rotationDelta), kept within that range by MoveTowards.
    /// </summary>
    private float _p;
    private bool _goingToTarget;
    /// <summary>
    /// The on and off timers count continuous seconds, and each one resets the other.
    /// </summary>
    private float _onTimer;
    private float _offTimer;
    private PhysicsMover _mover;
    private Transform _player;

    private void Awake()
    {
        _startRot = transform.rotation;
        _mover = GetComponent<PhysicsMover>();
        // Without this assignment the mover never asks for a goal pose and the crane stays still.
        _mover.MoverController = this;
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        float dt = deltaTime;

        // The goal position is the mover's own current position, so the crane only rotates and
        // never translates.
        goalPosition = _mover.TransientPosition;

        // While no player has been found, the tag lookup is retried on every update.
        if (_player == null)
        {
            GameObject p = GameObject.FindGameObjectWithTag(playerTag);
            if (p != null) _player = p.transform;
        }

        bool playerOnCrane = false;
        if (_player != null)
        {
            // A 0.4-radius sphere is cast down from 1 unit above the player for groundCheckMargin
            // + 1.5 (3 with defaults) on all layers, ignoring triggers; only a hit on the crane or
            // its children counts.
            if (Physics.SphereCast(_player.position + Vector3.up * 1f, 0.4f, Vector3.down,
                    out RaycastHit hit, groundCheckMargin + 1.5f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider != null &&
                    (hit.collider.transform == transform || hit.collider.transform.IsChildOf(transform)))
                    playerOnCrane = true;
        }

        // With activationDelay 2, the player must stand on the crane for 2 unbroken seconds. With
        // returnDelay 0, the first frame off already sends the crane back.
        if (playerOnCrane) { _onTimer += dt; _offTimer = 0f; if (_onTimer >= activationDelay) _goingToTarget = true; }
        else              { _offTimer += dt; _onTimer = 0f; if (_offTimer >= returnDelay)    _goingToTarget = false; }

        float duration = _goingToTarget ? rotateDuration : returnDuration;
        // The Max call avoids division by zero; rate is the share of the swing covered per second,
        // so a duration of 6 gives 1/6 per second.
        float rate = 1f / Mathf.Max(0.01f, duration);
        _p = Mathf.MoveTowards(_p, _goingToTarget ? 1f : 0f, rate * dt);

        // Smootherstep, 6p⁵−15p⁴+10p³, eases the start and end of the turn. Example: p = 0.5 gives
        // 0.5, so the base angle is 118° of 236°.
        float ease = _p * _p * _p * (_p * (_p * 6f - 15f) + 10f);
        float baseAngle = ease * rotationDelta;

        // At rest (p = 0 or 1) both terms are zero, so there is no wobble. Mid-swing the amplitude
        // rises from 0.35·shakeAngle to the full shakeAngle at p = 0.5, which is 1.5° with
        // defaults.
        float shakeWeight = (_p > 0.001f && _p < 0.999f) ? 0.35f : 0f;
        float amp = (shakeWeight + 0.65f * Mathf.Sin(Mathf.PI * _p)) * shakeAngle;

        // The three axes use frequencies 1, 0.8 and 1.1 and an offset phase so the wobble never
        // settles into one rhythm.
        float now = Time.time;
        float yawShake = Mathf.Sin(now * shakeSpeed) * amp;
        float pitchShake = Mathf.Sin(now * shakeSpeed * 0.8f + 1.3f) * amp * tiltFactor;
        float rollShake = Mathf.Cos(now * shakeSpeed * 1.1f) * amp * tiltFactor;

        // Multiplying on the left turns the crane about world up; the tilt on the next line acts
        // in the crane's local frame and vanishes when tiltFactor is 0.
        Quaternion q = Quaternion.AngleAxis(baseAngle + yawShake, Vector3.up) * _startRot;
        q *= Quaternion.Euler(pitchShake, 0f, rollShake);
        goalRotation = q;
    }

    private void OnDrawGizmosSelected()
    {
        Vector3 origin = transform.position;
        // During play the transform is already turned, so the stored start is used; in edit mode
        // _startRot is unset, so the current rotation is used.
        Quaternion from = Application.isPlaying ? _startRot : transform.rotation;
        Quaternion to = Quaternion.AngleAxis(rotationDelta, Vector3.up) * from;

        Gizmos.color = Color.green;
        Gizmos.DrawLine(origin, origin + from * Vector3.forward * 40f);
        Gizmos.color = Color.red;
        Gizmos.DrawLine(origin, origin + to * Vector3.forward * 40f);
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(origin, 2f);
    }
}
