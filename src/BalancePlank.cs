using UnityEngine;
using KinematicCharacterController;

// A floating plank. With nobody on it, it only bobs and leans a little.
//
// Stand on it and it BALANCES you: it leans toward the side you stand on, more
// the further you are from the centre, and sinks a little under your weight. If
// the lean passes tipOverAngle it TIPS OVER -- a scripted, eased roll down to
// dumpAngle while it sinks, pushing the rider off the low edge. After a beat it
// rises back out and levels again.
//
// Driven through a KinematicCharacterController PhysicsMover: the goal pose this
// script produces is applied by the mover, and the character controller carries
// the character standing on it.
[RequireComponent(typeof(PhysicsMover))]
public class BalancePlank : MonoBehaviour, IMoverController
{
    // ---- levitation -----------------------------------------------------------
    [Header("Levitation")]
    public float bobHeight = 0.08f;
    public float bobSpeed  = 0.5f;
    public float idleTilt  = 1f;             // degrees

    // ---- balance ----------------------------------------------------------------
    [Header("Balance")]
    [Tooltip("Lean when the character stands at the very edge, degrees.")]
    public float maxTilt = 22f;
    [Tooltip("How far from the centre counts as 'the edge', as a fraction of the plank's half size.")]
    public float edgeFraction = 0.9f;

    // Per axis: roll (about the long axis) and pitch (about the short axis) are
    // weighted separately.
    [Tooltip("Roll (about the long axis) is easier than pitch (about the short axis).")]
    public float rollWeight      = 1f;
    public float pitchWeight     = 0.45f;
    public float sinkUnderWeight = 0.06f;
    [Tooltip("Seconds the plank takes to settle into a new lean. Higher = slower, heavier, smoother.")]
    public float leanSmoothTime  = 0.6f;
    [Tooltip("Hard cap on lean speed while balancing, degrees per second.")]
    public float maxLeanSpeed    = 28f;
    [Tooltip("Seconds the rider still counts as 'on' after losing ground contact. Stops grounding flicker on a tilting surface from making the plank twitch.")]
    public float contactGrace    = 0.25f;

    // ---- tip over (scripted) ----------------------------------------------------
    [Tooltip("Past this lean (degrees) the plank starts the tip-over sequence.")]
    public float tipOverAngle     = 18f;
    [Header("Tip Over (scripted, eased)")]
    [Tooltip("Final roll angle of the tip-over, degrees.")]
    public float dumpAngle        = 80f;
    [Tooltip("Seconds from the start of the tip to the dump angle. Higher = slower.")]
    public float tipDuration      = 2.5f;
    [Tooltip("How far the plank sinks while tipping, metres.")]
    public float dumpSink         = 0.35f;
    [Tooltip("Once the lean passes this angle the rider is gently slid off the low edge.")]
    public float releaseAngle     = 48f;
    [Tooltip("Sideways push (m/s) used to slide the rider off the low edge.")]
    public float releasePush      = 2.2f;
    [Tooltip("Seconds the plank stays tipped before rising again.")]
    public float recoverDelay     = 1.2f;
    [Tooltip("Seconds to ease back up to level.")]
    public float recoverDuration  = 2.4f;

    private enum State { Balancing, Tipping, Holding, Recovering }
    private State _state    = State.Balancing;
    private float _stateT;

    private PhysicsMover  _mover;
    private Collider      _col;
    private Vector3       _home;
    private Quaternion    _homeRot;

    // Resolved in Awake from the mesh's own extents: the local axes along its
    // longest and middle extents, and their half lengths. Nothing assumes which
    // local axis the plank is long along.
    private Vector3       _longAxis;
    private Vector3       _acrossAxis;
    private float         _longHalf;
    private float         _acrossHalf;

    private float _t;
    private float _phase;
    private float _roll;
    private float _rollVel;
    private float _pitch;
    private float _pitchVel;
    private float _dip;
    private float _dipVel;
    private float _fromRoll, _fromPitch, _fromDip;
    private float _tipSign;

    private float _lastContactT = -99f;
    private float _lastPushT    = -99f;
    private float _lastCreakT   = -1f;

    public bool PlayerOn { get; private set; }

    // The rider's last-known position in the PLANK's own space, so the lean
    // follows where they stand on the boards however the plank is tilted.
    private Vector3 _riderLocal;

