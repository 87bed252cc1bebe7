/*
 * Spawns world-space particle effects for the duel from seven particle systems built in Awake,
 * each with emission turned off so particles appear only through explicit Emit calls. Sim events
 * arriving through GameFlow's SimEventRaised drive one-shot bursts such as muzzle flashes, hit
 * sparks, air and ground explosions and flak. Public methods let other code request wreck smoke,
 * gun flashes, bombs, balloons, targets and wheel dust. LateUpdate runs the continuous effects:
 * damage and fire trails keyed by view index, a timed smoke plume over the last crash site, and
 * periodic artillery bursts along the front line. Changing flow state into a fresh duel clears all
 * systems and the trail history.
 */
using UnityEngine;
using Barnstormer.Flight;

namespace Barnstormer.Game
{
    /// <summary>
    /// All world-space particle effects. One ParticleSystem per effect family (smoke, dark smoke,
    /// fire, flash, sparks, debris, dust), emitted into from outside by sim events and public calls.
    /// Continuous trails (damage smoke, burning aircraft) are emitted per-frame.
    /// </summary>
    public sealed class EffectsDirector : MonoBehaviour
    {
        /// <summary>
        /// The materials are read once in Awake when the systems are built, so changing these
        /// fields afterwards does not reach the existing renderers.
        /// </summary>
        [Header("Materials (Barnstormer/Particle)")]
        public Material smokeMaterial;
        public Material fireMaterial;
        public Material glowMaterial;
        public Material debrisMaterial;
        /// <summary>
        /// Only Focus is read, to centre artillery bursts; when null, bursts are centred on x = 0.
        /// </summary>
        public DuelCameraRig rig;

        ParticleSystem _smoke, _darkSmoke, _fire, _flash, _sparks, _debris, _dust;
        /// <summary>
        /// Trail history exists for this many views only, so views at index 20 and above never get
        /// a trail.
        /// </summary>
        const int Slots = 20;
        /// <summary>
        /// Engine position from the previous frame, per view index. Positive infinity marks a slot
        /// with no history, so the next Trail call only records a position instead of drawing a
        /// streak from a stale point.
        /// </summary>
        readonly Vector3[] _lastTrailPos = new Vector3[Slots];
        /// <summary>
        /// Fractional particle count carried between frames so low rates still emit; e.g. 0.4 per
        /// frame over three frames gives one particle on the third frame with 0.2 left over.
        /// </summary>
        readonly float[] _trailCarry = new float[Slots];
        readonly float[] _fireCarry = new float[Slots];
        Vector3 _crashSite;
        /// <summary>
        /// Seconds of crash plume remaining: set to 60 by GroundExplosion, counted down in
        /// LateUpdate, zeroed on reset.
        /// </summary>
        float _crashSmokeTimer;
        /// <summary>
        /// Accumulates 9 particles per second of plume, spent one at a time.
        /// </summary>
        float _crashCarry;
        /// <summary>
        /// Seconds until the next artillery check; starts at 2.
        /// </summary>
        float _artilleryTimer = 2f;

