using Mirror;
using UnityEngine;

/// <summary>
/// Runner-against-runner shoving. A grounded runner walking into another one slows to a steady
/// strain, turns to face them and hands them part of its speed; the shoved runner's owner adds
/// that speed to its grounded velocity until it fades. The shove travels owner → server → the
/// shoved runner's owner; offline (practice with local runners) it is handed over directly.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerController))]
public class PlayerPushSync : NetworkBehaviour
{
    [Tooltip("Centre-to-centre distance at which two runners touch (m).")]
    [SerializeField] private float contactDistance = 0.9f;
    [Tooltip("Half-angle of the cone ahead of the runner's motion in which another runner is pushed (deg).")]
    [SerializeField] private float pushCone = 50f;
    [Tooltip("Slowest walk that counts as pushing (m/s).")]
    [SerializeField] private float minPushSpeed = 0.5f;
    [Tooltip("Fraction of its speed a pushing runner keeps.")]
    [Range(0f, 1f)][SerializeField] private float pushSpeedFactor = 0.55f;
    [Tooltip("Fraction of the pusher's speed handed to the pushed runner.")]
    [Range(0f, 1.5f)][SerializeField] private float transfer = 0.9f;
    [Tooltip("How fast a received shove fades (m/s²).")]
    [SerializeField] private float shoveDecel = 8f;
    [Tooltip("Turn rate while pushing (deg/s).")]
    [SerializeField] private float faceTurnRate = 540f;
    [Tooltip("Seconds between shoves sent to the same runner.")]
    [SerializeField] private float sendInterval = 0.1f;
    [Tooltip("Seconds a push keeps owning the facing after contact is lost.")]
    [SerializeField] private float pushHold = 0.15f;

    private Vector3 _shove;          // received, planar
    private Vector3 _facing;
    private float _pushingUntil = -1f;
    private float _nextSendTime;
    private PlayerController _controller;

    public float FaceTurnRate => faceTurnRate;

    private static bool Online => NetworkClient.active || NetworkServer.active;

    private void Awake() => _controller = GetComponent<PlayerController>();

    /// <summary>
    /// Grounded velocity pass: adds a received shove, and when walking into another runner slows
    /// to the push speed and shoves them.
    /// </summary>
    public void ApplyGroundVelocity(ref Vector3 velocity, Vector3 groundNormal)
    {
        float dt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : Time.deltaTime;

        if (_shove.sqrMagnitude > 0.0001f)
        {
            velocity += Vector3.ProjectOnPlane(_shove, groundNormal);
            _shove = Vector3.MoveTowards(_shove, Vector3.zero, shoveDecel * dt);
        }

        Vector3 planar = Vector3.ProjectOnPlane(velocity, Vector3.up);
        float speed = planar.magnitude;
        if (speed < minPushSpeed) return;

        PlayerPushSync target = FindPushTarget(planar / speed);
        if (target == null) return;

        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0f;
        _facing = toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : planar / speed;
        _pushingUntil = Time.time + pushHold;

        velocity *= pushSpeedFactor;
        if (Time.time < _nextSendTime) return;
        _nextSendTime = Time.time + sendInterval;
        SendShove(target, _facing * (speed * pushSpeedFactor * transfer));
    }

    /// <summary>The direction a push in progress faces, toward the runner being pushed.</summary>
    public bool TryGetFacing(out Vector3 facing)
    {
        facing = _facing;
        return Time.time < _pushingUntil && _facing.sqrMagnitude > 0.0001f;
    }

    private PlayerPushSync FindPushTarget(Vector3 dir)
    {
        PlayerPushSync best = null;
        float bestDist = float.MaxValue;
        foreach (var other in FindObjectsByType<PlayerPushSync>(FindObjectsSortMode.None))
        {
            if (other == this || !other.isActiveAndEnabled) continue;
            Vector3 d = other.transform.position - transform.position;
            // Runners more than a body height apart vertically are on different floors.
            if (Mathf.Abs(d.y) > 1.2f) continue;
            d.y = 0f;
            float dist = d.magnitude;
            if (dist > contactDistance || dist < 0.0001f) continue;
            if (Vector3.Angle(dir, d) > pushCone) continue;
            if (dist < bestDist) { bestDist = dist; best = other; }
        }
        return best;
    }

    private void SendShove(PlayerPushSync target, Vector3 shove)
    {
        if (!Online)
        {
            target.ReceiveShove(shove);
            return;
        }
        if (!isOwned || target.netIdentity == null) return;
        CmdShove(target.netIdentity, shove);
    }

    [Command]
    private void CmdShove(NetworkIdentity targetIdentity, Vector3 shove)
    {
        if (targetIdentity == null) return;
        var target = targetIdentity.GetComponent<PlayerPushSync>();
        if (target == null) return;
        // The server trusts no more than a sprint's worth of shove.
        shove = Vector3.ClampMagnitude(new Vector3(shove.x, 0f, shove.z), 12f);
        if (target.connectionToClient != null) target.TargetShove(target.connectionToClient, shove);
        else target.ReceiveShove(shove);
    }

    [TargetRpc]
    private void TargetShove(NetworkConnection conn, Vector3 shove) => ReceiveShove(shove);

    private void ReceiveShove(Vector3 shove)
    {
        // A frozen or script-held runner stays put.
        if (_controller != null && (_controller.IsFrozen || _controller.IsScripted)) return;
        // Shoves from several runners add up but never past the strongest single shove doubled.
        _shove = Vector3.ClampMagnitude(_shove + shove, Mathf.Max(shove.magnitude, _shove.magnitude) * 2f);
    }
}
