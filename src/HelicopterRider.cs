using KinematicCharacterController;
using UnityEngine;

/// <summary>
/// Drives a Kinematic Character Controller PhysicsMover along a designer-laid waypoint path, shown as a
/// helicopter. The player's KCC honours the mover's motion, so it is carried along while it flies.
///
/// When the player has stood on the deck for <see cref="activationDelay"/> seconds, the rotors spin up,
/// it lifts into a hover, follows the path, tips forward and banks into turns. After the player has left
/// for <see cref="returnDelay"/> seconds, it flies back home, lands and winds the rotors down.
///
/// Inside <see cref="UpdateMovement"/> only <c>goalPosition</c> and <c>goalRotation</c> are written for the
/// mover; pitch and roll are applied to the HeliTilt child.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PhysicsMover))]
public class HelicopterRider : MonoBehaviour, IRideablePlatform, IMoverController
{
    [Header("Path - move these waypoints in the Scene view to shape the flight")]
    [Tooltip("Curve smoothly through the waypoints (Catmull-Rom) instead of flying straight lines.")]
    public bool smoothPath = true;

    [Tooltip("Parent whose children are the waypoints, in order. The helicopter's start position is always the first point.")]
    public Transform pathRoot;

    [Header("Timing")]
    [Tooltip("Seconds the player must stand on it before it starts up.")]
    public float activationDelay = 2f;
    [Tooltip("Seconds for the rotors to reach full speed.")]
    public float spinUpTime = 1.6f;
    [Tooltip("Seconds for the rotors to wind down after landing.")]
    public float spinDownTime = 2.2f;
    [Tooltip("Seconds spent lifting into the hover before travelling.")]
    public float takeoffTime = 1.6f;
    [Tooltip("How high it rises into the hover before setting off.")]
    public float hoverRise = 1.5f;

    [Tooltip("Seconds to fly the whole path.")]
    public float travelDuration = 14f;
    [Tooltip("Seconds after the player leaves before it flies home.")]
    public float returnDelay = 4f;
    [Tooltip("Seconds to fly home.")]
    public float returnDuration = 12f;

    [Header("Flight feel (the tipping)")]
    [Tooltip("Max nose-down tip while cruising, in degrees. A real helicopter pitches forward to move forward.")]
    public float maxForwardTip = 14f;
    [Tooltip("Max bank (roll) into a turn, in degrees.")]
    public float maxBank = 18f;
    [Tooltip("How strongly turn rate translates into bank.")]
    public float bankPerTurnRate = 2.2f;
    [Tooltip("Flip this if it banks the wrong way through turns.")]
    public bool invertBank;
    [Tooltip("How quickly the tip/bank eases in and out. Higher = snappier.")]
    public float tiltSmooth = 3f;
    [Tooltip("How quickly the nose swings to face the direction of travel. Higher = snappier.")]
    public float yawSmooth = 3f;

    [Header("Hover bob")]
    public float bobAmplitude = 0.18f;
    public float bobSpeed = 1.7f;

    [Header("References (auto-found)")]
    [Tooltip("Child that receives the pitch/roll. Auto-found: 'HeliTilt'.")]
    public Transform tiltNode;
    [Tooltip("Animator driving the rotor spin. Auto-found in children.")]
    public Animator rotorAnimator;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Carry the player along with the helicopter (recommended).")]
    public bool carryPlayer = true;
    [Tooltip("Horizontal slack for stepping onto the deck.")]
    public float mountMargin = 0.35f;
    [Tooltip("Horizontal slack before the player counts as having left. Larger = harder to fall off.")]
    public float releaseMargin = 0.9f;
    [Tooltip("How far below the deck top the player may sink before being re-seated.")]
    public float reseatDepth = 1.2f;
    [Tooltip("The level collider the player stands on. Auto-found: 'HeliDeck'.")]
    public Collider deck;

    Vector3 _homePos;
    float _homeYaw;
    float _p;             // normalized travel progress (0 home -> 1 end)
    float _lift;          // 0 grounded, 1 airborne
    float _rotor;         // 0..1 rotor speed
    bool _goingOut;
    bool _riding;
    float _onTimer, _offTimer;
    float _bobPhase;
    float _yaw, _tip, _bank;
    Vector3 _prevPathPos;

    PlayerController _player;
    Collider _playerCol;

    PhysicsMover _mover;
    Vector3[] _samples;
    float[] _cumLen;
    float _totalLen;
    readonly System.Collections.Generic.List<Vector3> _pts = new System.Collections.Generic.List<Vector3>();

