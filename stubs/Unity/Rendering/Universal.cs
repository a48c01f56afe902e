// Stand-in for UnityEngine.Rendering.Universal (URP): the post-processing volume components the game sets
// (Bloom, Vignette, ColorAdjustments, ChromaticAberration, LensDistortion, DepthOfField) with URP's
// parameters and defaults, UniversalAdditionalCameraData, and the pipeline asset with its renderer data and
// renderer features (active flags). Values only; nothing renders.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// The volume components here only hold parameter values with URP's defaults and ranges. The
    /// camera data and pipeline asset only hold settings and lists.
    /// </summary>
    public enum DepthOfFieldMode { Off = 0 }
    public enum AntialiasingMode { None = 0 }
    public enum CameraOverrideOption { Off = 0, UsePipelineSettings = 2 }

    public partial class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white);
    }

    public sealed partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed partial class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
        public ClampedFloatParameter scale = new ClampedFloatParameter(1f, 0.01f, 5f);
    }

    public sealed partial class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
    }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows = true;
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing = AntialiasingMode.None;
        public CameraOverrideOption requiresColorOption = CameraOverrideOption.UsePipelineSettings;
    }

    public partial class ScriptableRendererFeature : ScriptableObject
    {
        /// <summary>
        /// The flag is dropped and the feature never changes state here. URP's SetActive sets
        /// isActive and turns the feature on or off.
        /// </summary>
        public void SetActive(bool active) { }
    }

    public partial class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures = new List<ScriptableRendererFeature>();
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public ScriptableRendererData[] rendererDataList = new ScriptableRendererData[0];
    }
}
