// Stand-in for Cinemachine 3 value types (Unity.Cinemachine: LensSettings, CameraState, PrioritySettings,
// CameraTarget, InputAxis, CinemachineBlendDefinition, ICinemachineCamera; Unity.Cinemachine.TargetTracking:
// TrackerSettings, BindingMode).
using System;
using UnityEngine;

namespace Unity.Cinemachine
{
    /// <summary>
    /// Empty here, while Cinemachine's interface declares members such as Name, State and
    /// ParentCamera.
    /// </summary>
    public interface ICinemachineCamera
    {
    }

    [Serializable]
    public partial struct LensSettings
    {
        /// <summary>
        /// No Perspective value exists here, while Cinemachine defines Perspective as 2; the brain
        /// treats any mode other than None and Orthographic as perspective.
        /// </summary>
        public enum OverrideModes { None = 0, Orthographic, Physical = 3 }

        [Serializable]
        public partial struct PhysicalSettings
        {
            public Camera.GateFitMode GateFit;
            public Vector2 SensorSize;
            public Vector2 LensShift;
            public float FocusDistance;
        }

        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public float Dutch;
        public OverrideModes ModeOverride;
        public PhysicalSettings PhysicalProperties;

        public static LensSettings Default => new LensSettings
        {
            FieldOfView = 40f,
            OrthographicSize = 10f,
            NearClipPlane = 0.1f,
            FarClipPlane = 5000f,
            PhysicalProperties = new PhysicalSettings
            {
                GateFit = Camera.GateFitMode.Horizontal,
                SensorSize = new Vector2(36f, 24f),
                FocusDistance = 10f,
            },
        };

        internal static LensSettings Lerp(LensSettings a, LensSettings b, float t)
        {
            t = Mathf.Clamp01(t);
            var r = t < 0.5f ? a : b;
            r.FieldOfView = Mathf.Lerp(a.FieldOfView, b.FieldOfView, t);
            r.OrthographicSize = Mathf.Lerp(a.OrthographicSize, b.OrthographicSize, t);
            r.NearClipPlane = Mathf.Lerp(a.NearClipPlane, b.NearClipPlane, t);
            r.FarClipPlane = Mathf.Lerp(a.FarClipPlane, b.FarClipPlane, t);
            r.Dutch = Mathf.Lerp(a.Dutch, b.Dutch, t);
            r.PhysicalProperties.SensorSize = Vector2.Lerp(a.PhysicalProperties.SensorSize, b.PhysicalProperties.SensorSize, t);
            r.PhysicalProperties.LensShift = Vector2.Lerp(a.PhysicalProperties.LensShift, b.PhysicalProperties.LensShift, t);
            r.PhysicalProperties.FocusDistance = Mathf.Lerp(a.PhysicalProperties.FocusDistance, b.PhysicalProperties.FocusDistance, t);
            return r;
        }
    }

    // The camera a pipeline computes: raw placement plus corrections, and the lens.
    public partial struct CameraState
    {
        public LensSettings Lens;
        public Vector3 ReferenceLookAt;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;

        internal static Vector3 kNoPoint => new Vector3(float.NaN, float.NaN, float.NaN);

        public Vector3 GetFinalPosition() => RawPosition + PositionCorrection;
        public Quaternion GetFinalOrientation()
        {
            var q = RawOrientation * OrientationCorrection;
            return Mathf.Abs(Lens.Dutch) > 1e-4f ? q * Quaternion.AngleAxis(Lens.Dutch, Vector3.forward) : q;
        }

        public static CameraState Default => new CameraState
        {
            Lens = LensSettings.Default,
            ReferenceLookAt = kNoPoint,
            RawPosition = Vector3.zero,
            RawOrientation = Quaternion.identity,
            PositionCorrection = Vector3.zero,
            OrientationCorrection = Quaternion.identity,
        };

        internal static CameraState Lerp(CameraState a, CameraState b, float t)
        {
            t = Mathf.Clamp01(t);
            var r = b;
            r.Lens = LensSettings.Lerp(a.Lens, b.Lens, t);
            r.RawPosition = Vector3.Lerp(a.GetFinalPosition(), b.GetFinalPosition(), t);
            r.RawOrientation = Quaternion.Slerp(a.GetFinalOrientation(), b.GetFinalOrientation(), t);
            r.PositionCorrection = Vector3.zero;
            r.OrientationCorrection = Quaternion.identity;
            r.Lens.Dutch = 0f;
            return r;
        }
    }

    // Priority.Value set turns the override on; a camera without one has priority 0.
    [Serializable]
    public partial struct PrioritySettings
    {
        public bool Enabled;
        [SerializeField] int m_Value;

        public int Value
        {
            get => Enabled ? m_Value : 0;
            set { m_Value = value; Enabled = true; }
        }
    }

    [Serializable]
    public partial struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    // A value driven by user input within a range, wrapping or clamped.
    [Serializable]
    public partial struct InputAxis
    {
        public float Value;
        public Vector2 Range;
        public bool Wrap;

        public float ClampValue(float v)
        {
            float lo = Range.x, hi = Range.y;
            if (Wrap && hi - lo > 1e-4f)
            {
                float span = hi - lo;
                float r = (v - lo) % span;
                if (r < 0f) r += span;
                return r + lo;
            }
            return Mathf.Clamp(v, Mathf.Min(lo, hi), Mathf.Max(lo, hi));
        }

    }

    [Serializable]
    public partial struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }

        public Styles Style;
        public float Time;
        public AnimationCurve CustomCurve;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
            CustomCurve = null;
        }

        public float BlendTime => Style == Styles.Cut ? 0f : Time;

        // The blend weight (0..1) at a fraction (0..1) of the blend time.
        internal float Evaluate(float t)
        {
            t = Mathf.Clamp01(t);
            switch (Style)
            {
                case Styles.Cut: return 1f;
                case Styles.Linear: return t;
                case Styles.EaseIn: return t * t;
                case Styles.EaseOut: return 1f - (1f - t) * (1f - t);
                case Styles.HardIn: return t * t * t;
                case Styles.HardOut: { float u = 1f - t; return 1f - u * u * u; }
                case Styles.Custom: return CustomCurve != null ? Mathf.Clamp01(CustomCurve.Evaluate(t)) : t;
                default: return t * t * (3f - 2f * t);
            }
        }
    }
}

namespace Unity.Cinemachine.TargetTracking
{
    /// <summary>
    /// LockToTarget (3) is absent here, though Cinemachine defines it; the orbital follow's default
    /// branch uses the target's full rotation for any such value.
    /// </summary>
    public enum BindingMode
    {
        LockToTargetOnAssign = 0,
        LockToTargetWithWorldUp = 1,
        LockToTargetNoRoll = 2,
        WorldSpace = 4,
        LazyFollow = 5,
    }

    /// <summary>
    /// Cinemachine also offers Quaternion angular damping; only Euler exists here.
    /// </summary>
    public enum AngularDampingMode { Euler }

    [Serializable]
    public partial struct TrackerSettings
    {
        public BindingMode BindingMode;
        public Vector3 PositionDamping;

        public static TrackerSettings Default => new TrackerSettings
        {
            BindingMode = BindingMode.WorldSpace,
            PositionDamping = Vector3.one,
        };
    }
}
