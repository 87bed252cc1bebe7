using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Barnstormer.Flight;

namespace Barnstormer.Game
{
    /// <summary>
    /// Sky, sun, and synoptic light. Follows GameFlow: the title sits at the sim's sunset
    /// so the menu replaces a set piece, then drifts back over the course of the briefing —
    /// mid-afternoon, so the sun is at the pilot's back again on the flight out.
    /// Two light sources share their time between the campaign and multiplayer alike.
    /// </summary>
    public sealed class SkyDirector : MonoBehaviour
    {
        public Light sun;
        public Light lightning;
        public Volume volume;

        /// <summary>
        /// Painted cloud maps and height profiles, one for each kind of sky: clear, overcast,
        /// rain, storm. Atlas slices: R broadband, G blue-widening, B cumulus, A mist.
        /// Seeded generation: node/cloud-SDF.js. Assigned on the SkyDirector prefab instance,
        /// which CampaignBootstrap builds at Map open.
        /// </summary>
        [Tooltip("Painted cloud maps and height profiles, one for each kind of sky: clear, overcast, rain, storm.")]
        public CloudMapSet[] cloudMaps;

        public const float SunLux    = 110000f;
        public const float LightningLux  = 4500f;

        /// <summary>
        /// Sun elevation (degrees) and fixed exposure at the title.
        /// </summary>
        public float titleElevation = 12f, titleExposure = 12.1f;
        public float SunElevation  { get; private set; }

        /// <summary>Fixed exposure currently applied, before the lightning flash.</summary>
        public float ExposureValue    { get { return _exposureValue; } }
        public float FlashLevel  { get; private set; }

        /// <summary>
        /// Dev override — when > 0, forces this exposure value.
        /// </summary>
        [NonSerialized] public float debugExposureOverride = -1f;

        /// <summary>
        /// Dev override — when > 0, forces this sun elevation for capture/tuning. Read once;
        /// the easing smooths the move.
        /// </summary>
        [NonSerialized] public float debugSunOverride = -1f;

        /// <summary>Dev freeze — motion blur holds its current state. For probes.</summary>
        [NonSerialized] public bool debugLockMotionBlur;

        /// <summary>
        /// Quality tiers write the volume's overridable copy. They never replace the saved
        /// overlay asset, whose look parameters are the artist's master.
        /// </summary>
        Exposure             _exposure;
        VolumetricClouds     _clouds;
        Fog                  _fog;
        MotionBlur           _motionBlur;
        ScreenSpaceAmbientOcclusion _ao;
        HDShadowSettings     _shadows;
        ColorAdjustments     _grade;
        PhysicallyBasedSky   _sky;

        bool _snap = true;
        WeatherLook _appliedLook;
        Scenery _appliedScenery;
        float       _flash;        // display seconds remaining
        Vector3     _flashFrom;
        float       _elevation;
        float       _exposureValue;

        void Start()
        {
            if (volume != null && volume.profile != null)
            {
                volume.profile.TryGet(out _exposure);
                volume.profile.TryGet(out _clouds);
                volume.profile.TryGet(out _fog);
                volume.profile.TryGet(out _motionBlur);
                volume.profile.TryGet(out _ao);
                volume.profile.TryGet(out _shadows);
                volume.profile.TryGet(out _grade);
                volume.profile.TryGet(out _sky);
            }
            var flow = GameFlow.Instance;
            if (flow != null)
            {
                // Entering title, duel intro or briefing snaps the sun and exposure and cancels
                // any flash still showing.
                flow.StateChanged += _onState = (_, to) =>
                {
                    if (to == FlowState.Title || to == FlowState.DuelIntro || to == FlowState.Briefing)
                    { _snap = true; _flash = 0f; }
                };
                flow.SimEventRaised += _onSimEvent = e =>
                {
                    if (e.type != SimEventType.Lightning) return;
                    _flash = 0.33f;
                    // The flash source sits 1500 m above the strike so the light falls down onto
                    // the scene.
                    _flashFrom = AircraftView.ToUnity(e.pos) + Vector3.up * 1500f;
                };
            }
            if (lightning != null) lightning.intensity = 0f;
            GameSettings.Changed += ApplyTier;
            ApplyTier();
        }
        Action<FlowState, FlowState> _onState;
        Action<SimEvent> _onSimEvent;
        void OnDestroy()
        {
            GameSettings.Changed -= ApplyTier;
            var flow = GameFlow.Instance;
            if (flow != null) { flow.StateChanged -= _onState; flow.SimEventRaised -= _onSimEvent; }
        }