    /// <summary>0..1, exposed for the rotor-spin visual / HUD.</summary>
    public float Rotor01 => _rotor;
    /// <summary>True while the player is aboard or the vehicle is away from home or off the ground.</summary>
    public bool IsEngaged => _riding || _p > 0.001f || _lift > 0.001f;
    /// <summary>True while the player is standing on the deck, for triggers that react to boarding.</summary>
    public bool IsPlayerAboard => _riding;

    /// <summary>
    /// Binds this component as the mover's controller and records the home pose before anything
    /// moves, so the path always starts from where the helicopter was placed.
    /// </summary>
    void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;
        _homePos = transform.position;
        _homeYaw = transform.eulerAngles.y;
        _yaw = _homeYaw;

        if (tiltNode == null)
        {
            tiltNode = transform.Find("HeliTilt");
        }
        if (deck == null)
        {
            Transform d = transform.Find("HeliDeck");
            if (d != null)
            {
                deck = d.GetComponent<Collider>();
            }
        }
        if (rotorAnimator == null)
        {
            rotorAnimator = GetComponentInChildren<Animator>(true);
        }
        if (rotorAnimator != null)
        {
            rotorAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Speed 0 freezes the rotor animation; UpdateMovement later sets speed to the 0..1
            // rotor value each step.
            rotorAnimator.speed = 0f;   // rotors stay still until spin-up
        }

