// The runner prefab (Mirror's playerPrefab and the solo runner on Map_2) and the camera rig that follows
// it, built from the game's real components with their serialized fields set, as the prefab assets hold them.
// The player's animator controller is data: Assets/Animation/PlayerAnimator.json (parameters, states, and
// the root motion each locomotion state gives as its parameters select it).
using System;
using System.Collections.Generic;
using System.IO;
using KinematicCharacterController;
using Mirror;
using Newtonsoft.Json;
using TELVOVIO.Audio;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public static class PlayerPrefab
{
    /// <summary>The actions of the runner's PlayerInput, by name (what `input ACTION VALUE…` sets).</summary>
    public static readonly string[] ActionNames =
        { "Move", "Look", "Sprint", "Jump", "Crouch", "Dive", "Dash", "DashEnable", "Cloak", "Juice", "Sticky", "DoubleJump" };

    static GameObject s_prefab;
    static InputActionAsset s_actions;
    static RuntimeAnimatorController s_controller;
    static AnimatorData s_animData;
    static bool s_hooked;

    static void Hook()
    {
        if (s_hooked) return;
        s_hooked = true;
        EngineLoop.ResetHooks += () => { s_prefab = null; s_actions = null; s_controller = null; };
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
            animator.runtimeAnimatorController = Controller;
            animator.RootMotionSource = RootMotion;
            animator.applyRootMotion = true;

            root.AddComponent<NetworkIdentity>();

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
            // The ice a frozen runner is trapped in (PlayerController.ApplyFrozen binds it).
            var ice = root.AddComponent<FrozenIceVisual>();
            Serialized.Set(ice, "crustMaterial", ProjectMaterial("TELVOVIO/IceCrystal", "M_IceCrust"));
            Serialized.Set(ice, "shardMaterial", ProjectMaterial("TELVOVIO/IceCrystal", "M_IceShards"));
            root.AddComponent<CharacterVFX>();
            root.AddComponent<CharacterFootsteps>();
            root.AddComponent<CharacterActionAudio>();
            root.AddComponent<AudioSource>();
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

    // ---- the animator controller, from data ----

    sealed class Axis { public string param; public string dir = "forward"; public float[][] curve; }
    sealed class Motion { public string when; public string[] states; public Axis[] axes; }
    sealed class StateData { public string name; public string layer; public float length = 1f; public bool loop = true; public string exit; }
    sealed class ParamData { public string name; public string type; public float value; }
    sealed class Transition { public string trigger; public string @bool; public string to; public string layer; public string[] group; public string back; }
    sealed class AnimatorData
    {
        public ParamData[] parameters;
        public string[] layers;
        public StateData[] states;
        public Transition[] transitions;
        public Motion[] rootMotion;
    }

    static AnimatorData Data
    {
        get
        {
            if (s_animData != null) return s_animData;
            var file = Path.Combine(Application.dataPath, "Animation", "PlayerAnimator.json");
            return s_animData = JsonConvert.DeserializeObject<AnimatorData>(File.ReadAllText(file));
        }
    }

    /// <summary>The player's animator controller (layers, states, parameters) from Assets/Animation/PlayerAnimator.json.</summary>
    public static RuntimeAnimatorController Controller
    {
        get
        {
            Hook();
            if (s_controller != null) return s_controller;
            var d = Data;
            var c = new RuntimeAnimatorController();
            c.name = "PlayerAnimator";
            foreach (var p in d.parameters)
            {
                var type = (AnimatorControllerParameterType)Enum.Parse(typeof(AnimatorControllerParameterType), p.type, true);
                c.parameters.Add(new AnimatorControllerParameter { name = p.name, type = type, defaultFloat = p.value, defaultInt = (int)p.value, defaultBool = p.value != 0f });
            }
            foreach (var l in d.layers) c.layers.Add(new RuntimeAnimatorController.Layer { name = l, defaultWeight = 0f });
            foreach (var s in d.states)
            {
                var layer = c.layers.Find(l => l.name == (s.layer ?? d.layers[0]));
                layer.states.Add(new RuntimeAnimatorController.State { name = s.name, length = s.length, loop = s.loop });
                if (layer.defaultState == null) layer.defaultState = s.name;
            }
            return s_controller = c;
        }
    }


    // Once per animator update: the controller's transitions (a set trigger goes to its state and is used up;
    // a true bool leads from a looping state into its group, a false one back out of it; a finished one-shot
    // goes on to its exit state), then the root motion of what layer 0 plays: the first entry whose bool holds
    // or whose states include the current one moves the root along its axes by the speed its curve gives for
    // each parameter's value.
    static (Vector3, Quaternion) RootMotion(Animator animator, float dt)
    {
        var d = Data;
        Transitions(animator, d);
        var info = animator.GetCurrentAnimatorStateInfo(0);
        foreach (var m in d.rootMotion)
        {
            bool match = m.when != null && animator.GetBool(m.when);
            if (!match && m.states != null)
                foreach (var st in m.states) if (info.IsName(st)) { match = true; break; }
            if (!match) continue;
            Vector3 local = Vector3.zero;
            foreach (var a in m.axes)
            {
                float v = animator.GetFloat(a.param);
                float speed = Math.Sign(v) * Evaluate(a.curve, Math.Abs(v));
                local += (a.dir == "right" ? Vector3.right : a.dir == "up" ? Vector3.up : Vector3.forward) * speed;
            }
            return (animator.transform.rotation * local * dt, Quaternion.identity);
        }
        return (Vector3.zero, Quaternion.identity);
    }

    static void Transitions(Animator animator, AnimatorData d)
    {
        for (int layer = 0; layer < d.layers.Length; layer++)
        {
            if (animator.IsInTransition(layer)) continue;
            string layerName = d.layers[layer];
            var info = animator.GetCurrentAnimatorStateInfo(layer);
            StateData current = null;
            foreach (var s in d.states)
                if ((s.layer ?? d.layers[0]) == layerName && info.IsName(s.name)) { current = s; break; }

            string go = null;
            foreach (var t in d.transitions)
                if (t.trigger != null && (t.layer ?? d.layers[0]) == layerName && animator.GetBool(t.trigger))
                { animator.ResetTrigger(t.trigger); go = t.to; break; }
            if (go == null && current != null && current.exit != null)
            {
                if (info.normalizedTime >= 1f) go = current.exit;
            }
            else if (go == null && layer == 0)
            {
                bool held = false, inAnyGroup = false;
                foreach (var t in d.transitions)
                    if (t.@bool != null && current != null && t.group != null && Array.IndexOf(t.group, current.name) >= 0)
                    { inAnyGroup = true; if (animator.GetBool(t.@bool)) held = true; }
                if (!held)
                {
                    foreach (var t in d.transitions)
                        if (t.@bool != null && t.to != null && animator.GetBool(t.@bool)) { go = t.to; break; }
                    if (go == null && inAnyGroup)
                        foreach (var t in d.transitions)
                            if (t.@bool != null && t.group != null && Array.IndexOf(t.group, current.name) >= 0) { go = t.back; break; }
                }
            }
            if (go != null && (current == null || go != current.name)) animator.CrossFadeInFixedTime(go, 0.1f, layer);
        }
    }

    static float Evaluate(float[][] curve, float x)
    {
        if (curve == null || curve.Length == 0) return 0f;
        if (x <= curve[0][0]) return curve[0][1];
        for (int i = 1; i < curve.Length; i++)
            if (x <= curve[i][0])
                return Mathf.Lerp(curve[i - 1][1], curve[i][1], Mathf.InverseLerp(curve[i - 1][0], curve[i][0], x));
        return curve[curve.Length - 1][1];
    }
}