        /// <summary>
        /// Starts at an undefined tier value so the first ApplyTier always writes, whatever the
        /// saved tier is.
        /// </summary>
        GraphicsTier _appliedTier = (GraphicsTier)(-1);
        public void ApplyTier()
        {
            var tier = GameSettings.Current.graphics;
            // Skipping a repeat tier keeps settings changes that do not touch graphics from
            // resetting the quality level.
            if (tier == _appliedTier) return;
            _appliedTier = tier;
            // Quality level indices follow the tier enum order; clamping keeps an out-of-range
            // tier on the nearest defined level instead of passing a bad index.
            int idx = Mathf.Clamp((int)tier, 0, QualitySettings.names.Length - 1);
            if (QualitySettings.GetQualityLevel() != idx) QualitySettings.SetQualityLevel(idx, true);
            if (_clouds != null)
            {
                _clouds.numPrimarySteps.Override(tier == GraphicsTier.Performance ? 96 : tier == GraphicsTier.Balanced ? 160 : 320);
                _clouds.numLightSteps.Override(tier == GraphicsTier.Performance ? 3 : tier == GraphicsTier.Balanced ? 5 : 8);
                _clouds.shadows.Override(tier != GraphicsTier.Performance);
                _clouds.microErosion.Override(tier != GraphicsTier.Performance);
            }
            if (_fog != null)
            {
                // Volumetric fog stays off on every tier: the fog profile's scattering falls
                // below 1 near dusk and the sun vanishes through it.
                _fog.enableVolumetricFog.Override(false);
            }
            if (_ao != null) _ao.active = tier == GraphicsTier.Cinematic;
            if (_shadows != null)
            {
                // Up to 4 cascades to 1400 m, fewer and shorter on the lower tiers.
                int c = tier == GraphicsTier.Cinematic ? 4 : tier == GraphicsTier.Balanced ? 3 : 2;
                float maxDist = tier == GraphicsTier.Cinematic ? 1400f : tier == GraphicsTier.Balanced ? 900f : 700f;
                _shadows.cascadeShadowSplitCount.Override(c);
                _shadows.maxShadowDistance.Override(maxDist);
                // Split fractions of the max distance: with 4 cascades at 1400 m the first ends
                // near 63 m and the second near 196 m.
                _shadows.cascadeShadowSplit0.Override(c == 4 ? 0.045f : c == 3 ? 0.07f : 0.13f);
                _shadows.cascadeShadowSplit1.Override(c == 4 ? 0.14f : 0.27f);
                _shadows.cascadeShadowSplit2.Override(0.4f);
            }
        }

        /// <summary>
        /// The active weather look, projected into sim metres — cloud and fog heights are
        /// taken above the scenery's datum. The saved overlay is never modified at runtime.
        /// Cloud density and fog mean-free-path each arrive as one number.
        /// </summary>
        void ApplyLook(WeatherLook look, Scenery scenery)
        {
            _appliedLook = look;
            _appliedScenery = scenery;
            // One datum, everything above it: trench ground and the ridge wall live at negative
            // metres here, so a fixed datum would float the whole session below the cloud base
            // on those legs.
            float datum = scenery.datum;
            if (_clouds != null)
            {
                _clouds.enable.Override(look.clouds);
                CloudMapSet set = null;
                if (cloudMaps != null)
                    foreach (var m in cloudMaps) if (m != null && m.id == look.cloudMap) set = m;
                if (set != null && set.map != null)
                { _clouds.cloudMap.Override(set.map); _clouds.cloudLut.Override(set.lut); }
                float bottom = look.cloudBase + datum;
                _clouds.bottomAltitude.Override(bottom);
                _clouds.altitudeRange.Override(look.cloudRange);
                float mid = bottom + 0.5f * look.cloudRange;
                float r = 6378100f + mid;
                // Ground distance to where the deck's middle meets the horizon, in 32 km map
                // spans. With a 3000 m base and 2000 m range, mid is 4000 m, giving about 225.9
                // km, a tiling near 7.1.
                float tiling = Mathf.Sqrt(r * r - 6378100f * 6378100f) / WorldLayout.CloudTile;   // the map's 32 km spans the horizon at the deck's middle
                _clouds.cloudTiling.Override(new Vector2(tiling, tiling));
                _clouds.densityMultiplier.Override(look.density);
                _clouds.shapeFactor.Override(look.shapeFactor);
                _clouds.erosionFactor.Override(look.erosionFactor);
                _clouds.ambientLightProbeDimmer.Override(look.cloudAmbient);
            }
            if (_sky != null) _sky.groundTint.Override(look.groundTint);   // PBRSky's lit face IS this; Procedural's is DrawColor × currentColor
            if (_fog != null)
            {
                _fog.meanFreePath.Override(look.fogMeanFreePath);
                _fog.baseHeight.Override(look.fogBase + datum);
                _fog.maximumHeight.Override(look.fogTop + datum);
                _fog.tint.Override(look.fogTint);
            }
            if (_grade != null)
            {
                _grade.saturation.Override(look.saturation);
                _grade.contrast.Override(look.contrast);
                _grade.colorFilter.Override(look.filter);
            }
            // A new look or scenery jumps sun and exposure straight to target instead of easing
            // across it.
            _snap = true;
        }

        /// <summary>After a settings change — quality and volume component switches clear
        /// the HDRP volume stack wholesale, dropping every override this first wrote.
        /// Forgetting the applied look makes the next Update write them again.</summary>
        public void Reapply() { _appliedLook = null; }

