/*
 * Fills the ground of the current scenery with parked squadron machines, lorries and trains moving
 * along fixed ways, chimney smoke and building windows that light up at dusk. Everything is
 * rebuilt whenever GameFlow's scenery id differs from the one last built for; the objects made are
 * tracked so the next Build can destroy them. Vehicles move as Columns: a polyline with cumulative
 * distances, a head distance s, and per-car offsets behind that head, placed by interpolating
 * along the line. Smoke comes from two world-space particle systems created in Awake and fed only
 * through Emit. Each frame Update drives every column, then chimney smoke, then the window glow.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Barnstormer.Game
{
    // The ground as a living place: lorries and trains rolling their roads, smoke from the works' chimneys, the machines
    // of the squadron lying parked near their own tent.
    public sealed class GroundLife : MonoBehaviour
    {
        // Speeds in metres a second.
        public const float LorrySpeed = 6.5f;
        public const float TrainSpeed = 7.5f;
        /// <summary>
        /// Spacing in metres along the way between successive lorries of one column.
        /// </summary>
        public const float LorryGap = 24f;
        public const float WagonGap = 7.9f;
        /// <summary>
        /// Distance behind the locomotive of the first wagon; each later wagon adds WagonGap, so
        /// wagon index 2 trails by 8.6 + 2 × 7.9 = 24.4 m.
        /// </summary>
        public const float EngineToWagon = 8.6f;
        public const float TrainStands = 35f;      // pause at the end of a shuttle
        public const int SmokingAtOnce = 110;      // only the nearest chimneys ever make a puff
        public const float SmokeReach = 7000f;     // and only those near enough to see at all
        public const float SmokeMostWind = 11f;    // metres a second
        public const float SmokeMostSnow = 0.35f;
        public const float WindowBrightness = 1.5f;

        /// <summary>
        /// Every object instantiated for the current scenery, destroyed when the next Build runs.
        /// </summary>
        readonly List<GameObject> _made = new List<GameObject>();
        readonly List<Column> _columns = new List<Column>();
        Vector3[] _chimneys = new Vector3[0];
        /// <summary>
        /// Indices into _chimneys of the nearest ones currently allowed to smoke.
        /// </summary>
        readonly List<int> _smoking = new List<int>();
        /// <summary>
        /// Parallel to _chimneys: the Time.time at which each chimney may next puff.
        /// </summary>
        float[] _puffAt = new float[0];
        ParticleSystem _chimneySmoke, _engineSmoke;
        Material _smokeMaterial;
        bool _smokeAllowed;
        /// <summary>
        /// Starts null, so the first scenery with a non-null id triggers a Build.
        /// </summary>
        string _builtFor;
        /// <summary>
        /// Zeroed by Build so the nearest chimneys are chosen on the next smoke update.
        /// </summary>
        float _chooseTimer;
        readonly List<Transform> _vehicles = new List<Transform>();
        readonly List<Renderer> _windowed = new List<Renderer>();
        MaterialPropertyBlock _windowBlock;
        /// <summary>
        /// Countdown that limits how often the scene is searched for building renderers.
        /// </summary>
        float _windowLook;

        public int ParkedCount { get; private set; }
        public int VehicleCount { get; private set; }
        // Zero whenever the weather allows no smoke.
        public int SmokingCount => _smokeAllowed ? _smoking.Count : 0;
        public int SmokeParticles => _chimneySmoke != null ? _chimneySmoke.particleCount : 0;
        public string BuiltFor => _builtFor ?? "";
        public IReadOnlyList<Transform> Vehicles => _vehicles;
        public float WindowGlowNow { get; private set; }
        public int WindowedRenderers => _windowed.Count;

        void Awake()
        {
            // With no EffectsDirector in the scene, the smoke renderers are given a null material.
            _smokeMaterial = FindAnyObjectByType<EffectsDirector>()?.smokeMaterial;
            // Both systems must exist before the first Update, because Build clears them. Colours
            // run from transparent, through a partly opaque grey, to a transparent lighter grey.
            _chimneySmoke = Smoke("ChimneySmoke", 4000, new Color(0.46f, 0.47f, 0.52f, 0.0f), new Color(0.46f, 0.47f, 0.52f, 0.62f), new Color(0.62f, 0.63f, 0.67f, 0.0f), 5.5f);
            _engineSmoke = Smoke("EngineSmoke", 900, new Color(0.32f, 0.31f, 0.30f, 0.0f), new Color(0.30f, 0.29f, 0.28f, 0.65f), new Color(0.62f, 0.62f, 0.63f, 0.0f), 5.0f);
        }

        void Update()
        {
            var flow = GameFlow.Instance;
            if (flow == null) return;
            var place = flow.Scenery;
            if (place.summerId != _builtFor) Build(flow, place);

            float dt = Time.deltaTime;
            foreach (var column in _columns) Drive(flow, column, dt);
            ChimneySmoke(flow, place, dt);
            Windows(flow, dt);
        }

        // How strongly the windows glow: by the sun's angle below the horizon and by the camera's exposure,
        // whichever says darker.
        public static float WindowGlow(float sunElevationDeg, float exposureEv)
        {
            // byAngle is 0 with the sun 9° up and 1 at 1° below; byEye is 0 at EV 11.3 and 1 at
            // 8.8. For example, sun at 6° gives byAngle 0.3, and SmoothStep turns 0.3 into 0.216.
            float byAngle = Mathf.InverseLerp(9f, -1f, sunElevationDeg);
            float byEye = Mathf.InverseLerp(11.3f, 8.8f, exposureEv);
            return Mathf.SmoothStep(0f, 1f, Mathf.Max(byAngle, byEye));
        }

        void Windows(GameFlow flow, float dt)
        {
            _windowLook -= dt;
            bool stale = false;
            // Unity's null check is also true for destroyed renderers, so a renderer lost with
            // unloaded scenery forces a rescan.
            foreach (var r in _windowed) if (r == null) { stale = true; break; }
            // Rescans happen at most every two seconds while the list is empty or holds a
            // destroyed renderer, so a scene with no buildings is not searched every frame.
            if ((_windowed.Count == 0 || stale) && _windowLook <= 0f)
            {
                _windowLook = 2f;
                _windowed.Clear();
                _windowBlock = null;   // so the renderers found now are given the glow
                foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    var m = r.sharedMaterial;
                    // Buildings are recognised only by the name prefix of their shared material.
                    if (m != null && (m.name.StartsWith("Buildings") || m.name.StartsWith("VosgesBuildings"))) _windowed.Add(r);
                }
            }
            var sky = Object.FindAnyObjectByType<SkyDirector>();
            // With no SkyDirector the target is 0 and the windows stay dark.
            float target = sky != null ? WindowGlow(sky.SunElevation, sky.ExposureValue) : 0f;
            // Small changes are skipped to spare the property-block writes; the first call, and the
            // first after a rescan, always go through because _windowBlock is then null.
            if (Mathf.Abs(target - WindowGlowNow) < 0.002f && _windowBlock != null) return;
            WindowGlowNow = target;
            if (_windowBlock == null) _windowBlock = new MaterialPropertyBlock();
            foreach (var r in _windowed)
            {
                if (r == null) continue;
                // Reading the renderer's block first keeps any other properties already set on it
                // when the block is written back.
                r.GetPropertyBlock(_windowBlock);
                // For example, a glow of 0.5 writes an emissive colour of white × 0.75.
                _windowBlock.SetColor("_EmissiveColor", Color.white * (target * WindowBrightness));
                r.SetPropertyBlock(_windowBlock);
            }
        }

        void Build(GameFlow flow, Scenery place)
        {
            foreach (var o in _made) if (o != null) Destroy(o);
            _made.Clear(); _columns.Clear(); _vehicles.Clear(); _smoking.Clear();
            // Clearing both systems removes puffs still floating from the previous scenery.
            _chimneySmoke.Clear(); _engineSmoke.Clear();
            _builtFor = place.summerId;
            ParkedCount = 0;

            Park(flow, place);
            Traffic(place);
            // Counts only cars actually instantiated; cars whose prefab fails to load are skipped.
            VehicleCount = _vehicles.Count;
            _chimneys = Chimneys(place.summerId);
            _puffAt = new float[_chimneys.Length];
            // First puffs are staggered by up to 1.5 s so the chimneys do not all puff together.
            for (int i = 0; i < _puffAt.Length; i++) _puffAt[i] = Time.time + Random.Range(0f, 1.5f);
            _chooseTimer = 0f;
        }

        static float Ground(GameFlow flow, float x, float z) => flow.Terrain == null ? 0f : flow.Terrain.HeightAt(x, z);

        // The squadron's machines lying about their own tent, with no crew, no spinning disc and no live view.
        void Park(GameFlow flow, Scenery place)
        {
            if (flow.data == null) return;
            var home = place.home;
            // Vosges parks a dh4 second in line; elsewhere all four machines are camels.
            string[] roles = place.summerId == Sceneries.Vosges.summerId
                ? new[] { "camel", "dh4", "camel", "camel" }
                : new[] { "camel", "camel", "camel", "camel" };
            var across = home.Across; var along = home.Along;
            // Atan2(x, z) gives the heading of the across direction in degrees, measured from +z
            // toward +x.
            float crossing = Mathf.Atan2(across.x, across.z) * Mathf.Rad2Deg;
            for (int i = 0; i < roles.Length; i++)
            {
                var asset = flow.data.AircraftById(roles[i]);
                // Skipped when the asset or its prefab is missing or the spec's id differs from
                // the requested role.
                if (asset == null || asset.prefab == null || asset.spec.id != roles[i]) continue;
                // With four machines, i = 0 to 3 gives offsets of -51, -17, 17 and 51 m along the
                // tent.
                float tent = (i - 0.5f * (roles.Length - 1)) * 34f;   // spread either side of the tent door
                // Clearance from the tent's centre line: halfWidth plus 7 m for the dh4, 4 m
                // otherwise, on the side opposite Across.
                float wingtip = home.halfWidth + (roles[i] == "dh4" ? 7f : 4f);
                var place0 = home.centre + along * tent - across * wingtip;
                place0.y = Ground(flow, place0.x, place0.z);
                // A simulation Aircraft with a cloned spec is used only to work out a ground pose,
                // which is then converted to Unity space for the prefab.
                var machine = new Barnstormer.Flight.Aircraft(asset.spec.Clone(), 900 + i);
                machine.PlaceOnGround(place0, crossing + Random.Range(-4f, 4f));
                var made = Object.Instantiate(asset.prefab, transform);
                made.name = "Parked_" + roles[i];
                made.transform.SetPositionAndRotation(AircraftView.ToUnity(machine.pos), AircraftView.ToUnity(machine.rot));
                // Crew animators, renderers named Disc and AircraftView components are switched
                // off so the parked prefab stays still.
                foreach (var animator in made.GetComponentsInChildren<CrewAnimator>(true)) animator.gameObject.SetActive(false);
                foreach (var disc in made.GetComponentsInChildren<Renderer>(true))
                {
                    if (disc.name == "Disc") disc.enabled = false;
                }
                foreach (var view in made.GetComponentsInChildren<AircraftView>(true)) view.enabled = false;
                _made.Add(made); ParkedCount++;
            }
        }

        // Lorries on the front's roads, or trains and lorries along the Vosges rail and road.
        void Traffic(Scenery place)
        {
            if (place.summerId == Sceneries.WesternFront.summerId)
            {
                float toIt = WorldLayout.FrontZ(WorldLayout.RoadNorthSouthX(3800f));
                var roadTowardIt = new List<Vector3>();
                for (float z = WorldLayout.RoadNorthSouthFrom; z <= toIt - 700f; z += 40f) roadTowardIt.Add(new Vector3(WorldLayout.RoadNorthSouthX(z), 0f, z));
                // Three lorries on the road toward the front, heads starting 15% along; the
                // reversed copy below runs the same road the other way.
                Lorries(roadTowardIt, 3, 0.15f, false);
                var away = new List<Vector3>(roadTowardIt); away.Reverse();
                Lorries(away, 2, 0.6f, false);
                var road = new List<Vector3>();
                for (float x = -7600f; x <= 7600f; x += 40f) road.Add(new Vector3(x, 0f, WorldLayout.RoadEastWest(x)));
                Lorries(road, 4, 0.35f, true);
                var fromTheWar = new List<Vector3>();
                for (float z = WorldLayout.RoadNorthSouthTo; z >= WorldLayout.Village.z + 300f; z -= 40f) fromTheWar.Add(new Vector3(WorldLayout.RoadNorthSouthX(z), 0f, z));
                Lorries(fromTheWar, 3, 0.5f, true);
                return;
            }
            // Vosges gets two shuttling trains and two looping lorry columns.
            Train(Way(-700f, 4640f, true), 5, 0.4f);
            Train(Way(-9000f, -1900f, true), 4, 0.7f);
            Lorries(Way(-800f, 4600f, false), 3, 0.2f, true);
            Lorries(Way(-9000f, -1700f, false), 3, 0.5f, false);
        }

        // A way of the aerodrome's own roads from one mark to another.
        static List<Vector3> Way(float from, float to, bool rail)
        {
            var way = new List<Vector3>();
            // Points fall every 40 units of x while x ≤ to; for example -700 to 4640 gives 134
            // points, ending at 4620.
            for (float x = from; x <= to; x += 40f)
                way.Add(VosgesLayout.At(x, rail ? VosgesLayout.RailAcross(x) : VosgesLayout.RoadAcross(x)));
            return way;
        }

        Column NewColumn(List<Vector3> way, float speed, bool shuttle, float startShare)
        {
            // at holds cumulative horizontal distance (x and z only), so at[0] is 0 and Length is
            // the last entry.
            var column = new Column { way = way.ToArray(), speed = speed, shuttle = shuttle };
            column.at = new float[column.way.Length];
            for (int i = 1; i < column.way.Length; i++)
                column.at[i] = column.at[i - 1] + Vector2.Distance(
                    new Vector2(column.way[i].x, column.way[i].z), new Vector2(column.way[i - 1].x, column.way[i - 1].z));
            // For example, a startShare of 0.4 on a 5000 m way puts the head at 2000 m.
            column.s = startShare * column.Length;
            _columns.Add(column);
            return column;
        }

        Transform Car(string prefab, bool theirs)
        {
            var source = Resources.Load<GameObject>("Vehicles/" + prefab);
            // A missing resource gives null, and callers skip that car.
            if (source == null) return null;
            var made = Object.Instantiate(source, transform);
            made.name = prefab;
            // Only lorries flagged theirs get the pale tint, set per renderer through a property
            // block.
            if (theirs && prefab == "Lorry")
            {
                var block = new MaterialPropertyBlock();
                block.SetColor("_BaseColor", new Color(0.80f, 0.86f, 0.90f));
                foreach (var r in made.GetComponentsInChildren<Renderer>()) r.SetPropertyBlock(block);
            }
            _made.Add(made);
            _vehicles.Add(made.transform);
            return made.transform;
        }

        void Lorries(List<Vector3> way, int count, float startShare, bool theirs)
        {
            if (way.Count < 2) return;
            // Each lorry column's speed varies by up to 10% either side of LorrySpeed.
            var column = NewColumn(way, LorrySpeed * Random.Range(0.9f, 1.1f), false, startShare);
            for (int i = 0; i < count; i++)
            {
                var car = Car("Lorry", theirs);
                if (car == null) continue;
                // Lorry i trails the head by i × 24 m; halfLength is used to find its front and
                // rear points.
                column.cars.Add(car); column.behind.Add(i * LorryGap); column.halfLength.Add(3.3f);
            }
        }

        void Train(List<Vector3> way, int wagons, float startShare)
        {
            if (way.Count < 2) return;
            // Trains shuttle back and forth; lorry columns loop.
            var column = NewColumn(way, TrainSpeed, true, startShare);
            var engine = Car("Locomotive", false);
            // The column is already registered by NewColumn, so without a locomotive it still
            // advances but carries no cars.
            if (engine == null) return;
            column.cars.Add(engine); column.behind.Add(0f); column.halfLength.Add(4.5f);
            var chimney = new GameObject("Chimney").transform;
            chimney.SetParent(engine, false);
            // Engine smoke is emitted from this marker, placed above and ahead of the engine's
            // origin.
            chimney.localPosition = new Vector3(0f, 4.6f, 2.9f);
            column.chimney = chimney;
            for (int i = 0; i < wagons; i++)
            {
                var car = Car("Wagon", false);
                if (car == null) continue;
                column.cars.Add(car); column.behind.Add(EngineToWagon + i * WagonGap); column.halfLength.Add(3.8f);
            }
        }

        static Vector3 At(Column c, float s)
        {
            s = Mathf.Clamp(s, 0f, c.Length);
            // When s is not an exact entry, BinarySearch returns the complement of the insertion
            // index, so ~i - 1 is the segment's start; for at = {0, 40, 80} and s = 50 this gives
            // segment 1 at fraction 10/40 = 0.25.
            int i = System.Array.BinarySearch(c.at, s);
            if (i < 0) i = ~i - 1;
            // Clamping to Length - 2 keeps i + 1 valid when s matches the last entry exactly.
            i = Mathf.Clamp(i, 0, c.way.Length - 2);
            // The floor avoids dividing by zero when two consecutive points coincide.
            float span = Mathf.Max(0.001f, c.at[i + 1] - c.at[i]);
            return Vector3.Lerp(c.way[i], c.way[i + 1], (s - c.at[i]) / span);
        }

        // A point along a way by distance from its first mark - the same interpolation the columns use.
        public static Vector3 AlongWay(Vector3[] way, float s)
        {
            var c = new Column { way = way, at = new float[way.Length] };
            for (int i = 1; i < way.Length; i++)
                c.at[i] = c.at[i - 1] + Vector2.Distance(
                    new Vector2(way[i].x, way[i].z), new Vector2(way[i - 1].x, way[i - 1].z));
            return At(c, s);
        }

        void Drive(GameFlow flow, Column c, float dt)
        {
            // While a shuttle is standing at an end it does not move.
            if (c.stand > 0f) c.stand -= dt;
            else c.s += c.dir * c.speed * dt;
            // Offset of the last car, used so turning and wrapping wait until the whole column is
            // clear.
            float tailing = c.behind.Count > 0 ? c.behind[c.behind.Count - 1] : 0f;
            if (c.shuttle)
            {
                // Going forward the head stops at the end; going back the reverse happens once the
                // last car reaches the start, with s set so that car sits exactly at 0, and each
                // turn waits TrainStands seconds.
                if (c.dir > 0f && c.s >= c.Length) { c.s = c.Length; c.dir = -1f; c.stand = TrainStands; }
                else if (c.dir < 0f && c.s - tailing <= 0f) { c.s = tailing; c.dir = 1f; c.stand = TrainStands; }
            }
            else if (c.s - tailing > c.Length + 40f) c.s = -40f;

            for (int i = 0; i < c.cars.Count; i++)
            {
                var car = c.cars[i];
                float s = c.s - c.behind[i];
                // Cars outside the way are deactivated rather than placed.
                bool onTheWay = s >= 0f && s <= c.Length;
                if (car.gameObject.activeSelf != onTheWay) car.gameObject.SetActive(onTheWay);
                if (!onTheWay) continue;
                float half = c.halfLength[i];
                // Points half a length ahead and behind, each set on the ground, give a position
                // and heading that pitch with the terrain and follow bends.
                var toward = At(c, s + half); var astern = At(c, s - half);
                toward.y = Ground(flow, toward.x, toward.z);
                astern.y = Ground(flow, astern.x, astern.z);
                var heading = toward - astern;
                if (heading.sqrMagnitude < 1e-4f) continue;
                car.SetPositionAndRotation((toward + astern) * 0.5f, Quaternion.LookRotation(heading.normalized, Vector3.up));
            }

            // activeInHierarchy is false while the engine is off the way, so a hidden train makes
            // no smoke.
            if (c.chimney != null && c.chimney.gameObject.activeInHierarchy)
            {
                // A per-frame chance scaled by dt: about six puffs a second while running, 0.6
                // while standing; at 60 fps the running chance is 0.1.
                if (Random.value < (c.stand > 0f ? 0.6f : 6f) * dt)
                {
                    var puff = new ParticleSystem.EmitParams
                    {
                        position = c.chimney.position,
                        velocity = Vector3.up * Random.Range(2.5f, 4f) + Wind(flow) * 0.6f,
                        startSize = Random.Range(2f, 3.2f),
                        startLifetime = Random.Range(7f, 11f),
                        rotation = Random.Range(0f, 360f),
                        startColor = Color.white,
                    };
                    _engineSmoke.Emit(puff, 1);
                }
            }
        }

        static Vector3 Wind(GameFlow flow)
        {
            if (flow.Sim == null) return Vector3.zero;
            // Only the horizontal wind components are used.
            var w = flow.Sim.weather.wind;
            return new Vector3(w.x, 0f, w.z);
        }

        static Vector3[] Chimneys(string place)
        {
            // Each line holds three space-separated numbers in invariant culture; lines with fewer
            // fields or values that fail to parse are skipped.
            var asset = Resources.Load<TextAsset>("Ground/Chimneys_" + place);
            if (asset == null) return new Vector3[0];
            var found = new List<Vector3>();
            foreach (var line in asset.text.Split('\n'))
            {
                var bits = line.Split(' ');
                if (bits.Length < 3) continue;
                if (float.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                    && float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                    found.Add(new Vector3(x, y, z));
            }
            Resources.UnloadAsset(asset);
            return found.ToArray();
        }

        /// <summary>
        /// Smoke only in winter sceneries, with snow below 0.35, no storm and wind below 11 m/s.
        /// </summary>
        public static bool SmokeWeather(bool winter, float snow, bool storm, float wind)
            => winter && snow < SmokeMostSnow && !storm && wind < SmokeMostWind;

        // About one puff a second per works close to the camera; the nearest chimneys within reach are chosen
        // again every three seconds.
        void ChimneySmoke(GameFlow flow, Scenery place, float dt)
        {
            var look = flow.Look;
            // With no Look, snow counts as 0 and there is no lightning.
            _smokeAllowed = SmokeWeather(place.winter, look != null ? look.snow : 0f, look != null && look.lightning, Wind(flow).magnitude);
            if (!_smokeAllowed || _chimneys.Length == 0) return;
            var cam = Camera.main;
            // Without a main camera, distances are measured from the world origin.
            var eye = cam != null ? cam.transform.position : Vector3.zero;

            _chooseTimer -= dt;
            if (_chooseTimer <= 0f)
            {
                _chooseTimer = 3f;
                _smoking.Clear();
                var near = new List<(float, int)>();
                for (int i = 0; i < _chimneys.Length; i++)
                {
                    // Squared horizontal distance is compared with SmokeReach squared, so no
                    // square root is needed.
                    float distance2 = new Vector2(_chimneys[i].x - eye.x, _chimneys[i].z - eye.z).sqrMagnitude;
                    if (distance2 < SmokeReach * SmokeReach) near.Add((distance2, i));
                }
                near.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                // near is sorted by distance, so at most the 110 closest within reach are kept.
                for (int i = 0; i < near.Count && i < SmokingAtOnce; i++) _smoking.Add(near[i].Item2);
            }

            var wind = Wind(flow);
            float now = Time.time;
            foreach (var i in _smoking)
            {
                if (now < _puffAt[i]) continue;
                // Each smoking chimney puffs again 0.7 to 1.1 s later.
                _puffAt[i] = now + Random.Range(0.7f, 1.1f);
                var puff = new ParticleSystem.EmitParams
                {
                    position = _chimneys[i] + new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-0.3f, 0.3f)),
                    velocity = Vector3.up * Random.Range(2.8f, 3.6f) + wind * 0.55f,
                    startSize = Random.Range(2.6f, 3.6f),
                    startLifetime = Random.Range(22f, 30f),
                    rotation = Random.Range(0f, 360f),
                    startColor = Color.white,
                };
                _chimneySmoke.Emit(puff, 1);
            }
        }

        // A world-space particle system fed only by Emit: the puffs fade in, grow and thin out as they age.
        ParticleSystem Smoke(string name, int max, Color start, Color mid, Color end, float grow)
        {
            var holder = new GameObject("FX_" + name);
            holder.transform.SetParent(transform, false);
            var system = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared first because changing settings such as duration on a playing
            // system is not allowed.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 5f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            // A slight negative gravity makes the puffs drift upward.
            main.gravityModifier = -0.01f;
            main.startSpeed = 0f;
            main.startSize = 1f;
            main.startLifetime = 10f;

            var emission = system.emission;
            // Emission and shape are off, so particles appear only through Emit.
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;

            var gradient = new Gradient();
            // Colour moves from start to mid by 12% of life and reaches end at death; alpha peaks
            // at mid's by 8%, falls to 75% of it at half life and 35% at 82%, then to zero.
            gradient.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(mid, 0.12f), new GradientColorKey(end, 1f) },
                new[]
                {
                    new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(mid.a, 0.08f), new GradientAlphaKey(mid.a * 0.75f, 0.5f),
                    new GradientAlphaKey(mid.a * 0.35f, 0.82f), new GradientAlphaKey(0f, 1f),
                });
            var colour = system.colorOverLifetime;
            colour.enabled = true;
            colour.color = new ParticleSystem.MinMaxGradient(gradient);

            var size = system.sizeOverLifetime;
            size.enabled = true;
            // The curve runs from 1/grow to 1 under a multiplier of grow, so a puff starts at its
            // start size and ends grow times larger; a 3 m chimney puff ends at 16.5 m.
            size.size = new ParticleSystem.MinMaxCurve(grow, new AnimationCurve(new Keyframe(0f, 1f / grow), new Keyframe(1f, 1f)));

            var rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

            var limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            // The limit is high enough never to apply; only the drag, scaled by particle velocity,
            // slows the puffs.
            limit.limit = 10000f;
            limit.drag = 0.035f;
            limit.multiplyDragByParticleVelocity = true;

            var renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _smokeMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // maxParticleSize is a fraction of the screen, capping how large a puff may look up
            // close.
            renderer.maxParticleSize = 6f;
            system.Play();
            return system;
        }

        class Column
        {
            public Vector3[] way;
            public float[] at;
            /// <summary>
            /// s is the head's distance along the way, and speed is in metres a second.
            /// </summary>
            public float s, speed;
            public float Length => at[at.Length - 1];
            /// <summary>
            /// Only shuttles ever turn dir to -1.
            /// </summary>
            public float dir = 1f;
            public float stand;
            public bool shuttle;
            public readonly List<Transform> cars = new List<Transform>();
            /// <summary>
            /// Parallel to cars: each car's distance behind the head, and its half length.
            /// </summary>
            public readonly List<float> behind = new List<float>();
            public readonly List<float> halfLength = new List<float>();
            public Transform chimney;
        }
    }
}
