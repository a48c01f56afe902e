using UnityEngine;

/// <summary>
/// CHECKPOINTS on top of a BeaconNavigator chain.
///
/// BeaconNavigator decides which beacon is active and reports each one reached. This
/// component only decides WHEN progress has been made and WHERE a fall returns the player
/// to. Keeping it separate from the navigator means checkpoints can be removed or replaced
/// without touching the beacons themselves.
///
/// THE DESIGN: NO DEATH, NO RESPAWN SCREEN.
///   * Collecting a beacon marks it REACHED and saves it as the checkpoint.
///   * Falling returns you to the CHECKPOINT (the last saved beacon), not to where you
///     were.
///   * After a respawn the collected head is pulled back to the checkpoint, and the
///     navigator resumes from the beacon after it.
///
/// When no checkpoint has been saved yet, a fall returns the player to the FIRST beacon
/// in the chain (unless spawnAtFirstBeaconIfNone is off).
/// </summary>
[RequireComponent(typeof(BeaconNavigator))]
public class BeaconCheckpoints : MonoBehaviour
{
    [Header("Fall detection")]
    [Tooltip("Metres below the last ground you stood on before it counts as a fall rather than a step down.")]
    [SerializeField] float fallLimit = 40f;
    [Tooltip("Metres below the CHECKPOINT's altitude before a fall is considered lost progress. Keeps mid-climb slips that land back at the checkpoint's own level from teleporting you.")]
    [SerializeField] float minDropBelowCheckpoint = 25f;
    [Tooltip("Below this world Y you are returned no matter what (a fall into open air that never lands). Uses GameManager.minimumHeight when that is non-zero.")]
    [SerializeField] float fallbackMinimumHeight = -50f;

    [Header("Respawn placement")]
    [Tooltip("Metres to stand away from the beacon, pushed toward the NEXT beacon. Zero would drop you inside the beacon mesh.")]
    [SerializeField] float respawnOffset = 3f;
    [Tooltip("Metres above the found ground to place the character.")]
    [SerializeField] float respawnUpOffset = 1f;
    [Tooltip("Layers the ground-snap raycast may land on.")]
    [SerializeField] LayerMask groundMask = ~0;
    [Tooltip("Seconds after a respawn before the rule may fire again.")]
    [SerializeField] float respawnLock = 1.5f;
    [SerializeField] bool faceNextBeacon = true;

    [Tooltip("With no checkpoint collected yet, a fall returns you to the FIRST beacon in the chain\ninstead of leaving you to keep falling.")]
    [SerializeField] bool spawnAtFirstBeaconIfNone = true;

    /// <summary>
    /// While true, collecting a beacon that offers a decision still marks it REACHED but is
    /// NOT saved as the checkpoint; CheckpointReached reports wasDeferred=true so the caller
    /// can raise its menu and call Save once a choice is made. While false every beacon is
    /// saved the instant it is collected.
    /// </summary>
    public bool DeferSaves { get; set; }

    /// <summary>Highest beacon COLLECTED this run.</summary>
    public int CheckpointIndex { get; private set; } = -1;
    /// <summary>Most recent collected head. A respawn pulls this back down to the saved checkpoint.</summary>
    public int ReachedIndex { get; private set; } = -1;
    /// <summary>The saved checkpoint; -1 while nothing has been saved.</summary>
    public int SavedIndex { get; private set; } = -1;

    /// <summary>
    /// The checkpoint as GAMEPLAY sees it: what a fall returns you to. -1 while nothing has
    /// been banked; falls back to the first beacon when spawnAtFirstBeaconIfNone is on.
    /// </summary>
    public int AnchorIndex => SavedIndex >= 0 ? SavedIndex : (spawnAtFirstBeaconIfNone ? 0 : -1);
    /// <summary>
    /// The reach point falls are measured FROM: the collected head when there is one, the
    /// anchor before anything is banked. This matters when the head is UNSAVED (the two
    /// differ) - a fall then comes back to the anchor, but the drop is measured from the head.
    /// </summary>
    int ReferenceIndex => ReachedIndex >= 0 ? ReachedIndex : AnchorIndex;
    public NavBeacon AnchorBeacon => BeaconAt(AnchorIndex);

    /// <summary>
    /// A beacon was collected. wasDeferred tells the subscriber an explicit Save is coming
    /// (the decision path) rather than the checkpoint having already banked.
    /// </summary>
    public event System.Action<int, bool> CheckpointReached;
    /// <summary>
    /// The checkpoint moved FORWARD to index.
    /// </summary>
    public event System.Action<int> Saved;
    /// <summary>
    /// A respawn sent the player back to the checkpoint.
    /// </summary>
    public event System.Action<int> Returning;
    /// <summary>
    /// Raised after every respawn, with the saved checkpoint index.
    /// </summary>
    public event System.Action<int> Respawned;

