/*
 * Bobs a kinematic platform up and down in a sine wave around the spot it started from, through a
 * KinematicCharacterController PhysicsMover rather than by writing the transform. Awake records
 * the start pose, picks the wave's phase and registers this component as the mover's controller.
 * From then on the mover asks UpdateMovement for each step's goal pose.
 */
using KinematicCharacterController;
using UnityEngine;

[RequireComponent(typeof(PhysicsMover))]
[RequireComponent(typeof(Rigidbody))]
public class FloatingObjectMover : MonoBehaviour, IMoverController
{
    [SerializeField, Min(0f)] private float floatHeight = 0.25f;
    [SerializeField, Min(0f)] private float floatSpeed = 1f;
    [SerializeField] private bool randomizeStartOffset = true;
    private PhysicsMover _mover;
    private Vector3 _startWorldPosition;
    private Quaternion _startRotation;
    private float _timeOffset;

    private void Awake()
    {
        _startWorldPosition = transform.position;
        _startRotation = transform.rotation;
        // The phase is picked only here, so a randomize value passed to CopyFrom later does not
        // change it.
        _timeOffset = randomizeStartOffset ? Random.Range(0f, Mathf.PI * 2f) : 0f;
        _mover = GetComponent<PhysicsMover>();
        if (_mover != null) _mover.MoverController = this;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) { rb.isKinematic = true; rb.interpolation = RigidbodyInterpolation.Interpolate; }
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // The offset swings ±floatHeight with a period of 2π/floatSpeed, which is 0.25 m and about
        // 6.3 s with the defaults.
        float offsetY = Mathf.Sin(Time.time * floatSpeed + _timeOffset) * floatHeight;
        goalPosition = _startWorldPosition + Vector3.up * offsetY;
        goalRotation = _startRotation;
    }

    public void ResetFloatingOrigin()
    {
        _startWorldPosition = transform.position;
    }

    public void CopyFrom(float height, float speed, bool randomize)
    {
        floatHeight = height;
        floatSpeed = speed;
        randomizeStartOffset = randomize;
    }
}
