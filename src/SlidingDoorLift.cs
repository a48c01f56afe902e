using UnityEngine;
using KinematicCharacterController;

// Auto-lift platform with sliding doors.
//
//   DOORS — the player strays within `openRadius` of the cabin's centre and
//           the door panel(s) slide open on their own. No colliders, no
//           triggers, nothing to walk into — distance is the trigger.
//
//   RIDE  — once the player's feet are inside the cabin footprint for
//           `ascendDelay`, the lift rises `ascendHeight`; walking back out
//           sends it back down.
//
// The footprint/centre come from the cabin renderers (or `cabin`'s subtree);
// point `doorPanels` at the sliding panel(s). Each panel slides by
// `doorSlideLocalDir * doorSlideDistance`.

[RequireComponent(typeof(PhysicsMover))]
public class SlidingDoorLift : MonoBehaviour, IMoverController, IRideablePlatform
{
    [Header("Doors")]
    [Tooltip("Door panels that slide open. For a single panel, just one entry.")]
    public Transform[] doorPanels;
    [Tooltip("Local-space direction each panel slides to open.")]
    public Vector3 doorSlideLocalDir = Vector3.right;
    [Tooltip("How far (world units) each panel slides to fully open. ~ the door's width.")]
    public float doorSlideDistance = 2.4f;
    [Tooltip("Seconds for the doors to fully open/close.")]
    public float doorOpenTime = 1f;
    [Tooltip("Player within this distance of the cabin centre opens the doors.")]
    public float openRadius = 6f;

    [Tooltip("How high the lift rises when the player is inside, in world units.")]
    public float ascendHeight = 200f;
    [Tooltip("Ascend speed (units/second).")]
    public float ascendSpeed = 25f;
    [Tooltip("Descend speed (units/second).")]
    public float descendSpeed = 25f;
    [Tooltip("Seconds the player must be inside before it starts rising.")]
    public float ascendDelay = 0.5f;
    [Header("Ascend / descend")]
    [Tooltip("Reference used for the cabin footprint (inside test). Leave empty to use all renderers.")]
    public Transform cabin;
    [Header("Inside detection")]
    [Tooltip("Shrinks the cabin footprint for the inside test (0 = full, 0.3 = 30% smaller).")]
    [Range(0f, 0.9f)] public float insideInset = 0.2f;
    [Tooltip("Vertical slack below the cabin floor still counted as inside.")]
    public float insideHeightMargin = 1f;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Carry the player up/down with the lift (recommended).")]
    public bool carryPlayer = true;

    Vector3 _startPos;
    Vector3[] _doorClosedLocal;
    float _doorAmount; // 0 closed → 1 open
    bool _goingUp;
    bool _playerInside;
    float _insideTimer;

    Transform _player;
    Collider _playerCol;
    PhysicsMover _mover;
    Vector3 _goalPos; // current physics-mover goal (set in UpdateMovement)

    void Awake()
    {
        _startPos = transform.position;
        _goalPos = _startPos;
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;

        if (doorPanels != null)
        {
            _doorClosedLocal = new Vector3[doorPanels.Length];
            // Closed poses are captured once here, so the panels must sit in their closed position
            // when Awake runs.
            for (int i = 0; i < doorPanels.Length; i++)
                if (doorPanels[i] != null) _doorClosedLocal[i] = doorPanels[i].localPosition;
        }
    }

    void Update()
    {
        float dt = Time.deltaTime;

        // ---- Find the player -------------------------------------------
        if (_player == null)
        {
            // The tag lookup repeats every frame until a player with this tag exists.
            GameObject pobj = GameObject.FindGameObjectWithTag(playerTag);
            if (pobj != null) { _player = pobj.transform; _playerCol = pobj.GetComponent<Collider>(); }
        }

        // ---- Cabin footprint (centre). A lift's own geometry is just the
        // cabin renderers; `cabin` overrides if we need a specific subtree.
        Bounds cabinBounds = new Bounds();
        // With no renderers found, the footprint is empty. The doors then stay shut and the lift
        // never rises.
        bool haveBounds = false;
        if (cabin != null)
        {
            foreach (Renderer r in cabin.GetComponentsInChildren<Renderer>())
            {
                if (r == null) continue;
                if (!haveBounds) { cabinBounds = r.bounds; haveBounds = true; }
                else cabinBounds.Encapsulate(r.bounds);
            }
        }
        // Falling back to this object's own renderers only happens when `cabin` is unset or has no
        // renderers.
        if (!haveBounds)
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (r == null) continue;
                // Door panels are skipped so their sliding doesn't shift the footprint.
                bool isPanel = false;
                if (doorPanels != null)
                    foreach (Transform p in doorPanels)
                        if (p != null && (r.transform == p || r.transform.IsChildOf(p))) isPanel = true;
                if (isPanel) continue;
                if (!haveBounds) { cabinBounds = r.bounds; haveBounds = true; }
                else cabinBounds.Encapsulate(r.bounds);
            }

