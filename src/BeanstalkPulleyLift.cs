/*
 * Drives a two-stop lift in Unity through the KinematicCharacterController PhysicsMover, so the
 * body it moves carries the players standing on it. Update runs the local state machine: it finds
 * riders, counts board, call and idle timers, and calls Depart, which builds the route and sets a
 * start time and a duration. UpdateMovement then reads those values each physics step, eases the
 * base along the rounded path, adds a spring bounce and raises one-shot flags. The next Update
 * turns those flags into sway kicks, rope plucks, clanks and the static events, and LateUpdate
 * springs the visual child toward a rider- and travel-driven tilt.
 */
using System.Collections.Generic;
using UnityEngine;
using KinematicCharacterController;
using TELVOVIO.Audio;

/// <summary>
/// The beanstalk pulley crate lift. Travels along a route from a BOTTOM stop
/// to a TOP stop, bobs while docked and while moving (and always moves whoever
/// is standing on it), and can also keep itself running on its own: idle at a
/// stop, then travel to the other stop on a timer, forever.
///
/// Travel starts and stops smoothly (a quintic settle), and the visual sways
/// and the ropes are plucked on every start and stop. While moving the base
/// keeps bobbing and the riders ride the bob, so every travel starts and ends
/// with a visible bounce.
///
/// RIDING: the lift IS its PhysicsMover target, so the CharacterController
/// carries the rider with it.
///
/// NOTHING HERE IS NETWORKED. The motion, bounce, sway and audio run locally
/// on every client.
/// </summary>
[RequireComponent(typeof(PhysicsMover), typeof(Rigidbody))]
[DefaultExecutionOrder(500)]
public class BeanstalkPulleyLift : MonoBehaviour, IMoverController, IRideablePlatform
{
    public enum Station { Bottom, Top }

    /// <summary>
    /// Fired the moment the crate pulls away from a stop, with the lift as the
    /// argument. Fires locally on every client that runs the lift.
    /// </summary>
    public static event System.Action<BeanstalkPulleyLift> OnDeparted;

    /// <summary>
    /// Fired the moment the crate reaches a stop, with the lift as the
    /// argument. Fires locally on every client that runs the lift.
    /// </summary>
    public static event System.Action<BeanstalkPulleyLift> OnArrived;

    /// <summary>
    /// Each stop's world position is read again whenever StopPos or BuildPath runs, so a stop moved
    /// at runtime changes both the route and the docked position.
    /// </summary>
    [Header("Stops (the lift root travels exactly to these)")]
    public Transform bottomStop;
    public Transform topStop;
    [Tooltip("Where the lift parks when nobody is using it.")]
    public Station homeStation = Station.Bottom;
    [Tooltip("Stop the lift snaps to when play starts.")]
    public Station startStation = Station.Bottom;

    [Header("Route")]
    [Tooltip("Optional bends between Bottom and Top, in order going UP. The platform " +
             "follows Bottom > via points > Top with rounded corners, so it can steer around " +
             "the deck, lanterns and the support post.")]
    public Transform[] viaPoints;
    [Tooltip("How much each bend is rounded off, in metres.")]
    [Min(0f)] public float cornerRadius = 1.5f;

    [Header("Travel")]
    [Tooltip("Average travel speed, m/s. Duration = distance / speed (never below Min Travel Time).")]
    [Min(0.1f)] public float travelSpeed = 2.2f;
    [Min(0.2f)] public float minTravelTime = 2.5f;
    [Tooltip("Rope take-up pause between the start clank and the base actually moving.")]
    [Min(0f)] public float departPreRoll = 0.3f;
    [Tooltip("Seconds a rider must stand on the base before it moves.")]
    [Min(0f)] public float boardDelay = 0.9f;

    [Tooltip("Keep running on its own: when empty, wait Idle Dwell seconds at a " +
             "stop, then travel to the other stop, forever. Riders still work exactly " +
             "the same. Turn off to make it move only for riders/callers.")]
    public bool idleCycle = true;
    [Min(0f)] public float idleDwell = 3f;