    /// <summary>
    /// While true, falls do not respawn the player.
    /// </summary>
    public bool SuppressFallRespawn { get; set; }

    BeaconNavigator _nav;
    Transform _player;
    PlayerController _pc;
    float _lastGroundedY;
    bool _haveGroundedY;
    float _lockUntil;

    void Awake() => _nav = GetComponent<BeaconNavigator>();

    void OnEnable()
    {
        if (_nav != null) _nav.BeaconReached += HandleBeaconReached;
        PlayerController.AirStateReset += HandleAirStateReset;
    }

    void OnDisable()
    {
        if (_nav != null) _nav.BeaconReached -= HandleBeaconReached;
        PlayerController.AirStateReset -= HandleAirStateReset;
    }

    // Rule 1 - collecting a beacon marks it REACHED and saves it as the checkpoint.

    void HandleBeaconReached(int index)
    {
        // The HIGHEST beacon ever collected.
        if (index > CheckpointIndex) CheckpointIndex = index;

        // A repeat or lower index still raises CheckpointIndex above but neither saves nor raises
        // CheckpointReached.
        if (index <= ReachedIndex) return; // already collected this one

        ReachedIndex = index;

        // On the decision path the checkpoint advances on choice, so collecting the beacon
        // must not save it yet. Only a beacon that offers a decision is deferred; any
        // ordinary beacon still banks.
        NavBeacon beacon = BeaconAt(index);
        // A null beacon is never deferred, so it is saved at once.
        bool deferred = DeferSaves && beacon != null && beacon.offersDecision;

        // Save runs before the event, so a subscriber already sees SavedIndex updated when
        // wasDeferred is false.
        if (!deferred) Save(index);
        CheckpointReached?.Invoke(index, deferred);
    }

    /// <summary>
    /// Moves the checkpoint forward to index - the point a fall returns you to. This is what
    /// "saving" means. Plain beacons call it at once from HandleBeaconReached; the decision
    /// path calls it only after a choice is made, which is what lets a fall before then
    /// return you to the previous checkpoint.
    /// </summary>
    public void Save(int index)
    {
        // Only ever advance, and only up to a beacon actually collected.
        if (index <= SavedIndex || index > ReachedIndex) return;

        SavedIndex = index;
        Saved?.Invoke(index);
    }

    /// <summary>
    /// Position of the collected head beacon, if there is one.
    /// </summary>
    public bool TryGetReached(out Vector3 position) => TryGetPosition(BeaconAt(ReachedIndex), out position);
    public bool TryGetAnchor(out Vector3 position) => TryGetPosition(AnchorBeacon, out position);

    // Keeping the fall reference current in the AIR: PlayerController fires AirStateReset
    // at the end of a jump, and the reference height is re-captured from the motor's
    // position there. Local player only.
    void HandleAirStateReset(PlayerController pc)
    {
        // Only the tracked local controller counts; AirStateReset is static and fires for every
        // PlayerController.
        if (pc == null || pc != _pc || _pc.Motor == null) return;
        _lastGroundedY = _pc.Motor.TransientPosition.y;
        _haveGroundedY = true;
    }

    // Rule 2 - falling returns to the CHECKPOINT, not to the head.
    //
    // Either of two triggers does it:
    //   * a long drop since the last grounded point that also ends far enough below the
    //     reference beacon;
    //   * below an absolute floor, so nothing falls forever.
    // Local player only: a remote player must not be moved by this client.

    void Update()
    {
        if (_nav == null || _nav.chain == null || _nav.chain.Length == 0) return;

        // Re-checked every frame because ownership can change; a new player discards the old
        // grounded height so it is never compared with the new body.
        if (_pc == null || !_pc.IsLocalOwner)
        {
            // Found lazily, so a player that arrives later still gets checkpointed.
            PlayerController me = GameManager.Instance != null ? GameManager.Instance.MyPlayer : PlayerController.Local;
            if (me == null || !me.IsLocalOwner) return;
            if (me != _pc)
            {
                _pc = me;
                _player = me.transform;
                _haveGroundedY = false;
            }
        }

        // Remember the last grounded height, except during the post-respawn lock.
        if (_pc.IsGrounded && Time.time >= _lockUntil)
        {
            _lastGroundedY = _player.position.y;
            _haveGroundedY = true;
        }

        // An exact zero in GameManager.minimumHeight means unset, so the serialized fallback floor
        // applies; any other value, negative included, replaces it.
        float floor = (GameManager.Instance != null && !Mathf.Approximately(GameManager.Instance.minimumHeight, 0f))
            ? GameManager.Instance.minimumHeight
            : fallbackMinimumHeight;

        // Below the floor the fall-distance checks are skipped, but the lock, SuppressFallRespawn
        // and a missing anchor still stop the respawn.
        if (_player.position.y < floor) { TryRespawn(force: true); return; }
        TryRespawn(force: false);
    }

