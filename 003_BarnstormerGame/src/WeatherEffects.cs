using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// Falling weather around the main camera. Both emitters are parented to the
    /// camera and simulate in its local space:
    ///
    /// - Rain is drawn as velocity-stretched streaks, falling with the sim's wind and
    ///   part of the camera's own motion taken off.
    /// - Snow is drawn as soft billboards, blown downwind with the same wind the
    ///   aircraft feels and falling slowly.
    ///
    /// Emission rates follow the current weather look's rain and snow amounts.
    /// </summary>
    public sealed class WeatherEffects : MonoBehaviour
    {
        /// <summary>
        /// Particles per second at a look's full amount (1); the emission rate is amount times
        /// this, so rain 1 gives 3200 a second against a 4000-particle cap.
        /// </summary>
        public const float RainPerSecond = 3200;
        public const float SnowPerSecond = 2200;

        public Material rainMaterial;
        public DuelCameraRig rig;

        ParticleSystem _rain;
        ParticleSystem _snow;
        Transform _camera;
        Vector3 _lastCameraPos;
        /// <summary>
        /// Smoothed world velocity of the camera, in metres per second; it is subtracted in part
        /// from the fall so streaks read relative to the moving eye.
        /// </summary>
        Vector3 _cameraVelocity;

        public int SnowCount => _snow != null ? _snow.particleCount : 0;
        public int RainCount => _rain != null ? _rain.particleCount : 0;

        void Start()
        {
            // Without a main camera nothing is built, and LateUpdate returns early because _rain
            // stays null.
            var cam = Camera.main;
            if (cam == null)
                return;
            _camera = cam.transform;
            _lastCameraPos = _camera.position;

            var go = new GameObject("Rain");
            // Parented without keeping world position, so the spawn box stays fixed relative to
            // the lens.
            go.transform.SetParent(_camera, false);
            _rain = go.AddComponent<ParticleSystem>();
            // The root is born stopped so the whole system is configured before its
            // first simulated frame.
            _rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _rain.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = 0.7f;
            // Particles start at rest; all motion comes from velocity over lifetime, which
            // LateUpdate rewrites every frame.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
            main.startColor = new Color(0.82f, 0.86f, 0.92f, 0.26f);
            main.maxParticles = 4000;
            main.gravityModifier = 0f;
            // Keeps simulating when the bounds are off screen, so rain is already in place when
            // the view turns.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = _rain.emission;
            // Emission starts at zero; LateUpdate sets the real rate from the current look.
            emission.rateOverTime = 0f;

            // A box ahead of the eye: nothing spawns behind the lens.
            var shape = _rain.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = new Vector3(0, 4, 32);
            shape.scale = new Vector3(60, 36, 46);

            var vel = _rain.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // Streak length follows speed: a 9 m/s fall gives about 0.5 m of stretch.
            renderer.velocityScale = 0.055f;
            renderer.lengthScale = 1f;
            // Camera motion is already folded into the particle velocity, so the renderer adds
            // none of its own.
            renderer.cameraVelocityScale = 0f;
            renderer.sharedMaterial = rainMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            _rain.Play();

            // Snow: compact soft discs, slower and blown downwind.
            var snow = new GameObject("Snow");
            snow.transform.SetParent(_camera, false);
            _snow = snow.AddComponent<ParticleSystem>();
            _snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var sm = _snow.main;
            sm.loop = true;
            sm.playOnAwake = false;
            sm.simulationSpace = ParticleSystemSimulationSpace.Local;
            sm.startLifetime = 1.6f;
            sm.startSpeed = 0f;
            // Bigger, softer flakes, so snow reads as falling and not as rain.
            sm.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.24f);
            sm.startColor = new Color(1f, 1f, 1f, 0.9f);
            sm.maxParticles = 4000;
            sm.gravityModifier = 0f;
            sm.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var semission = _snow.emission;
            semission.rateOverTime = 0f;
            var sshape = _snow.shape;
            sshape.shapeType = ParticleSystemShapeType.Box;
            sshape.position = new Vector3(0, 6, 30);
            sshape.scale = new Vector3(64, 40, 44);
            // Drift and a little tumble, so flakes do not fall as one curtain.
            var svel = _snow.velocityOverLifetime;
            svel.enabled = true;
            svel.space = ParticleSystemSimulationSpace.Local;
            var noise = _snow.noise;
            noise.enabled = true;
            noise.strength = 0.9f;
            noise.frequency = 0.35f;
            noise.scrollSpeed = 0.4f;
            var sr = snow.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Billboard;
            // Snow shares the rain material; the bigger, whiter, billboarded particles are what
            // set it apart.
            sr.sharedMaterial = rainMaterial;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sr.receiveShadows = false;
            _snow.Play();
        }

        void LateUpdate()
        {
            if (_rain == null || _camera == null)
                return;

            var flow = GameFlow.Instance;
            float dt = Time.deltaTime;
            // Skips the velocity sample on a zero or near-zero frame time, which would otherwise
            // divide by almost nothing.
            if (dt > 1e-5f)
            {
                var v = (_camera.position - _lastCameraPos) / dt;
                // Any jump faster than 400 m/s is treated as a cut, not as motion, and counts as
                // standing still.
                if (v.sqrMagnitude > 400 * 400)
                    v = Vector3.zero; // duel hand-off: first frame back is a lurch
                // Frame-rate independent smoothing: at 60 fps about 9.5% of the gap closes each
                // frame, with a time constant of about 1/6 s.
                _cameraVelocity = Vector3.Lerp(_cameraVelocity, v, 1f - Mathf.Exp(-6f * dt));
            }
            _lastCameraPos = _camera.position;

            // Falling weather only shows during the briefing and the duel states; everywhere else
            // both rates drop to zero.
            bool active = flow != null
                && flow.Sim != null
                && (flow.State == FlowState.Duel || flow.State == FlowState.DuelIntro
                    || flow.State == FlowState.DuelEnd || flow.State == FlowState.Briefing);

            float rain = active ? flow.Look.rain : 0f;
            var emission = _rain.emission;
            emission.rateOverTime = rain * RainPerSecond;

            float snow = active ? flow.Look.snow : 0f;
            if (_snow != null)
            {
                var semission = _snow.emission;
                semission.rateOverTime = snow * SnowPerSecond;
                if (snow > 0.0f)
                {
                    // Downwind with the sky's wind, less part of the camera's own motion.
                    var wind = flow.Sim.Wind;
                    // A gentle 1.6 m/s fall with 45% of the camera's motion taken off; this is
                    // converted to camera space because the particles simulate locally.
                    var motion = new Vector3(wind.x, -1.6f, wind.z) - 0.45f * _cameraVelocity;
                    var v = _camera.InverseTransformDirection(motion);
                    var svel = _snow.velocityOverLifetime;
                    svel.x = v.x;
                    svel.y = v.y;
                    svel.z = v.z;
                }
            }

            // With no rain the velocity is left as it was; existing streaks simply die out within
            // their 0.7 s lifetime.
            if (rain <= 0.0f)
                return;

            var w = flow.Sim.Wind;
            const float fallSpeed = 9f;
            // Rain falls at 9 m/s and takes off less of the camera's motion than snow does (30%
            // against 45%).
            var motionR = new Vector3(w.x, -fallSpeed, w.z) - 0.3f * _cameraVelocity;
            var local = _camera.InverseTransformDirection(motionR);

            var vel = _rain.velocityOverLifetime;
            vel.x = local.x;
            vel.y = local.y;
            vel.z = local.z;
        }
    }
}
