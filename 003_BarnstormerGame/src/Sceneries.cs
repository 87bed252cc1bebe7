using System;

namespace Barnstormer.Game
{
    /// <summary>
    /// One playable scenery: its terrain, height datum, duel altitude,
    /// airfields, balloons, and which side of the front is ours.
    /// </summary>
    public sealed class Scenery
    {
        public string id, displayName, cardName, sceneName;
        public Func<float, float, float> height;
        public UnityEngine.Vector3 terrainOrigin, terrainSize;
        /// <summary>World height of the terrain's zero level.</summary>
        public float datum;
        /// <summary>The duel's starting altitude over the ground.</summary>
        public float duelAltitude = 1600f;
        public UnityEngine.Vector3[] balloons = new UnityEngine.Vector3[0];
        public string summerId;
        /// <summary>
        /// A winter scenery keeps summerId, so this also maps winter back to summer; an unknown id
        /// falls back through ById.
        /// </summary>
        public Scenery InSeason(bool wantWinter) => wantWinter == winter
            ? this : Sceneries.ById(wantWinter ? summerId + Sceneries.WinterSuffix : summerId);
        public bool frontLine;
        public bool winter = false;

        public Barnstormer.Flight.Airfield home, other;

        /// <summary>The enemy base's bearing from ours, in degrees.</summary>
        public float enemyBearingDeg;
        /// <summary>Whether the point (x, z) lies on our side of the front.</summary>
        public Func<float, float, bool> ourSide = (x, z) => true;
    }

    /// <summary>
    /// The graded ground around an airfield: dead flat across the apron,
    /// blending back down to the terrain's own heights further out.
    /// </summary>
    public static class FieldGround
    {
        /// <summary>The level area around the field's rectangle.</summary>
        public const float Apron = 45f;

        /// <summary>The distance over which the grade blends back into the
        /// terrain's own heights.</summary>
        public const float Blend = 240f;

        public static Barnstormer.Flight.Airfield Make(string id, string name,
            float x, float z, float level, float headingDeg,
            float halfLength, float halfWidth)
            => new Barnstormer.Flight.Airfield
            {
                id = id, name = name,
                centre = new Barnstormer.Flight.Vec3(x, level, z),
                headingDeg = headingDeg,
                halfLength = halfLength, halfWidth = halfWidth,
            };

        /// <summary>How far a point lies outside the field's centred,
        /// rotated rectangle.</summary>
        public static float Outside(Barnstormer.Flight.Airfield f, float x, float z)
        {
            float dx = x - f.centre.x, dz = z - f.centre.z;
            var a = f.Along; var r = f.Across;
            // Distance past the nearer edge measured along the runway axes; negative inside the
            // rectangle, so Level treats the inside as flat.
            return UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(dx * a.x + dz * a.z) - f.halfLength,
                                         UnityEngine.Mathf.Abs(dx * r.x + dz * r.z) - f.halfWidth);
        }

        /// <summary>The ground's height at (x,z) with this field's grade
        /// applied: the field's own level across the apron, blending back to
        /// the terrain height h further out.</summary>
        public static float Level(Barnstormer.Flight.Airfield f, float x, float z, float h)
        {
            float outside = Outside(f, x, z);
            // Past 285 units (apron plus blend) the terrain is untouched, which also skips the
            // interpolation.
            if (outside >= Apron + Blend) return h;
            // t is 1 up to 45 units out, eases to 0 at 285 units, and is about 0.5 halfway, at 165
            // units.
            float t = 1f - UnityEngine.Mathf.SmoothStep(0f, 1f,
                UnityEngine.Mathf.InverseLerp(Apron, Apron + Blend, outside));
            return UnityEngine.Mathf.Lerp(h, f.centre.y, t);
        }
    }

    /// <summary>Every scenery the round picker draws from.</summary>
    public static class Sceneries
    {
        /// <summary>Appended to a summer scenery's id for its winter variant,
        /// which reuses the same terrain and ground.</summary>
        public const string WinterSuffix = "-winter";

        /// <summary>
        /// Copies the summer scenery field by field; any field added to Scenery must be added here
        /// or the winter variant keeps its default.
        /// </summary>
        static Scenery Winter(Scenery of, string displayName, string cardName)
        {
            return new Scenery
            {
                id = of.id + WinterSuffix, summerId = of.id,
                displayName = displayName, cardName = cardName,
                sceneName = of.sceneName, height = of.height,
                terrainOrigin = of.terrainOrigin, terrainSize = of.terrainSize,
                datum = of.datum, duelAltitude = of.duelAltitude,
                frontLine = of.frontLine,
                winter = true, home = of.home, other = of.other,
                balloons = of.balloons,
                enemyBearingDeg = of.enemyBearingDeg,
                ourSide = of.ourSide,
            };
        }

        /// <summary>
        /// Looks a scenery up by id; an unknown id falls back to the
        /// Western Front.
        /// </summary>
        public static Scenery ById(string id)
        {
            foreach (var s in All) if (s.id == id) return s;
            // Settings holding a missing or renamed id still load a playable scenery rather than
            // null.
            return WesternFront;
        }
        public static readonly Scenery WesternFront = new Scenery
        {
            id = "front",
            summerId = "front",
            displayName = "Western Front",
            cardName = "The Western Front",
            sceneName = "Scenery_WesternFront",
            height = WorldLayout.Height,
            terrainOrigin = WorldLayout.TerrainOrigin,
            terrainSize = WorldLayout.TerrainSize,
            datum = 0f,
            duelAltitude = 1600f,
            frontLine = true,
            home = WorldLayout.Home, other = WorldLayout.EnemyField,
            balloons = WorldLayout.Balloons,
            enemyBearingDeg = 0f,
            ourSide = (x, z) => z < WorldLayout.FrontZ(x),
        };

        public static readonly Scenery Vosges = new Scenery
        {
            id = "vosges",
            summerId = "vosges",
            displayName = "Vosges",
            cardName = "The Vosges",
            sceneName = "Scenery_Vosges",
            height = VosgesLayout.Height,
            terrainOrigin = VosgesLayout.TerrainOrigin,
            terrainSize = VosgesLayout.TerrainSize,
            datum = 400f,
            duelAltitude = 1800f,
            frontLine = false,
            home = VosgesLayout.Home, other = VosgesLayout.EnemyField,
            balloons = VosgesLayout.Balloons,
            enemyBearingDeg = 45f,
            ourSide = (x, z) => VosgesLayout.Along(x, z) < VosgesLayout.LinesAlong,
        };

        /// <summary>Same terrain and ground as the summer sets, in winter.</summary>
        public static readonly Scenery WesternFrontWinter
            = Winter(WesternFront, "Western Front, winter", "The Western Front in winter");
        /// <summary>
        /// These must be declared after their summer sceneries: static fields initialise in textual
        /// order, and Winter would read a null.
        /// </summary>
        public static readonly Scenery VosgesWinter
            = Winter(Vosges, "Vosges, winter", "The Vosges in winter");

        /// <summary>
        /// ById walks this array, and it must come after every scenery it lists or it would hold
        /// nulls.
        /// </summary>
        public static readonly Scenery[] All = { WesternFront, WesternFrontWinter, Vosges, VosgesWinter };

        /// <summary>The rounds the menu picks from: the distinct places,
        /// the season chosen separately.</summary>
        public static readonly Scenery[] Places = { WesternFront, Vosges };
    }
}
