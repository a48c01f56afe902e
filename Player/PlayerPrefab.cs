// The runner prefab (Mirror's playerPrefab and the solo runner on Map_2) and the camera rig that follows
// it, built from the game's real components with their serialized fields set, as the prefab assets hold them.
// The player's animator controller is the asset Assets/Animation/PlayerAnimator.json.
using KinematicCharacterController;
using Mirror;
using TELVOVIO.Audio;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public static class PlayerPrefab
{
    static GameObject s_prefab;
    static InputActionAsset s_actions;
    static bool s_hooked;

    static void Hook()
    {
        if (s_hooked) return;
        s_hooked = true;
        EngineLoop.ResetHooks += () => { s_prefab = null; s_actions = null; };
    }

    /// <summary>The input actions asset the runner's PlayerInput and PlayerController use.</summary>
    public static InputActionAsset Actions
    {
        get
        {
            Hook();
            if (s_actions != null) return s_actions;
            var a = ScriptableObject.CreateInstance<InputActionAsset>();
            a.name = "PlayerControls";
            var map = a.AddActionMap("Player");
            var move = map.AddAction("Move", InputActionType.Value, "<Gamepad>/leftStick", expectedControlLayout: "Vector2");
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            var look = map.AddAction("Look", InputActionType.Value, "<Mouse>/delta", expectedControlLayout: "Vector2");
            look.AddBinding("<Gamepad>/rightStick");
            map.AddAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift").AddBinding("<Gamepad>/leftStickPress");
            map.AddAction("Jump", InputActionType.Button, "<Keyboard>/space").AddBinding("<Gamepad>/buttonSouth");
            map.AddAction("Crouch", InputActionType.Button, "<Keyboard>/c").AddBinding("<Gamepad>/buttonEast");
            map.AddAction("Dive", InputActionType.Button, "<Keyboard>/q").AddBinding("<Gamepad>/buttonWest");
            map.AddAction("Dash", InputActionType.Button, "<Keyboard>/f").AddBinding("<Gamepad>/rightShoulder");
            map.AddAction("DashEnable", InputActionType.Button, "<Keyboard>/1");
            map.AddAction("Cloak", InputActionType.Button, "<Keyboard>/2");
            map.AddAction("Juice", InputActionType.Button, "<Keyboard>/3");
            map.AddAction("Sticky", InputActionType.Button, "<Keyboard>/4");
            map.AddAction("DoubleJump", InputActionType.Button, "<Keyboard>/5");
            return s_actions = a;
        }
    }

    static InputActionReference Ref(string action) => InputActionReference.Create(Actions.FindActionMap("Player", true).FindAction(action, true));

    /// <summary>The runner prefab asset, built once per engine reset.</summary>
    public static GameObject Get()
    {
        Hook();
        if (s_prefab != null) return s_prefab;
        // The smoke bomb's assets: the bomb in flight and its landing burst (a one-shot with a "Stars" flash).
        GameObject bomb, burst;
        using (EngineLoop.BuildPrefab(out bomb, "SmokeBomb")) bomb.AddComponent<MeshRenderer>();
        using (EngineLoop.BuildPrefab(out burst, "CFX_SmokeBurst"))
        {
            burst.AddComponent<ParticleSystem>();
            var stars = new GameObject("Stars");
            stars.transform.SetParent(burst.transform, false);
            stars.AddComponent<ParticleSystem>();
        }
        using (EngineLoop.BuildPrefab(out var root, "Player"))
        {
            s_prefab = root;
            root.tag = "Player";
            root.layer = LayerMask.NameToLayer("Player");

            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.radius = 0.3f; capsule.height = 1.8f; capsule.center = new Vector3(0f, 0.9f, 0f);
            var motor = root.AddComponent<KinematicCharacterMotor>();
            motor.Capsule = capsule;
            motor.CapsuleRadius = 0.3f; motor.CapsuleHeight = 1.8f; motor.CapsuleYOffset = 0.9f;
            motor.MaxStepHeight = 0.35f;
            int ignore = (1 << LayerMask.NameToLayer("CharacterMesh")) | (1 << LayerMask.NameToLayer("LocalCharacterMesh"));
            motor.CollidableLayers = ~ignore;
            motor.StableGroundLayers = ~ignore;

            var animator = root.AddComponent<Animator>();
            animator.runtimeAnimatorController = RuntimeAnimatorController.Load("PlayerAnimator");
            animator.applyRootMotion = true;

            root.AddComponent<NetworkIdentity>();
            root.AddComponent<NetworkTransform>();

            // Body: the avatar's skinned meshes (the cloak and x-ray work on these).
            var body = new GameObject("Body");
            body.transform.SetParent(root.transform, false);
            body.layer = LayerMask.NameToLayer("CharacterMesh");
            var smr = body.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Body" };

            var look = new GameObject("CameraLook");
            look.transform.SetParent(root.transform, false);
            look.transform.localPosition = new Vector3(0f, 1.5f, 0f);

            var input = root.AddComponent<PlayerInput>();
            input.actions = Actions;
            input.defaultActionMap = "Player";

            var pc = root.AddComponent<PlayerController>();
            pc.playerCamLookTransform = look.transform;
            Serialized.Set(pc, "moveAction", Ref("Move"));
            Serialized.Set(pc, "sprintAction", Ref("Sprint"));
            Serialized.Set(pc, "jumpAction", Ref("Jump"));
            Serialized.Set(pc, "crouchAction", Ref("Crouch"));
            Serialized.Set(pc, "diveAction", Ref("Dive"));
            Serialized.Set(pc, "dashAction", Ref("Dash"));
            Serialized.Set(pc, "dashEnableAction", Ref("DashEnable"));
            Serialized.Set(pc, "cloakAction", Ref("Cloak"));
            Serialized.Set(pc, "juiceAction", Ref("Juice"));
            Serialized.Set(pc, "stickyAction", Ref("Sticky"));
            Serialized.Set(pc, "doubleJumpAction", Ref("DoubleJump"));
            Serialized.Set(pc, "bodyRenderers", new[] { smr });
            int ground = ~ignore & ~(1 << LayerMask.NameToLayer("Player"));
            Serialized.Set(pc, "groundMask", (LayerMask)ground);
            Serialized.Set(pc, "climbableMask", (LayerMask)ground);
            Serialized.Set(pc, "ledgeMask", (LayerMask)ground);
            // The hand ray sits just under the hanging hands (1.55 m), so a hang re-finds its wall every step.
            Serialized.Set(pc, "ledgeGrabHeight", 1.5f);

            root.AddComponent<PlayerInputController>();
            root.AddComponent<PlayerPowerUpSync>();
            root.AddComponent<PlayerAvatarSync>();
            root.AddComponent<PlayerNetworkEvents>();
            CustomizerScene.AddAvatar(root.transform);
            root.AddComponent<PlayerAnimationSync>();
            root.AddComponent<PlayerPushSync>();
            var smoke = root.AddComponent<SmokeBombThrower>();
            Serialized.Set(smoke, "bombPrefab", bomb);
            Serialized.Set(smoke, "burstPrefab", burst);
            Serialized.Set(smoke, "arcMaterial", ProjectMaterial("TELVOVIO/AimTrajectory", "M_AimTrajectory"));
            Serialized.Set(smoke, "ringMaterial", ProjectMaterial("TELVOVIO/NavArrow", "M_SmokeRing"));
            Serialized.Set(smoke, "trailMaterial", ProjectMaterial("Universal Render Pipeline/Particles/Unlit", "M_SmokeTrail"));
            Serialized.Set(smoke, "cloudMaterial", ProjectMaterial("Universal Render Pipeline/Particles/Unlit", "M_SmokeCloud"));
            // The ice a frozen runner is trapped in (PlayerController.ApplyFrozen enables it).
            var ice = root.AddComponent<FrozenIceVisual>();
            Serialized.Set(ice, "crustMaterial", ProjectMaterial("TELVOVIO/IceCrystal", "M_IceCrust"));
            Serialized.Set(ice, "shardMaterial", ProjectMaterial("TELVOVIO/IceCrystal", "M_IceShards"));
            root.AddComponent<CharacterVFX>();
            root.AddComponent<CharacterFootsteps>();
            root.AddComponent<CharacterActionAudio>();
            root.AddComponent<AudioSource>();
            root.AddComponent<RespawnPresentation>();
        }
        return s_prefab;
    }

    static Material ProjectMaterial(string shader, string name) => new Material(Shader.Register(shader)) { name = name };

    /// <summary>A local runner in solo (no network), as Map_2 solo practice spawns it.</summary>
    public static PlayerController SpawnOffline(Vector3 position, Quaternion rotation = default)
    {
        if (rotation == default) rotation = Quaternion.identity;
        var go = Object.Instantiate(Get(), position, rotation);
        go.name = "Player";
        return go.GetComponent<PlayerController>();
    }

    /// <summary>Main Camera (CinemachineBrain) and the third-person Cinemachine camera bound to the local runner.</summary>
    public static ThirdPersonCameraController BuildCameraRig()
    {
        // Built as one scene load: Awake runs once the rig is whole, so the axis controller starts with
        // the rig's Look Orbit controllers instead of making default ones of its own.
        using var load = EngineLoop.Batch();
        var main = new GameObject("Main Camera");
        main.tag = "MainCamera";
        main.AddComponent<Camera>();
        main.AddComponent<AudioListener>();
        main.AddComponent<CinemachineBrain>();

        var vcamGo = new GameObject("ThirdPersonCam");
        var vcam = vcamGo.AddComponent<CinemachineCamera>();
        var orbital = vcamGo.AddComponent<CinemachineOrbitalFollow>();
        orbital.Radius = 6f;
        orbital.TargetOffset = Vector3.zero;
        var axis = vcamGo.AddComponent<CinemachineInputAxisController>();
        axis.Controllers.Add(new CinemachineInputAxisController.Controller
        {
            Name = "Look Orbit X",
            Input = new CinemachineInputAxisController.Reader { InputAction = Ref("Look"), Gain = 1f, CancelDeltaTime = true },
        });
        axis.Controllers.Add(new CinemachineInputAxisController.Controller
        {
            Name = "Look Orbit Y",
            Input = new CinemachineInputAxisController.Reader { InputAction = Ref("Look"), Gain = -1f, CancelDeltaTime = true },
        });
        var tp = vcamGo.AddComponent<ThirdPersonCameraController>();
        vcamGo.AddComponent<LocalPlayerCameraBinder>();
        Serialized.Set(vcamGo.GetComponent<LocalPlayerCameraBinder>(), "cinemachineCamera", vcam);
        return tp;
    }
}
