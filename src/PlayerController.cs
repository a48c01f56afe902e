using System;
using System.Collections;
using System.Collections.Generic;
using TELVOVIO.Audio;
using System.Reflection;
using KinematicCharacterController;
using Mirror;
using PrimeTween;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class PlayerController : MonoBehaviour, ICharacterController, IStamina
{
    public enum CharacterState
    {
        Default,
        WallClimbing,  // Wall-climb-specific state; falls back to Default
        LedgeHanging,  // Hanging at ledge height; forward grabs back out
        ClimbingOver,  // Mantling up over the ledge lip
        Dashing,       // Animation-driven dash; motion is the clip's root motion
        MushroomTraversal, // Landed on a pad: centering, 8-way choice, assisted jump
        Swimming       // Deep water: own animator, own controls, the physics turned off
    }

    private enum MushroomPhase
    {
        Centering,
        Choosing,
        Flying
    }

    private enum SwimPhase
    {
        Plunge,
        Rise,
        Swim
    }

    #region Variables
    private Animator _animator;
    private float _airborneDuration;

    #region Input
    [Header("Movement")]
    [Tooltip("At which Velocity (0-1) value player walk exist")]
    [Range(0f, 1f)][SerializeField] private float walkThreshold = 0.5f;
    [Tooltip("Damp time for the animator Velocity float — it chases the input/sprint target instead of snapping. One smoothing point, no tweens, so sprint and stick input can never fight.")]
    [Range(0.1f, 2f)][SerializeField] private float velocityDampTime = 0.15f;
    [Tooltip("Show the owner's silhouette through walls. Moves the body renderers to the LocalCharacterMesh layer, which the 'PlayerXRay' Render Objects features on Mobile_Renderer and PC_Renderer draw.")]
    [SerializeField] private bool xrayWhenOccluded = true;
    [SerializeField] private float idleVariationInterval = 5f;
    private float _idleBaseTime;
    private bool _idlePlayingVariation;
    private float _idleLastFrac = float.PositiveInfinity;

    #region Power-Up Durations
    [Header("Power-Up Durations (seconds)")]
    [Tooltip("How long Dash stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float dashDuration = 10f;
    [Tooltip("How long Sticky Gloves stay enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float stickyDuration = 10f;
    [Tooltip("How long the Invisibility Cloak stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float cloakDuration = 10f;
    [Tooltip("How long the Stamina Juice stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float juiceDuration = 10f;
    [Tooltip("How long Double Jump stays enabled once granted. 0 or less = never expires.")]
    [SerializeField] private float doubleJumpDuration = 10f;
    [Tooltip("How long the Smoke Bomb cloud hides the player once thrown. 0 or less = never expires.")]
    [SerializeField] private float smokeDuration = 6f;
    [Tooltip("The thrower's outline stays on this long after the Smoke Bomb ends, while the last of the cloud thins out (its particles live up to 3.4 s).")]
    [SerializeField] private float smokeXRayLinger = 3.4f;
    [Tooltip("How long the Freeze holds the nearest opponent once thrown (the HUD timer shows the same window).")]
    [SerializeField] private float freezeDuration = 10f;
    [Tooltip("Swap is instant; this only keeps the HUD 'used' bar up for a moment.")]
    [SerializeField] private float swapDuration = 2f;

    /// <summary>
    /// One timer per PowerUp value, indexed by the value cast to int.
    /// </summary>
    private readonly float[] _powerUpTimers = new float[Enum.GetValues(typeof(PowerUp)).Length];
    #endregion

    #region Frozen
    [Header("Frozen")]
    [Tooltip("Seconds before a freeze ends that the runner starts struggling against the ice (FreezeStruggle).")]
    [SerializeField] private float freezeStruggleSeconds = 1.2f;
    [Tooltip("Animator speed while struggling: a frantic tug, not the push's steady strain.")]
    [SerializeField] private float freezeStruggleSpeed = 1.4f;
    [SerializeField] private float freezeStruggleBlend = 0.15f;
    private float _frozenUntil;
    private bool _wasFrozen;
    private bool _strugglingFree;
    #endregion

    #region Knockback
    [Header("Knockback")]
    [Tooltip("How fast a knocked-back runner skids to a stop once they touch down inside the stagger (m/s²).")]
    [SerializeField] private float knockbackGroundDecel = 25f;
    [Tooltip("Cross-fade into the Knockback hit reaction, seconds.")]
    [SerializeField] private float knockbackBlend = 0.06f;
    private float _knockbackUntil;
    #endregion

    #region Cloak
    [Header("Cloak")]
    [Tooltip("Opacity the local player's own material drops to while cloaked. Remote players stop rendering them entirely instead.")]
    [Range(0f, 1f)][SerializeField] private float cloakOpacity = 0.5f;
    [Tooltip("Optional ghost material for the cloaked owner view. Empty = transparent clone of each body material (old behaviour).")]
    [SerializeField] private Material cloakMaterial;
    private Quaternion _rootMotionRotationDelta = Quaternion.identity;
    #endregion
    #region Gravity
    [Header("Gravity")]
    [SerializeField] private float _gravity = -25f;
    #endregion
    #region Jump
    [Header("Jump")]
    [SerializeField] private float jumpSpeed = 8f;
    [SerializeField] private float jumpBufferTime = 0.15f;
    [SerializeField] private float coyoteTime = 0.1f;
    [Tooltip("Extra mid-air jumps allowed while the Double Jump power-up is active")]
    [SerializeField] private int maxAirJumps = 1;
    [Tooltip("Upward speed of the mid-air jump. Leave at 0 to reuse the ground jump speed.")]
    [SerializeField] private float doubleJumpSpeed;
    private int _airJumpsUsed;

    private bool _jumpRequested;
    private float _timeSinceJumpRequested;
    private float _timeSinceLastAbleToJump;
    private bool _ungroundOnImpulse;
    private bool _launchedAirborne;
    private bool _holdLaunchMomentum;
    private const float LaunchJumpPoseMinUpSpeed = 2f;

    [Header("Charge Jump")]
    [Tooltip("Seconds of holding to reach full charge, at which point the max jump fires by itself.")]
    [SerializeField] private float jumpChargeTime = 0.35f;
    [Tooltip("Jump height on a tap, as a fraction of the height jumpSpeed reaches")]
    [SerializeField] private float minJumpHeightFrac = 0.4f;
    [Tooltip("Jump height at full charge, as a fraction of the height jumpSpeed reaches")]
    [SerializeField] private float maxJumpHeightFrac = 1.15f;
    [Tooltip("Seconds after touchdown that a held stick keeps the landing speed while the run animation blends back in")]
    [SerializeField] private float landCarryTime = 0.3f;
    [Tooltip("How hard the player brakes into the crouch, m/s². High enough to read as planting the feet; the run speed comes back as distance on launch.")]
    [SerializeField] private float chargeBrakeDecel = 120f;
    [Tooltip("Forward launch speed at full charge with the stick held, as a multiple of airMaxSpeed. A tap leaves at 1x.")]
    [SerializeField] private float maxChargeDistanceMult = 1.4f;
    private float _landCarrySpeed;
    private float _landCarryTimer;
    private bool _jumpHeld;
    private bool _isChargingJump;
    private float _jumpCharge;
    #endregion

    [Header("Air Control (arcade)")]
    [Tooltip("Speed the stick can BUILD UP TO on its own after a standing or walking take-off. This is NOT a ceiling: momentum the character arrives with (sprint jumps, pads, bounces) is always preserved and stays steerable. Keep it near the Run root-motion speed (~9.4) so stepping off a ledge neither lurches nor crawls.")]
    [SerializeField] private float airMaxSpeed = 9.5f;
    [Tooltip("How hard air velocity turns toward the stick, in m/s². This sets how fast you can redirect: reversal time = 2 x speed / this value. At 55 a 12.8 m/s sprint jump reverses in ~0.47s and turns 90° in ~0.33s, both inside a single 1s jump.")]
    [SerializeField] private float airControlAcceleration = 55f;
    [Tooltip("Drift bleed-off with NO stick input, applied only below airMaxSpeed. Low values keep the arcade arc when you let go mid-jump; anything above airMaxSpeed (sprint jumps, scripted launches) is never braked at all and flies its full distance.")]
    [SerializeField] private float airBrakeDeceleration = 3f;

    [Header("Boost (Dash power-up, controllable)")]
    [Tooltip("On: the Dash button toggles a steerable speed boost for as long as the power-up lasts. Off: the old scripted 5m burst.")]
    [SerializeField] private bool useControllableBoost = true;
    [Tooltip("Ground speed multiplier while boosting (the run animation's root motion is scaled by this).")]
    [SerializeField] private float boostMultiplier = 1.8f;
    [Tooltip("Air: the speed the stick can build on its own is multiplied by this while boosting.")]
    [SerializeField] private float boostAirMultiplier = 1.5f;
    [Tooltip("Seconds to ramp from normal speed to full boost, and back. Higher = gentler, easier for kids to steer.")]
    [SerializeField] private float boostRampTime = 0.35f;
    [Tooltip("Animation playback speed at full boost, so the run keeps up with the ground.")]
    [SerializeField] private float boostAnimSpeed = 1.25f;
    [Tooltip("Tap to start, tap to stop (recommended on touch). Off = boost only while the button is held.")]
    [SerializeField] private bool boostIsToggle = true;
    [Tooltip("Play the Power_Up animation (with the activation cinematic) when the boost is switched on.")]
    [SerializeField] private bool boostActivationAnimation = true;
    [Tooltip("How long the character holds still for the Power_Up animation before the boost engages.")]
    [SerializeField] private float boostActivationTime = 1.5f;
    private readonly List<InputAction> _boostSuspended = new List<InputAction>();
    private float _boostFactor = 1f;
    private bool _boostActivating;
    private bool _boostOn;
    #endregion

    [Header("Dash (legacy scripted burst)")]
    [Tooltip("How far the dash travels, in units, when the ground ahead is clear the whole way.")]
    [SerializeField] private float dashDistance = 5f;
    [Tooltip("How long the travel takes. Distance / this = dash speed, so 5 units in 0.3s is 16.7 m/s — comfortably faster than the ~12.8 m/s sprint, which is what makes a dash read as a burst rather than a run.")]
    [SerializeField] private float dashTravelTime = 0.3f;
    [Tooltip("Ground this far below the dash start still counts as safe footing, so stairs, kerbs and downward slopes do not cut the dash short. A drop deeper than this is treated as the edge of the platform.")]
    [SerializeField] private float dashMaxStepDown = 1.5f;
    [Tooltip("Extra clearance kept between the capsule's leading edge and the drop, on top of the capsule radius. Raise it if the character still ends up toeing the very lip.")]
    [SerializeField] private float dashEdgeMargin = 0.1f;
    [Tooltip("Minimum time between dashes.")]
    [SerializeField] private float dashCooldown = 0.4f;
    [Tooltip("Safety net: the dash state is released after this long no matter what the animator is doing. Only reached if the Dash clip somehow never finishes.")]
    [SerializeField] private float dashMaxHoldTime = 1f;

    private Vector3 _dashDir;
    private Vector3 _dashStartPos;
    private float _dashTargetDistance;
    private float _dashElapsed;
    private const float DashProbeStep = 0.2f;
    private const float DashProbeRise = 0.6f;
    private const float DashChainBlend = 0.06f;

    [Header("Ledge Grab")]
    [Tooltip("Height above the capsule base where the forward ledge ray is cast (hand height)")]
    [SerializeField] private float ledgeGrabHeight = 1.6f;
    [SerializeField] private float ledgeGrabDistance = 0.6f;
    [Tooltip("Grab reach for the non-forward sweep directions. Dropping or sliding off a platform carries the character away from its wall before the hands sink below the top, so the rescue grab needs longer arms than an aimed forward grab.")]
    [SerializeField] private float ledgeGrabAroundDistance = 0.9f;
    [Tooltip("How far above hand height to search downward for the ledge's top surface")]
    [SerializeField] private float ledgeTopSearchHeight = 0.6f;
    [Tooltip("Capsule base distance below the ledge top while hanging (hands at the ledge)")]
    [SerializeField] private float hangHeightBelowLedge = 1.55f;
    [SerializeField] private float hangDistanceFromWall = 0.35f;
    [Tooltip("How far inward past the edge the character is placed after climbing up")]
    [SerializeField] private float climbUpForwardOffset = 0.4f;
    [Tooltip("Only grab while falling, or rising slower than this")]
    [SerializeField] private float maxGrabAscendSpeed = 1f;
    [SerializeField] private float regrabCooldown = 0.4f;

    private bool _hasLedgeHangParam;
    private Vector3 _ledgeWallNormal;
    private Vector3 _ledgeTopPoint;
    private Collider _ledgeCollider;

    [Header("Ledge Shimmy")]
    [Tooltip("How far to the side the ledge is validated before allowing a shimmy step")]
    [SerializeField] private float shimmyProbeDistance = 0.35f;
    [SerializeField] private float shimmyInputThreshold = 0.2f;
    [Tooltip("Spring strength keeping the hang glued to the ledge (height + wall distance)")]
    [SerializeField] private float hangSnapSharpness = 10f;
    [SerializeField] private float shimmyAnimDampTime = 0.1f;

    #region Stamina System
    [Header("Stamina (0-100 %)")]
    [Tooltip("% drained per second while sprinting")]
    [SerializeField] private float sprintDrainRate = 12f;
    [Tooltip("% drained per second while wall climbing")]
    [SerializeField] private float climbDrainRate = 15f;
    [Tooltip("% regenerated per second while walking/idle")]
    [SerializeField] private float staminaRegenRate = 8f;
    [Tooltip("Pause after draining stops before regen begins")]
    [SerializeField] private float staminaRegenDelay = 1f;
    [Tooltip("Minimum stamina required to start sprinting or grab a climbable wall")]
    [SerializeField] private float minStaminaToUse = 10f;

    private const float MaxStamina = 100f;

    // Initializes at max
    private float _currentStamina = MaxStamina;
    private float _timeSinceStaminaDrain = 999f;
    #endregion

    #region Wall Climb
    [Header("Wall Climb (Sticky Gloves)")]
    [Tooltip("Chest height above the capsule base where wall checks are cast")]
    [SerializeField] private float climbCheckHeight = 1f;
    [SerializeField] private float climbAttachDistance = 0.8f;
    [SerializeField] private float climbAttachRadius = 0.25f;
    [Tooltip("Capsule distance kept from the wall while climbing (>= capsule radius)")]
    [SerializeField] private float climbWallOffset = 0.55f;
    [SerializeField] private float wallSnapSharpness = 10f;
    [Tooltip("Accepted wall verticality (angle between wall normal and up; 90 = perfectly vertical)")]
    [SerializeField] private float minWallAngle = 60f;
    [SerializeField] private float maxWallAngle = 120f;
    [SerializeField] private float wallJumpPushForce = 6f;
    [SerializeField] private float wallReattachCooldown = 0.35f;
    [SerializeField] private float climbRotationSharpness = 12f;
    [SerializeField] private float climbAnimDampTime = 0.1f;
    [Tooltip("Seconds the Climb_Wall_End mantle plays before settling on the surface")]
    [SerializeField] private float climbOverDuration = 0.7f;
    [Tooltip("Fraction of the mantle spent rising to lip height (rise completes by this point)")]
    [Range(0.2f, 1f)][SerializeField] private float mantleRisePortion = 0.6f;
    [Tooltip("Fraction of the mantle at which the move in over the lip begins")]
    [Range(0f, 0.8f)][SerializeField] private float mantleForwardStartPortion = 0.35f;

    private float _timeSinceWallDetached = 999f;
    private float _ledgeLostSince = -1f;
    private float _timeSinceLedgeReleased = 999f;
    private readonly Collider[] _climbOverlapBuffer = new Collider[8];

    private Vector3 _climbWallNormal;
    private bool _crouchHeld;
    private Vector3 _mantleFacingNormal;
    private Vector3 _mantleTargetPoint;
    private Vector3 _mantleStartPoint;
    private float _climbOverTimer;
    #endregion

    private Vector3 _internalVelocityAdd = Vector3.zero;
    private float _timeSinceDash = float.PositiveInfinity;

    #region Mushroom Traversal
    [Header("Mushroom Traversal")]
    [Tooltip("Speed of the automatic glide toward the pad center after landing")]
    [SerializeField] private float mushCenteringSpeed = 5f;
    [Tooltip("How close to the pad center counts as arrived")]
    [SerializeField] private float mushCenterArriveRadius = 0.15f;
    [Tooltip("Stick deflection needed to commit to a traversal direction")]
    [Range(0.2f, 0.95f)][SerializeField] private float mushChooseThreshold = 0.5f;
    [Tooltip("Farthest mushroom/platform the assisted jump can reach (planar)")]
    [SerializeField] private float mushMaxDistance = 14.4f;
    [Tooltip("Highest a target may sit above the current pad")]
    [SerializeField] private float mushMaxRise = 4.8f;
    [Tooltip("Deepest a target may sit below the current pad")]
    [SerializeField] private float mushMaxDrop = 8f;
    [Tooltip("Half-angle of the direction cone a mushroom must lie in to match the chosen 8-way direction")]
    [SerializeField] private float mushDirectionCone = 35f;
    [Tooltip("Arc height above the higher endpoint of each assisted hop")]
    [SerializeField] private float mushArcHeight = 3.6f;
    [Tooltip("Spacing of the downward probes that search for platform ground along the chosen direction")]
    [SerializeField] private float mushPlatformProbeStep = 1.5f;
    [Tooltip("Safety: a traversal flight longer than this returns to normal control")]
    [SerializeField] private float mushFlightTimeout = 4f;

    private MushroomPad _currentPad;
    private MushroomPhase _mushPhase;
    private float _mushFlightTime;
    #endregion

    #region Falling
    [SerializeField] private float airborneAnimationDelay = 0.5f;
    [SerializeField] private float minFallDistanceForAir = 3.5f;
    [Tooltip("The fall loop only STARTS when no landing surface lies within this distance below the character. Hops down to a nearby platform keep the jump pose instead of the big fall + hard Fall_End landing.")]
    [SerializeField] private float fallAnimGroundClearance = 4f;

    private float _airApexY;
    private bool _hardFallArmed;
    private bool _rearmPending;
    private float _rearmFromY;
    #endregion

    #region Swimming
    [Header("Swimming")]
    [Tooltip("Capsule base below the surface while treading water. Swim_Treading's head sits 1.63 m over its root, so 1.45 keeps the head and the tops of the shoulders out.")]
    [SerializeField] private float swimTreadDepth = 1.45f;
    [Tooltip("Capsule base below the surface at a breaststroke (Velocity 0.5): the body leans into the stroke.")]
    [SerializeField] private float swimBreastDepth = 1.1f;
    [Tooltip("Capsule base below the surface at full freestyle (sprint): the body lies flat, back at the surface.")]
    [SerializeField] private float swimFreestyleDepth = 0.95f;
    [Tooltip("Swim speed at a breaststroke (the stick at full deflection, walk speed). The clip's own pace is 4.5 m/s.")]
    [SerializeField] private float swimBreastSpeed = 4f;
    [Tooltip("Swim speed at freestyle (sprinting). The clip's own pace is 7 m/s.")]
    [SerializeField] private float swimFreestyleSpeed = 6.5f;
    [SerializeField] private float swimAcceleration = 6f;
    [Tooltip("How fast a swimmer glides to a stop with the stick released, m/s².")]
    [SerializeField] private float swimDeceleration = 3f;
    [Tooltip("How hard the body is held at its swimming depth.")]
    [SerializeField] private float swimFloatSharpness = 4f;
    [SerializeField] private float swimBobHeight = 0.05f;
    [SerializeField] private float swimBobSpeed = 2.2f;
    [SerializeField] private float swimTurnSmoothTime = 0.3f;
    [Tooltip("Water at least this deep (surface to the first solid under it) is swum in; shallower water is waded through.")]
    [SerializeField] private float swimEnterDepth = 1.4f;
    [Tooltip("Over water shallower than this a swimmer stands up and wades. Kept under swimEnterDepth so the two never flicker.")]
    [SerializeField] private float swimWadeDepth = 1.15f;

    [Header("Swimming: diving in")]
    [Tooltip("How hard the water brakes a body that broke the surface going down, m/s². Sets how deep a dive plunges.")]
    [SerializeField] private float plungeDeceleration = 40f;
    [Tooltip("A fall from high up is capped to this at the surface, so it can't plunge forever.")]
    [SerializeField] private float plungeMaxSpeed = 14f;
    [SerializeField] private float plungeMaxDepth = 4f;
    [Tooltip("Slower than this into the water and there is no plunge: the body just settles at the surface.")]
    [SerializeField] private float plungeMinSpeed = 4f;
    [SerializeField] private float surfaceRiseSpeed = 3.5f;
    [Tooltip("Height of the leap off a rock into the water, above the rock.")]
    [SerializeField] private float diveLeapHeight = 0.9f;
    [Tooltip("Forward speed of the leap off a rock: enough to clear the rock's flared sides below the lip.")]
    [SerializeField] private float diveLeapSpeed = 5.5f;
    [Tooltip("The water must lie at least this far under the runner's feet to leap. Less is a beach: walk in.")]
    [SerializeField] private float diveMinDrop = 0.6f;
    [Tooltip("How far past the capsule the edge is looked for, in the stick's direction.")]
    [SerializeField] private float diveEdgeProbe = 0.45f;
    [Tooltip("Any fall into deep water takes the dive pose this long before it hits the surface.")]
    [SerializeField] private float diveLeadTime = 0.5f;
    [Tooltip("...if it fell at least this far from its apex to the surface. A hop off a low edge just drops in.")]
    [SerializeField] private float diveMinFall = 1.5f;

    [Header("Swimming: climbing out")]
    [Tooltip("How far past the capsule a swimmer reaches for a rock to climb out on.")]
    [SerializeField] private float climbOutReach = 0.9f;
    [Tooltip("Highest a rock's top may stand above the water to be climbed out on.")]
    [SerializeField] private float climbOutMaxHeight = 5f;
    [Tooltip("Jump with no rock in reach: how far above the surface the body's base leaps before dropping back.")]
    [SerializeField] private float waterHopHeight = 0.5f;

    private SwimmableWater _water;
    private float _waterY;
    private SwimPhase _swimPhase;
    private bool _swimDived;
    private float _swimBobPhase;
    private bool _divingIn;
    private bool _diveLeap;
    private bool _waterExitPending;
    private float _waterExitUntil;
    private float _waterExitHangY;
    private Vector3 _waterExitNormal;
    private Vector3 _waterExitStand;
    private bool _inWaterVisual;
    private bool _waterProbeValid;
    private Vector3 _waterProbePos;
    private float _nextStrokeSound;
    private float _lastDiveLeap = -10f;
    private readonly RaycastHit[] _waterHits = new RaycastHit[8];
    #endregion

    #region Movement
    [SerializeField] private float _turnSmoothTime = 0.1f;
    [SerializeField] private float joystickDeadZone = 0.01f;
    #endregion

    #region Camera
    private Camera _cam;
    #endregion

    #region Velocity Animation Handling
    private float _inputMagnitude;
    private float _speedMultiplier;
    private Vector3 _rootMotionPositionDelta;
    private Vector3 _moveDirection;
    #endregion
    #endregion
    #region Controller-InputSystem
    private Rigidbody _rb;
    private CapsuleCollider _capsule;
    private Vector2 _moveInput;
    public Transform playerCamLookTransform;

    [SerializeField] private InputActionReference moveAction;
    [SerializeField] private InputActionReference sprintAction;
    [SerializeField] private InputActionReference jumpAction;
    [SerializeField] private InputActionReference crouchAction;
    [SerializeField] private InputActionReference diveAction;
    [SerializeField] private InputActionReference dashAction;
    [SerializeField] private InputActionReference dashEnableAction;
    [SerializeField] private InputActionReference cloakAction;
    [SerializeField] private InputActionReference juiceAction;
    [SerializeField] private InputActionReference stickyAction;
    [SerializeField] private InputActionReference doubleJumpAction;
    #endregion

    #region Motor-Variables
    private KinematicCharacterMotor _motor;
    private Quaternion rotation;
    private float _turnSmoothVelocity;
    private bool _sprint;
    #endregion

    #region Ability variables
    [Header("Abilities (power-ups)")]
    [SerializeField] private bool hasStickyGloves;
    [SerializeField] private bool hasDash;
    [SerializeField] private bool hasInvisibilityCloak;
    [SerializeField] private bool hasDoubleJump;
    private bool hasStaminaJuice;
    [SerializeField] private bool hasSmokeBomb;
    [SerializeField] private bool hasFreeze;
    [SerializeField] private bool hasSwap;

    public bool HasStickyGloves { get => hasStickyGloves; set => hasStickyGloves = value; }
    public bool HasDash { get => hasDash; set => hasDash = value; }
    public bool HasInvisibilityCloak { get => hasInvisibilityCloak; set => hasInvisibilityCloak = value; }
    public bool HasDoubleJump { get => hasDoubleJump; set => hasDoubleJump = value; }
    #endregion

    #region Network
    [Header("Ground Check")]
    [SerializeField] private LayerMask groundMask;

    [Header("Climb / Ledge Detection")]
    [Tooltip("Walls that can be climbed while the Sticky Gloves power-up is active")]
    [SerializeField] private LayerMask climbableMask;
    [Tooltip("Geometry whose top edges can be ledge-grabbed (base mechanic)")]
    [SerializeField] private LayerMask ledgeMask;

    private NetworkIdentity _networkIdentity;

    [Tooltip("Every body-part renderer of this avatar. Leave empty to auto-collect all SkinnedMeshRenderers in the hierarchy. The cloak dims ALL of them - a single reference would leave the rest of the character fully visible.")]
    [SerializeField] private SkinnedMeshRenderer[] bodyRenderers;
    private Material[] _opaqueMaterials;
    private Material[] _cloakMaterials;

    private bool _ownershipInitialized;
    private bool _isLocalOwner;
    public bool IsLocalOwner => _isLocalOwner;
    public static PlayerController Local { get; private set; }

    private PlayerPowerUpSync _powerUpSync;
    private PlayerAnimationSync _animSync;
    private PlayerPushSync _pushSync;
    private bool _applyingReplicated;

    private const string SmokeXRayFeatureName = "PlayerXRay Smoke";
    private float _smokeXRayOffAt;
    private bool _smokeXRayOn;

    private IScriptedMotion _scriptedMotion;
    private bool _heldReported;

    public static Action<PowerUp, bool> OnPowerUpChanged;
    #endregion
    #region State Machine
    private CharacterState _state = CharacterState.Default;
    public CharacterState CurrentState => _state;
    #endregion

    /// <summary>Camera-relative stick direction, normalized; zero when the stick is centered.</summary>
    public Vector3 MoveDirection
    {
        get
        {
            Vector3 direction = GetCameraRelativeInput();
            // Directions with a squared length of 0.0001 or less report zero, so a centered stick
            // never gives a random normalized direction.
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;
        }
    }

    public float MoveInputMagnitude => Mathf.Clamp01(_moveInput.magnitude);

    #region State Machine

    private void TransitionToState(CharacterState newState)
    {
        if (newState == _state)
            return;

        CharacterState fromState = _state;
        OnStateExit(fromState, newState);
        _state = newState;
        OnStateEnter(newState, fromState);
    }

    private void OnStateEnter(CharacterState state, CharacterState fromState)
    {
        // Every state change away from Default drops the launch intent, so a
        // wall/ledge/water pop can never fling the character forward afterwards
        if (state != CharacterState.Default)
        {
            // Any special state drops pending launch, dive and water-exit intent. A pop out of a
            // wall or ledge cannot carry an earlier launch's momentum.
            _launchedAirborne = false;
            _holdLaunchMomentum = false;
            CancelJumpCharge();
            _divingIn = false; // an aborted dive must not keep the swim/dive pose
            _diveLeap = false;
            _waterExitPending = false;
        }

        switch (state)
        {
            case CharacterState.Default:
                break;

            case CharacterState.Swimming:
                // The swim stroke is animated height: lift and planting come from the clip
                _motor.SetGroundSolvingActivation(false);
                _motor.ForceUnground(0.1f);
                _airJumpsUsed = 0;
                _landCarryTimer = 0f;
                _swimBobPhase = 0f;
                _animator.SetBool(InAir, false);
                DisarmFall();
                break;

            case CharacterState.LedgeHanging:
                _animator.SetBool(OnJump, false);
                _animator.SetFloat(LedgeShimmyParam, 0f);
                if (_hasLedgeHangParam)
                    _animator.SetBool(LedgeHang, true);
                break;

            case CharacterState.WallClimbing:
                // The climb pose (arms up) must own the animator — with OnJump still on,
                // gravity builds a fall speed and Animator_Jump keeps overriding it
                _animator.SetBool(OnJump, false);
                _animator.SetBool(IsClimbingParam, true);
                _animator.SetFloat(ClimbXParam, 0f);
                _animator.SetFloat(ClimbYParam, 0f);
                break;

            case CharacterState.ClimbingOver:
                // The mantle faces the ledge's wall when coming from a hang, and the climbed wall
                // in every other case, the water exit included.
                _mantleFacingNormal = fromState == CharacterState.LedgeHanging ? _ledgeWallNormal : _climbWallNormal;
                _climbOverTimer = 0f;
                _mantleStartPoint = _motor.TransientPosition;
                _motor.ForceUnground(0.1f);
                // Collisions and ground solving are off for the mantle so the curve can pass over
                // the lip. OnStateExit turns them back on.
                _motor.SetMovementCollisionsSolvingActivation(false);
                _motor.SetGroundSolvingActivation(false);
                if (_animSync != null) _animSync.SetTrigger(ClimbOverParam);
                else _animator.SetTrigger(ClimbOverParam);
                break;

            case CharacterState.Dashing:
                break;

            case CharacterState.MushroomTraversal:
                break;
        }
    }

    private void OnStateExit(CharacterState state, CharacterState toState)
    {
        switch (state)
        {
            case CharacterState.Default:
                break;

            case CharacterState.Swimming:
                _motor.SetGroundSolvingActivation(true);
                _water = null;
                break;

            case CharacterState.LedgeHanging:
                _timeSinceLedgeReleased = 0f;
                _animator.SetFloat(LedgeShimmyParam, 0f);
                if (_hasLedgeHangParam)
                    _animator.SetBool(LedgeHang, false);
                // Letting go into Default rearms the fall from the release height. A long drop
                // after a ledge still counts as a hard fall.
                if (toState == CharacterState.Default)
                    RearmFallFromHere();
                break;

            case CharacterState.WallClimbing:
                _timeSinceWallDetached = 0f;
                _animator.SetBool(IsClimbingParam, false);
                _animator.SetFloat(ClimbXParam, 0f);
                _animator.SetFloat(ClimbYParam, 0f);
                if (toState == CharacterState.Default)
                    RearmFallFromHere();
                break;

            case CharacterState.ClimbingOver:
                _motor.SetMovementCollisionsSolvingActivation(true);
                _motor.SetGroundSolvingActivation(true);
                break;

            case CharacterState.Dashing:
                break;

            case CharacterState.MushroomTraversal:
                _currentPad = null;
                _mushFlightTime = 0f;
                // Leaving the pad restores IsMoving and the blend target from the current stick,
                // since the traversal wrote its own values.
                _animator.SetBool(IsMoving, _moveInput.sqrMagnitude > joystickDeadZone);
                UpdateAnimatorVelocity();
                break;
        }
    }

    #endregion
    private void Awake()
    {
        _speedMultiplier = walkThreshold;
        _animator = GetComponent<Animator>();
        _rb = GetComponent<Rigidbody>();
        _capsule = GetComponent<CapsuleCollider>();
        _motor = GetComponent<KinematicCharacterMotor>();
        _motor.CharacterController = this;

        // AnimatePhysics keeps the animator's root motion on the same fixed step as the motor that
        // spends it.
        _animator.updateMode = AnimatorUpdateMode.AnimatePhysics;
        _animator.applyRootMotion = true;

        _networkIdentity = GetComponent<NetworkIdentity>();

        _powerUpSync = GetComponent<PlayerPowerUpSync>();
        _animSync = GetComponent<PlayerAnimationSync>();
        _smokeThrower = GetComponent<SmokeBombThrower>();
        _pushSync = GetComponent<PlayerPushSync>();

        // Every body-part renderer of the avatar
        if ((bodyRenderers == null || bodyRenderers.Length == 0))
            bodyRenderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (bodyRenderers != null && bodyRenderers.Length > 0)
        {
            _opaqueMaterials = new Material[bodyRenderers.Length];
            _cloakMaterials = new Material[bodyRenderers.Length];
            for (int i = 0; i < bodyRenderers.Length; i++)
                if (bodyRenderers[i] != null)
                    _opaqueMaterials[i] = bodyRenderers[i].sharedMaterial;
        }

        foreach (var param in _animator.parameters)
        {
            // The LedgeHang bool is only written when the animator has it, because models without
            // it would log a warning on every write.
            if (param.nameHash == LedgeHang)
            {
                _hasLedgeHangParam = true;
                break;
            }
        }
    }

    private void Start()
    {
    }

    private void Update()
    {
        // Ownership is resolved every frame until it succeeds. Both Update and
        // BeforeCharacterUpdate call it, so whichever runs first decides.
        TryResolveOwnership();

        bool frozen = IsFrozen;
        TickFrozen(frozen);

        // Splash and stroke feedback runs for every copy, owner or not
        TickWaterPresence();

        if (!_ownershipInitialized || !_isLocalOwner)
            return;

        _timeSinceDash += Time.deltaTime;

        // Boost only exists while the power-up is active; the ramp eases in and out
        if (!hasDash) _boostOn = false;
        // Hold mode: a release the action missed while it was suspended still ends the boost
        if (useControllableBoost && !boostIsToggle && _boostOn && !DashHeld()) _boostOn = false;
        float targetBoost = useControllableBoost && _boostOn && hasDash ? boostMultiplier : 1f;
        // The ramp moves at (1.8 − 1) / 0.35 ≈ 2.29 per second, so switching the boost on or off
        // takes boostRampTime whatever the multiplier.
        _boostFactor = Mathf.MoveTowards(_boostFactor, targetBoost,
            (boostMultiplier - 1f) / Mathf.Max(0.01f, boostRampTime) * Time.deltaTime);
        if (_animator != null && useControllableBoost)
            _animator.speed = Mathf.Lerp(1f, boostAnimSpeed,
                Mathf.InverseLerp(1f, boostMultiplier, _boostFactor));
        // Freeze is applied after the boost sets the animator speed, so a frozen character stays
        // at 0 (or the struggle speed) even while boosted.
        if (frozen && _animator != null)
            _animator.speed = _strugglingFree ? freezeStruggleSpeed : 0f;

        TickStamina(Time.deltaTime);
        TickPowerUps(Time.deltaTime);
        ReportHeldByScript();
        TickSmokeXRay();
        UpdateIdleVariation();

        // The animator Velocity float is damped toward _inputMagnitude. Sprint, stick and
        // centering all write only the target.
        _animator.SetFloat(Velocity, _inputMagnitude, velocityDampTime, Time.deltaTime);
    }

    /// <summary>
    /// Plays one of the idle variations after the character has stood still for a while.
    /// The idle time is counted on this character, and a variation only starts or ends when
    /// the idle cycle wraps, so the clip always plays from the top. Nothing is written while
    /// a state transition is in flight.
    /// </summary>
    private void UpdateIdleVariation()
    {
        var info = _animator.GetCurrentAnimatorStateInfo(0);
        // Outside the Idle state, or during any blend, the variation and idle timer are reset so a
        // new idle starts counting from zero.
        if (info.shortNameHash != IdleStateHash || _animator.IsInTransition(0))
        {
            // Idle exited: clear the variation so the new state takes over clean
            if (_idlePlayingVariation || _idleBaseTime > 0f)
            {
                _animator.SetFloat(IdleID, 0f);
                _idlePlayingVariation = false;
                _idleBaseTime = 0f;
            }
            _idleLastFrac = float.PositiveInfinity;
            return;
        }

        // Track seconds over idle; decisions are taken on each cycle's wrap
        float frac = info.normalizedTime % 1f;
        // A wrap shows up as the fractional time dropping. _idleLastFrac starts at infinity, so
        // the first Idle frame counts as a wrap, with no time counted yet.
        bool wrapped = frac < _idleLastFrac;
        _idleLastFrac = frac;
        if (!_idlePlayingVariation)
            _idleBaseTime += Time.deltaTime;
        if (!wrapped) return;

        if (_idlePlayingVariation)
        {
            _animator.SetFloat(IdleID, 0f);
            _idlePlayingVariation = false;
            _idleBaseTime = 0f;
        }
        else if (_idleBaseTime >= idleVariationInterval)
        {
            // The integer Random.Range excludes its upper bound, so the IdleID is 1, 2 or 3.
            _animator.SetFloat(IdleID, UnityEngine.Random.Range(1, 4));
            _idlePlayingVariation = true;
        }
    }

    private void TryResolveOwnership()
    {
        if (_ownershipInitialized) return;

        // Local testing: no live network — drive the scene's only player locally
        bool networkLive = NetworkClient.active || NetworkServer.active;
        // Without a NetworkIdentity or a running client/server, the copy drives itself as the
        // local player.
        if (_networkIdentity == null || !networkLive)
        {
            InitializeAsLocal();
            return;
        }

        // netId==0 means "not assigned yet"
        if (_networkIdentity.netId == 0) return;

        if (_networkIdentity.isLocalPlayer)
        {
            InitializeAsLocal();
        }
        else
        {
            InitializeAsRemote();
        }
    }

    private void InitializeAsLocal()
    {
        _ownershipInitialized = true;
        _isLocalOwner = true;
        Local = this;

        // Owner: keep meshes visible, drive camera off this transform
        _cam = Camera.main;
        BroadcastPowerUpStates();
        InputActionSubscription();
        ApplyXRayLayer();
        // The smoke X-ray switches renderer features on the shared pipeline asset, so it starts
        // off for this player's session.
        SetSmokeXRay(false); // nothing has hidden us yet this life
    }

    /// <summary>
    /// Moves this player's body renderers onto the 'LocalCharacterMesh' layer, which the
    /// 'PlayerXRay' Render Objects features draw through walls.
    /// </summary>
    private void ApplyXRayLayer()
    {
        if (!xrayWhenOccluded || bodyRenderers == null) return;
        int xrayLayer = LayerMask.NameToLayer("LocalCharacterMesh");
        if (xrayLayer < 0) return; // layer missing from this project's settings
        foreach (var r in bodyRenderers)
            if (r != null && r.gameObject.layer != xrayLayer)
                r.gameObject.layer = xrayLayer;
    }

    /// <summary>
    /// The 'PlayerXRay Smoke' Render Objects features stay off and are switched on only for
    /// the time a Smoke Bomb hides this player. Every renderer of the active URP asset is covered.
    /// </summary>
    private static void SetSmokeXRay(bool on)
    {
        // The features live on the renderer assets of the active URP asset. Switching one changes
        // it for every camera that uses those renderers.
        var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (pipeline == null) return;
        foreach (var data in pipeline.rendererDataList)
        {
            if (data == null) continue;
            foreach (ScriptableRendererFeature feature in data.rendererFeatures)
                if (feature != null && feature.name == SmokeXRayFeatureName)
                    feature.SetActive(on);
        }
    }

    /// <summary>
    /// Holds the Smoke X-ray while the cloud around the thrower still covers them, and lets it
    /// go once it no longer does.
    /// </summary>
    private void TickSmokeXRay()
    {
        // A thrower asks the cloud itself; anyone else uses the flag-plus-tail timer
        if (_smokeThrower != null)
        {
            // The thrower's outline follows whether the cloud still covers a point 1 m above the
            // feet. SetSmokeXRay is only called when that answer changes.
            bool covered = _smokeThrower.CloudCovers(_motor.TransientPosition + Vector3.up, smokeXRayLinger);
            if (covered == _smokeXRayOn) return;
            _smokeXRayOn = covered;
            SetSmokeXRay(covered);
            return;
        }

        // A zero _smokeXRayOffAt means no tail is pending.
        if (_smokeXRayOffAt <= 0f || Time.time < _smokeXRayOffAt) return;
        _smokeXRayOffAt = 0f;
        SetSmokeXRay(false);
    }

    private void InitializeAsRemote()
    {
        _ownershipInitialized = true;
        _isLocalOwner = false;

        // Non-owner: disable the motor
        _motor.enabled = false;

        // Apply the synced cloak visual
        ApplyCloakVisual(hasInvisibilityCloak);
    }

    private void OnEnable()
    {
        if (_ownershipInitialized && _isLocalOwner)
            InputActionSubscription();
    }

    private void OnDisable()
    {
        InputActionUnsubscription();
        CancelSmokeAim();

        if (_ownershipInitialized && _isLocalOwner)
        {
            _smokeXRayOffAt = 0f;
            _smokeXRayOn = false;
            SetSmokeXRay(false);
        }
    }

    private void OnDestroy()
    {
        if (Local == this)
            Local = null;
        if (_cloakMaterials != null)
            for (int i = 0; i < _cloakMaterials.Length; i++)
                if (_cloakMaterials[i] != null && _cloakMaterials[i] != cloakMaterial)
                    Destroy(_cloakMaterials[i]);
    }

    private bool _inputSubscribed;

    private void InputActionSubscription()
    {
        if (_inputSubscribed) return;
        _inputSubscribed = true;

        moveAction.action.Enable();
        sprintAction.action.Enable();
        jumpAction.action.Enable();
        crouchAction.action.Enable();
        dashAction.action.Enable();
        diveAction.action.Enable();

        moveAction.action.started += OnMoveStarted;
        moveAction.action.performed += OnMoveChanged;
        moveAction.action.canceled += OnMoveCanceled;
        sprintAction.action.performed += OnSprintPressed;
        sprintAction.action.canceled += OnSprintCanceled;
        jumpAction.action.performed += OnJumpPressed;
        jumpAction.action.canceled += OnJumpReleased;
        crouchAction.action.performed += OnCrouchPressed;
        crouchAction.action.canceled += OnCrouchReleased;
        diveAction.action.performed += OnDivePressed;
        dashAction.action.performed += OnDashPressed;
        diveAction.action.canceled += OnDiveReleased;
        dashAction.action.canceled += OnDashReleased;

        // Optional direct-ability bindings (mobile button strip)
        if (dashEnableAction != null && dashEnableAction.action != null)
        {
            dashEnableAction.action.Enable();
            dashEnableAction.action.performed += OnDashEnablePressed;
        }
        if (cloakAction != null && cloakAction.action != null)
        {
            cloakAction.action.Enable();
            cloakAction.action.performed += OnCloakPressed;
        }
        if (juiceAction != null && juiceAction.action != null)
        {
            juiceAction.action.Enable();
            juiceAction.action.performed += OnJuicePressed;
        }
        if (stickyAction != null && stickyAction.action != null)
        {
            stickyAction.action.Enable();
            stickyAction.action.performed += OnStickyPressed;
        }
        if (doubleJumpAction != null && doubleJumpAction.action != null)
        {
            doubleJumpAction.action.Enable();
            doubleJumpAction.action.performed += OnDoubleJumpPressed;
        }
    }

    private void InputActionUnsubscription()
    {
        if (!_inputSubscribed) return;
        _inputSubscribed = false;

        moveAction.action.Disable();
        sprintAction.action.Disable();
        jumpAction.action.Disable();
        crouchAction.action.Disable();
        diveAction.action.Disable();
        dashAction.action.Disable();

        moveAction.action.started -= OnMoveStarted;
        moveAction.action.performed -= OnMoveChanged;
        moveAction.action.canceled -= OnMoveCanceled;
        sprintAction.action.performed -= OnSprintPressed;
        sprintAction.action.canceled -= OnSprintCanceled;
        jumpAction.action.performed -= OnJumpPressed;
        jumpAction.action.canceled -= OnJumpReleased;
        // The held flag is cleared and any charge cancelled, because the release callback that
        // would end them is no longer subscribed.
        _jumpHeld = false; // a queued charge must not survive the handlers dropping it
        if (_isChargingJump) CancelJumpCharge(); // and the pose must not stay crouched
        crouchAction.action.performed -= OnCrouchPressed;
        crouchAction.action.canceled -= OnCrouchReleased;
        diveAction.action.performed -= OnDivePressed;
        dashAction.action.performed -= OnDashPressed;
        diveAction.action.canceled -= OnDiveReleased;
        dashAction.action.canceled -= OnDashReleased;

        if (dashEnableAction != null && dashEnableAction.action != null)
        {
            dashEnableAction.action.performed -= OnDashEnablePressed;
            dashEnableAction.action.Disable();
        }
        if (cloakAction != null && cloakAction.action != null)
        {
            cloakAction.action.performed -= OnCloakPressed;
            cloakAction.action.Disable();
        }
        if (juiceAction != null && juiceAction.action != null)
        {
            juiceAction.action.performed -= OnJuicePressed;
            juiceAction.action.Disable();
        }
        if (stickyAction != null && stickyAction.action != null)
        {
            stickyAction.action.performed -= OnStickyPressed;
            stickyAction.action.Disable();
        }
        if (doubleJumpAction != null && doubleJumpAction.action != null)
        {
            doubleJumpAction.action.performed -= OnDoubleJumpPressed;
            doubleJumpAction.action.Disable();
        }
    }

    private void OnDashEnablePressed(InputAction.CallbackContext context)
    {
        ActivatePowerUp(PowerUp.Dash);
    }

    private void OnCloakPressed(InputAction.CallbackContext context)
    {
        ActivatePowerUp(PowerUp.Cloak);
    }

    private void OnJuicePressed(InputAction.CallbackContext context)
    {
        ActivatePowerUp(PowerUp.Juice);
    }

    private void OnStickyPressed(InputAction.CallbackContext context)
    {
        ActivatePowerUp(PowerUp.Sticky);
    }

    private void OnDoubleJumpPressed(InputAction.CallbackContext context)
    {
        ActivatePowerUp(PowerUp.DoubleJump);
    }



    #region Player-Movement Method
    #region Animation-Movement

    private void OnMoveStarted(InputAction.CallbackContext obj)
    {
        _animator.SetBool(IsMoving, true);
        print("OnMoveStarted");
    }

    #endregion
    #region PowerUp-Method

    public void UpdatePowerUp(PowerUp powerUp, bool enablePowerUp)
    {
        switch (powerUp)
        {
            case PowerUp.Dash:
                hasDash = enablePowerUp;
                break;

            case PowerUp.Sticky:
                hasStickyGloves = enablePowerUp;
                break;

            case PowerUp.Cloak:
                hasInvisibilityCloak = enablePowerUp;
                ApplyCloakVisual(enablePowerUp);
                break;

            case PowerUp.Juice:
                hasStaminaJuice = enablePowerUp;
                if (enablePowerUp)
                {
                    SetStaminaInternal(MaxStamina);
                }
                break;

            case PowerUp.DoubleJump:
                hasDoubleJump = enablePowerUp;
                break;

            case PowerUp.Smoke:
                hasSmokeBomb = enablePowerUp;
                // Without a thrower the X-ray follows the flag, with a short tail after it ends.
                // A thrower instead drives its outline off the cloud itself (TickSmokeXRay).
                if (!_applyingReplicated && _isLocalOwner && _smokeThrower == null)
                {
                    if (enablePowerUp)
                    {
                        _smokeXRayOffAt = 0f;
                        SetSmokeXRay(true);
                    }
                    else _smokeXRayOffAt = Time.time + smokeXRayLinger;
                }
                break;

            case PowerUp.Freeze:
                hasFreeze = enablePowerUp;
                // Only the thrower's own copy asks the server to freeze the nearest opponent
                if (enablePowerUp && !_applyingReplicated && _isLocalOwner && _powerUpSync != null)
                    _powerUpSync.RequestFreezeNearest(freezeDuration);
                break;

            case PowerUp.Swap:
                hasSwap = enablePowerUp;
                // Same thrower-only origin: the server finds "whoever is next along the track"
                if (enablePowerUp && !_applyingReplicated && _isLocalOwner && _powerUpSync != null)
                    _powerUpSync.RequestSwapWithNextAhead();
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(powerUp), powerUp, null);
        }

        // Tell the local HUD
        if (!_ownershipInitialized || _isLocalOwner)
            OnPowerUpChanged?.Invoke(powerUp, enablePowerUp);

        // _applyingReplicated stops a state that came from the network from being pushed back out
        // as a new local change.
        if (!_applyingReplicated && _isLocalOwner && _powerUpSync != null)
            _powerUpSync.PushLocalState(powerUp, enablePowerUp);
    }

    /// <summary>A press the character refused: the HUD answers it with a flash on the bar.</summary>
    public static event Action<PowerUp> OnPowerUpRefused;
    private void Refuse(PowerUp powerUp)
    {
        if (_isLocalOwner) OnPowerUpRefused?.Invoke(powerUp);
    }

    /// <summary>
    /// Spends a charge and starts the power-up. Ignored while a scripted motion owns the
    /// character; refused while the power-up is already running or the character is frozen.
    /// </summary>
    public void ActivatePowerUp(PowerUp powerUp)
    {
        if (_scriptedMotion != null) return;
        // A power-up already on, or a frozen character, refuses the press before any charge is
        // spent.
        if (HasPowerUp(powerUp) || IsFrozen) { Refuse(powerUp); return; }
        if (powerUp == PowerUp.Smoke && _smokeThrower != null)
        {
            // A button press aims and throws at once; the charge is spent on release
            BeginSmokeAim();
            ReleaseSmokeAim();
            return;
        }
        if (!GearCharges.TrySpend(powerUp)) { Refuse(powerUp); return; }
        StartPowerUp(powerUp);
    }

    /// <summary>A running power-up cut off early.</summary>
    public static event Action<PowerUp> OnPowerUpCancelled;
    internal void CancelPowerUp(PowerUp powerUp)
    {
        // Power-ups with no running timer, including those whose duration is 0 or less, are never
        // cancelled here.
        if (_powerUpTimers[(int)powerUp] <= 0f) return;
        _powerUpTimers[(int)powerUp] = 0f;
        UpdatePowerUp(powerUp, false);
        OnPowerUpCancelled?.Invoke(powerUp);
    }

    private void StartPowerUp(PowerUp powerUp)
    {
        UpdatePowerUp(powerUp, true);
        // The timer slot is the enum's integer value, so PowerUp values must run 0..N−1 to fit
        // _powerUpTimers. A duration of 0 or less leaves the timer at 0, and TickPowerUps never
        // expires it.
        _powerUpTimers[(int)powerUp] = Mathf.Max(0f, GetPowerUpDuration(powerUp));
        OnPowerUpActivated?.Invoke(powerUp, Mathf.Max(0f, GetPowerUpDuration(powerUp)));
    }

    public static Action<PowerUp, float> OnPowerUpActivated;

    /// <summary>
    /// A SmokeBombThrower on the prefab owns the aim -> throw -> launch flow of the Smoke Bomb.
    /// </summary>
    private SmokeBombThrower _smokeThrower;
    private float _throwFacingUntil;

    public bool ThrowsSmokeBomb => _smokeThrower != null;

    /// <summary>
    /// Aim the Smoke Bomb. Nothing changes for the character yet - no X-ray, no cloud, no
    /// charge spent - because aiming can still be cancelled. Refused while the power-up is
    /// already running, the character is frozen or no charge is left.
    /// </summary>
    public void BeginSmokeAim()
    {
        if (_smokeThrower == null || (_ownershipInitialized && !_isLocalOwner)) return;
        if (_scriptedMotion != null) return;
        if (HasPowerUp(PowerUp.Smoke) || IsFrozen || !GearCharges.Has(PowerUp.Smoke))
        {
            Refuse(PowerUp.Smoke);
            return;
        }
        _smokeThrower.BeginAim();
    }

    /// <summary>
    /// Let go: the arc the reticle showed is what leaves the player's hand.
    /// </summary>
    public void ReleaseSmokeAim()
    {
        if (_smokeThrower == null || !_smokeThrower.IsAiming) return;

        Vector3 origin, velocity;
        float flightTime;
        if (!_smokeThrower.TryRelease(out origin, out velocity, out flightTime))
        {
            // Nothing launched, so nothing is spent
            return;
        }

        // Re-check on release: the charge is spent here
        if (IsFrozen || !GearCharges.TrySpend(PowerUp.Smoke))
        {
            Refuse(PowerUp.Smoke);
            return;
        }

        StartPowerUp(PowerUp.Smoke);
        _throwFacingUntil = Time.time + 0.6f;

        if (_animSync != null) _animSync.SetTrigger(ThrowTrigger);
        else _animator.SetTrigger(ThrowTrigger);

        _smokeThrower.Launch(origin, velocity, flightTime, smokeDuration, null);

        // Remote copies see the same flight path
        if (_powerUpSync != null)
            _powerUpSync.RequestSmokeThrow(origin, velocity, flightTime);
    }

    /// <summary>
    /// Drops the aim: no charge is spent, nothing launches.
    /// </summary>
    public void CancelSmokeAim()
    {
        if (_smokeThrower != null) _smokeThrower.CancelAim();
    }

    internal void PlayReplicatedSmokeThrow(Vector3 origin, Vector3 velocity, float flightTime)
    {
        if (_smokeThrower != null)
            _smokeThrower.Launch(origin, velocity, flightTime, smokeDuration, null);
    }

    private float GetPowerUpDuration(PowerUp powerUp)
    {
        switch (powerUp)
        {
            case PowerUp.Dash:
                return dashDuration;
            case PowerUp.Sticky:
                return stickyDuration;
            case PowerUp.Cloak:
                return cloakDuration;
            case PowerUp.Juice:
                return juiceDuration;
            case PowerUp.DoubleJump:
                return doubleJumpDuration;
            case PowerUp.Smoke:
                return smokeDuration;
            case PowerUp.Freeze:
                return freezeDuration;
            case PowerUp.Swap:
                return swapDuration;
            default:
                throw new ArgumentOutOfRangeException(nameof(powerUp), powerUp, null);
        }
    }

    private void TickPowerUps(float deltaTime)
    {
        for (int i = 0; i < _powerUpTimers.Length; i++)
        {
            if (_powerUpTimers[i] <= 0f)
                continue;

            _powerUpTimers[i] -= deltaTime;

            if (_powerUpTimers[i] <= 0f)
            {
                _powerUpTimers[i] = 0f;
                // Expiry goes through UpdatePowerUp(false), so the HUD event and the network push
                // run just as they do for a manual cancel.
                UpdatePowerUp((PowerUp)i, false);
            }
        }
    }

    /// <summary>True while the Freeze power-up has this character held in place.</summary>
    public bool IsFrozen => Time.time < _frozenUntil;
    /// <summary>Seconds of Freeze left; 0 when not frozen.</summary>
    public float FrozenRemaining => Mathf.Max(0f, _frozenUntil - Time.time);
    internal void ApplyFrozen(float seconds)
    {
        // Max keeps a shorter freeze from cutting a longer one short.
        _frozenUntil = Mathf.Max(_frozenUntil, Time.time + seconds);
        _jumpRequested = false; // nothing buffered steps in mid-freeze
        CancelSmokeAim();       // no snap-launch the instant the freeze lifts
        if (TryGetComponent(out FrozenIceVisual ice)) ice.enabled = true; // the ice grows round this runner
    }
    internal void ClearFrozen()
    {
        _frozenUntil = 0f;
    }

    /// <summary>Moves the character instantly (the Swap power-up). Skipped while a script
    /// holds the character.</summary>
    internal void WarpTo(Vector3 position, Quaternion rotation)
    {
        if (_motor == null || IsHeldByScript) return;

        CancelSmokeAim();
        // Leaving any special state first undoes its motor settings, such as ClimbingOver's
        // disabled collisions, before the teleport.
        if (_state != CharacterState.Default) TransitionToState(CharacterState.Default);

        Vector3 from = _motor.TransientPosition;
        _motor.SetPositionAndRotation(position, rotation, true);
        _motor.BaseVelocity = Vector3.zero;
        ResetAirState(false);

        // The follow cameras must not swing through the gap
        foreach (var cam in FindObjectsByType<Unity.Cinemachine.CinemachineCamera>(FindObjectsInactive.Include))
            cam.OnTargetObjectWarped(transform, position - from);
    }

    /// <summary>True during a Freeze's last seconds: the runner struggles against the ice</summary>
    public bool IsStrugglingFree => _strugglingFree;
    public float FreezeStruggleSeconds => freezeStruggleSeconds;

    private void TickFrozen(bool frozen)
    {
        // Struggling is the last freezeStruggleSeconds of a freeze. At 10 s, the last 1.2 s play
        // FreezeStruggle at 1.4× speed, and the rest of the freeze holds the animator at speed 0.
        bool struggling = frozen && FrozenRemaining <= freezeStruggleSeconds;
        // Animator writes only happen when the frozen or struggling flag changes, so the
        // cross-fades play once per change.
        if (frozen == _wasFrozen && struggling == _strugglingFree) return;

        bool wasStruggling = _strugglingFree;
        _wasFrozen = frozen;
        _strugglingFree = struggling;
        if (_animator == null) return;

        _animator.speed = !frozen ? 1f : (struggling ? freezeStruggleSpeed : 0f);
        if (struggling && !wasStruggling && _animator.HasState(0, FreezeStruggleState))
            _animator.CrossFadeInFixedTime(FreezeStruggleState, freezeStruggleBlend, 0, 0f);
        else if (!frozen && wasStruggling && _animator.HasState(0, FreezeBreakoutState))
            _animator.CrossFadeInFixedTime(FreezeBreakoutState, 0.08f, 0, 0f);
    }

    /// <summary>True while a hit's impulse is still winning over ground control.</summary>
    public bool IsKnockedBack => Time.time < _knockbackUntil;

    /// <summary>
    /// Sends this character flying: the given velocity is carried as-is, and for the stagger
    /// window movement and jumps are held. Returns false if nothing happened (remote copy,
    /// frozen, or held by a scripted motion).
    /// </summary>
    public bool Knockback(Vector3 velocity, float stagger)
    {
        if (_motor == null) return false;
        if (_ownershipInitialized && !_isLocalOwner) return false;
        if (IsFrozen || _scriptedMotion != null) return false;

        // The state change comes before the new velocity, so the exit handlers can no longer
        // overwrite the velocity or motor settings.
        if (_state != CharacterState.Default) TransitionToState(CharacterState.Default);
        CancelJumpCharge();
        CancelSmokeAim();
        _jumpRequested = false; // a buffered jump must not step in the instant the window lifts
        _internalVelocityAdd = Vector3.zero;
        _ungroundOnImpulse = false;
        _launchedAirborne = false;
        _holdLaunchMomentum = false;
        _landCarryTimer = 0f;
        _animator.SetBool(OnJump, false);

        _motor.ForceUnground(0.1f);
        // The hit velocity replaces all motion. The queued impulse and launch flags were cleared
        // above, so nothing adds to it this step.
        _motor.BaseVelocity = velocity;
        _knockbackUntil = Time.time + stagger;

        // Cut straight into the hit reaction
        if (_animSync != null) _animSync.CrossFadeState(KnockbackStateHash, knockbackBlend);
        else _animator.CrossFadeInFixedTime(KnockbackStateHash, knockbackBlend, 0, 0f);
        return true;
    }

    /// <summary>
    /// True while a scripted sequence owns locomotion - or, on remote replicas, while
    /// the owner reports their character as held by a script.
    /// </summary>
    public bool IsScripted =>
        _scriptedMotion != null ||
        (!_isLocalOwner && _powerUpSync != null && _powerUpSync.HeldByScript);

    /// <summary>
    /// True while a scripted motion owns the character, or while the local HUD plays a cinematic.
    /// </summary>
    internal bool IsHeldByScript =>
        _scriptedMotion != null || (_isLocalOwner && HudScreen.Cinematic);

    /// <summary>
    /// Tells the other clients when the held-by-script state changes: one message per change.
    /// </summary>
    private void ReportHeldByScript()
    {
        bool held = IsHeldByScript;
        if (held == _heldReported || _powerUpSync == null) return;
        _heldReported = held;
        _powerUpSync.PushScripted(held);
    }

    /// <summary>Gravity, for scripted motions that want to plan a velocity with it.</summary>
    public float Gravity => _gravity;

    /// <summary>
    /// Gives locomotion over to an outside sequence. Returns false - without taking anything -
    /// when the character has no motor, is a remote copy, is frozen, or is already scripted.
    /// </summary>
    public bool BeginScriptedMotion(IScriptedMotion motion)
    {
        if (motion == null || _motor == null || _scriptedMotion != null) return false;
        // A remote copy's input arrives from the owner
        if (_ownershipInitialized && !_isLocalOwner) return false;
        if (IsFrozen) return false;

        if (_state != CharacterState.Default) TransitionToState(CharacterState.Default);
        CancelJumpCharge();      // a half-charged hop must not fire the instant the sequence owns movement
        CancelSmokeAim();        // the sequence owns the arm; no snap-launch afterwards
        _jumpRequested = false;
        _boostOn = false;
        _internalVelocityAdd = Vector3.zero;

        _scriptedMotion = motion;
        // Collisions and ground solving are handed to the sequence. EndScriptedMotion turns both
        // back on before the release launch.
        _motor.SetMovementCollisionsSolvingActivation(false);
        _motor.SetGroundSolvingActivation(false);
        _motor.ForceUnground(0.1f);
        return true;
    }

    /// <summary>Releases the sequence. <paramref name="releaseVelocity"/> is what the character
    /// flies off with, as an aimed launch.</summary>
    public void EndScriptedMotion(IScriptedMotion motion, Vector3 releaseVelocity)
    {
        // Only the motion that began the hold can end it, so a stale sequence cannot release
        // another's.
        if (motion == null || _scriptedMotion != motion) return;
        _scriptedMotion = null;
        if (_motor == null) return;

        _motor.SetMovementCollisionsSolvingActivation(true);
        _motor.SetGroundSolvingActivation(true);
        if (_state != CharacterState.Default) TransitionToState(CharacterState.Default);
        LaunchAimed(releaseVelocity);
    }

    internal void ApplyReplicatedPowerUp(PowerUp powerUp, bool enabled)
    {
        TryResolveOwnership();
        // The flag stays set for the whole call, so UpdatePowerUp skips the server requests and
        // the outgoing push.
        _applyingReplicated = true;
        UpdatePowerUp(powerUp, enabled);
        _applyingReplicated = false;
    }

    public bool HasPowerUp(PowerUp powerUp)
    {
        switch (powerUp)
        {
            case PowerUp.Dash:
                return hasDash;

            case PowerUp.Sticky:
                return hasStickyGloves;

            case PowerUp.Cloak:
                return hasInvisibilityCloak;

            case PowerUp.Juice:
                return hasStaminaJuice;

            case PowerUp.DoubleJump:
                return hasDoubleJump;

            case PowerUp.Smoke:
                return hasSmokeBomb;

            case PowerUp.Freeze:
                return hasFreeze;

            case PowerUp.Swap:
                return hasSwap;

            default:
                throw new ArgumentOutOfRangeException(nameof(powerUp), powerUp, null);
        }
    }

    private void BroadcastPowerUpStates()
    {
        foreach (PowerUp powerUp in Enum.GetValues(typeof(PowerUp)))
            OnPowerUpChanged?.Invoke(powerUp, HasPowerUp(powerUp));
    }
    #endregion
    private void ApplyCloakVisual(bool cloaked)
    {
        if (bodyRenderers == null || bodyRenderers.Length == 0) return;

        // Remote copies stop rendering the cloaked player entirely
        if (_ownershipInitialized && !_isLocalOwner)
        {
            // Remote copies switch the renderers off instead of fading them, so other players see
            // nothing.
            for (int i = 0; i < bodyRenderers.Length; i++)
                if (bodyRenderers[i] != null) bodyRenderers[i].enabled = !cloaked;
            return;
        }

        for (int i = 0; i < bodyRenderers.Length; i++)
        {
            SkinnedMeshRenderer smr = bodyRenderers[i];
            if (smr == null) continue;

            if (cloaked)
            {
                // Recapture the opaque material only when the current shared material is a new
                // one (not our own cloak material), so cloaking again while cloaked is a no-op
                if (smr.sharedMaterial != null && smr.sharedMaterial != _cloakMaterials[i])
                {
                    // A new base material makes a stale clone of the old one useless
                    if (_opaqueMaterials[i] != smr.sharedMaterial && cloakMaterial == null)
                        _cloakMaterials[i] = null;
                    _opaqueMaterials[i] = smr.sharedMaterial;
                }
                if (_cloakMaterials[i] == null)
                {
                    if (cloakMaterial != null)
                    {
                        _cloakMaterials[i] = cloakMaterial;
                    }
                    else
                    {
                        // Transparent clone of the character's own material so only the
                        // body goes see-through — don't recolor the whole model.
                        Material baseMat = _opaqueMaterials[i] != null ? _opaqueMaterials[i] : smr.sharedMaterial;
                        if (baseMat == null) continue;
                        _cloakMaterials[i] = new Material(baseMat);
                        MakeTransparent(_cloakMaterials[i], cloakOpacity);
                    }
                }
                smr.sharedMaterial = _cloakMaterials[i];
            }
            else if (_opaqueMaterials[i] != null)
            {
                smr.sharedMaterial = _opaqueMaterials[i];
            }
        }
    }

    private static void MakeTransparent(Material m, float alpha)
    {
        // URP/Lit transparent setup
        m.SetOverrideTag("RenderType", "Transparent");
        m.SetFloat("_Surface", 1f);            // Transparent
        m.SetFloat("_Blend", 0f);              // Alpha
        m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetFloat("_ZWrite", 0f);
        m.SetFloat("_AlphaClip", 0f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.DisableKeyword("_ALPHATEST_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        // Set alpha on common color props across shaders
        if (m.HasProperty("_BaseColor"))
        {
            Color c = m.GetColor("_BaseColor");
            c.a = alpha;
            m.SetColor("_BaseColor", c);
        }
        if (m.HasProperty("_Color"))
        {
            Color c = m.GetColor("_Color");
            c.a = alpha;
            m.SetColor("_Color", c);
        }
    }

    #region Crouch Handling
    private void OnCrouchPressed(InputAction.CallbackContext context)
    {
        _crouchHeld = true;
        _animator.SetBool(IsCrouch, true);
    }

    private void OnCrouchReleased(InputAction.CallbackContext context)
    {
        _crouchHeld = false;
        _animator.SetBool(IsCrouch, false);
    }
    #endregion
    #region Dash Handling
    private void OnDashPressed(InputAction.CallbackContext obj)
    {
        if (!hasDash) return;
        if (_ownershipInitialized && !_isLocalOwner) return;
        if (_scriptedMotion != null) return;   // an outside sequence owns the action buttons too
        if (IsKnockedBack) return;

        if (useControllableBoost)
        {
            if (_boostActivating) return;
            // In hold mode a press always switches the boost on; the release switches it off.
            bool toggle = boostIsToggle ? !_boostOn : true; // a hold press always switches it on
            // The activation animation only plays when switching on, and never in the water.
            if (toggle && boostActivationAnimation && _state != CharacterState.Swimming)
            {
                // Switching on plays the Power_Up activation first (not in the water)
                StartCoroutine(BoostActivationSequence());
                return;
            }
            _boostOn = toggle;
            return;
        }

        TryStartDash();
    }

    private void OnDivePressed(InputAction.CallbackContext obj)
    {
        if (_ownershipInitialized && !_isLocalOwner) return;
        if (_scriptedMotion != null) return;
        if (IsKnockedBack) return;
        // Already in the water: the swimming animator owns the body
        if (_state == CharacterState.Swimming) return;

        if (_animSync != null) _animSync.SetTrigger(Dive);
        else _animator.SetTrigger(Dive);
    }

    /// <summary>
    /// Plays the Power_Up animation and suspends every enabled input action for
    /// <see cref="boostActivationTime"/> seconds, then switches the boost on (if the
    /// power-up is still active).
    /// </summary>
    private IEnumerator BoostActivationSequence()
    {
        _boostActivating = true;

        if (_animSync != null) _animSync.SetTrigger(PowerUpTrigger);
        else _animator.SetTrigger(PowerUpTrigger);
        OnBoostActivation?.Invoke(boostActivationTime);
        _boostSuspended.Clear();
        // Every InputActionReference field that is enabled right now is disabled, found through
        // reflection. Only those are re-enabled at the end, so actions that were already off stay
        // off.
        foreach (FieldInfo field in typeof(PlayerController).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.FieldType != typeof(InputActionReference)) continue;
            var actionRef = field.GetValue(this) as InputActionReference;
            if (actionRef == null || actionRef.action == null || !actionRef.action.enabled) continue;
            actionRef.action.Disable();
            _boostSuspended.Add(actionRef.action);
        }
        // The stored stick is zeroed so the character stands still during the activation.
        _moveInput = Vector2.zero;
        float t = 0f;
        // The wait ends early if the power-up runs out, and then the boost does not come on.
        while (t < boostActivationTime && hasDash)
        {
            t += Time.deltaTime;
            yield return null;
        }
        foreach (InputAction action in _boostSuspended)
            if (action != null) action.Enable();
        _boostSuspended.Clear();
        _boostActivating = false;
        if (hasDash) _boostOn = true;
    }

    private bool DashHeld()
    {
        foreach (InputControl control in dashAction.action.controls)
            if (control.IsPressed()) return true;
        return false;
    }

    private void OnDashReleased(InputAction.CallbackContext obj)
    {
        // Hold-to-run mode: let go, slow down. Toggle mode ignores the release.
        if (useControllableBoost && !boostIsToggle) _boostOn = false;
    }

    /// <summary>
    /// Invoked when the boost activation starts, with how long the activation lasts.
    /// </summary>
    public event Action<float> OnBoostActivation;

    /// <summary>True while the controllable boost is on.</summary>
    public bool IsBoosting => _boostOn && hasDash;
    /// <summary>Current ramped boost multiplier (1 = off, <see cref="boostMultiplier"/> = full).</summary>
    public float BoostFactor => _boostFactor;

    /// <summary>Current stamina in percent (0-100) for the HUD bar</summary>
    public float CurrentStamina => _currentStamina;

    private void OnDiveReleased(InputAction.CallbackContext obj)
    {
        if (_ownershipInitialized && !_isLocalOwner)
            return;

        if (_animSync != null) _animSync.ResetTrigger(Dive);
        else _animator.ResetTrigger(Dive);
    }
    #endregion
    #region Input Values Handling
    private void OnMoveChanged(InputAction.CallbackContext context)
    {
        _moveInput = context.ReadValue<Vector2>();
        AnimationVelocityChanged();
    }
    #endregion
    private void AnimationVelocityChanged()
    {
        _animator.SetBool(IsMoving, true);
        UpdateAnimatorVelocity();
    }

    private void AnimationSprintVelocityChanged()
    {
        UpdateAnimatorVelocity();
    }

    private void UpdateAnimatorVelocity()
    {
        if (_cam == null) return;

        // Same camera-relative basis as GetCameraRelativeInput
        Vector3 camForward = Vector3.ProjectOnPlane(_cam.transform.forward, Vector3.up).normalized;
        // Up × camForward gives camera right on the ground plane, so the stick's x axis maps to
        // screen right.
        Vector3 camRight = Vector3.Cross(Vector3.up, camForward);
        Vector3 move = camForward * _moveInput.y + camRight * _moveInput.x;
        if (move.sqrMagnitude > 0.0001f) move.Normalize();
        _moveDirection = move;

        // Blend: raw stick magnitude, times the sprint multiplier the sprint button sets
        float targetBlend = Mathf.Clamp01(_moveInput.magnitude);
        // The blend target is stick magnitude times the sprint multiplier: a half stick while
        // walking gives 0.25.
        _inputMagnitude = targetBlend * _speedMultiplier;
    }

    private void OnSprintCanceled(InputAction.CallbackContext obj)
    {
        SetSprint(false);
    }

    private void OnSprintPressed(InputAction.CallbackContext obj)
    {
        SetSprint(true);
    }



    private void BlendMultiplier(float target)
    {
        _speedMultiplier = target;
        UpdateAnimatorVelocity();
    }

    // ---- Sprint ---------------------------------------------------------

    /// <summary>The sprint request changed; the HUD's glow is the subscriber.</summary>
    public event Action<bool> OnSprintChanged;

    /// <summary>A press was refused (exhausted): the HUD pulses the stamina bar on it.</summary>
    public static event Action OnSprintRefused;

    /// <summary>True while sprint is requested.</summary>
    public bool IsSprinting => _sprint;

    /// <summary>Mobile sprint button: press/release without the InputAction round trip.
    /// Goes through the same gate as SetSprint.</summary>
    public void RequestSprint(bool value) => SetSprint(value);

    /// <summary>Toggle binding - same control the hold button reaches, as a toggle.</summary>
    public void ToggleSprint() => SetSprint(!_sprint);

    private void SetSprint(bool value)
    {
        // The single chokepoint every sprint source goes through
        if (value == _sprint) return;

        // Exhausted refuses the press; the bar pulses so the player sees why
        if (value && _currentStamina < minStaminaToUse)
        {
            if (_isLocalOwner) OnSprintRefused?.Invoke();
            return;
        }

        _sprint = value;
        AnimationSprintVelocityChanged();
        // The multiplier is 1 while sprinting and walkThreshold otherwise. A full stick walk feeds
        // 0.5 into the Velocity blend and a full stick sprint feeds 1.
        BlendMultiplier(value ? 1f : walkThreshold);
        OnSprintChanged?.Invoke(_sprint);
    }

    private void OnMoveCanceled(InputAction.CallbackContext context)
    {
        // The current Velocity is stored in StopVelocity before it is zeroed, so the stop clip can
        // tell a walk stop from a sprint stop.
        _animator.SetFloat(StopVelocity, _animator.GetFloat(Velocity));
        _inputMagnitude = 0;
        _animator.SetBool(IsMoving, false);
        _moveInput = Vector2.zero;
        _animator.SetFloat(Velocity, 0f);
    }

    private void OnAnimatorMove()
    {
        // Remote copies get no root-motion sum. With this override in place, the animator does not
        // move them either.
        if (!_isLocalOwner) return;
        // With AnimatePhysics, several animator updates can fall between motor steps, so the
        // deltas are summed rather than overwritten.
        _rootMotionPositionDelta += _animator.deltaPosition;
        _rootMotionRotationDelta = _animator.deltaRotation * _rootMotionRotationDelta;
    }

    /// <summary>
    /// 0..1 while the jump button is held and nothing has fired yet; 0 when not charging.
    /// </summary>
    public float JumpCharge => _isChargingJump ? _jumpCharge : 0f;
    public bool  IsChargingJump => _isChargingJump;
    /// <summary>Charge at which the jump reaches the full (1.0) height, 0..1.</summary>
    public float FullHeightCharge => Mathf.Clamp01(Mathf.InverseLerp(minJumpHeightFrac, maxJumpHeightFrac, 1f));

    private void StartJumpCharge()
    {
        _isChargingJump = true;
        _jumpCharge = 0f;
        _landCarryTimer = 0f; // the carry must not override an intentionally slowed crouch
        _animator.SetBool(JumpCharging, true);
    }

    private void CancelJumpCharge()
    {
        if (!_isChargingJump) return;
        _isChargingJump = false;
        _jumpCharge = 0f;
        if (_animator != null) _animator.SetBool(JumpCharging, false);
    }

    /// <summary>
    /// Takes off with the given height fraction. From a charge, the horizontal is replaced by
    /// the stick's direction at a speed sized by the charge - a full hold is a longer jump,
    /// not just a higher one.
    /// </summary>
    private void LaunchJump(ref Vector3 currentVelocity, float heightFrac, bool fromCharge = false, float charge = 0f)
    {
        _isChargingJump = false;
        _animator.SetBool(JumpCharging, false);
        _motor.ForceUnground(0.1f);
        if (fromCharge)
        {
            // Replace, don't keep, the run momentum: it was slowing to nothing while charging
            Vector3 stickDir = GetCameraRelativeInput();
            // The run speed is thrown away here. The new horizontal is the stick direction at
            // airMaxSpeed × boost × Lerp(1, 1.4, charge). A full charge at full stick leaves at
            // 9.5 × 1.4 = 13.3 m/s, a tap at 9.5 m/s.
            currentVelocity = stickDir.sqrMagnitude > joystickDeadZone
                ? stickDir.normalized * (Mathf.Clamp01(stickDir.magnitude) * airMaxSpeed * _boostFactor
                                         * Mathf.Lerp(1f, maxChargeDistanceMult, charge))
                : Vector3.zero; // released with the stick centered: straight up
        }
        // The speed is jumpSpeed times the square root of the fraction, so the apex height follows
        // the fraction directly. A fraction of 1 reaches jumpSpeed² / (2·|gravity|), which is 64 /
        // 50 = 1.28 m at the defaults.
        float jumpVelocity = jumpSpeed * Mathf.Sqrt(Mathf.Max(0f, heightFrac));
        // This replaces the vertical part of the velocity instead of adding to it. A fall speed at
        // take-off (coyote jump) or a slope component therefore never eats into the jump.
        currentVelocity = currentVelocity + (Vector3.up * jumpVelocity
                                             - Vector3.Project(currentVelocity, Vector3.up));
        // The timer is pushed past the coyote window so the same ground contact cannot fire a
        // second buffered jump in the following frames.
        _timeSinceLastAbleToJump = coyoteTime + 1f; // already committed to this jump
        _animator.SetBool(OnJump, true);
    }

    private void OnJumpPressed(InputAction.CallbackContext obj)
    {
        if (_ownershipInitialized && !_isLocalOwner)
            return;
        if (_scriptedMotion != null) return;

        // A press is a jump intent for the buffer window, read by whichever state handles it
        _jumpRequested = true;

        // On the ground the press gathers power and fires on release
        _jumpHeld = true;
        _timeSinceJumpRequested = 0f;
    }

    private void OnJumpReleased(InputAction.CallbackContext obj)
    {
        if (_ownershipInitialized && !_isLocalOwner)
            return;

        // The buffered jump stays (it may still fire from the ground); only the hold read changes
        _jumpHeld = false;
    }
    #endregion

    public KinematicCharacterMotor Motor => _motor;
    public Vector3 CurrentVelocity => _motor != null ? _motor.Velocity : Vector3.zero;
    public bool IsGrounded => _motor != null && _motor.GroundingStatus.IsStableOnGround;
    public bool IsRidingMover => _motor != null && _motor.AttachedRigidbody != null;

    public void AddImpulse(Vector3 impulse, bool unground = true)
    {
        if (_ownershipInitialized && !_isLocalOwner)
            return;

        _internalVelocityAdd += impulse;
        if (unground)
        {
            _ungroundOnImpulse = true;
        }
        // An upward impulse is a jump-type boost: let the air pose take over
        if (impulse.y > 2f)
        {
            // Any upward impulse over 2 m/s counts as a launch. The fall pose stays off until
            // touchdown, and the jump pose plays.
            _launchedAirborne = true;
            _animator.SetBool(OnJump, true);
        }
    }

    /// <summary>
    /// Launch that keeps its full horizontal momentum in the air (no drift bleed-off).
    /// </summary>
    public void LaunchAimed(Vector3 velocity)
    {
        LaunchWithVelocity(velocity);
        _holdLaunchMomentum = true; // aimed launches fly their full distance
    }

    /// <summary>
    /// Sets the character's velocity directly (bypasses the add-then-process queue).
    /// </summary>
    public void LaunchWithVelocity(Vector3 velocity)
    {
        if (_ownershipInitialized && !_isLocalOwner)
            return;

        _motor.ForceUnground(0.1f);
        _motor.BaseVelocity = velocity;
        // A direct launch drops any queued impulse, so nothing is added on top of the aimed
        // velocity.
        _internalVelocityAdd = Vector3.zero;
        _ungroundOnImpulse = false;

        // A rising launch is a jump-type boost (same rule as AddImpulse)
        if (velocity.y > 2f)
        {
            _launchedAirborne = true;
            _animator.SetBool(OnJump, true);
        }
    }

    #region ICharacterController Methods
    public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
    {
        // Remote replicas never integrate velocity locally
        if (!_isLocalOwner)
            return;

        // A zero step would divide by zero wherever root motion is turned into a velocity.
        if (deltaTime <= 0f) return;

        // A scripted sequence owns the body outright
        if (_scriptedMotion != null)
        {
            // The buffered jump is dropped every frame of the sequence. A press made while
            // scripted cannot fire the moment control comes back.
            _jumpRequested = false; // nothing buffered steps in after the sequence ends
            _scriptedMotion.ScriptedVelocity(ref currentVelocity, deltaTime);
            return;
        }

        // Frozen: no steering, no jumping, no dash, no traversal
        if (IsFrozen)
        {
            currentVelocity = Vector3.zero;
            _jumpRequested = false;
            CancelJumpCharge();
            return;
        }

        // Expire a stale buffered jump so jumping stays responsive
        _timeSinceJumpRequested += deltaTime;
        // A press older than jumpBufferTime (0.15 s) is forgotten. Landing later than that after
        // pressing does not jump.
        if (_timeSinceJumpRequested > jumpBufferTime)
            _jumpRequested = false;

        // ---- State-specific behavior ----
        switch (_state)
        {
            case CharacterState.LedgeHanging:
                HandleHanging(ref currentVelocity, deltaTime);
                return;

            case CharacterState.WallClimbing:
                HandleWallClimbing(ref currentVelocity, deltaTime);
                return;

            case CharacterState.ClimbingOver:
                HandleClimbingOver(ref currentVelocity, deltaTime);
                return;

            case CharacterState.Dashing:
                HandleDash(ref currentVelocity, deltaTime);
                return;

            case CharacterState.MushroomTraversal:
                HandleMushroomTraversal(ref currentVelocity, deltaTime);
                return;

            case CharacterState.Swimming:
                HandleSwimming(ref currentVelocity, deltaTime);
                return;

            default:
                // These two timers only advance in Default. The regrab and reattach cooldowns
                // therefore count time spent free of the wall or ledge, not time spent in other
                // states.
                _timeSinceLedgeReleased += deltaTime;
                _timeSinceWallDetached += deltaTime;

                // Dropped or walked into deep water: start swimming
                if (!IsKnockedBack && TryEnterWater(ref currentVelocity))
                    return;
                break;
        }
        // Default state: full control

        // An active knockback overrides steering, grabs and buffered jumps
        if (IsKnockedBack)
        {
            _jumpRequested = false;
            if (_motor.GroundingStatus.IsStableOnGround)
            {
                _timeSinceLastAbleToJump = 0f;
                _airJumpsUsed = 0;
                // Touched down inside the stagger: skid to a stop
                Vector3 groundedVelocity = Vector3.ProjectOnPlane(currentVelocity, _motor.GroundingStatus.GroundNormal);
                // The knockback branch returns before steering, grabs and jumps. A landed
                // knockback only skids toward zero at knockbackGroundDecel: 25 m/s² stops a 10 m/s
                // hit in 0.4 s.
                currentVelocity = Vector3.MoveTowards(groundedVelocity, Vector3.zero, knockbackGroundDecel * deltaTime);
            }
            else
            {
                _timeSinceLastAbleToJump += deltaTime;
                currentVelocity = currentVelocity + Vector3.up * (_gravity * deltaTime);
            }
            return;
        }

        // Ground probe
        if (_motor.GroundingStatus.IsStableOnGround)
        {
            _timeSinceLastAbleToJump = 0f;
            _airJumpsUsed = 0; // grounded: the mid-air jump is available again

            Vector3 groundedVelocity = Vector3.ProjectOnPlane(currentVelocity, _motor.GroundingStatus.GroundNormal);
            if (!_motor.LastGroundingStatus.IsStableOnGround)
            {
                // Landing frame only: remember the forward landing speed for a short carry
                _landCarrySpeed = Mathf.Min(Mathf.Max(0f, Vector3.Dot(currentVelocity, transform.forward)),
                                            airMaxSpeed * _boostFactor);
                _landCarryTimer = landCarryTime;
            }
            // Root motion accumulated over this motor step is turned into a velocity. Only its
            // component along the heading is used, so sideways root drift in a clip never moves
            // the capsule.
            Vector3 rootMotionVelocity = _rootMotionPositionDelta / deltaTime;
            rootMotionVelocity = transform.forward * Vector3.Dot(rootMotionVelocity, transform.forward);
            // Root motion drives the ground speed along the character's heading
            rootMotionVelocity = Vector3.ProjectOnPlane(rootMotionVelocity, _motor.GroundingStatus.GroundNormal);
            // On the ground, speed comes only from the animation. The boost works by scaling that
            // root motion, not by adding speed.
            currentVelocity = rootMotionVelocity * _boostFactor;

            // Landing carry: hold the landing speed briefly while the stick is held;
            // a released stick ends the carry
            if (_landCarryTimer > 0f)
            {
                _landCarryTimer -= deltaTime;
                if (_moveInput.sqrMagnitude <= joystickDeadZone)
                    _landCarryTimer = 0f;
                else if (currentVelocity.magnitude < _landCarrySpeed)
                    currentVelocity = Vector3.ProjectOnPlane(transform.forward * _landCarrySpeed,
                                      _motor.GroundingStatus.GroundNormal);
            }

            // Charging: brake hard into the crouch
            if (_isChargingJump)
                currentVelocity = Vector3.MoveTowards(groundedVelocity, Vector3.zero,
                                                      chargeBrakeDecel * deltaTime);

            // The push component may rewrite the grounded velocity. It runs after the carry and
            // the charge brake so its result is the one the dive and wall checks see.
            if (_pushSync != null) _pushSync.ApplyGroundVelocity(ref currentVelocity, _motor.GroundingStatus.GroundNormal);

            // Walking off a ledge over deep water: leap into it
            if (TryDiveLeap(ref currentVelocity)) return;

            // Grounded and walking into a climbable wall: latch onto it
            if (TryAttachToWall())
            {
                currentVelocity = Vector3.zero;
                return;
            }
        }
        else
        {
            _timeSinceLastAbleToJump += deltaTime;

            // ---- Arcade air control ----
            // Below airMaxSpeed the stick steers toward a speed target and releasing it
            // lets the arc coast to a landing. Above that the horizontal is never braked,
            // and the stick still bends it with the same acceleration.
            Vector3 stickDir = GetCameraRelativeInput();
            Vector3 velocityPlanar = Vector3.ProjectOnPlane(currentVelocity, Vector3.up);
            Vector3 velocityVert = currentVelocity - velocityPlanar;

            if (stickDir.sqrMagnitude > joystickDeadZone)
            {
                float stickMag = Mathf.Clamp01(stickDir.magnitude);
                // Boosted, the stick can build up to boostAirMultiplier times the normal cruise
                float boostAirMax = Mathf.Lerp(1f, boostAirMultiplier,
                    Mathf.InverseLerp(1f, boostMultiplier, _boostFactor));
                // The target speed is never below the current planar speed. The stick can bend
                // fast momentum around but never brake it. Only the no-input branch below slows
                // the character, and only at or under airMaxSpeed.
                float targetSpeed = Mathf.Max(airMaxSpeed * boostAirMax * stickMag, velocityPlanar.magnitude);
                Vector3 targetPlanar = stickDir.normalized * targetSpeed;
                velocityPlanar = Vector3.MoveTowards(velocityPlanar, targetPlanar,
                    airControlAcceleration * deltaTime);
            }
            else if (!_holdLaunchMomentum && velocityPlanar.magnitude <= airMaxSpeed)
            {
                // Drift bleed-off only below the cruise speed, and never on an aimed launch
                velocityPlanar = Vector3.MoveTowards(velocityPlanar, Vector3.zero,
                    airBrakeDeceleration * deltaTime);
            }

            currentVelocity = velocityPlanar + velocityVert;
            currentVelocity = currentVelocity + Vector3.up * (_gravity * deltaTime);

            // The water-exit mantle is checked before ledge and wall grabs, so the climb-out leap
            // is not caught by an ordinary ledge grab on the same rock.
            if (TickWaterExitLeap(ref currentVelocity)) return;

            TickDiveIntoWater(currentVelocity); // falling toward deep water: switch to the dive pose

            // Auto-grab only while falling or rising slowly — never clamp a fast jump
            if (currentVelocity.y <= maxGrabAscendSpeed && TryGrabLedge())
            {
                currentVelocity = Vector3.zero;
                return;
            }

            if (TryAttachToWall())
            {
                currentVelocity = Vector3.zero;
                return;
            }
        }

        // ---- Ground/air jump handling ----
        bool grounded = _motor.GroundingStatus.IsStableOnGround;

        // Buffered jump fires once coyote time allows it
        if (_jumpRequested && _timeSinceLastAbleToJump <= coyoteTime)
        {
            _jumpRequested = false;
            if (grounded)
                StartJumpCharge(); // charges on the ground, fires on release
            else
                LaunchJump(ref currentVelocity, 1f); // airborne coyote jump: full height
        }

        // Charging: let go with the power gathered, or a full charge fires by itself
        if (_isChargingJump)
        {
            // Once the coyote window has passed, the character has really left the ground. A
            // charge that would fire now would be a free mid-air jump, so it is dropped.
            if (_timeSinceLastAbleToJump > coyoteTime)
            {
                // Left the ground while charging: drop the charge
                CancelJumpCharge();
            }
            else if (!_jumpHeld)
            {
                LaunchJump(ref currentVelocity,
                           Mathf.Lerp(minJumpHeightFrac, maxJumpHeightFrac, _jumpCharge), fromCharge: true, charge: _jumpCharge);
            }
            else
            {
                // The charge rises linearly: at jumpChargeTime 0.35 s it gains about 2.86 per
                // second. It is clamped to 1, and the 0.01 floor keeps a zero charge time from
                // dividing by zero.
                _jumpCharge = Mathf.Min(1f, _jumpCharge + deltaTime / Mathf.Max(0.01f, jumpChargeTime));
                if (_jumpCharge >= 1f)
                    LaunchJump(ref currentVelocity, maxJumpHeightFrac, fromCharge: true, charge: 1f);
            }
        }

        // This runs after the ground/coyote block, so it only sees a press that block did not
        // consume. On the ground _airJumpsUsed is 0 but the press was already taken, so only a
        // press in the air spends an air jump.
        if (_jumpRequested && hasDoubleJump && _airJumpsUsed < maxAirJumps)
        {
            _jumpRequested = false;
            _airJumpsUsed++;
            // Replaces downward speed so the second jump has usable height
            float airJumpSpeed = doubleJumpSpeed > 0f ? doubleJumpSpeed : jumpSpeed;
            _motor.ForceUnground(0.1f);
            // As with the ground jump, the vertical speed is set, not added. A second jump made
            // while falling fast still gets its full airJumpSpeed upward.
            currentVelocity = currentVelocity + (Vector3.up * airJumpSpeed
                                                 - Vector3.Project(currentVelocity, Vector3.up));
            if (_animSync != null) _animSync.SetTrigger(JumpDouble);
            else _animator.SetTrigger(JumpDouble);
        }

        // Apply queued impulse velocity (KCC processes it; requires unground to bypass ground cap)
        if (_internalVelocityAdd.sqrMagnitude > 0f)
        {
            if (_ungroundOnImpulse)
            {
                _motor.ForceUnground(0.1f);
            }
            currentVelocity = currentVelocity + _internalVelocityAdd;
            _internalVelocityAdd = Vector3.zero;
            _ungroundOnImpulse = false;
        }
    }

    /// <summary>Stick input rotated into camera space so "up" is always forward.</summary>
    private Vector3 GetCameraRelativeInput()
    {
        if (_cam == null) return Vector3.zero;

        Vector3 camForward = Vector3.ProjectOnPlane(_cam.transform.forward, Vector3.up).normalized;
        Vector3 camRight = Vector3.Cross(Vector3.up, camForward);
        Vector3 direction = camForward * _moveInput.y + camRight * _moveInput.x;
        // Only over-long input is normalized. A half-tilted stick stays at half length so speeds
        // can scale with it.
        if (direction.sqrMagnitude > 1f) direction.Normalize();
        return direction;
    }

    /// <summary>
    /// Finds the nearest walkable footing below a point, at most <paramref name="maxDrop"/> under it.
    /// </summary>
    private bool ProbeFooting(Vector3 point, float maxDrop, out RaycastHit best)
    {
        int mask = groundMask.value | ledgeMask.value | climbableMask.value;
        // The ray starts DashProbeRise (0.6) above the point, so a step up to that height is still
        // found as footing.
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * DashProbeRise, Vector3.down,
            DashProbeRise + maxDrop, mask, QueryTriggerInteraction.Ignore);

        best = default;
        float bestDistance = float.MaxValue;
        foreach (RaycastHit hit in hits)
        {
            // The character's own colliders are skipped so the probe never finds footing on the
            // player.
            if (hit.collider.transform.IsChildOf(transform)) continue; // the character's own parts
            // Normals with y below 0.5 (steeper than 60°) are skipped, so wall faces are not taken
            // as footing.
            if (hit.normal.y < 0.5f) continue;                         // a wall is not footing

            if (hit.distance >= bestDistance) continue;
            bestDistance = hit.distance;
            best = hit;
        }
        return bestDistance < float.MaxValue;
    }

    /// <summary>
    /// How far the dash can travel without the capsule overhanging a drop: footing is probed
    /// in steps along the dash, and a dash that meets a drop stops the capsule radius plus
    /// <see cref="dashEdgeMargin"/> short of it.
    /// </summary>
    private float ComputeSafeDashDistance(Vector3 dir)
    {
        // The probe starts from the current position. The returned distance is measured along the
        // dash from here, and HandleDash measures travel against _dashStartPos, which is set to
        // the same point.
        Vector3 start = _motor.TransientPosition;

        float distance = 0f;
        // Footing is probed every 0.2 m out to dashDistance. The small epsilon keeps the final 5.0
        // m step despite float drift in the accumulated sum.
        for (float ahead = DashProbeStep; ahead <= dashDistance + 0.0001f; ahead += DashProbeStep)
        {
            // The loop stops at the first step with no footing within dashMaxStepDown. Ground
            // beyond a gap is never reached.
            if (!ProbeFooting(start + dir * ahead, dashMaxStepDown, out _)) break; // drop ahead
            distance = ahead;
        }

        if (distance >= dashDistance - 0.0001f) return dashDistance; // clear path, full dash

        // Stop where the capsule's leading edge is dashEdgeMargin short of the drop.
        float radius = _capsule != null ? _capsule.radius : 0.3f;
        // With the last footing at 2.0 m, a 0.3 m radius and 0.1 m margin, the dash stops at 1.6
        // m. A drop right in front gives 0, and the dash only plays in place.
        return Mathf.Max(0f, distance - (radius + dashEdgeMargin));
    }

    private void TryStartDash()
    {
        // Pressing dash again during a dash chains it: the cooldown is skipped and the Dash state
        // is restarted with a cross-fade. From any other non-Default state the press is ignored.
        bool chain = _state == CharacterState.Dashing;
        if (!chain && _state != CharacterState.Default) return;
        // A dash only starts on stable ground, because its safe distance is based on footing
        // probes from here.
        if (!_motor.GroundingStatus.IsStableOnGround) return;
        if (!chain && _timeSinceDash < dashCooldown) return;

        Vector3 dir = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (dir.sqrMagnitude < 0.0001f) return;
        dir.Normalize();

        _dashDir = dir;
        _dashStartPos = _motor.TransientPosition;
        _dashTargetDistance = ComputeSafeDashDistance(dir);
        _dashElapsed = 0f;
        _timeSinceDash = 0f;

        // A chained dash restarts the Dash state with a short cross-fade
        if (chain)
        {
            if (_animSync != null)
                _animSync.CrossFadeState(DashStateHash, DashChainBlend);
            else
                _animator.CrossFadeInFixedTime(DashStateHash, DashChainBlend, 0, 0f);
        }
        else if (_animSync != null)
            _animSync.SetTrigger(Dash);
        else
            _animator.SetTrigger(Dash);

        TransitionToState(CharacterState.Dashing);
    }

    /// <summary>
    /// True while the Dash state is still driving the base layer, including the blend into it.
    /// </summary>
    private bool DashClipStillDriving()
    {
        if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == DashStateHash) return true;
        return _animator.IsInTransition(0)
            && _animator.GetNextAnimatorStateInfo(0).shortNameHash == DashStateHash;
    }

    /// <summary>
    /// Moves the dash toward its target distance within the travel time, then holds until the
    /// Dash clip releases the animator (or <see cref="dashMaxHoldTime"/> runs out).
    /// </summary>
    private void HandleDash(ref Vector3 currentVelocity, float deltaTime)
    {
        _dashElapsed += deltaTime;
        // Travel speed comes from the full dash distance, not the shortened safe one. A short dash
        // moves at the same 16.7 m/s and just ends sooner.
        float travelSpeed = dashDistance / Mathf.Max(dashTravelTime, 0.0001f);

        if (!_motor.GroundingStatus.IsStableOnGround)
        {
            // The dash ends when the ground drops away. The burst speed is handed to Default,
            // where air control takes over from that velocity.
            currentVelocity = _dashDir * travelSpeed; // keep the burst going if the ground drops away
            TransitionToState(CharacterState.Default);
            return;
        }

        float travelled = Vector3.Dot(_motor.TransientPosition - _dashStartPos, _dashDir);
        float remaining = _dashTargetDistance - travelled;
        // 1mm is treated as blocked
        if (remaining > 0.001f && _dashElapsed < dashTravelTime)
        {
            // The speed is capped at remaining / deltaTime, so the last step lands exactly on the
            // target instead of overshooting the safe edge.
            currentVelocity = Vector3.ProjectOnPlane(_dashDir * Mathf.Min(travelSpeed, remaining / deltaTime),
                                                     _motor.GroundingStatus.GroundNormal);
            return;
        }

        // Target reached: stand still until the travel time is up and the clip lets go
        currentVelocity = Vector3.zero;
        // After the target is reached the character stands still until the travel time is up. Then
        // it waits for the Dash clip to finish, for at most dashMaxHoldTime.
        if (_dashElapsed < dashTravelTime) return;
        if (_dashElapsed < dashMaxHoldTime && DashClipStillDriving()) return;
        TransitionToState(CharacterState.Default);
    }

    private void HandleMushroomTraversal(ref Vector3 currentVelocity, float deltaTime)
    {
        switch (_mushPhase)
        {
            case MushroomPhase.Centering:
            {
                if (_currentPad == null)
                {
                    TransitionToState(CharacterState.Default);
                    return;
                }
                Vector3 to = _currentPad.Center - _motor.TransientPosition;
                to.y = 0f;
                float dist = to.magnitude;
                if (dist <= mushCenterArriveRadius)
                {
                    currentVelocity = Vector3.zero;
                    _animator.SetBool(IsMoving, false);
                    _inputMagnitude = 0f;
                    _mushPhase = MushroomPhase.Choosing;
                }
                else
                {
                    // The step speed is capped at dist / deltaTime, so the glide stops on the pad
                    // center instead of circling it.
                    Vector3 step = to / dist * Mathf.Min(mushCenteringSpeed, dist / deltaTime);
                    if (_motor.GroundingStatus.IsStableOnGround)
                        step = Vector3.ProjectOnPlane(step, _motor.GroundingStatus.GroundNormal);
                    currentVelocity = step;
                    _animator.SetBool(IsMoving, true);
                    _inputMagnitude = walkThreshold;
                }
                return;
            }

            case MushroomPhase.Choosing:
            {
                currentVelocity = Vector3.zero;
                _inputMagnitude = 0f;
                _animator.SetBool(IsMoving, false);

                Vector3 stickDir = GetCameraRelativeInput();
                // The stick has to pass mushChooseThreshold before a direction is chosen; smaller
                // deflections keep the character waiting.
                if (stickDir.magnitude < mushChooseThreshold) return;

                Vector3 chosen = SnapTo8Way(stickDir);
                // With no target in that direction nothing happens, and the player can try another
                // direction.
                if (!FindTraversalTarget(chosen, out Vector3 target)) return;

                _motor.ForceUnground(0.1f);
                currentVelocity = SolveBallisticLaunch(_motor.TransientPosition, target, mushArcHeight);
                _mushFlightTime = 0f;
                _mushPhase = MushroomPhase.Flying;
                _animator.SetBool(OnJump, true);
                return;
            }

            default: // Flying
            {
                _mushFlightTime += deltaTime;
                // Landing on another pad starts centering there, which chains hops. Any other
                // landing hands control back to Default.
                if (_motor.GroundingStatus.IsStableOnGround)
                {
                    var pad = _motor.GroundingStatus.GroundCollider != null
                        ? _motor.GroundingStatus.GroundCollider.GetComponentInParent<MushroomPad>()
                        : null;
                    if (pad != null)
                    {
                        _currentPad = pad;
                        _mushPhase = MushroomPhase.Centering;
                    }
                    else
                    {
                        TransitionToState(CharacterState.Default);
                    }
                    currentVelocity = Vector3.zero;
                    return;
                }

                // Gravity arc
                currentVelocity = currentVelocity + Vector3.up * (_gravity * deltaTime);
                // The timeout keeps a hop that never touches ground from holding the state
                // forever.
                if (_mushFlightTime > mushFlightTimeout)
                    TransitionToState(CharacterState.Default);
                return;
            }
        }
    }

    // Snaps a direction to the nearest of the 8 compass directions
    private static Vector3 SnapTo8Way(Vector3 dir)
    {
        // Atan2(x, z) gives the yaw from +Z, and rounding to 45° picks the nearest compass
        // direction. A stick at (0.9, 0, 0.5) is at about 61° and snaps to 45°.
        float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        angle = Mathf.Round(angle / 45f) * 45f;
        return Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
    }

    /// <summary>
    /// The nearest pad whose center lies in the chosen direction (the angle to the chosen
    /// line is a tie-breaker); failing that, walkable platform ground along that direction.
    /// </summary>
    private bool FindTraversalTarget(Vector3 dir, out Vector3 target)
    {
        target = default;

        Vector3 origin = _currentPad != null ? _currentPad.Center : _motor.TransientPosition;
        MushroomPad best = null;
        float bestScore = float.MaxValue;

        foreach (MushroomPad pad in MushroomPad.All)
        {
            if (pad == null || pad == _currentPad) continue;

            Vector3 delta = pad.Center - origin;
            float rise = delta.y;
            if (rise > mushMaxRise || rise < -mushMaxDrop) continue;

            Vector3 planar = delta;
            planar.y = 0f;
            float dist = planar.magnitude;
            // Pads closer than 1.5 m, planar, are skipped.
            if (dist < 1.5f || dist > mushMaxDistance) continue; // < 1.5 ≈ the same pad, reached by stepping

            float angle = Vector3.Angle(dir, planar);
            if (angle > mushDirectionCone) continue;

            // Distance wins and angle breaks near-ties: 10° off the chosen line costs as much as 1
            // m more distance.
            float score = dist + angle * 0.1f;
            if (score < bestScore)
            {
                bestScore = score;
                best = pad;
            }
        }

        if (best != null)
        {
            target = best.Center;
            return true;
        }

        // No mushroom that way: plain platform ground counts too
        int groundMaskValue = groundMask.value | ledgeMask.value;
        // When no pad fits, ground is probed from 2 m out, every mushPlatformProbeStep. Each ray
        // starts 1 m above the highest allowed rise and reaches 1 m below the deepest allowed
        // drop.
        for (float d = 2f; d <= mushMaxDistance; d += mushPlatformProbeStep)
        {
            Vector3 probeOrigin = origin + dir * d + Vector3.up * (mushMaxRise + 1f);
            if (!Physics.Raycast(probeOrigin, Vector3.down, out RaycastHit hit,
                                 mushMaxRise + mushMaxDrop + 2f, groundMaskValue,
                                 QueryTriggerInteraction.Ignore)) continue;

            var pad = hit.collider.GetComponentInParent<MushroomPad>();
            if (pad == _currentPad) continue;
            // A pad found by the ground probe is taken as a target without the rise/drop and slope
            // checks below.
            if (pad != null) { target = pad.Center; return true; }
            // 0.64 is the normal's up component, so surfaces steeper than about 50° are skipped.
            if (hit.normal.y < 0.64f) continue;

            float rise = hit.point.y - origin.y;
            if (rise > mushMaxRise || rise < -mushMaxDrop) continue;

            target = hit.point;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Initial velocity for a gravity-only hop between two points whose apex sits
    /// <paramref name="arcAbove"/> over the higher endpoint.
    /// </summary>
    private Vector3 SolveBallisticLaunch(Vector3 from, Vector3 to, float arcAbove)
    {
        // The apex sits arcAbove over the higher endpoint. Both legs are timed from it. Between
        // two pads at the same height, 10 m apart, with the defaults: vy = √(2·25·3.6) ≈ 13.4 m/s,
        // each leg about 0.54 s, so the horizontal speed is about 9.3 m/s.
        float g = -_gravity;
        float apex = Mathf.Max(from.y, to.y) + arcAbove;
        // The 0.1 m floor keeps the square roots real even when arcAbove is set to zero or below.
        float vy = Mathf.Sqrt(2f * g * Mathf.Max(0.1f, apex - from.y));
        float timeUp = vy / g;
        float timeDown = Mathf.Sqrt(2f * Mathf.Max(0.1f, apex - to.y) / g);
        float total = timeUp + timeDown;

        Vector3 horizontal = to - from;
        horizontal.y = 0f;
        return horizontal / total + Vector3.up * vy;
    }

    /// <summary>
    /// Ledge-grab sweep order: the character's own forward first (the aimed grab beats an
    /// around-grab when both would succeed), then the rest of the compass.
    /// </summary>
    private static readonly float[] GrabSweepAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

    private bool TryGrabLedge()
    {
        // Just let go: no regrab until the cooldown is up
        if (_timeSinceLedgeReleased < regrabCooldown) return false;

        // No ledge geometry assigned in the Inspector: nothing can be grabbed
        if (ledgeMask.value == 0) return false;

        Vector3 up = _motor.CharacterUp;
        Vector3 forward = _motor.CharacterForward;

        for (int i = 0; i < GrabSweepAngles.Length; i++)
        {
            Vector3 dir = Quaternion.AngleAxis(GrabSweepAngles[i], up) * forward;
            // Only the first, forward direction uses the short reach. Every other direction uses
            // at least ledgeGrabDistance, so a smaller around distance never shortens it.
            float dist = i == 0
                ? ledgeGrabDistance
                // Around-grabs carry longer reach (see ledgeGrabAroundDistance)
                : Mathf.Max(ledgeGrabDistance, ledgeGrabAroundDistance);
            if (TryGrabLedgeInDirection(dir, dist))
                return true;
        }
        return false;
    }

    private bool TryGrabLedgeInDirection(Vector3 castDir, float castDistance)
    {
        Vector3 up = _motor.CharacterUp;

        // Ray at hand height: finds a wall ahead
        if (!Physics.Raycast(_motor.TransientPosition + up * ledgeGrabHeight, castDir,
                             out RaycastHit wallHit, castDistance, ledgeMask, QueryTriggerInteraction.Ignore))
            return false;

        // Never grab our own parts
        if (wallHit.collider.transform.IsChildOf(transform)) return false;

        // Ledge normal: horizontal, pointing back at the character
        Vector3 wallNormal = Vector3.ProjectOnPlane(wallHit.normal, up).normalized;
        if (wallNormal.sqrMagnitude < 0.001f) return false;

        // Straight down to the exact lip, just inside the wall, then validate the top
        if (!Physics.Raycast(wallHit.point - wallNormal * 0.1f + up * ledgeTopSearchHeight, -up,
                             out RaycastHit topHit, ledgeTopSearchHeight + DashProbeStep, ledgeMask, QueryTriggerInteraction.Ignore))
            return false;
        if (topHit.collider.transform.IsChildOf(transform)) return false; // our own visual parts

        _ledgeWallNormal = wallNormal;
        _ledgeTopPoint = topHit.point;
        _ledgeCollider = wallHit.collider;
        _ledgeLostSince = -1f;

        Debug.Log(string.Format("[Ledge] grabbed '{0}' ({1}, layer {2}, root '{3}') at {4}",
                      wallHit.collider.name, wallHit.collider.GetType().Name,
                      LayerMask.LayerToName(wallHit.collider.gameObject.layer),
                      wallHit.collider.transform.root.name, topHit.point),
                  wallHit.collider);

        // The hang position is hangDistanceFromWall out from the wall, with the capsule base 1.55
        // m under the top. A top at y = 3 puts the base at y = 1.45.
        Vector3 hangPos = wallHit.point + wallNormal * hangDistanceFromWall;
        hangPos.y = topHit.point.y - hangHeightBelowLedge;

        _motor.ForceUnground(0.1f);
        _motor.SetTransientPosition(hangPos);
        TransitionToState(CharacterState.LedgeHanging);
        return true;
    }

    private void HandleHanging(ref Vector3 currentVelocity, float deltaTime)
    {
        // Stay glued: root motion during the shimmy clips only (idle hang is stationary)
        currentVelocity = Vector3.zero;

        Vector3 up = _motor.CharacterUp;

        // Re-validate the ledge every frame: the wall at hand height and its top
        if (Physics.Raycast(_motor.TransientPosition + up * ledgeGrabHeight, -_ledgeWallNormal,
                            out RaycastHit wall, hangDistanceFromWall + DashProbeRise, ledgeMask, QueryTriggerInteraction.Ignore)
            && !wall.collider.transform.IsChildOf(transform)
            && Physics.Raycast(wall.point - _ledgeWallNormal * 0.1f + up * ledgeTopSearchHeight,
                               -up, ledgeTopSearchHeight + DashProbeStep, ledgeMask, QueryTriggerInteraction.Ignore))
        {
            _ledgeLostSince = -1f;
        }
        else
        {
            // Keep a just-vanished edge pinned for a few frames instead of releasing instantly.
            if (_ledgeLostSince < 0f) _ledgeLostSince = Time.time;
            if (Time.time - _ledgeLostSince > 0.12f)
            {
                Debug.Log("[Ledge] ledge vanished (was '"
                          + (_ledgeCollider != null ? _ledgeCollider.name : "destroyed") + "'): releasing");
                _ledgeLostSince = -1f;
                ReleaseLedge();
                return;
            }
        }

        // Buffered jump -> mantle this frame
        if (_jumpRequested)
        {
            _jumpRequested = false;
            TryClimbUp();
            return;
        }

        Vector3 stickDir = GetCameraRelativeInput();

        // Pressing away from the wall lets go instantly
        if (stickDir.sqrMagnitude > joystickDeadZone && Vector3.Dot(stickDir.normalized, _ledgeWallNormal) > 0.5f)
        {
            ReleaseLedge();
            return;
        }

        Vector3 characterUp = _motor.CharacterUp;
        Vector3 characterPos = _motor.TransientPosition;

        // Along-ledge direction (90 degrees to the wall normal)
        Vector3 alongDir = Vector3.Cross(characterUp, -_ledgeWallNormal).normalized;
        float shimmyStick = Vector3.Dot(stickDir, alongDir);
        if (Mathf.Abs(shimmyStick) < shimmyInputThreshold) shimmyStick = 0f;

        // The neighbouring ledge is only adopted when its top surface is validated,
        // so the character never slides off into space
        if (shimmyStick != 0f)
        {
            Vector3 sideDir = alongDir * Mathf.Sign(shimmyStick);
            Vector3 probeOrigin = characterPos + characterUp * ledgeGrabHeight + sideDir * shimmyProbeDistance;

            bool foundSideLedge = false;
            if (Physics.Raycast(probeOrigin, -_ledgeWallNormal, out RaycastHit sideWall,
                                hangDistanceFromWall + 0.4f, ledgeMask, QueryTriggerInteraction.Ignore))
            {
                Vector3 sideNormal = Vector3.ProjectOnPlane(sideWall.normal, characterUp).normalized;
                Vector3 sideOrigin = sideWall.point - sideNormal * 0.1f + characterUp * ledgeTopSearchHeight;
                // The side ledge, with its own normal and top, is adopted before moving. A corner
                // turn follows the new face, and a gap stops the shimmy instead of sliding past
                // the end.
                if (sideNormal.sqrMagnitude > 0.001f &&
                    Physics.Raycast(sideOrigin, -characterUp, out RaycastHit sideTop,
                                    ledgeTopSearchHeight + DashProbeStep, ledgeMask, QueryTriggerInteraction.Ignore))
                {
                    foundSideLedge = true;
                    _ledgeWallNormal = sideNormal;
                    _ledgeTopPoint = sideTop.point;
                }
            }

            if (!foundSideLedge) shimmyStick = 0f;
        }

        if (shimmyStick != 0f)
        {
            Vector3 rootMotionVelocity = _rootMotionPositionDelta / deltaTime;
            // Only the along-ledge part of the shimmy clip's root motion moves the body. The
            // height and wall distance come from the springs below.
            currentVelocity = alongDir * Vector3.Dot(rootMotionVelocity, alongDir);
        }

        // Spring toward the ledge anchors: hang height below the top + wall distance
        float targetHeight = _ledgeTopPoint.y - hangHeightBelowLedge;
        // Height is held by a spring of strength hangSnapSharpness: 0.1 m below the hang line
        // gives 1 m/s upward at the default 10.
        currentVelocity = currentVelocity + characterUp * ((targetHeight - characterPos.y) * hangSnapSharpness);
        if (Physics.Raycast(characterPos + characterUp * ledgeGrabHeight, -_ledgeWallNormal, out RaycastHit wallDist,
                            hangDistanceFromWall + DashProbeRise, ledgeMask, QueryTriggerInteraction.Ignore))
        {
            float wallOffset = wallDist.distance - hangDistanceFromWall;
            currentVelocity = currentVelocity + (-_ledgeWallNormal) * (wallOffset * hangSnapSharpness);
        }

        _animator.SetFloat(LedgeShimmyParam, shimmyStick, shimmyAnimDampTime, deltaTime);
    }

    private void TryClimbUp()
    {
        // The mantle target is 0.4 m inward past the lip and 0.05 m above the top, so the stand
        // check starts just clear of the surface.
        Vector3 target = _ledgeTopPoint - _ledgeWallNormal * climbUpForwardOffset + _motor.CharacterUp * 0.05f;
        // A blocked stand point ignores the press and the character keeps hanging.
        if (!TryFindStandPoint(target, -_ledgeWallNormal, out Vector3 stand)) return;

        _mantleTargetPoint = stand;
        TransitionToState(CharacterState.ClimbingOver);
    }

    /// <summary>
    /// Finds a non-overlapping spot near the ideal stand position, stepping up and inward
    /// (with larger inward steps for the later tries).
    /// </summary>
    private bool TryFindStandPoint(Vector3 ideal, Vector3 inward, out Vector3 stand)
    {
        int mask = groundMask.value | ledgeMask.value | climbableMask.value;
        Vector3 up = _motor.CharacterUp;

        // Eight tries move up and inward from the ideal point: 0.08 m steps for the first four,
        // then 0.1 m inward steps. The last try (i = 7) sits 0.56 m up and 0.7 m in.
        for (int i = 0; i < 8; i++)
        {
            Vector3 point = i < 4
                ? ideal + up * (0.08f * i) + inward * (0.08f * i)
                : ideal + up * (0.08f * i) + inward * (0.1f * i);
            // The negative inflation shrinks the overlap capsule by 0.06 m. Touching the floor it
            // stands on does not count as blocked.
            if (_motor.CharacterOverlap(point, _motor.TransientRotation, _climbOverlapBuffer,
                                        mask, QueryTriggerInteraction.Ignore, -0.06f) == 0)
            {
                stand = point;
                return true;
            }
        }
        // On failure the ideal point is still returned, but callers only use the point when true
        // comes back.
        stand = ideal;
        return false;
    }

    private void ReleaseLedge()
    {
        TransitionToState(CharacterState.Default);
    }

    private bool TryAttachToWall()
    {
        if (!hasStickyGloves) return false;
        if (_currentStamina < minStaminaToUse) return false;   // not enough to grip
        if (climbableMask.value == 0) return false;
        if (_timeSinceWallDetached < wallReattachCooldown) return false;
        // On the ground the character only latches when the stick is pushed. Standing idle next to
        // a climbable wall never attaches.
        if (_motor.GroundingStatus.IsStableOnGround && _moveInput.sqrMagnitude < 0.1f) return false;

        Vector3 up = _motor.CharacterUp;
        if (!Physics.SphereCast(_motor.TransientPosition + up * climbCheckHeight,
                                climbAttachRadius, _motor.CharacterForward,
                                out RaycastHit hit, climbAttachDistance, climbableMask,
                                QueryTriggerInteraction.Ignore))
            return false;

        float angle = Vector3.Angle(hit.normal, up);
        // The angle is measured between the hit normal and up. 90° is a vertical wall; the 60–120°
        // window accepts walls leaning up to 30° either way.
        if (angle < minWallAngle || angle > maxWallAngle) return false;

        // Project onto the horizontal plane so the character never tilts
        Vector3 wall = Vector3.ProjectOnPlane(hit.normal, up).normalized;
        if (wall.sqrMagnitude < 0.001f) return false;
        _climbWallNormal = wall;

        // Snap to the wall distance at the current height
        Vector3 basePos = _motor.TransientPosition;
        Vector3 snappedPos = hit.point + wall * climbWallOffset;
        _motor.ForceUnground(0.1f);
        // The snap keeps the current height and only fixes the distance from the wall, at
        // climbWallOffset (0.55) out from the hit point.
        _motor.SetTransientPosition(new Vector3(snappedPos.x, basePos.y, snappedPos.z));

        TransitionToState(CharacterState.WallClimbing);
        return true;
    }

    private void HandleWallClimbing(ref Vector3 currentVelocity, float deltaTime)
    {
        currentVelocity = Vector3.zero;

        if (!hasStickyGloves || _crouchHeld)
        {
            DetachFromWall();
            return;
        }

        if (_jumpRequested)
        {
            _jumpRequested = false;
            DetachFromWall();
            _motor.ForceUnground(0.1f);
            currentVelocity = _climbWallNormal * wallJumpPushForce + Vector3.up * jumpSpeed;
            _animator.SetBool(OnJump, true);
            return;
        }

        // The wall must still be right next to the chest
        Vector3 up = _motor.CharacterUp;
        if (Physics.Raycast(_motor.TransientPosition + up * climbCheckHeight, -_climbWallNormal,
                            out RaycastHit hit, climbWallOffset + DashProbeRise, climbableMask, QueryTriggerInteraction.Ignore))
        {
            Vector3 wall = Vector3.ProjectOnPlane(hit.normal, up).normalized;
            if (wall.sqrMagnitude > 0.001f) _climbWallNormal = wall;

            // Climbing root motion is projected onto the wall plane, so the clip can move the body
            // up, down and sideways but never into or away from the wall.
            Vector3 rootMotionVelocity = Vector3.ProjectOnPlane(_rootMotionPositionDelta / deltaTime, _climbWallNormal);

            // Spring toward the wall so the distance stays exact
            float gap = hit.distance - climbWallOffset;
            // A proportional spring holds the gap: a 0.1 m error gives 1 m/s toward the wall at
            // sharpness 10.
            rootMotionVelocity += (-_climbWallNormal) * (gap * wallSnapSharpness);

            currentVelocity = rootMotionVelocity;

            // Stick down with ground under the feet lets go
            if (_moveInput.y < -0.1f && _motor.GroundingStatus.FoundAnyGround)
            {
                DetachFromWall();
                return;
            }

            _animator.SetFloat(ClimbXParam, _moveInput.x, climbAnimDampTime, deltaTime);
            _animator.SetFloat(ClimbYParam, _moveInput.y, climbAnimDampTime, deltaTime);
        }
        else
        {
            // Reached the top of the wall: mantle onto the surface
            if (!TryTopOut()) DetachFromWall();
        }
    }

    /// <summary>
    /// Probes for a surface up above the lost wall and mantles onto it.
    /// </summary>
    private bool TryTopOut()
    {
        Vector3 up = _motor.CharacterUp;
        int groundMaskValue = groundMask.value | ledgeMask.value | climbableMask.value;

        // The probe starts 1 m above chest height and 0.3 m past the wall offset, inside the top
        // surface. It searches 2.5 m down for ground, ledge or climbable geometry.
        if (!Physics.Raycast(_motor.TransientPosition + up * (climbCheckHeight + 1f) - _climbWallNormal * (climbWallOffset + 0.3f),
                             -up, out RaycastHit hit, 2.5f, groundMaskValue, QueryTriggerInteraction.Ignore))
            return false;

        Vector3 target = hit.point - _climbWallNormal * climbUpForwardOffset + up * 0.05f;
        if (!TryFindStandPoint(target, -_climbWallNormal, out Vector3 stand)) return false;

        _mantleTargetPoint = stand;
        TransitionToState(CharacterState.ClimbingOver);
        return true;
    }

    /// <summary>
    /// The Climb_Wall_End mantle: rises to lip height first, then moves in over the lip.
    /// The two phases overlap a little for a natural read.
    /// </summary>
    private void HandleClimbingOver(ref Vector3 currentVelocity, float deltaTime)
    {
        _climbOverTimer += deltaTime;
        // t runs 0..1 over climbOverDuration. Past the end it clamps at 1, which also triggers the
        // final snap below.
        float t = Mathf.Clamp01(_climbOverTimer / climbOverDuration);

        // Rise phase: first mantleRisePortion of the clip
        float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / mantleRisePortion));
        // Forward phase: overlaps the tail end of the rise, then closes the last bit
        float forward = Mathf.SmoothStep(0f, 1f,
            Mathf.Clamp01((t - mantleForwardStartPortion) / (1f - mantleForwardStartPortion)));

        Vector3 up = _motor.CharacterUp;
        Vector3 delta = _mantleTargetPoint - _mantleStartPoint;
        float deltaUp = Vector3.Dot(delta, up);
        Vector3 deltaForward = delta - up * deltaUp;

        Vector3 posAtTs = _mantleStartPoint + up * (deltaUp * rise) + deltaForward * forward;
        // The curve gives a position, and the velocity is whatever reaches it this step.
        // Collisions and ground solving are off in this state, so the motor follows the curve
        // exactly.
        currentVelocity = (posAtTs - _motor.TransientPosition) / deltaTime;

        if (t >= 1f)
        {
            currentVelocity = Vector3.zero;
            // The final snap removes any rounding drift, so the character ends exactly on the
            // stand point that TryFindStandPoint checked for free space.
            _motor.SetTransientPosition(_mantleTargetPoint);
            TransitionToState(CharacterState.Default);
        }
    }

    private void DetachFromWall()
    {
        TransitionToState(CharacterState.Default);
    }
    #endregion

    public void UpdateRotation(ref Quaternion currentRotation, float deltaTime)
    {
        if (!_isLocalOwner) return;
        if (_scriptedMotion != null)
        {
            _scriptedMotion.ScriptedRotation(ref currentRotation, deltaTime);
            return;
        }
        if (IsFrozen) return; // planted: no turning during a freeze
        if (IsKnockedBack) return; // the knockback must not steer mid-flight

        if (_state == CharacterState.Swimming)
        {
            // The swimmer only turns while stroking with the stick held. Plunge and rise keep
            // their heading.
            if (_swimPhase != SwimPhase.Swim || _moveInput.sqrMagnitude < joystickDeadZone) return;
            float swimYaw = Mathf.Atan2(_moveInput.x, _moveInput.y) * Mathf.Rad2Deg
                          + (_cam != null ? _cam.transform.eulerAngles.y : 0f);
            currentRotation = Quaternion.Euler(0f, Mathf.SmoothDampAngle(
                currentRotation.eulerAngles.y, swimYaw, ref _turnSmoothVelocity, swimTurnSmoothTime), 0f);
            return;
        }

        // A push in progress decides the facing, at the push's own turn rate
        Vector3 facing;
        // A push in progress sets the facing in Default, taking priority over the stick.
        if (_state == CharacterState.Default && _pushSync != null
            && _pushSync.TryGetFacing(out facing))
        {
            currentRotation = Quaternion.RotateTowards(currentRotation,
                Quaternion.LookRotation(facing, Vector3.up), _pushSync.FaceTurnRate * deltaTime);
            return;
        }

        if (_state == CharacterState.LedgeHanging)
        {
            // Face the wall while hanging/shimmying (hands are on the ledge)
            currentRotation = Quaternion.LookRotation(-_ledgeWallNormal, Vector3.up);
            return;
        }

        if (_state == CharacterState.WallClimbing)
        {
            // Turn into the wall
            Quaternion wallTarget = Quaternion.LookRotation(-_climbWallNormal, Vector3.up);
            // 1 − e^(−k·dt) makes the turn rate independent of frame rate. At 12 the character
            // closes about 18 % of the angle per 1/60 s step.
            currentRotation = Quaternion.Slerp(currentRotation, wallTarget,
                1f - Mathf.Exp(-climbRotationSharpness * deltaTime));
            return;
        }

        if (_state == CharacterState.ClimbingOver)
        {
            // Face into the surface during the mantle over the lip
            currentRotation = Quaternion.LookRotation(-_mantleFacingNormal, Vector3.up);
            return;
        }

        if (_state == CharacterState.Dashing)
        {
            // Snap to the fixed dash direction (no stick steering during the dash)
            currentRotation = Quaternion.LookRotation(_dashDir, Vector3.up);
            return;
        }

        if (_state == CharacterState.MushroomTraversal)
        {
            // Face the pad center, the chosen direction, or the flight direction
            Vector3 faceDir = Vector3.zero;
            switch (_mushPhase)
            {
                case MushroomPhase.Centering:
                    if (_currentPad != null)
                        faceDir = Vector3.ProjectOnPlane(_currentPad.Center - _motor.TransientPosition, Vector3.up);
                    break;
                case MushroomPhase.Choosing:
                    Vector3 stickDir = GetCameraRelativeInput();
                    if (stickDir.sqrMagnitude > joystickDeadZone) faceDir = stickDir;
                    break;
                case MushroomPhase.Flying:
                    faceDir = Vector3.ProjectOnPlane(_motor.Velocity, Vector3.up);
                    break;
            }

            if (faceDir.sqrMagnitude > 0.001f)
                currentRotation = Quaternion.Slerp(currentRotation,
                    Quaternion.LookRotation(faceDir.normalized, Vector3.up), 1f - Mathf.Exp(-10f * deltaTime));
            return;
        }

        if (_moveInput.sqrMagnitude < joystickDeadZone)
        {
            // No steering, but a standing character still squares up to the throw aim
            if (_smokeThrower != null
                && (_smokeThrower.IsAiming || Time.time < _throwFacingUntil)
                && _smokeThrower.AimDirection.sqrMagnitude > 0.001f)
            {
                currentRotation = Quaternion.Slerp(currentRotation,
                    Quaternion.LookRotation(_smokeThrower.AimDirection, Vector3.up),
                    1f - Mathf.Exp(-14f * deltaTime));
            }
            return;
        }

        float targetAngle = Mathf.Atan2(_moveInput.x, _moveInput.y) * Mathf.Rad2Deg
                          + (_cam != null ? _cam.transform.eulerAngles.y : 0f);
        // The yaw is stick angle plus camera yaw, smoothed over _turnSmoothTime with
        // SmoothDampAngle.
        float angle = Mathf.SmoothDampAngle(currentRotation.eulerAngles.y, targetAngle, ref _turnSmoothVelocity, _turnSmoothTime);
        currentRotation = Quaternion.Euler(0f, angle, 0f);
    }

    public void BeforeCharacterUpdate(float deltaTime)
    {
        TryResolveOwnership();
    }

    /// <summary>
    /// Fall events: the fall loop is armed once the character has been airborne for a moment,
    /// has fallen far enough from the apex, and no landing surface lies close below.
    /// </summary>
    public static event Action<PlayerController> FallStarted;
    public static event Action<PlayerController> FallEnded;
    public static event Action<PlayerController, float> HardLanded;
    public static event Action<PlayerController> AirStateReset;

    /// <summary>
    /// Would the current arc touch a walkable surface while still within
    /// <paramref name="clearance"/> below the arc's highest point? Steps a ballistic arc
    /// forward from the current position and velocity, for at most 1.6 seconds.
    /// </summary>
    private bool PredictedLandingWithin(float clearance)
    {
        int groundMaskValue = groundMask.value | ledgeMask.value | climbableMask.value;
        Vector3 position = _motor.TransientPosition + _motor.CharacterUp * 0.1f;
        Vector3 velocity = _motor.Velocity;
        float apexY = position.y;
        const float dt = 0.05f;
        // The arc is stepped in 0.05 s steps for up to 1.6 s (32 steps). Each ray reaches 0.3 m
        // past its step, so a thin floor is not skipped between two steps.
        for (float time = 0f; time < 1.6f; time += dt)
        {
            Vector3 next = position + velocity * dt;
            velocity.y += _gravity * dt;
            Vector3 step = next - position;
            float dist = step.magnitude;
            if (dist > 0.001f
                && Physics.Raycast(position, step / dist, out RaycastHit hit,
                                   dist + 0.3f, groundMaskValue, QueryTriggerInteraction.Ignore)
                // Walk-on surfaces only: walls beside the arc don't count
                && hit.normal.y > DashProbeRise)
            {
                return (apexY - hit.point.y) < clearance;
            }
            position = next;
            // Once the arc has dropped more than the clearance below its start without a hit, no
            // landing inside the clearance is possible.
            if (apexY - position.y > clearance) return false; // already fallen past the clearance
        }
        return false;
    }

    public void PostGroundingUpdate(float deltaTime)
    {
        // Non-owner replicas: animation arrives from the owner, not from here
        if (!_isLocalOwner)
            return;

        // The old InAir value is read before this step changes it. It separates the frame the fall
        // pose comes on, and the landing frame, from the rest.
        bool wasInAir = _animator.GetBool(InAir);

        if (_motor.GroundingStatus.IsStableOnGround)
        {
            _airborneDuration = 0f;

            _launchedAirborne = false;
            _holdLaunchMomentum = false;
            _animator.SetBool(InAir, false);
            _rearmPending = false;
            // Touching down cancels anything the dive state was warming up for
            _divingIn = false;
            _diveLeap = false;
            _waterExitPending = false;
        }
        else
        {
            // A zero airborne time marks the first airborne step. The apex starts from the
            // take-off height and is then raised to the highest point reached.
            if (_airborneDuration == 0f)
                _airApexY = _motor.TransientPosition.y;
            _airborneDuration += deltaTime;
            // Height is measured from the HIGHEST point of the arc
            _airApexY = Mathf.Max(_airApexY, _motor.TransientPosition.y);
            float fallDistance = _airApexY - _motor.TransientPosition.y;

            bool wantsAir = _airborneDuration >= airborneAnimationDelay
                            && fallDistance >= minFallDistanceForAir;
            // Launched characters (jumps, pads, pad traversal) are in jump territory, not a fall
            if (_launchedAirborne || _state == CharacterState.MushroomTraversal)
                wantsAir = false;
            // Diving is a dive, not a fall
            if (_divingIn)
                wantsAir = false;
            // The fall loop only starts when no landing is close below; once on, it stays on
            if (wantsAir && !_animator.GetBool(InAir)
                && PredictedLandingWithin(fallAnimGroundClearance))
                wantsAir = false;

            _animator.SetBool(InAir, wantsAir);
        }

        if (_motor.GroundingStatus.IsStableOnGround && !_motor.LastGroundingStatus.IsStableOnGround)
        {
            // No stale jump-launch pose left over from the leap that just landed
            _animator.SetBool(OnJump, false);
            // An armed fall ending on the ground is a hard landing
            if (wasInAir && _hardFallArmed && _state == CharacterState.Default)
                HardLanded?.Invoke(this, _airApexY - _motor.TransientPosition.y);

            // Landing on a pad hands control to the pad traversal
            if (_state == CharacterState.Default)
            {
                MushroomPad gp = _motor.GroundingStatus.GroundCollider != null
                    ? _motor.GroundingStatus.GroundCollider.GetComponentInParent<MushroomPad>() : null;
                if (gp != null)
                {
                    _currentPad = gp;
                    _mushPhase = MushroomPhase.Centering;
                    TransitionToState(CharacterState.MushroomTraversal);
                }
            }
        }

        // Arm the fall when the fall pose comes on, or when a rearmed drop (after letting go
        // of a ledge or wall) has fallen far enough
        bool inAirNow = _animator.GetBool(InAir);
        // A drop after letting go of a ledge or wall can arm the fall even when the fall pose was
        // already on, once it has dropped minFallDistanceForAir (3.5 m) below the release point.
        bool flagArmed = _rearmPending && (_rearmFromY - _motor.TransientPosition.y) >= minFallDistanceForAir;
        if (!_hardFallArmed && inAirNow && _state == CharacterState.Default
            && (!wasInAir || flagArmed))
        {
            _hardFallArmed = true;
            _rearmPending = false;
            FallStarted?.Invoke(this);
        }
        else if (_hardFallArmed && (!inAirNow || _state != CharacterState.Default))
        {
            DisarmFall();
        }
    }

    private void DisarmFall()
    {
        if (!_hardFallArmed) return;
        _hardFallArmed = false;
        FallEnded?.Invoke(this);
    }

    /// <summary>
    /// Called by instant resets (respawns, warps): leaves the water state and clears the
    /// dive flags. With <paramref name="toIdle"/> the fall tracking is reset and the Idle
    /// state plays; otherwise the fall is rearmed from the current height. Local owner only.
    /// </summary>
    public void ResetAirState(bool toIdle)
    {
        if (!_isLocalOwner || _motor == null) return;

        if (_state == CharacterState.Swimming) TransitionToState(CharacterState.Default);
        _divingIn = false;
        _diveLeap = false;
        _waterExitPending = false;
        if (toIdle)
        {
            _airborneDuration = 0f;
            _airApexY = _motor.TransientPosition.y;
            _animator.SetBool(InAir, false);
            _animator.Play(IdleStateHash, 0, 0f);
            _rearmPending = false;
        }
        else RearmFallFromHere();
        // DisarmFall runs after the rearm, so an armed fall ends with FallEnded even when tracking
        // restarts from the new height.
        DisarmFall();
        AirStateReset?.Invoke(this);
    }

    private void RearmFallFromHere()
    {
        _rearmPending = true;
        _rearmFromY = _motor.TransientPosition.y;
    }

    public void AfterCharacterUpdate(float deltaTime)
    {
        // Root motion is summed in OnAnimatorMove and spent in UpdateVelocity during the same
        // motor step, then cleared here. Every step uses only its own animation delta.
        _rootMotionPositionDelta = Vector3.zero;
        _rootMotionRotationDelta = Quaternion.identity;
    }

    /// <summary>
    /// Water volumes never block the capsule; swimming works by holding the body inside them.
    /// </summary>
    public bool IsColliderValidForCollisions(Collider coll) => !SwimmableWater.IsWater(coll);

    public void OnGroundHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
    {
    }

    public void OnMovementHit(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, ref HitStabilityReport hitStabilityReport)
    {
    }

    public void ProcessHitStabilityReport(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atCharacterPosition, Quaternion atCharacterRotation, ref HitStabilityReport hitStabilityReport)
    {
    }

    public void OnDiscreteCollisionDetected(Collider hitCollider)
    {
    }

    // ---- Swimming -------------------------------------------------------
    //
    // Water colliders never block the capsule, ground solving is off while swimming,
    // gravity is ignored, and the body is held at a stroke depth under the surface with
    // its velocity driven from the stick.

    public bool IsSwimming => _state == CharacterState.Swimming;

    /// <summary>Everything a swimmer can stand on: ground, rocks, climbable props.</summary>
    private int SwimSolidMask => groundMask.value | ledgeMask.value | climbableMask.value;

    private void PlayState(int stateHash, float blend)
    {
        // A state the model lacks is skipped, so a missing clip does nothing.
        if (!_animator.HasState(0, stateHash)) return;     // model without the clip
        if (_animSync != null) _animSync.CrossFadeState(stateHash, blend);
        else _animator.CrossFadeInFixedTime(stateHash, blend, 0, 0f);
    }

    /// <summary>
    /// The nearest non-water hit within the ray that isn't part of this character, or none.
    /// </summary>
    private bool SolidRaycast(Vector3 origin, Vector3 dir, float distance, out RaycastHit hit)
    {
        // At most 8 hits are looked at. Water volumes and the character's own colliders are
        // skipped, and the nearest remaining hit is returned.
        int n = Physics.RaycastNonAlloc(origin, dir, _waterHits, distance, SwimSolidMask, QueryTriggerInteraction.Ignore);
        hit = default;
        float t = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            Collider h = _waterHits[i].collider;
            if (SwimmableWater.IsWater(h) || h.transform.IsChildOf(transform)) continue; // our own parts, or a water volume
            if (_waterHits[i].distance >= t) continue;
            t = _waterHits[i].distance;
            hit = _waterHits[i];
        }
        return t < float.MaxValue;
    }

    /// <summary>Water depth under a point (surface to the first solid under it).</summary>
    private float DepthUnder(Vector3 at, float surfaceY)
    {
        // The depth probe only reaches swimEnterDepth + 0.5 m, enough to tell swim-deep water from
        // wading water.
        return SwimmableWater.DepthAt(at, surfaceY, SwimSolidMask, swimEnterDepth + 0.5f, transform);
    }

    // The animator Velocity blend picks the stroke: 0 treading, 0.5 breaststroke, 1 freestyle
    private float SwimBlend => _animator.GetFloat(Velocity);

    /// <summary>
    /// Cruise speed for the current stroke, eased between breaststroke and freestyle by the
    /// same blend that picks the clip.
    /// </summary>
    private float SwimSpeed()
    {
        float b = SwimBlend;
        // The stroke speed follows the animator blend in two pieces. A blend of 0.25 gives 2 m/s
        // (half the breaststroke), and 0.75 gives 5.25 m/s (halfway to freestyle). The boost
        // factor then scales it.
        float target = b <= 0.5f
            ? Mathf.Lerp(0f, swimBreastSpeed, b / 0.5f)
            : Mathf.Lerp(swimBreastSpeed, swimFreestyleSpeed, (b - 0.5f) / 0.5f);
        return target * _boostFactor;
    }

    /// <summary>Capsule base below the surface for the current stroke depth.</summary>
    private float SwimDepth()
    {
        float b = SwimBlend;
        // The depth uses the same two-piece blend. At 0.25 the base sits about 1.275 m under the
        // surface.
        if (b <= 0.5f) return Mathf.Lerp(swimTreadDepth, swimBreastDepth, b / 0.5f);
        return Mathf.Lerp(swimBreastDepth, swimFreestyleDepth, (b - 0.5f) / 0.5f);
    }

    /// <summary>
    /// Takes the runner into the water once it has sunk under the surface of water deep
    /// enough to swim in. A fast entry from the air starts with a plunge whose depth is set
    /// by the speed at the surface.
    /// </summary>
    private bool TryEnterWater(ref Vector3 velocity)
    {
        // Water entry is skipped while riding a moving rigidbody.
        if (SwimmableWater.All.Count == 0 || IsRidingMover) return false;

        Vector3 pos = _motor.TransientPosition;
        if (!SwimmableWater.TryGetSurface(pos, out SwimmableWater water, out float surfaceY)) return false;
        float depth = surfaceY - pos.y;

        // Walking in needs swimming depth; from the air the body must be under and falling
        if (_motor.GroundingStatus.IsStableOnGround)
        {
            if (depth < swimEnterDepth) return false;
        }
        else if (depth < 0.15f || velocity.y > 0f) return false;

        // The depth is measured from the surface to the solid under it, so wading water never
        // starts a swim even when the body has sunk into it.
        if (DepthUnder(pos, surfaceY) < swimEnterDepth)
            return false;

        // _divingIn is cleared by the state change below, so the dive flag is copied into
        // _swimDived first.
        _swimDived = _divingIn; // the dive pose is already in flight
        _water = water;
        _waterY = surfaceY;

        // The entry speed is capped, so a drop from high up cannot plunge forever
        float plungeSpeed = Mathf.Max(velocity.y, -plungeMaxSpeed);

        TransitionToState(CharacterState.Swimming);

        // Only an entry faster than plungeMinSpeed (4 m/s) downward plunges. A slower one goes
        // straight to the surface stroke.
        _swimPhase = plungeSpeed < -plungeMinSpeed ? SwimPhase.Plunge : SwimPhase.Swim;
        velocity = Vector3.ProjectOnPlane(velocity, Vector3.up) * 0.5f + Vector3.up * plungeSpeed;
        if (!_swimDived) PlayState(SwimState, 0.25f); // a dive pose already owns the body
        return true;
    }

    private void HandleSwimming(ref Vector3 velocity, float deltaTime)
    {
        Vector3 pos = _motor.TransientPosition;

        // Climbed out or the water is gone under us
        if (!SwimmableWater.TryGetSurface(pos, out SwimmableWater water, out float surfaceY) || pos.y > surfaceY + 0.3f)
        {
            LeaveWater();
            return;
        }

        _water = water;
        _waterY = surfaceY;
        // Fall tracking must never restart from the pond floor underneath a swimmer
        _airborneDuration = 0f;
        _airApexY = pos.y;

        // Shallow water is wading: the runner stands up rather than paddling in a puddle
        if (_swimPhase == SwimPhase.Swim && DepthUnder(pos, surfaceY) < swimWadeDepth)
        {
            LeaveWater();
            return;
        }

        Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
        float vy = velocity.y;
        float target = surfaceY - pos.y; // capsule base relative to the surface: + means below

        switch (_swimPhase)
        {
            case SwimPhase.Plunge:
                // The plunge brakes at 40 m/s². A 14 m/s entry stops after 0.35 s, about 2.45 m
                // down, inside the 4 m plungeMaxDepth cap.
                vy = Mathf.MoveTowards(vy, 0f, plungeDeceleration * deltaTime);
                if (target >= plungeMaxDepth)
                    vy = Mathf.Max(vy, 0f); // plunge cap: bottom out, never dig deeper

                horizontal = Vector3.MoveTowards(horizontal, Vector3.zero, swimDeceleration * 2f * deltaTime);

                // When the downward speed runs out, a dive rises with its own clip. A plain entry
                // goes straight to swimming.
                if (vy >= 0f)
                {
                    _swimPhase = _swimDived ? SwimPhase.Rise : SwimPhase.Swim;
                    PlayState(_swimDived ? SwimSurfaceState : SwimState,
                              DashProbeStep);
                }
                break;

            case SwimPhase.Rise:
                vy = surfaceRiseSpeed;
                horizontal = Vector3.MoveTowards(horizontal, Vector3.zero, swimDeceleration * deltaTime);

                // The rise ends once the base is within 0.05 m of the stroke depth.
                if (target <= SwimDepth() + 0.05f)
                {
                    vy = 0f;
                    _swimPhase = SwimPhase.Swim;
                    PlayState(SwimState, 0.3f);
                }
                break;

            default: // SwimPhase.Swim
                _swimBobPhase += deltaTime * swimBobSpeed;
                // The wanted height is the stroke depth below the surface plus a small sine bob.
                // The error spring is capped at ±3 m/s so a deep start does not shoot up.
                float wantNow = surfaceY - SwimDepth() + Mathf.Sin(_swimBobPhase) * swimBobHeight;
                vy = Mathf.Clamp((wantNow - pos.y) * swimFloatSharpness, -3f, 3f);

                if (_moveInput.sqrMagnitude > joystickDeadZone)
                {
                    // Swimming moves along the body's facing, not the stick. UpdateRotation turns
                    // the body toward the stick, so a sharp turn curves instead of strafing.
                    Vector3 swimDir = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                    horizontal = Vector3.MoveTowards(horizontal, swimDir * SwimSpeed(),
                                                     swimAcceleration * deltaTime);
                }
                else
                {
                    horizontal = Vector3.MoveTowards(horizontal, Vector3.zero, swimDeceleration * deltaTime);
                }

                if (_jumpRequested)
                {
                    _jumpRequested = false;
                    // The swim velocity is written first so LeaveWaterByJump can keep part of it
                    // on a plain hop.
                    velocity = horizontal + Vector3.up * vy;
                    LeaveWaterByJump(ref velocity);
                    return;
                }
                break;
        }

        velocity = horizontal + Vector3.up * vy;
        KeepSwimAnimation();
    }

    /// <summary>
    /// Keeps the clip that belongs to the current swim phase playing. Nothing is changed while
    /// frozen, during a transition, or while a freeze struggle/breakout clip plays.
    /// </summary>
    private void KeepSwimAnimation()
    {
        if (IsFrozen || _animator.IsInTransition(0)) return;

        int stateNow = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
        // Rising off a dive reads with its own clip
        int wanted = _swimPhase == SwimPhase.Rise ? SwimSurfaceState
                   : (_swimPhase == SwimPhase.Plunge && _swimDived) ? SwimDiveState : SwimState;

        // Once Swim is playing, a leftover OnJump is cleared, so the jump pose does not come back
        // after the swim.
        if (stateNow == wanted)
        {
            if (stateNow == SwimState && _animator.GetBool(OnJump)) _animator.SetBool(OnJump, false);
            return;
        }

        // Freeze clips keep the body, so the swim clip is not forced back over them.
        if (stateNow == FreezeStruggleState || stateNow == FreezeBreakoutState) return; // frozen clips
        PlayState(wanted, 0.25f);
    }

    private void LeaveWater()
    {
        TransitionToState(CharacterState.Default);
        _animator.SetBool(OnJump, false);
        PlayState(_moveInput.sqrMagnitude > joystickDeadZone ? MoveState : IdleStateHash, 0.3f);
    }

    /// <summary>
    /// Jump out of the water: if a rock with flat ground on top sits within reach, launch at
    /// it so the body comes up at hang height and mantles over. With nothing to climb onto
    /// the jump is a small hop out of the water.
    /// </summary>
    private void LeaveWaterByJump(ref Vector3 velocity)
    {
        Vector3 pos = _motor.TransientPosition;
        Vector3 up = Vector3.up;

        Vector3 alongDir = GetCameraRelativeInput();
        if (alongDir.sqrMagnitude < 0.04f) alongDir = transform.forward;
        alongDir = Vector3.ProjectOnPlane(alongDir, up).normalized;

        float climbUpY = _waterY + waterHopHeight;
        bool climbing = false;

        // Candidates around the push direction, widest last
        float reach = _motor.Capsule.radius + climbOutReach;
        foreach (float angle in ClimbOutAngles)
        {
            Vector3 probeDir = Quaternion.AngleAxis(angle, up) * alongDir;

            // Just over the surface: find the face of the rock
            SolidRaycast(new Vector3(pos.x, _waterY + 0.25f, pos.z), probeDir, reach, out RaycastHit wall);
            if (wall.collider == null) continue;

            Vector3 wallNormal = Vector3.ProjectOnPlane(wall.normal, up);
            if (wallNormal.sqrMagnitude < 0.01f) continue;
            wallNormal.Normalize();

            // The top, just behind the face and straight down
            Vector3 topProbe = wall.point - wallNormal * 0.3f;
            topProbe.y = _waterY + climbOutMaxHeight + 0.5f;
            if (!SolidRaycast(topProbe, Vector3.down, climbOutMaxHeight + 1f, out RaycastHit top)) continue;
            // DashProbeRise (0.6) serves as the minimum up component of a top, so faces steeper
            // than about 53° are not climbed onto.
            if (top.normal.y < DashProbeRise) continue;               // sides don't count as tops
            if (top.point.y < _waterY - 0.3f) continue;               // no ledge worth reaching for

            Vector3 target = top.point - wallNormal * climbUpForwardOffset + up * 0.05f;
            if (!TryFindStandPoint(target, -wallNormal, out Vector3 stand)) continue;

            // The hop brings the body up to the hang height of this ledge
            _waterExitHangY = top.point.y - hangHeightBelowLedge;
            _waterExitNormal = wallNormal;
            _waterExitStand = stand;
            // The leap rises to the ledge's hang line, but always at least 0.4 m above the body,
            // so a low rock still gets a real hop.
            climbUpY = Mathf.Max(_waterExitHangY, pos.y + 0.4f);
            alongDir = -wallNormal;
            climbing = true;
            break;
        }

        // The state is left before the launch is set, so the Default state's air control and this
        // leap's flags apply from the next step.
        TransitionToState(CharacterState.Default);

        // deltaY is floored at 0.3 m. The upward speed √(2·25·deltaY) for a 0.6 m rise is about
        // 5.5 m/s.
        float deltaY = Mathf.Max(0.3f, climbUpY - pos.y + 0.1f);
        _motor.ForceUnground(0.1f);
        // Climbs move gently toward the wall; plain hops keep part of their swim speed
        velocity = Vector3.ProjectOnPlane(velocity, up) * (climbing ? 0f : DashProbeRise)
                 + (climbing ? alongDir * 1f : Vector3.zero)
                 + up * Mathf.Sqrt(2f * -_gravity * deltaY);

        _launchedAirborne = true; // suppress the fall animation until we touch down
        _timeSinceLastAbleToJump = coyoteTime + 1f;
        _animator.SetBool(OnJump, true);
        PlayState(JumpTakeoffState, 0.1f);

        // The mantle has a short window; after that the jump just falls back
        if (climbing) { _waterExitPending = true; _waterExitUntil = Time.time + 1.2f; }
    }

    /// <summary>
    /// The water-exit leap reached the rock: once the body stops rising or is up at the hang
    /// line, the Climb_Over mantle onto the stand point plays.
    /// </summary>
    private bool TickWaterExitLeap(ref Vector3 velocity)
    {
        if (!_waterExitPending) return false;
        if (Time.time > _waterExitUntil) { _waterExitPending = false; return false; }

        // The mantle starts once the body stops rising fast or reaches the hang line, whichever
        // comes first.
        if (velocity.y > 0.5f && _motor.TransientPosition.y < _waterExitHangY) return false;

        _waterExitPending = false;
        _climbWallNormal = _waterExitNormal;     // the mantle faces the wall it rises along
        _mantleTargetPoint = _waterExitStand;
        TransitionToState(CharacterState.ClimbingOver);

        // The mantle clip is played directly, so the trigger is cleared and the jump pose dropped
        if (_animSync != null) _animSync.ResetTrigger(ClimbOverParam);
        else _animator.ResetTrigger(ClimbOverParam);
        _animator.SetBool(OnJump, false);
        PlayState(ClimbOverState, 0.1f);

        velocity = Vector3.zero;                  // the mantle owns the motion from here
        return true;
    }

    /// <summary>
    /// Walking off a ledge into deep water with the stick held leaps with a dive instead
    /// of just dropping: a small hop up and out past the edge.
    /// </summary>
    private bool TryDiveLeap(ref Vector3 velocity)
    {
        if (SwimmableWater.All.Count == 0 || _isChargingJump || IsRidingMover) return false;
        // DashProbeRise (0.6 s) doubles as the minimum time between dive leaps, so one edge cannot
        // fire several leaps in a row.
        if (Time.time - _lastDiveLeap < DashProbeRise) return false;                // one leap per attempt
        // A push in progress owns the departure
        if (_pushSync != null && _pushSync.TryGetFacing(out Vector3 pushFacing)) return false;

        Vector3 stickDir = GetCameraRelativeInput();
        // 0.25 in squared magnitude means at least half the stick's deflection.
        if (stickDir.sqrMagnitude < 0.25f) return false;                            // a held stick, not a nudge
        stickDir = Vector3.ProjectOnPlane(stickDir, Vector3.up);
        Vector3 outDir = stickDir.normalized;
        Vector3 facingDir = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        // The heading must lie within about 53° of the stick, dot ≥ 0.6, so turning away from an
        // edge does not leap.
        if (Vector3.Dot(facingDir, outDir) < DashProbeRise) return false;           // must be heading out

        Vector3 pos = _motor.TransientPosition;
        Vector3 alongEdge = pos + outDir * (_motor.Capsule.radius + diveEdgeProbe); // just past the edge
        if (!SwimmableWater.TryGetSurface(alongEdge, out SwimmableWater water, out float surfaceY)) return false;
        float drop = pos.y - surfaceY;
        if (drop < diveMinDrop) return false;                                       // a beach, not a ledge

        // Solid ground just below the edge: not a drop into the water
        if (SolidRaycast(alongEdge + Vector3.up * 0.5f, Vector3.down, 0.5f + drop - 0.3f, out RaycastHit solidBelow)
            && solidBelow.normal.y >= DashProbeRise)
            return false;

        // The landing spot has to be deep enough to swim in
        Vector3 inside = pos + outDir * (diveLeapSpeed * 0.55f);
        if (!SwimmableWater.TryGetSurface(inside, out SwimmableWater insideWater, out float insideY)) return false;
        if (DepthUnder(inside, insideY) < swimEnterDepth) return false;

        _lastDiveLeap = Time.time;
        _motor.ForceUnground(0.1f);
        // The upward speed √(2·25·0.9) ≈ 6.7 m/s lifts the base 0.9 m over the take-off height.
        velocity = outDir * diveLeapSpeed + Vector3.up * Mathf.Sqrt(2f * -_gravity * diveLeapHeight);

        _launchedAirborne = true;
        _holdLaunchMomentum = true;
        _timeSinceLastAbleToJump = coyoteTime + 1f;
        _jumpRequested = false;
        _landCarryTimer = 0f;
        _diveLeap = true;
        _animator.SetBool(OnJump, true);
        PlayState(JumpTakeoffState, 0.1f);
        return true;
    }

    /// <summary>
    /// Falling toward deep water: shortly before the arc reaches the surface, the dive pose
    /// takes over.
    /// </summary>
    private void TickDiveIntoWater(Vector3 velocity)
    {
        if (_divingIn) return;
        if (velocity.y >= 0f) return; // only while falling onto the surface
        if (SwimmableWater.All.Count == 0) return;

        Vector3 pos = _motor.TransientPosition;
        float gravityNow = -_gravity;
        Vector3 contact = Vector3.ProjectOnPlane(velocity, Vector3.up);

        foreach (SwimmableWater body in SwimmableWater.All)
        {
            float height = pos.y - body.SurfaceY;
            if (height <= 0f) continue; // at or below this surface already — not a dive candidate
            // A short hop off a low edge just drops in (a dive leap always dives)
            if (!_diveLeap && _airApexY - body.SurfaceY < diveMinFall) continue;

            // This is the positive root of h = −vy·t + ½g·t² for a falling body. At vy = −5 m/s
            // and 3 m up: (−5 + √(25 + 150)) / 25 ≈ 0.33 s, under the 0.5 s lead, so the dive
            // starts.
            float impactTime = (velocity.y + Mathf.Sqrt(velocity.y * velocity.y + 2f * gravityNow * height)) / gravityNow;
            if (!_diveLeap && impactTime > diveLeadTime) continue; // still too high to start the dive
            // The impact point is predicted along the current planar velocity. An arc that lands
            // on the shore instead of this water is skipped.
            Vector3 at = pos + contact * impactTime;
            if (!SwimmableWater.TryGetSurface(at, out SwimmableWater under, out float underY) || under != body)
                continue; // the arc misses this body of water
            if (DepthUnder(at, underY) < swimEnterDepth) continue; // not deep enough to dive into

            _divingIn = true;
            _animator.SetBool(OnJump, true); // keep the air pose until the surface hand-off plays
            _animator.SetBool(InAir, false);
            // The fall is disarmed so a dive never reports a hard landing.
            DisarmFall(); // nothing falls any further: the animator is Swim_Dive now
            PlayState(SwimDiveState, 0.15f);
            return;
        }
    }

    private void TickWaterPresence()
    {
        if (SwimmableWater.All.Count == 0) return;

        // This runs for every copy and reads only transform motion between frames. Remote copies
        // splash from their replicated movement.
        Vector3 pos = transform.position;
        float dt = Time.deltaTime;

        // Is the body under a surface?
        bool submerged = SwimmableWater.TryGetSurface(pos, out SwimmableWater body, out float surfaceY)
                         && pos.y < surfaceY - DashProbeStep;

        // Entering or leaving the water splashes; moving through it plays stroke sounds
        if (_waterProbeValid && dt > 0f && body != null)
        {
            Vector3 rise = (pos - _waterProbePos) / dt;
            Vector3 contact = new Vector3(pos.x, surfaceY, pos.z);
            if (submerged && !_inWaterVisual)
                body.Splash(contact, Mathf.InverseLerp(1f, 14f, -rise.y), this);
            else if (!submerged && _inWaterVisual && rise.y > 2f)
                body.Splash(contact, 0.15f, this);

            float planar = new Vector2(rise.x, rise.z).magnitude;
            if (submerged && planar > 1f && Time.time >= _nextStrokeSound)
            {
                GameplayAudio.PlayFor(this, body.StrokeSfx, contact, 0.45f, 1f);
                // The stroke sound interval shrinks from 1.1 s at 2 m/s to 0.55 s at freestyle
                // speed.
                _nextStrokeSound = Time.time + Mathf.Lerp(1.1f, 0.55f, Mathf.InverseLerp(2f, swimFreestyleSpeed, planar));
            }

        }
        _inWaterVisual = submerged;
        _waterProbePos = pos;
        _waterProbeValid = true;
    }
    #region Stamina Handling (IStamina)
    private void TickStamina(float deltaTime)
    {
        // Juice active: stamina is locked infinite — no drain, no regen
        if (hasStaminaJuice)
        {
            // With the juice on, stamina is pinned at max and the regen delay is held at zero.
            _timeSinceStaminaDrain = 0f;
            SetStaminaInternal(MaxStamina);
            return;
        }

        bool isClimbing = _state == CharacterState.WallClimbing;
        // Climbing always drains. Sprinting drains only in Default or Swimming, and only with the
        // stick moved, so holding sprint while standing costs nothing.
        bool isDraining = isClimbing
                          || (_sprint
                              && (_state == CharacterState.Default || _state == CharacterState.Swimming)
                              && _moveInput.sqrMagnitude > joystickDeadZone);

        if (isDraining)
        {
            _timeSinceStaminaDrain = 0f;
            // At the defaults a full bar sprints for about 8.3 s (12 %/s) or climbs for about 6.7
            // s (15 %/s). Regen refills it in 12.5 s, after a 1 s pause.
            float rate = isClimbing ? climbDrainRate : sprintDrainRate;
            SetStaminaInternal(_currentStamina - rate * deltaTime);

            // An empty bar ends the climb and the sprint in the same tick.
            if (_currentStamina <= 0f)
            {
                if (isClimbing)
                    DetachFromWall();
                if (_sprint)
                    CancelSprintFromExhaustion();
            }
        }
        else
        {
            _timeSinceStaminaDrain += deltaTime;

            if (_timeSinceStaminaDrain >= staminaRegenDelay && _currentStamina < MaxStamina)
            {
                SetStaminaInternal(_currentStamina + staminaRegenRate * deltaTime);
            }
        }
    }

    private void CancelSprintFromExhaustion()
    {
        SetSprint(false);
    }

    private void SetStaminaInternal(float value)
    {
        value = Mathf.Clamp(value, 0f, MaxStamina);
        // Nearly equal values are skipped, so the UI event only fires on a real change.
        if (Mathf.Approximately(value, _currentStamina)) return;

        _currentStamina = value;
        StaminaBarUI.OnStaminaUIChange?.Invoke(_currentStamina);
    }

    public void SetStamina(float currentStamina)
    {
        SetStaminaInternal(currentStamina);
    }
    #endregion

    #region Animator Hashes
    private static readonly int Velocity = Animator.StringToHash("Velocity");
    private static readonly int StopVelocity = Animator.StringToHash("StopVelocity");
    private static readonly int IsMoving = Animator.StringToHash("IsMoving");
    private static readonly int OnJump = Animator.StringToHash("OnJump");
    private static readonly int IsCrouch = Animator.StringToHash("IsCrouch");
    private static readonly int Dive = Animator.StringToHash("Dive");
    private static readonly int Dash = Animator.StringToHash("Dash");
    private static readonly int LedgeHang = Animator.StringToHash("LedgeHang");
    private static readonly int IsClimbingParam = Animator.StringToHash("IsClimbing");
    private static readonly int ClimbXParam = Animator.StringToHash("ClimbX");
    private static readonly int ClimbYParam = Animator.StringToHash("ClimbY");
    private static readonly int ClimbOverParam = Animator.StringToHash("ClimbOver");
    private static readonly int LedgeShimmyParam = Animator.StringToHash("LedgeShimmy");
    private static readonly int InAir = Animator.StringToHash("InAir");
    private static readonly int DashStateHash = Animator.StringToHash("Dash");
    private static readonly int IdleID = Animator.StringToHash("IdleID");
    private static readonly int JumpDouble = Animator.StringToHash("JumpDouble");
    private static readonly int JumpCharging = Animator.StringToHash("JumpCharging");
    private static readonly int KnockbackStateHash = Animator.StringToHash("Knockback");
    private static readonly int IdleStateHash = Animator.StringToHash("Idle");
    private static readonly int ThrowTrigger = Animator.StringToHash("Throw");
    private static readonly int FreezeStruggleState = Animator.StringToHash("FreezeStruggle");
    private static readonly int FreezeBreakoutState = Animator.StringToHash("FreezeBreakout");
    private static readonly int PowerUpTrigger = Animator.StringToHash("PowerUp");
    private static readonly int SwimDiveState = Animator.StringToHash("SwimDive");
    private static readonly int SwimSurfaceState = Animator.StringToHash("SwimToSurface");
    private static readonly int SwimState = Animator.StringToHash("Swim");
    private static readonly int JumpTakeoffState = Animator.StringToHash("JumpTakeoff");
    private static readonly int ClimbOverState = Animator.StringToHash("Climb_Over");
    private static readonly int MoveState = Animator.StringToHash("Move");

    // Probe directions (degrees around the push direction) for climbing out of the water
    private static readonly float[] ClimbOutAngles = { 0f, 35f, -35f, 70f, -70f };
    #endregion
}
