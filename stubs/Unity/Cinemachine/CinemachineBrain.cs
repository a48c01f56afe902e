// Stand-in for Cinemachine 3 CinemachineBrain and CinemachineInputAxisController (Unity.Cinemachine): the
// brain shows the live camera of highest priority (latest activated on ties), blending from the previous one
// by DefaultBlend, and writes position, rotation and lens to its output Camera; the axis controller adds its
// input actions' values (times Gain) to the camera's orbit axes every frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.Cinemachine
{
    [DisallowMultipleComponent]
    public partial class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);

        CinemachineVirtualCameraBase m_Active;
        CinemachineVirtualCameraBase m_BlendFrom;
        CameraState m_BlendFromState;
        CinemachineBlendDefinition m_Blend;
        float m_BlendElapsed;
        bool m_Blending;
        bool m_HasOutput;
        CameraState m_Output = CameraState.Default;

        public Camera OutputCamera => GetComponent<Camera>();

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            if (!CinemachineCore.s_Brains.Contains(this)) CinemachineCore.s_Brains.Add(this);
            m_HasOutput = false;
        }

        internal override void OnEngineDisable()
        {
            CinemachineCore.s_Brains.Remove(this);
            base.OnEngineDisable();
        }

        internal bool IsLiveChild(CinemachineVirtualCameraBase vcam)
            => vcam != null && (vcam == m_Active || (m_Blending && vcam == m_BlendFrom));

        static CinemachineVirtualCameraBase Choose()
        {
            CinemachineVirtualCameraBase best = null;
            foreach (var c in CinemachineCore.s_Cameras)
            {
                if (c == null || !c.isActiveAndEnabled) continue;
                if (best == null || c.Priority.Value > best.Priority.Value
                    || (c.Priority.Value == best.Priority.Value && c.m_ActivationId > best.m_ActivationId))
                    best = c;
            }
            return best;
        }

        // Picks the live camera, advances any blend and writes the result to the output camera.
        public void ManualUpdate()
        {
            float dt = Time.deltaTime;
            var next = Choose();
            if (next != m_Active)
            {
                if (m_Active != null && m_HasOutput && next != null && DefaultBlend.BlendTime > 0f)
                {
                    // When a camera change interrupts a running blend, the new blend starts from a
                    // frozen copy of the last output. Cinemachine instead keeps the interrupted
                    // blend running as the source of the new one.
                    m_BlendFrom = m_Blending ? null : m_Active;
                    m_BlendFromState = m_Output;
                    m_Blend = DefaultBlend;
                    m_BlendElapsed = 0f;
                    m_Blending = true;
                }
                else m_Blending = false;
                m_Active = next;
            }
            if (m_Active == null) return;

            var state = m_Active.State;
            if (m_Blending)
            {
                m_BlendElapsed += dt;
                float t = m_BlendElapsed / Mathf.Max(1e-4f, m_Blend.BlendTime);
                if (t >= 1f) { m_Blending = false; m_BlendFrom = null; }
                else
                {
                    var from = m_BlendFrom != null && m_BlendFrom.isActiveAndEnabled ? m_BlendFrom.State : m_BlendFromState;
                    state = CameraState.Lerp(from, state, m_Blend.Evaluate(t));
                }
            }
            m_Output = state;
            m_HasOutput = true;
            Apply(state);
        }

        void Apply(CameraState state)
        {
            transform.SetPositionAndRotation(state.GetFinalPosition(), state.GetFinalOrientation());
            var cam = OutputCamera;
            if (cam == null) return;
            var lens = state.Lens;
            cam.nearClipPlane = lens.NearClipPlane;
            cam.farClipPlane = lens.FarClipPlane;
            if (lens.ModeOverride == LensSettings.OverrideModes.Orthographic) cam.orthographic = true;
            else if (lens.ModeOverride != LensSettings.OverrideModes.None) cam.orthographic = false;
            if (cam.orthographic) cam.orthographicSize = lens.OrthographicSize;
            else cam.fieldOfView = lens.FieldOfView;
            if (lens.ModeOverride == LensSettings.OverrideModes.Physical)
            {
                cam.usePhysicalProperties = true;
                cam.sensorSize = lens.PhysicalProperties.SensorSize;
                cam.lensShift = lens.PhysicalProperties.LensShift;
                cam.gateFit = lens.PhysicalProperties.GateFit;
            }
            else if (lens.ModeOverride != LensSettings.OverrideModes.None)
            {
                cam.usePhysicalProperties = false;
            }
        }
    }

    public partial class CinemachineInputAxisController : MonoBehaviour
    {
        // Reads one input action for an axis; a Vector2 action gives x to the X axes and y to the Y axes.
        [Serializable]
        public partial class Reader
        {
            public InputActionReference InputAction;
            public float Gain = 1f;
            // Values that are already per-frame deltas (mouse delta) are not scaled by frame time.
            public bool CancelDeltaTime;

            internal float GetValue(bool isY)
            {
                var action = InputAction != null ? InputAction.action : null;
                if (action == null || !action.enabled) return 0f;
                object v = action.ReadValueAsObject();
                float raw = v is Vector2 v2 ? (isY ? v2.y : v2.x) : v is Vector3 v3 ? (isY ? v3.y : v3.x) : action.ReadValue<float>();
                return raw * Gain;
            }
        }

        [Serializable]
        public partial class Controller
        {
            public string Name;
            public bool Enabled = true;
            public Reader Input = new Reader();
            public float InputValue;
        }

        public List<Controller> Controllers = new List<Controller>();

        void Awake() => SynchronizeControllers();

        // One controller per axis the camera's components expose, kept if already present.
        void SynchronizeControllers()
        {
            // Only CinemachineOrbitalFollow components on this object supply axes here, while
            // Cinemachine gathers axes from every input axis owner component it finds.
            foreach (var orbital in GetComponents<CinemachineOrbitalFollow>())
                foreach (var axis in orbital.Axes())
                    if (!Controllers.Any(c => c.Name == axis.name))
                        Controllers.Add(new Controller
                        {
                            Name = axis.name,
                            Input = new Reader { Gain = axis.isY ? -1f : 1f },
                        });
        }

        void Update()
        {
            if (Controllers.Count == 0) SynchronizeControllers();
            float dt = Time.deltaTime;
            foreach (var orbital in GetComponents<CinemachineOrbitalFollow>())
            {
                if (!orbital.enabled) continue;
                foreach (var axis in orbital.Axes())
                {
                    var c = Controllers.FirstOrDefault(x => x.Name == axis.name);
                    if (c == null || !c.Enabled || c.Input == null) continue;
                    c.InputValue = c.Input.GetValue(axis.isY);
                    if (c.InputValue == 0f) continue;
                    // Input is added to the axis at once, with no acceleration or deceleration.
                    // Cinemachine's controllers pass it through a driver with accel and decel
                    // times.
                    float delta = c.Input.CancelDeltaTime ? c.InputValue : c.InputValue * dt;
                    axis.set(axis.clamp(axis.get() + delta));
                }
            }
        }
    }
}
