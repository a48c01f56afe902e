using KinematicCharacterController;
using UnityEngine;

/// <summary>
/// A delivery drone you hop on: stand on it for a moment and it flies you to a marked spot, where you
/// hop off; after a while it flies back.
///
/// The drone moves as a KCC PhysicsMover; the player counts as aboard while standing over the deck's
/// footprint near its top.
///
/// Tipping: each frame the desired tip is computed from how the drone is moving (horizontal speed ->
/// forward lean, turn rate -> bank), eased toward with a frame-rate-independent low-pass, and applied
/// to the tilt child. No input is involved - the tip comes purely from the drone's own motion.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class DroneRider : MonoBehaviour, IRideablePlatform, IMoverController
{
    [Header("Destination")]
    [Tooltip("Where the drone flies to while the player is riding it.")]
    public Transform destination;
    [Tooltip("Optional: a parent whose children are waypoints between the drone's start and the destination, in order. The drone flies a smooth curve through them (and back the same way); empty = a straight line.")]
    public Transform pathRoot;

    [Header("Timing")]
    [Tooltip("Seconds the player must stand on the drone before it starts moving.")]
    public float activationDelay = 2f;
    [Tooltip("Seconds after the player leaves before the drone starts returning.")]
    public float returnDelay = 5f;
    [Tooltip("Seconds to fly from the start position to the destination.")]
    public float travelDuration = 8f;
    [Tooltip("Seconds to fly back from the destination to the start position.")]
    public float returnDuration = 8f;

    [Header("Deck")]
    [Tooltip("The collider the player stands on. Auto-found (child named 'DroneDeck') if empty.")]
    public Collider deck;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Carry the player along with the drone (recommended).")]
    public bool carryPlayer = true;
    [Tooltip("Horizontal slack (world units) for stepping onto the deck.")]
    public float mountMargin = 0.3f;
    [Tooltip("Horizontal slack before the player is considered to have left the deck. Larger = harder to fall off.")]
    public float releaseMargin = 0.9f;
    [Tooltip("How far below the deck top the player may sink before being re-seated on it.")]
    public float reseatDepth = 1.2f;

    [Header("Flight feel (the tipping) - same as the helicopter")]
    [Tooltip("Child node that receives the pitch/roll. Auto-found: 'DroneTilt'. Must NOT be the deck's parent.")]
    public Transform tiltNode;
    [Tooltip("Max tip toward the direction of travel, in degrees. A quadcopter leans the way it flies.")]
    public float maxForwardTip = 14f;
    [Tooltip("Max bank (roll) into a turn, in degrees. Only shows on a curved route - a straight A-to-B flight has no turn to bank into.")]
    public float maxBank = 18f;
    [Tooltip("How strongly turn rate translates into bank.")]
    public float bankPerTurnRate = 2.2f;
    [Tooltip("How quickly the tip/bank eases in and out. Higher = snappier.")]
    public float tiltSmooth = 3f;
    [Tooltip("Flip this if it banks the wrong way through turns.")]
    public bool invertBank;

    private Vector3 _startPos;
    private Vector3 _destPos;

    // ---- flight state ----
    private float _p;          // 0 = parked at the start, 1 = at the destination
    private bool _goingOut;
    private bool _riding;      // is the player currently on the deck
    private float _onTimer;
    private float _offTimer;

    private PlayerController _player;
    private Collider _playerCol;
    private PhysicsMover _mover;

    // ---- tipping ----
    private Vector3 _prevPos;
    private float _tip;
    private float _bank;
    private float _heading;
    private bool _headingInit;
    private Quaternion _restTilt = Quaternion.identity;

    // Flight path: pathRoot's waypoints (if any) form a smooth curve from the drone's start position,
    // through the waypoints in child order, to the destination - sampled once and walked by arc length.
    private Vector3[] _flight;
    private float[] _flightCum;
    private float _flightLength;

    // ---- interface / KCC ----
    public bool IsEngaged => _riding || _p > 0.001f;   // busy while ridden or away from its start
    public bool IsPlayerAboard => _riding;

    void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;
        _startPos = transform.position;
        // With no destination the route collapses to the start point and the drone never goes
        // anywhere.
        _destPos = destination != null ? destination.position : _startPos;
        BuildFlightPath();
        if (deck == null)
        {
            var d = transform.Find("DroneDeck");
            if (d != null) deck = d.GetComponent<Collider>();
        }
        if (tiltNode == null)
        {
            tiltNode = transform.Find("DroneTilt");
        }
        if (tiltNode != null) _restTilt = tiltNode.localRotation;
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        goalPosition = _mover.TransientPosition;
        goalRotation = _mover.TransientRotation;
        float dt = deltaTime;
        // A zero step would divide by zero in the velocity and turn-rate maths below, so the goal
        // is left where the mover already is.
        if (dt <= 0f) return;

        // find the player lazily (the scene may swap it in after us)
        if (_player == null)
        {
            var pg = GameObject.FindGameObjectWithTag(playerTag);
            if (pg != null)
            {
                _player = pg.GetComponent<PlayerController>();
                _playerCol = pg.GetComponent<Collider>();
            }
        }

        // is the player on the deck? (horizontal over the deck's footprint + resting on its top)
        bool onNow = false;
        if (_player != null && _playerCol != null && deck != null)
        {
            var b = deck.bounds;
            float top = b.max.y;
            Vector3 pc = _playerCol.bounds.center;
            float pFeet = _playerCol.bounds.min.y;
            // Hysteresis: a wider margin once aboard, so a rider near the edge does not flicker
            // between mounted and dismounted.
            float m = _riding ? releaseMargin : mountMargin;
            bool horiz = pc.x >= b.min.x - m && pc.x <= b.max.x + m && pc.z >= b.min.z - m && pc.z <= b.max.z + m;
            // The vertical window is also looser once riding, so a jump or a short fall does not
            // count as leaving the deck.
            float down = _riding ? 2.5f : 0.6f;           // hopping off falls a little; stepping on is close to the deck
            float up = _riding ? 6f : 1.5f;
            bool vert = pFeet >= top - down && pFeet <= top + up;
            onNow = horiz && vert;
        }
        // Riding is recomputed from scratch every frame; there is no latch, so leaving the window
        // ends the ride at once.
        _riding = onNow;

        // activation / return countdowns
        if (onNow) { _onTimer += dt; _offTimer = 0f; if (_onTimer >= activationDelay) _goingOut = true; }
        else { _offTimer += dt; _onTimer = 0f; if (_offTimer >= returnDelay) _goingOut = false; }

        float dur = _goingOut ? travelDuration : returnDuration;
        // _p advances at 1/dur per second, so with travelDuration 8 a full trip takes 8 s;
        // switching direction mid-flight reverses from the current point rather than restarting.
        _p = Mathf.MoveTowards(_p, _goingOut ? 1f : 0f, dt / Mathf.Max(0.01f, dur));
        // Smootherstep 6p^5 - 15p^4 + 10p^3 has zero speed and acceleration at both ends, so the
        // drone lifts off and settles without a jolt; p = 0.5 gives s = 0.5.
        float s = _p * _p * _p * (_p * (_p * 6f - 15f) + 10f);   // smootherstep eased progress
        Vector3 curr = _mover.TransientPosition;
        Vector3 nextPos = FlightPoint(s);
        goalPosition = nextPos;

        // ---- tip by actual motion ----
        Vector3 vel = (nextPos - curr) / dt;
        Vector3 horiz2 = new Vector3(vel.x, 0f, vel.z);
        float hs = horiz2.magnitude;
        // Full-throttle speed is route length over duration; a 40 m route in 8 s gives 5 m/s,
        // which maps to the full forward tip.
        float flightSpeed = _flightLength / Mathf.Max(0.01f, dur);   // what flying at full throttle actually covers
        float speed01 = flightSpeed > 0.01f ? Mathf.Clamp01(hs / flightSpeed) : 0f;
        // Below 0.05 m/s there is no reliable heading, so tip and bank directions are skipped
        // rather than taken from noise.
        Vector3 dir = hs > 0.05f ? horiz2 / hs : Vector3.zero;

        float turnRateDeg = 0f;
        if (dir != Vector3.zero)
        {
            float heading = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // The first heading seeds the stored one, so the drone does not read a spurious turn
            // from zero on its first move.
            if (!_headingInit) { _heading = heading; _headingInit = true; }
            // DeltaAngle wraps across the -180/180 seam, so a heading going from 179 to -179 reads
            // as a 2 degree turn, not 358.
            turnRateDeg = Mathf.DeltaAngle(_heading, heading) / dt;
            _heading = heading;
        }

        float targetTip = maxForwardTip * speed01;
        float targetBank = Mathf.Clamp(-turnRateDeg * bankPerTurnRate, -maxBank, maxBank);
        if (invertBank) targetBank = -targetBank;

        // frame-rate-independent low-pass
        float k = 1f - Mathf.Exp(-tiltSmooth * dt);
        _tip = Mathf.Lerp(_tip, targetTip, k);
        _bank = Mathf.Lerp(_bank, targetBank, k);

        // ---- node rotation: tip (pitch) + bank (roll) ----
        if (tiltNode != null)
        {
            Quaternion tipRot = Quaternion.identity;
            if (dir != Vector3.zero)
            {
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                // Roll is about the travel direction and pitch about its right-hand axis; both are
                // in world axes, so the tilt node's parent is assumed unrotated.
                tipRot = Quaternion.AngleAxis(_bank, dir) * Quaternion.AngleAxis(_tip, right);
            }
            // Applying on top of the rest pose keeps whatever authored tilt the node had when
            // still.
            tiltNode.localRotation = tipRot * _restTilt;
        }
    }

    // ---- flight path ---- start/waypoints/destination, one smooth curve ----

    System.Collections.Generic.List<Vector3> FlightControlPoints(Vector3 start, Vector3 end)
    {
        // The start point stays first and waypoints follow in child order.
        var pts = new System.Collections.Generic.List<Vector3> { start };
        if (pathRoot != null) foreach (Transform wp in pathRoot) pts.Add(wp.position);
        pts.Add(end);
        return pts;
    }

    void BuildFlightPath()
    {
        // Cumulative lengths let FlightPoint map a fraction of the route to distance, so the speed
        // along the curve stays even despite uneven sample spacing.
        _flight = CoinRing.SmoothPath(FlightControlPoints(_startPos, _destPos), 16).ToArray();
        _flightCum = new float[_flight.Length];
        for (int i = 1; i < _flight.Length; i++) _flightCum[i] = _flightCum[i - 1] + Vector3.Distance(_flight[i - 1], _flight[i]);
        _flightLength = _flightCum[_flightCum.Length - 1];
    }

    Vector3 FlightPoint(float t)   // position at fraction t along the route, arc-length parameterised
    {
        // With no usable curve this falls back to a straight line from start to destination.
        if (_flight == null || _flight.Length < 2 || _flightLength <= 0.0001f)
            return Vector3.LerpUnclamped(_startPos, _destPos, t);
        float target = Mathf.Clamp01(t) * _flightLength;
        int lo = 1, hi = _flightCum.Length - 1;
        // Binary search for the first sample whose cumulative length reaches the target; lo starts
        // at 1 so lo - 1 is always a valid index.
        while (lo < hi) { int mid = (lo + hi) / 2; if (_flightCum[mid] < target) lo = mid + 1; else hi = mid; }
        float segLen = _flightCum[lo] - _flightCum[lo - 1];
        float frac = segLen > 0.0001f ? (target - _flightCum[lo - 1]) / segLen : 0f;
        return Vector3.Lerp(_flight[lo - 1], _flight[lo], frac);
    }

    void OnDrawGizmosSelected()
    {
        // In play mode the saved start is used, because the transform moves while flying.
        Vector3 a = Application.isPlaying ? _startPos : transform.position;
        Vector3 b = destination != null ? destination.position : a;
        var pts = CoinRing.SmoothPath(FlightControlPoints(a, b), 16);
        Gizmos.color = Color.cyan;
        for (int i = 1; i < pts.Count; i++) Gizmos.DrawLine(pts[i - 1], pts[i]);
        Gizmos.DrawWireSphere(a, 1.5f);
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(b, 1.5f);
    }
}
