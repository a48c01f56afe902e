using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// Elevator / lift with a per-marker vertical destination.
///  - Stands still until the player steps on it.
///  - Waits for a configurable hold time, then starts rising.
///  - Eases in and out (InOutSine) so it never travels at a fixed speed.
///  - Carries the player along.
///  - Waits for the player to leave, then descends back down.
///  - The destination is a marker object whose HEIGHT (Y) comes from the marker.
///
/// Uses a PhysicsMover so the CharacterController + Rigidbody both register
/// the platform correctly. Requires the PhysicsMover component on the same
/// GameObject (added automatically via RequireComponent).
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class LiftController : MonoBehaviour, IMoverController, IRideablePlatform
{
    [Header("Target")]
    [Tooltip("The object the lift travels to (e.g. the Destination marker).")]
    public Transform destination;   // assign the destination GameObject in the inspector
    [Tooltip("Fine-tune the exact stop position relative to the destination, in world units. Use this to stop short/past the marker, or to keep two lifts from overlapping.")]
    public Vector3 destinationOffset = Vector3.zero;
    [Tooltip("If on, the lift only matches the destination's HEIGHT and keeps its own X/Z (a pure vertical elevator). If off, it travels to the full destination position.")]
    public bool onlyVertical = false;

    [Header("Arrival rotation")]
    [Tooltip("If on, the lift eases from its authored start rotation to arrivalYaw as it travels, so it docks facing the right way while keeping its boarding orientation at the start. Off = the lift never rotates (original behaviour).")]
    public bool rotateToDestination = false;
    [Tooltip("World Y rotation, in degrees, the lift should be facing when it docks. The escalator's open/stair side is its local +Z, so this is the direction players walk out. Set per lift: the Destination marker is shared and its own yaw does not describe either dock facing.")]
    public float arrivalYaw = 0f;

    [Header("Speed & timing")]
    [Tooltip("Travel speed toward the destination, in units/second.")]
    public float riseSpeed = 30f;

    [Tooltip("Travel speed back to the start, in units/second.")]
    public float returnSpeed = 30f;

    [Tooltip("Seconds the player must be on the lift before it starts moving.")]
    public float activationDelay = 2f;

    [Tooltip("Seconds after the player leaves before the lift returns to start.")]
    public float returnDelay = 5f;

    [Header("Player detection")]
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Extra height above the lift added to the detection zone, in world units.")]
    public float detectHeight = 3f;

    [Tooltip("Shrinks the detection zone horizontally (0 = full footprint, 0.3 = 30% smaller) so merely brushing the edge doesn't count.")]
    [Range(0f, 0.9f)] public float detectInset = 0.15f;

    [Header("Easing")]
    [Tooltip("Seconds to ease up to the destination (InOutSine). Used instead of raw speed.")]
    [Min(0.05f)] public float riseDuration = 2.5f;

    [Tooltip("Seconds to ease back down to the start (InOutSine).")]
    [Min(0.05f)] public float returnDuration = 2.5f;

    private Vector3 _startPos;
    private Quaternion _startRot;
    private bool _goingUp;
    private bool _playerOn;
    private float _onTimer;
    private float _offTimer;
    private PhysicsMover _mover;

    // Driven in UpdateMovement, during the physics step.
    private float _progress;           // 0 = at start, 1 = at destination
    private bool _wasGoingUp;
    /// <summary>
    /// _segDur starts at 0.01 so the first UpdateMovement, before any segment is set, divides by a
    /// nonzero duration; with _segFrom and _segTo both 0 the lift holds at its start pose.
    /// </summary>
    private float _segFrom, _segTo, _segStart, _segDur = 0.01f;

    private Rigidbody _rbSelf;
    private BeaconNavigator _nav;

    [Header("Checkpoint")]
    [Tooltip("A beacon this lift counts as reached when it sets off with this client's runner aboard - the start-line beacon beside the lifts, which a runner walking straight onto a lift can miss. Only claimed while it is the live beacon in the chain.")]
    public NavBeacon claimsBeacon;

    /// <summary>True while the player is aboard and the lift is actually off the
    /// ground (travelling or parked at the destination) - NOT while it is on the
    /// pad waiting out activationDelay, where the runner isn't committed yet and
    /// can still step off. Client-side; fine for the rider's own HUD timing.</summary>
    public bool IsPlayerAboard
    {
        get
        {
            if (!_playerOn) return false;
            // Counts as aboard only once the lift has moved off the start (going up) or not yet
            // reached it (coming down); a 0.001 margin absorbs the ease's float tail.
            return _progress > 0.001f;
        }
    }

    private void Awake()
    {
        _startPos = transform.position;
        _startRot = transform.rotation;
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this; // wire the kinematic mover to this script
    }

    private bool Rotates => rotateToDestination || faceCheckpoint;

    /// <summary>Where the lift should be facing when it has arrived.</summary>
    private Quaternion DestinationRotation()
    {
        if (!Rotates)
            return _startRot;
        return Quaternion.Euler(0f, faceCheckpoint ? _rideYaw : arrivalYaw, 0f);
    }

    [Tooltip("Instead of arrivalYaw, turn while rising so the open side faces the checkpoint the runner is heading for: the first beacon from the navigator's active one that is not below the dock. The orbit camera swings round with the ride, so the runner arrives looking at it.")]
    public bool faceCheckpoint = false;
    [Tooltip("Face this instead of the navigator's beacon (optional).")]
    public Transform checkpoint;
    [Tooltip("With faceCheckpoint, the camera finishes this many degrees round from straight out of the open side: dead behind the runner, the lift's back pillar hides them.")]
    public float cameraSideYaw = 25f;

    private float _rideYaw;

    /// <summary>World yaw the lift should end facing: the checkpoint it is for, else the authored arrivalYaw.</summary>
    private float CheckpointYaw()
    {
        var dock = DestinationPoint();
        var target = checkpoint != null ? checkpoint : NextBeaconAbove(dock.y);
        if (target == null)
            return arrivalYaw;
        var flat = target.position - dock;
        flat.y = 0;
        // With the target almost straight above or below the dock (under 0.1 units flat) there is
        // no usable heading, so the authored yaw is kept. Atan2(x, z) makes 0 degrees face world
        // +Z.
        return flat.sqrMagnitude < 0.01f ? arrivalYaw : Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
    }

    private static Transform NextBeaconAbove(float dockY)
    {
        var nav = Object.FindAnyObjectByType<BeaconNavigator>();
        if (nav == null || nav.chain == null || nav.chain.Length == 0) return null;
        // Not below the dock: a beacon at or near the lift's own level. Real
        // chains climb to any height, so "above the dock" alone skips the
        // checkpoints beside the lifts - it overshot LIFT ONE straight to the
        // gate.
        for (int i = Mathf.Max(0, nav.ActiveIndex); i < nav.chain.Length; i++)
        {
            // Accepts beacons down to 20 units below the dock, so a checkpoint level with or just
            // under the dock still counts; the scan starts at the active index, clamped to 0 when
            // it is negative.
            if (nav.chain[i] != null && nav.chain[i].transform.position.y > dockY - 20f)
                return nav.chain[i].transform;
        }
        return null;
    }

    // Computes the destination from the destination marker, honouring
    // onlyVertical so the lift stops at just the marker's HEIGHT.
    private Vector3 DestinationPoint()
    {
        if (destination == null) return _startPos;

        Vector3 point = destination.position + destinationOffset;
        if (onlyVertical)
            point = new Vector3(_startPos.x, point.y, _startPos.z);

        return point;
    }

    private void Update()
    {
        // Detection volume covers the lift's whole footprint (every collider)
        // and a bit above it, so the player needn't be standing on the pad.
        Bounds b = default;
        bool any = false;
        foreach (var col in GetComponentsInChildren<Collider>())
        {
            if (col == null || col.isTrigger) continue;
            if (!any) { b = col.bounds; any = true; }
            else b.Encapsulate(col.bounds);
        }

        bool found = false;
        bool local = false;
        if (any)
        {
            Vector3 boxCenter = new Vector3(b.center.x, b.center.y + detectHeight * 0.5f, b.center.z);
            Vector3 half = new Vector3(
                Mathf.Max(0.05f, b.extents.x * (1f - detectInset)),
                (b.size.y + detectHeight) * 0.5f,
                Mathf.Max(0.05f, b.extents.z * (1f - detectInset))
            );
            Collider[] cols = Physics.OverlapBox(boxCenter, half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            foreach (var c in cols)
            {
                // The lift's own colliders are skipped so its geometry never counts as a rider.
                if (c == null || c.transform.IsChildOf(transform)) continue;
                if (!c.CompareTag(playerTag)) continue;
                found = true;
                var pc = c.GetComponentInParent<PlayerController>();
                // Stops at the first local runner; other tagged players still set found but not
                // local.
                if (pc != null && pc.IsLocalOwner) { local = true; break; }
            }
        }

        // Also count any PlayerController attached to this lift's rigidbody,
        // catching the case where the player stands on it in a way the
        // overlap box misses.
        if (_rbSelf == null) _rbSelf = GetComponent<Rigidbody>();
        // Scans every PlayerController each frame; a rider attached by the motor counts even when
        // the inset box misses them.
        foreach (var pcAny in Object.FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude))
        {
            if (pcAny.Motor == null || pcAny.Motor.AttachedRigidbody == null) continue;
            if (pcAny.Motor.AttachedRigidbody != _rbSelf) continue;
            found = true;
            if (pcAny.IsLocalOwner) local = true;
        }

        _playerOn = found;
        if (_playerOn)
        {
            _onTimer += Time.deltaTime;
            _offTimer = 0f;
            // The timers only set the direction; the actual departure waits for the segment change
            // below.
            if (_onTimer >= activationDelay) _goingUp = true;
        }
        else
        {
            _offTimer += Time.deltaTime;
            _onTimer = 0f;
            // Descent needs the lift empty for returnDelay seconds in a row, since any detection
            // resets the off timer.
            if (_offTimer >= returnDelay) _goingUp = false;
        }

        // The lift sets off with this client's runner aboard: count the beacon
        // they stand at reached. Walking straight onto a lift never touches its
        // trigger, and the walk off the end can launch before its own arrival
        // beacon - that is why checkpoint 2 once never ticked. Only when it is
        // the live beacon, so a stale lift departure cannot skip ahead.
        if (_goingUp && local && claimsBeacon != null)
        {
            if (_nav == null) _nav = Object.FindAnyObjectByType<BeaconNavigator>();
            if (_nav != null) _nav.Claim(claimsBeacon);
        }

        // Begin a new travel segment when direction flips, ease over its duration.
        if (_goingUp != _wasGoingUp)
        {
            _wasGoingUp = _goingUp;
            if (_goingUp && faceCheckpoint)
                _rideYaw = CheckpointYaw(); // decided once, so the turn never chases a moving target
            float targetProg = _goingUp ? 1f : 0f;
            float dur = _goingUp ? riseDuration : returnDuration;
            float remaining = Mathf.Abs(targetProg - _progress);
            _segFrom = _progress;
            _segTo = targetProg;
            // Segment start is stamped with fixedTime because UpdateMovement measures elapsed time
            // against fixedTime during the physics step.
            _segStart = Time.fixedTime;
            // Duration scales with the distance left, so reversing partway takes only the matching
            // share: at progress 0.4 going down with returnDuration 2.5, the segment lasts 2.5 *
            // 0.4 = 1 second. The 0.01 floor keeps the divisions in UpdateMovement and SwingCamera
            // off zero when already at the end.
            _segDur = Mathf.Max(0.01f, dur * remaining);
        }

        SwingCamera();
    }

    // Eases the ride camera round to `_rideYaw + cameraSideYaw`, with the
    // turn's own progress - so it never outruns the lift.
    private bool _camSwing;
    private float _camFrom;     // view yaw at the moment the swing began
    private float _camStartEase;       // turn progress then: the remaining arc maps onto 0..1
    private float _camApplied;  // degrees already turned

    private void SwingCamera()
    {
        var pc = PlayerController.Local;
        var cam = ThirdPersonCameraController.Active;
        bool aboard = faceCheckpoint && _goingUp && cam != null && pc != null
            && pc.Motor != null && pc.Motor.AttachedRigidbody != null
            && pc.Motor.AttachedRigidbody == _rbSelf;
        if (!aboard)
        {
            _camSwing = false; // left the lift mid-ride: leave the camera to the player
            return;
        }
        // Uses Time.time against a fixedTime stamp; the two run close enough for a camera that
        // only follows the ride's shape.
        float t = Mathf.Clamp01((Time.time - _segStart) / _segDur);
        float e = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * t); // same InOutSine as the lift
        if (!_camSwing)
        {
            if (e >= 0.999f) return;
            _camSwing = true;
            _camFrom = cam.ViewYaw;
            _camStartEase = e;
            _camApplied = 0f;
        }
        // Maps the rest of the lift's ease onto 0..1 from wherever the swing joined: joining at e
        // = 0.5, e = 0.75 gives frac 0.5. Joining at e >= 0.999 is refused above, which keeps this
        // divisor from reaching zero.
        float frac = Mathf.Clamp01((e - _camStartEase) / (1f - _camStartEase));
        float total = Mathf.DeltaAngle(_camFrom, _rideYaw + cameraSideYaw) * frac;
        // Only the change since the last frame is applied, so mouse input made mid-ride stays on
        // top of the swing instead of being overwritten.
        cam.TurnOrbit(total - _camApplied); // the lift's degrees, not the player's mouse
        _camApplied = total;
    }

    // IMoverController.UpdateMovement runs before the physics step, so the
    // kinematic platform's rigidbody sweeps to the new pose during that
    // simulate step.
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // Compute this frame's position/rotation along the current easing
        // segment (progress 0..1 between start and destination poses).
        float et = Mathf.Clamp01((Time.fixedTime - _segStart) / _segDur);
        float eased = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * et); // InOutSine
        // LerpUnclamped is safe here because eased stays within 0..1, keeping progress between the
        // segment's ends.
        _progress = Mathf.LerpUnclamped(_segFrom, _segTo, eased);

        goalPosition = Vector3.LerpUnclamped(_startPos, DestinationPoint(), _progress);
        // Without rotation the mover's current rotation is passed back, so the platform is never
        // turned.
        goalRotation = Rotates
            ? Quaternion.Slerp(_startRot, DestinationRotation(), _progress)
            : _mover.TransientRotation;
    }

    private void OnDrawGizmosSelected()
    {
        // Mirror LiftController.Update() exactly so the Scene view matches the
        // real detection box (no more mismatch between gizmo and runtime).
        Vector3 pos = Application.isPlaying ? _startPos : transform.position;

        // Destination line + sphere.
        Vector3 destPoint = pos;
        if (destination != null)
        {
            destPoint = destination.position + destinationOffset;
            if (onlyVertical)
                destPoint = new Vector3(pos.x, destPoint.y, pos.z);
        }

        Gizmos.color = Color.cyan;
        Gizmos.DrawLine(pos, destPoint);
        Gizmos.DrawWireSphere(destPoint, 1f);

        // Start position.
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(pos, 1f);

        // Detection volume — identical math to Update().
        Bounds b = default;
        bool any = false;
        foreach (var col in GetComponentsInChildren<Collider>())
        {
            if (col == null || col.isTrigger) continue;
            if (!any) { b = col.bounds; any = true; }
            else b.Encapsulate(col.bounds);
        }

        if (any)
        {
            Vector3 boxCenter = new Vector3(b.center.x, b.center.y + detectHeight * 0.5f, b.center.z);
            // Full size is double the half extents used by OverlapBox in Update, keeping the drawn
            // box identical.
            Vector3 fullSize = new Vector3(
                Mathf.Max(0.05f, b.extents.x * (1f - detectInset)) * 2f,
                b.size.y + detectHeight,
                Mathf.Max(0.05f, b.extents.z * (1f - detectInset)) * 2f
            );

            Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            Gizmos.DrawWireCube(boxCenter, fullSize);
        }
    }
}