    [Header("Calling the lift")]
    [Tooltip("Let an EMPTY lift travel to a player waiting at the other stop. Off = the lift " +
             "only ever moves with a rider on it (or to return home).")]
    public bool allowCalling;
    public Transform bottomCallPoint;
    public Transform topCallPoint;
    [Min(0.5f)] public float callRadius = 4f;
    [Min(0.5f)] public float callHeight = 3f;
    [Min(0f)] public float callDelay = 0.5f;
    public bool autoReturnHome = true;
    [Min(0f)] public float returnDelay = 6f;

    [Header("Rider detection")]
    public string playerTag = "Player";
    public float detectHeight = 2.5f;
    [Range(0f, 0.9f)] public float detectInset = 0.1f;

    [Header("Bounce (moves riders too)")]
    public float bounceFrequency = 2.2f;
    [Range(0.05f, 1f)] public float bounceDamping = 0.3f;
    public float boardKick = 0.22f;
    public float departKick = 0.35f;
    public float arriveKick = 0.45f;
    public float maxBounce = 0.12f;

    [Header("Sway (visual only)")]
    public Transform visual;
    public float swayMaxDegrees = 1.6f;
    [Tooltip("Degrees of tilt per metre the rider stands off-centre.")]
    public float riderTiltPerMeter = 0.3f;
    [Tooltip("Gentle random swing while travelling.")]
    public float travelWobbleDegrees = 0.5f;
    public float swayFrequency = 1.1f;
    [Range(0.05f, 1f)] public float swayDamping = 0.35f;
    public float swayKickDegrees = 1f;

    [Header("Ropes")]
    public PulleyRopes ropes;

    [Header("Audio")]
    public AudioClip motorLoop;
    public AudioClip startClank;
    public AudioClip stopClank;
    [Range(0f, 1f)] public float motorVolume = 0.6f;
    [Range(0f, 1f)] public float clankVolume = 0.8f;
    public float audioMaxDistance = 40f;

    /// <summary>
    /// Component references cached in Awake; _rot is the rotation the mover is held at for the
    /// whole life of the lift.
    /// </summary>
    PhysicsMover _mover;
    Rigidbody _rb;
    Collider _col;
    Quaternion _rot;

    /// <summary>
    /// _station is the stop last reached and _target the stop being travelled to; the two differ
    /// only while _moving is true.
    /// </summary>
    Station _station;
    Station _target;
    bool _moving;
    bool _occupied;
    bool _wasOccupied;
    /// <summary>
    /// Set on arrival when someone is still aboard, so that rider must step off before the board
    /// timer can send the lift away again.
    /// </summary>
    bool _freshBoardRequired;
    float _occTimer, _emptyTimer, _callTimer;

    Vector3 _basePos;
    /// <summary>
    /// _sFrom and _sTo are distances along the path, 0 at Bottom and _pathLen at Top; _travelSign
    /// is +1 going up and -1 going down.
    /// </summary>
    float _sFrom, _sTo, _travelSign;
    float _pathLen;
    /// <summary>
    /// _path holds the sampled route points and _cum the running distance up to each point, so
    /// _cum[i] is the path length from Bottom to _path[i].
    /// </summary>
    readonly List<Vector3> _path = new List<Vector3>();
    readonly List<float> _cum = new List<float>();
    /// <summary>
    /// _segStart is in Time.fixedTime units and already includes the pre-roll pause; _segDur is the
    /// travel time in seconds.
    /// </summary>
    float _segStart, _segDur = 1f;

    /// <summary>
    /// Vertical spring offset and its velocity; kicks pile up in _pendingKick from Update and are
    /// spent on the next mover step.
    /// </summary>
    float _bounce, _bounceVel, _pendingKick;
    /// <summary>
    /// Raised inside the physics callback and consumed in Update, so the effects and events run on
    /// the main update rather than mid-step.
    /// </summary>
    bool _departedFlag, _arrivedFlag;

    Vector2 _sway, _swayVel;
    Quaternion _visualBaseRot;
    Vector2 _riderOffset;

