using UnityEngine;

namespace Barnstormer.Game
{
    // The noise of the Western Front - heard all day and all night, on both rims of the arena.
    //
    // On a front line the line runs along the world's x, bent by WorldLayout.FrontZ(x);
    // elsewhere it is the Vosges ridge, placed by VosgesLayout. The bursts, the pall and
    // the fires are all laid out along that line, around where the camera is.
    //
    public sealed class FrontBattle : MonoBehaviour
    {
        // Along the line, either side of where the camera is.
        public const float Reach = 5000f;

        // Across it, Gaussian, off the line - all the rounds do not land together.
        public const float Spread = 170f;

        // How far off the line a shell can land.
        public const float Widest = 520f;

        // ~5 a second along the front at a camera that is standing at it.
        public const float FrontInterval = 0.22f;

        // the Vosges are mostly quiet: a burst every so often.
        public const float VosgesInterval = 0.8f;

        // shells a second, on average, while a barrage is on.
        public const float BarrageRate = 5f;

        // how far along the line a barrage's shells land either side of its aim point.
        public const float BarrageHalfWidth = 260f;

        // a bombardment that comes on every BarrageEvery and lifts BarrageLasts later.
        public const float BarrageEvery = 55f;
        public const float BarrageLasts = 24f;

        // pyres burning on the field, and the smoke that rises off them.
        public const int Fires = 6;

        /// <summary>
        /// All eight systems are built once in Awake and only cleared, never rebuilt, when the
        /// scenery changes.
        /// </summary>
        ParticleSystem _flash, _earth, _clods, _burstSmoke, _shrapnel, _pall, _fireSmoke, _fire;
        /// <summary>
        /// Holds the summerId the field was last built for; Update rebuilds whenever the current
        /// scenery's id differs, so null forces a first build.
        /// </summary>
        string _builtFor;
        float _nextBurst, _nextPall;
        float _nextBarrage, _barrageUntil, _barrageAt, _barrageNext;
        readonly System.Collections.Generic.List<Vector3> _burning = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Kept the same length as _burning: Build resizes it right after filling the list, and
        /// Update indexes both with one counter.
        /// </summary>
        float[] _burnPuff = new float[0];

        // for the tests
        public int Bursts { get; private set; }
        public Vector3 LastBurst { get; private set; }
        /// <summary>
        /// True only while a barrage is on; _barrageUntil is reset to 0 in Build, so none is on
        /// right after a rebuild.
        /// </summary>
        public bool Barrage { get { return Time.time < _barrageUntil; } }
        public int BurningCount { get { return _burning.Count; } }
        /// <summary>
        /// Reads as empty before the first Build, when _builtFor is still null.
        /// </summary>
        public string BuiltFor { get { return _builtFor ?? ""; } }

