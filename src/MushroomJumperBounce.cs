using System;
using UnityEngine;

/// <summary>
/// A bouncy mushroom. A racer touching its trigger is thrown up (by the JumpPad on the same
/// object when there is one, which then stays quiet, else by <see cref="bounceSpeed"/>), the cap
/// squashes, and <see cref="OnBounced"/> tells the sound and effects listeners.
/// </summary>
[DisallowMultipleComponent]
public class MushroomJumperBounce : MonoBehaviour
{
    public static event Action<MushroomJumperBounce, Collider> OnBounced;

    [Tooltip("Upward speed given when no JumpPad sits on this object.")]
    [Min(0f)] public float bounceSpeed = 14f;
    [Tooltip("Seconds before the same mushroom bounces again.")]
    [Min(0f)] public float retriggerCooldown = 0.25f;
    [Tooltip("The cap that squashes on a bounce; defaults to this transform.")]
    public Transform cap;
    [Range(0f, 0.9f)] public float squashAmount = 0.3f;
    [Min(0.01f)] public float squashTime = 0.35f;

    float _nextAllowedTime;
    float _squashT = -1f;
    Vector3 _capScale;
    JumpPad _pad;

    void Awake()
    {
        if (cap == null) cap = transform;
        _capScale = cap.localScale;
        _pad = GetComponent<JumpPad>();
    }

    void OnTriggerEnter(Collider other) => TryBounce(other);
    void OnTriggerStay(Collider other) => TryBounce(other);

    void TryBounce(Collider other)
    {
        if (Time.time < _nextAllowedTime) return;
        if (!PlayerImpulse.TryGetVelocity(other, out Vector3 velocity)) return;
        if (PlayerImpulse.TryGet(other, out var player) && player.IsRidingMover) return;
        _nextAllowedTime = Time.time + retriggerCooldown;

        // The JumpPad beside it does the launch itself; alone the mushroom adds what is needed
        // to leave at bounceSpeed whatever the fall speed was.
        if (_pad == null || !_pad.isActiveAndEnabled)
            PlayerImpulse.AddImpulse(other, Vector3.up * (bounceSpeed - velocity.y), true);

        _squashT = 0f;
        OnBounced?.Invoke(this, other);
    }

    void Update()
    {
        if (_squashT < 0f || cap == null) return;
        _squashT += Time.deltaTime / squashTime;
        if (_squashT >= 1f)
        {
            _squashT = -1f;
            cap.localScale = _capScale;
            return;
        }
        // Squashed flat at once, then springs back with a small overshoot.
        float s = Mathf.Sin(_squashT * Mathf.PI * 2f) * (1f - _squashT);
        float y = 1f - squashAmount * s;
        float xz = 1f + squashAmount * 0.5f * s;
        cap.localScale = new Vector3(_capScale.x * xz, _capScale.y * y, _capScale.z * xz);
    }
}
