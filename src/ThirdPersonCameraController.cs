using System.Collections.Generic;
using Unity.Cinemachine;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

public class ThirdPersonCameraController : MonoBehaviour
{
    // ── Shared zoom settings ──────────────────────────────────────────

    [Header("Zoom — Shared")]
    [SerializeField] private float zoomLerpSpeed  =   10f;
    [SerializeField] private float minDistance     =    3f;
    [SerializeField] private float maxDistance     =   15f;

    // ── Single-input zoom ─────────────────────────────────────────────

    [Header("Zoom — Mouse / Gamepad")]
    [SerializeField] private float zoomSpeed       =    2f;
    [SerializeField] private float gamepadZoomSpeed =   8f;

    // ── Touch zoom ────────────────────────────────────────────────────

    [Header("Touch — Pinch Zoom")]
    [Tooltip("World units of zoom per pixel of pinch spread")]
    [SerializeField] private float pinchZoomSpeed           = 0.02f;

    // ── Touch orbit ───────────────────────────────────────────────────

    [Header("Touch — Orbit")]
    [Tooltip("Degrees of yaw per pixel of horizontal drag")]
    [SerializeField] private float touchOrbitSensitivityX   =  0.2f;
    [Tooltip("Degrees (or axis units) of pitch per pixel of vertical drag")]
    [SerializeField] private float touchOrbitSensitivityY   = 0.15f;
    [SerializeField] private bool  invertTouchY             = false;

    // ── Mouse / Gamepad look ──────────────────────────────────────────

    [Header("Look — Mouse")]
    [Tooltip("Multiplier on the axis controller's inspector gains when the mouse is driving Look")]
    [SerializeField] private float mouseLookSensitivity     = 1f;
    [SerializeField] private bool  invertMouseY             = false;

    [Header("Look — Gamepad")]
    [Tooltip("Multiplier on the axis controller's inspector gains when a gamepad is driving Look")]
    [SerializeField] private float gamepadLookSensitivity   = 1f;
    [SerializeField] private bool  invertGamepadY           = false;

    // ── Up-look hitch prevention ──────────────────────────────────────

    [Header("Look — Up Pull-In")]
    [Tooltip("Pull the camera closer to the player as the view pitches upward, so the orbit " +
             "camera doesn't dip below the ground surface.")]
    [SerializeField] private bool  enableLookUpPullIn       = true;
    [Tooltip("Vertical axis angle (degrees) at and above which no pull-in is applied. " +
             "Below this, the camera starts pulling in.")]
    [SerializeField] private float pullInStartAngle;
    [Tooltip("How far (world units) the camera may drop below the follow target while " +
             "looking up. The radius is capped so the camera's downward drop never " +
             "exceeds this — correct at every pitch angle AND every zoom level. Lower " +
             "it if the camera still clips ground; raise it to let the camera sit " +
             "further back on up-look.")]
    [SerializeField] private float lookUpGroundClearance    =  1f;
    [Tooltip("Closest the pull-in may bring the camera (world units), so it never " +
             "jams into the player at steep up-look.")]
    [SerializeField] private float minPullInRadius          = 1.2f;
    [Tooltip("Layers counted as ground by the pull-in's open-air probe. When nothing " +
             "on these layers is under the camera's un-clamped position (a rising lift, " +
             "rooftops), the pull-in is skipped entirely - there is nothing to clip " +
             "against.")]
    [SerializeField] private LayerMask pullInGroundLayers   = ~(1 << 2);
    [Tooltip("Units/second the pull-in radius may change. Smooths the open-air " +
             "probe's hit/miss transitions so the camera never snaps in or out.")]
    [SerializeField] private float pullInSmoothing          = 8f;