        void Awake()
        {
            var fx = FindAnyObjectByType<EffectsDirector>();
            // With no EffectsDirector in the scene every material is null and the systems are
            // still built, only without a material to draw with.
            var smoke = fx != null ? fx.smokeMaterial : null;      // premultiplied-alpha smokeMat()
            var glow = fx != null ? fx.glowMaterial : null;        // additive, stretched - the flash and the sparks
            var fire = fx != null ? fx.fireMaterial : null;
            var clod = fx != null ? fx.debrisMaterial : null;

            // the burst: the yellow-white blossom, over before the smoke has begun to show
            _flash = Make("BattleFlash", glow, 300, gravity: 0, drag: 0,
                Grad(new Color(1f, 0.90f, 0.60f, 1f), new Color(1f, 0.7f, 0.30f, 0.7f), new Color(1f, 0.4f, 0.10f, 0f), 0.25f),
                growFrom: 0.8f, growTo: 1f);

            // the up-front spray of the rising front: a dirty brown flash that dies
            // by 0.3 s, before the smoke head is up and before the ground shows
            _earth = Make("BattleEarth", smoke, 4000, gravity: 0.9f, drag: 0.35f,
                Grad(new Color(0.20f, 0.16f, 0.12f, 0.9f), new Color(0.24f, 0.19f, 0.14f, 0.85f), new Color(0.34f, 0.29f, 0.23f, 0f), 0.30f),
                growFrom: 0.6f, growTo: 1.6f);
            _clods = Make("BattleClods", clod, 2500, gravity: 1f, drag: 0.2f,
                Grad(Color.white, Color.white, new Color(1f, 1f, 1f, 0f), 0.8f),
                growFrom: 1f, growTo: 0.8f);

            // the smoke: a bright head out of the blast first - the shell's own
            // fireball showing through the low end of its fade
            _burstSmoke = Make("BattleSmoke", smoke, 9000, gravity: -0.012f, drag: 0.25f,
                Grad(new Color(0.50f, 0.45f, 0.39f, 0f), new Color(0.52f, 0.47f, 0.41f, 0.70f), new Color(0.62f, 0.60f, 0.57f, 0f), 0.06f),
                growFrom: 0.3f, growTo: 1f);
            _shrapnel = Make("BattleShrapnel", smoke, 1200, gravity: -0.005f, drag: 0.5f,
                Grad(new Color(0.92f, 0.91f, 0.88f, 0f), new Color(0.90f, 0.89f, 0.86f, 0.8f), new Color(0.8f, 0.8f, 0.8f, 0f), 0.05f),
                growFrom: 0.4f, growTo: 1f);

            // the pall the whole field reads under - long-lived, thin, and light
            _pall = Make("BattlePall", smoke, 900, gravity: -0.002f, drag: 0f,
                Grad(new Color(0.72f, 0.71f, 0.69f, 0f), new Color(0.70f, 0.69f, 0.67f, 0.38f), new Color(0.78f, 0.78f, 0.77f, 0f), 0.25f),
                growFrom: 0.5f, growTo: 1f);

            _fireSmoke = Make("BattleFireSmoke", smoke, 1500, gravity: -0.01f, drag: 0.05f,
                Grad(new Color(0.08f, 0.07f, 0.06f, 0f), new Color(0.09f, 0.08f, 0.07f, 0.8f), new Color(0.30f, 0.29f, 0.28f, 0f), 0.08f),
                growFrom: 0.3f, growTo: 1f);
            _fire = Make("BattleFire", fire, 400, gravity: -0.1f, drag: 0.6f,
                Grad(new Color(1f, 0.85f, 0.45f, 0f), new Color(1f, 0.5f, 0.12f, 1f), new Color(0.50f, 0.08f, 0.02f, 0f), 0.15f),
                growFrom: 0.7f, growTo: 1f);
        }

