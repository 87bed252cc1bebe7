/*
 * Builds a windsock from procedural meshes and animates it each frame from the current wind. Awake
 * derives a phase from the sock's position and calls Build once, which makes the mast, a swivel
 * carrying the hoop frame, and a dynamic sleeve mesh whose positions live in _verts. Each
 * LateUpdate reads the wind, eases Fill01 and the yaw toward their targets and turns the swivel.
 * Shape then rewrites _verts and the sleeve mesh is re-uploaded.
 */
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// The flying field's windsock, built in code: a mast, a swivel that turns
    /// downwind, and a sleeve of rings that fills, straightens and flutters as the
    /// wind rises and sags under the mast in calm.
    ///
    /// It reads the same wind the aircraft is flying in; Mouth and Tip are the
    /// sleeve's world points.
    /// </summary>
    public sealed class Windsock : MonoBehaviour
    {
        /// <summary>
        /// mastHeight and mouthRadius are baked into the mast and frame meshes once in Build. Shape
        /// reads mouthRadius, tailRadius and length every frame, so changing them at runtime moves
        /// only the sleeve.
        /// </summary>
        [Tooltip("Metres: the mast's height, and the sleeve's length and its radius at the hoop and at the tail.")]
        public float mastHeight = 8.5f, length = 4.2f, mouthRadius = 0.46f, tailRadius = 0.17f;
        public Material mastMaterial, sockMaterial;

        // The hoop sits HoopOut metres along the swivel's own +Z.
        const int Rings = 12, Sides = 14;
        /// <summary>
        /// Shared by the frame's hoop, the sleeve's first ring centre and Mouth, so all three stay
        /// aligned.
        /// </summary>
        const float HoopOut = 0.6f;

        // When set, replaces the sim's wind.
        public static System.Nullable<Vector3> WindOverride;

        /// <summary>
        /// Eased inflation from 0 to 1. The target is 0 at or below CalmSpeed and 1 at or above
        /// FullSpeed of apparent wind.
        /// </summary>
        public float Fill01 { get; private set; }
        /// <summary>
        /// The swivel yaw wrapped into [0, 360), in degrees from +Z toward +X. It follows the
        /// heading of the wind vector plus the sock's own wander.
        /// </summary>
        public float StreamHeadingDeg { get; private set; }

        /// <summary>The sleeve's own ring, world space.</summary>
        public Vector3 Mouth => _swivel != null ? _swivel.TransformPoint(new Vector3(0, 0, HoopOut)) : transform.position;
        /// <summary>
        /// Shape leaves _tipLocal at the last ring's centre, in swivel space.
        /// </summary>
        public Vector3 Tip => _swivel != null ? _swivel.TransformPoint(_tipLocal) : transform.position;

        Transform _swivel;
        Mesh _sock, _mast, _frame;
        Vector3 _tipLocal;
        float _yaw, _yawVel;
        float _clock;
        float _phase;
        bool _started;

        void Awake()
        {
            // A per-sock offset taken from world position, so nearby socks flutter and wander out
            // of step. A sock at x 100, z 200 gets 1.3 + 1.4 = 2.7.
            _phase = Mathf.Repeat(transform.position.x * 0.013f + transform.position.z * 0.007f, 10f);
            Build();
        }

        void OnDestroy()
        {
            // The meshes are made at runtime and owned here, so they are destroyed along with the
            // component.
            if (_sock != null)
                Destroy(_sock);
            if (_mast != null) Destroy(_mast);
            if (_frame != null) Destroy(_frame);
        }

        // ------------------------------------------------------------------ build

        static void Tube(System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t,
            Vector3 a, Vector3 b, float ra, float rb, int sides)
        {
            var axis = (b - a).normalized;
            // The reference switches to right for near-vertical axes, where a cross with up would
            // be near zero.
            var n = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var m = Vector3.Cross(axis, n);
            int start = v.Count;
            // Runs sides + 1 times and repeats the first pair at 2π, so the last quad closes
            // without wrapping indices.
            for (int i = 0; i <= sides; i++)
            {
                float ang = i * Mathf.PI * 2f / sides;
                var dir = n * Mathf.Cos(ang) + m * Mathf.Sin(ang);
                v.Add(a + dir * ra);
                v.Add(b + dir * rb);
            }
            for (int i = 0; i < sides; i++)
            {
                // k and k + 1 are this step's a and b vertices, and k + 2 and k + 3 are the next
                // step's. That gives two triangles per side.
                int k = start + i * 2;
                t.Add(k);
                t.Add(k + 2);
                t.Add(k + 1);
                t.Add(k + 2);
                t.Add(k + 3);
                t.Add(k + 1);
            }
        }

        static Mesh Solid(string name, System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        GameObject Part(string name, Transform parent, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go;
        }

        void Build()
        {
            // Mast, with a tapered cap.
            var verts = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            Tube(verts, tris, Vector3.zero, new Vector3(0f, mastHeight, 0f), 0.085f, 0.05f, 10);
            Tube(verts, tris, new Vector3(0f, mastHeight, 0f), new Vector3(0f, mastHeight + 0.14f, 0f), 0.07f, 0.02f, 10);
            Part("Mast", transform, _mast = Solid("Windsock mast", verts, tris), mastMaterial);

            // Swivel: turns the frame and the sleeve downwind.
            var swivelGo = new GameObject("Swivel");
            swivelGo.transform.SetParent(transform, false);
            swivelGo.transform.localPosition = new Vector3(0f, mastHeight - 0.55f, 0f);
            _swivel = swivelGo.transform;

            verts = new System.Collections.Generic.List<Vector3>();
            tris = new System.Collections.Generic.List<int>();
            Tube(verts, tris, new Vector3(0f, -0.42f, 0f), new Vector3(0f, 0.42f, 0f), 0.075f, 0.075f, 10);
            // Arms run from the pivot tube to the top and bottom of the hoop, HoopOut along +Z.
            Tube(verts, tris, new Vector3(0f, 0.36f, 0f), new Vector3(0f, mouthRadius, HoopOut), 0.016f, 0.016f, 6);
            Tube(verts, tris, new Vector3(0f, -0.36f, 0f), new Vector3(0f, -mouthRadius, HoopOut), 0.016f, 0.016f, 6);
            for (int i = 0; i < 20; i++)
            {
                float a0 = i * Mathf.PI * 2f / 20;
                float a1 = (i + 1) * Mathf.PI * 2f / 20;
                Tube(verts, tris,
                    new Vector3(Mathf.Cos(a0) * mouthRadius, Mathf.Sin(a0) * mouthRadius, HoopOut),
                    new Vector3(Mathf.Cos(a1) * mouthRadius, Mathf.Sin(a1) * mouthRadius, HoopOut),
                    0.020f, 0.020f, 6);
            }
            Part("Frame", _swivel, _frame = Solid("Windsock frame", verts, tris), mastMaterial);

            // Sleeve: two surfaces (outer, then the inner skin) sharing the ring grid.
            _sock = new Mesh { name = "Windsock sleeve" };
            _sock.MarkDynamic();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var stris = new System.Collections.Generic.List<int>();
            for (int surface = 0; surface < 2; surface++)
            {
                // Each surface owns Rings × (Sides + 1) = 180 vertices. The inner skin starts at
                // 180, the same offset Shape uses for its second write.
                int baseIndex = surface * Rings * (Sides + 1);
                for (int ring = 0; ring < Rings; ring++)
                {
                    for (int s = 0; s <= Sides; s++)
                    {
                        // Placeholders: Shape overwrites every position before the first upload.
                        _verts.Add(Vector3.zero);
                        uvs.Add(new Vector2(s / (float)Sides, ring / (float)(Rings - 1)));
                    }
                }
                for (int ring = 0; ring < Rings - 1; ring++)
                {
                    for (int s = 0; s < Sides; s++)
                    {
                        int a = baseIndex + ring * (Sides + 1) + s;
                        int b = a + Sides + 1;
                        if (surface == 0)
                        {
                            stris.Add(a); stris.Add(b); stris.Add(a + 1);
                            stris.Add(a + 1); stris.Add(b); stris.Add(b + 1);
                        }
                        else
                        {
                            // The inner skin uses reversed winding so its faces point inward, and
                            // the inside shows through the open mouth.
                            stris.Add(a); stris.Add(a + 1); stris.Add(b);
                            stris.Add(a + 1); stris.Add(b + 1); stris.Add(b);
                        }
                    }
                }
            }
            // Starts in the calm pose, fully drooped and still, until the first LateUpdate.
            Shape(0f, 0f);
            _sock.SetVertices(_verts);
            _sock.SetUVs(0, uvs);
            _sock.SetTriangles(stris, 0);
            _sock.RecalculateNormals();
            Part("Sleeve", _swivel, _sock, sockMaterial);
        }

        /// <summary>fill 1 inflates the ring and stands it out; flutter adds a wind's worth of chop.</summary>
        void Shape(float fill, float flutter)
        {
            // With the defaults, 4.2 m over 11 gaps gives about 0.38 m between ring centres.
            float ringLength = length / (Rings - 1);
            // flap is 1 when empty and 0 when full; fill 0.5 gives about 0.44.
            float flap = Mathf.Pow(1f - fill, 1.2f);
            float curlSpeed = Mathf.Lerp(2.5f, 13f, fill);
            var centre = new Vector3(0f, 0f, HoopOut);
            for (int ring = 0; ring < Rings; ring++)
            {
                float f = ring / (float)(Rings - 1);
                // Downward pitch in degrees. The slack bend builds over the first 42% of the
                // sleeve (f × 2.4 reaches 1 at f ≈ 0.42), up to 86° times flap, plus up to 5° of
                // sag at full fill. At fill 0 the tail hangs 86° down.
                float droop = 86f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f * 2.4f)) * flap + 5f * f * fill;
                float swing = Mathf.Sin(_clock * curlSpeed - ring * 0.95f + _phase) * (1.5f + 9f * f) * flutter;
                float lead = Mathf.Sin(_clock * curlSpeed * 0.63f - ring * 0.7f + 1.7f * _phase) * (1f + 7f * f) * flutter;
                // Ring 0 points straight along +Z so the mouth stays square to the hoop.
                float down = ring == 0 ? 0f : (droop + swing) * Mathf.Deg2Rad;
                float side = ring == 0 ? 0f : lead * Mathf.Deg2Rad;
                // The step to the next ring centre, pitched by down and yawed by side. Rings are
                // chained by adding it to centre.
                var forward = new Vector3(Mathf.Sin(side) * Mathf.Cos(down), -Mathf.Sin(down), Mathf.Cos(side) * Mathf.Cos(down));
                var u = Vector3.Cross(Vector3.up, forward);
                u = u.sqrMagnitude < 1e-5f ? Vector3.right : u.normalized;
                var v = Vector3.Cross(forward, u);
                float radius = Mathf.Lerp(mouthRadius, tailRadius, f);
                // Past a third of the length, an empty sleeve flattens to 0.2 of its height.
                // Filling restores it: at the tail, fill 0 gives 0.2 and fill 1 gives 1.
                float squash = Mathf.Lerp(Mathf.Lerp(1f, 0.2f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f * 3f))), 1f, Mathf.Pow(fill, 0.7f));
                for (int s = 0; s <= Sides; s++)
                {
                    float ang = s * Mathf.PI * 2f / Sides;
                    var p = centre + u * (Mathf.Cos(ang) * radius) + v * (Mathf.Sin(ang) * radius * squash);
                    int i = ring * (Sides + 1) + s;
                    _verts[i] = p;
                    // The inner skin gets the same position, so the two surfaces differ only in
                    // winding.
                    _verts[i + (Sides + 1) * Rings] = p;
                }
                _tipLocal = centre;
                centre += forward * ringLength;
            }
        }

        // ------------------------------------------------------------------ every frame

        /// <summary>
        /// The sim's horizontal wind this instant, the override when one is set, or a
        /// light default when there is no sim weather.
        /// </summary>
        static Vector3 Wind(out float gust)
        {
            gust = 0f;
            if (WindOverride is { } w)
                return w;
            var flow = GameFlow.Instance;
            // With no flow, no sim or no sim weather, the wind is a steady 3 along +X and there is
            // no gust.
            if (flow == null || flow.Sim is not { weather: { } cw })
                return new Vector3(3f, 0f, 0f);
            gust = cw.gust;
            return new Vector3(cw.wind.x, 0f, cw.wind.z);
        }

        void LateUpdate()
        {
            if (_swivel == null)
                return;
            float dt = Time.deltaTime;
            if (dt <= 0f && _started)
                return; // paused: hold the frame we had
            // On the very first frame dt is forced to 0, so fill and yaw snap to their targets
            // instead of easing in from zero.
            if (!_started)
                dt = 0f;
            _started = true;
            _clock += dt;

            var w = Wind(out float gust);
            w.y = 0f;
            float speed = w.magnitude;
            float veer = (Mathf.PerlinNoise(_clock * 0.31f + _phase, 0.4f) * 2f - 1f);
            // Example: speed 5, gust 2 and veer 0.5 give 5 + 0.5 × (0.6 + 2) = 6.3. The clamp
            // keeps a negative veer from producing negative wind.
            float apparent = Mathf.Max(0f, speed + veer * (0.12f * speed + gust));

            // Continuing the example, InverseLerp(0.8, 7.5, 6.3) ≈ 0.82, which smooths to about
            // 0.92.
            float targetFill = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CalmSpeed, FullSpeed, apparent));
            // The fill eases toward its target with a 0.8 s time constant.
            Fill01 = dt > 0f ? Mathf.Lerp(Fill01, targetFill, 1f - Mathf.Exp(-dt / 0.8f)) : targetFill;

            // Below 0.3 the yaw is left as it was, so a dead calm keeps the last heading.
            if (speed > 0.3f)
            {
                // The sock's own slow wander about the wind's heading, less as it fills.
                float lateral = (Mathf.PerlinNoise(0.7f, _clock * 0.23f + _phase) * 2f - 1f) * Mathf.Lerp(24f, 6f, Fill01);
                float aim = Mathf.Atan2(w.x, w.z) * Mathf.Rad2Deg + lateral;
                // Smoothing time shrinks from 2.4 s to 0.7 s as the sock fills, and turning is
                // capped at 90° per second.
                _yaw = dt > 0f
                    ? Mathf.SmoothDampAngle(_yaw, aim, ref _yawVel, Mathf.Lerp(2.4f, 0.7f, Fill01), 90f, dt)
                    : aim;
            }
            StreamHeadingDeg = Mathf.Repeat(_yaw, 360f);
            _swivel.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // Flutter is 0 when empty, 0.45 at fill 0.25 and 0.6 when full.
            Shape(Fill01, Mathf.Sqrt(Fill01) * Mathf.Lerp(1f, 0.6f, Fill01));
            // Only positions change. The UVs and triangles from Build stay valid because the
            // vertex count is fixed.
            _sock.SetVertices(_verts);
            _sock.RecalculateNormals();
        }
        public const float CalmSpeed = 0.8f;
        public const float FullSpeed = 7.5f;
        /// <summary>
        /// Holds both surfaces' 360 positions. It is filled in Build and rewritten by Shape.
        /// </summary>
        readonly System.Collections.Generic.List<Vector3> _verts = new System.Collections.Generic.List<Vector3>();
    }
}
