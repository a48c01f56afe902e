/*
 * Spins an object at a constant rate about a local axis by handing goal poses to a PhysicsMover.
 * The mover calls UpdateMovement each simulation step and carries characters standing on the
 * object. The position is held where it is.
 */
using KinematicCharacterController;
using UnityEngine;

/// <summary>
/// Turns the platform continuously about an axis.
/// Driven through a PhysicsMover, so a player standing on top is carried along.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PhysicsMover))]
public class GearRotator : MonoBehaviour, IMoverController
{
    public enum SpinDirection { Clockwise, Anticlockwise }

    [Header("Spin")]
    [Tooltip("Rotation speed in degrees per second. 360 = one full turn every second.")]
    public float speed = 30f;
    [Tooltip("Clockwise = as seen looking down at a flat gear from above.")]
    public SpinDirection direction;
    [Tooltip("Local axis the gear spins around. Y (0,1,0) = flat gear you stand on top of. X or Z for gears mounted on their side.")]
    public Vector3 localAxis = Vector3.up;

    PhysicsMover _mover;
    float _angle;

    void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        float sign = direction == SpinDirection.Clockwise ? 1f : -1f;
        // Clockwise gives a positive angle, which about +Y in Unity's left-handed frame turns
        // clockwise seen from above. At 30°/s and a 0.02 s step, the angle grows 0.6°.
        _angle += sign * speed * deltaTime;

        goalPosition = _mover.TransientPosition;
        Quaternion local = Quaternion.AngleAxis(_angle, localAxis.normalized);
        // The goal is a world rotation, so the spin is composed with the parent's rotation to keep
        // the axis local to a moving parent.
        goalRotation = transform.parent ? transform.parent.rotation * local : local;
    }
}
