/*
 * Models the air and the ground a mission is flown over, and two scripted pilots that fly within
 * it. Atmosphere turns altitude into air density and a fraction of engine power. Airfield turns a
 * centre, heading and half-extents into an oriented rectangle. Guns, balloons, targets and
 * MissionEnemy entries are plain records that MissionSpec gathers with routes, counts and radii.
 * RoutePilot and WingPilot each build a ControlInput on every Think call and steer through
 * FlightControl. RoutePilot keeps a waypoint index that Reset rewinds, and WingPilot keeps a clock
 * that moves its circling point.
 */
using System;
using System.Collections.Generic;

namespace Barnstormer.Flight
{
    public static class Atmosphere
    {
        public const float SeaLevelDensity = 1.225f; // kg/m³

        /// <summary>
        /// Air density for the ISA troposphere (−200 m … 10 000 m).
        /// </summary>
        public static float Density(float altitudeM)
        {
            // The clamp keeps the power's base positive. At 10 000 m the base is about 0.774,
            // which gives a ratio of about 0.337 and a density of about 0.41 kg/m³. Any height
            // above 10 000 m gets that same value.
            float h = FMath.Clamp(altitudeM, -200f, 10_000f);
            return SeaLevelDensity * MathF.Pow(1f - 2.25577e-5f * h, 4.2559f);
        }

        public static float DensityRatio(float altitudeM) => Density(altitudeM) / SeaLevelDensity;

        /// <summary>
        /// Fraction of sea‑level *power* available at a given altitude.
        /// </summary>
        public static float PowerFraction(float altitudeM)
        {
            float ratio = DensityRatio(altitudeM);
            // This is linear in the density ratio: a ratio of 1 gives 1.0 and 0.5 gives about
            // 0.43. Ratios below about 0.117 give 0, and at −200 m the result is about 1.04.
            return FMath.Clamp(1.132f * ratio - 0.132f, 0f, 1.1f);
        }
    }

    public sealed class Airfield
    {
        public string id = "home";
        public string name = "the aerodrome";
        public Vec3 centre;
        public float headingDeg;          // runway long axis
        public float halfLength = 300f;
        public float halfWidth = 200f;

        public const float Apron = 35f;
        public const float GrassFriction = 0.09f;  // = rolling friction, bare grass

        /// <summary>
        /// Heading is measured from +Z toward +X, so 0° gives +Z and 90° gives +X. Across is Along
        /// turned 90° to its right, so 0° gives +X; both vectors are horizontal and of unit length.
        /// </summary>
        public Vec3 Along  => new Vec3(MathF.Sin(headingDeg * FMath.Deg2Rad),  0, MathF.Cos(headingDeg * FMath.Deg2Rad));
        public Vec3 Across => new Vec3(MathF.Cos(headingDeg * FMath.Deg2Rad), 0, -MathF.Sin(headingDeg * FMath.Deg2Rad));

        /// <summary>
        /// Projects the offset onto both runway axes and ignores height. The margin widens both
        /// half-extents alike.
        /// </summary>
        public bool Contains(Vec3 p, float margin = 0f)
        {
            Vec3 d = p - centre;
            return MathF.Abs(Vec3.Dot(d, Along))  <= halfLength + margin
                && MathF.Abs(Vec3.Dot(d, Across)) <= halfWidth  + margin;
        }

        /// <summary>
        /// A point expressed in terms of the field: (0,0) is the centre, ±1 along the axes is the edge.
        /// </summary>
        public Vec3 Point(float along, float across) => centre + Along * (along * halfLength) + Across * (across * halfWidth);
    }

    /// <summary>
    /// An anti-aircraft gun on the ground that fires bursts at aircraft in range.
    /// </summary>
    public sealed class AAGun
    {
        public Vec3 pos;
        public bool destroyed;
        public float cooldown;

        public const float Range = 1_900f;
        public const float MinHeight = 120f;
        public const float Interval = 3.8f;
        public const float ShellSpeed = 420f;
        public const float BurstRadius = 38f;
        public const float SpreadNear = 19f;
        public const float SpreadPerMetre = 0.036f;

        public float health = 30f;
    }

