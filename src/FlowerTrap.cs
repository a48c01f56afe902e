using System.Collections.Generic;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// A giant flower pod: its petals close up over the pistil, and a player caught
/// inside is swallowed (hidden, frozen and held) until the pod reopens.
/// Petals hinge on petalPivots (children holding the petal meshes, fanned out around the pistil).
/// Every client plays the same timed schedule, so the trap holds a player identically
/// for everyone; only the trapped player's own client drives the hold and the release.
/// </summary>
public class FlowerTrap : MonoBehaviour
{
    /// <summary>
    /// Both activation modes report through the same phases, so the snap-shut and release checks in
    /// Update work for either one.
    /// </summary>
    public enum Phase { Open, Closing, Closed, Opening }
    public enum Activation { Timed, StepOn }

    [Header("Activation")]
    [Tooltip("Timed: open/close on a fixed cycle. StepOn: waits open until a player steps into the mouth, then shuts.")]
    public Activation activation = Activation.Timed;
    [Tooltip("StepOn: seconds from a player stepping in until the petals are fully shut (petals shiver as a warning first)")]
    public float stepCloseDelay = 1.5f;
    [Tooltip("StepOn: after reopening, wait at least this long AND until the released player has walked out before it can trigger again")]
    public float rearmDelay = 1.5f;
    [Tooltip("Shifts this flower's cycle so flowers near each other do not all snap shut together")]
    public float phaseOffset = 0f;

    [Header("Timing (seconds)")]
    [Tooltip("How long the flower stays open before it starts closing")]
    public float openDuration = 6f;
    [Tooltip("How long the petals take to close")]
    public float closeTime = 0.7f;
    [Tooltip("How long the flower stays closed: this is also how long a trapped player is held")]
    public float closedDuration = 5f;
    [Tooltip("How long the petals take to open again")]
    public float openTime = 1.2f;
    [Tooltip("Petals shiver for this long before closing, as a warning")]
    public float warningTime = 1f;

    [Header("Petals")]
    [Tooltip("Hinge pivots, one per petal; the petal mesh is a child of each")]
    public Transform[] petalPivots;
    [Tooltip("Local axis at the pivot to rotate around (set by the builder; tangent to the flower rim)")]
    public Vector3[] hingeAxes;
    [Tooltip("Degrees each petal rotates up toward the pistil when closed (bud)")]
    public float closeAngle = 88f;
    public AnimationCurve closeEase = AnimationCurve.EaseInOut(0, 0, 1, 1);
    public float warningWobbleDegrees = 4f;
    public float warningWobbleSpeed = 22f;

    [Header("Trap")]
    [Tooltip("Players inside this trigger when the petals finish closing get trapped")]
    public SphereCollider mouth;
    [Tooltip("Where a trapped player is parked while hidden (local space)")]
    public Vector3 holdPoint = new Vector3(0, 0, 0.6f);
    [Tooltip("Where the player reappears when the flower reopens (local space, on top of the centre)")]
    public Vector3 releasePoint = new Vector3(0, 0, 2.6f);
    public bool trapEnabled = true;

    /// <summary>
    /// Recomputed every frame in Update; other code should only read it.
    /// </summary>
    public Phase CurrentPhase { get; private set; }
    /// <summary>0 = fully open, 1 = shut</summary>
    public float Closure { get; private set; }

    readonly List<PlayerController> _inside = new List<PlayerController>();
    PlayerController _trapped;
    readonly List<InputAction> _suspended = new List<InputAction>();
    readonly List<PlayerController> _justReleased = new List<PlayerController>();
    readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
    readonly List<PlayerController> _swallowed = new List<PlayerController>();
    float _cycle;
    Phase _lastPhase;
    /// <summary>
    /// Under a network session, the shared network clock keeps Timed flowers in step on every
    /// client; offline the local clock is used.
    /// </summary>
    static double Now => NetworkClient.isConnected || NetworkServer.active ? NetworkTime.time : Time.timeAsDouble;
    void OnValidate() { if (mouth) mouth.isTrigger = true; }
    void Awake()
    {
        _cycle = openDuration + closeTime + closedDuration + openTime;
        if (mouth) mouth.isTrigger = true;
    }

    enum StepState { Idle, Armed, Closing, Closed, Opening, Cooldown }
    StepState _step = StepState.Idle;
    float _stepT;

