using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using KinematicCharacterController;
using TELVOVIO.Audio;

/// <summary>
/// A boat that floats on the water and carries a runner, driven through a
/// <see cref="PhysicsMover"/> so that characters standing on it ride along.
///
/// <para>**Two ways to use it, one script.** As a *vehicle*
/// (<see cref="Drive.Rowed"/>) the runner boards it, rows and steers it with
/// the stick, and jumps off at a dock. As a *ferry* (<see cref="Drive.Ferry"/>)
/// it sails its route by itself, stop to stop, departing when runners stand
/// aboard and returning home when left empty.</para>
///
/// <para>**The hull is swept.** It slides along the shore and deflects off
/// trees: the overlap pass and the cast use the same capsule, tracked from
/// the middle of the swept volume rather than the transform.</para>
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class BoatRide : MonoBehaviour, IMoverController
{
    public enum Drive
    {
        /// <summary>Sails its route by itself, departing when runners stand aboard.</summary>
        Ferry,
        /// <summary>Boarded and steered by the runner, who gets off at a dock.</summary>
        Rowed,
    }

    static readonly int IsMovingParam = Animator.StringToHash("IsMoving");
    static readonly int IsCrouchParam = Animator.StringToHash("IsCrouch");
    static readonly int VelocityParam = Animator.StringToHash("Velocity");
    static readonly int OnJumpParam = Animator.StringToHash("OnJump");
    // Cleared on boarding so the seated character does not read as airborne.
    static readonly int InAirParam = Animator.StringToHash("InAir");

    [Header("Who")]
    public Drive drive = Drive.Rowed;

    public Transform seat;

    [Header("Ferry")]
    [Tooltip("Children in order are the course; those named Stop* are where it berths. The first is home. Tools > VelvoDor > Build Pond Ferry Route lays it.")]
    public Transform route;
    public float cruiseSpeed = 4.5f;

    [Tooltip("Seconds a runner has to be aboard before it casts off, so a hop across the boat doesn't send it.")]
    public float departDelay = 0.8f;

    [Tooltip("Seconds it waits at a stop on the way before sailing on with its rider.")]
    public float dwellSeconds = 3f;

    [Tooltip("Seconds it waits empty away from home before it sails back by itself.")]
    public float returnHomeAfter = 25f;

    [Tooltip("How far along the course it aims, plus half a second of its speed.")]
    public float lookAhead = 6f;

    [Tooltip("Deceleration it plans its stops with, m/s^2. Reverse thrust gives ~1.3, but it answers late.")]
    public float brakeDecel = 0.6f;

    [Tooltip("Rudder authority it keeps at no speed: a ferry pivots on its oars to turn round at the end.")]
    [Range(0f, 1f)] public float pivotAuthority = 0.6f;

    [Tooltip("How far outside the hull a runner still counts as aboard (standing on the gunwale).")]
    public float aboardMargin = 0.4f;

    [Tooltip("Shown once, the first time the local runner comes this close to the boat at its berth. Empty: no hint.")]
    public string hint = "Hop in the boat!";
    public float hintRadius = 10f;

    public string playerTag = "Player";

    // -----------------------------------------------------------------
    //  The boat's own motor.
    //  Units: metres and seconds — drag is an acceleration as a
    //  function of speed.
    // -----------------------------------------------------------------
    [Header("Engine")]
    public float maxSpeed = 6.5f;
    public float reverseSpeed = 2.5f;

    [Tooltip("Thrust at full throttle, m/s^2. Top speed is where this balances the drag.")]
    public float engineAccel = 3.2f;

    [Tooltip("Seconds for the throttle to reach what the stick asks for.")]
    public float throttleResponse = 0.35f;

    [Header("Water")]
    public float linearDrag = 0.25f;
    public float quadraticDrag = 0.06f;

    [Tooltip("How fast sideways slip dies. Lower = more slippery.")]
    public float lateralGrip = 2.2f;

    [Header("Steering")]
    public float maxTurnRate = 45f;

    [Tooltip("Seconds for the turn rate to build when steering.")]
    public float steerResponse = 0.55f;

    [Tooltip("Seconds for the turn to settle after releasing.")]
    public float steerSettle = 0.9f;

    [Tooltip("Speed at which steering authority is full. Below it the rudder does less.")]
    public float fullAuthoritySpeed = 2.5f;

    [Tooltip("Turn rate lost at top speed (0.35 = 35% less), so fast turns need room.")]
    public float highSpeedTurnLoss = 0.35f;

    [Header("Collision")]
    public Vector3 hullHalfExtents = new Vector3(2.2f, 0.9f, 6.7f);

    [Tooltip("Height of the swept hull above the water line, boat plus rider. Overhanging branches lower than this stop the boat.")]
    public float hullHeight = 3.6f;

    public LayerMask obstacleMask = ~0;

    [Range(0f, 1f)] public float restitution = 0.2f;
    [Range(0f, 1f)] public float impactSpeedLoss = 0.3f;
    public float impactYawKick = 25f;

    [Header("Docks")]
    public List<Transform> docks = new List<Transform>();
    public float dockRadius = 7f;

    [Header("Feel (visual only)")]
    public float bobHeight = 0.05f;
    public float bobSpeed = 0.9f;
    public float pitchPerAccel = 0.35f;
    public float maxPitch = 2.5f;
    public float rollPerLateral = 0.45f;
    public float bankPerTurn = 0.035f;
    public float maxRoll = 3.5f;
    public float springStiffness = 14f;
    public float springDamping = 6f;

    public string boardSfx = "land";
    public string impactSfx = "land";

    // -----------------------------------------------------------------
    //  State
    // -----------------------------------------------------------------
    public bool IsOccupied { get; private set; }

    /// <summary>True while a ferry is under way between stops.</summary>
    public bool IsSailing => _sailing;
    public Vector3 Velocity => _velocity;
    public float Speed => new Vector2(_velocity.x, _velocity.z).magnitude;

    // COMPONENTS
    PhysicsMover _mover;
    PlayerController _player;
    KinematicCharacterMotor _motor;
    Animator _anim;
    Collider _playerCol;
    InputAction _move, _jump;

    // Motor state
    Vector3 _velocity;
    float _heading;       // degrees about world up
    /// <summary>
    /// Held to -1..1 by clamping the stick before damping. Negative thrust is scaled by
    /// reverseSpeed/maxSpeed, so full reverse gives 3.2 * 2.5/6.5 ≈ 1.23 m/s^2.
    /// </summary>
    float _throttle;      // -1..1
    float _steer;         // -1..1
    float _turnRate;      // deg/s
    float _baseY;
    float _prevForwardSpeed, _prevLateralSpeed;
    float _forwardAccel, _lateralAccel; // body accelerations, m/s^2
    float _impactCooldown;
    float _cooldown;      // boarding cooldown

    // Feel
    float _pitch, _pitchVel, _roll, _rollVel;
    LoopEmitter _wake;
    float _stroke;

    // -----------------------------------------------------------------
    //  The ferry's course: smoothed path, distance along it at each point,
    //  and the distance of each stop.
    // -----------------------------------------------------------------
    readonly List<Vector3> _path = new List<Vector3>();
    readonly List<float> _cum = new List<float>();
    readonly List<float> _stopAt = new List<float>();

    Bounds _hull;     // the mesh bounds, in the boat's own frame
    int _stop;        // the stop whose berth it is at
    int _legTo;
    int _dir = 1;     // sail direction; flips at the ends
    int _riders;
    bool _sailing;
    bool _hinted;
    /// <summary>
    /// Metres along the smoothed path. Progress only moves it toward the current leg's target, so
    /// GPS-style jitter near a bend cannot send it backwards.
    /// </summary>
    float _s;         // current place along the course, metres
    float _aboardFor, _emptyFor, _dockedFor;

    /// <summary>Every live boat, registered while enabled.</summary>
    public static readonly List<BoatRide> Active = new List<BoatRide>();

    void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;
        _heading = transform.eulerAngles.y;
        _baseY = transform.position.y;

        // The mover places the boat itself; the body must not interpolate on its own.
        var body = GetComponent<Rigidbody>();
        // Moves come from PhysicsMover in UpdateMovement; body interpolation on top would fight
        // that placement.
        if (body != null) body.interpolation = RigidbodyInterpolation.None;

        if (seat == null)
        {
            var s = new GameObject("Seat");
            s.transform.SetParent(transform, false);
            s.transform.localPosition = new Vector3(0f, 1f, 0f);
            seat = s.transform;
        }

        var mf = GetComponent<MeshFilter>();
        _hull = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, hullHalfExtents * 2f);

        if (drive == Drive.Ferry) BuildRoute();

        _wake = GameplayAudio.AttachLoop(gameObject, "water_wake");
        if (_wake != null)
        {
            _wake.fullSpeed = maxSpeed * 0.7f;
            _wake.idleLevel = 0.2f;
            _wake.speedPitch = 0.12f;
            _wake.Apply();
        }
    }

    void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
    void OnDisable() => Active.Remove(this);

    void OnTriggerEnter(Collider other)
    {
        if (drive == Drive.Ferry) return; // nobody boards a ferry as a driver
        if (IsOccupied || _cooldown > 0f || !other.CompareTag(playerTag)) return;

        // No key, no go.
        PondQuest quest = PondQuest.Instance;
        if (quest == null || !quest.HasBoatKey)
        {
            if (quest != null) quest.Toast("The boat needs its key. Find the oar.");
            _cooldown = 2f;
            return;
        }
        Board(other.gameObject);
    }

    void Update()
    {
        // The ferry steers itself; here it only counts who stands aboard.
        if (drive == Drive.Ferry)
        {
            SenseRiders();
            return;
        }

        if (_cooldown > 0f) _cooldown -= Time.deltaTime;

        if (!IsOccupied) return;

        // Hold the crouched sitting pose and keep the runner on the seat.
        if (_anim != null)
        {
            _anim.SetBool(IsMovingParam, false);
            _anim.SetBool(IsCrouchParam, true);
            _anim.SetFloat(VelocityParam, 0f);
        }
        // The runner is re-seated every frame. The player controller is disabled, so nothing else
        // holds it on the seat.
        _player.transform.localPosition = Vector3.zero;
        _player.transform.localRotation = Quaternion.identity;

        // Keep the player's actions enabled while its controller is off.
        if (_move != null && !_move.enabled) _move.Enable();
        if (_jump != null && !_jump.enabled) _jump.Enable();

        // Jump to get off at a nearby dock.
        if (JumpPressed())
            TryDisembark();
    }

    // -----------------------------------------------------------------
    //  Motor (fixed step). Sweep, don't stick.
    // -----------------------------------------------------------------
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        float dt = Mathf.Max(1e-4f, deltaTime);
        Vector3 pos = transform.position;
        Vector3 fwd = Quaternion.Euler(0f, _heading, 0f) * Vector3.forward;

        // ---- INPUT ------------------------------------------------------
        Vector2 stick = drive == Drive.Ferry
            ? Ferry(dt, pos, fwd, Vector3.Dot(_velocity, fwd))
            : (IsOccupied ? ReadStick() : Vector2.zero);
        _throttle = Damp(_throttle, Mathf.Clamp(stick.y, -1f, 1f), throttleResponse, dt);

        // ---- OARS (cosmetic) --------------------------------------------
        // A stroke sound every cycle of paddling, faster with more throttle.
        if (IsOccupied && Mathf.Abs(_throttle) > 0.15f)
        {
            _stroke += dt * Mathf.Lerp(0.8f, 1.6f, Mathf.Abs(_throttle));
            if (_stroke >= 1f) { _stroke -= 1f; GameplayAudio.PlayAt("water_paddle", transform.position, Mathf.Lerp(0.5f, 1f, Mathf.Abs(_throttle)), 1f); }
        }
        else _stroke = 0.6f;

        // Steering responds faster while a key is down, so small edits are crisp.
        float targetSteer = Mathf.Clamp(stick.x, -1f, 1f);
        _steer = Damp(_steer, targetSteer, Mathf.Abs(targetSteer) > 0.05f ? steerResponse : steerSettle, dt);

        // ---- DECOMPOSE velocity into boat-frame components ---------------
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        float vf = Vector3.Dot(_velocity, fwd);
        float vr = Vector3.Dot(_velocity, right);

        // ---- FORWARD: engine thrust + drag ------------------------------
        // accel(v) = T - (d0 + d1 v)v, backwards by its own (weaker) limits.
        float accel = _throttle >= 0f ? _throttle * engineAccel : _throttle * engineAccel * (reverseSpeed / maxSpeed);
        float drag = linearDrag * vf + quadraticDrag * vf * Mathf.Abs(vf);
        vf += (accel - drag) * dt;
        vf = Mathf.Clamp(vf, -reverseSpeed, maxSpeed);

        // ---- SIDEWAYS: grip bleeds slip ---------------------------------
        vr *= Mathf.Exp(-lateralGrip * dt);

        // ---- STEERING ---------------------------------------------------
        // Some authority even at no speed (more for a ferry, which pivots on
        // its oars), full authority above fullAuthoritySpeed, less at top speed.
        float speed = Mathf.Abs(vf);
        float pivot = drive == Drive.Ferry ? pivotAuthority : 0.12f;
        // The clamp sets a floor for authority. A rowed boat keeps 12% at a standstill and a ferry
        // keeps pivotAuthority (60%), so a ferry can turn round at the end of the line.
        float authority = Mathf.Clamp(speed / Mathf.Max(0.1f, fullAuthoritySpeed), pivot, 1f) * (1f - highSpeedTurnLoss * Mathf.Clamp01(speed / maxSpeed));
        // Reversing flips the sense of "turn left".
        float goalRate = _steer * maxTurnRate * authority * (vf < -0.3f ? -1f : 1f);
        _turnRate = Damp(_turnRate, goalRate, Mathf.Abs(_steer) > 0.05f ? steerResponse : steerSettle, dt);

        _velocity = fwd * vf + right * vr;
        _heading += _turnRate * dt;

        // ---- MOTION: swept, deflecting ----------------------------------
        Vector3 step = _velocity * dt;
        if (step.sqrMagnitude > 1e-10f) step = SweepAndDeflect(pos, step, dt);

        // ---- FEEL: pitch / roll / bob (visual only) ---------------------
        float newFwd = Vector3.Dot(_velocity, fwd);
        float newLat = Vector3.Dot(_velocity, right);
        _forwardAccel = Mathf.Lerp(_forwardAccel, (newFwd - _prevForwardSpeed) / dt, 0.5f);
        _lateralAccel = Mathf.Lerp(_lateralAccel, (newLat - _prevLateralSpeed) / dt, 0.5f);
        _prevForwardSpeed = newFwd; _prevLateralSpeed = newLat;
        if (_impactCooldown > 0f) _impactCooldown -= dt;

        float goalPitch = Mathf.Clamp(-_forwardAccel * pitchPerAccel, -maxPitch, maxPitch);
        float goalRoll = Mathf.Clamp(-_lateralAccel * rollPerLateral - _turnRate * bankPerTurn, -maxRoll, maxRoll);
        Spring(ref _pitch, ref _pitchVel, goalPitch, dt);
        Spring(ref _roll, ref _rollVel, goalRoll, dt);

        float bob = Mathf.Sin(Time.time * bobSpeed) * bobHeight + Mathf.Sin(Time.time * bobSpeed * 1.7f + 1.3f) * bobHeight * 0.4f;

        goalPosition = new Vector3(pos.x + step.x, _baseY + bob, pos.z + step.z);
        goalRotation = Quaternion.Euler(_pitch, _heading, _roll);
    }

    /// <summary>
    /// Sweep the hull along the planned step. First, overlapping obstacles
    /// remove the part of the step heading into them. Then up to three casts:
    /// at each contact the hull stops just short of the surface, the velocity
    /// slides along it with a little bounce and speed loss, an off-centre hit
    /// kicks the yaw, and the rest of the step continues along the wall.
    /// Returns the horizontal travel.
    /// </summary>
    Vector3 SweepAndDeflect(Vector3 pos, Vector3 step, float dt)
    {
        // Collide as a capsule along the keel: rounded ends slide off a
        // corner instead of catching it.
        Vector3 fwd = Quaternion.Euler(0f, _heading, 0f) * Vector3.forward;
        float r = Mathf.Max(0.4f, hullHeight * 0.5f);
        float half = Mathf.Max(0.2f, hullHalfExtents.z - r);
        Vector3 start = pos + Vector3.up * (0.2f + r);
        // The middle of the swept volume is the body.
        Vector3 body = start;

        foreach (Collider c in Physics.OverlapCapsule(body + fwd * half, body - fwd * half, r, obstacleMask, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c == _playerCol || c.transform.IsChildOf(transform) || IsRunner(c)) continue;
            // Small things (grass, reeds) never block the boat.
            Vector3 sz = c.bounds.size;
            // Anything smaller than 1.2 m on every axis is ignored, and the cast filter below uses
            // the same threshold. Change both together or the boat will push off things it then
            // sails through.
            if (sz.x < 1.2f && sz.z < 1.2f && sz.y < 1.2f) continue;

            // Push direction from the nearest surface point to the body's middle.
            Vector3 p = c.ClosestPoint(body);
            Vector3 to = body - p;
            to.y = 0f; // the water line is the boat's home
            // When the body centre is inside the collider, ClosestPoint returns the centre itself.
            // The collider's bounds centre then gives the push direction, and if that is also
            // level with the body the collider is skipped.
            if (to.sqrMagnitude < 1e-4f) to = body - c.bounds.center;
            to.y = 0f;
            if (to.sqrMagnitude < 1e-4f) continue;
            to.Normalize();

            // Only the part of the step heading into the obstacle is removed. Sailing away from an
            // overlap is left alone so the boat can back out.
            if (Vector3.Dot(step, to) < 0f)
            {
                step = Vector3.ProjectOnPlane(step, to);
                _velocity = Vector3.ProjectOnPlane(_velocity, to);
            }
        }

        const int maxBounces = 3;
        for (int bounce = 0; bounce < maxBounces && step.sqrMagnitude > 1e-10f; bounce++)
        {
            float travel = step.magnitude;
            // Overlaps already pushed the step off every wall touched at the start, so any hit
            // here lies ahead. The nearest filtered hit is used, and zero-distance hits are
            // dropped so a contact the overlap pass already resolved does not pin the hull in
            // place.
            Vector3 dir = step / travel;

            RaycastHit[] capHits = Physics.CapsuleCastAll(body + fwd * half, body - fwd * half, r,
                dir, travel + 0.04f, obstacleMask, QueryTriggerInteraction.Ignore);
            // The hits come back unordered; the nearest one wins.
            RaycastHit[] ordered = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(capHits, h => h.collider != null
                        && h.collider != _playerCol
                        && !h.collider.transform.IsChildOf(transform)
                        && !IsRunner(h.collider)
                        && (h.collider.bounds.size.x >= 1.2f || h.collider.bounds.size.z >= 1.2f || h.collider.bounds.size.y >= 1.2f)
                        && h.distance > 0.001f),
                    h => h.distance));
            if (ordered.Length == 0) { body += dir * travel; break; }

            RaycastHit hit = ordered[0];
            // Travel to the wall, kept a sliver off it so floating point
            // can't hand the mover an embedded start.
            float advance = Mathf.Max(0f, hit.distance - 0.04f);
            body += dir * advance;

            Vector3 normal = hit.normal; normal.y = 0f;
            if (normal.sqrMagnitude < 1e-4f) normal = -dir;
            normal.Normalize();

            float intoWall = Vector3.Dot(_velocity, normal);
            if (intoWall < 0f)
            {
                Vector3 sliding = _velocity - normal * intoWall;
                // Speed scales the bite: a hard hit loses more of the slide
                // than a gentle scrape.
                float friction = Mathf.Clamp01(-intoWall / Mathf.Max(0.5f, maxSpeed));
                // Friction is the share of the wall-normal speed against maxSpeed. Hitting at 3.25
                // m/s with maxSpeed 6.5 gives 0.5, so the slide loses 0.3 * 0.5 = 15% and 20% of
                // the normal speed bounces back.
                _velocity = sliding * (1f - impactSpeedLoss * friction) - normal * intoWall * restitution;

                // Off-centre hit turns the boat about its own up axis.
                Vector3 impact = hit.point; impact.y = 0f;
                Vector3 centre = body; centre.y = 0f;
                // -1 at the stern end to +1 at the bow end of the keel segment, so a head-on hit
                // at the bow yaws hardest and a mid-hull hit not at all.
                float offCentre = Mathf.Clamp(Vector3.Dot(impact - centre, fwd) / Mathf.Max(0.1f, half), -1f, 1f);
                float handed = Mathf.Sign(Vector3.Dot(normal, Vector3.Cross(Vector3.up, fwd)));
                _turnRate += offCentre * handed * impactYawKick * friction;
                _pitchVel += -offCentre * 40f * friction;
                _rollVel += handed * 35f * friction;

                if (friction > 0.25f && _impactCooldown <= 0f)
                {
                    _impactCooldown = 0.6f;
                    if (!string.IsNullOrEmpty(impactSfx))
                    {
                        AudioManager am = AudioManager.Instance;
                        if (am != null) am.PlaySfx(impactSfx, null, Mathf.Lerp(0.3f, 0.8f, friction), 1f);
                    }
                }
            }

            // Continue along the wall with what's left of the step — this is
            // why the boat can slide along a shore while steering into it.
            step = Vector3.ProjectOnPlane(step - dir * advance, normal) * 0.9f;
        }

        // Only the horizontal travel counts.
        Vector3 moved = body - start; moved.y = 0f;
        return moved;
    }

    // -----------------------------------------------------------------
    //  Helpers
    // -----------------------------------------------------------------
    /// <summary>Exponential approach to target with the given time constant;
    /// frame-rate independent, never overshoots.</summary>
    static float Damp(float current, float target, float timeConstant, float dt)
    {
        if (timeConstant <= 1e-4f) return target;
        // For example, with a time constant of 0.35 s and a 0.02 s step the gap closes by 1 -
        // e^(-0.057) ≈ 5.6% per step, whatever the frame rate.
        return Mathf.Lerp(current, target, 1f - Mathf.Exp(-dt / timeConstant));
    }

    /// <summary>Damped spring: `springStiffness` (1/s^2) and
    /// `springDamping` (1/s) set how snappy vs how overshooting the pitch/
    /// roll feel is.</summary>
    void Spring(ref float x, ref float v, float target, float dt)
    {
        // Semi-implicit Euler: v is updated first and the new v moves x. This keeps the
        // stiffness-14 / damping-6 spring stable at fixed steps.
        float acceleration = (target - x) * springStiffness - v * springDamping;
        v += acceleration * dt;
        x += v * dt;
    }

    /// <summary>The player's move action, with keyboard, gamepad and
    /// joystick fallbacks.</summary>
    Vector2 ReadStick()
    {
        Vector2 input = Vector2.zero;
        if (_move != null && _move.enabled) input = _move.ReadValue<Vector2>();

        if (input.sqrMagnitude < 0.01f)
        {
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) input.y += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) input.y -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) input.x += 1f;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) input.x -= 1f;
            }
        }
        if (input.sqrMagnitude < 0.01f && Gamepad.current != null) input = Gamepad.current.leftStick.ReadValue();
        if (input.sqrMagnitude < 0.01f && Joystick.current != null) input = Joystick.current.stick.ReadValue();
        return Vector2.ClampMagnitude(input, 1f);
    }

    /// <summary>Jump off the boat — the Jump action plus space and the gamepad's
    /// south button, so it works on keyboard and gamepad alike.</summary>
    bool JumpPressed()
    {
        if (_jump != null && _jump.enabled && _jump.WasPressedThisFrame()) return true;
        var kb = Keyboard.current;
        if (kb != null && kb.spaceKey.wasPressedThisFrame) return true;
        var pad = Gamepad.current;
        if (pad != null && (pad.buttonSouth.wasPressedThisFrame)) return true;
        return false;
    }

    /// <summary>Board the runner: park them on the seat and hand the boat their input.</summary>
    void Board(GameObject playerGo)
    {
        _player = playerGo.GetComponent<PlayerController>();
        _motor = playerGo.GetComponent<KinematicCharacterMotor>();
        _anim = playerGo.GetComponentInChildren<Animator>();
        _playerCol = playerGo.GetComponent<Collider>();
        if (_player == null || _motor == null) return;

        // The player's own input actions, read from its private fields.
        _move = ReadAction(_player, "moveAction");
        _jump = ReadAction(_player, "jumpAction");

        IsOccupied = true;
        _motor.enabled = false;
        _player.enabled = false; // otherwise it re-drives the controller next frame
        if (_move != null && !_move.enabled) _move.Enable();
        if (_jump != null && !_jump.enabled) _jump.Enable();
        if (_playerCol != null) _playerCol.enabled = false;

        _player.transform.SetParent(seat, true);
        // With SetParent keeping world position, the runner would stay where it touched the
        // trigger. Zeroing it snaps the runner onto the seat, and Update repeats this every frame.
        _player.transform.localPosition = Vector3.zero;
        _player.transform.localRotation = Quaternion.identity;

        // Sit by crouching: clear the jump/air/move state, cross-fade into
        // CrouchIdle and hold the crouch bool for the ride.
        if (_anim != null)
        {
            _anim.SetBool(OnJumpParam, false);
            _anim.SetBool(InAirParam, false);
            _anim.SetBool(IsMovingParam, false);
            _anim.SetFloat(VelocityParam, 0f);
            _anim.SetBool(IsCrouchParam, true);
            _anim.CrossFadeInFixedTime("CrouchIdle", 0.2f);
        }

        PondQuest quest = PondQuest.Instance;
        if (quest != null) quest.Toast("Push forward to row, sideways to steer. Jump at a tree to get off.");
        if (!string.IsNullOrEmpty(boardSfx))
        {
            AudioManager am = AudioManager.Instance;
            if (am != null) am.PlaySfx(boardSfx, null, 1f, 1f);
        }
    }

    /// <summary>Jump ashore at the dock nearest the keel line, within
    /// `dockRadius`. Refuses gently (toast, stays aboard) when no dock is near.</summary>
    void TryDisembark()
    {
        Vector3 fwd = Quaternion.Euler(0f, _heading, 0f) * Vector3.forward;
        Vector3 bow = transform.position + fwd * hullHalfExtents.z;
        Vector3 stern = transform.position - fwd * hullHalfExtents.z;
        bow.y = 0f; stern.y = 0f;

        Transform dock = null;
        float best = dockRadius;
        foreach (Transform d in docks)
        {
            if (d == null) continue;
            Vector3 p = d.position; p.y = 0f;
            Vector3 seg = stern - bow;
            float t = Mathf.Clamp01(Vector3.Dot(p - bow, seg) / Mathf.Max(1e-4f, seg.sqrMagnitude));
            float dist = Vector3.Distance(p, bow + seg * t);
            if (dist < best) { best = dist; dock = d; }
        }

        if (dock == null)
        {
            PondQuest quest = PondQuest.Instance;
            if (quest != null) quest.Toast("Bring the boat to a tree to get off.");
            return;
        }

        IsOccupied = false;
        // Keeps OnTriggerEnter from re-boarding the runner at once while it is still inside the
        // trigger as it lands.
        _cooldown = 1.5f;
        // Back out of the sit before the motor comes back.
        if (_anim != null)
        {
            _anim.SetBool(IsCrouchParam, false);
            _anim.CrossFadeInFixedTime("Idle", 0.15f);
        }
        if (_playerCol != null) _playerCol.enabled = true;
        _player.transform.SetParent(null, true);
        _motor.enabled = true;
        _player.enabled = true;
        // The motor is enabled before it is teleported, so the dock placement goes through the
        // character motor rather than the transform. Facing is the dock's forward flattened onto
        // the ground.
        _motor.SetPositionAndRotation(dock.position, Quaternion.LookRotation(Vector3.ProjectOnPlane(dock.forward, Vector3.up).normalized, Vector3.up), true);
        _motor.BaseVelocity = Vector3.zero;
    }

    static bool IsRunner(Collider c) => c.GetComponentInParent<KinematicCharacterMotor>() != null;

    static InputAction ReadAction(PlayerController pc, string field)
    {
        var fi = typeof(PlayerController).GetField(field, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var r = fi?.GetValue(pc) as UnityEngine.InputSystem.InputActionReference;
        return r != null ? r.action : null;
    }

    // -----------------------------------------------------------------
    //  Ferry mode
    //  The ferry drives the same motor as a rowed boat; only its stick
    //  comes from the route instead of the player.
    // -----------------------------------------------------------------
    void BuildRoute()
    {
        _path.Clear();
        _cum.Clear();
        _stopAt.Clear();
        if (route == null) return;

        // Corners of the course, and which of them are stops.
        var corners = new List<Vector3>();
        var stops = new List<int>();
        foreach (Transform c in route)
        {
            if (!c.gameObject.activeSelf) continue;
            if (c.name.StartsWith("Stop")) stops.Add(corners.Count);
            Vector3 p = c.position; p.y = 0f;
            corners.Add(p);
        }
        if (corners.Count < 2) return;
        // Home is always corner 0 and the end of the line is always the last corner, even when the
        // route names no Stop children at the ends.
        if (stops.Count == 0 || stops[0] != 0) stops.Insert(0, 0);
        if (stops[stops.Count - 1] != corners.Count - 1) stops.Add(corners.Count - 1);

        // Smooth the corners; every corner lands on each 8th point, so each
        // stop keeps its place.
        List<Vector3> smooth = CoinRing.SmoothPath(corners, 8);
        float acc = 0f;
        for (int i = 0; i < smooth.Count; i++)
        {
            if (i > 0) acc += Vector3.Distance(smooth[i - 1], smooth[i]);
            _path.Add(smooth[i]);
            _cum.Add(acc);
        }
        // Valid only if SmoothPath puts corner c at index c*8. With 3 corners the stops read _cum
        // at 0, 8 and 16, which needs at least 17 path points.
        foreach (int c in stops) _stopAt.Add(_cum[c * 8]);
        _stop = 0;
        _s = _stopAt[0];
    }

    static PlayerController[] s_players = new PlayerController[0];
    static float s_scanAt = -1f;

    /// <summary>Count the runners standing aboard — the player list is
    /// refreshed every half second — and show the hint once to the local
    /// runner near the boat at home.</summary>
    void SenseRiders()
    {
        // The scan time is static and shared by all ferries. The second test restarts the cycle if
        // Time.time jumps back, for example after a scene reload.
        if (Time.time >= s_scanAt || s_scanAt - Time.time > 1f)
        {
            s_scanAt = Time.time + 0.5f;
            s_players = Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None);
        }
        int riders = 0;
        foreach (PlayerController p in s_players)
        {
            if (p == null || !p.isActiveAndEnabled) continue;
            if (Aboard(p.transform.position)) riders++;
        }
        _riders = riders;

        if (!_hinted && !string.IsNullOrEmpty(hint) && !_sailing && _stop == 0)
        {
            PlayerController me = PlayerController.Local;
            if (me != null && riders == 0)
            {
                Vector3 d = me.transform.position - transform.position;
                if (d.sqrMagnitude < hintRadius * hintRadius && MatchUI.Instance != null)
                {
                    _hinted = true;
                    MatchUI.Instance.ShowToast(hint);
                }
            }
        }
    }

    bool Aboard(Vector3 feet)
    {
        Vector3 local = transform.InverseTransformPoint(feet);
        float scale = Mathf.Max(0.01f, transform.lossyScale.x);
        // The margin is in metres but the test runs in local space, so it is divided by the x
        // scale. Non-uniform scaling would make it inexact on y and z.
        float m = aboardMargin / scale;
        return local.x > _hull.min.x - m && local.x < _hull.max.x + m
            && local.z > _hull.min.z - m && local.z < _hull.max.z + m
            // soles within the hull and a humanoid's reach above it
            && local.y > _hull.min.y - m && local.y < _hull.max.y + 2.5f / scale;
    }

    /// <summary>
    /// One step of a ferry, returned as the stick value (steer, throttle).
    ///
    /// Stop to stop along the path: the boat knows its distance to the stop
    /// and its speed, so it plans the brake — cruise while the remaining
    /// distance still covers the stop at `brakeDecel`, creep in, then hold.
    /// </summary>
    Vector2 Ferry(float dt, Vector3 pos, Vector3 fwd, float vf)
    {
        if (_path.Count < 2) return Vector2.zero;

        int last = _stopAt.Count - 1;
        bool aboard = _riders > 0;
        _aboardFor = aboard ? _aboardFor + dt : 0f;
        _emptyFor = aboard ? 0f : _emptyFor + dt;

        // -------------------------------------------------------------
        //  At a berth: out from home, on to the next stop, turn round at
        //  the end of the line, and back home when left empty.
        // -------------------------------------------------------------
        if (!_sailing)
        {
            _dockedFor += dt;

            if (_stop == 0) _dir = 1;
            else if (_stop == last) _dir = -1;

            // Cast off once a rider has been aboard for `departDelay`, if they
            // boarded after it docked or it has waited `dwellSeconds`; an empty
            // boat away from home sails back after `returnHomeAfter`.
            bool boardedAfterDocking = _aboardFor < _dockedFor;
            if (aboard && _aboardFor >= departDelay && (boardedAfterDocking || _dockedFor >= dwellSeconds))
                SetSail(_stop + _dir);
            else if (!aboard && _stop != 0 && _emptyFor >= returnHomeAfter)
                SetSail(0);

            // At a berth it asks for zero speed, braking any drift instead of cutting power.
            if (!_sailing) return new Vector2(0f, ThrottleFor(0f, vf));
        }

        float target = _stopAt[_legTo];
        _s = Progress(pos, _s, target);
        float dist = Mathf.Abs(target - _s);

        // Arrived: brake, and berth once slow enough.
        if (dist < 1.2f)
        {
            // It berths only once under 0.6 m/s; faster, it keeps braking inside the 1.2 m window.
            if (Mathf.Abs(vf) < 0.6f) { _sailing = false; _stop = _legTo; _dockedFor = 0f; }
            return new Vector2(0f, ThrottleFor(0f, vf));
        }

        // -------------------------------------------------------------
        //  Steer: turn toward the point a little way ahead on the path,
        //  never past the stop.
        // -------------------------------------------------------------
        float ahead = Mathf.MoveTowards(_s, target, lookAhead + Mathf.Abs(vf) * 0.5f);
        Vector3 to = PointAt(ahead) - pos; to.y = 0f;
        float heading = to.sqrMagnitude > 0.01f ? Vector3.SignedAngle(fwd, to, Vector3.up) : 0f;
        // Within 3 m of the stop the rudder is centred so the final creep does not swing the hull
        // across the berth.
        float steer = dist < 3f ? 0f : Mathf.Clamp(heading / 30f, -1f, 1f);

        // -------------------------------------------------------------
        //  Throttle: cruise speed, limited by what `brakeDecel` can still
        //  stop from before the stop, and slower through the turn.
        // -------------------------------------------------------------
        float limit = Mathf.Min(cruiseSpeed, Mathf.Sqrt(2f * brakeDecel * Mathf.Max(0f, dist - 1f)));
        if (Mathf.Abs(heading) > 45f)
            limit = 0f; // mid-turn: come off the gas and let her come round
        else
            limit *= Mathf.Lerp(1f, 0.4f, Mathf.InverseLerp(15f, 45f, Mathf.Abs(heading)));

        return new Vector2(steer, ThrottleFor(limit, vf));
    }

    /// <summary>Cast off for the stop with the given index, clamped to the
    /// route; nothing happens if that is the current stop.</summary>
    void SetSail(int to)
    {
        _legTo = Mathf.Clamp(to, 0, _stopAt.Count - 1);
        if (_legTo == _stop) return;
        _sailing = true;
        _s = _stopAt[_stop];
    }

    /// <summary>Throttle that asks for `want` m/s: the power that balances the
    /// boat's own drag there, plus a correction toward it.</summary>
    float ThrottleFor(float want, float vf)
    {
        // Dividing the drag at `want` by engineAccel gives the throttle that holds `want` steady.
        // At 4.5 m/s: (0.25·4.5 + 0.06·20.25)/3.2 ≈ 0.73.
        float balance = (linearDrag * want + quadraticDrag * want * want) / Mathf.Max(0.1f, engineAccel);
        return Mathf.Clamp(balance + (want - vf) * 0.8f, -1f, 1f);
    }

    /// <summary>Where on the path (metres) the nearest point to `pos` lies,
    /// searched in a window around the old answer, only moving toward
    /// `target` and never past it.</summary>
    float Progress(Vector3 pos, float s, float target)
    {
        pos.y = 0f;
        bool outbound = target >= s;
        // The window runs 15 m ahead of s toward the target and 3 m behind it. For a homeward leg
        // (target below s) the same window is mirrored.
        float from = outbound ? s - 3f : Mathf.Max(target, s - 15f);
        float to = outbound ? Mathf.Min(target, s + 15f) : s + 3f;

        float bestDist = float.MaxValue;
        float bestS = s;
        for (int i = Mathf.Max(1, Index(from)); i < _path.Count && _cum[i - 1] <= to; i++)
        {
            Vector3 a = _path[i - 1];
            Vector3 seg = _path[i] - a;
            float t = Mathf.Clamp01(Vector3.Dot(pos - a, seg) / Mathf.Max(1e-4f, seg.sqrMagnitude));
            float d = (a + seg * t - pos).sqrMagnitude;
            if (d < bestDist) { bestDist = d; bestS = Mathf.Lerp(_cum[i - 1], _cum[i], t); }
        }
        bestS = Mathf.Clamp(bestS, from, to);

        // Progress never retreats and never passes the target, so the dist < 1.2 test is always
        // reached.
        return outbound ? Mathf.Min(Mathf.Max(s, bestS), target) : Mathf.Max(Mathf.Min(s, bestS), target);
    }

    int Index(float s)
    {
        int lo = 0, hi = _cum.Count - 1;
        while (lo < hi)
        {
            int m = (lo + hi) / 2;
            // Returns the first index whose distance is at least s, or the last index if s is
            // beyond the end.
            if (_cum[m] < s) lo = m + 1; else hi = m;
        }
        return lo;
    }

    Vector3 PointAt(float s)
    {
        int i = Mathf.Clamp(Index(s), 1, _path.Count - 1);
        float span = _cum[i] - _cum[i - 1];
        float t = span > 1e-4f ? Mathf.Clamp01((s - _cum[i - 1]) / span) : 1f;
        return Vector3.Lerp(_path[i - 1], _path[i], t);
    }

    // -----------------------------------------------------------------
    //  Gizmos
    // -----------------------------------------------------------------
    void OnDrawGizmosSelected()
    {
        if (route != null)
        {
            Gizmos.color = new Color(1f, 0.85f, 0.3f, 0.9f);
            Transform prev = null;
            foreach (Transform c in route)
            {
                if (prev != null) Gizmos.DrawLine(prev.position, c.position);
                Gizmos.DrawWireSphere(c.position, c.name.StartsWith("Stop") ? 1.5f : 0.4f);
                prev = c;
            }
        }

        Gizmos.color = new Color(0.2f, 0.8f, 1f, 0.5f);
        foreach (var d in docks) if (d) Gizmos.DrawWireSphere(d.position, dockRadius);

        // Hull box in world space (uses CURRENT editor transform, yaw only).
        Gizmos.color = Color.yellow;
        Gizmos.matrix = Matrix4x4.TRS(transform.position + Vector3.up * 1.2f,
            Quaternion.Euler(0f, Application.isPlaying ? _heading : transform.eulerAngles.y, 0f), Vector3.one);
        Gizmos.DrawWireCube(Vector3.zero, hullHalfExtents * 2f);
    }
}
