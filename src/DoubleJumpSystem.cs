using UnityEngine;

// Per-player timed double jump. Attach to the same GameObject as a CharacterController.
// PlayerController consults this for the second mid-air jump.
[RequireComponent(typeof(CharacterController))]
public class DoubleJumpSystem : MonoBehaviour
{
    public static DoubleJumpSystem Instance; // most recently awoken or bound instance

    [Tooltip("Extra mid-air jumps available each time the player leaves the ground.")]
    public int airJumpsPerLeap = 1;

    CharacterController _cc;
    float _remaining;
    int _airCharges;

    public bool IsActive => _remaining > 0f;
    public float Remaining => Mathf.Max(0f, _remaining);

    void Awake()
    {
        _cc = GetComponent<CharacterController>();
        // The latest awakened instance always takes over Instance.
        Instance = this;
    }

    void OnEnable()
    {
        // Re-enabling only fills an empty slot and never steals it from another instance.
        if (Instance == null) Instance = this;
    }

    public void BindLocalInstance()
    {
        Instance = this;
    }

    public void Activate(float duration)
    {
        // Keeps the longer time rather than adding. For example, 4 s left plus a 10 s pickup
        // leaves 10 s.
        _remaining = Mathf.Max(_remaining, duration);
        // Refills air jumps immediately, so a pickup grabbed mid-air allows a jump right away.
        _airCharges = airJumpsPerLeap;
    }

    void Update()
    {
        if (_remaining > 0f) _remaining -= Time.deltaTime;

        // Charges are refilled every grounded frame, giving airJumpsPerLeap per leap.
        if (_cc != null && _cc.isGrounded) _airCharges = airJumpsPerLeap;
    }

    // Called by PlayerController while airborne; true = consume one mid-air jump.
    public bool ConsumeAirJump()
    {
        if (_remaining <= 0f) return false;
        if (_airCharges <= 0) return false;
        _airCharges--;
        return true;
    }
}
