/*
 * Shows a flight-sim Aircraft as a Unity object. Bind attaches the aircraft and its asset,
 * swapping in the asset's model prefab only when needed. Bind also finds the propeller parts and
 * crew by name, and moves the scene-owned anchors to the asset's offsets. Every frame, LateUpdate
 * poses the transform by blending the stored previous pose with the current one by
 * GameFlow.StepAlpha, then spins the propeller and drives the crew. For the blend to span exactly
 * one sim step, StorePrevious has to run before each fixed step advances the aircraft.
 */
namespace Barnstormer.Game
{
    using Barnstormer.Flight;
    using UnityEngine;

    /// <summary>Turns a flight model (<see cref="Aircraft"/>) into the thing on screen:
    /// position, attitude, spinning propeller, and effect anchors. Drop-in model prefabs
    /// are supported: use your own GameObject child named "PropHub" and/or "Blades" and/or
    /// "Disc". StorePrevious + LateUpdate interpolate between fixed sim steps so nothing stutters.</summary>
    [DefaultExecutionOrder(-50)]
    public sealed class AircraftView : MonoBehaviour
    {
        /// <summary>
        /// Set only by Bind; while it is null, Snap and LateUpdate do nothing.
        /// </summary>
        public Aircraft Aircraft { get; private set; }
        public AircraftSpecAsset Asset { get; private set; }
        public bool IsPlayer { get; private set; }
        /// <summary>
        /// Shown propeller speed: Bind resets it to the asset's idle rpm, and AnimateAirscrew slews
        /// it towards a target.
        /// </summary>
        public float Rpm { get; private set; }
        public Transform engineAnchor;
        public Transform muzzleAnchor;

        GameObject _model;
        Transform _propHub;
        Transform _blades;
        Transform _disc;
        Renderer _discRenderer;
        Renderer _bladesRenderer;
        /// <summary>
        /// One block is reused to set the disc's alpha without changing the shared material.
        /// </summary>
        MaterialPropertyBlock _mpb;
        static readonly int ColorId = Shader.PropertyToID("_Color");

        CrewAnimator[] _crew = System.Array.Empty<CrewAnimator>();
        public CrewAnimator[] Crew => _crew;

        /// <summary>
        /// Pose captured by StorePrevious; Bind and Snap clear _hasPrev so the next Apply uses the
        /// current pose alone.
        /// </summary>
        Vec3 _prevPos;
        Quat _prevRot;
        bool _hasPrev;
        float _propAngle;

        public Vector3 Position => transform.position;
        public Vector3 Velocity => Aircraft == null ? Vector3.zero : ToUnity(Aircraft.vel);

        /// <summary>
        /// Components are copied straight across with no axis swap, so the sim and Unity share
        /// axes.
        /// </summary>
        public static Vector3 ToUnity(Vec3 v) => new(v.x, v.y, v.z);
        public static Quaternion ToUnity(Quat q) => new(q.x, q.y, q.z, q.w);

        public void Bind(Aircraft aircraft, AircraftSpecAsset asset, bool isPlayer)
        {
            Aircraft = aircraft;
            IsPlayer = isPlayer;
            // Rebinding with the same asset keeps the existing model and only resets rpm and
            // interpolation.
            if (Asset != asset || _model == null)
            {
                // Swap the flying model in. The rig and anchors belong to the scene, not to here.
                if (_model != null) Destroy(_model);
                Asset = asset;
                if (asset.prefab != null)
                {
                    // Parented at identity so the model follows this transform's interpolated
                    // pose.
                    _model = Instantiate(asset.prefab, transform);
                    _model.transform.localPosition = Vector3.zero;
                    _model.transform.localRotation = Quaternion.identity;
                    _propHub = FindDeep(_model.transform, "PropHub");
                    _blades  = FindDeep(_model.transform, "Blades");
                    _disc    = FindDeep(_model.transform, "Disc");
                    // Passing true also finds crew on inactive children.
                    _crew    = _model.GetComponentsInChildren<CrewAnimator>(true);
                    _discRenderer  = _disc  != null ? _disc.GetComponent<Renderer>()  : null;
                    _bladesRenderer = _blades != null ? _blades.GetComponent<Renderer>() : null;
                }
                if (engineAnchor != null) engineAnchor.localPosition = asset.engineSmoke;
                if (muzzleAnchor != null) muzzleAnchor.localPosition = asset.muzzle;
            }
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _hasPrev = false;
            Rpm = asset.idleRpm;
            if (_model != null) _model.SetActive(true);
            // With _hasPrev cleared, this places the model at the current pose straight away.
            Apply(1f);
        }