        void Update()
        {
            var flow = GameFlow.Instance;
            if (flow == null) return;
            var place = flow.Scenery;
            // Must run before the camera check, so a scenery change clears and reseeds the field
            // even on a frame that draws nothing.
            if (place.summerId != _builtFor) Build(flow, place);

            var cam = Camera.main;
            if (cam == null || flow.Terrain == null) return;
            Vector3 p = cam.transform.position;
            float now = Time.time;
            bool frontline = place.frontLine;
            // Every burst, barrage aim and pall puff this frame is placed relative to this one
            // distance, so the field follows the camera along the line.
            float s = AlongLine(place, p);     // the distance along the line the bursts are centred on
            Vector3 wind = Wind(flow);

            // a bombardment: a run of bursts around one spot on the line, for a while
            if (now >= _nextBarrage)
            {
                // A new barrage is aimed within 3500 of the camera along the line, inside the 5000
                // Reach of the ordinary bursts.
                _barrageAt = s + UnityEngine.Random.Range(-3500f, 3500f);
                _barrageUntil = now + BarrageLasts * UnityEngine.Random.Range(0.7f, 1.3f);
                // Away from a front line the gap is 137.5 s instead of 55 s; either way it is
                // scaled by 0.6 to 1.5, so a front barrage comes every 33 to 82.5 s.
                _nextBarrage = now + (frontline ? BarrageEvery : 137.5f) * UnityEngine.Random.Range(0.6f, 1.5f);
            }
            // At most one barrage shell a frame: the mean gap is 1.0 / BarrageRate = 0.2 s, so a
            // low frame rate thins the barrage rather than bunching it.
            if (now < _barrageUntil && now >= _barrageNext)
            {
                // Random.Range(0.3, 1.7) averages 1, so the mean gap stays 1 / BarrageRate.
                _barrageNext = now + UnityEngine.Random.Range(0.3f, 1.7f) / BarrageRate;
                // Barrage shells sit tighter across the line than the ordinary fire: 0.6 of
                // Spread, still clamped to Widest.
                Burst(flow, place, _barrageAt + UnityEngine.Random.Range(-BarrageHalfWidth, BarrageHalfWidth),
                    Mathf.Clamp(Gaussian() * Spread * 0.6f, -Widest, Widest), wind);
            }

            if (now >= _nextBurst)
            {
                float gap = frontline ? FrontInterval : VosgesInterval;
                // The factor 0.3 to 1.7 averages 1, so the mean gap is the interval itself; one
                // burst at most per frame.
                _nextBurst = now + gap * UnityEngine.Random.Range(0.3f, 1.7f);
                // The difference of two uniform values is triangular on -1..1, so bursts crowd the
                // camera and thin out to nothing at Reach either side.
                float t = s + Reach * (UnityEngine.Random.value - UnityEngine.Random.value);
                Burst(flow, place, t, Mathf.Clamp(Gaussian() * Spread, -Widest, Widest), wind);
            }

            // the pall, drifting with the wind a little above the field
            if (now >= _nextPall)
            {
                // The pall is topped up every 0.3 s on a front line and every 0.9 s elsewhere.
                _nextPall = now + (frontline ? 0.3f : 0.9f);
                float t = s + 4000f * (UnityEngine.Random.value - UnityEngine.Random.value);
                // 0.8 of the across-line spread: 0.8 x 170 = 136.
                Vector3 c = OnLine(place, t, Gaussian() * Spread * 0.8f);
                c.y = Ground(flow, c.x, c.z) + UnityEngine.Random.Range(10f, 22f);
                Emit(_pall, c, wind * 0.85f + Vector3.up * UnityEngine.Random.Range(0.1f, 0.5f),
                    UnityEngine.Random.Range(70f, 120f), UnityEngine.Random.Range(45f, 70f), Color.white);
            }

            for (int i = 0; i < _burning.Count; i++)
            {
                if (now < _burnPuff[i]) continue;
                Vector3 q = _burning[i];
                // 25000000 is 5000 squared, so fires more than 5000 across the ground from the
                // camera wait 2 s before they are looked at again.
                if (new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude > 25000000f) { _burnPuff[i] = now + 2f; continue; }  // no point feeding a fire no one can see
                _burnPuff[i] = now + UnityEngine.Random.Range(0.35f, 0.6f);
                Emit(_fireSmoke, q + new Vector3(UnityEngine.Random.Range(-2f, 2f), 1f, UnityEngine.Random.Range(-2f, 2f)),
                    Vector3.up * UnityEngine.Random.Range(4f, 6.5f) + wind * 0.6f,
                    UnityEngine.Random.Range(6f, 10f), UnityEngine.Random.Range(18f, 26f), Color.white);
                // Flames on about half the smoke puffs, so they flicker rather than burn steadily.
                if (UnityEngine.Random.value < 0.5f)
                    Emit(_fire, q + Vector3.up * 1.5f, Vector3.up * UnityEngine.Random.Range(2f, 4f),
                        UnityEngine.Random.Range(3f, 6f), UnityEngine.Random.Range(0.4f, 0.8f), Color.white);
            }
        }

        // the distance "along the line": the world's x on a front line, the distance
        // across the ridge in the Vosges.
        public static float AlongLine(Scenery place, Vector3 p)
        {
            // On a front line only x counts; the camera's z does not move the bursts.
            if (!place.frontLine) return VosgesLayout.Across(p.x, p.z);
            return p.x;
        }

        // a point on the line: s along the line, off across it
        public static Vector3 OnLine(Scenery place, float s, float off)
        {
            // In the Vosges the off-line offset is measured from -1200 across, and s is passed as
            // the second coordinate.
            if (!place.frontLine) return VosgesLayout.At(VosgesLayout.LinesAlong + off, s);
            // y is left at 0 here; every caller sets it from Ground.
            return new Vector3(s, 0f, WorldLayout.FrontZ(s) + off);           // the arena: off across it
        }

        // the terrain's height, or 0 where there is no terrain
        static float Ground(GameFlow flow, float x, float z)
        {
            return flow.Terrain != null ? flow.Terrain.HeightAt(x, z) : 0f;
        }

        static Vector3 Wind(GameFlow flow)
        {
            return flow.Sim != null ? new Vector3(flow.Sim.weather.wind.x, 0f, flow.Sim.weather.wind.z) : Vector3.zero;
        }

        static float Gaussian()
        {
            // Keeps u above 0 so Log never gets 0; this clips the tail of the Box-Muller sample at
            // about 5.3.
            float u = Mathf.Max(1e-6f, UnityEngine.Random.value);
            float v = UnityEngine.Random.value;
            // One standard normal value by Box-Muller, mean 0 and deviation 1; callers scale it by
            // Spread.
            return Mathf.Sqrt(-2f * Mathf.Log(u)) * Mathf.Cos(2f * Mathf.PI * v);
        }