        BuildPath();
        _prevPathPos = EvaluatePath(0f);
    }

    // ------------------------------------------------------------------ path

    void BuildPath()
    {
        _pts.Clear();
        // In play mode the cached home position is used because transform.position changes as it
        // flies; in the editor the live position lets gizmos follow the object.
        Vector3 start = Application.isPlaying ? _homePos : transform.position;
        _pts.Add(start);
        if (pathRoot != null)
        {
            for (int i = 0; i < pathRoot.childCount; i++)
            {
                _pts.Add(pathRoot.GetChild(i).position);
            }
        }
        // With no waypoints under pathRoot only the start point exists, so sampling is dropped and
        // EvaluatePath falls back to the home position.
        if (_pts.Count < 2)
        {
            _samples = null;
            _cumLen = null;
            _totalLen = 0f;
            return;
        }

        // Dense arc-length sampling so a constant travel speed gives a genuinely even pace.
        int n = Mathf.Clamp(_pts.Count * 40, 60, 600);
        // Sample count scales with waypoint count, clamped to 60..600; for example 4 points give
        // 160 segments and 161 samples, and 20 points hit the 600 cap.
        _samples = new Vector3[n + 1];
        _cumLen = new float[n + 1];
        for (int i = 0; i <= n; i++)
        {
            float u = i / (float)n;
            _samples[i] = RawEvaluate(u);
            if (i > 0)
            {
                _cumLen[i] = _cumLen[i - 1] + Vector3.Distance(_samples[i], _samples[i - 1]);
            }
        }
        _totalLen = _cumLen[n];
    }

    /// <summary>Position along the waypoint polyline (or its Catmull-Rom spline) at parameter t in [0,1].</summary>
    Vector3 RawEvaluate(float t)
    {
        int count = _pts.Count;
        if (count == 0)
        {
            return transform.position;
        }
        if (count == 1)
        {
            return _pts[0];
        }

        t = Mathf.Clamp01(t);
        // Each span between consecutive points gets an equal share of t; with 5 points, t = 0.6
        // gives scaled 2.4, span 2, local 0.4.
        float scaled = t * (count - 1);
        // Clamping to count - 2 keeps t = 1 inside the last span (local 1) instead of indexing
        // past the end.
        int i = Mathf.Min(Mathf.FloorToInt(scaled), count - 2);
        float lt = scaled - i;

        if (!smoothPath)
        {
            return Vector3.Lerp(_pts[i], _pts[i + 1], lt);
        }

        // End points are repeated at the ends of the path.
        Vector3 p0 = _pts[Mathf.Max(i - 1, 0)];
        Vector3 p1 = _pts[i];
        Vector3 p2 = _pts[i + 1];
        Vector3 p3 = _pts[Mathf.Min(i + 2, count - 1)];
        return CatmullRom(p0, p1, p2, p3, lt);
    }

    /// <summary>
    /// Uniform Catmull-Rom: passes through p1 at u = 0 and p2 at u = 1, with p0 and p3 shaping the
    /// tangents.
    /// </summary>
    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        float u2 = u * u;
        float u3 = u2 * u;
        Vector3 a = 2f * p1;
        Vector3 b = (-p0 + p2) * u;
        Vector3 c = (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2;
        Vector3 d = (-p0 + 3f * p1 - 3f * p2 + p3) * u3;
        return 0.5f * (a + b + c + d);
    }

    /// <summary>Arc-length-parameterized path position, t in [0,1].</summary>
    public Vector3 EvaluatePath(float t)
    {
        if (_samples == null || _samples.Length == 0)
        {
            return Application.isPlaying ? _homePos : transform.position;
        }
        if (_totalLen <= 0.0001f)
        {
            return _samples[0];
        }
        // Binary search finds the first sample whose cumulative length reaches the target
        // distance, then lerps within that segment, so equal steps in t cover equal distance.
        float target = Mathf.Clamp01(t) * _totalLen;
        int lo = 0, hi = _cumLen.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_cumLen[mid] < target)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        if (lo == 0)
        {
            return _samples[0];
        }
        float seg = _cumLen[lo] - _cumLen[lo - 1];
        // A zero-length segment from coincident samples would divide by zero, so it snaps to the
        // earlier sample.
        float frac = seg > 0.0001f ? (target - _cumLen[lo - 1]) / seg : 0f;
        return Vector3.Lerp(_samples[lo - 1], _samples[lo], frac);
    }

    // ------------------------------------------------------------------ KCC

    /// <summary>
    /// KCC callback. Writes goalPosition/goalRotation each step; progress and attitude advance by
    /// deltaTime.
    /// </summary>
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        goalPosition = _mover.TransientPosition;
        goalRotation = _mover.TransientRotation;
        float dt = deltaTime;
        // Out values are already set to the current pose, so a zero step leaves the mover where it
        // is.
        if (dt <= 0f)
        {
            return;
        }

        // The player is looked up by tag until found, so a player spawned after this object still
        // gets picked up.
        if (_player == null)
        {
            GameObject go = GameObject.FindGameObjectWithTag(playerTag);
            if (go != null)
            {
                _player = go.GetComponent<PlayerController>();
                _playerCol = go.GetComponent<Collider>();
            }
        }

        bool onPlatform = IsPlayerOnDeck();
        // _riding is written before the next IsPlayerOnDeck call, which switches to the wider
        // release margins once the player has boarded.
        _riding = onPlatform;

        if (onPlatform)
        {
            _onTimer += dt;
            _offTimer = 0f;
            if (_onTimer >= activationDelay)
            {
                _goingOut = true;
            }
        }
        else
        {
            _offTimer += dt;
            _onTimer = 0f;
            if (_offTimer >= returnDelay)
            {
                _goingOut = false;
            }
        }

        // Stays engaged until back home and landed, so leaving the deck mid-flight still brings it
        // home before the rotors wind down.
        bool engaged = _goingOut || _p > 0.001f || _lift > 0.001f;

        // Rotor spool up before lifting, spin down only after landing.
        float spoolTarget = engaged ? dt / Mathf.Max(0.01f, spinUpTime) : dt / Mathf.Max(0.01f, spinDownTime);
        _rotor = Mathf.MoveTowards(_rotor, engaged ? 1f : 0f, spoolTarget);
        if (rotorAnimator != null)
        {
            rotorAnimator.speed = _rotor;
        }

        // Lift: out -> rise now; return -> lift stays up until travel completes.
        float liftTarget = _goingOut ? 1f : (_p > 0.001f ? 1f : 0f);
        // Outbound lift waits on rotor speed: it reaches full rate only once the rotor is at 60%,
        // so it never rises on still blades.
        float liftGate = _goingOut ? Mathf.Clamp01(_rotor / 0.6f) : 1f;
        _lift = Mathf.MoveTowards(_lift, liftTarget * liftGate, dt / Mathf.Max(0.01f, takeoffTime));
        bool airborne = _lift > 0.98f;

        // Travel progress (only after lift-off outbound).
        float legSeconds = _goingOut ? travelDuration : returnDuration;
        // Outbound travel waits until fully airborne; on return progress always counts down,
        // keeping lift at 1 until progress reaches 0.
        if (airborne || !_goingOut)
        {
            _p = Mathf.MoveTowards(_p, _goingOut ? 1f : 0f, dt / Mathf.Max(0.01f, legSeconds));
        }

        // Ease-in-out so speed tapers smoothly at both ends of the path.
        float e = _p * _p * _p * (_p * (_p * 6f - 15f) + 10f);
        Vector3 pathPos = EvaluatePath(e);

        // Hover bob fades in with lift, so it settles perfectly flat on the ground.
        _bobPhase += dt * bobSpeed * Mathf.Max(0.15f, _rotor);
        float bob = Mathf.Sin(_bobPhase) * bobAmplitude * _lift;
        Vector3 goalPos = pathPos + Vector3.up * (_lift * hoverRise + bob);

        // Instantaneous travel direction from path tangent (also drives the nose and the tilt).
        Vector3 vel = (pathPos - _prevPathPos) / dt;
        _prevPathPos = pathPos;
        Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
        float horizSpeed = horiz.magnitude;
        float targetYaw = _yaw;
        // Below 0.05 units/s the heading is held, since a near-zero direction would make the nose
        // jitter while hovering or landed.
        if (horizSpeed > 0.05f)
        {
            targetYaw = Quaternion.LookRotation(horiz.normalized, Vector3.up).eulerAngles.y;
        }
        float yawPrev = _yaw;
        // Exponential smoothing with 1 - exp(-k*dt) gives the same ease at any step size.
        _yaw = Mathf.LerpAngle(_yaw, targetYaw, 1f - Mathf.Exp(-yawSmooth * dt));
        float yawRate = Mathf.DeltaAngle(yawPrev, _yaw) / dt; // deg/s turn rate

        // TIPPING / BANKING: pitch nose-forward from forward speed, bank into the turn.
        float maxSpeed = _totalLen / Mathf.Max(0.01f, legSeconds);
        float speed01 = maxSpeed > 0.01f ? Mathf.Clamp01(horizSpeed / maxSpeed) : 0f;
        float desiredTip = maxForwardTip * speed01 * _lift;
        // Turn rate in deg/s times bankPerTurnRate, clamped to maxBank and scaled by lift, so it
        // never banks on the ground.
        float desiredBank = Mathf.Clamp(-yawRate * bankPerTurnRate, -maxBank, maxBank) * _lift;
        if (invertBank)
        {
            desiredBank = -desiredBank;
        }
        float tiltStep = 1f - Mathf.Exp(-tiltSmooth * dt);
        _tip = Mathf.Lerp(_tip, desiredTip, tiltStep);
        _bank = Mathf.Lerp(_bank, desiredBank, tiltStep);

        goalPosition = goalPos;
        // The mover itself only yaws; keeping pitch and roll off the mover keeps the deck the
        // carried player stands on level.
        goalRotation = Quaternion.Euler(0f, _yaw, 0f);

        if (tiltNode != null)
        {
            // Pitch and roll go on the tilt child only.
            tiltNode.localRotation = Quaternion.Euler(_tip, 0f, _bank);
        }
    }

    bool IsPlayerOnDeck()
    {
        if (_player == null || _playerCol == null || deck == null)
        {
            return false;
        }

        var deckBox = deck as BoxCollider;
        float deckTop = deck.bounds.max.y;
        Vector3 center = _playerCol.bounds.center;
        float playerBottom = _playerCol.bounds.min.y;
        // Hysteresis: the tighter mount margin makes boarding deliberate, the looser release
        // margin keeps a moving player from dropping out mid-flight.
        float margin = _riding ? releaseMargin : mountMargin;

        bool horizontal;
        if (deckBox != null)
        {
            // Local space of the deck object, so the margin is expanded in ITS footprint rather than
            // the (rotated, therefore circumscribed and over-generous) world bounds.
            Vector3 lp = deck.transform.InverseTransformPoint(center);
            Vector3 half = deckBox.size * 0.5f;
            horizontal = Mathf.Abs(lp.x - deckBox.center.x) <= half.x + margin
                      && Mathf.Abs(lp.z - deckBox.center.z) <= half.z + margin;
        }
        else
        {
            Bounds b = deck.bounds;
            horizontal = center.x >= b.min.x - margin && center.x <= b.max.x + margin
                      && center.z >= b.min.z - margin && center.z <= b.max.z + margin;
        }

        // Vertical presence window, wider while already riding.
        float belowTol = _riding ? 2.5f : 0.6f;
        float aboveTol = _riding ? 6f : 1.5f;
        bool vertical = playerBottom >= deckTop - belowTol && playerBottom <= deckTop + aboveTol;

        return horizontal && vertical;
    }

    void OnDrawGizmos()
    {
        if (!Application.isPlaying)
        {
            // In the editor the path is rebuilt every gizmo draw so moving waypoints updates the
            // preview at once.
            BuildPath();
        }
        if (_pts.Count < 2)
        {
            return;
        }

        Gizmos.color = new Color(0.20f, 0.9f, 1f, 0.9f);
        int steps = 120;
        Vector3 prev = RawEvaluate(0f);
        for (int i = 1; i <= steps; i++)
        {
            Vector3 next = RawEvaluate(i / (float)steps);
            Gizmos.DrawLine(prev, next);
            prev = next;
        }

        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(_pts[0], 1.2f);
        Gizmos.color = Color.yellow;
        for (int i = 1; i < _pts.Count - 1; i++)
        {
            Gizmos.DrawWireSphere(_pts[i], 1f);
        }
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(_pts[_pts.Count - 1], 1.3f);
    }
}
