using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// One place where the country of the map is decided – where the running valley goes,
    /// how high the ground is, where the fields are. World building reads it to draw the
    /// country, and nothing else is hand-placed, so the terrain, the roads, the villages and
    /// the fields can only ever agree. Coordinates are along the running valley (metres
    /// along it, and metres off its middle across it); Unity wants east and north, which is
    /// what <see cref="At"/> gives back.
    /// </summary>
    public static class VosgesLayout
    {
        // --- the running valley ------------------------------------------------
        //
        // Along and across are the same ground turned by 45°: along runs to the north-east,
        // across to the south-east. sqrt(2)/2.
        const float K = 0.7071068f;
        /// <summary>
        /// Along and Across are their own inverse under At: At(Along(x,z), Across(x,z)) gives back
        /// (x, 0, z), because K*K*2 is 1.
        /// </summary>
        public static float Along(float x, float z) { return (x + z) * K; }
        public static float Across(float x, float z) { return (x - z) * K; }
        /// <summary>East and north for a point on the map's own ruler.</summary>
        public static Vector3 At(float along, float across)
        {
            return new Vector3((along + across) * K, 0f, (along - across) * K);
        }
        /// <summary>
        /// Eases from 0 at a to 1 at b, held flat outside; with a greater than b it runs the other
        /// way.
        /// </summary>
        static float S(float a, float b, float x) { return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, x)); }

        public static readonly Vector3 TerrainOrigin = new Vector3(-8000f, 0f, -5000f);
        public static readonly Vector3 TerrainSize = new Vector3(24000f, 1500f, 24000f);

        /// <summary>The middle of the valley floor, across, at a point along it. Smooth because
        /// the river, the road and the railway are all laid along it.</summary>
        public static float Axis(float u)
        {
            // Two sines of unlike periods keep the bends from repeating; the swing stays within
            // 760 m either side of the middle.
            return 560f * Mathf.Sin(u / 2700f + 0.5f) + 200f * Mathf.Sin(u / 1100f + 2f);
        }
        /// <summary>The level of the valley floor: rising gently along it, and climbing
        /// steeply at its far end.</summary>
        public static float FloorLevel(float u)
        {
            // At u = 0 the floor is 300 + 40 = 340 m; the 0.01 rise is held at zero below u =
            // -4000, and the climb adds its full 380 m past 9500.
            return 300f + 0.01f * Mathf.Max(0f, u + 4000f) + 380f * S(6200f, 9500f, u);
        }
        public static float FloorHalfWidth(float u)
        {
            // About 1350 m wide half at the near end, 450 m in the middle and 200 m past 6500
            // along.
            return 450f + 900f * (1f - S(-8000f, -3000f, u)) - 250f * S(3000f, 6500f, u);
        }
        public static float FloorEdge(float u, float sgn)
        {
            // sgn picks the side, 0 for the near side and 1 for the far, so the two edges wander
            // apart; the noise moves each by at most 130 m.
            return FloorHalfWidth(u) + 260f * (Fbm(u / 800f + 23f * sgn, 1.3f + sgn, 3) - 0.5f);
        }

        public const float SlopeRun = 1250f;
        /// <summary>
        /// Set 1.5 m above the floor at the lake's middle, so the basin carved in Natural lies
        /// below it.
        /// </summary>
        public static float LakeLevel { get { return FloorLevel(LakeAlong) + 1.5f; } }

        /// <summary>The lake, in the middle of the valley floor.</summary>
        public const float LakeAlong = 5200f, LakeHalfLength = 420f, LakeHalfWidth = 240f;
        public const float LinesAlong = -1200f;
        public const float VillageAlong = 1500f, CastleAlong = 1900f;
        public static Vector3 Lake { get { return At(LakeAlong, Axis(LakeAlong)); } }
        public static Vector3 Village { get { return At(VillageAlong, Axis(VillageAlong) - 200f); } }
        public static Vector3 Castle
        {
            // The castle stands 620 m out past the near floor edge, up on the slope rather than on
            // the floor.
            get { return At(CastleAlong, Axis(CastleAlong) - FloorEdge(CastleAlong, 0f) - 620f); }
        }
        /// <summary>The bearing from the castle toward the village, in degrees from 0 to 360.</summary>
        public static float CastleGateBearing
        {
            get
            {
                var d = Village - Castle;
                // Atan2(x, z) measures from north toward east, as a compass bearing does.
                float b = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                return b < 0f ? b + 360f : b;
            }
        }
        public static readonly Vector3[] CastleRoad = BuildCastleRoad();
        static Vector3[] BuildCastleRoad()
        {
            Vector3 c = Castle, v = Village;
            // Flattened so the road's bends lie level; the end points keep their own heights.
            var dir = new Vector3(v.x - c.x, 0f, v.z - c.z).normalized;     // across the floor
            var side = new Vector3(dir.z, 0f, -dir.x);
            // The road stops 58 m out from the castle's middle, just short of the 60 m levelled
            // top's rim, and 150 m short of the village.
            Vector3 start = c + dir * 58f, end = v - dir * 150f;
            return new[]
            {
                end,
                Vector3.Lerp(end, start, 0.42f) + side * 150f,
                Vector3.Lerp(end, start, 0.8f) - side * 85f,
                start
            };
        }
        public static float CastleRoadDistance(float x, float z)
        {
            float best = float.MaxValue;
            for (int i = 0; i + 1 < CastleRoad.Length; i++)
            {
                var a = CastleRoad[i]; var d = CastleRoad[i + 1] - a;
                // Each point is projected onto the segment and clamped to its ends; a segment of
                // zero length would divide by zero here, which SegmentDistance guards against.
                float t = Mathf.Clamp01(((x - a.x) * d.x + (z - a.z) * d.z) / (d.x * d.x + d.z * d.z));
                float dx = x - (a.x + d.x * t), dz = z - (a.z + d.z * t);
                best = Mathf.Min(best, Mathf.Sqrt(dx * dx + dz * dz));
            }
            return best;
        }

        // --- the sawmill and the river ------------------------------------------
        public const float RiverFrom = -9000f, RiverTo = 4820f;

        public static readonly Vector2 SawmillStore = new Vector2(-10f, 70f);
        /// <summary>
        /// Built from Sawmill, which reads the const SawmillAlong and no static field, so field
        /// order does not matter here.
        /// </summary>
        public static readonly Vector3[] SawmillTrack = BuildSawmillTrack();
        static Vector3[] BuildSawmillTrack()
        {
            // dir is along the valley and side is across it, toward the far side, matching the
            // turn used by At.
            Vector3 s = Sawmill, dir = new Vector3(K, 0f, K), side = new Vector3(K, 0f, -K);
            return new[] { s + side * 20f, s + side * 170f - dir * 150f, s + side * 320f - dir * 40f, s + side * 460f - dir * 170f };
        }
        static float SegmentDistance(float x, float z, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float den = dx * dx + dz * dz;
            // A segment shorter than about a millimetre is taken as its first point.
            float t = den > 1e-6f ? Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / den) : 0f;
            float rx = x - (ax + dx * t), rz = z - (az + dz * t);
            return Mathf.Sqrt(rx * rx + rz * rz);
        }
        public static float SawmillTrackDistance(float x, float z)
        {
            float best = float.MaxValue;
            for (int i = 0; i + 1 < SawmillTrack.Length; i++)
                best = Mathf.Min(best, SegmentDistance(x, z, SawmillTrack[i].x, SawmillTrack[i].z,
                    SawmillTrack[i + 1].x, SawmillTrack[i + 1].z));
            return best;
        }

        /// <returns>0 = none · 1 = the yard · 2 = the paths · 3 = the track.</returns>
        public static int SawmillGround(float x, float z)
        {
            Vector3 s = Sawmill;
            float rx = x - s.x, rz = z - s.z;
            // Anything beyond 700 m is ruled out before the dearer noise and distance tests.
            if (rx * rx + rz * rz > 700f * 700f) return 0;
            // Order sets priority: track over paths, paths over the yard.
            if (SawmillTrackDistance(x, z) < 5f) return 3;
            float walk = Mathf.Min(SegmentDistance(rx, rz, -9.5f, -16.5f, 9.5f, 16.5f),
                             Mathf.Min(SegmentDistance(rx, rz, -30f, -33f, 16f, -31f),
                                       SegmentDistance(rx, rz, 22f, 4f, 30f, 12f)));
            if (walk < 19f + 16f * (Fbm(x / 24f + 5f, z / 24f + 9f, 2) - 0.5f)) return 2;
            // The yard's ellipse is laid along the valley, 150 m along and 95 m across, with noise
            // making its rim ragged.
            float u = (rx + rz) * K, v = (rx - rz) * K;
            float n = 0.6f * (Fbm(x / 75f + 11f, z / 75f + 5f, 3) - 0.5f);
            float a = (u - 15f) / 150f, b = (v + 5f) / 95f;
            if (Mathf.Sqrt(a * a + b * b) < 1f + n) return 1;
            float dx2 = rx - SawmillStore.x, dz2 = rz - SawmillStore.y;
            if (Mathf.Sqrt(dx2 * dx2 + dz2 * dz2) < 52f + 30f * (Fbm(x / 40f + 2f, z / 40f + 14f, 2) - 0.5f)) return 1;
            return 0;
        }
        public const float SawmillAlong = 2700f;
        /// <summary>The radius of the castle's levelled top, the skirt around it, and how far
        /// the top stands above the natural ground.</summary>
        public const float CastlePlatform = 60f, CastleSkirt = 95f, CastleLift = 22f;
        /// <summary>The height of the castle's levelled top.</summary>
        public static readonly float CastleLevel = Natural(Castle.x, Castle.z) + CastleLift;
        public const float SawmillClearing = 230f;

        public static Vector3 Sawmill
        {
            get
            {
                return At(SawmillAlong, Axis(SawmillAlong) + FloorEdge(SawmillAlong, 1f) + 420f);
            }
        }

        // --- the lines along the valley -------------------------------------------
        public static float RiverAcross(float u)
        {
            return Axis(u) + 55f * Mathf.Sin(u / 430f) + 30f * Mathf.Sin(u / 170f + 1f);
        }
        public static float RoadAcross(float u)
        {
            return Axis(u) - 190f + 35f * Mathf.Sin(u / 610f + 0.8f);
        }
        public static float RailAcross(float u)
        {
            return Axis(u) + 215f + 28f * Mathf.Sin(u / 900f + 2.1f);
        }

        // --- the fields and the balloons ------------------------------------------
        public const float HomeAlong = -5000f, HomeAcrossOfAxis = -465f;
        public const float EnemyFieldAlong = 3700f, EnemyFieldAcrossOfAxis = -330f;

        static Airfield Field(string id, string name, float along, float acrossOfAxis, float halfLength, float halfWidth)
        {
            Vector3 p = At(along, Axis(along) + acrossOfAxis);
            return FieldGround.Make(id, name, p.x, p.z, RawHeight(p.x, p.z), 45f, halfLength, halfWidth);
        }
        static Vector3 BalloonAt(float along, float acrossOfAxis, float above)
        {
            Vector3 p = At(along, Axis(along) + acrossOfAxis);
            return new Vector3(p.x, RawHeight(p.x, p.z) + above, p.z);
        }

        /// <summary>
        /// Fields take RawHeight, not Height, because Height levels the ground into these very
        /// fields.
        /// </summary>
        public static readonly Airfield Home = Field("home", "La Chaume", HomeAlong, HomeAcrossOfAxis, 320f, 205f);
        public static readonly Airfield EnemyField = Field("jasta", "the strip above Thannweiler", EnemyFieldAlong, EnemyFieldAcrossOfAxis, 300f, 85f);
        public static readonly Vector3[] Balloons = { BalloonAt(1000f, 150f, 420f), BalloonAt(2600f, -260f, 480f) };

        // --- the ground ------------------------------------------------------------
        public static float Fbm(float x, float z, int octaves)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                // The offsets give each octave its own patch of noise, and the +500 keeps inputs
                // clear of the origin.
                sum += amp * Mathf.PerlinNoise(x + 173.3f * i + 500f, z + 91.7f * i + 500f);
                norm += amp;
                amp *= 0.5f;
                x *= 2.03f;
                z *= 2.03f;
            }
            // Divided by the summed weights, so the result stays within Perlin's 0 to 1 whatever
            // the octave count; zero octaves would divide by zero.
            return sum / norm;
        }

        /// <summary>How far up the valley side a point is: 0 on the floor, 1 at the top of the slope.</summary>
        public static float Rise(float x, float z)
        {
            float u = Along(x, z), off = Across(x, z) - Axis(u);
            // Repeats the rise step of Natural, so the two agree on where the floor ends.
            float t = Mathf.Clamp01((Mathf.Abs(off) - FloorEdge(u, off < 0f ? 0f : 1f)) / SlopeRun);
            return t * t * (3f - 2f * t);
        }

        /// <summary>The ground height, with both airfields levelled into it.</summary>
        public static float Height(float x, float z)
        {
            // Home is levelled first, then the enemy field on top of that.
            return FieldGround.Level(EnemyField, x, z, FieldGround.Level(Home, x, z, RawHeight(x, z)));
        }

        /// <summary>The ground height with the castle's top levelled, but not the airfields.</summary>
        public static float RawHeight(float x, float z)
        {
            float h = Natural(x, z);
            Vector3 c = Castle;
            float d = Mathf.Sqrt((x - c.x) * (x - c.x) + (z - c.z) * (z - c.z));
            // The castle top is flat to 60 m, then eases back to the natural ground by 155 m.
            if (d < 155f) h = Mathf.Lerp(CastleLevel, h, S(CastlePlatform, 155f, d));
            return h;
        }

        static float Natural(float x, float z)
        {
            float u = Along(x, z), v = Across(x, z);
            float off = v - Axis(u), dist = Mathf.Abs(off);
            float sgn = off < 0f ? 0f : 1f;
            float edge = FloorEdge(u, sgn), top = edge + SlopeRun;
            float t = Mathf.Clamp01((dist - edge) / SlopeRun);
            float rise = t * t * (3f - 2f * t);

            float relief = 540f + 300f * (Fbm(u / 2400f + 31f * sgn + 5f, 3.7f + sgn, 3) - 0.5f);
            // Relief falls to 30 percent of its height at the near end and halves at the far end,
            // where the floor itself climbs.
            relief *= Mathf.Lerp(0.3f, 1f, S(-9500f, -3500f, u));
            relief *= 1f - 0.5f * S(6200f, 9500f, u);
            float h = FloorLevel(u) + rise * relief;

            // side valleys cut into the slopes
            float phase = u / 1500f + 1.3f * sgn + 0.6f * Mathf.Sin(u / 3100f);
            // Cubed so the gullies are narrow notches between broad ridges; they fade beyond the
            // slope top.
            float gully = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin(phase * Mathf.PI)), 3f);
            h -= 250f * gully * rise * (1f - 0.6f * S(top, top + 2500f, dist));

            // the rolling upland beyond the top of the slopes
            float upland = S(top - 200f, top + 1600f, dist);
            h += upland * (340f * (Fbm(x / 2600f + 9f, z / 2600f + 4f, 4) - 0.5f) - 60f);
            h += rise * 76f * (Fbm(x / 520f + 2f, z / 520f + 7f, 3) - 0.5f);
            h += S(5000f, 10000f, u) * rise * 190f * Mathf.Pow(Fbm(x / 4200f + 3f, z / 4200f + 9f, 4), 1.3f);

            // the castle's hill
            Vector3 c = Castle;
            float dc = Mathf.Sqrt((x - c.x) * (x - c.x) + (z - c.z) * (z - c.z));
            // The 0.985 within 55 m sinks the hilltop slightly; RawHeight replaces it with
            // CastleLevel anyway.
            if (dc < 700f) h += 60f * Mathf.Exp(-(dc / 250f) * (dc / 250f)) * (dc < 55f ? 0.985f : 1f);

            // the lake's basin
            float lu = (u - LakeAlong) / LakeHalfLength, lv = (v - Axis(LakeAlong)) / LakeHalfWidth;
            float l = lu * lu + lv * lv;
            // l under 1 is inside the ellipse; down to 7 m below the water at its middle, easing
            // back to the natural ground by l = 1.6.
            if (l < 1.6f)
                h = Mathf.Lerp(Mathf.Min(h, LakeLevel - 7f * (1f - Mathf.Min(1f, l))), h, S(1f, 1.6f, l));

            // the river's bed
            if (u > RiverFrom && u < 5020f)
            {
                float r = Mathf.Abs(v - RiverAcross(u));
                // The bed fades out between RiverTo and 5020, before it would cross the lake.
                h -= 4.5f * Mathf.Exp(-(r / 16f) * (r / 16f)) * (1f - S(RiverTo, 5020f, u));
            }
            // Height never drops below 2 m.
            return Mathf.Max(2f, h);
        }

        public static float Slope(float x, float z)
        {
            const float d = 14f;
            float dx = Height(x + d, z) - Height(x - d, z);
            float dz = Height(x, z + d) - Height(x, z - d);
            // A rise over run from central differences 14 m each side, so it reads the levelled
            // fields too.
            return Mathf.Sqrt(dx * dx + dz * dz) / (2f * d);
        }
    }
}