    private void Awake()
    {
        _mover   = GetComponent<PhysicsMover>();
        // The mover asks this script for its goal pose each physics step through UpdateMovement.
        _mover.MoverController = this;
        _col     = GetComponent<Collider>();
        _home    = transform.position;
        _homeRot = transform.rotation;
        var mf = GetComponent<MeshFilter>();
        // Without a mesh, extents of one make all axes equal, and the tie rule below then picks
        // the axes.
        var e = (mf && mf.sharedMesh) ? mf.sharedMesh.bounds.extents : Vector3.one;
        var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
        var halves = new[] { e.x, e.y, e.z };
        int longest = 0, shortest = 0;
        for (int i = 1; i < 3; i++) if (halves[i] > halves[longest]) longest = i;
        for (int i = 1; i < 3; i++) if (halves[i] < halves[shortest]) shortest = i;
        // The indices 0, 1, 2 sum to 3, so the middle axis is the one left over.
        int across = 3 - longest - shortest;
        // When all extents are equal longest and shortest are both 0; this picks a different axis
        // so the two are not the same.
        if (longest == shortest) across = (longest + 1) % 3;
        _longAxis   = axes[longest];
        _acrossAxis = axes[across];
        _longHalf   = halves[longest];
        _acrossHalf = halves[across];
        // Phase comes from the home position, so planks side by side do not bob in step; 6.283 is
        // one full turn in radians.
        _phase = Mathf.Repeat(_home.x * 1.7f + _home.z * 0.9f, 6.283f);
        _t     = _phase;
    }

    // ---- IMoverController --------------------------------------------------------

    // The local player's motor, cached until the local player changes.
    private PlayerController _cachedPc;
    private KinematicCharacterController.KinematicCharacterMotor _cachedMotor;
    private KinematicCharacterController.KinematicCharacterMotor LocalMotor()
    {
        var pc = PlayerController.Local;
        // Only calls GetComponent again when the local player object changes.
        if (pc != _cachedPc)
        {
            _cachedPc = pc;
            _cachedMotor = pc != null ? pc.GetComponent<KinematicCharacterController.KinematicCharacterMotor>() : null;
        }
        return _cachedMotor;
    }

    // Per physics step. Reads the local character, balances under it, and writes
    // the mover's goal pose.
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // SmoothDamp divides by the step, so a zero step is lifted to a tiny one.
        float dt = Mathf.Max(0.0001f, deltaTime);   // never divide by 0
        _t += dt;
        _stateT += dt;

        // Is the LOCAL character standing on this plank's collider?
        var pm = LocalMotor();
        bool mine = pm != null && pm.enabled && pm.GroundingStatus.IsStableOnGround
                    && pm.GroundingStatus.GroundCollider == _col;
        // Remember where the rider stands in the plank's own space, so brief losses
        // of ground contact on a tilting surface keep the last position.
        if (mine) { _lastContactT = _t; _riderLocal = transform.InverseTransformPoint(pm.TransientPosition); }
        // Still "on" for a beat after contact is lost, so a grounding flicker does
        // not reset the balance lean.
        PlayerOn = (_t - _lastContactT) <= contactGrace;

        float lean = 1f;     // 1 = levitating level, 0 = tipped over
        switch (_state)
        {
            case State.Balancing:
                // Lean toward where the rider stands, scaled by their offset from the
                // centre; edgeFraction of the half length gives the full lean. The
                // lean eases in through a damped spring.
                float targetRoll = 0f, targetPitch = 0f, targetDip = 0f;
                if (PlayerOn)
                {
                    float ox = Vector3.Dot(_riderLocal, _longAxis)  / Mathf.Max(0.05f, _longHalf);
                    float oz = Vector3.Dot(_riderLocal, _acrossAxis) / Mathf.Max(0.05f, _acrossHalf);
                    // Dividing by edgeFraction lets the full lean come before the true edge: at
                    // 0.9, a rider at 90% of the half length already gets full tilt.
                    ox = Mathf.Clamp(ox / edgeFraction, -1f, 1f);
                    oz = Mathf.Clamp(oz / edgeFraction, -1f, 1f);
                    // Standing to one side across the plank rolls it; standing toward an end
                    // pitches it.
                    targetRoll  = Mathf.Clamp(oz, -1f, 1f) * maxTilt * rollWeight;
                    // Example: at an end with default settings pitch is 22 times 0.45, about 9.9
                    // degrees, against 22 for roll.
                    targetPitch = ox * maxTilt * pitchWeight;
                    targetDip   = -sinkUnderWeight;
                }

                _roll  = Mathf.SmoothDamp(_roll,  targetRoll,  ref _rollVel,  leanSmoothTime, maxLeanSpeed, dt);
                _pitch = Mathf.SmoothDamp(_pitch, targetPitch, ref _pitchVel, leanSmoothTime, maxLeanSpeed, dt);
                // The sink has no speed cap; only the lean angles are capped.
                _dip   = Mathf.SmoothDamp(_dip,   targetDip,   ref _dipVel,   leanSmoothTime, float.PositiveInfinity, dt);

                // Creak when the boards are actively catching up under the rider.
                {
                    float motion = Mathf.Abs(_rollVel) + Mathf.Abs(_pitchVel);
                    // At most one creak every 0.45s, and only when the lean is moving faster than
                    // 5 degrees a second combined.
                    if (PlayerOn && motion > 5f && _t - _lastCreakT > 0.45f)
                    {
                        _lastCreakT = _t;
                        TELVOVIO.Audio.GameplayAudio.PlayAt("plank_creak", transform.position,
                            Mathf.Clamp01(motion / 30f) * 0.8f + 0.2f);
                    }
                }

                // Only roll can trigger a tip; with the defaults the 22-degree full roll passes
                // the 18-degree threshold.
                if (PlayerOn && Mathf.Abs(_roll) > tipOverAngle) Enter(State.Tipping);
                break;

            case State.Tipping:
            {
                // Tip over in its own slow, eased motion.
                float u = Ease(_stateT / Mathf.Max(0.01f, tipDuration));
                _roll  = Mathf.Lerp(_fromRoll,  _tipSign * dumpAngle, u);
                _pitch = Mathf.Lerp(_fromPitch, 0f,                   u);
                _dip   = Mathf.Lerp(_fromDip,   -dumpSink,            u);
                lean   = 1f - u;
                if (_stateT >= tipDuration) Enter(State.Holding);
                break;
            }

            case State.Holding:
                lean = 0f;
                if (_stateT >= recoverDelay) Enter(State.Recovering);
                break;

            default:
            {
                // Recovering: ease back up to level, then balance again.
                float u = Ease(_stateT / Mathf.Max(0.01f, recoverDuration));
                _roll  = Mathf.Lerp(_fromRoll,  0f, u);
                _pitch = Mathf.Lerp(_fromPitch, 0f, u);
                _dip   = Mathf.Lerp(_fromDip,   0f, u);
                // Lean rises back from 0 to 1 so the bob and idle tilt return with the plank.
                lean   = u;
                if (_stateT >= recoverDuration) Enter(State.Balancing);
                break;
            }
        }