    [Header("Ride Damping")]
    [Tooltip("While the character stands on a moving platform (lift, drone, crane), " +
             "position damping blends to zero so fast platform travel cannot outrun " +
             "the camera - the player was literally flying INTO the horizontally-damped " +
             "camera on diagonal lifts. Blends back on solid ground.")]
    [SerializeField] private float rideDampingBlendSpeed    = 8f;
    [Tooltip("The camera's normal follow damping. Authored here so a ride " +
             "(which zeroes damping) can never be mistaken for the baseline.")]
    [SerializeField] private Vector3 basePositionDamping    = Vector3.one;
    [Tooltip("Speed (m/s) above which damping also drops to zero until the " +
             "player lands: big launches and long falls outrun a damped camera the " +
             "way lifts do. Jump pads (~20 m/s) and lifts stay under it.")]
    [SerializeField] private float fastFlightSpeed          = 35f;

    // ── Internal state ────────────────────────────────────────────────

    private Vector3                       _baseDamping;
    private bool                          _fastFlight;
    private float                         _pullInApplied = -1f; // open-air smoothing state
    private PlayerInputActions            _controls;
    private CinemachineCamera             _camera;
    private CinemachineOrbitalFollow      _orbitalFollow;
    private CinemachineInputAxisController _axisController;
    private Vector2                       _scrollDelta;
    private float                         _targetZoom;
    private float                         _currentZoom;

    // Touch orbit — tracks which fingers/touches started over the play area
    // so joystick touches don't also drive the camera
    private readonly HashSet<int>          _cameraFingers     = new HashSet<int>();
    private readonly List<Touch> _frameCameraTouches = new List<Touch>(4);

    // Cached readers on the axis controller (Look Orbit X/Y) so a per-frame
    // gain tweak doesn't have to search the controller array every frame.
    private CinemachineInputAxisController.Reader _lookXReader;
    private CinemachineInputAxisController.Reader _lookYReader;
    private float _baseLookGainX;
    private float _baseLookGainY;

    // Pinch tracking
    private bool  _isPinching;
    private float _previousPinchDistance;

    // ── Public API ────────────────────────────────────────────────────

    public static ThirdPersonCameraController Active { get; private set; }

    /// Yaw of the camera's flat heading (world degrees, 0 = +Z) — movement
    /// scripts read this so camera-relative controls don't depend on
    /// OrbitalFollow's private axis state.
    public float ViewYaw
    {
        get
        {
            Vector3 f = transform.forward;
            return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
        }
    }

    /// Snap the orbit's horizontal axis by the given degrees (wrap-around
    /// fallout zone lands behind the player, not wherever they drifted).
    public void TurnOrbit(float degrees)
    {
        if (_orbitalFollow == null) return;
        _orbitalFollow.HorizontalAxis.Value =
            _orbitalFollow.HorizontalAxis.ClampValue(
                _orbitalFollow.HorizontalAxis.Value + degrees);
    }

    // ── Lifecycle ─────────────────────────────────────────────────────

    private void OnEnable()
    {
        Active = this;
        EnhancedTouchSupport.Enable();
        _controls?.Enable();
    }

    private void OnDisable()
    {
        if (Active == this) Active = null;
        // Leave nothing mutated for whatever camera behavior comes later.
        if (_orbitalFollow != null)
        {
            var settings = _orbitalFollow.TrackerSettings;
            // TrackerSettings is a struct, so it is copied out, changed and written back;
            // assigning the field alone would not take effect.
            settings.PositionDamping = basePositionDamping;
            _orbitalFollow.TrackerSettings = settings;
        }
        EnhancedTouchSupport.Disable();
        _controls?.Disable();
    }

