using Mirror;
using UnityEngine;

/// <summary>
/// Single-player bounce/launch pad.
///
/// Put this component (plus a Collider, and optionally a Rigidbody) on the
/// spring/bouncer object. When the player lands on it, the pad sets the player's
/// upward velocity to a configured MULTIPLIER of a normal jump, relative to
/// baseJumpSpeed:
///
///     launchSpeed = baseJumpSpeed * Sqrt(jumpHeightMultiplier)
///
/// With a multiplier of 3 the player is launched 3x higher than a normal jump;
/// 0.5 is half height; 1 is a normal jump.
///
/// How to wire it:
///   1. Select your bouncer object in the scene.
///   2. Make sure the object has a Collider, and CHECK "Is Trigger" on that
///      collider. A trigger-collider pad does not fight the player's grounding:
///      the bounce fires while the player is inside it, and the player launches
///      upward out of it.
///   3. Add this JumpPad component to that same object. Set Jump Height
///      Multiplier (default 3) in the Inspector.
///
/// Optional: put the script on its own trigger child you size independently.
/// By default anything that has a PlayerController bounces; check Require Player
/// Tag to bounce only objects tagged with Player Tag.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class JumpPad : MonoBehaviour
{
    [Header("Bounce Strength")]
    [Tooltip("How many times higher than a NORMAL jump. 3 = three times the normal jump height.")]
    [Min(0f)] public float jumpHeightMultiplier = 3f;
    [Tooltip("If ON, the multiplier below scales raw launch SPEED instead of height (speed x3 is roughly height x9). Leave OFF to think in terms of height.")]
    public bool scaleSpeedInsteadOfHeight = false;
    [Min(0f)] public float speedMultiplier = 3f;

    [Tooltip("The player's normal jump speed, used as the baseline (player jumpSpeed is 8 by default). Match it so 'x3 height' is relative to a real jump.")]
    [Min(0f)] public float baseJumpSpeed = 8f;

    [Header("Triggering")]
    [Tooltip("Require the object to be tagged with the Player Tag below. Off = anything carrying a PlayerController bounces.")]
    public bool requirePlayerTag = false;
    public string playerTag = "Player";
    [Tooltip("Only bounce when the player is not already rising (i.e. actually landing on the pad).")]
    public bool onlyWhenLanding = false;
    [Tooltip("Seconds before the same pad can bounce again. Prevents double-firing while the player is still inside the trigger.")]
    [Min(0f)] public float retriggerCooldown = 0.25f;

    float _nextAllowedTime;
    bool _isMushroom;

    void Reset()
    {
        // Default to a trigger pad: the pad stays out of the player's grounding entirely.
        var c = GetComponent<Collider>();
        if (c != null) c.isTrigger = true;
    }

    void Awake()
    {
        _isMushroom = GetComponent<MushroomJumperBounce>() != null;
        var c = GetComponent<Collider>();
        if (c != null && !c.isTrigger)
            Debug.LogWarning($"[JumpPad] The Collider on '{name}' is not set to Is Trigger. The pad needs a trigger collider to detect the player landing on it.", this);
    }

    void OnTriggerEnter(Collider other) => TryBounce(other);
    void OnTriggerStay(Collider other) => TryBounce(other);

    void TryBounce(Collider other)
    {
        // The cooldown guards the stay callback, which would otherwise re-fire every physics step.
        if (Time.time < _nextAllowedTime) return;
        if (requirePlayerTag && !other.CompareTag(playerTag)) return;
        if (!PlayerImpulse.TryGetVelocity(other, out var velocity)) return;
        // Skips any player riding a mover, since KCC's carrying would fight the launch.
        if (PlayerImpulse.TryGet(other, out var player) && player.IsRidingMover) return;   // don't bounce a player riding a platform
        if (onlyWhenLanding && velocity.y > 0.1f) return;

        // The launch speed we want the player to have.
        float desiredSpeed = scaleSpeedInsteadOfHeight
            ? baseJumpSpeed * Mathf.Max(0f, speedMultiplier)
            : baseJumpSpeed * Mathf.Sqrt(Mathf.Max(0f, jumpHeightMultiplier));

        // Set before the impulse, so the cooldown runs from the moment of the launch.
        _nextAllowedTime = Time.time + retriggerCooldown;

        // Adds only the difference, so the upward speed ends at desiredSpeed whatever the fall
        // speed was: at −6 m/s with a target of 13.9, the impulse is 19.9.
        float needed = desiredSpeed - velocity.y;
        PlayerImpulse.AddImpulse(other, Vector3.up * needed, true);

        // Pad boing (not for the mushroom jumper: it plays its own).
        if (!_isMushroom)
        {
            // pComp may stay unset if no player component is found; PlayFor receives it as is.
            PlayerImpulse.TryGet(other, out var pComp);
            TELVOVIO.Audio.GameplayAudio.PlayFor(pComp, "jump_pad", transform.position);
        }
    }
}