        // Levitation: a gentle bob, plus a little idle lean. Eased off while toppled.
        float bob = Mathf.Sin(_t * bobSpeed * 6.2832f) * bobHeight * Mathf.Lerp(0.3f, 1f, lean);
        float idleRoll  = Mathf.Sin(_t * 0.37f * 6.2832f + _phase) * idleTilt * lean;
        float idlePitch = Mathf.Cos(_t * 0.23f * 6.2832f + _phase) * idleTilt * 0.6f * lean;

        goalPosition = _home + Vector3.up * (bob + _dip);

        // The sign of each tilt follows the handedness of the two world axes, so a
        // positive angle leans the same way however the mesh is oriented.
        var longW   = _homeRot * _longAxis;
        var acrossW = _homeRot * _acrossAxis;
        // Flips the sign when the two world axes form a left-handed pair about up, so the same
        // angle tilts the same way on any mesh.
        float rollSign  = Vector3.Dot(Vector3.Cross(longW,   acrossW), Vector3.up) >= 0f ? -1f : 1f;
        float pitchSign = Vector3.Dot(Vector3.Cross(acrossW, longW),   Vector3.up) >= 0f ? -1f : 1f;
        Quaternion lean3 = Quaternion.AngleAxis((_roll + idleRoll) * rollSign,  longW)
                         * Quaternion.AngleAxis((_pitch + idlePitch) * pitchSign, acrossW);
        goalRotation = lean3 * _homeRot;

        // While the plank is tipping or holding past the release angle, push the local
        // rider off the low edge, at most every 0.35s.
        if (mine && (_state == State.Tipping || _state == State.Holding) && Mathf.Abs(_roll) >= releaseAngle
            && _t - _lastPushT > 0.35f)
        {
            // Across the plank, flattened, pointing away from its centre toward
            // the side the rider is on.
            Vector3 fwd = goalRotation * _acrossAxis;
            fwd.y = 0f;
            if (fwd.sqrMagnitude > 1e-4f)
            {
                fwd.Normalize();
                // The rider's offset from the plank's centre picks which edge they go off.
                Vector3 outward = pm.TransientPosition - goalPosition;
                outward.y = 0f;
                if (Vector3.Dot(fwd, outward) < 0f) fwd = -fwd;   // off the closer (low) edge
                // A slight downward part keeps the rider from being launched up.
                _cachedPc.AddImpulse(fwd * releasePush + Vector3.down * 0.5f, true);
                _lastPushT = _t;
            }
        }
    }

    // ---- state --------------------------------------------------------------------

    private void Enter(State s)
    {
        if (s == State.Tipping)
        {
            // Sign of the current roll, so it keeps falling the way it was already leaning.
            _tipSign = Mathf.Sign(_roll);          // tips away from the heavy side
            TELVOVIO.Audio.GameplayAudio.PlayAt("plank_creak", transform.position, 1f, 0.8f);  // the tip-over groan
        }
        else if (s == State.Recovering) TELVOVIO.Audio.GameplayAudio.PlayAt("plank_creak", transform.position, 0.5f, 1.15f);
        _fromRoll = _roll; _fromPitch = _pitch; _fromDip = _dip;
        // The spring velocities are cleared so Balancing later starts without leftover momentum
        // from before the tip.
        _rollVel = _pitchVel = _dipVel = 0f;
        _state = s;
        _stateT = 0f;
    }

    private static float Ease(float u)
    {
        u = Mathf.Clamp01(u);
        // Smootherstep: zero slope and zero acceleration at both ends, so the tip starts and stops
        // without a jolt.
        return u * u * u * (u * (u * 6f - 15f) + 10f);   // smootherstep
    }
}
