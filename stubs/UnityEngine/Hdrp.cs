// Stand-in for the Unity engine's High Definition Render Pipeline: volumes and their components, and
// the HDRP data on lights and probes. They hold what is set on them; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value = default) { this.value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored and a second component of the same type is simply
        /// appended, whereas Unity's Add throws when that type is already in the profile and, with
        /// overrides true, sets every parameter's overrideState.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDRenderPipelineAsset : RenderPipelineAsset { }

    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static, Dynamic }
    public enum ExposureMode { Fixed, Automatic }
    public enum TonemappingMode { None, Neutral, ACES }
    public enum DepthOfFieldMode { Off, UsePhysicalCamera, Manual }

    public class BoolScalableSettingValue
    {
        public bool useOverride;
        public bool @override;
    }

    [RequireComponent(typeof(Light))]
    public class HDAdditionalLightData : MonoBehaviour
    {
        public bool shadowsEnabled { get; private set; }
        public float shapeRadius { get; set; }
        public bool affectsVolumetric { get; set; } = true;
        public float volumetricDimmer { get; set; } = 1f;
        public bool applyRangeAttenuation { get; set; } = true;
        public float angularDiameter { get; set; } = 0.5f;
        public BoolScalableSettingValue useContactShadow { get; } = new BoolScalableSettingValue();
        /// <summary>
        /// Only records the flag, whereas HDRP's EnableShadows sets the shadow mode on the attached
        /// Light itself.
        /// </summary>
        public void EnableShadows(bool enabled) => shadowsEnabled = enabled;
    }

    [RequireComponent(typeof(ReflectionProbe))]
    public class HDAdditionalReflectionData : MonoBehaviour { }

    public class VisualEnvironment : VolumeComponent
    {
        public VolumeParameter<int> skyType = new VolumeParameter<int>();
        public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>();
    }

    public class GradientSky : VolumeComponent
    {
        public VolumeParameter<Color> top = new VolumeParameter<Color>(), middle = new VolumeParameter<Color>(), bottom = new VolumeParameter<Color>();
        public VolumeParameter<float> gradientDiffusion = new VolumeParameter<float>(), exposure = new VolumeParameter<float>();
    }

    public class Fog : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new VolumeParameter<bool>(), enableVolumetricFog = new VolumeParameter<bool>();
    }

    public class IndirectLightingController : VolumeComponent
    {
        public VolumeParameter<float> indirectDiffuseLightingMultiplier = new VolumeParameter<float>(1f), reflectionLightingMultiplier = new VolumeParameter<float>(1f);
    }

    public class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>();
        public VolumeParameter<float> fixedExposure = new VolumeParameter<float>();
    }

    public class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>();
    }

    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(), contrast = new VolumeParameter<float>(), saturation = new VolumeParameter<float>();
    }

    public class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new VolumeParameter<float>(), tint = new VolumeParameter<float>();
    }

    public class LiftGammaGain : VolumeComponent
    {
        /// <summary>
        /// All three start as zero vectors here, while HDRP starts lift, gamma and gain at (1, 1,
        /// 1, 0).
        /// </summary>
        public VolumeParameter<Vector4> lift = new VolumeParameter<Vector4>(), gamma = new VolumeParameter<Vector4>(), gain = new VolumeParameter<Vector4>();
    }

    public class ShadowsMidtonesHighlights : VolumeComponent
    {
        /// <summary>
        /// Zero vectors here, whereas HDRP starts all three at (1, 1, 1, 0).
        /// </summary>
        public VolumeParameter<Vector4> shadows = new VolumeParameter<Vector4>(), midtones = new VolumeParameter<Vector4>(), highlights = new VolumeParameter<Vector4>();
    }

    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(), threshold = new VolumeParameter<float>(), scatter = new VolumeParameter<float>();
        public VolumeParameter<Color> tint = new VolumeParameter<Color>();
    }

    public class Vignette : VolumeComponent
    {
        /// <summary>
        /// Everything starts at zero here, whereas HDRP starts smoothness at 0.2 and roundness at
        /// 1.
        /// </summary>
        public VolumeParameter<float> intensity = new VolumeParameter<float>(), smoothness = new VolumeParameter<float>(), roundness = new VolumeParameter<float>();
    }

    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> focusMode = new VolumeParameter<DepthOfFieldMode>();
    }

    public class ScreenSpaceReflection : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new VolumeParameter<bool>(), enabledTransparent = new VolumeParameter<bool>();
    }

    public class GlobalIllumination : VolumeComponent
    {
        public VolumeParameter<bool> enable = new VolumeParameter<bool>();
    }

    public class ScreenSpaceAmbientOcclusion : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(), directLightingStrength = new VolumeParameter<float>(),
            radius = new VolumeParameter<float>(), ghostingReduction = new VolumeParameter<float>();
        public VolumeParameter<bool> temporalAccumulation = new VolumeParameter<bool>();
    }

    public class ContactShadows : VolumeComponent
    {
        public VolumeParameter<bool> enable = new VolumeParameter<bool>();
        public VolumeParameter<float> length = new VolumeParameter<float>(), opacity = new VolumeParameter<float>(),
            maxDistance = new VolumeParameter<float>(), fadeDistance = new VolumeParameter<float>();
    }
}
