using System;
using UnityEngine;

/// <summary>
/// A bouncy mushroom. A racer touching its trigger is thrown up by the JumpPad on the same
/// object, and <see cref="OnBounced"/> tells the sound and effects listeners.
/// </summary>
[DisallowMultipleComponent]
public class MushroomJumperBounce : MonoBehaviour
{
    public static event Action<MushroomJumperBounce, Collider> OnBounced;

    [Tooltip("Seconds before the same mushroom bounces again.")]
    [Min(0f)] public float retriggerCooldown = 0.25f;

    float _nextAllowedTime;

    void OnTriggerEnter(Collider other) => TryBounce(other);
    void OnTriggerStay(Collider other) => TryBounce(other);

    void TryBounce(Collider other)
    {
        if (Time.time < _nextAllowedTime) return;
        if (!PlayerImpulse.TryGet(other, out var player) || player.IsRidingMover) return;
        _nextAllowedTime = Time.time + retriggerCooldown;
        OnBounced?.Invoke(this, other);
    }
}
