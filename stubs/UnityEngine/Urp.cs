// Stand-in for the Universal Render Pipeline's volumes (a plain stand-in, not URP): volumes,
// profiles and override components keep their settings; nothing is rendered with them.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }

        public VolumeParameter(T value) { this.value = value; }

        public void Override(T v)
        {
            overrideState = true;
            value = v;
        }

        public override string ToString() => (value is float f ? Num.F(f) : value.ToString()) + (overrideState ? "" : " (not set)");
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// Unlike URP, whose Add throws when the profile already holds a component of that type,
        /// this stub adds a second one.
        /// </summary>
        public T Add<T>(bool overrides) where T : VolumeComponent, new()
        {
            var c = CreateInstance<T>();
            c.name = typeof(T).Name;
            foreach (var f in typeof(T).GetProperties())
                if (f.PropertyType.IsGenericType && f.PropertyType.GetGenericTypeDefinition() == typeof(VolumeParameter<>))
                    f.PropertyType.GetProperty("overrideState").SetValue(f.GetValue(c), overrides);
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public enum FilmGrainLookup { Thin1, Thin2, Medium1, Medium2, Medium3, Medium4, Medium5, Medium6, Large01, Large02, Custom }

    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<float> contrast { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<float> saturation { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<float> hueShift { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<Color> colorFilter { get; } = new VolumeParameter<Color>(Color.white);
    }

    public class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<float> tint { get; } = new VolumeParameter<float>(0f);
    }

    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<float> threshold { get; } = new VolumeParameter<float>(0.9f);
        public VolumeParameter<float> scatter { get; } = new VolumeParameter<float>(0.7f);
    }

    public class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<float> smoothness { get; } = new VolumeParameter<float>(0.2f);
    }

    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode { get; } = new VolumeParameter<DepthOfFieldMode>(DepthOfFieldMode.Off);
        public VolumeParameter<float> focusDistance { get; } = new VolumeParameter<float>(10f);
        public VolumeParameter<float> aperture { get; } = new VolumeParameter<float>(5.6f);
        public VolumeParameter<float> focalLength { get; } = new VolumeParameter<float>(50f);
    }

    public class FilmGrain : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>(0f);
        public VolumeParameter<FilmGrainLookup> type { get; } = new VolumeParameter<FilmGrainLookup>(FilmGrainLookup.Thin1);
    }

    public class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>(0f);
    }

    public class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity { get; } = new VolumeParameter<float>(0f);
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>
        /// This stub only looks the component up and adds none when the camera lacks one, unlike
        /// URP, which adds one to the camera's GameObject and returns it.
        /// </summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>();
    }
}