    /// <summary>Step-on activation: open until a player steps in, give a warning wobble,
    /// close, hold closed for closedDuration, reopen. Returns the
    /// wobble angle (0 unless armed).</summary>
    float UpdateStepOn()
    {
        // StepOn runs on local time, so each client steps through it separately from its own
        // trigger events.
        float now = Time.time;
        float e = now - _stepT;
        float wobble = 0f;
        // The close takes at most stepCloseDelay, and never less than 0.05 seconds so the division
        // below stays finite. Whatever is left of the delay goes to shivering: with a 1.5 second
        // delay and a 0.7 second close, that is 0.8 seconds of shiver.
        float closeT = Mathf.Max(0.05f, Mathf.Min(closeTime, stepCloseDelay));
        float shakeT = Mathf.Max(0f, stepCloseDelay - closeT);
        _inside.RemoveAll(x => x == null);

        switch (_step)
        {
            case StepState.Idle:
                CurrentPhase = Phase.Open; Closure = 0f;
                if (trapEnabled && _inside.Count > 0) { _step = StepState.Armed; _stepT = now; }
                break;
            case StepState.Armed:
                CurrentPhase = Phase.Open; Closure = 0f;
                // shiver to warn, ramping up as the close approaches
                wobble = Mathf.Sin(now * warningWobbleSpeed) * warningWobbleDegrees * (shakeT > 0f ? Mathf.Clamp01(e / shakeT) * 1.6f : 1f);
                if (e >= shakeT) { _step = StepState.Closing; _stepT = now; }
                break;
            case StepState.Closing:
                CurrentPhase = Phase.Closing;
                Closure = closeEase.Evaluate(Mathf.Clamp01(e / closeT));
                // Sets Closed in the same frame so that Update sees the change from Closing to
                // Closed and swallows the players.
                if (e >= closeT) { _step = StepState.Closed; _stepT = now; CurrentPhase = Phase.Closed; Closure = 1f; }
                break;
            case StepState.Closed:
                CurrentPhase = Phase.Closed; Closure = 1f;
                // Sets Opening in the same frame so that Update sees the change from Closed to
                // Opening and releases them.
                if (e >= closedDuration) { _step = StepState.Opening; _stepT = now; CurrentPhase = Phase.Opening; }
                break;
            case StepState.Opening:
                CurrentPhase = Phase.Opening;
                Closure = 1f - closeEase.Evaluate(Mathf.Clamp01(e / Mathf.Max(0.05f, openTime)));
                if (e >= openTime) { _step = StepState.Cooldown; _stepT = now; }
                break;
            case StepState.Cooldown:
                // back to idle only once enough time has passed AND whoever was released
                // has walked clear of the mouth: no instant re-trigger on the same player
                CurrentPhase = Phase.Open; Closure = 0f;
                // A released player stays on this list only while still touching the mouth.
                _justReleased.RemoveAll(x => x == null || !_inside.Contains(x));
                if (e >= rearmDelay && _justReleased.Count == 0) _step = StepState.Idle;
                break;
        }
        return wobble;
    }

    void Update()
    {
        // Recomputed each frame so edits made in the Inspector while playing take effect; the 0.1
        // floor keeps the modulo from dividing by zero.
        _cycle = Mathf.Max(0.1f, openDuration + closeTime + closedDuration + openTime);

        float wobble = 0f;
        if (activation == Activation.StepOn)
        {
            wobble = UpdateStepOn();
        }
        else
        {
            // Network time is a double, so the offset is added before the phase is worked out.
            var t = Now + phaseOffset;
            // % keeps the sign of a negative time, which breaks the phase test below
            float phase = (float)(t - System.Math.Floor(t / _cycle) * _cycle);

            if (phase < openDuration)
            {
                CurrentPhase = Phase.Open;
                Closure = 0f;
                float toClose = openDuration - phase;
                if (toClose < warningTime)
                    wobble = Mathf.Sin(Time.time * warningWobbleSpeed) * warningWobbleDegrees * (1f - toClose / warningTime);
            }
            else if (phase < openDuration + closeTime)
            {
                CurrentPhase = Phase.Closing;
                // closeTime of zero never reaches here, since the range is empty, so this division
                // is only made with a positive value.
                Closure = closeEase.Evaluate((phase - openDuration) / closeTime);
            }
            else if (phase < openDuration + closeTime + closedDuration)
            {
                CurrentPhase = Phase.Closed;
                Closure = 1f;
            }
            else
            {
                CurrentPhase = Phase.Opening;
                Closure = 1f - closeEase.Evaluate((phase - openDuration - closeTime - closedDuration) / openTime);
            }
        }

        if (petalPivots != null)
        {
            for (int i = 0; i < petalPivots.Length; i++)
            {
                if (petalPivots[i] == null) continue;
                // Falls back to local X when no axis was set for this petal.
                Vector3 axis = hingeAxes != null && i < hingeAxes.Length ? hingeAxes[i] : Vector3.right;
                petalPivots[i].localRotation = Quaternion.AngleAxis(closeAngle * Closure + wobble, axis);
            }
        }

        // Depends on the phase order: without the Closing step before Closed, nobody is ever
        // swallowed.
        if (CurrentPhase == Phase.Closed && _lastPhase == Phase.Closing) OnSnapShut();
        if (CurrentPhase == Phase.Opening && _lastPhase == Phase.Closed) Release();
        _lastPhase = CurrentPhase;

        // Runs every frame because the motor is disabled, which keeps the player pinned to the
        // hold point even if the flower moves.
        if (_trapped != null) Hold();
    }