    readonly List<PlayerController> _players = new List<PlayerController>();
    float _nextPlayerScan;

    AudioSource _loopSrc;
    AudioChannelSource _loopTag;
    float _loopLevel;

    public bool IsMoving => _moving;
    public bool HasRider => _occupied;
    public Station CurrentStation => _station;

    /// <summary>True while a detected rider is aboard the MOVING lift.</summary>
    public bool IsPlayerAboard => _occupied && _moving;

    /// <summary>
    /// Falls back to the lift's own position when a stop is unassigned, which makes travel to that
    /// stop a zero-length trip.
    /// </summary>
    Vector3 StopPos(Station s)
    {
        var t = s == Station.Top ? topStop : bottomStop;
        return t != null ? t.position : transform.position;
    }

    static Station Other(Station s) => s == Station.Top ? Station.Bottom : Station.Top;

    void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _rb = GetComponent<Rigidbody>();
        _col = GetComponent<Collider>();

        // The lift IS its own PhysicsMover target.
        _mover.MoverController = this;
        // Captured once, so goalRotation never changes and the base only translates.
        _rot = transform.rotation;

        if (visual != null) _visualBaseRot = visual.localRotation;

        _station = _target = startStation;
        _basePos = StopPos(_station);
        // Places the mover at the start stop before the first physics step, so the first
        // UpdateMovement begins from a docked state.
        _mover.SetPosition(_basePos);
        _freshBoardRequired = false;

