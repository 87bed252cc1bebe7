using System.Collections.Generic;
using Barnstormer.Flight;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Barnstormer.Game
{
    /// <summary>
    /// Smoke-trail ribbons left at the wingtips by the player and the enemies.
    ///
    /// Each is a ribbon of camera-facing quads, re-extruded every frame: the head is pinned to the
    /// wingtip of the drawn aircraft and the tail dissolves to nothing. The quads are outset by a
    /// fixed pixel count through the rig's MetresPerPixel, so the ribbon holds a near-constant
    /// apparent width at any distance. Each vertex carries its colour, which follows the attitude
    /// the aircraft had at that sample: one colour upright, another inverted.
    ///
    /// Samples are recorded on the simulation's fixed step (one every StepsPerSample steps) into
    /// ring buffers; the mesh is rebuilt in LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class FlightTraces : MonoBehaviour
    {
        public DuelCameraRig rig;

        /// <summary>
        /// The two wingtips of each aircraft drawing smoke (player, enemy, second enemy) — separate quad
        /// strips, one per tip, that share a colour and a decay.
        /// </summary>
        private readonly Trail[] _trails =
        {
            new Trail(), new Trail(),
            new Trail(), new Trail(),
            new Trail(), new Trail()
        };

        /// <summary>
        /// A trail's length along its centre line as last drawn — zero when its aircraft drew none.
        /// </summary>
        public float DrawnLength(int trail) => _drawnLength[Mathf.Clamp(trail, 0, 5)];
        private readonly float[] _drawnLength = new float[6];

        /// <summary>
        /// The fill colour each drawn trail currently has at its head.
        /// </summary>
        public Color HeadColour(int trail) => _headColour[Mathf.Clamp(trail, 0, 5)];
        private readonly Color[] _headColour = new Color[6];
        public const float MaxSeconds = 10f;

        /// <summary>A sample is recorded every this many simulation steps.</summary>
        private const int StepsPerSample = 4;

        /// <summary>Samples kept per trail.</summary>
        private const int Capacity = 258;

        /// <summary>Half the width of the fill strip at the head, in pixels.</summary>
        private const float HalfWidthPixels = 1.25f;

        /// <summary>Floor for half the width, so a far trail does not vanish.</summary>
        private const float MinHalfWidth = 0.03f;

        /// <summary>A jump between samples wider than this is a reset, not a manoeuvre.</summary>
        private const float BreakDistance = 40f;

        /// <summary>
        /// Edge quads are this much wider than the fill, giving a thin outline in a darker colour.
        /// </summary>
        private const float EdgeWidth = 2.3f;

        /// <summary>
        /// Half the band of the upright component over which the colour blends between inverted and upright.
        /// </summary>
        private const float RollBlend = 0.2f;

        private const int TrailCount = 6;

        private readonly List<Vector3> _verts = new List<Vector3>(2048);
        private readonly List<Color> _cols = new List<Color>(2048);
        private readonly List<Vector2> _uvs = new List<Vector2>(2048);
        private readonly List<int> _tris = new List<int>(6144);

        private sealed class Trail
        {
            public readonly Vector3[] pos = new Vector3[Capacity];
            public readonly float[] time = new float[Capacity];
            public readonly float[] upright = new float[Capacity];
            public int head, count;
            public void Clear() { head = 0; count = 0; }
            public void Add(Vector3 p, float t, float up)
            {
                pos[head] = p; time[head] = t; upright[head] = up;
                head = (head + 1) % Capacity;
                // Once full, count stays at Capacity and head overwrites the oldest slot, so a
                // trail never holds more than 258 samples.
                if (count < Capacity) count++;
            }
            // index 0 is the newest
            public int Index(int i) => ((head - 1 - i) % Capacity + Capacity) % Capacity;
        }

        private DuelSim _sim;
        private int _stepCounter;
        private GameFlow _flow;
        private Mesh _mesh;

        // Fill = attitude: one colour when the aircraft is upright, another when inverted, with a short
        // blend through roll between the two. Read from the trail's own sample, so a past point keeps
        // the colour of the attitude it was flown at. The edge is a constant dark outline.
        private static readonly Color PlayerColour = new Color(1.0f, 0.97f, 0.9f, 0.62f);
        private static readonly Color PlayerInverted = new Color(0.08f, 0.45f, 1.0f, 0.95f);
        private static readonly Color EnemyColour = new Color(1.0f, 0.74f, 0.5f, 0.6f);
        private static readonly Color EnemyInverted = new Color(0.72f, 0.28f, 1.0f, 0.92f);
        private static readonly Color EdgeColour = new Color(0.03f, 0.03f, 0.04f, 0.3f);

        private static Color AttitudeColour(Color upright, Color inverted, float up)
        {
            // up ∈ [-0.2, 0.2] is the blend band; outside it the colour is constant
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-RollBlend, RollBlend, up));
            return Color.Lerp(inverted, upright, blend);
        }

        private void Awake()
        {
            _mesh = new Mesh { name = "Flight traces" };
            // The mesh is rebuilt every frame, so it is marked dynamic.
            _mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = _mesh;
            gameObject.layer = 1;
        }

        private void Start()
        {
            _flow = GameFlow.Instance;
            // If GameFlow has no instance at Start, the component never subscribes and never
            // records.
            if (_flow != null) _flow.Stepped += OnStepped;
        }

        private void OnDestroy()
        {
            // This unsubscribes so the flow does not call into a destroyed component.
            if (_flow != null) _flow.Stepped -= OnStepped;
            if (_mesh != null) Destroy(_mesh);
        }

        // wingtip offsets as fractions of span, wing gap and length
        private static Vector3 TipLocal(AircraftSpec spec, float side)
        {
            return new Vector3(side * 0.485f * spec.spanM,
                               0.7f * spec.wingGapM,
                               -0.02f * spec.lengthM);
        }

        private void OnStepped()
        {
            DuelSim s = _flow.Sim;
            // A new or removed simulation discards every trail and restarts the step count, so
            // samples from another duel are never drawn.
            if (!ReferenceEquals(s, _sim))
            {
                _sim = s; _stepCounter = 0;
                foreach (Trail t in _trails) t.Clear();
            }
            // The counter is pre-incremented, so after a reset the first sample lands on the
            // fourth step.
            if (s == null || (++_stepCounter % StepsPerSample) != 0) return;

            Record(0, s.player, s.time);
            Record(2, s.enemy, s.time);
            if (s.enemy2 != null) Record(4, s.enemy2, s.time);
        }

        private void Record(int first, Aircraft a, float time)
        {
            // an aircraft on the ground records nothing, so its trail fades out
            if (a.onGround) return;
            for (int side = 0; side < 2; side++)
            {
                Vector3 l = TipLocal(a.spec, side == 0 ? -1f : 1f);
                Vec3 w = a.pos + a.rot.Rotate(new Vec3(l.x, l.y, l.z));
                // The world up vector's y of the aircraft's up axis is stored as the upright
                // value: 1 level, -1 inverted.
                _trails[first + side].Add(new Vector3(w.x, w.y, w.z), time, a.Up.y);
            }
        }

        private void LateUpdate()
        {
            _verts.Clear(); _cols.Clear(); _uvs.Clear(); _tris.Clear();
            for (int i = 0; i < TrailCount; i++) { _drawnLength[i] = 0f; _headColour[i] = Color.clear; }

            // the trail length comes from the settings, read every frame
            float seconds = Mathf.Clamp(GameSettings.Current.traceSeconds, 0f, MaxSeconds);
            // Drawing requires the sim the trails were recorded from. Otherwise the mesh is left
            // empty for this frame.
            if (_flow != null && _flow.Sim != null && ReferenceEquals(_flow.Sim, _sim)
                && rig != null && seconds > 0.05f)
            {
                // the present on the drawn clock, interpolated between fixed steps
                float now = _sim.time - (1f - _flow.StepAlpha) * Time.fixedDeltaTime;
                bool enemyDrawn = _flow.enemyView.gameObject.activeSelf;
                bool enemy2Drawn = _sim.enemy2 != null && _flow.enemy2View != null
                                   && _flow.enemy2View.gameObject.activeSelf;

                // edges first, then fills, so the outline quads sit behind the fill quads everywhere
                Draw(0, _flow.playerView, _sim.player, now, seconds, EdgeColour, EdgeColour, edge: true);
                if (enemyDrawn) Draw(2, _flow.enemyView, _sim.enemy, now, seconds, EdgeColour, EdgeColour, edge: true);
                if (enemy2Drawn) Draw(4, _flow.enemy2View, _sim.enemy2, now, seconds, EdgeColour, EdgeColour, edge: true);

                Draw(0, _flow.playerView, _sim.player, now, seconds, PlayerColour, PlayerInverted, edge: false);
                if (enemyDrawn) Draw(2, _flow.enemyView, _sim.enemy, now, seconds, EnemyColour, EnemyInverted, edge: false);
                if (enemy2Drawn) Draw(4, _flow.enemy2View, _sim.enemy2, now, seconds, EnemyColour, EnemyInverted, edge: false);
            }

            // The mesh is cleared every frame, so an empty frame draws nothing rather than the
            // previous strips.
            _mesh.Clear();
            if (_verts.Count > 0)
            {
                _mesh.SetVertices(_verts);
                _mesh.SetColors(_cols);
                _mesh.SetUVs(0, _uvs);
                _mesh.SetTriangles(_tris, 0);
                // the quads can reach across the whole field, so the bounds are large
                _mesh.bounds = new Bounds(Vector3.zero, new Vector3(30000f, 10000f, 30000f));
            }
        }

        private void Draw(int first, AircraftView view, Aircraft a, float now, float seconds,
                          Color upright, Color inverted, bool edge)
        {
            // drawn only when the view shows this aircraft
            if (view == null || view.Aircraft != a) return;

            Vector3 eye = rig.CameraPosition;

            // one strip per wingtip
            for (int side = 0; side < 2; side++)
            {
            Trail tr = _trails[first + side];
            if (tr.count == 0) continue;

            // The head follows the rendered view instead of the last sample, so the ribbon stays
            // attached between fixed steps.
            Vector3 here = view.transform.TransformPoint(TipLocal(a.spec, side == 0 ? -1f : 1f));
            float hereAge = 0f, length = 0f;
            float hereUp = view.transform.up.y;
            if (a.onGround)
            {
                // an aircraft on the ground no longer records, so the head is its last sample
                int last = tr.Index(0);
                here = tr.pos[last];
                hereAge = Mathf.Max(0f, now - tr.time[last]);
                hereUp = tr.upright[last];
                // Once the last sample of a grounded aircraft is older than the trail length, the
                // strip is dropped.
                if (hereAge >= seconds) continue;
            }
            // The head colour is recorded only on the fill pass, so the edge pass cannot overwrite
            // it with the outline colour.
            if (!edge) _headColour[first + side] = AttitudeColour(upright, inverted, hereUp);

            // walk the samples from newest to oldest; the head starts at the drawn wingtip
            int prev = -1;
            // This runs one pass beyond count. The extra pass is a stub that closes the strip at
            // the last point reached.
            for (int si = 0; si <= tr.count; si++)
            {
                bool stub = si == tr.count;

                Vector3 p = here;
                float t = hereAge, up = hereUp;
                if (!stub)
                {
                    int ri = tr.Index(si);
                    p = tr.pos[ri]; t = now - tr.time[ri]; up = tr.upright[ri];
                    // Samples recorded after the drawn moment would sit ahead of the wingtip, so
                    // they are skipped instead of folding the strip back.
                    if (t < hereAge) continue; // written after the frame was drawn

                    // a gap wider than the break distance is a teleport, not a manoeuvre — end the strip
                    if ((p - here).sqrMagnitude > BreakDistance * BreakDistance) stub = true;
                }

                bool past = !stub && t > seconds;

                // tangent from the local chord; a degenerate chord inherits the last quad's direction
                Vector3 dir = (!stub && (p - here).sqrMagnitude >= 1e-6f)
                    ? (here - p)
                    : (prev >= 0 ? here - _verts[prev] : Vector3.forward);
                Vector3 cross = Vector3.Cross(dir, eye - here);
                if (cross.sqrMagnitude < 1e-8f)
                {
                    cross = Vector3.Cross(dir, Vector3.up); // looking straight up the line
                }
                // edge quads are EdgeWidth times wider than the fill; the width narrows with age
                float halfWidth = Mathf.Max(MinHalfWidth, rig.MetresPerPixel(here) * HalfWidthPixels)
                                  * (0.45f + 0.55f * (1f - Mathf.Clamp01(hereAge / seconds)))
                                  * (edge ? EdgeWidth : 1f);
                cross = cross.normalized * halfWidth;

                Color baseCol = AttitudeColour(upright, inverted, hereUp);
                Color c = baseCol;
                // Alpha scales by (1 - a) * sqrt(1 - a) with a = age / seconds. At a = 0.5 that is
                // 0.5 * 0.707 ≈ 0.35, and it reaches 0 at the trail's end.
                c.a *= (1f - Mathf.Clamp01(hereAge / seconds)) * Mathf.Sqrt(1f - Mathf.Clamp01(hereAge / seconds));

                int b = _verts.Count;
                _verts.Add(here - cross); _verts.Add(here + cross);
                _cols.Add(c); _cols.Add(c);
                _uvs.Add(Vector2.zero); _uvs.Add(Vector2.zero);
                if (prev >= 0)
                {
                    Quad(prev, b);
                    // Length is taken from the midpoint of the previous vertex pair to here, which
                    // is the centre line between the two outset edges.
                    length += Vector3.Distance(_verts[prev] + (_verts[prev + 1] - _verts[prev]) * 0.5f, here);
                }
                prev = b;

                if (stub) break;
                if (past)
                {
                    // the sample is older than the trail: bridge to the point where the age reaches
                    // `seconds`, half as wide and fading to nothing there
                    float u = Mathf.InverseLerp(hereAge, t, seconds);
                    Vector3 bridge = Vector3.Lerp(here, p, u);
                    Vector3 bn = Vector3.Cross(here - p, eye - bridge);
                    // A bridge chord pointing straight at the eye has no usable cross product, so
                    // it reuses the last half-width offset, halved.
                    bn = bn.sqrMagnitude > 1e-8f ? bn.normalized * (halfWidth * 0.5f) : cross * 0.5f;
                    Color bc = baseCol; bc.a = 0f;
                    int bb = _verts.Count;
                    _verts.Add(bridge - bn); _verts.Add(bridge + bn);
                    _cols.Add(bc); _cols.Add(bc);
                    _uvs.Add(Vector2.zero); _uvs.Add(Vector2.zero);
                    Quad(b, bb);
                    length += Vector3.Distance(here, bridge);
                    break;
                }
                here = p; hereAge = t; hereUp = up;
            }
            // the drawn length runs along the strip's centre line
            if (!edge) _drawnLength[first + side] = length;
            }
        }

        /// <summary>
        /// a and b are each the first of a left/right pair at consecutive positions. Each pair must
        /// be added as (here - cross, here + cross).
        /// </summary>
        private void Quad(int a, int b)
        {
            // two triangles joining consecutive vertex pairs
            _tris.Add(a); _tris.Add(a + 1); _tris.Add(b + 1);
            _tris.Add(a); _tris.Add(b + 1); _tris.Add(b);
        }
    }
}
