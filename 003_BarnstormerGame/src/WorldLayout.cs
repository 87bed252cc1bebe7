using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    // The ground and the fixed points in it: the two airfields, the village,
    // the roads, the river, the front line, the balloons and the cloud layer.
    // Everything here is pure and shared by the terrain mesh and every unit
    // that stands on the ground.
    public static class WorldLayout
    {
        public const float CameraYawDeg = 30f;
        public const float CameraPitchDeg = 22f;

        // The terrain box: x -8000..16000, z -5000..19000, up to 600 m of relief.
        public static readonly Vector3 TerrainOrigin = new Vector3(-8000f, 0f, -5000f);
        public static readonly Vector3 TerrainSize = new Vector3(24000f, 600f, 24000f);

        // Surface height at any world point: the raw relief, levelled under
        // each airfield in turn.
        public static float Height(float x, float z)
            => FieldGround.Level(EnemyField, x, z, FieldGround.Level(Home, x, z, RawHeight(x, z)));

        // The same shape with the fields' flat spots left out — the base the
        // airfields are built on.
        public static float RawHeight(float x, float z)
        {
            // fractal relief: four octaves of low-frequency noise.
            var rel = (Fbm(x / 3200f + 11f, z / 3200f + 5f, 4) - 0.5f) * 56f;
            // ground fades to near-flat close in, so the fields keep their little flat spot.
            var r = Mathf.Sqrt(x * x + z * z);
            // Relief is scaled to 30% near the origin and reaches full strength by 4500 m out, so
            // the fields sit on gentler ground; past that radius the factor stays 1.
            var flat = Mathf.Lerp(0.3f, 1f,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1200f, 4500f, r)));
            // the Alps off to the north: a raised-and-roughened band, steeper than
            // the rest of the relief but low enough at its edge to meet it gently.
            var alpsT = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(9800f, 18500f, z));
            // Raising the 0..1 noise to the power 1.4 sharpens peaks against valleys; at full
            // alpsT a noise of 1 gives 330 m above the 36 m base.
            var alps = alpsT * Mathf.Pow(Fbm(x / 5200f + 7f, z / 5200f + 3f, 5), 1.4f) * 330f;
            var h = 36f + rel * flat + alps;
            // the river: a channel along its winding course — a narrow deep cut
            // inside a wider shallow valley.
            var d = Mathf.Abs(z - RiverZ(x));
            // Two Gaussian cuts: 15 m deep at the river's centreline, falling to about 5.5 m at
            // 170 m out, plus a 9 m valley whose width scale is 750 m. Both add, so the centre
            // drops 24 m.
            var cut = 15f * Mathf.Exp(-(d / 170f) * (d / 170f)) + 9f * Mathf.Exp(-(d / 750f) * (d / 750f));
            // The floor of 2 m keeps the river bed from going below ground zero, the bottom of the
            // terrain box.
            return Mathf.Max(2f, h - cut);
        }

        // The village the north–south road runs through.
        public static readonly Vector3 Village = new Vector3(650f, 0f, 5600f);

        // The home field and the enemy aerodrome, each set on the raw ground
        // at its centre.
        public static readonly Airfield Home = FieldGround.Make("home", "Sainte-Aurélie", -700f, -600f,
            RawHeight(-700f, -600f), 0f, 320f, 260f);
        /// <summary>
        /// Both fields are made from RawHeight rather than Height, since Height itself reads Home
        /// and EnemyField while they are being built.
        /// </summary>
        public static readonly Airfield EnemyField = FieldGround.Make("jasta", "the aerodrome at Vaux", 2700f, 6450f,
            RawHeight(2700f, 6450f), 90f, 300f, 230f);

        public const float RoadNorthSouthFrom = 200f, RoadNorthSouthTo = 14000f;

        // The front line: its z at any x.
        public static float FrontZ(float x)
            => 4400f + 220f * Mathf.Sin(x / 1900f + 0.4f) + 70f * Mathf.Sin(x / 610f);

        // The east–west road: its z at any x.
        public static float RoadEastWest(float x)
            => 6000f + 0.05f * x + 90f * Mathf.Sin(x / 820f);

        // The north–south road through the village: its x at any z.
        public static float RoadNorthSouthX(float z)
            => Village.x + 0.18f * (z - Village.z) + 40f * Mathf.Sin(z / 700f);

        // The river's water level at x, just above the ground of its channel.
        public static float RiverSurface(float x) => Height(x, RiverZ(x)) + 2.2f;

        // The river's winding course: its z at any x.
        public static float RiverZ(float x)
            => 7500f + 520f * Mathf.Sin(x / 2300f + 0.6f) + 180f * Mathf.Sin(x / 900f + 1.7f);

        // Octave-summed Perlin noise, normalised back to the 0..1 range.
        private static float Fbm(float x, float z, int octaves)
        {
            // Each octave halves amplitude and roughly doubles frequency; dividing by tot keeps
            // the result in 0..1 whatever the octave count (four octaves give tot 0.9375).
            float sum = 0f, amp = 0.5f, tot = 0f;
            for (var o = 0; o < octaves; o++)
            {
                // The per-octave offsets shift each octave onto a different patch of the noise
                // field.
                sum += amp * Mathf.PerlinNoise(x + 173.3f * o, z + 91.7f * o);
                tot += amp; amp *= 0.5f; x *= 2.03f; z *= 2.03f;
            }
            return sum / tot;
        }

        public static readonly Vector3[] Balloons = new[]
        {
            new Vector3(-2500f, 380f, 5200f),   // near the home field
            new Vector3(3050f, 450f, 6200f),    // near Vaux
            new Vector3(250f, 520f, 8600f),     // mid-field, the highest tether
        };

        // The cumulus layer: its base height, vertical range and tile size.
        public const float CloudBase = 600f, CloudRange = 900f, CloudTile = 32000f;
    }

    // The layer cues sit on, and its mask bit.
    public static class Cues
    {
        public const int Layer = 1;
        /// <summary>
        /// Mask must stay 1 &lt;&lt; Layer; change both together.
        /// </summary>
        public const int Mask = 1 << Layer;
    }
}