        // The static half of the field: the pyres burning out near the camera, and a
        // first pass of smoke already up - so a level that begins standing to has the
        // pall over the guns from the frame it opens, not from five seconds later.
        void Build(GameFlow flow, Scenery place)
        {
            // Set first, so Update does not call Build again on the next frame for the same
            // scenery.
            _builtFor = place.summerId;
            foreach (var ps in new[] { _flash, _earth, _clods, _burstSmoke, _shrapnel, _pall, _fireSmoke, _fire })
                ps.Clear();
            Bursts = 0;
            float now = Time.time;
            // Bursts and the pall start on the first Update after a build, and the first barrage
            // waits 4 to 15 s.
            _nextBurst = now;
            _nextPall = now;
            _nextBarrage = now + UnityEngine.Random.Range(4f, 15f);
            _barrageUntil = 0f;
            _barrageNext = 0f;

            _burning.Clear();
            // Seeded from the id, so the fires take the same places each time this scenery is
            // built within one run; string hash codes need not match from one run to the next.
            var rand = new System.Random(place.summerId.GetHashCode());
            for (int i = 0; i < Fires; i++)
            {
                // Fire i lands in the i-th of six equal 1500-wide slots from -4500 to 4500,
                // somewhere in its first 80%; for example i = 2 with 0.5 gives -4500 + 9000 x 2.4
                // / 6 = -900.
                float s = -4500f + 9000f * (i + (float)rand.NextDouble() * 0.8f) / Fires;
                // The fires lie up to 420 off the line either side, unclamped and evenly spread
                // rather than Gaussian.
                float off = ((float)rand.NextDouble() * 2f - 1f) * 420f;
                Vector3 p = OnLine(place, s, off);
                p.y = Ground(flow, p.x, p.z);
                _burning.Add(p);
            }
            // A new all-zero array, so every fire puffs on the first Update.
            _burnPuff = new float[_burning.Count];

            // smoke already up along the line around the camera, so the pall is there
            // when the field opens
            var cam = Camera.main;
            // With no camera the starting smoke is centred on 0 along the line.
            float stood = cam != null ? AlongLine(place, cam.transform.position) : 0f;
            for (int i = 0; i < 70; i++)
            {
                float s = stood + Reach * (UnityEngine.Random.value - UnityEngine.Random.value);
                Vector3 p = OnLine(place, s, Mathf.Clamp(Gaussian() * Spread, -Widest, Widest));
                p.y = Ground(flow, p.x, p.z) + UnityEngine.Random.Range(8f, 30f);
                // The same grey goes on all four puffs of one cloud, so each cloud reads as a
                // single burst.
                float g = UnityEngine.Random.Range(0.30f, 1f);
                for (int k = 0; k < 4; k++)
                    Emit(_burstSmoke, p + UnityEngine.Random.insideUnitSphere * 12f,
                        Wind(flow) * 0.7f + Vector3.up * UnityEngine.Random.Range(1f, 3f),
                        UnityEngine.Random.Range(30f, 50f), UnityEngine.Random.Range(6f, 26f), new Color(g, g, g, 1f));
            }
            for (int i = 0; i < 120; i++)
            {
                float s = stood + 4000f * (UnityEngine.Random.value - UnityEngine.Random.value);
                Vector3 p = OnLine(place, s, Gaussian() * Spread * 0.8f);
                p.y = Ground(flow, p.x, p.z) + UnityEngine.Random.Range(10f, 22f);
                // Lifetimes of 10 to 60 s stagger when these puffs fade, so the first pall thins
                // out gradually instead of all at once.
                Emit(_pall, p, Wind(flow) * 0.85f, UnityEngine.Random.Range(70f, 120f), UnityEngine.Random.Range(10f, 60f), Color.white);
            }
        }

