using System;
using UnityEngine;

/// <summary>
/// The king mushroom: a racer standing on it arms it, and after <see cref="delay"/> seconds it
/// launches them high. Stepping off before then cancels the charge. OnCharge and OnLaunch tell
/// the sound and effects listeners.
/// </summary>
[DisallowMultipleComponent]
public class MushroomKingLauncher : MonoBehaviour
{
    public static event Action<MushroomKingLauncher, PlayerController> OnCharge;
    public static event Action<MushroomKingLauncher, PlayerController> OnLaunch;

    [Tooltip("Seconds a racer has to stay on the cap before the launch.")]
    [Min(0f)] public float delay = 1f;
    [Tooltip("Upward speed of the launch.")]
    [Min(0f)] public float launchSpeed = 24f;
    [Tooltip("Seconds after a launch before it can arm again.")]
    [Min(0f)] public float cooldown = 1f;

    PlayerController _rider;
    float _launchAt = -1f;
    float _readyAt;

    void OnTriggerEnter(Collider other) => TryArm(other);
    void OnTriggerStay(Collider other) => TryArm(other);

    void OnTriggerExit(Collider other)
    {
        if (_rider != null && PlayerImpulse.TryGet(other, out var pc) && pc == _rider)
        {
            _rider = null;
            _launchAt = -1f;
        }
    }

    void TryArm(Collider other)
    {
        if (_rider != null || Time.time < _readyAt) return;
        if (!PlayerImpulse.TryGet(other, out var pc) || pc.IsRidingMover) return;
        _rider = pc;
        _launchAt = Time.time + delay;
        OnCharge?.Invoke(this, pc);
    }

    void Update()
    {
        if (_rider == null || _launchAt < 0f || Time.time < _launchAt) return;
        var pc = _rider;
        _rider = null;
        _launchAt = -1f;
        _readyAt = Time.time + cooldown;
        pc.LaunchWithVelocity(Vector3.up * launchSpeed);
        OnLaunch?.Invoke(this, pc);
    }

    void OnDisable()
    {
        _rider = null;
        _launchAt = -1f;
    }
}