        void Update()
        {
            var flow = GameFlow.Instance;
            var look = flow != null ? flow.Look : WeatherLooks.Clear;
            var scenery = flow != null ? flow.Scenery : Sceneries.WesternFront;
            // Reference comparison: only a different look or scenery object triggers ApplyLook,
            // and Reapply forces one by clearing the stored look.
            if (ReferenceEquals(look, _appliedLook) == false || ReferenceEquals(scenery, _appliedScenery) == false) ApplyLook(look, scenery);
            // Target sun elevation and exposure for the current phase: the title's, or the
            // sortie's sun path and exposure plus the weather's offset.
            float elev = titleElevation, exposure = titleExposure + (look.winter ? look.exposureOffset : 0f);
            if (flow != null && flow.State != FlowState.Title)
            {
                elev     = Mathf.Lerp(flow.SortieSunStart, flow.SortieSunEnd, flow.SunProgress);
                exposure = flow.SortieExposure + look.exposureOffset;
            }
            // Both overrides test greater than zero, so zero or negative leaves the phase value in
            // force.
            if (debugExposureOverride > 0f) exposure = debugExposureOverride;
            if (debugSunOverride > 0f) elev = debugSunOverride;
            if (_snap) { _elevation = elev; _exposureValue = exposure; _snap = false; }
            else
            {
                // Frame-rate independent easing on unscaled time, so pausing does not freeze it:
                // about 55% of the gap closes per second (1 − e^−0.8).
                float k = 1f - Mathf.Exp(-0.8f * Time.unscaledDeltaTime);
                _elevation = Mathf.Lerp(_elevation, elev, k);
                _exposureValue = Mathf.Lerp(_exposureValue, exposure, k);
            }
            SunElevation = _elevation;

            if (sun != null)
            {
                sun.transform.rotation = Quaternion.LookRotation(-DirectionToSun(_elevation), Vector3.up);
                sun.intensity = SunLux * look.sunDimmer;
            }

            float flash = 0f;
            if (_flash > 0f)
            {
                // The flash countdown uses scaled time and holds while the flow is paused.
                if (flow == null || flow.Paused == false) _flash -= Time.deltaTime;
                // Progress from 0 to 1 over the 0.33 s flash.
                float f = 1f - Mathf.Clamp01(_flash / 0.33f);
                if (GameSettings.Current.reducedMotion)
                    flash = 0.35f * Mathf.Sin(f * Mathf.PI);
                else
                    flash = f < 0.22f ? 1f : f < 0.42f ? 0.2f : f < 0.62f ? 0.75f : 0.75f * (1f - f) / 0.38f;
            }
            FlashLevel = flash;
            if (lightning != null)
            {
                lightning.intensity = LightningLux * flash;
                if (flash > 0f && flow != null && flow.playerView != null)
                {
                    Vector3 to = flow.playerView.Position - _flashFrom;
                    // Skipped within 1 m of the source, where the direction would not normalise.
                    if (to.sqrMagnitude > 1f) lightning.transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
                }
            }

            // A flash lowers fixed exposure by up to 0.3 so the scene brightens beyond the lux
            // added.
            if (_exposure != null) _exposure.fixedExposure.Override(_exposureValue - 0.3f * flash);
            if (_motionBlur != null && debugLockMotionBlur == false)
            {
                // Motion blur follows the reduced-motion setting.
                _motionBlur.active = GameSettings.Current.reducedMotion == false;
            }

            // Horizon FogColor: from orange (R 1, G .36, B .16) at 2° to gold at 12°.
            float t = Mathf.InverseLerp(2f, 12f, _elevation);
            // Besides shifting hue, the horizon colour dims to 55% at 2° and below; above 12° it
            // holds gold at full strength.
            var horizon = Color.Lerp(new Color(1f, 0.36f, 0.16f), new Color(1f, 0.74f, 0.46f), t)
                          * Mathf.Lerp(0.55f, 1f, t);
            var ambient = Color.Lerp(new Color(0.20f, 0.20f, 0.30f), new Color(0.30f, 0.34f, 0.44f), t);
            Shader.SetGlobalColor(SunId, horizon);
            Shader.SetGlobalColor(AmbientId, ambient);
        }

        static readonly int SunId = Shader.PropertyToID("_BS_SunExposed");
        static readonly int AmbientId = Shader.PropertyToID("_BS_AmbientExposed");

        [Serializable] public class CloudMapSet { public string id; public Texture2D map; public Texture2D lut; }

        /// <summary>Unit vector from the world to the sun:
        /// [sin az · cos el, sin el, cos az · cos el].</summary>
        public Vector3 DirectionToSun(float elevationDeg)
        {
            // The azimuth is the weather's sun bearing, offset by 30° unless in side view.
            var flow = GameFlow.Instance;
            // Side view uses the bare bearing; every other view adds 30°.
            float offset = flow != null && flow.SideView ? 0f : 30f;
            float sunAz = flow != null ? flow.Look.sunAzimuthLeft : WeatherLooks.Clear.sunAzimuthLeft;
            float el = elevationDeg * Mathf.Deg2Rad;
            // The bearing is subtracted, so a larger sunAzimuthLeft turns the sun the opposite way
            // to the offset.
            float a = (offset - sunAz) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(a) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Cos(a) * Mathf.Cos(el)).normalized;
        }
    }
}
