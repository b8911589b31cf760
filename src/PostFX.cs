/*
 * Stores post-processing settings as public fields and pushes them to a global Volume each time
 * Apply is called. The settings cover colour grading, white balance, bloom, vignette, depth of
 * field, grain, chromatic aberration and lens distortion. Ensure creates the volume and its
 * profile components on first use and records a failure so later calls return at once. Reset and
 * Preset only change fields; nothing reaches the screen until the next Apply.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ThumbnailStudio
{
    /// <summary>
    /// Post-processing via global URP Volume overrides.
    /// If the volume can't be set up we disable ourselves
    /// instead of breaking the world.
    /// </summary>
    public class PostFX
    {
        public bool Enabled;
        public float Exposure, Contrast, Saturation, Hue, Temperature, Tint;
        public Color Filter = Color.white;
        public bool Bloom;
        public float BloomIntensity = 1.2f, BloomThreshold = 0.9f, BloomScatter = 0.7f;
        public bool Vignette;
        public float VignetteIntensity = 0.35f, VignetteSmooth = 0.4f;
        public bool Dof;
        public bool DofAutoFocus = true;
        public float FocusDistance = 5f;
        public float Aperture = 2.8f, FocalLength = 50f;
        public float Grain, Chromatic, Distortion;

        private GameObject _go;
        private Volume _vol;
        private VolumeProfile _profile;
        private ColorAdjustments _ca;
        private WhiteBalance _wb;
        private Bloom _bloom;
        private Vignette _vig;
        private DepthOfField _dof;
        private FilmGrain _grain;
        private ChromaticAberration _chroma;
        private LensDistortion _lens;
        /// <summary>
        /// Set when setup throws. Nothing in this class clears it, so post-processing stays off
        /// from then on.
        /// </summary>
        private bool _failed;

        private bool Ensure()
        {
            if (_failed) return false;
            if (_vol) return true;
            try
            {
                _go = new GameObject("ThumbnailStudio PostFX");
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                _vol = _go.AddComponent<Volume>();
                _vol.isGlobal = true;
                // In Unity's volume blending, high priority and full weight let this global volume
                // override the game's volumes for every parameter it marks as overridden.
                _vol.priority = 10000f;
                _vol.weight = 1f;
                _vol.sharedProfile = _profile;
                // Components are added with overrides off, so no parameter takes effect until
                // Apply calls Override on it.
                _ca = _profile.Add<ColorAdjustments>(false);
                _wb = _profile.Add<WhiteBalance>(false);
                _bloom = _profile.Add<Bloom>(false);
                _vig = _profile.Add<Vignette>(false);
                _dof = _profile.Add<DepthOfField>(false);
                _grain = _profile.Add<FilmGrain>(false);
                _chroma = _profile.Add<ChromaticAberration>(false);
                _lens = _profile.Add<LensDistortion>(false);
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("PostFX init failed: " + e);
                Studio.Toast("Post-processing unavailable (see log).");
                return false;
            }
        }

        public void Apply(Camera cam, StudioObject focus)
        {
            if (!Enabled)
            {
                // Disabling only zeroes the weight. The volume and profile are kept for reuse.
                if (_vol) _vol.weight = 0f;
                return;
            }
            if (!Ensure()) return;
            _vol.weight = 1f;

            // Make sure our (global) volume actually participates in the camera we render with.
            try
            {
                if (cam)
                {
                    var urp = cam.GetUniversalAdditionalCameraData();
                    if (urp)
                    {
                        // If the camera's volume layer mask misses the volume's layer, the object
                        // moves to the lowest layer in the mask. For example, mask 0b1000 moves it
                        // to layer 3. An empty mask leaves the layer as it is. Errors are
                        // swallowed so the rest of Apply still runs.
                        int mask = urp.volumeLayerMask.value;
                        if ((mask & (1 << _go.layer)) == 0)
                        {
                            for (int i = 0; i < 32; i++)
                                if ((mask & (1 << i)) != 0) { _go.layer = i; break; }
                        }
                    }
                }
            }
            catch { }

            // Colour adjustments stay active whenever post-processing is enabled. Zero values and
            // a white filter leave the image unchanged.
            _ca.active = true;
            _ca.postExposure.Override(Exposure);
            _ca.contrast.Override(Contrast);
            _ca.saturation.Override(Saturation);
            _ca.hueShift.Override(Hue);
            _ca.colorFilter.Override(Filter);

            // White balance is switched on only when temperature or tint is non-zero.
            _wb.active = Temperature != 0f || Tint != 0f;
            _wb.temperature.Override(Temperature);
            _wb.tint.Override(Tint);

            _bloom.active = Bloom;
            _bloom.intensity.Override(BloomIntensity);
            _bloom.threshold.Override(BloomThreshold);
            _bloom.scatter.Override(BloomScatter);

            _vig.active = Vignette;
            _vig.intensity.Override(VignetteIntensity);
            _vig.smoothness.Override(VignetteSmooth);

            _dof.active = Dof;
            if (Dof)
            {
                // Auto focus overwrites FocusDistance with the camera-to-target distance, with a
                // floor of 0.1. If auto focus is later turned off, the last computed distance
                // stays.
                if (DofAutoFocus && focus != null && focus.Alive && cam)
                    FocusDistance = Mathf.Max(0.1f, Vector3.Distance(cam.transform.position, focus.Position));
                _dof.mode.Override(DepthOfFieldMode.Bokeh);
                _dof.focusDistance.Override(FocusDistance);
                _dof.aperture.Override(Aperture);
                _dof.focalLength.Override(FocalLength);
            }

            // Grain, chromatic aberration and distortion count as off below 0.001. Distortion
            // compares its absolute value because negative values are valid.
            _grain.active = Grain > 0.001f;
            _grain.intensity.Override(Grain);
            _grain.type.Override(FilmGrainLookup.Medium3);

            _chroma.active = Chromatic > 0.001f;
            _chroma.intensity.Override(Chromatic);

            _lens.active = Mathf.Abs(Distortion) > 0.001f;
            _lens.intensity.Override(Distortion);
        }

        public void Reset()
        {
            // Leaves Enabled, focus, aperture, focal length and the bloom and vignette sizes
            // alone, so presets inherit values they don't set. For example, BloomScatter 0.85 from
            // Dreamy survives a switch to Thumbnail Pop.
            Exposure = Contrast = Saturation = Hue = Temperature = Tint = 0f;
            Filter = Color.white;
            Bloom = Vignette = Dof = false;
            Grain = Chromatic = Distortion = 0f;
        }

        public void Preset(string name)
        {
            Reset();
            Enabled = true;
            switch (name)
            {
                case "Thumbnail Pop":
                    Exposure = 0.25f; Contrast = 22f; Saturation = 35f;
                    Bloom = true; BloomIntensity = 0.8f;
                    Vignette = true; VignetteIntensity = 0.3f;
                    break;
                case "Cinematic":
                    Contrast = 15f; Saturation = -10f; Temperature = 8f;
                    Vignette = true; VignetteIntensity = 0.4f;
                    Dof = true; Aperture = 2f;
                    Grain = 0.15f;
                    break;
                case "Horror":
                    Exposure = -0.4f; Contrast = 30f; Saturation = -45f; Temperature = -20f; Tint = 10f;
                    Vignette = true; VignetteIntensity = 0.55f;
                    Grain = 0.35f; Chromatic = 0.25f;
                    break;
                case "Golden Hour":
                    Exposure = 0.15f; Temperature = 35f; Saturation = 15f;
                    Bloom = true; BloomIntensity = 1.5f; BloomThreshold = 0.8f;
                    break;
                case "Noir":
                    Contrast = 40f; Saturation = -100f;
                    Vignette = true; VignetteIntensity = 0.5f;
                    Grain = 0.3f;
                    break;
                case "Dreamy":
                    Exposure = 0.3f; Contrast = -10f; Saturation = 10f;
                    Bloom = true; BloomIntensity = 2.5f; BloomThreshold = 0.6f; BloomScatter = 0.85f;
                    Dof = true; Aperture = 1.4f;
                    break;
                // Any unknown name, "Off" included, disables post-processing after Reset.
                default:
                    Enabled = false;
                    break;
            }
        }

        public static readonly string[] Presets = { "Thumbnail Pop", "Cinematic", "Golden Hour", "Horror", "Noir", "Dreamy", "Off" };
    }
}
