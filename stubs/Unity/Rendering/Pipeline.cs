// Stand-in for UnityEngine.Rendering (the scriptable render pipeline surface): ShadowCastingMode, probe, blend
// and render-queue enums, RenderPipelineManager (its camera events are raised by the stand-in's end-of-frame render),
// ScriptableRenderContext, GraphicsSettings/RenderPipelineAsset, and the Volume framework (Volume,
// VolumeProfile, VolumeComponent, VolumeParameter<T> and its typed parameters) holding values and overrides.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }

    public partial struct ScriptableRenderContext { }

    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBeginCamera(ScriptableRenderContext c, Camera cam) => beginCameraRendering?.Invoke(c, cam);
        internal static void RaiseEndCamera(ScriptableRenderContext c, Camera cam) => endCameraRendering?.Invoke(c, cam);
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        /// <summary>
        /// Always gives defaultRenderPipeline; in Unity a pipeline set for the current quality
        /// level in QualitySettings takes precedence over it.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    // ---- volumes ----
    public abstract partial class VolumeParameter
    {
        public bool overrideState;
        public abstract object BoxedValue { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public override object BoxedValue { get => value; set => this.value = (T)value; }
        public void Override(T x) { overrideState = true; value = x; }
        public override string ToString() => $"{value} ({overrideState})";
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }
    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
    public partial class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public IEnumerable<VolumeParameter> parameters
            => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken)
                .Select(f => (VolumeParameter)f.GetValue(this)).Where(p => p != null);

        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        public bool Has(Type type) => components.Any(c => c != null && c.GetType() == type);
        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            component = (T)components.FirstOrDefault(c => c != null && c.GetType() == type);
            return component != null;
        }

        internal VolumeProfile Clone()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name + " (Instance)";
            foreach (var c in components)
            {
                if (c == null) continue;
                var cc = (VolumeComponent)CreateInstance(c.GetType());
                cc.active = c.active;
                foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)))
                {
                    var src = (VolumeParameter)f.GetValue(c); var dst = (VolumeParameter)f.GetValue(cc);
                    if (src == null || dst == null) continue;
                    dst.BoxedValue = src.BoxedValue; dst.overrideState = src.overrideState;
                }
                copy.components.Add(cc);
            }
            return copy;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        VolumeProfile _profile;

        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        /// <summary>This volume's own copy of the shared profile, made on first read (as the engine does).</summary>
        public VolumeProfile profile
        {
            get
            {
                // With no sharedProfile this getter gives null, whereas Unity creates and keeps an
                // empty profile on first read.
                if (_profile == null && sharedProfile != null) _profile = sharedProfile.Clone();
                return _profile ?? sharedProfile;
            }
            set => _profile = value;
        }
    }
}
