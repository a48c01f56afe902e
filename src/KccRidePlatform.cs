using KinematicCharacterController;
using UnityEngine;

/// <summary>
/// A moving rig's deck, riding on KCC's PhysicsMover.
///
/// Attach beside a PhysicsMover on the deck surface. Each physics step KCC asks this
/// controller where the deck should be, so characters that are standing on it are
/// carried by KCC's own ground handling.
///
/// With levelOnly the deck copies only the rig's YAW, so it stays level while the rig
/// banks; with it off the deck copies the rig's full rotation.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
[RequireComponent(typeof(Rigidbody))]
public class KccRidePlatform : MonoBehaviour, IMoverController
{
    [Tooltip("The moving rig this deck belongs to. The deck mirrors this transform's position and yaw.")]
    public Transform followRig;

    [Tooltip("Apply only the rig's yaw so the deck stays perfectly level. Off = copy the rig's full rotation.")]
    public bool levelOnly = true;

    PhysicsMover _mover;
    Vector3 _localPos;
    Quaternion _localRot;
    bool _captured;

    void Start()
    {
        _mover = GetComponent<PhysicsMover>();
        if (_mover != null) _mover.MoverController = this;
        Capture();
    }

    // Captured in Start: the deck's offset and rotation in the rig's yaw frame, taken
    // from the spawn pose.
    void Capture()
    {
        // With no rig, the offset is zero and the current rotation is kept; UpdateMovement then
        // holds the mover still anyway.
        if (followRig == null)
        { _localPos = Vector3.zero; _localRot = transform.rotation; _captured = true; return; }
        var yaw = Quaternion.Euler(0f, followRig.eulerAngles.y, 0f);
        // The offset is stored in the rig's yaw frame, so a rig pitching or rolling at spawn does
        // not skew it.
        _localPos = Quaternion.Inverse(yaw) * (transform.position - followRig.position);
        _localRot = Quaternion.Inverse(yaw) * transform.rotation;
        _captured = true;
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        if (followRig == null || !_captured)
        {
            // Not attached to a rig: stay put (the platform sits still under the player).
            goalPosition = _mover != null ? _mover.TransientPosition : transform.position;
            goalRotation = _mover != null ? _mover.TransientRotation : transform.rotation;
            return;
        }
        var yaw = Quaternion.Euler(0f, followRig.eulerAngles.y, 0f);
        goalPosition = followRig.position + yaw * _localPos;
        // With levelOnly, only the rig's yaw turns the deck, so banking never tilts the standing
        // surface.
        goalRotation = levelOnly ? yaw * _localRot : followRig.rotation * _localRot;
    }
}