        /// <summary>
        /// Awake runs before Start on this object, so all systems exist before any sim event or
        /// state change can reach OnSimEvent or the reset.
        /// </summary>
        void Awake()
        {
            // Simulation space = world so particles stay put as the camera (thus the emitter) moves.
            _smoke = Make("Smoke", smokeMaterial, 4000, -0.04f, 0.6f, Grad(new Color(0.62f, 0.6f, 0.58f, 0f), new Color(0.62f, 0.6f, 0.58f, 0.55f), new Color(0.5f, 0.5f, 0.5f, 0f), 0.08f), Grow(0.35f, 1f));
            _darkSmoke = Make("DarkSmoke", smokeMaterial, 5000, -0.05f, 0.5f, Grad(new Color(0.07f, 0.065f, 0.06f, 0f), new Color(0.07f, 0.065f, 0.06f, 0.85f), new Color(0.16f, 0.15f, 0.14f, 0f), 0.06f), Grow(0.3f, 1f));
            _fire = Make("Fire", fireMaterial, 3000, -0.15f, 1.2f, Grad(new Color(1f, 0.85f, 0.45f, 0f), new Color(1f, 0.5f, 0.12f, 1f), new Color(0.5f, 0.08f, 0.02f, 0f), 0.1f), Grow(0.6f, 1f));
            // Flash has zero gravity and zero drag, so it keeps its emit velocity and stays on a
            // moving aircraft for its brief life.
            _flash = Make("Flash", glowMaterial, 400, 0f, 0f, Grad(new Color(1f, 0.9f, 0.6f, 1f), new Color(1f, 0.7f, 0.3f, 0.7f), new Color(1f, 0.4f, 0.1f, 0f), 0.25f), Grow(0.8f, 1f));
            // Sparks fall under gravity and shrink to 30% of their size over life, unlike the
            // growing smoke puffs.
            _sparks = Make("Sparks", glowMaterial, 800, 0.6f, 1.5f, Grad(new Color(1f, 0.85f, 0.5f, 1f), new Color(1f, 0.6f, 0.2f, 1f), new Color(1f, 0.3f, 0.1f, 0f), 0.3f), Grow(1f, 0.3f));
            _debris = Make("Debris", debrisMaterial, 1200, 1f, 0.8f, Grad(new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0f), 0.75f), Grow(1f, 0.8f));
            _dust = Make("Dust", smokeMaterial, 1500, -0.01f, 0.9f, Grad(new Color(0.42f, 0.36f, 0.28f, 0f), new Color(0.42f, 0.36f, 0.28f, 0.6f), new Color(0.42f, 0.36f, 0.28f, 0f), 0.1f), Grow(0.3f, 1f));
        }

        /// <summary>
        /// If GameFlow.Instance is null here, neither the event handler nor the reset is ever
        /// attached, and nothing retries later.
        /// </summary>
        void Start()
        {
            var g = GameFlow.Instance;
            if (g == null) return;
            g.SimEventRaised += OnSimEvent;
            // Entering Duel skips the clear when the state left is Briefing or DuelIntro, since
            // entering either of those already cleared.
            g.StateChanged += (a, b) =>
            {
                // New duel / restart / rematch: clear every effect and the crash site.
                if (b == FlowState.Title || b == FlowState.DuelIntro || b == FlowState.Briefing ||
                    (b == FlowState.Duel && a != FlowState.Briefing && a != FlowState.DuelIntro))
                {
                    // Clear removes the live particles; the systems keep playing, so later Emit
                    // calls still show.
                    foreach (var p in new[] { _smoke, _darkSmoke, _fire, _flash, _sparks, _debris, _dust }) p.Clear();
                    _crashSmokeTimer = 0;
                    // Infinity forces each slot's next Trail call to just record the engine
                    // position, so no streak links the old duel to the new one.
                    for (int i = 0; i < _lastTrailPos.Length; i++) _lastTrailPos[i] = Vector3.positiveInfinity;
                }
            };
        }

