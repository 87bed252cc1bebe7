// Stands in for Unity's HDRP volumes and camera data: plain holders of the values set.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        internal T value;

        /// <summary>
        /// Only the value is stored here; Unity's Override also sets overrideState, and Unity
        /// exposes value as a public property rather than an internal field.
        /// </summary>
        public void Override(T x) => value = x;
    }

    public class VolumeComponent
    {
        public bool active { get; set; } = true;
    }

    public sealed class VolumeProfile
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// A second component of the same type is simply appended here; Unity's VolumeProfile.Add
        /// throws when that type is already in the profile.
        /// </summary>
        public T Add<T>() where T : VolumeComponent, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public sealed class Volume : Behaviour
    {
        public VolumeProfile profile { get; set; } = new VolumeProfile();
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class Exposure : VolumeComponent
    {
        public VolumeParameter<float> fixedExposure = new VolumeParameter<float>();
    }

    public sealed class VolumetricClouds : VolumeComponent
    {
        public VolumeParameter<bool> enable = new VolumeParameter<bool>();
        public VolumeParameter<int> numPrimarySteps = new VolumeParameter<int>();
        public VolumeParameter<int> numLightSteps = new VolumeParameter<int>();
        public VolumeParameter<bool> shadows = new VolumeParameter<bool>();
        public VolumeParameter<bool> microErosion = new VolumeParameter<bool>();
        public VolumeParameter<Texture> cloudMap = new VolumeParameter<Texture>();
        public VolumeParameter<Texture> cloudLut = new VolumeParameter<Texture>();
        public VolumeParameter<float> bottomAltitude = new VolumeParameter<float>();
        public VolumeParameter<float> altitudeRange = new VolumeParameter<float>();
        public VolumeParameter<Vector2> cloudTiling = new VolumeParameter<Vector2>();
        public VolumeParameter<float> densityMultiplier = new VolumeParameter<float>();
        public VolumeParameter<float> shapeFactor = new VolumeParameter<float>();
        public VolumeParameter<float> erosionFactor = new VolumeParameter<float>();
        public VolumeParameter<float> ambientLightProbeDimmer = new VolumeParameter<float>();
    }

    public sealed class Fog : VolumeComponent
    {
        public VolumeParameter<bool> enableVolumetricFog = new VolumeParameter<bool>();
        public VolumeParameter<float> meanFreePath = new VolumeParameter<float>();
        public VolumeParameter<float> baseHeight = new VolumeParameter<float>();
        public VolumeParameter<float> maximumHeight = new VolumeParameter<float>();
        public VolumeParameter<Color> tint = new VolumeParameter<Color>();
    }

    public sealed class MotionBlur : VolumeComponent { }

    public sealed class ScreenSpaceAmbientOcclusion : VolumeComponent { }

    public sealed class HDShadowSettings : VolumeComponent
    {
        public VolumeParameter<int> cascadeShadowSplitCount = new VolumeParameter<int>();
        public VolumeParameter<float> maxShadowDistance = new VolumeParameter<float>();
        public VolumeParameter<float> cascadeShadowSplit0 = new VolumeParameter<float>();
        public VolumeParameter<float> cascadeShadowSplit1 = new VolumeParameter<float>();
        public VolumeParameter<float> cascadeShadowSplit2 = new VolumeParameter<float>();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> saturation = new VolumeParameter<float>();
        public VolumeParameter<float> contrast = new VolumeParameter<float>();
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>();
    }

    public sealed class PhysicallyBasedSky : VolumeComponent
    {
        public VolumeParameter<Color> groundTint = new VolumeParameter<Color>();
    }

    public enum FrameSettingsField
    {
        ShadowMaps, ContactShadows, ScreenSpaceShadows, Shadowmask, SSAO, SSR, SSGI, Volumetrics,
        ReprojectionForVolumetrics, MotionVectors, ObjectMotionVectors, MotionBlur, DepthOfField, Bloom,
        LensFlareDataDriven, Vignette, Tonemapping, ChromaticAberration, LensDistortion, PaniniProjection,
        Decals, Refraction, Distortion, SubsurfaceScattering, Transmission, AfterPostprocess, CustomPass,
        VolumetricClouds,
    }

    public struct BitArray128
    {
        bool[] _bits;
        public bool this[uint index]
        {
            get => _bits != null && _bits[index];
            set { if (_bits == null) _bits = new bool[128]; _bits[index] = value; }
        }
    }

    public sealed class FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public sealed class FrameSettings
    {
        readonly HashSet<FrameSettingsField> _on = new HashSet<FrameSettingsField>();

        /// <summary>
        /// Nothing renders in this stub, so the flags only record what was set, and there is no
        /// IsEnabled to read them back as Unity's FrameSettings has.
        /// </summary>
        public void SetEnabled(FrameSettingsField field, bool value)
        {
            if (value) _on.Add(field);
            else _on.Remove(field);
        }
    }

    public sealed class HDAdditionalCameraData : Behaviour
    {
        public enum AntialiasingMode { FastApproximateAntialiasing = 1 }

        public AntialiasingMode antialiasing;
        public bool dithering;
        public bool stopNaNs;
        public bool customRenderingSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask = new FrameSettingsOverrideMask();
        public FrameSettings renderingPathCustomFrameSettings = new FrameSettings();
    }
}
