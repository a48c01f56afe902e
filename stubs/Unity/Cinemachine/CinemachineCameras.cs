// Stand-in for Cinemachine 3 cameras and pipeline (Unity.Cinemachine: CinemachineVirtualCameraBase,
// CinemachineCamera, CinemachineComponentBase, CinemachineOrbitalFollow, CinemachineExtension,
// CinemachineCore): every live camera computes its state each frame (after LateUpdate) from its transform,
// lens and pipeline components (Body, Aim, Noise, Finalize), with its extensions called after each stage,
// and follows that state with its own transform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;

namespace Unity.Cinemachine
{
    public static partial class CinemachineCore
    {
        /// <summary>
        /// Only Body and Finalize exist here, so no Aim or Noise stage runs and extensions are
        /// called after just these two. Cinemachine also has Aim and Noise (1 and 2) and calls
        /// extensions after all four.
        /// </summary>
        public enum Stage { Body, Finalize = 3 }

        internal static readonly List<CinemachineVirtualCameraBase> s_Cameras = new List<CinemachineVirtualCameraBase>();
        internal static readonly List<CinemachineBrain> s_Brains = new List<CinemachineBrain>();
        internal static int s_ActivationCounter;

#pragma warning disable CA2255 // hooks the shared loop as soon as the engine assembly loads
        /// <summary>
        /// Every live camera and then every brain is updated from one shared post-LateUpdate hook.
        /// In Cinemachine, each brain drives the update at the time its own update method setting
        /// picks.
        /// </summary>
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void HookLoop()
        {
            EngineLoop.PostLateUpdate += UpdateAll;
            EngineLoop.ResetHooks += () => { s_Cameras.Clear(); s_Brains.Clear(); s_ActivationCounter = 0; };
        }

        // The brain showing vcam, else the first live brain.
        public static CinemachineBrain FindPotentialTargetBrain(CinemachineVirtualCameraBase vcam)
        {
            foreach (var b in s_Brains)
                if (b != null && b.IsLiveChild(vcam)) return b;
            return s_Brains.FirstOrDefault(b => b != null);
        }

        internal static void UpdateAll()
        {
            float dt = Time.deltaTime;
            foreach (var cam in s_Cameras.ToArray())
                if (cam != null && cam.isActiveAndEnabled) cam.InternalUpdateCameraState(dt);
            foreach (var brain in s_Brains.ToArray())
                if (brain != null && brain.isActiveAndEnabled) brain.ManualUpdate();
        }
    }

    public abstract partial class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        public PrioritySettings Priority;

        internal int m_ActivationId;
        CameraState m_State = CameraState.Default;

        public abstract Transform Follow { get; set; }

