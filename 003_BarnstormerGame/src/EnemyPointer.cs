/*
 * Draws an on-screen arrow from a point above the pilot's seat toward the duel target, or toward
 * the guide point in a career sortie, and exposes where it points and whether an enemy sits on the
 * tail. Each LateUpdate empties the geometry and resets Visible, Guiding and TailThreat. It then
 * either leaves the mesh empty or computes direction, length and colour and emits two passes
 * through Build: a thicker dark outline, then the shaded body. Build emits cone and cylinder
 * triangles through Tri, which culls them against the camera position _cam and shades them with
 * _light. Both fields are set in LateUpdate before Build runs.
 */
using System.Collections.Generic;
using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    // A solid arrow with a black outline, pointing from the pilot's seat to the target (or the guide point).
    [DefaultExecutionOrder(-30)]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class EnemyPointer : MonoBehaviour
    {
        /// <summary>
        /// Supplies the camera position, forward and field of view used for sizing and culling;
        /// while it is null no arrow is drawn.
        /// </summary>
        public DuelCameraRig rig;

        private const float intensity = 1.25f;
        /// <summary>
        /// Arrow length is this fraction of the view height at the seat's depth, clamped between
        /// minLength and maxLength.
        /// </summary>
        private const float screenFraction = 0.085f;
        private const float minLength = 2.8f;
        private const float maxLength = 12f;
        /// <summary>
        /// Between alignedDeg and nearlyDeg off the nose, the colour fades from onColour to
        /// offColour (or to guideColour when guiding).
        /// </summary>
        private const float alignedDeg = 5f;
        private const float nearlyDeg = 20f;
        /// <summary>
        /// The off-nose angle at which tail threat starts to rise (100°) and reaches full strength
        /// (130°).
        /// </summary>
        private const float behindFromDeg = 100f;
        private const float behindFullDeg = 130f;
        /// <summary>
        /// The heading difference at which tail threat is full (35° or less) and at which it is
        /// zero (60° or more).
        /// </summary>
        private const float sameWayDeg = 35f;
        private const float otherWayDeg = 60f;

        public bool Visible { get; private set; }
        public float OffNoseDeg { get; private set; }
        public bool Aligned => Visible && OffNoseDeg <= alignedDeg;
        public bool Guiding { get; private set; }
        public bool EnemyOnTail { get => Visible && TailThreat > 0.5f; }
        public float TailThreat { get; private set; }
        private static readonly Color offColour = new Color(0.96f, 0.97f, 1f);
        private static readonly Color onColour = new Color(0.25f, 1f, 0.32f);
        private static readonly Color tailColour = new Color(1f, 0.05f, 0.03f);
        private static readonly Color edgeColour = new Color(0.04f, 0.03f, 0.03f);
        private static readonly Color guideColour = new Color(1f, 0.74f, 0.3f);
        public Color BodyColour { get; private set; }
        public Vector3 Root { get; private set; }
        /// <summary>
        /// Only Visible, Guiding and TailThreat are reset each frame; Root, Direction, Length,
        /// OffNoseDeg and BodyColour keep the last drawn arrow's values.
        /// </summary>
        public Vector3 Direction { get; private set; } = Vector3.forward;
        public float Length { get; private set; }

        private Mesh _mesh;
        /// <summary>
        /// Reused every frame. One pass emits at most 6×3 + 12×2 = 42 triangles, or 126 vertices,
        /// so the two passes stay under the 512 reserved.
        /// </summary>
        private readonly List<Vector3> _verts = new List<Vector3>(512);
        private readonly List<Color> _cols = new List<Color>(512);
        private readonly List<Vector2> _uvs = new List<Vector2>(512);
        private readonly List<int> _tris = new List<int>(512);
        private Vector3 _cam;
        private Vector3 _light;

        private void Awake()
        {
            _mesh = new Mesh { name = "Enemy pointer" };
            // The mesh is rewritten every frame.
            _mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = _mesh;
            gameObject.layer = 1;
        }

        private void LateUpdate()
        {
            _verts.Clear(); _cols.Clear(); _uvs.Clear(); _tris.Clear();
            Visible = false;
            TailThreat = 0f;
            Guiding = false;
            var gf = GameFlow.Instance;
            // The arrow's setting is offered, and read, in test mode only.
            if (gf == null || gf.Sim is null || rig == null || (TestMode.Active && !GameSettings.Current.enemyPointer)
                || !gf.CuesShown || gf.SideView) { _mesh.Clear(); return; }
            bool inDuel = gf.State == FlowState.Duel || gf.State == FlowState.DuelIntro;
            if (inDuel)
            {
                var sim = gf.Sim;
                var player = gf.playerView;
                var target = gf.Target;
                var tv = gf.TargetView;
                bool alive = target != null && tv != null && tv.gameObject.activeSelf
                             && !target.destroyed && !target.onGround && gf.TargetVisible;
                // A guide arrow replaces the target arrow only when no live target is shown, in
                // the Duel state proper (not the intro), during a career sortie, with the player
                // airborne.
                bool guide = !alive && gf.CareerSortie && gf.State == FlowState.Duel && sim.player.Airborne;
                if ((alive || guide) && !sim.player.destroyed && player.Asset != null)
                {
                    // The root sits 0.55 units above the seat in the aircraft's local frame, so it
                    // turns with the aircraft.
                    var seat = player.transform.TransformPoint(player.Asset.pilotSeat + new Vector3(0f, 0.55f, 0f));
                    Vector3 targetPos;
                    if (alive)
                        targetPos = tv.Position;
                    else
                    {
                        var gp = gf.GuidePoint;
                        // The guide point's own height is used only when it lies more than 200
                        // above the terrain. Otherwise the seat's height is used and the arrow
                        // stays level. Example: terrain 50, guide y 230 is below 250, so seat.y is
                        // used.
                        targetPos = new Vector3(gp.x, gp.y > 200f + sim.terrain.HeightAt(gp.x, gp.z) ? gp.y : seat.y, gp.z);
                    }
                    var toTarget = targetPos - seat;
                    float dist = toTarget.magnitude;
                    // Close targets get no arrow: the target must be more than 12 away, and a
                    // guide point more than 350.
                    if (dist > (guide ? 350f : maxLength))
                    {
                        var dir = toTarget / dist;
                        _cam = rig.CameraPosition;
                        // The seat's depth along the camera's forward axis, floored at 1 so a seat
                        // beside or behind the camera still gives a usable size.
                        float eyeDist = Mathf.Max(1f, Vector3.Dot(seat - _cam, rig.Forward));
                        // The value is 2·depth·tan(fov/2), the full view height at that depth.
                        float halfHeight = 2f * eyeDist * Mathf.Tan(0.5f * rig.CurrentFov * Mathf.Deg2Rad);
                        // Example: depth 60 and fov 60° give 69.3 × 0.085 ≈ 5.9. Depth 10 gives
                        // 0.98, which clamps up to 2.8. The 0.6·dist cap keeps the tip short of
                        // the target.
                        float length = Mathf.Min(Mathf.Clamp(screenFraction * halfHeight, minLength, maxLength), 0.6f * dist);
                        OffNoseDeg = Vector3.Angle(player.transform.forward, dir);
                        Root = seat;
                        Direction = dir;
                        Length = length;
                        Visible = true;
                        Guiding = guide;
                        if (guide)
                            BodyColour = Color.Lerp(onColour, guideColour, Mathf.InverseLerp(alignedDeg, nearlyDeg, OffNoseDeg));
                        else
                        {
                            // The arrow turns red when the target is behind and flying our way: an enemy on the tail.
                            float towards = Vector3.Angle(player.transform.forward, tv.transform.forward);
                            // Example: off-nose 115° gives 0.5; heading difference 40° gives
                            // (40−60)/(35−60) = 0.8; threat = 0.4.
                            TailThreat = Mathf.InverseLerp(behindFromDeg, behindFullDeg, OffNoseDeg)
                                         * Mathf.InverseLerp(otherWayDeg, sameWayDeg, towards);
                            BodyColour = Color.Lerp(Color.Lerp(onColour, offColour, Mathf.InverseLerp(alignedDeg, nearlyDeg, OffNoseDeg)), tailColour, TailThreat);
                        }
                        // Multiplying a Color by a float also scales alpha, which Tri resets to 1.
                        // The back colour darkens the flat end caps.
                        var body = BodyColour * intensity;
                        var back = BodyColour * 0.2f;
                        // The light mixes straight up with the direction toward the camera, so
                        // faces turned to the viewer are lit.
                        _light = (Vector3.up * 0.7f + (_cam - seat).normalized * 0.5f).normalized;
                        // The outline pass is emitted first, so the body pass's triangles follow
                        // it in the index list.
                        Build(seat, dir, length, 1.55f, edgeColour, edgeColour, false);
                        Build(seat, dir, length, 1f, body, back, true);
                    }
                }
            }

            // Cleared even when nothing is drawn, so a hidden arrow leaves no stale geometry.
            _mesh.Clear();
            if (_verts.Count == 0) return;
            _mesh.SetVertices(_verts); _mesh.SetColors(_cols); _mesh.SetUVs(0, _uvs); _mesh.SetTriangles(_tris, 0);
            // The bounds are a fixed large box about the local origin, not fitted to the vertices,
            // so bounds-based culling does not hide the arrow as it moves within that box.
            _mesh.bounds = new Bounds(Vector3.zero, new Vector3(30000f, 10000f, 30000f));
        }

        // One arrow along d, from seat to the tip. A fat above 1 thickens it, for the outline.
        private void Build(Vector3 seat, Vector3 d, float length, float fat, Color body, Color back, bool shaded)
        {
            // Picks up or right as a helper axis, avoiding a near-zero cross product when d is
            // almost vertical. u and v then form the ring basis around d.
            var u = Vector3.Cross(d, Mathf.Abs(d.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            var v = Vector3.Cross(d, u);
            // Example: length 2.8 at fat 1 gives head 1.008, shaft radius 0.09 and head radius
            // 0.29. At fat 1.55 they become 0.139 and 0.375.
            float headLength = 0.36f * length;
            float shaftRadius = 0.032f * length * fat;
            float headRadius = 0.105f * length * (0.5f + 0.5f * fat);
            // The shaft starts a little past the seat: at most 0.7, or 20% of the length.
            float offset = Mathf.Min(0.7f, 0.2f * length);
            var a = seat + d * offset;
            var b = seat + d * (length - headLength);
            // For the outline (fat > 1), the tip is pushed forward and the head base pulled back,
            // so the dark shell shows around the body's head.
            var tip = seat + d * (length + (fat - 1f) * 0.25f * headLength);
            if (fat > 1f) b -= d * (0.06f * headLength);
            // Decides whether the shaft or the head is emitted first, depending on whether the
            // arrow points toward the camera.
            bool toCam = Vector3.Dot(d, _cam - seat) > 0f;

            {
                // Unit vector at step i of n around d in the u–v plane.
                Vector3 ring(int i, int n)
                {
                    float angle = i * Mathf.PI * 2f / n;
                    return u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
                }
                void Shaft()
                {
                    for (int i = 0; i < 6; i++)
                    {
                        var n0 = ring(i, 6) * shaftRadius; var n1 = ring(i + 1, 6) * shaftRadius;
                        var side = n0 + n1;
                        Tri(a + n0, a + n1, b + n1, side, body, shaded);
                        Tri(a + n0, b + n1, b + n0, side, body, shaded);
                        // Back cap at a, as a fan facing −d, drawn unshaded in the back colour.
                        Tri(a, a + n1, a + n0, -d, back, false);
                    }
                }
                void Head()
                {
                    for (int i = 0; i < 12; i++)
                    {
                        var n0 = ring(i, 12) * headRadius; var n1 = ring(i + 1, 12) * headRadius;
                        // The cone face's outward vector combines the radial direction with an
                        // axial part, approximating the slanted surface normal.
                        Tri(b + n0, b + n1, tip, (n0 + n1) * headLength + d * (2f * headRadius * headRadius), body, shaded);
                        Tri(b, b + n1, b + n0, -d, back, false);
                    }
                }
                if (toCam) { Shaft(); Head(); }
                else { Head(); Shaft(); }
            }
        }

        /// <summary>
        /// Each triangle gets its own three vertices, so colour is flat per face.
        /// </summary>
        private void Tri(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 outward, Color colour, bool shaded)
        {
            var n = Vector3.Cross(p1 - p0, p2 - p0);
            // Swaps the winding so the normal points along the outward hint, whatever order the
            // corners arrived in.
            if (Vector3.Dot(n, outward) < 0f) { (p1, p2) = (p2, p1); n = -n; }
            // Drops triangles facing away from the camera or seen edge-on.
            if (Vector3.Dot(n, _cam - p0) <= 0f) return;
            // Shading scales colour between 0.68 and 1 with the cosine to the light.
            if (shaded) colour *= 0.68f + 0.32f * Mathf.Clamp01(Vector3.Dot(n.normalized, _light));
            colour.a = 1f;
            int start = _verts.Count;
            _verts.Add(p0); _verts.Add(p1); _verts.Add(p2);
            _cols.Add(colour); _cols.Add(colour); _cols.Add(colour);
            // UV channel 0 is filled with zeros so every vertex has a value.
            _uvs.Add(Vector2.zero); _uvs.Add(Vector2.zero); _uvs.Add(Vector2.zero);
            _tris.Add(start); _tris.Add(start + 1); _tris.Add(start + 2);
        }
    }
}