    void OnSnapShut()
    {
        if (!trapEnabled) return;
        // A player only ever moves on their own client, so the set of local owners
        // touching the mouth is exactly the local player(s) to swallow.
        _inside.RemoveAll(x => x == null);
        foreach (var pl in _inside)
        {
            // Skips a player already swallowed so their renderers are not hidden or recorded a
            // second time, and any further local player once one is held, since only one can be held.
            if (_swallowed.Contains(pl) || (pl.IsLocalOwner && _trapped != null)) continue;
            _swallowed.Add(pl);
            // hide the whole body straight away (release then only un-hides, never toggles)
            foreach (var r in pl.GetComponentsInChildren<Renderer>())
            {
                // Renderers that were already off are not recorded, so Release does not turn on
                // anything it never hid.
                if (!r.enabled) continue;
                r.enabled = false;
                _hiddenRenderers.Add(r);
            }
            // Remote players are only hidden here; their own client traps them.
            if (pl.IsLocalOwner) Trap(pl);
        }
    }

    void Trap(PlayerController pl)
    {
        _trapped = pl;

        // stop the local player driving: disable every enabled input action it references
        _suspended.Clear();
        // Every instance field holding an InputActionReference is disabled, including private
        // ones; actions already off are left out, so Release turns back on only what this method
        // turned off.
        foreach (var f in typeof(PlayerController).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (f.FieldType != typeof(InputActionReference)) continue;
            if (!(f.GetValue(pl) is InputActionReference r) || r.action == null) continue;
            if (!r.action.enabled) continue;
            r.action.Disable();
            _suspended.Add(r.action);
        }

        var motor = pl.Motor;
        if (motor)
        {
            motor.BaseVelocity = Vector3.zero;
            // Unground before teleporting so the motor does not snap the player back to the ground
            // they were standing on.
            motor.ForceUnground(0.1f);
            motor.SetPosition(transform.TransformPoint(holdPoint), true);
            motor.SetCapsuleCollisionsActivation(false);
            motor.SetMovementCollisionsSolvingActivation(false);
            motor.SetGroundSolvingActivation(false);
            motor.enabled = false;
        }
        pl.ResetAirState(false);

        OnTrapped?.Invoke(this, pl);
    }

    void Hold()
    {
        if (_trapped != null && _trapped.Motor)
            _trapped.transform.position = transform.TransformPoint(holdPoint);
    }

    /// <summary>
    /// Also called from OnDisable, so it must cope with nobody being trapped; in that case it only
    /// un-hides renderers.
    /// </summary>
    void Release()
    {
        foreach (var r in _hiddenRenderers) if (r != null) r.enabled = true;
        _hiddenRenderers.Clear();
        foreach (var pl in _swallowed) if (pl != null && !_justReleased.Contains(pl)) _justReleased.Add(pl);
        _swallowed.Clear();
        if (_trapped == null) return;
        var motor = _trapped.Motor;
        if (motor)
        {
            motor.enabled = true;
            motor.SetCapsuleCollisionsActivation(true);
            motor.SetMovementCollisionsSolvingActivation(true);
            motor.SetGroundSolvingActivation(true);
            motor.SetPosition(transform.TransformPoint(releasePoint), true);
            motor.BaseVelocity = Vector3.zero;
        }
        _trapped.ResetAirState(false);
        // Runs after the motor is restored so input cannot drive a body that has collisions turned
        // off.
        foreach (var a in _suspended) a?.Enable();
        _suspended.Clear();
        OnReleased?.Invoke(this, _trapped);
        _trapped = null;
    }

    void OnDisable()
    {
        Release();
    }

    void OnTriggerEnter(Collider other)
    {
        var pl = other.GetComponentInParent<PlayerController>();
        if (pl != null && !_inside.Contains(pl)) _inside.Add(pl);
    }
    void OnTriggerExit(Collider other)
    {
        var pl = other.GetComponentInParent<PlayerController>();
        if (pl != null) _inside.Remove(pl);
    }

    public bool IsTrapping => _trapped != null;

    /// <summary>
    /// Static, so a single handler hears from every flower in the scene.
    /// </summary>
    public static System.Action<FlowerTrap, PlayerController> OnTrapped;
    public static System.Action<FlowerTrap, PlayerController> OnReleased;
}
