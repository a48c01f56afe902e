using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;

public class VirtualJoystickPlayerInput : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [SerializeField] private PlayerInput    playerInput;
    [SerializeField] private RectTransform  knob;
    [Tooltip("How far (in pixels) the knob can move from center.")]
    [SerializeField] private float movementRange = 75f;
    [Range(0, 1)]
    [SerializeField] private float deadZone = 0.1f;

    public Vector2 Value { get; private set; }

    private RectTransform  baseRect;
    private Vector2 knobStartPos;

    // Synthetic Gamepad feeding PlayerInputController's `move` action
    private Gamepad virtualGamepad;

    private void Awake()
    {
        baseRect = (RectTransform)transform;
        if (knob != null)
            knobStartPos = knob.anchoredPosition;
    }

    private void OnEnable()
    {
        // Fresh synthetic device on each enable, paired with the current player
        virtualGamepad = InputSystem.AddDevice<Gamepad>("OnScreenJoystickGamepad");
        PairWithPlayer();
    }

    private void OnDisable()
    {
        // Zeroing before removal makes the player stop rather than keep the last stick value.
        Send(Vector2.zero);
        if (virtualGamepad != null)
        {
            InputSystem.RemoveDevice(virtualGamepad);
            virtualGamepad = null;
        }
    }

    // Optional override: point this at a PlayerInput living on a spawned player
    // prefab instead of the default scene one assigned in the Inspector
    public void SetPlayerInput(PlayerInput input)
    {
        playerInput = input;
        PairWithPlayer();
    }

    private void PairWithPlayer()
    {
        if (playerInput == null || virtualGamepad == null) return;

        InputUser.PerformPairingWithDevice(virtualGamepad, playerInput.user);

        // If the actions asset has no Gamepad-eligible scheme, the synthetic
        // device is ignored. Warn instead of silently failing.
        if (!string.IsNullOrEmpty(playerInput.currentControlScheme))
        {
            foreach (var scheme in playerInput.actions.controlSchemes)
            {
                if (!scheme.SupportsDevice(virtualGamepad)) continue;
                try
                {
                    // Switches to the first scheme that accepts a gamepad and stops there, whether
                    // or not the switch throws.
                    playerInput.SwitchCurrentControlScheme(scheme.name, virtualGamepad);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"{name}: Could not switch control scheme: {e.Message}", this);
                }
                return;
            }

            Debug.LogWarning(
                $"{name}: No control scheme in '{playerInput.actions.name}' supports a Gamepad. " +
                "Add Gamepad to your mobile/touch scheme (optional device is fine), or remove control schemes entirely.",
                this);
        }
    }

    public void OnPointerDown(PointerEventData eventData) => HandleInput(eventData);
    public void OnDrag(PointerEventData eventData)        => HandleInput(eventData);

    public void OnPointerUp(PointerEventData eventData)
    {
        if (knob != null)
            knob.anchoredPosition = knobStartPos;
        Send(Vector2.zero);
    }

    private void HandleInput(PointerEventData eventData)
    {
        // Local point relative to the base rect's pivot, so the offset is measured from the
        // joystick centre.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            baseRect, eventData.position, eventData.pressEventCamera, out Vector2 delta);

        Vector2 clamped = Vector2.ClampMagnitude(delta, movementRange);

        if (knob != null)
            knob.anchoredPosition = knobStartPos + clamped;

        // Maps the knob offset to a range of 0 to 1, e.g. 37.5 pixels with a range of 75 gives a
        // magnitude of 0.5.
        Vector2 normalized = clamped / movementRange;
        // Deadzone applies to the whole vector, so small drags in any direction send zero.
        if (normalized.magnitude < deadZone)
            normalized = Vector2.zero;

        Send(normalized);

    }

    private void Send(Vector2 value)
    {
        Value = value;

        if (virtualGamepad == null) return;

        // Queued (not immediate) so events land in the normal input update pass
        // just before PlayerInputController reads the action each frame
        InputSystem.QueueDeltaStateEvent(virtualGamepad.leftStick, value);
    }
}
