using System.Collections.Generic;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// Muzzle streaks: every gun round in flight is drawn as a short stretch along its
    /// travel vector, screen-aligned and bright, so even ball rounds carry a soft
    /// warm glow a few metres long. One UV-ribboned mesh, rebuilt in LateUpdate from the
    /// sim's projectile list (view interpolation factor taken from StepAlpha).
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class TracerSystem : MonoBehaviour
    {
        public DuelCameraRig rig;
        public Color playerTracer = new Color(1f, 0.78f, 0.36f, 1f);
        public Color enemyTracer  = new Color(0.72f, 1f, 0.55f, 1f);
        public float tracerIntensity = 9f;
        public float ballIntensity   = 0.9f;
        /// <summary>How long the streak is — how many seconds of travel it trails behind the round (ball rounds 0.55 of that).</summary>
        public float streakSeconds = 0.022f;

        Mesh _mesh;
        readonly List<Vector3> _verts = new List<Vector3>(1024);
        readonly List<Color> _cols = new List<Color>(1024);
        readonly List<Vector2> _uvs = new List<Vector2>(1024);
        readonly List<int> _tris = new List<int>(1536);

        void Awake()
        {
            _mesh = new Mesh { name = "Tracers" };
            _mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }

        void LateUpdate()
        {
            var flow = GameFlow.Instance;
            _verts.Clear(); _cols.Clear(); _uvs.Clear(); _tris.Clear();
            if (flow != null && flow.Sim != null && rig != null)
            {
                var list = flow.Sim.projectiles;
                // StepAlpha is how far render time sits between fixed steps; positions are pulled
                // back by the part not yet stepped so streaks line up with interpolated aircraft.
                float lag = (1f - flow.StepAlpha) * Time.fixedDeltaTime;   // time not yet stepped, backed off along the velocity
                var camPos = rig.CameraPosition;
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i];
                    var vel = AircraftView.ToUnity(p.vel);
                    var pos = AircraftView.ToUnity(p.pos) - vel * lag;
                    float len = vel.magnitude;
                    // Rounds slower than 1 m/s are skipped, which also guards the divide below.
                    if (len < 1f) continue;
                    Vector3 dir = vel / len;
                    var tail = pos - dir * (len * streakSeconds * (p.tracer ? 1f : 0.55f));
                    // At least 0.04 m wide, otherwise about 1.5 pixels for tracers and 0.8 for
                    // ball rounds, so distant rounds stay visible.
                    float halfW = Mathf.Max(0.04f, rig.MetresPerPixel(pos) * (p.tracer ? 1.5f : 0.8f));
                    Vector3 side = Vector3.Cross(dir, camPos - pos);
                    // With the camera on the travel line the cross product vanishes, so world up
                    // gives the width instead.
                    if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(dir, Vector3.up);
                    side = side.normalized * halfW;
                    var c = (p.ownerId == 0 ? playerTracer : enemyTracer) * (p.tracer ? tracerIntensity : ballIntensity);
                    c.a = 1f;   // bloom key reads alpha — full streaks, fading tail only
                    var fade = c; fade.a = 0f;
                    int b = _verts.Count;
                    _verts.Add(tail - side); _verts.Add(tail + side); _verts.Add(pos + side); _verts.Add(pos - side);
                    _cols.Add(fade); _cols.Add(fade); _cols.Add(c); _cols.Add(c);
                    _uvs.Add(new Vector2(0, 0)); _uvs.Add(new Vector2(0, 1));
                    _uvs.Add(new Vector2(1, 1)); _uvs.Add(new Vector2(1, 0));
                    _tris.Add(b); _tris.Add(b + 1); _tris.Add(b + 2);
                    _tris.Add(b); _tris.Add(b + 2); _tris.Add(b + 3);
                }
            }
            _mesh.Clear();
            if (_verts.Count > 0)
            {
                _mesh.SetVertices(_verts); _mesh.SetColors(_cols); _mesh.SetUVs(0, _uvs); _mesh.SetTriangles(_tris, 0);
                // Fixed large bounds keep the mesh from being culled, since vertices are in world
                // space and span the arena.
                _mesh.bounds = new Bounds(Vector3.zero, new Vector3(30000, 10000, 30000));
            }
        }
    }
}