        /// <summary>
        /// Use after a teleport or respawn so the next frame does not blend from the old place.
        /// </summary>
        public void Snap() { _hasPrev = false; if (Aircraft != null) Apply(1f); }
        public void StorePrevious() { if (Aircraft == null) return; _prevPos = Aircraft.pos; _prevRot = Aircraft.rot; _hasPrev = true; }

        void LateUpdate()
        {
            if (Aircraft == null) return;
            var gf = GameFlow.Instance;
            // When paused, alpha 1 shows the latest sim pose.
            Apply(gf != null && !gf.Paused ? gf.StepAlpha : 1f);
            AnimateAirscrew();
            AnimatePilot();
        }

        void Apply(float alpha)
        {
            var a = Aircraft;
            var pos = ToUnity(a.pos);
            var rot = ToUnity(a.rot);
            // Example: alpha 0.25 places the model a quarter of the way from the previous pose to
            // the current one; at alpha 1 the blend is skipped.
            if (_hasPrev && alpha < 1f)
            {
                pos = Vector3.LerpUnclamped(ToUnity(_prevPos), pos, alpha);
                rot = Quaternion.SlerpUnclamped(ToUnity(_prevRot), rot, alpha);
            }
            transform.SetPositionAndRotation(pos, rot);
        }

        void AnimateAirscrew()
        {
            var a = Aircraft;
            var asset = Asset;
            float target;
            // Example of windmilling: at airspeed 30 the target is 270, capped at idle rpm.
            if (a.onGround || a.parked) target = 0f;
            else if (a.engineHealth <= 0f || a.engineCut || a.destroyed)
                target = Mathf.Clamp(a.airspeed * 9f, 0f, asset.idleRpm); // windmilling
            else
                target = Mathf.Lerp(asset.idleRpm, asset.maxRpm, a.enginePower01)
                       * Mathf.Lerp(0.9f, 1.06f, Mathf.InverseLerp(20f, 60f, a.airspeed));
            // At 900 rpm per second, going from 0 to an idle of 600 takes about two thirds of a
            // second.
            Rpm = Mathf.MoveTowards(Rpm, target, 900f * Time.deltaTime);
            // Rpm is still updated when the model has no hub.
            if (_propHub == null) return;
            // Model blades when slow; the disc fades in between 250 and 700 rpm where blades stop reading.
            float discAmount = Mathf.InverseLerp(250f, 700f, Rpm);
            // Rpm × 6 turns rpm into degrees per second. Example: at Rpm 475, discAmount is 0.5,
            // so shown = lerp(2850, 420, 0.5) = 1635 deg/s.
            float shown = Mathf.Lerp(Rpm * 6f, 420f, discAmount); // deg/s: eased towards 420 as the disc takes over
            _propAngle = (_propAngle + shown * Time.deltaTime) % 360f;
            _propHub.localRotation = Quaternion.Euler(0f, 0f, _propAngle);
            // The thresholds overlap, so blades and disc are both drawn across the cross-fade.
            if (_bladesRenderer != null) _bladesRenderer.enabled = discAmount < 0.98f;
            if (_discRenderer != null)
            {
                _discRenderer.enabled = discAmount > 0.02f;
                _discRenderer.GetPropertyBlock(_mpb);
                // The disc's opacity travels in the alpha of _Color.
                _mpb.SetColor(ColorId, new Color(1f, 1f, 1f, discAmount));
                _discRenderer.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>Drive the crew from the aircraft's state and the surroundings: each crew
        /// watches the other aircraft while it can be seen.</summary>
        void AnimatePilot()
        {
            if (_crew.Length == 0) return;
            var gf = GameFlow.Instance;
            if (gf == null || gf.Sim == null) return;
            DuelSim sim = gf.Sim;
            Aircraft mine = Aircraft;
            Aircraft him = sim.Other(mine);
            bool seeOther = him != null && !him.parked && !him.destroyed && !him.onGround
                            && sim.CanSee(mine, him);
            // When unseen, lookAt is only a placeholder; seeOther tells the crew to ignore it.
            Vector3 lookAt = seeOther ? ToUnity(him.pos) : Vector3.zero;
            // Local air flow at the pilot, opposite to our own wind-relative velocity.
            Vector3 airflow = mine.parked ? Vector3.zero : -ToUnity(mine.vel - mine.airMass);
            // A zero step freezes the crew while paused.
            float dt = gf.Paused ? 0f : Time.deltaTime;
            for (int i = 0; i < _crew.Length; i++)
                if (_crew[i] != null) _crew[i].Animate(mine, seeOther, lookAt, airflow, dt);
        }

        static Transform FindDeep(Transform root, string name)
        {
            // Depth-first search; the first match wins, the root itself included, and null means
            // no match.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var t = FindDeep(root.GetChild(i), name);
                if (t != null) return t;
            }
            return null;
        }
    }
}