    /// <summary>
    /// An observation balloon anchored on a cable.
    /// </summary>
    public sealed class Balloon
    {
        public Vec3 pos;
        public float groundY;
        public bool destroyed;
        public float burning;

        public const float Radius = 10f;
        public const float CableReach = 4f;

        public float health = 24f;
    }

    /// <summary>
    /// A bridge, warehouse or similar that must be hit, enough times.
    /// </summary>
    public sealed class GroundTarget
    {
        public Vec3 pos;
        public bool destroyed;
        public string name = "the target";
        public float radius = 55f;

        public float health = 100f;
        public float fullHealth = 100f;
    }

    public sealed class MissionEnemy
    {
        public AircraftSpec aircraft;
        public AceProfile ace;
        public Arrive arrive;
        public float progress;
        public bool mustFall = true;
        public bool huntsBombers;
        public bool escort;
        public bool surprise;
        /// <summary>
        /// These runtime links are kept out of serialized mission data.
        /// </summary>
        [NonSerialized] public Aircraft plane;
        [NonSerialized] public bool arrived;
    }

    /// <summary>
    /// Everything one mission is made of. Any mission kind fills in the fields it uses.
    /// </summary>
    public sealed class MissionSpec
    {
        public MissionKind kind;
        public Airfield home;
        public float takeoffHeadingDeg;

        public Vec3 objective;
        public GroundTarget target;

        public AircraftSpec bomber;
        public int bombers;

        public Twist twist;

        public AircraftSpec raider;
        public int raiders;
        public int wingmen;
        public AceProfile wingAce;
        public readonly List<Airfield> otherFields = new List<Airfield>();

        public Vec3 enemySide = new Vec3(0f, 0f, 1f);

        public readonly List<MissionEnemy> enemies = new List<MissionEnemy>();
        public float meetRadius = 2_600f;

        public int plates = 6;
        public float reconRadius = 700f;           // how close over a plate counts
        /// <summary>
        /// 3000 ft converted to metres, about 914 m.
        /// </summary>
        public float reconCeiling = 3000f * 0.3048f;
        public float plateSeconds = 3.5f;
        public float reconBankLimitDeg = 25f;

        public int bombs = 4;
        public readonly List<Vec3> route = new List<Vec3>();
        public int bombAt = -1;                    // -1 = nothing to bomb
        public float joinRadius = 900f;
        public float joinBelow = 250f;
        public int unmarkedGunsFrom = -1;
        public float raidDelay = 20f;
        public float raiderGivesUp = 0.5f;
        /// <summary>
        /// Until a mission replaces it, every x,z point counts as our side.
        /// </summary>
        public Func<float, float, bool> ourSide = (x, z) => true;

        public readonly List<Vec3> guns = new List<Vec3>();
        public readonly List<Vec3> balloons = new List<Vec3>();
    }

    /// <summary>
    /// Flies a fixed route of waypoints, holding each waypoint's height.
    /// </summary>
    public sealed class RoutePilot : IPilot
    {
        public readonly List<Vec3> route = new List<Vec3>();
        public Vec3 offset;
        public int next = 1;
        public float throttle = 0.72f;
        public bool arrived;
        public Action<int> passed;
        private int _first = -1;   // the point the route was first flown from

        /// <summary>
        /// Before the first Think, _first is still −1, so Reset only clears the arrived flag.
        /// </summary>
        public void Reset() { arrived = false; if (_first >= 0) next = _first; }