    private void Start()
    {
        _controls = new PlayerInputActions();
        _controls.Enable();
        _controls.CameraControls.MouseZoom.performed += HandleMouseScroll;

        _camera         = GetComponent<CinemachineCamera>();
        _orbitalFollow  = _camera.GetComponent<CinemachineOrbitalFollow>();
        _axisController = _camera.GetComponent<CinemachineInputAxisController>();

        // Both zoom values start at the authored radius so the first lerp does not sweep the
        // camera in or out.
        _targetZoom  = _currentZoom = _orbitalFollow.Radius;

        // Damping returns to the inspector value rather than whatever TrackerSettings holds now,
        // which a ride may already have zeroed.
        _baseDamping = basePositionDamping;

        _pullInApplied = -1f; // snap on the first frame instead of easing
        CacheLookReaders();

        // On mobile the InputAxisController is disabled — touch drag handles
        // orbiting instead.
        if (Application.isMobilePlatform)
        {
            if (_axisController != null)
                _axisController.enabled = false;
        }
        else
        {
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    private void OnDestroy()
    {
        if (_controls == null) return;
        _controls.CameraControls.MouseZoom.performed -= HandleMouseScroll;
        _controls.Dispose();
    }

    private void HandleMouseScroll(InputAction.CallbackContext context)
    {
        _scrollDelta = context.ReadValue<Vector2>();
    }

    // ── Update ────────────────────────────────────────────────────────

    private void Update()
    {
        UpdateLookSensitivity();
        HandleMouseAndGamepadZoom();
        HandleTouches();
        _currentZoom = Mathf.Lerp(_currentZoom, _targetZoom, zoomLerpSpeed * Time.deltaTime);
        _orbitalFollow.Radius = ApplyLookUpPullIn(_currentZoom);
        UpdateRideDamping();
    }

    // Eases the pull-in toward its target (see ComputePullInTarget) at a
    // bounded speed.
    private float ApplyLookUpPullIn(float radius)
    {
        float target = ComputePullInTarget(radius);

        // Open-air smoothing: the probe below flips true/false as the camera
        // crosses ground in open terrain, which used to snap the radius.
        // Bounded easing absorbs that.
        if (_pullInApplied < 0f) _pullInApplied = target; // first frame: snap
        _pullInApplied = Mathf.MoveTowards(
            _pullInApplied, target, pullInSmoothing * Time.deltaTime);
        return _pullInApplied;
    }

    private float ComputePullInTarget(float radius)
    {
        if (!enableLookUpPullIn || _orbitalFollow == null) return radius;

        float pitch = _orbitalFollow.VerticalAxis.Value;
        if (pitch >= pullInStartAngle) return radius;

        // Sine of how far the view sits below the start angle, e.g. 30 degrees under it gives 0.5,
        // so a radius of 10 drops 5 units.
        float raise = Mathf.Sin((pullInStartAngle - pitch) * Mathf.Deg2Rad);
        // Near-zero raise would make the cap below divide into a huge radius, so it is treated as
        // no pull-in.
        if (raise <= 0.0001f) return radius;

        // Open-air gate: look up UNDER a rising lift or a roof and the full
        // terrain pull-in evicts the camera from a perfectly open sky. The
        // probe answers one question: is anything ground-side under the
        // camera's not-yet-clamped position? Nothing there = nothing to clip
        // against.
        Transform target = _camera != null ? _camera.Follow : null;
        if (target != null)
        {
            Vector3 toCam = transform.position - target.position;
            if (toCam.sqrMagnitude > 0.0001f)
            {
                Vector3 unclamped = target.position + toCam.normalized * radius;
                // Starts the ray clearance above the camera's expected drop and reaches clearance
                // below it, so ground just under the camera still counts as a hit.
                float probe = radius * raise + lookUpGroundClearance;
                if (!Physics.Raycast(unclamped + Vector3.up * probe, Vector3.down,
                        probe + lookUpGroundClearance, pullInGroundLayers,
                        QueryTriggerInteraction.Ignore))
                {
                    return radius; // open air: leave the flight height intact
                }
            }
        }

        // Cap the radius so the camera's DOWNWARD drop on up-look is a
        // constant world height at any zoom:
        //
        //     radius * sin(pitch angle above level)  ≤  clearance
        //
        // Floored at minPullInRadius so the camera never jams into the player.
        float capRadius = lookUpGroundClearance / raise;
        // The floor is itself limited by radius, so a zoom closer than minPullInRadius is never
        // pushed outward.
        return Mathf.Max(Mathf.Min(radius, capRadius), Mathf.Min(minPullInRadius, radius));
    }

    // Position damping is an anti-jitter affordance for normal play, but on a
    // fast platform the tracker trails the player. Zero damping while riding,
    // blend back when grounded, with a fastFlightSpeed override so fast
    // launches and falls drop damping as well.
    private void UpdateRideDamping()
    {
        if (_orbitalFollow == null) return;

        PlayerController player = PlayerController.Local;
        if (player == null)
        {
            _fastFlight = false;
        }
        else if (player.CurrentVelocity.sqrMagnitude > fastFlightSpeed * fastFlightSpeed)
        {
            _fastFlight = true;
        }
        else if (player.IsGrounded)
        {
            _fastFlight = false;
        }

        bool flying = player != null && (player.IsRidingMover || _fastFlight);
        Vector3 target = flying ? Vector3.zero : _baseDamping;
        TrackerSettings settings = _orbitalFollow.TrackerSettings;
        // Skipping the write when already at target keeps the settings untouched in the steady
        // state.
        if (settings.PositionDamping == target) return;

        settings.PositionDamping = Vector3.MoveTowards(
            settings.PositionDamping, target,
            rideDampingBlendSpeed * Time.deltaTime);
        _orbitalFollow.TrackerSettings = settings;
    }

    // ── Look sensitivity ──────────────────────────────────────────────

    private void CacheLookReaders()
    {
        if (_axisController == null) return;

        foreach (var c in _axisController.Controllers)
        {
            switch (c.Name)
            {
                case "Look Orbit X":
                    _lookXReader = c.Input;
                    _baseLookGainX = c.Input.Gain;
                    break;
                case "Look Orbit Y":
                    _lookYReader = c.Input;
                    _baseLookGainY = c.Input.Gain;
                    break;
            }
        }

        if (_lookXReader == null && _lookYReader == null)
            Debug.LogWarning("ThirdPersonCameraController: no 'Look Orbit X/Y' controllers found on the CinemachineInputAxisController — per-device look sensitivity is inactive.", this);
    }

    // Scales the axis controller's inspector gains by a per-device multiplier.
    // Swaps instantly when the active Look device changes (mouse vs pad).
    private void UpdateLookSensitivity()
    {
        // Either reader serves to find the active device, since both axes are bound to the same
        // Look action.
        var reader = _lookXReader ?? _lookYReader;
        if (reader?.InputAction == null) return;

        var activeDevice = reader.InputAction.action?.activeControl?.device;
        if (activeDevice == null) return;

        bool isGamepad = activeDevice is Gamepad;

        float sensitivity = isGamepad ? gamepadLookSensitivity : mouseLookSensitivity;
        // The global camera scale multiplies on top of the per-device multiplier; the cached base
        // gains keep repeated frames from compounding.
        sensitivity *= GameSettings.CameraSensitivityScale;
        bool invertY      = isGamepad ? invertGamepadY : invertMouseY;

        if (_lookXReader != null) _lookXReader.Gain = _baseLookGainX * sensitivity;
        // A negative gain flips the vertical look direction without touching the input bindings.
        if (_lookYReader != null) _lookYReader.Gain = _baseLookGainY * sensitivity * (invertY ? -1f : 1f);
    }

    // ── Mouse / Gamepad zoom ──────────────────────────────────────────

    private void HandleMouseAndGamepadZoom()
    {
        if (_scrollDelta.y != 0f)
        {
            // Scroll up shrinks the distance, so positive y zooms in; the result stays within
            // minDistance and maxDistance.
            _targetZoom = Mathf.Clamp(_targetZoom - _scrollDelta.y * zoomSpeed, minDistance, maxDistance);
            // Scroll arrives as discrete events, so it is consumed once instead of being reapplied
            // every frame.
            _scrollDelta = Vector2.zero;
        }

        float gamepadZoom = _controls.CameraControls.GamepadZoom.ReadValue<float>();
        if (gamepadZoom != 0f)
            _targetZoom = Mathf.Clamp(_targetZoom - gamepadZoom * gamepadZoomSpeed * Time.deltaTime, minDistance, maxDistance);
    }

    // ── Touch zoom + orbit ────────────────────────────────────────────
    //
    // Track any finger that begins outside the UI. Use the active finger set
    // to separate two simultaneous touches into "pinch zoom" territory.
    // Single-finger drags are handled as orbit.

    private void HandleTouches()
    {
        _frameCameraTouches.Clear();

        foreach (var touch in Touch.activeTouches)
        {
            switch (touch.phase)
            {
                case UnityEngine.InputSystem.TouchPhase.Began:
                    // Touches that begin over UI (joystick, buttons) never drive the camera
                    if (!IsOverUI(touch.screenPosition))
                        _cameraFingers.Add(touch.finger.index);
                    if (_cameraFingers.Contains(touch.finger.index))
                        _frameCameraTouches.Add(touch);
                    break;
                case UnityEngine.InputSystem.TouchPhase.Ended:
                case UnityEngine.InputSystem.TouchPhase.Canceled:
                    // Freeing the index lets the Input System reuse it for a later finger without
                    // it inheriting camera ownership.
                    _cameraFingers.Remove(touch.finger.index);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
                case UnityEngine.InputSystem.TouchPhase.Stationary:
                case UnityEngine.InputSystem.TouchPhase.Moved:
                case UnityEngine.InputSystem.TouchPhase.None:
                    if (_cameraFingers.Contains(touch.finger.index))
                        _frameCameraTouches.Add(touch);
                    break;
            }
        }

        if (_frameCameraTouches.Count >= 2)
        {
            // Only the first two camera-owned touches are used; any further fingers are ignored.
            HandlePinch(_frameCameraTouches[0], _frameCameraTouches[1]);
        }
        else
        {
            // Resetting here makes the next pinch start fresh, so the jump in finger spread
            // between gestures is not read as zoom.
            _isPinching = false;
            if (_frameCameraTouches.Count == 1)
                HandleTouchOrbit(_frameCameraTouches[0]);
        }
    }

    private void HandlePinch(Touch a, Touch b)
    {
        float distance = Vector2.Distance(a.screenPosition, b.screenPosition);

        // The first pinch frame only records the spread, because there is no earlier distance to
        // compare with.
        if (_isPinching)
        {
            float delta = distance - _previousPinchDistance;
            // Spreading fingers apart shrinks the distance; at 0.02 per pixel, a 100-pixel spread
            // zooms in 2 units.
            _targetZoom = Mathf.Clamp(_targetZoom - delta * pinchZoomSpeed, minDistance, maxDistance);
        }

        _isPinching             = true;
        _previousPinchDistance  = distance;
    }

    private void HandleTouchOrbit(Touch touch)
    {
        Vector2 delta = touch.delta;
        if (delta == Vector2.zero) return;

        // The global camera sensitivity scale, shared with mouse and gamepad look.
        float sensitivityScale = GameSettings.CameraSensitivityScale;

        // Horizontal — wraps around, no limit
        _orbitalFollow.HorizontalAxis.Value =
            _orbitalFollow.HorizontalAxis.ClampValue(
                _orbitalFollow.HorizontalAxis.Value + delta.x * touchOrbitSensitivityX * sensitivityScale);

        // Vertical — respect existing axis limits
        float invertSign = invertTouchY ? 1f : -1f;
        _orbitalFollow.VerticalAxis.Value =
            _orbitalFollow.VerticalAxis.ClampValue(
                _orbitalFollow.VerticalAxis.Value + delta.y * touchOrbitSensitivityY * sensitivityScale * invertSign);
    }

    private static bool IsOverUI(Vector2 screenPosition)
    {
        if (EventSystem.current == null) return false;
        var pointerData = new PointerEventData(EventSystem.current) { position = screenPosition };
        // The shared static list avoids a per-call allocation but makes this method non-reentrant.
        UiRaycastResults.Clear();
        EventSystem.current.RaycastAll(pointerData, UiRaycastResults);
        return UiRaycastResults.Count > 0;
    }

    private static readonly List<RaycastResult> UiRaycastResults = new List<RaycastResult>(8);
}