        // ---- Player relative to the cabin ------------------------------
        bool inRadius = false, inside = false;
        if (_player != null && _playerCol != null && haveBounds)
        {
            Vector3 pp = _playerCol.bounds.center;
            // The radius is measured in 3D from the footprint centre, so height above or below the
            // cabin counts too.
            inRadius = (pp - cabinBounds.center).magnitude <= openRadius;

            // This is the inset per side. An inset of 0.2 on a 10-unit-wide cabin trims 1 unit
            // from each edge, leaving 8.
            float halfX = cabinBounds.size.x * insideInset * 0.5f;
            float halfZ = cabinBounds.size.z * insideInset * 0.5f;
            // Height is tested from the collider's bottom (the feet), while the horizontal test
            // uses its centre.
            float feetY = _playerCol.bounds.min.y;
            inside = pp.x >= cabinBounds.min.x + halfX && pp.x <= cabinBounds.max.x - halfX
                  && pp.z >= cabinBounds.min.z + halfZ && pp.z <= cabinBounds.max.z - halfZ
                  && feetY >= cabinBounds.min.y - insideHeightMargin
                  && feetY <= cabinBounds.max.y;
        }

        // ---- Doors open while you're near ------------------------------
        float doorTarget = inRadius ? 1f : 0f;
        // Stepping by dt / doorOpenTime makes a full 0→1 swing take doorOpenTime seconds. The 0.01
        // floor avoids dividing by zero.
        _doorAmount = Mathf.MoveTowards(_doorAmount, doorTarget, dt / Mathf.Max(0.01f, doorOpenTime));
        if (doorPanels != null && _doorClosedLocal != null)
        {
            // The direction is normalized, so doorSlideDistance alone sets how far a panel
            // travels. A zero direction means the panels never move.
            Vector3 slide = doorSlideLocalDir.normalized * doorSlideDistance * _doorAmount;
            for (int i = 0; i < doorPanels.Length; i++)
                if (doorPanels[i] != null) doorPanels[i].localPosition = _doorClosedLocal[i] + slide;
        }

        // ---- Inside → start ascend timer ------------------------------
        _playerInside = inside;
        if (inside)
        {
            _insideTimer += dt;
            if (_insideTimer >= ascendDelay) { _goingUp = true; }
        }
        else
        {
            // Stepping out even for one frame resets the delay and sends the lift straight back
            // down.
            _insideTimer = 0f;
            _goingUp = false;
        }
    }

    // True while the player is inside and the cabin is still moving toward its goal.
    public bool IsPlayerAboard
    {
        get
        {
            if (!_playerInside) return false;
            Vector3 goal = _goingUp ? _startPos + Vector3.up * ascendHeight : _startPos;
            // 0.0004 is 0.02 units squared, so the player counts as aboard until the goal is
            // within 2 cm of its end.
            return (_goalPos - goal).sqrMagnitude > 0.0004f;
        }
    }

    // ---- KinematicCharacterController: movement hook ------------------
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // Up and down share one goal path, so a reversal mid-ride just turns around from the
        // current `_goalPos`.
        Vector3 goal = _goingUp ? _startPos + Vector3.up * ascendHeight : _startPos;
        float speed = _goingUp ? ascendSpeed : descendSpeed;

        // Clamping the speed at zero stops a negative speed from driving the lift away from its
        // goal.
        _goalPos = Vector3.MoveTowards(_goalPos, goal, Mathf.Max(0f, speed) * deltaTime);
        goalPosition = _goalPos;
        // Reusing the current rotation keeps the cabin from turning.
        goalRotation = _mover.TransientRotation; // keep level
    }

    void OnDrawGizmosSelected()
    {
        Bounds b = new Bounds();
        bool have = false;
        foreach (Renderer r in (cabin != null ? cabin : transform).GetComponentsInChildren<Renderer>())
        {
            if (r == null) continue;
            if (!have) { b = r.bounds; have = true; }
            else b.Encapsulate(r.bounds);
        }
        if (have)
        {
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.9f);
            // This footprint includes the door panels when `cabin` is unset, so it can be larger
            // than the runtime inside test.
            Gizmos.DrawWireCube(b.center, new Vector3(b.size.x * (1f - insideInset), b.size.y, b.size.z * (1f - insideInset)));
            Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
            Gizmos.DrawWireSphere(b.center, openRadius);
        }

        // Ascend target marker while playing.
        Vector3 basePos = Application.isPlaying ? _startPos : transform.position;
        Gizmos.color = Color.green;
        Gizmos.DrawLine(basePos, basePos + Vector3.up * ascendHeight);
    }
}