        public ControlInput Think(Aircraft self, Aircraft target, DuelSim world, float dt)
        {
            // Captures the starting index once, so that Reset rewinds to wherever flying began,
            // even if next was set beforehand.
            if (_first < 0) _first = next;
            if (route.Count == 0)
                return FlightControl.HoldCourse(self, self.HeadingDeg, self.pos.y, throttle);

            // The index is clamped, so after arrival (next == Count) the pilot still holds the
            // last waypoint's height.
            Vec3 wp = route[Math.Min(next, route.Count - 1)] + offset;
            Vec3 to = wp - self.pos;
            // A waypoint counts as reached within 260 m horizontally, whatever the height. The
            // callback gets the index just reached, and no callbacks fire after arrival.
            if (!arrived && to.HorizontalLength < 260f)
            {
                passed?.Invoke(next);
                next++;
                if (next >= route.Count) arrived = true;
            }

            float want = MathF.Atan2(to.x, to.z) * FMath.Rad2Deg;
            if (arrived) want = self.HeadingDeg;       // straight on, once the route is finished

            // Wraps the error into [−180, 180]. For example, a want of −90 with a heading of 350
            // gives −440 % 360 = −80, a left turn of 80°.
            float err = (want - self.HeadingDeg) % 360f;
            if (err > 180f) err -= 360f; else if (err < -180f) err += 360f;
            // When the plane sinks faster than 4 m/s and is over 30 m below the waypoint, each
            // command may change heading by only 12° instead of 40°.
            float limit = self.vel.y < -4f && self.pos.y < wp.y - 30f ? 12f : 40f;
            float commanded = self.HeadingDeg + FMath.Clamp(err, -limit, limit);
            if (commanded < 0f) commanded += 360f;
            else if (commanded >= 360f) commanded -= 360f;
            // Full throttle for any turn over 15° or any airspeed under 1.35 × stall speed.
            bool hard = Math.Abs(err) > 15f || self.airspeed < 1.35f * self.spec.stallSpeed;
            return FlightControl.HoldCourse(self, commanded, wp.y, hard ? 1f : throttle);
        }
    }

    /// <summary>
    /// Flies a pilot's wing: holds a fixed station on the lead plane and takes the
    /// fight when the lead does, or when the pilot gives the order.
    /// </summary>
    public sealed class WingPilot : IPilot
    {
        public readonly AcePilot fighter;
        public Aircraft leader;
        public Vec3 slot;
        public Vec3 home;
        /// <summary>
        /// When true, the foe comes from self.target instead of the target passed in.
        /// </summary>
        public bool underOrders;

        public bool fighting { get; private set; }
        private float _clock;

        public WingPilot(AcePilot fighter, Aircraft leader, Vec3 slot, Vec3 home)
        {
            this.fighter = fighter;
            this.leader = leader;
            this.slot = slot;
            this.home = home;
        }

        public void Reset()
        {
            fighter.Reset();
            _clock = 0f;
        }

        public ControlInput Think(Aircraft self, Aircraft target, DuelSim world, float dt)
        {
            _clock += dt;

            Aircraft foe = underOrders ? self.target : target;
            // Recomputed on every call, so the wingman drops back to formation as soon as the foe
            // is down, parked or landed.
            fighting = foe != null && !foe.destroyed && !foe.parked && !foe.onGround;
            if (fighting)
                return fighter.Think(self, foe, world, dt);

            bool leadUp = leader != null && leader.Airborne && !leader.destroyed;
            // The lead counts as away when it is below 150 m above ground and within 1 800 m of
            // home horizontally.
            bool leadAway = leadUp && world.AltitudeAboveGround(leader) < 150f
                         && (leader.pos - home).HorizontalLength < 1_800f;
            if (!leadUp || leadAway)
            {
                // The angle advances 0.11 rad/s, one lap of the 650 m ring in about 57 s. slot.x
                // shifts the phase by 0.02 rad per metre, so different slots sit apart on the
                // ring. The height is home terrain + 330 m + slot.y.
                float a = _clock * 0.11f + slot.x * 0.02f;
                Vec3 ring = home + new Vec3(MathF.Cos(a), 0, MathF.Sin(a)) * 650f;
                ring.y = world.terrain.HeightAt(home.x, home.z) + 330f + slot.y;
                Vec3 off = ring - self.pos;
                Vec3 want = off.Normalized;
                float setIn = 0.78f * self.spec.topSpeed;
                return DriveAt(self, world, want, setIn);
            }

            // Builds the station frame from the lead's level heading: side points right, as
            // Cross(Up, +Z) = +X. A lead pointing straight up or down falls back to +Z.
            var fwd = leader.Forward;
            Vec3 flat = fwd.Horizontal;
            flat = flat.SqrLength > 1e-4f ? flat.Normalized : Vec3.Forward;
            Vec3 side = Vec3.Cross(Vec3.Up, flat);

            Vec3 station = leader.pos + side * slot.x + Vec3.Up * slot.y + flat * slot.z;
            station.y = MathF.Max(station.y, world.terrain.HeightAt(station.x, station.z) + 80f);
            Vec3 err = station - self.pos;

            // Aims at a point past the station, max(70, 2.5 × lead airspeed) along the lead's
            // track; at 40 m/s that is 100 m. The wingman then closes along the track rather than
            // nosing straight at the slot.
            Vec3 pursue = err + flat * MathF.Max(70f, 2.5f * leader.airspeed);
            Vec3 want2 = pursue.Normalized;
            // Adds 0.07 m/s per metre the station lies ahead, clamped to −8…+12. Being 100 m
            // behind adds 7 m/s. The result never falls below 1.5 × stall speed.
            float setSpeed = MathF.Max(leader.airspeed + FMath.Clamp(Vec3.Dot(err, flat) * 0.07f, -8f, 12f),
                                       1.5f * self.spec.stallSpeed);
            return DriveAt(self, world, want2, setSpeed);
        }