    void TryRespawn(bool force)
    {
        if (SuppressFallRespawn) return;
        if (Time.time < _lockUntil) return;

        // The destination is the SAVED checkpoint, not the collected head.
        NavBeacon anchor = AnchorBeacon;
        if (anchor == null) return;

        if (!force)
        {
            if (!_haveGroundedY) return;
            if (_lastGroundedY - _player.position.y < fallLimit) return;

            // The drop must also take the player far enough below the reference beacon
            // (the anchor when there is none), so slips that land back near it do not count.
            NavBeacon reached = BeaconAt(ReferenceIndex);
            // Worked example: reference beacon at y 80, minDropBelowCheckpoint 25, so the player
            // must be below y 55 as well as 40 m under the last ground; with no reference beacon
            // the anchor's height is used.
            if ((reached != null ? reached : anchor).transform.position.y - _player.position.y < minDropBelowCheckpoint) return;
        }

        Respawn(anchor, AnchorIndex);
    }

    void Respawn(NavBeacon beacon, int index)
    {
        Vector3 anchor = beacon.transform.position;

        // Step AWAY from the beacon so the character does not respawn clipping into its mesh.
        Vector3 dir = Vector3.zero;
        // The offset points along the flat direction to the next beacon; with no next beacon, or
        // one straight above, it falls back to world forward.
        NavBeacon next = BeaconAt(index + 1);
        if (next != null) dir = (next.transform.position - anchor);
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward;
        dir.Normalize();

        Vector3 target = anchor + dir * respawnOffset;

        // Snap to the ground so the respawn is actually standing somewhere. A miss places the
        // character just above the beacon.
        if (Physics.Raycast(target + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 60f,
                            groundMask, QueryTriggerInteraction.Ignore))
            target = hit.point + Vector3.up * respawnUpOffset;
        else
            target = anchor + Vector3.up * Mathf.Max(1f, respawnUpOffset);

        Vector3 oldPos = _player.position;
        Quaternion rot = faceNextBeacon && dir.sqrMagnitude > 0.001f
            ? Quaternion.LookRotation(dir, Vector3.up)
            : _player.rotation;

        // Teleport through the motor rather than assigning transform.position, and clear
        // velocity and air state.
        _pc.Motor.SetPositionAndRotation(target, rot, true);
        _pc.Motor.BaseVelocity = Vector3.zero;
        _pc.ResetAirState(true);

        // Takes the delta from the position before the teleport, so it must be computed after
        // oldPos and the move.
        WarpCameras(target - oldPos);

        _lastGroundedY = target.y;
        _haveGroundedY = true;
        _lockUntil = Time.time + respawnLock;

        // Read before ReachedIndex is overwritten; the navigator is only re-pointed when an
        // unsaved head was lost, and resumes at the beacon after the checkpoint.
        bool retargeted = SavedIndex < ReachedIndex;
        // With nothing saved SavedIndex is -1, so the head resets to -1 and every beacon can be
        // collected again.
        ReachedIndex = SavedIndex;
        // ResumeFrom ignores an out-of-range index, so a respawn at the final saved beacon leaves
        // the chain as it is.
        if (retargeted) _nav.ResumeFrom(SavedIndex + 1);
        Returning?.Invoke(SavedIndex);
        Respawned?.Invoke(SavedIndex);
    }

    /// <summary>
    /// Respawns at the checkpoint on request. Returns false when there is no player or no
    /// checkpoint to respawn at, or while the post-respawn lock is active unless ignoreLock
    /// is set.
    /// </summary>
    public bool RespawnAtCheckpoint(bool ignoreLock = false)
    {
        // The lock is checked before the player, so a locked call returns false even with no
        // player.
        if (!ignoreLock && Time.time < _lockUntil) return false;
        if (_player == null || _pc == null) return false;
        NavBeacon anchor = AnchorBeacon;
        if (anchor == null) return false;
        Respawn(anchor, AnchorIndex);
        return true;
    }

    /// <summary>
    /// Shift every Cinemachine camera by the distance we just teleported, so the view
    /// follows the player instead of being left looking at empty space.
    /// </summary>
    void WarpCameras(Vector3 delta)
    {
        // Includes inactive cameras, so one blended in later does not snap from the old position.
        Unity.Cinemachine.CinemachineCamera[] cams = Object.FindObjectsByType<Unity.Cinemachine.CinemachineCamera>(FindObjectsInactive.Include);
        for (int i = 0; i < cams.Length; i++)
            cams[i].OnTargetObjectWarped(_player, delta);
    }

    NavBeacon BeaconAt(int index)
    {
        if (_nav == null || _nav.chain == null || index < 0 || index >= _nav.chain.Length) return null;
        return _nav.chain[index];
    }

    static bool TryGetPosition(NavBeacon beacon, out Vector3 position)
    {
        position = beacon != null ? beacon.transform.position : Vector3.zero;
        return beacon != null;
    }
}