        public CameraState State => m_State;
        public bool PreviousStateIsValid { get; set; }

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            m_ActivationId = ++CinemachineCore.s_ActivationCounter;
            if (!CinemachineCore.s_Cameras.Contains(this)) CinemachineCore.s_Cameras.Add(this);
            PreviousStateIsValid = false;
        }

        internal override void OnEngineDisable()
        {
            CinemachineCore.s_Cameras.Remove(this);
            base.OnEngineDisable();
        }

        // The target moved by positionDelta in one jump: trackers shift their history with it
        // instead of damping across the jump.
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            foreach (var c in GetComponents<CinemachineComponentBase>())
                c.OnTargetObjectWarped(target, positionDelta);
        }

        protected abstract CameraState ComputeState(float deltaTime);

        internal void InternalUpdateCameraState(float deltaTime)
        {
            m_State = ComputeState(PreviousStateIsValid ? deltaTime : -1f);
            PreviousStateIsValid = true;
            transform.SetPositionAndRotation(m_State.RawPosition, m_State.RawOrientation);
        }

        internal void InvokeExtensions(CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            foreach (var e in GetComponents<CinemachineExtension>())
                if (e.enabled) e.InvokePostPipelineStageCallback(this, stage, ref state, deltaTime);
        }
    }

    public partial class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public CameraTarget Target;
        public LensSettings Lens = LensSettings.Default;

        public override Transform Follow
        {
            get => Target.TrackingTarget;
            set => Target.TrackingTarget = value;
        }

        public Transform LookAt
        {
            get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget;
            set { Target.CustomLookAtTarget = value != null; Target.LookAtTarget = value; }
        }

        protected override CameraState ComputeState(float deltaTime)
        {
            var state = CameraState.Default;
            state.Lens = Lens;
            state.RawPosition = transform.position;
            state.RawOrientation = transform.rotation;
            var lookAt = LookAt;
            if (lookAt != null) state.ReferenceLookAt = lookAt.position;

            var components = GetComponents<CinemachineComponentBase>().Where(c => c.enabled).ToArray();
            foreach (CinemachineCore.Stage stage in Enum.GetValues(typeof(CinemachineCore.Stage)))
            {
                foreach (var c in components)
                    if (c.Stage == stage) c.MutateCameraState(ref state, deltaTime);
                InvokeExtensions(stage, ref state, deltaTime);
            }
            return state;
        }
    }

    public abstract partial class CinemachineComponentBase : MonoBehaviour
    {
        public abstract CinemachineCore.Stage Stage { get; }
        public CinemachineVirtualCameraBase VirtualCamera => GetComponent<CinemachineVirtualCameraBase>();
        public Transform FollowTarget => VirtualCamera != null ? VirtualCamera.Follow : null;

        public abstract void MutateCameraState(ref CameraState curState, float deltaTime);
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }

        // The part of a move left after damping it for deltaTime with the given damp time
        // (reaching 99% of the move in dampTime).
        internal static float Damp(float initial, float dampTime, float deltaTime)
        {
            if (dampTime < 1e-4f || deltaTime < 0f || Mathf.Abs(initial) < 1e-4f) return initial;
            return initial * (1f - Mathf.Exp(-4.60517f * deltaTime / dampTime));
        }
    }

    // Body: places the camera on a sphere around the tracking target, by the horizontal (yaw) and
    // vertical (pitch) axes at Radius scaled by the radial axis, looking at the target.
    public partial class CinemachineOrbitalFollow : CinemachineComponentBase
    {
        public TrackerSettings TrackerSettings = TrackerSettings.Default;
        public Vector3 TargetOffset;
        public float Radius = 10f;
        public InputAxis HorizontalAxis = new InputAxis { Value = 0f, Range = new Vector2(-180f, 180f), Wrap = true };
        public InputAxis VerticalAxis = new InputAxis { Value = 17.5f, Range = new Vector2(-10f, 45f) };
        public InputAxis RadialAxis = new InputAxis { Value = 1f, Range = new Vector2(1f, 1f) };

        Vector3 m_TrackedPoint;
        bool m_HasTracked;
        Quaternion m_AssignedFrame = Quaternion.identity;
        Transform m_AssignedTarget;

        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;

        // The named axes an input axis controller drives.
        internal IEnumerable<(string name, bool isY, Func<float> get, Action<float> set, Func<float, float> clamp)> Axes()
        {
            yield return ("Look Orbit X", false, () => HorizontalAxis.Value, v => HorizontalAxis.Value = v, v => HorizontalAxis.ClampValue(v));
            yield return ("Look Orbit Y", true, () => VerticalAxis.Value, v => VerticalAxis.Value = v, v => VerticalAxis.ClampValue(v));
            yield return ("Orbit Scale", false, () => RadialAxis.Value, v => RadialAxis.Value = v, v => RadialAxis.ClampValue(v));
        }

        Quaternion Frame(Transform target, Vector3 cameraPos)
        {
            Quaternion r = target.rotation;
            switch (TrackerSettings.BindingMode)
            {
                case BindingMode.WorldSpace:
                    return Quaternion.identity;
                case BindingMode.LockToTargetWithWorldUp:
                    return Quaternion.Euler(0f, r.eulerAngles.y, 0f);
                case BindingMode.LockToTargetNoRoll:
                    return Quaternion.Euler(r.eulerAngles.x, r.eulerAngles.y, 0f);
                case BindingMode.LockToTargetOnAssign:
                    if (m_AssignedTarget != target) { m_AssignedTarget = target; m_AssignedFrame = r; }
                    return m_AssignedFrame;
                case BindingMode.LazyFollow:
                {
                    Vector3 d = target.position - cameraPos;
                    d.y = 0f;
                    return d.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(d.normalized, Vector3.up) : Quaternion.identity;
                }
                default:
                    return r;
            }
        }

        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            var target = FollowTarget;
            if (target == null) { m_HasTracked = false; return; }

            // The binding frame follows the target's rotation at once, because the rotation
            // damping that Cinemachine's tracker settings offer is not modeled here.
            Quaternion frame = Frame(target, curState.RawPosition);
            Vector3 targetPos = target.position;
            if (!m_HasTracked || deltaTime < 0f)
            {
                m_TrackedPoint = targetPos;
            }
            else
            {
                // The tracked point chases the target with the damping per axis of the binding frame.
                Vector3 local = Quaternion.Inverse(frame) * (targetPos - m_TrackedPoint);
                var damping = TrackerSettings.PositionDamping;
                local = new Vector3(Damp(local.x, damping.x, deltaTime), Damp(local.y, damping.y, deltaTime), Damp(local.z, damping.z, deltaTime));
                m_TrackedPoint += frame * local;
            }
            m_HasTracked = true;

            Vector3 center = m_TrackedPoint + frame * TargetOffset;
            Quaternion orbit = frame * Quaternion.Euler(VerticalAxis.ClampValue(VerticalAxis.Value), HorizontalAxis.ClampValue(HorizontalAxis.Value), 0f);
            float radius = Radius * RadialAxis.ClampValue(RadialAxis.Value);
            curState.RawPosition = center + orbit * new Vector3(0f, 0f, -radius);
            curState.RawOrientation = orbit;
            curState.ReferenceLookAt = center;
        }

        public override void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            if (target == FollowTarget && m_HasTracked) m_TrackedPoint += positionDelta;
        }
    }

    // A behaviour added to a camera that adjusts its state after each pipeline stage.
    public abstract partial class CinemachineExtension : MonoBehaviour
    {
        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam,
            CinemachineCore.Stage stage, ref CameraState state, float deltaTime);

        internal void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam,
            CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            => PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
    }
}
