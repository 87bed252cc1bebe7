using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Barnstormer.Game
{
    // The cockpit as a second window: a camera at the pilot's own eyes renders onto
    // a texture while a duel is on and the setting asks for it. It is a HDRP camera
    // with frame settings of its own, which leave out shadows, screen-space effects,
    // volumetrics, motion vectors and most of the post-processing.
    [DefaultExecutionOrder(-20)]
    public sealed class CockpitView : MonoBehaviour
    {
        public static CockpitView Instance { get; private set; }

        // The texture the window shows, made the first time it is needed.
        public const int Width = 640;
        public const int Height = 360;

        public RenderTexture Texture { get; private set; }
        public bool Showing { get; private set; }

        private Camera _camera;
        private Transform _rig;
        private const float FieldOfView = 68f;

        // Where set, the eye is put here above the seat instead of the usual place.
        public static Vector3? EyeOverride;

        public Camera Camera => _camera;

        private void Awake()
        {
            // A later instance replaces an earlier one here; OnDestroy clears it only when it
            // still points at itself.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;

            if (Texture != null)
            {
                if (_camera != null) _camera.targetTexture = null;
                // The camera lets go of the texture before it is released, so it never renders
                // into a destroyed target.
                Texture.Release();
                Destroy(Texture);
            }
        }

        private void Build()
        {
            Texture = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Cockpit view",
                antiAliasing = 1,
                useMipMap = false
            };
            Texture.Create();

            var rigGo = new GameObject("Cockpit Camera");
            rigGo.transform.SetParent(transform, false);
            _rig = rigGo.transform;

            _camera = rigGo.AddComponent<Camera>();
            _camera.fieldOfView = FieldOfView;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 90000f;
            _camera.allowHDR = true;
            _camera.depth = -5f;
            // Everything but layers 1 and 5.
            _camera.cullingMask = -35;
            _camera.targetTexture = Texture;

            // Off until LateUpdate has placed the rig and found a duel on; Unity renders only
            // enabled cameras.
            _camera.enabled = false;

            var hd = rigGo.AddComponent<HDAdditionalCameraData>();
            hd.antialiasing = HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing;
            hd.dithering = true;
            hd.stopNaNs = true;

            // Custom frame settings: the clouds on, the costly rest off.
            hd.customRenderingSettings = true;
            Set(hd, FrameSettingsField.VolumetricClouds, true);
            foreach (var f in new[]
            {
                FrameSettingsField.ShadowMaps, FrameSettingsField.ContactShadows,
                FrameSettingsField.ScreenSpaceShadows, FrameSettingsField.Shadowmask,
                FrameSettingsField.SSAO, FrameSettingsField.SSR, FrameSettingsField.SSGI,
                FrameSettingsField.Volumetrics, FrameSettingsField.ReprojectionForVolumetrics,
                FrameSettingsField.MotionVectors, FrameSettingsField.ObjectMotionVectors,
                FrameSettingsField.MotionBlur, FrameSettingsField.DepthOfField,
                FrameSettingsField.Bloom, FrameSettingsField.LensFlareDataDriven,
                FrameSettingsField.Vignette, FrameSettingsField.Tonemapping,
                FrameSettingsField.ChromaticAberration, FrameSettingsField.LensDistortion,
                FrameSettingsField.PaniniProjection, FrameSettingsField.Decals,
                FrameSettingsField.Refraction, FrameSettingsField.Distortion,
                FrameSettingsField.SubsurfaceScattering, FrameSettingsField.Transmission,
                FrameSettingsField.AfterPostprocess, FrameSettingsField.CustomPass
            })
                Set(hd, f, false);
        }

        private static void Set(HDAdditionalCameraData hd, FrameSettingsField field, bool on)
        {
            // HDRP takes a custom frame setting only where its bit in the override mask is set;
            // the value alone does nothing.
            hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = true;
            hd.renderingPathCustomFrameSettings.SetEnabled(field, on);
        }

        // The eye: the pilot's seat moved up a little, and a little forward.
        private static readonly Vector3 EyeAboveSeat = new Vector3(0f, 0.04f, 0.02f);

        private void LateUpdate()
        {
            var g = GameFlow.Instance;
            if (GameSettings.Current.cockpitWindow == false || g == null || g.Sim == null ||
                (g.State != FlowState.Duel && g.State != FlowState.DuelIntro) ||
                g.Sim.player.destroyed || g.playerView == null || g.playerView.Asset == null)
            {
                Showing = false;
                if (_camera != null) _camera.enabled = false;
                return;
            }
            // Built lazily, on the first frame the window is wanted, so no texture or camera
            // exists until then.
            if (_camera == null) Build();

            var av = g.playerView;
            // The eye is taken in the aircraft's local frame, so it follows the seat through any
            // attitude.
            _rig.SetPositionAndRotation(av.transform.TransformPoint(av.Asset.pilotSeat + (EyeOverride ?? EyeAboveSeat)),
                av.transform.rotation);

            // Rendered on every other frame, and not while paused.
            _camera.enabled = g.Paused == false && (Time.frameCount & 1) == 0;
            Showing = true;
        }
    }
}