        void Burst(GameFlow flow, Scenery place, float s, float off, Vector3 wind)
        {
            Vector3 at = OnLine(place, s, off);
            at.y = Ground(flow, at.x, at.z);
            // Counts shrapnel and ground bursts alike.
            Bursts++;
            LastBurst = at;

            // One shell in three or four is shrapnel: no dirt, no yellow flash - just the
            // little white black-powder puff high over the ground, and the smoke that
            // stays after it.
            if (UnityEngine.Random.value < 0.28f)
            {
                Vector3 head = at + Vector3.up * UnityEngine.Random.Range(14f, 32f);
                Emit(_flash, head, Vector3.zero, 18f, 0.08f, Color.white);
                for (int i = 0; i < 8; i++)
                    Emit(_shrapnel, head + UnityEngine.Random.insideUnitSphere * 4f,
                        UnityEngine.Random.insideUnitSphere * 2.5f + wind * 0.5f,
                        UnityEngine.Random.Range(11f, 18f), UnityEngine.Random.Range(8f, 13f), Color.white);
                return;
            }

            // One scale per burst drives the flash, the spray's size and rise, and the smoke head
            // together.
            float size = UnityEngine.Random.Range(0.75f, 1.35f);
            Emit(_flash, at + Vector3.up * 3f, Vector3.zero, 48f * size, 0.14f, Color.white);

            for (int i = 0; i < 28; i++) // the rising spray of the front
            {
                var v = new Vector3(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(22f, 50f) * size,
                    UnityEngine.Random.Range(-8f, 8f));
                Emit(_earth, at + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 3f, v,
                    UnityEngine.Random.Range(8f, 14f) * size, UnityEngine.Random.Range(1.8f, 3f), Color.white);
            }
            for (int i = 0; i < 18; i++) // the clods, as they fall
                Emit(_clods, at + Vector3.up, new Vector3(UnityEngine.Random.Range(-16f, 16f), UnityEngine.Random.Range(14f, 40f),
                    UnityEngine.Random.Range(-16f, 16f)), UnityEngine.Random.Range(1.2f, 2.6f), UnityEngine.Random.Range(2f, 3.5f),
                    new Color(0.22f, 0.18f, 0.14f));

            // the head: opaque at first, greying as it thins into a column
            float g = UnityEngine.Random.Range(0.30f, 1f);
            var smoke = new Color(g, g, g, 1f);
            for (int i = 0; i < 12; i++)
            {
                var v = new Vector3(UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(2f, 6f),
                    UnityEngine.Random.Range(-3f, 3f)) + wind * 0.7f;
                Emit(_burstSmoke, at + Vector3.up * UnityEngine.Random.Range(4f, 18f) + UnityEngine.Random.insideUnitSphere * 7f,
                    v, UnityEngine.Random.Range(24f, 40f) * size, UnityEngine.Random.Range(18f, 30f), smoke);
            }
        }

        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color tint)
        {
            var e = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = size,
                startLifetime = life,
                startColor = tint,
                rotation = UnityEngine.Random.Range(0f, 360f),
            };
            // Emits exactly one particle; these systems have emission switched off, so this is
            // their only source of particles.
            ps.Emit(e, 1);
        }

        static Gradient Grad(Color start, Color mid, Color end, float midTime)
        {
            var g = new Gradient();
            // Each colour's alpha is also its alpha key, so a colour with alpha 0 is fully faded
            // at that point.
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(mid, midTime), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(mid.a, midTime), new GradientAlphaKey(end.a, 1f) });
            return g;
        }

        ParticleSystem Make(string name, Material material, int max, float gravity, float drag,
            Gradient colour, float growFrom, float growTo)
        {
            var go = new GameObject("FX_" + name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Cleared and stopped while it is set up, then started again only at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // With looping on and emission off, the duration only sets the system's cycle; no
            // particles come from it.
            main.duration = 5f;
            // World space, so puffs stay where they were emitted when the camera moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.startSize = 1f;

            var emission = ps.emission;
            emission.enabled = false;

            var shape = ps.shape;
            shape.enabled = false;

            var cola = ps.colorOverLifetime;
            cola.enabled = true;
            cola.color = new ParticleSystem.MinMaxGradient(colour);

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // the head barely grows at first: the shell's fireball sits up through the
            // low end of its fade, and only then does the column open out
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, growFrom, 0f, (growTo - growFrom) * 2.2f),
                    new Keyframe(1f, growTo, 0f, 0f)));

            if (drag > 0f)
            {
                var lv = ps.limitVelocityOverLifetime;
                lv.enabled = true;
                // The high limit with zero dampen leaves only drag working on the velocity.
                lv.limit = 10000f;
                lv.dampen = 0f;
                lv.drag = drag;
                lv.multiplyDragByParticleSize = false;         // thrown earth slows at the same second, whatever its size
                lv.multiplyDragByParticleVelocity = true;      // ...and so does the whole factor: it is a coast, not a constant
            }

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // A particle may fill at most six screen heights, which caps the fill of smoke puffs
            // right at the camera.
            renderer.maxParticleSize = 6f;

            ps.Play();
            return ps;
        }
    }
}