        /// <summary>
        /// Alpha keys reuse each colour's alpha at the same times, so a family can fade in to a
        /// peak at midTime and out by the end; e.g. smoke peaks at 0.55 alpha at 8% of its life.
        /// </summary>
        static Gradient Grad(Color start, Color mid, Color end, float midTime)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0), new GradientColorKey(mid, midTime), new GradientColorKey(end, 1) },
                      new[] { new GradientAlphaKey(start.a, 0), new GradientAlphaKey(mid.a, midTime), new GradientAlphaKey(end.a, 1) });
            return g;
        }

        /// <summary>Size multiplier over life: quick grow, slow continued grow.</summary>
        static AnimationCurve Grow(float from, float to)
            => new AnimationCurve(new Keyframe(0f, from, 0f, (to - from) * 2.2f), new Keyframe(1f, to, 0f, 0f));

        /// <summary>
        /// Creates a child object holding a ParticleSystem used only as an Emit target: shape and
        /// emission are off and start speed is zero, so position, velocity, size, lifetime and tint
        /// come from each Emit call, shaped further by the colour and size curves. Parenting to
        /// this transform means the systems go when the director is destroyed.
        /// </summary>
        ParticleSystem Make(string name, Material material, int max, float gravity, float drag, Gradient colour, AnimationCurve size)
        {
            var go = new GameObject("FX_" + name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped first because Unity rejects changing main.duration on a playing system; Play
            // at the end restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = false; main.duration = 5f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f); // random in-plane spin per particle
            main.startLifetime = 1f; main.startSpeed = 0f; main.startSize = 1f;
            // With emission off, the looping system produces nothing on its own, only what Emit
            // adds.
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var col = ps.colorOverLifetime; col.enabled = true; col.color = new ParticleSystem.MinMaxGradient(colour);
            // The curve scales each particle's emitted start size, rising from the Grow "from"
            // value to its "to" value over life.
            var sz = ps.sizeOverLifetime; sz.enabled = true; sz.size = new ParticleSystem.MinMaxCurve(1f, size);
            // With drag multiplied by particle velocity, fast particles slow sharply while slow
            // drifts barely change; limit 10000 with dampen 0 leaves drag as the only effect.
            if (drag > 0f)
            {
                var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
                lim.limit = 10000f; lim.dampen = 0f; lim.drag = drag;
                lim.multiplyDragByParticleSize = false; lim.multiplyDragByParticleVelocity = true;
            }
            // Each particle spins at a random rate between -0.5 and 0.5 radians per second on top
            // of its random start angle.
            var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // maxParticleSize is a fraction of the viewport, so 4 lets big puffs near the camera
            // grow well past screen size before being clamped.
            r.maxParticleSize = 4f;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Emits exactly one particle whose explicit values override the system's start values. The
        /// tint multiplies the colour-over-lifetime gradient, so a tint alpha of 0.5 halves the
        /// gradient's alpha throughout.
        /// </summary>
        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color tint)
        {
            var ep = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size, startLifetime = life,
                startColor = tint, rotation = Random.Range(0f, 360f)
            };
            ps.Emit(ep, 1);
        }

        /// <summary>
        /// Copies the sim's vector type into Unity's component by component.
        /// </summary>
        static Vector3 V3(Vec3 v) => new Vector3(v.x, v.y, v.z);

        // ---------- event reactions ----------

        void OnSimEvent(SimEvent e)
        {
            // g is used only by Hit and Collision, which look up the struck aircraft so debris
            // carries its velocity.
            var g = GameFlow.Instance;
            Vector3 p = V3(e.pos);
            switch (e.type)
            {
                case SimEventType.Fired:
                case SimEventType.GunnerFired:
                    // A 0.045 s flash jittered within 0.1 of the muzzle, moving with the shot's
                    // velocity.
                    Emit(_flash, p + Random.insideUnitSphere * 0.1f, V3(e.vel), Random.Range(0.7f, 1.2f), 0.045f, Color.white);
                    break;

                case SimEventType.Hit:
                    {
                        var a = g.Sim.Get(e.aircraftId);
                        // Engine hits are the critical case: brighter, larger flash and sparks
                        // instead of debris.
                        bool critical = e.zone == HitZone.Engine;
                        bool wing = e.zone == HitZone.Wing;
                        Vector3 drift = V3(a.vel);
                        Vector3 dir = V3(e.vel).normalized; // shot direction
                        // Flash + a few sparks or debris flicked off the strike point.
                        Emit(_flash, p, drift, critical ? 1.3f : 0.7f, 0.06f, new Color(1f, 0.9f, 0.7f, critical ? 1f : 0.5f));
                        // Engine hits throw 3 sparks; other zones throw 5 debris pieces, pale for
                        // wing hits and darker otherwise.
                        int n = critical ? 3 : 5;
                        for (int i = 0; i < n; i++)
                        {
                            // Each piece inherits the aircraft's motion, is pushed 4–22 along the
                            // shot direction and scattered up to 9 randomly; sparks then get 1.3
                            // times that velocity.
                            Vector3 d = drift + dir * Random.Range(4f, 22f) + Random.insideUnitSphere * 9f;
                            if (critical)   // engine hits: whipping sparks
                                Emit(_sparks, p, d * 1.3f, Random.Range(0.12f, 0.25f), Random.Range(0.25f, 0.6f), Color.white);
                            else            // other hits: a small fling of debris
                                Emit(_debris, p, d, Random.Range(0.1f, 0.32f), Random.Range(0.6f, 1.6f), wing ? new Color(0.78f, 0.72f, 0.58f) : new Color(0.55f, 0.42f, 0.28f));
                        }
                        // A flick of smoke off the strike so further hits read as building damage.
                        Emit(_smoke, p, drift * 0.7f, Random.Range(0.8f, 1.4f), 0.7f, new Color(1f, 1f, 1f, 0.5f));
                        break;
                    }
                case SimEventType.Collision:
                    {
                        // Debris and smoke start with the aircraft's velocity so the cloud travels
                        // with the collision.
                        Vector3 drift = V3(g.Sim.Get(e.aircraftId).vel);
                        Emit(_flash, p, drift, 1.6f, 0.08f, new Color(1f, 0.9f, 0.7f, 0.6f));
                        // Scatter grows with e.value: e.g. value 40 gives up to 6 + 0.25 × 40 = 16
                        // random speed; even and odd pieces alternate the two debris colours.
                        for (int i = 0; i < 14; i++)
                            Emit(_debris, p + Random.insideUnitSphere * 1.5f, drift + Random.insideUnitSphere * (6f + 0.25f * e.value),
                                 Random.Range(0.15f, 0.5f), Random.Range(1f, 2.5f), i % 2 == 0 ? new Color(0.78f, 0.72f, 0.58f) : new Color(0.55f, 0.42f, 0.28f));
                        Emit(_smoke, p, drift * 0.6f, Random.Range(2f, 3f), 1.2f, new Color(1f, 1f, 1f, 0.6f));
                        break;
                    }
                case SimEventType.GroundHit:
                    // One dust puff half a unit above the strike, rising at 2–5 with slight
                    // sideways drift.
                    Emit(_dust, p + Vector3.up * 0.5f, new Vector3(Random.Range(-1f, 1f), Random.Range(2f, 5f), Random.Range(-1f, 1f)), Random.Range(1.5f, 3f), 1.4f, Color.white);
                    break;
                case SimEventType.Destroyed:
                    // Collided kills get no air burst here; they show only what the Collision case
                    // emits.
                    if (e.cause == DestroyCause.Collided) break;
                    // Engine and fire kills get a burst at 40% scale: 10 fire particles instead of 26
                    // and a smaller flash. Smoke, debris and spark counts are not scaled.
                    AirBurst(p, V3(e.vel), e.cause == DestroyCause.ShotDown || e.cause == DestroyCause.Burned ? 0.4f : 1f);
                    break;
                // A crash also starts the 60 s plume over the crash point, through
                // GroundExplosion.
                case SimEventType.Crash:
                    GroundExplosion(p);
                    break;
                case SimEventType.FlakBurst:
                    Flak(p);
                    break;
                case SimEventType.FireStart:
                    // Six fire puffs carried along at 80% of the event velocity, each living half
                    // a second.
                    for (int i = 0; i < 6; i++)
                        Emit(_fire, p + Random.insideUnitSphere * 0.5f, V3(e.vel) * 0.8f + Random.insideUnitSphere * 4f, Random.Range(1.5f, 3f), 0.5f, Color.white);
                    break;
            }
        }

        /// <summary>
        /// Scale sets the flash size and the fire count with truncation; e.g. 0.4 gives (int)10.4 =
        /// 10 fire particles and an 8.8 flash, while 1.5 gives 39 fire and a 33 flash.
        /// </summary>
        void AirBurst(Vector3 pos, Vector3 vel, float scale)
        {
            Emit(_flash, pos, vel * 0.5f, 22f * scale, 0.14f, Color.white);
            for (int i = 0; i < (int)(26 * scale); i++)
                Emit(_fire, pos + Random.insideUnitSphere * 1.5f, vel * 0.6f + Random.insideUnitSphere * 14f, Random.Range(3f, 7f), Random.Range(0.4f, 0.9f), Color.white);
            for (int i = 0; i < 22; i++)
                Emit(_darkSmoke, pos + Random.insideUnitSphere * 2f, vel * 0.5f + Random.insideUnitSphere * 9f, Random.Range(4f, 9f), Random.Range(2.5f, 5f), Color.white);
            for (int i = 0; i < 40; i++)
                Emit(_debris, pos, vel + Random.insideUnitSphere * 26f, Random.Range(0.15f, 0.6f), Random.Range(1.5f, 4f),
                     Random.value < 0.5f ? new Color(0.55f, 0.42f, 0.28f) : new Color(0.78f, 0.72f, 0.58f));
            for (int i = 0; i < 20; i++)
                Emit(_sparks, pos, vel + Random.insideUnitSphere * 30f, Random.Range(0.15f, 0.3f), Random.Range(0.5f, 1.2f), Color.white);
        }

        /// <summary>
        /// Heavier than BombBurst: a 60 flash, 50 fire, 40 smoke, 30 dust and 50 debris, mostly
        /// thrown upward.
        /// </summary>
        void GroundExplosion(Vector3 pos)
        {
            Emit(_flash, pos + Vector3.up * 3f, Vector3.zero, 60f, 0.2f, Color.white);
            for (int i = 0; i < 50; i++) // the big fireball shooting up
            {
                Vector3 v = new Vector3(Random.Range(-16f, 16f), Random.Range(6f, 34f), Random.Range(-10f, 10f));
                Emit(_fire, pos + Vector3.up * 2f + Random.insideUnitSphere * 3f, v, Random.Range(6f, 14f), Random.Range(0.6f, 1.5f), Color.white);
            }
            for (int i = 0; i < 40; i++) // the towering smoke column
            {
                Vector3 v = new Vector3(Random.Range(-10f, 10f), Random.Range(5f, 22f), Random.Range(-8f, 8f));
                Emit(_darkSmoke, pos + Vector3.up * 3f + Random.insideUnitSphere * 4f, v, Random.Range(9f, 18f), Random.Range(4f, 8f), Color.white);
            }
            for (int i = 0; i < 30; i++)
                Emit(_dust, pos + Random.insideUnitSphere * 3f, new Vector3(Random.Range(-18f, 18f), Random.Range(2f, 12f), Random.Range(-12f, 12f)), Random.Range(8f, 16f), Random.Range(3f, 6f), Color.white);
            for (int i = 0; i < 50; i++)
                Emit(_debris, pos + Vector3.up, new Vector3(Random.Range(-30f, 30f), Random.Range(10f, 45f), Random.Range(-20f, 20f)), Random.Range(0.2f, 0.8f), Random.Range(2f, 4f), new Color(0.3f, 0.25f, 0.2f));

            // Only one crash site is held, so a new ground explosion moves the plume and restarts
            // its 60 s.
            _crashSite = pos;
            _crashSmokeTimer = 60f;
        }

        /// <summary>A puff of dark smoke and sometimes fire from a burning wreck.</summary>
        public void BurningWreck(Vector3 pos, float size)
        {
            // One call makes one puff, so the caller sets density by how often it calls; size
            // scales only the puff sizes, and fire joins about 60% of puffs.
            Emit(_darkSmoke, pos, new Vector3(Random.Range(0.5f, 3f), Random.Range(4f, 8f), Random.Range(-1f, 1f)), Random.Range(7f, 12f) * size, Random.Range(5f, 9f), new Color(1f, 1f, 1f, 0.8f));
            if (Random.value < 0.6f)
                Emit(_fire, pos, new Vector3(0f, Random.Range(2f, 5f), 0f), Random.Range(3f, 6f) * size, Random.Range(0.4f, 0.9f), Color.white);
        }

        /// <summary>A bright flash and a curl of muzzle smoke at a gun's muzzle.</summary>
        public void GunFlash(Vector3 muzzle, Vector3 along)
        {
            // The flash has zero velocity, so it stays at the muzzle while the aircraft moves on.
            Emit(_flash, muzzle, Vector3.zero, 16f, 0.08f, new Color(1f, 0.85f, 0.6f, 1f));
            // Smoke sits 0.5–2.5 along and moves at 3–8 times along, so those figures are in
            // metres only when along has unit length.
            for (int i = 0; i < 4; i++)
                Emit(_smoke, muzzle + along * Random.Range(0.5f, 2.5f), along * Random.Range(3f, 8f) + Random.insideUnitSphere * 1.5f,
                     Random.Range(3f, 6f), Random.Range(1.5f, 3f), new Color(1f, 1f, 1f, 0.5f));
        }

        /// <summary>A bomb or rocket going in: a fireball, a column of smoke and a crater of dust.</summary>
        public void BombBurst(Vector3 pos)
        {
            // A mid-sized version of GroundExplosion that does not start the crash plume.
            Emit(_flash, pos + Vector3.up * 2f, Vector3.zero, 40f, 0.16f, Color.white);
            for (int i = 0; i < 18; i++)
                Emit(_fire, pos + Vector3.up * 1.5f + Random.insideUnitSphere * 2f, new Vector3(Random.Range(-9f, 9f), Random.Range(5f, 22f), Random.Range(-9f, 9f)), Random.Range(4f, 9f), Random.Range(0.4f, 1f), Color.white);
            for (int i = 0; i < 16; i++)
                Emit(_darkSmoke, pos + Vector3.up * 2f + Random.insideUnitSphere * 3f, new Vector3(Random.Range(-6f, 6f), Random.Range(4f, 14f), Random.Range(-6f, 6f)), Random.Range(7f, 13f), Random.Range(3f, 6f), Color.white);
            for (int i = 0; i < 16; i++)
                Emit(_dust, pos + Random.insideUnitSphere * 2f, new Vector3(Random.Range(-14f, 14f), Random.Range(2f, 10f), Random.Range(-14f, 14f)), Random.Range(6f, 12f), Random.Range(2.5f, 5f), Color.white);
            for (int i = 0; i < 24; i++)
                Emit(_debris, pos + Vector3.up, new Vector3(Random.Range(-22f, 22f), Random.Range(8f, 32f), Random.Range(-22f, 22f)), Random.Range(0.2f, 0.6f), Random.Range(1.5f, 3f), new Color(0.3f, 0.25f, 0.2f));
        }

        /// <summary>A balloon going up: an air burst plus a blossoming cloud of fire.</summary>
        public void BalloonBurst(Vector3 pos)
        {
            // Scale 1.5 gives 39 fire and a 33 flash; the extra 30 fire spread up to 11 along z
            // but only 5 along x.
            AirBurst(pos, Vector3.zero, 1.5f);
            for (int i = 0; i < 30; i++)
                Emit(_fire, pos + Vector3.Scale(Random.insideUnitSphere, new Vector3(5f, 4f, 11f)), new Vector3(Random.Range(-3f, 3f), Random.Range(4f, 12f), Random.Range(-3f, 3f)), Random.Range(7f, 13f), Random.Range(0.8f, 1.8f), Color.white);
        }

        /// <summary>A ground target going up: a ground explosion with four bomb bursts around it.</summary>
        public void TargetGoesUp(Vector3 pos)
        {
            // Through GroundExplosion this also moves the crash plume to pos; the four bomb bursts
            // land within 26 on x and 20 on z.
            GroundExplosion(pos);
            for (int i = 0; i < 4; i++)
                BombBurst(pos + new Vector3(Random.Range(-26f, 26f), 0f, Random.Range(-20f, 20f)));
        }

        /// <summary>Dust kicked up where the wheels touch, more the deeper they sink.</summary>
        public void WheelsDown(Vector3 pos, float sink)
        {
            // Dust count grows with sinking depth: e.g. sink 1.2 gives 4 + round(2.4) = 6 puffs;
            // the clamp caps it at 16, and negative sink gives 4.
            int n = 4 + Mathf.RoundToInt(Mathf.Clamp(sink, 0f, 6f) * 2f);
            for (int i = 0; i < n; i++)
                Emit(_dust, pos + new Vector3(Random.Range(-1.5f, 1.5f), 0.3f, Random.Range(-1.5f, 1.5f)),
                     new Vector3(Random.Range(-3f, 3f), Random.Range(0.5f, 2.5f), Random.Range(-3f, 3f)), Random.Range(2f, 4.5f), Random.Range(1.2f, 2.4f), new Color(1f, 1f, 1f, 0.6f));
        }

        void Flak(Vector3 pos)
        {
            // A stationary flash and 16 long-lived dark puffs with no gravity-aligned push, so
            // flak hangs in the air.
            Emit(_flash, pos, Vector3.zero, 26f, 0.09f, new Color(1f, 0.85f, 0.6f, 1f));
            for (int i = 0; i < 16; i++)
                Emit(_darkSmoke, pos + Random.insideUnitSphere * 3f, Random.insideUnitSphere * 5f, Random.Range(8f, 14f), Random.Range(5f, 9f), new Color(1f, 1f, 1f, 0.9f));
        }

        // ---------- continuous trails ----------

        void LateUpdate()
        {
            // Running in LateUpdate means view positions read here reflect this frame's Update
            // calls; while paused or without a sim, trails, crash plume and artillery all stop.
            var g = GameFlow.Instance;
            if (g == null || g.Sim == null || g.Paused) return;
            var views = g.Views;
            // Slot i is tied to view index i, so history and carry follow list position.
            for (int i = 0; i < views.Count && i < Slots; i++)
                Trail(i, views[i]);

            if (_crashSmokeTimer > 0f)
            {
                _crashSmokeTimer -= Time.deltaTime;
                // Nine puffs per second; e.g. at 60 frames per second each frame adds 0.15, giving
                // a puff about every seventh frame.
                _crashCarry += Time.deltaTime * 9f;
                while (_crashCarry >= 1f)
                {
                    _crashCarry -= 1f;
                    Emit(_darkSmoke, _crashSite + new Vector3(Random.Range(-3f, 3f), 2, Random.Range(-3f, 3f)),
                        new Vector3(Random.Range(1f, 4f), Random.Range(5f, 9f), 0), Random.Range(10f, 18f), Random.Range(7f, 11f), new Color(1, 1, 1, 0.8f));
                    if (Random.value < 0.5f)
                        Emit(_fire, _crashSite + new Vector3(Random.Range(-4f, 4f), 1.5f, Random.Range(-3f, 3f)),
                            new Vector3(0, Random.Range(2f, 5f), 0), Random.Range(3f, 7f), Random.Range(0.4f, 0.9f), Color.white);
                }
            }

            // Front-line dressing: artillery bursts along the front around the camera focus.
            _artilleryTimer -= Time.deltaTime;
            // A quiet sector resets the timer to 2 so the next check waits; no burst fires there.
            if (_artilleryTimer <= 0f && !g.Scenery.frontLine) _artilleryTimer = 2f; // quiet sector: check back later
            if (_artilleryTimer <= 0f)
            {
                // The next burst comes 1.2–4.5 s later, centred within 3200 on x of the camera
                // focus.
                _artilleryTimer = Random.Range(1.2f, 4.5f);
                float cx = (rig != null ? rig.Focus.x : 0f) + Random.Range(-3200f, 3200f);
                float cz = WorldLayout.FrontZ(cx) + Random.Range(-420f, 420f); // around the front line
                // Two units above the terrain height at the chosen point.
                var p = new Vector3(cx, WorldLayout.Height(cx, cz) + 2f, cz);
                Emit(_flash, p + Vector3.up * 3f, Vector3.zero, Random.Range(40f, 70f), 0.14f, new Color(1f, 0.8f, 0.5f, 1f));
                for (int i = 0; i < 8; i++)
                    Emit(_dust, p + Random.insideUnitSphere * 6f,
                        new Vector3(Random.Range(-5f, 5f), Random.Range(8f, 22f), Random.Range(-5f, 5f)), Random.Range(18f, 34f), Random.Range(6f, 11f), new Color(1f, 1f, 1f, 0.8f));
                // Subscribers get the burst position after the effects are emitted.
                ArtilleryFired?.Invoke(p);
            }
        }

        /// <summary>Raised with the position of each artillery burst.</summary>
        public event System.Action<Vector3> ArtilleryFired;

        /// <summary>
        /// Draws the smoke and fire streak a view's engine left between the last frame and this
        /// one, spending per-slot carry so density follows distance flown.
        /// </summary>
        void Trail(int i, AircraftView view)
        {
            if (view == null || !view.gameObject.activeSelf || view.Aircraft == null) return;
            var a = view.Aircraft;
            Vector3 engine = view.engineAnchor != null ? view.engineAnchor.position : view.Position;
            // A jump over 200 in one frame counts as a teleport or fresh spawn: the position is
            // recorded and no streak is drawn.
            if (float.IsInfinity(_lastTrailPos[i].x) || (engine - _lastTrailPos[i]).sqrMagnitude > 200f * 200f)
            { _lastTrailPos[i] = engine; return; } // reset, fresh spawn or teleport
            Vector3 delta = engine - _lastTrailPos[i];
            float moved = delta.magnitude;
            Vector3 vel = view.Velocity;

            // Fraction of engine health lost; e.g. 30 left of 100 gives 0.7.
            float engineBad = 1f - Mathf.Clamp01(a.engineHealth / a.spec.engineHealth);
            float frameBad = 1f - Mathf.Clamp01(a.airframeHealth / a.spec.airframeHealth);
            // Airframe damage counts at 60%, so a fully wrecked airframe with a sound engine gives
            // 0.6; the worse of the two wins.
            float dmg = Mathf.Max(engineBad, frameBad * 0.6f);
            if (a.destroyed) dmg = 1f;
            // Engine (ShotDown) and fire (Burned) kills are left out here; an engine kill's wreck
            // trails smoke but no fire, which fits the smaller air burst it gets.
            bool firing = a.onFire || (a.destroyed && a.cause != DestroyCause.ShotDown && a.cause != DestroyCause.Burned);

            // Exhaust/damage trail: density scales with damage state. On the ground or
            // parked, no trail; just keep the last position current.
            if (a.onGround || a.parked) { _lastTrailPos[i] = engine; return; }
            // No trail below 0.12 damage; above it, e.g. dmg 0.5 gives 0.5 + 2.1 × 0.5 = 1.55
            // particles per metre.
            float rate = dmg < 0.12f ? 0f : Mathf.Lerp(0.5f, 2.6f, dmg); // particles per metre
            _trailCarry[i] += moved * rate;
            int guard = 0;
            // The guard caps a frame at 60 particles; any carry left over drains in later frames.
            while (_trailCarry[i] >= 1f && guard++ < 60)
            {
                _trailCarry[i] -= 1f;
                // Spawn points are spread at random along the segment flown this frame so the
                // streak has no gaps at speed.
                Vector3 from = _lastTrailPos[i] + delta * Random.value + Random.insideUnitSphere * 0.3f;
                // Smoke turns dark above 0.55 damage or when burning, and puffs grow larger, live
                // longer and get more opaque as damage rises.
                Emit(dmg > 0.55f || firing ? _darkSmoke : _smoke, from, vel * 0.12f + Random.insideUnitSphere * 1.2f,
                    Random.Range(1.3f, 2.4f) * Mathf.Lerp(1f, 2f, dmg), Random.Range(2.5f, 5.5f) * Mathf.Lerp(0.8f, 1.5f, dmg),
                    new Color(1, 1, 1, Mathf.Lerp(0.3f, 0.8f, dmg)));
            }

            if (firing)
            {
                // Fire adds 1.4 per metre plus 20 per second, so a burning aircraft keeps emitting
                // flames even when it is barely moving.
                _fireCarry[i] += moved * 1.4f + Time.deltaTime * 20f;
                guard = 0;
                while (_fireCarry[i] >= 1f && guard++ < 60)
                {
                    _fireCarry[i] -= 1f;
                    Vector3 from = _lastTrailPos[i] + delta * Random.value + Random.insideUnitSphere * 0.4f;
                    Emit(_fire, from, vel * 0.55f + Random.insideUnitSphere * 2.5f,
                        Random.Range(1.4f, 3.4f), Random.Range(0.18f, 0.5f), Color.white);
                }
            }

            // Stored last so the next frame's segment starts where this one ended.
            _lastTrailPos[i] = engine;
        }
    }
}
