using KinematicCharacterController;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// A lift that carries the player up and down on a fixed timetable.
///
/// It is a kinematic mover (KinematicCharacterController.PhysicsMover), not a
/// scripted platform: the character controller rides it properly and keeps its
/// footing. The car is a pure function of ((time + phase) % cycle), so every
/// client's copy sits in the same place at the same moment without any
/// network traffic.
///
/// The two cords are cylinders stretched from their anchors on the car up to
/// Cord Top every frame.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
[RequireComponent(typeof(Rigidbody))]
public class ToyLift : MonoBehaviour, IMoverController
{
    [Tooltip("From the bottom stop (where the lift is placed) to the top stop, in world space.")]
    public Vector3 travel = new Vector3(0f, 20f, 0f);

    [Min(0.5f)]
    public float moveTime = 5f;

    [Min(0f)]
    public float waitBottom = 3.5f;

    [Min(0f)]
    public float waitTop = 3f;

    [Tooltip("Seconds added to the clock, so two lifts can run out of step.")]
    public float phase;

    [Header("Strings (optional)")]
    [Tooltip("Cylinders (Unity's 2 m one) kept stretched from each anchor up to Cord Top: the car hangs from the ceiling.")]
    public Transform[] cords;

    [Tooltip("Where each cord ties onto the car, in the car's local space (one per cord).")]
    public Vector3[] cordAnchors;

    public float cordTop = 1317f;
    public float cordThickness = 0.09f;

    private PhysicsMover _mover;
    private Vector3 _bottom;    // world position of the model (lift placed = bottom stop)
    private Quaternion _rotation;

    // The clock the schedule runs on: NetworkTime while connected or hosting,
    // so everyone reads the same number; Unity's clock offline.
    private static double Now => NetworkClient.isConnected || NetworkServer.active
        ? NetworkTime.time
        : Time.timeAsDouble;

    /// <summary>
    /// A full round trip: a wait at the bottom, the ride up, a wait at the top and the ride down;
    /// with the defaults 3.5 + 5 + 3 + 5 = 16.5 s.
    /// </summary>
    public float Cycle => waitBottom + moveTime + waitTop + moveTime;

    /// <summary>World position of the model when the car is at the bottom.</summary>
    public Vector3 Bottom => Application.isPlaying ? _bottom : transform.position;

    /// <summary>World position of the model when the car is at the top.</summary>
    public Vector3 Top => Bottom + travel;

    private void Awake()
    {
        // The placed position is the bottom stop; it is captured once, so moving the object at
        // runtime does not move the schedule.
        _bottom = transform.position;
        _rotation = transform.rotation;
        _mover = GetComponent<PhysicsMover>();
        // Registering as the controller makes PhysicsMover ask this class for the goal pose on
        // each fixed step.
        _mover.MoverController = this;

        var body = GetComponent<Rigidbody>();
        // The mover needs a kinematic body; interpolation smooths the car between fixed steps.
        body.isKinematic = true;
        body.interpolation = RigidbodyInterpolation.Interpolate;
    }

    /// <summary>0 = car at the bottom, 1 = car at the top, at the given time.</summary>
    public float Height01(double time)
    {
        // The double is cut down to float after the modulo, so precision stays good even when the
        // clock is large.
        float p = (float)((time + phase) % Cycle);
        // A negative phase can give a negative remainder; adding a cycle puts it back into the
        // range 0 to Cycle.
        if (p < 0f) p += Cycle;

        if (p < waitBottom) return 0f;
        p -= waitBottom;
        // SmoothStep eases the car in and out; halfway through a 5 s ride (p = 2.5) the height is
        // 0.5.
        if (p < moveTime) return Mathf.SmoothStep(0f, 1f, p / moveTime);
        p -= moveTime;
        if (p < waitTop) return 1f;
        p -= waitTop;
        return Mathf.SmoothStep(1f, 0f, p / moveTime);
    }

    /// <summary>
    /// Seconds until the next window in which someone can board: zero while the
    /// car waits at the bottom, counting down otherwise.
    /// </summary>
    public float SecondsUntilBoardable(double time)
    {
        float p = (float)((time + phase) % Cycle);
        if (p < 0f) p += Cycle;
        // The time left until the cycle wraps round is the time until the bottom wait starts
        // again; with the defaults and p = 10 that is 6.5 s.
        return p < waitBottom ? 0f : Cycle - p;
    }

    // PhysicsMover calls this once per fixed step, and the character then
    // rides along with whatever we wrote here.
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // The pose depends only on the shared clock, so every client computes the same position
        // without sending it.
        goalPosition = _bottom + travel * Height01(Now);
        goalRotation = _rotation;
    }

    private void LateUpdate()
    {
        FitCords();
    }

    /// <summary>
    /// Keeps each cord stretched from its anchor up to Cord Top.
    /// </summary>
    public void FitCords()
    {
        if (cords == null || cordAnchors == null) return;

        for (int i = 0; i < cords.Length && i < cordAnchors.Length; i++)
        {
            var cord = cords[i];
            if (cord == null) continue;

            var end = transform.TransformPoint(cordAnchors[i]);
            // Clamped so that an anchor above cordTop still gives a small, non-zero cord instead
            // of a negative scale.
            float length = Mathf.Max(0.01f, cordTop - end.y);

            // Unity's cylinder is 2 m tall at unit scale, so half the length
            // is the Y scale.
            cord.SetPositionAndRotation(end + Vector3.up * (length * 0.5f), Quaternion.identity);
            cord.localScale = new Vector3(cordThickness, length * 0.5f, cordThickness);
        }
    }

    private void OnDrawGizmosSelected()
    {
        var col = GetComponentInChildren<Collider>();
        var size = col != null ? col.bounds.size : Vector3.one;

        Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.8f);
        Gizmos.DrawWireCube(Bottom + (col != null ? col.bounds.center - transform.position : Vector3.zero), size);
        Gizmos.DrawWireCube(Top + (col != null ? col.bounds.center - transform.position : Vector3.zero), size);
        Gizmos.DrawLine(Bottom, Top);
    }
}
