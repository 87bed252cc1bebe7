using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// Flies the player's machine through a whole career sortie, as the autopilot of an unattended
    /// run: the take-off run, the mission's objective (the fight, the photographs, the bombs, the
    /// bombers' escort or the raid), the way home, the approach, the landing and the roll-out. It
    /// comes home to rearm when the bombs or the rounds are spent. It lands at <see cref="landAt"/>
    /// when that is set, and with <see cref="crashOnReturn"/> it flies into the ground on the way
    /// home.
    /// </summary>
    public sealed class SortiePilot : IPilot
    {
        /// <summary>The field to land at; the home field when null.</summary>
        public Airfield landAt;
        public bool crashOnReturn;

        /// <summary>Height above the highest ground ahead for the way out and home.</summary>
        const float CruiseHeight = 450f;
        /// <summary>How far out the final approach begins, and its slope.</summary>
        const float FinalLength = 1500f, GlideSlope = 0.065f;
        /// <summary>An enemy this near is fought; a raider twice as far.</summary>
        const float FightRange = 1600f;
        /// <summary>The height over the objective for the camera and for the bombs.</summary>
        const float PhotoHeight = 300f, BombHeight = 250f;

        readonly AcePilot _fighter;
        WingPilot _wing;
        Aircraft _foe;
        /// <summary>The heading the machine had when its wheels met the ground, held on the ground.</summary>
        float _rollHeading = -1f;

        public SortiePilot(uint seed) { _fighter = new AcePilot(AceLibrary.Autopilot(), seed); }

        public void Reset()
        {
            _fighter.Reset();
            _wing = null;
            _foe = null;
            _rollHeading = -1f;
        }

        public ControlInput Think(Aircraft self, Aircraft target, DuelSim world, float dt)
        {
            MissionRun run = world.mission;
            if (self.destroyed) return default;
            // Outside a sortie there is only the fight.
            if (run == null) return _fighter.Think(self, target, world, dt);
            MissionSpec spec = run.spec;

            // Home for good once the objective is done; home to rearm when what the objective
            // needs is spent.
            bool homeward = run.objectiveComplete || run.OutOfBombs
                            || (self.ammo == 0 && spec.kind != MissionKind.Reconnaissance && spec.kind != MissionKind.Bombing);
            Airfield field = run.objectiveComplete && landAt != null ? landAt : spec.home;

            if (self.taxiing)
            {
                if (_rollHeading < 0f) _rollHeading = self.HeadingDeg;
                var roll = new ControlInput { yaw = FMath.Clamp(0.1f * TurnTo(self, _rollHeading), -1f, 1f) };
                if (homeward) roll.throttleAxis = -1f;
                else
                {
                    // Full throttle down the field, the stick forward so that no gust lifts her
                    // off early, and back once she is past flying speed over the ground.
                    roll.throttleAxis = 1f;
                    roll.pitch = self.groundSpeed > 1.15f * self.spec.stallSpeed ? 0.6f : -0.5f;
                }
                return roll;
            }
            _rollHeading = -1f;
            // Climb straight out before turning, gently while the speed is low.
            if (world.AltitudeAboveGround(self) < 60f && !(homeward && run.objectiveComplete))
            {
                float slope = self.airspeed > 1.4f * self.spec.stallSpeed ? 0.15f : 0.08f;
                ControlInput climb = FlightControl.SteerTo(self, (self.vel.Horizontal.Normalized + Vec3.Up * slope).Normalized, 0.8f, false);
                climb.throttleAxis = 1f;
                return climb;
            }

            if (homeward)
            {
                if (crashOnReturn && run.objectiveComplete)
                    return FlightControl.SteerTo(self, (self.Forward.Horizontal.Normalized - Vec3.Up).Normalized, 0.9f, false);
                return Land(self, world, field);
            }

            Aircraft foe = Foe(self, world, run);
            if (foe != _foe) { _fighter.Reset(); _foe = foe; }

            switch (spec.kind)
            {
                case MissionKind.Escort:
                    if (!run.BombersUp) return Fly(self, world, spec.route[0], spec.route[0].y, 0.9f);
                    Aircraft lead = LeadBomber(world, run);
                    if (lead == null) break;
                    if (_wing == null || _wing.leader != lead)
                        _wing = new WingPilot(_fighter, lead, new Vec3(70f, 60f, -120f), spec.home.centre);
                    return _wing.Think(self, foe, world, dt);
                case MissionKind.Reconnaissance:
                    if (foe != null && (foe.pos - self.pos).Length < 0.5f * FightRange) break;
                    return Photograph(self, world, spec);
                case MissionKind.Bombing:
                    if (foe != null && (foe.pos - self.pos).Length < 0.5f * FightRange) break;
                    return Bomb(self, world, spec);
            }
            if (foe != null) return _fighter.Think(self, foe, world, dt);
            // Nobody to fight yet: out to where the enemy is met, or where the raid will come.
            Vec3 meet = spec.kind == MissionKind.Intercept && spec.route.Count > 0 ? spec.route[0] : spec.objective;
            return Fly(self, world, meet, MathF.Max(meet.y, Ground(world, meet) + CruiseHeight), 0.8f);
        }

        /// <summary>The nearest enemy in the air and still in the fight, the raid first; null when none is near.</summary>
        static Aircraft Foe(Aircraft self, DuelSim world, MissionRun run)
        {
            Aircraft best = null;
            float bestSqr = FightRange * FightRange;
            foreach (Aircraft e in world.enemies)
            {
                if (e.destroyed || e.parked || !e.Airborne || run.OutOfIt(e)) continue;
                float d = (e.pos - self.pos).SqrLength * (run.IsRaider(e) ? 0.25f : 1f);
                if (d < bestSqr) { best = e; bestSqr = d; }
            }
            return best;
        }

        static Aircraft LeadBomber(DuelSim world, MissionRun run)
        {
            for (int i = 0; i < world.friends.Count; i++)
                if (!world.friends[i].destroyed && !world.friends[i].parked && !run.TurnedBack(i)) return world.friends[i];
            return null;
        }

        static float Ground(DuelSim world, Vec3 p) => world.terrain.HeightAt(p.x, p.z);

        /// <summary>
        /// Flies towards a point at a height: under any cloud deck, over any mist, and never lower
        /// than 80 m over the highest ground ahead.
        /// </summary>
        ControlInput Fly(Aircraft self, DuelSim world, Vec3 to, float height, float throttle)
        {
            Vec3 way = (to - self.pos).Horizontal.Normalized;
            float floor = 0f;
            for (int k = 0; k <= 4; k++)
            {
                Vec3 at = self.pos + way * (350f * k);
                floor = MathF.Max(floor, Ground(world, at));
            }
            if (world.weather.HasDeck) height = MathF.Min(height, world.weather.deckBase - 100f);
            if (world.weather.mistTop > 0f) height = MathF.Max(height, world.weather.mistTop + 40f);
            to.y = MathF.Max(height, floor + 80f);
            // The turn is taken a little at a time, and no descending in it: a sinking turn
            // tightens into a spiral.
            float err = FMath.Clamp(TurnTo(self, MathF.Atan2(way.x, way.z) * FMath.Rad2Deg), -30f, 30f);
            float climb = FMath.Clamp((to.y - self.pos.y) / 300f, MathF.Abs(err) > 20f ? 0f : -0.2f, 0.25f);
            float h = (self.HeadingDeg + err) * FMath.Deg2Rad;
            ControlInput input = FlightControl.SteerTo(self, new Vec3(MathF.Sin(h), climb, MathF.Cos(h)).Normalized, 0.8f, false);
            bool hard = MathF.Abs(err) > 15f || self.airspeed < 1.35f * self.spec.stallSpeed;
            input.throttleAxis = FMath.Clamp(((hard ? 1f : throttle) - self.throttle) * 6f, -1f, 1f);
            return input;
        }

        /// <summary>Straight, level passes over the objective, low enough for the camera.</summary>
        ControlInput Photograph(Aircraft self, DuelSim world, MissionSpec spec)
        {
            float height = Ground(world, spec.objective) + MathF.Min(PhotoHeight, 0.5f * spec.reconCeiling);
            // Inside the circle the machine holds its heading, so it crosses it wings level.
            if ((self.pos - spec.objective).HorizontalLength < 0.9f * spec.reconRadius)
                return FlightControl.HoldCourse(self, self.HeadingDeg, height, 0.7f);
            return Fly(self, world, spec.objective, height, 0.8f);
        }

        /// <summary>Runs in on the target and lets the bombs go when they would fall on it.</summary>
        ControlInput Bomb(Aircraft self, DuelSim world, MissionSpec spec)
        {
            Vec3 at = spec.target != null ? spec.target.pos : spec.objective;
            ControlInput input = Fly(self, world, at, Ground(world, at) + BombHeight, 0.75f);
            float radius = spec.target != null ? spec.target.radius : 30f;
            if (world.PredictBombImpact(self, out Vec3 fall) && (fall - at).HorizontalLength < 0.5f * radius)
                input.dropBomb = true;
            return input;
        }

        /// <summary>The turn to a heading, the short way round, in degrees.</summary>
        static float TurnTo(Aircraft self, float headingDeg) =>
            FMath.WrapAngle((headingDeg - self.HeadingDeg) * FMath.Deg2Rad) * FMath.Rad2Deg;

        /// <summary>
        /// Home and down: out to the start of the final approach along the field's long axis,
        /// into the wind, then down the slope to a touchdown in the first part of the field, with
        /// the throttle back and the nose raised in the last few metres.
        /// </summary>
        ControlInput Land(Aircraft self, DuelSim world, Airfield field)
        {
            // Landing along the long axis, the end that faces the wind; in still air the end
            // nearer to the machine's way in.
            Vec3 d = field.halfWidth > field.halfLength ? field.Across : field.Along;
            float into = -Vec3.Dot(world.Wind, d);
            if (MathF.Abs(into) < 0.5f) into = Vec3.Dot(field.centre - self.pos, d);
            if (into < 0f) d = -d;
            float reach = MathF.Max(field.halfLength, field.halfWidth);
            Vec3 touch = field.centre - d * (0.6f * reach);
            touch.y = Ground(world, touch) + self.GearHeight;
            Vec3 right = Vec3.Cross(Vec3.Up, d);

            Vec3 rel = self.pos - touch;
            float along = Vec3.Dot(rel, d);          // negative before the touchdown point
            float side = Vec3.Dot(rel, right);
            float headingDeg = MathF.Atan2(d.x, d.z) * FMath.Rad2Deg;
            bool onFinal = along < 200f && along > -FinalLength - 300f && MathF.Abs(side) < 60f + 0.15f * -along
                           && MathF.Abs(TurnTo(self, headingDeg)) < 30f;
            float glide = touch.y + MathF.Max(0f, -along) * GlideSlope;
            float stall = self.spec.stallSpeed;
            // Too high near the field: round again.
            if (along > -400f && self.pos.y > glide + 25f) onFinal = false;
            if (!onFinal)
            {
                Vec3 entry = touch - d * FinalLength;
                float pattern = Ground(world, entry) + FinalLength * GlideSlope + self.GearHeight;
                return Fly(self, world, entry, pattern, 0.6f);
            }

            float agl = self.pos.y - (Ground(world, self.pos) + self.GearHeight);
            // Back on to the centre line, aiming a little way ahead along it.
            Vec3 aim = touch + d * (along + 300f);
            Vec3 flat = (aim - self.pos).Horizontal;
            float h = (self.HeadingDeg + FMath.Clamp(TurnTo(self, MathF.Atan2(flat.x, flat.z) * FMath.Rad2Deg), -20f, 20f)) * FMath.Deg2Rad;
            flat = new Vec3(MathF.Sin(h), 0f, MathF.Cos(h));
            float sink, power;
            bool flare = agl < 10f && along > -250f;
            if (!flare)
            {
                // On the slope: the nose holds the descent, the throttle the speed and the height.
                float ground = Vec3.Dot(self.vel, d);
                sink = FMath.Clamp(0.2f * (glide - self.pos.y), -4f, 2f) - MathF.Max(ground, 10f) * GlideSlope;
                power = FMath.Clamp(0.35f + 0.05f * (glide - self.pos.y) + 0.1f * (1.3f * stall - self.airspeed), 0f, 1f);
            }
            else
            {
                // The flare: the throttle back and the sink checked to a touch.
                sink = -0.4f - 0.12f * agl;
                power = 0.15f;
            }
            float climb = sink + 1.2f * (sink - self.vel.y);
            Vec3 want = (flat * MathF.Max(self.airspeed, 10f) + Vec3.Up * climb).Normalized;
            ControlInput input = FlightControl.SteerTo(self, want, 0.9f, !flare);
            input.throttleAxis = FMath.Clamp((power - self.throttle) * 6f, -1f, 1f);
            return input;
        }
    }
}