        if (motorLoop != null)
        {
            _loopSrc = gameObject.AddComponent<AudioSource>();
            _loopSrc.clip = motorLoop;
            _loopSrc.loop = true;
            _loopSrc.playOnAwake = false;
            _loopSrc.spatialBlend = 1f;
            _loopSrc.rolloffMode = AudioRolloffMode.Linear;
            _loopSrc.minDistance = 4f;
            _loopSrc.maxDistance = audioMaxDistance;
            _loopSrc.dopplerLevel = 0f;

            // The loop's loudness is applied through this channel component rather than directly
            // on the AudioSource; UpdateLoopAudio writes baseVolume and calls Apply each frame.
            _loopTag = gameObject.AddComponent<AudioChannelSource>();
            _loopTag.channel = AudioChannel.Sfx;
            _loopTag.baseVolume = 0f;
        }
    }

    // =====================================================================
    // STATE MACHINE - LOCAL
    // =====================================================================
    void Update()
    {
        // The player list is rebuilt at most once per second; both rider detection and call checks
        // read this cached list, so a player who just spawned can go unseen for up to a second.
        if (Time.time >= _nextPlayerScan)
        {
            _nextPlayerScan = Time.time + 1f;
            _players.Clear();
            _players.AddRange(FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude));
        }

        // Occupancy is refreshed every frame before the state machine reads it, and the averaged
        // rider offset feeds the sway in LateUpdate.
        _occupied = DetectRiders(out _riderOffset);
        float dt = Time.deltaTime;

        // Animation events (position is owned by UpdateMovement).
        if (_departedFlag) { _departedFlag = false; OnDepartFx(); }
        if (_arrivedFlag) { _arrivedFlag = false; OnArriveFx(); }

        if (!_moving)
        {
            if (_occupied)
            {
                if (!_wasOccupied)
                {
                    // A rising edge of occupancy pushes the bounce velocity downward, so the base
                    // dips as someone steps on.
                    _pendingKick -= boardKick;
                    if (ropes) ropes.Pluck(0.35f);
                }
                _emptyTimer = 0f;
                _callTimer = 0f;

                // With boardDelay 0.9, a rider standing still on a docked lift starts it after 0.9
                // s of continuous occupancy; stepping off resets the count.
                if (!_freshBoardRequired)
                {
                    _occTimer += dt;
                    if (_occTimer >= boardDelay)
                        Depart(Other(_station));
                }
            }
            else
            {
                _occTimer = 0f;
                // Once the lift is empty the fresh-board rule is cleared, so the next person to
                // step on can start it.
                _freshBoardRequired = false;
                _emptyTimer += dt;

                // A call is answered only after a grounded player has stood in the far stop's call
                // zone for callDelay seconds in a row.
                if (PlayerWaitingAt(Other(_station)))
                {
                    _callTimer += dt;
                    if (_callTimer >= callDelay) Depart(Other(_station));
                }
                else _callTimer = 0f;

                // Guard needed because the call branch may already have called Depart this frame.
                if (!_moving)
                {
                    // With idleCycle on, the lift shuttles every idleDwell seconds and
                    // autoReturnHome is never consulted; return-home applies only when idle
                    // cycling is off.
                    if (idleCycle && _emptyTimer >= idleDwell)
                        Depart(Other(_station));
                    else if (!idleCycle && autoReturnHome && _station != homeStation &&
                             _emptyTimer >= returnDelay)
                        Depart(homeStation);
                }
            }
        }

        // Stored after the state machine so next frame's boarding edge compares against this
        // frame.
        _wasOccupied = _occupied;
        UpdateLoopAudio(dt);
    }

    void Depart(Station to)
    {
        // Ignores a trip to the current stop or a request while already moving, so repeated calls
        // in one frame start only one trip.
        if (to == _station || _moving) return;
        _target = to;

        // The route is rebuilt at each departure, so via points moved since the last trip are
        // used.
        BuildPath();
        _sFrom = _station == Station.Top ? _pathLen : 0f;
        _sTo = to == Station.Top ? _pathLen : 0f;
        _travelSign = to == Station.Top ? 1f : -1f;

        float dist = Mathf.Abs(_sTo - _sFrom);
        // Example: an 11 m route at 2.2 m/s gives 5 s; a 4 m route gives 1.82 s, which is raised
        // to minTravelTime 2.5 s. The 0.01 floor keeps a zero speed from dividing by zero.
        _segDur = Mathf.Max(minTravelTime, dist / Mathf.Max(0.01f, travelSpeed));
        // UpdateMovement clamps negative progress to zero, so during this pre-roll the base stays
        // at its stop while the clank and rope pluck play.
        _segStart = Time.fixedTime + departPreRoll;
        _moving = true;
        _occTimer = 0f;
        _emptyTimer = 0f;
        _callTimer = 0f;

        _pendingKick -= departKick;  // catch-and-check on pulling away
        _departedFlag = true;
    }

    // =====================================================================
    // RIDERS
    // =====================================================================
    bool DetectRiders(out Vector2 localOffset)
    {
        localOffset = Vector2.zero;
        int count = 0;

        // Players whose motor is attached to our rigidbody count as riders.
        // When there are none, a geometric box overlap above the base is used
        // as a fallback.
        foreach (var p in _players)
        {
            // Destroyed players stay in the cached list until the next scan and are skipped here.
            if (p == null || p.Motor == null) continue;
            // A motor attached to this Rigidbody means the character controller already treats the
            // player as standing on the lift.
            if (p.Motor.AttachedRigidbody == _rb)
            {
                localOffset += Flat(p.transform.position);
                count++;
            }
        }

        // Fallback box: covers the collider's footprint shrunk by detectInset, and spans
        // detectHeight upward from the collider's top surface.
        if (count == 0 && _col != null)
        {
            var b = _col.bounds;
            var half = new Vector3(b.extents.x * (1f - detectInset), detectHeight * 0.5f,
                                   b.extents.z * (1f - detectInset));
            var center = new Vector3(b.center.x, b.max.y + detectHeight * 0.5f, b.center.z);
            var cols = Physics.OverlapBox(center, half, Quaternion.identity, ~0,
                                          QueryTriggerInteraction.Ignore);
            foreach (var c in cols)
            {
                if (c == null || c.transform.IsChildOf(transform)) continue;
                if (!c.CompareTag(playerTag)) continue;

                var pc = c.GetComponentInParent<PlayerController>();
                // Colliders belonging to the locally owned player are skipped in the fallback, so
                // that player is counted only through the motor attachment check above.
                if (pc != null && pc.IsLocalOwner) continue;

                Vector3 lp = transform.InverseTransformPoint(c.transform.position);
                // A round check on top of the box: with extents 2 x 1.5 and inset 0.1 the rider
                // must be within 1.35 m of the centre in local XZ.
                if (new Vector2(lp.x, lp.z).magnitude >
                    Mathf.Min(b.extents.x, b.extents.z) * (1f - detectInset)) continue;

                localOffset += Flat(c.transform.position);
                count++;
            }
        }

        // Averaging gives one centre of mass offset; two riders on opposite edges cancel out and
        // produce no tilt.
        if (count > 0) localOffset /= count;
        return count > 0;
    }

    Vector2 Flat(Vector3 world)
    {
        var lp = transform.InverseTransformPoint(world);
        return new Vector2(lp.x, lp.z);
    }

    bool PlayerWaitingAt(Station s)
    {
        if (!allowCalling) return false;
        var call = s == Station.Top ? topCallPoint : bottomCallPoint;
        if (call == null) return false;

        Vector3 c = call.position;
        foreach (var p in _players)
        {
            // Riders already on the lift never count as callers.
            if (p == null || p.Motor == null || p.Motor.AttachedRigidbody == _rb)
                continue;
            if (!p.IsGrounded) continue;

            Vector3 pp = p.transform.position;
            // callHeight is a band above and below the call point, so a player on a floor far
            // above or below the stop does not call it.
            if (Mathf.Abs(pp.y - c.y) > callHeight) continue;

            Vector2 d = new Vector2(pp.x - c.x, pp.z - c.z);
            // Squared lengths compare the horizontal distance against callRadius without a square
            // root.
            if (d.sqrMagnitude <= callRadius * callRadius)
                return true;
        }
        return false;
    }

    // =====================================================================
    // PHYSICSMOVER CALLBACK - only place the lift's transform is driven
    // =====================================================================
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation,
                               float deltaTime)
    {
        if (_moving)
        {
            // Before _segStart t is negative and after the end it passes 1; Clamp01 keeps the
            // position inside the route either way.
            float t = (Time.fixedTime - _segStart) / _segDur;
            float tc = Mathf.Clamp01(t);
            // Quintic smootherstep 6t^5 - 15t^4 + 10t^3: t 0.5 gives u 0.5, t 0.25 gives about
            // 0.104, and speed and acceleration are zero at both ends.
            float u = tc * tc * tc * (tc * (tc * 6f - 15f) + 10f);  // zero v & a at ends
            _basePos = EvalPath(Mathf.LerpUnclamped(_sFrom, _sTo, u));

            // Arrival is decided in the physics step so the final snap and the arrive kick happen
            // in the same step.
            if (t >= 1f)
            {
                _moving = false;
                _station = _target;
                // Snaps exactly to the stop, removing any drift left by sampling the curved path.
                _basePos = StopPos(_station);

                // The arrive kick carries on in the travel direction: upward on reaching Top,
                // downward on reaching Bottom.
                _pendingKick += _travelSign * arriveKick;
                // Anyone still aboard on arrival must step off before the lift will board-depart
                // again.
                _freshBoardRequired = _occupied;
                _arrivedFlag = true;
            }
        }
        else
        {
            // While docked the base follows the stop each step, so a moving stop transform carries
            // the lift with it.
            _basePos = StopPos(_station);
        }

        // Platform spring, stepped with the mover's delta time.
        _bounceVel += _pendingKick;
        _pendingKick = 0f;
        float w = 2f * Mathf.PI * bounceFrequency;
        // Damped spring in semi-implicit Euler steps; with bounceFrequency 2.2 the angular
        // frequency w is about 13.8 rad/s, and bounceDamping is the damping ratio.
        _bounceVel += (-w * w * _bounce - 2f * bounceDamping * w * _bounceVel) * deltaTime;
        _bounce += _bounceVel * deltaTime;
        // Hitting the limit clamps the offset and zeroes velocity, so a large kick flattens
        // against maxBounce instead of overshooting.
        if (Mathf.Abs(_bounce) > maxBounce)
        {
            _bounce = Mathf.Sign(_bounce) * maxBounce;
            _bounceVel = 0f;
        }

        // Riders ride this bounced position because the mover moves them with it.
        goalPosition = _basePos + Vector3.up * _bounce;
        goalRotation = _rot;
    }

    // =====================================================================
    // ROUTE / PATHING
    // =====================================================================
    public void BuildPath()
    {
        _path.Clear();
        _cum.Clear();

        var pts = new List<Vector3>();
        pts.Add(StopPos(Station.Bottom));
        if (viaPoints != null)
            foreach (var v in viaPoints) if (v != null) pts.Add(v.position);
        pts.Add(StopPos(Station.Top));

        _path.Add(pts[0]);
        // Each via point becomes a corner: the path cuts in at a, curves through a quadratic
        // Bezier with the corner as control point, and leaves at b.
        for (int i = 1; i < pts.Count - 1; i++)
        {
            Vector3 prev = pts[i - 1], corner = pts[i], next = pts[i + 1];
            // Radius is capped at half of each adjacent leg so neighbouring corners cannot
            // overlap; with a leg of 2 m and cornerRadius 1.5 the radius becomes 1 m.
            float r = Mathf.Min(cornerRadius, Vector3.Distance(prev, corner) * 0.5f,
                                Vector3.Distance(corner, next) * 0.5f);
            Vector3 a = corner + (prev - corner).normalized * r;
            Vector3 b = corner + (next - corner).normalized * r;
            // Eleven samples per corner, u from 0 to 1 in steps of 0.1, including both a and b.
            for (int j = 0; j <= 10; j++)
            {
                float u = j / 10f;
                _path.Add((1 - u) * (1 - u) * a + 2 * (1 - u) * u * corner + u * u * b);
            }
        }
        _path.Add(pts[pts.Count - 1]);

        // The running lengths turn distance along the route into a segment index for EvalPath; the
        // total becomes _pathLen.
        _cum.Add(0f);
        for (int i = 1; i < _path.Count; i++)
            _cum.Add(_cum[i - 1] + Vector3.Distance(_path[i - 1], _path[i]));
        _pathLen = _cum[_cum.Count - 1];
    }

    public Vector3 EvalPath(float dist)
    {
        // Builds lazily so EvalPath and PathLength work even before any departure.
        if (_path.Count == 0) BuildPath();
        if (dist <= 0f) return _path[0];
        if (dist >= _pathLen) return _path[_path.Count - 1];

        // Linear search for the first point whose running distance reaches dist; the route is
        // short enough that this runs each physics step.
        int seg = 1;
        while (seg < _cum.Count - 1 && _cum[seg] < dist) seg++;
        float segLen = _cum[seg] - _cum[seg - 1];
        // Zero-length segments, such as duplicate points, return their start point instead of
        // dividing by zero.
        return Vector3.Lerp(_path[seg - 1], _path[seg],
                            segLen > 1e-5f ? (dist - _cum[seg - 1]) / segLen : 0f);
    }

    public float PathLength
    {
        get
        {
            if (_path.Count == 0) BuildPath();
            return _pathLen;
        }
    }

    // =====================================================================
    // VISUALS & AUDIO
    // =====================================================================
    void LateUpdate()
    {
        if (visual == null) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;

        // Tilt target from the rider: 0.3 degrees per metre off-centre, so a rider 2 m out leans
        // the visual about 0.6 degrees.
        Vector2 target = _occupied ? _riderOffset * riderTiltPerMeter : Vector2.zero;
        if (_moving)
        {
            // Two Perlin samples along different axes give an independent slow wobble on each tilt
            // axis, scaled to plus or minus travelWobbleDegrees.
            float t = Time.time * 0.6f;
            target += new Vector2(Mathf.PerlinNoise(t, 3.1f) - 0.5f,
                                  Mathf.PerlinNoise(7.7f, t) - 0.5f) * (2f * travelWobbleDegrees);
        }

        float w = 2f * Mathf.PI * swayFrequency;
        // Same damped spring form as the bounce, but pulled toward a moving target rather than
        // zero.
        _swayVel += (w * w * (target - _sway) - 2f * swayDamping * w * _swayVel) * dt;
        _sway += _swayVel * dt;

        // Caps the combined tilt magnitude so kicks and rider lean together never pass
        // swayMaxDegrees.
        if (_sway.magnitude > swayMaxDegrees) _sway = _sway.normalized * swayMaxDegrees;
        // Local X offset tilts about Z and local Z offset tilts about X, so the visual leans
        // toward the rider.
        visual.localRotation = _visualBaseRot * Quaternion.Euler(_sway.y, 0f, -_sway.x);
    }

    void KickSway(float strength)
    {
        // A random direction with a fallback for a near-zero sample, so every kick has a valid
        // unit direction.
        Vector2 dir = Random.insideUnitCircle;
        if (dir.sqrMagnitude < 0.01f) dir = Vector2.right;
        // Velocity is scaled by the sway angular frequency, so for a lightly damped spring the
        // peak swing is roughly swayKickDegrees times strength.
        _swayVel += dir.normalized * swayKickDegrees * strength * 2f * Mathf.PI * swayFrequency;
    }

    void OnDepartFx()
    {
        KickSway(1f);
        if (ropes) ropes.Pluck(1f);
        if (startClank != null)
            AudioManager.Instance.PlayClip(startClank, AudioChannel.Sfx, clankVolume, 1f,
                                           transform.position, 1f, audioMaxDistance);
        OnDeparted?.Invoke(this);
    }

    void OnArriveFx()
    {
        KickSway(0.8f);
        if (ropes) ropes.Pluck(0.8f);
        if (stopClank != null)
            AudioManager.Instance.PlayClip(stopClank, AudioChannel.Sfx, clankVolume, 0.9f,
                                           transform.position, 1f, audioMaxDistance);
        OnArrived?.Invoke(this);
    }

    void UpdateLoopAudio(float dt)
    {
        if (_loopSrc == null) return;
        // The pre-roll counts as not travelling, so the motor only spins up once the base actually
        // starts moving.
        bool travelling = _moving && Time.fixedTime >= _segStart;
        // Ramps to full over 0.5 s and fades out over 0.7 s; pitch follows the level from 0.9 up
        // to 1.05.
        _loopLevel = Mathf.MoveTowards(_loopLevel, travelling ? 1f : 0f, dt / (travelling ? 0.5f : 0.7f));

        // Playback starts as soon as the level rises above zero and stops only after the fade has
        // reached zero.
        if (_loopLevel > 0f && !_loopSrc.isPlaying) _loopSrc.Play();
        _loopTag.baseVolume = motorVolume * _loopLevel;
        _loopTag.Apply();
        _loopSrc.pitch = 0.9f + 0.15f * _loopLevel;
        if (_loopLevel <= 0f && _loopSrc.isPlaying) _loopSrc.Stop();
    }

    // =====================================================================
    // GIZMOS
    // =====================================================================
    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.green;
        if (bottomStop) Gizmos.DrawWireSphere(bottomStop.position, 0.6f);
        Gizmos.color = Color.cyan;
        if (topStop) Gizmos.DrawWireSphere(topStop.position, 0.6f);

        if (bottomStop && topStop)
        {
            // Rebuilding here lets the editor show the route, including via point changes, without
            // entering play mode.
            BuildPath();
            Gizmos.color = Color.white;
            for (int i = 1; i < _path.Count; i++)
                Gizmos.DrawLine(_path[i - 1], _path[i]);
        }

        Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.9f);
        foreach (var call in new[] { bottomCallPoint, topCallPoint })
        {
            if (call == null) continue;
            // Draws each call zone as a 32-segment circle of callRadius in the call point's
            // horizontal plane.
            Vector3 prev = call.position + Vector3.right * callRadius;
            for (int i = 1; i <= 32; i++)
            {
                float a = i * Mathf.PI * 2f / 32f;
                Vector3 n = call.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * callRadius;
                Gizmos.DrawLine(prev, n);
                prev = n;
            }
        }
    }
}