        private ControlInput DriveAt(Aircraft self, DuelSim world, Vec3 want, float setSpeed)
        {
            float alt = world.AltitudeAboveGround(self);
            // Below 90 m adds an upward part that grows to 0.5 at ground level.
            if (alt < 90f)
            {
                Vec3 safe = want + Vec3.Up * (0.5f * (1f - alt / 90f));
                want = safe.Normalized;
            }
            float ridge = 0f;
            // Probes 3 s and 6 s ahead along the velocity. ridge is the worst shortfall below 70 m
            // of clearance; a probe 40 m above terrain gives 30, which adds 0.67 up.
            for (int k = 1; k <= 2; k++)
            {
                Vec3 at = self.pos + self.vel * (3f * k);
                ridge = MathF.Max(ridge, 70f - (at.y - world.terrain.HeightAt(at.x, at.z)));
            }
            if (ridge > 0f)
            {
                Vec3 safe = want + Vec3.Up * MathF.Min(1.5f, ridge / 45f);
                want = safe.Normalized;
            }

            // weak runs from 0 at 1.15 × stall speed to 1 at 1.65 × stall speed. With a stall of
            // 25 m/s and an airspeed of 35, weak is 0.5 and floor is 0.165.
            float weak = FMath.Clamp01((self.airspeed - 1.15f * self.spec.stallSpeed)
                                       / (0.5f * self.spec.stallSpeed));
            float floor = FMath.Lerp(0.03f, 0.3f, weak);
            bool zoom = want.y > floor;
            bool clear = alt < 70f || (alt < 140f && self.airspeed < 1.45f * self.spec.stallSpeed);
            if (clear || zoom)
            {
                Vec3 flat = clear ? self.Forward.Horizontal : want.Horizontal;
                Vec3 hd = flat.SqrLength > 1e-6f ? flat.Normalized : self.Forward.Horizontal.Normalized;
                float pull = clear ? MathF.Max(floor, 0.06f) : floor;
                // Rebuilds want with a vertical part of exactly pull, capping the climb to floor.
                // When the plane is low or slow, it instead keeps the current heading and climbs
                // at least 0.06.
                want = (hd * MathF.Sqrt(1f - pull * pull) + Vec3.Up * pull).Normalized;
                zoom = true;
            }

            bool diving = alt < 160f || self.vel.y < -7f || ridge > 0f;
            // Any sink over 3 m/s in these conditions replaces want with a climb of about 14°
            // along the current track.
            if (diving && self.vel.y < -3f && !clear)
            {
                Vec3 hz = self.vel.Horizontal;
                Vec3 hd = hz.SqrLength > 1e-6f ? hz.Normalized : self.Forward.Horizontal.Normalized;
                want = (hd * 0.97f + Vec3.Up * 0.24f).Normalized;
                zoom = true;
            }

            var r = FlightControl.SteerTo(self, want, diving ? 0.9f : 0.8f,
                                          !diving);
            // Any zoom gets full throttle. Otherwise throttle is 0.5 per m/s below the target,
            // which is at least 1.3 × stall speed: 4 m/s slow gives 1, and 1 m/s fast gives −0.5.
            r.throttleAxis = zoom ? 1f
                : FMath.Clamp((MathF.Max(setSpeed, 1.3f * self.spec.stallSpeed) - self.airspeed) * 0.5f, -1f, 1f);
            return r;
        }
    }
}
