using System;

namespace Barnstormer.Flight
{
    /// <summary>The AI opponent: keeps a short history of the target's state, reads it back delayed by the
    /// pilot's reaction time, flies toward where the target will be, and fires when it's close and within its
    /// skill profile's cone.</summary>
    public sealed class AcePilot : IPilot
    {
        public enum Mode { Attack, Extend, Evade, Recover, AvoidGround, Search, Patrol, StandOff }

        /// <summary>Aim-error multiplier for aircraft confined to a plane.</summary>
        public const float PlanarAimScale = 2.2f;

        public AceProfile profile;
        public Mode mode = Mode.Attack;
        public bool patrol;                    // just cruise the area

        /// <summary>Hold a position beside the target at cruise speed instead of engaging; guns only fire
        /// inside 160 m.</summary>
        public bool standOff;
        /// <summary>Spacing partner: pilot avoids getting this close (formation flying).</summary>
        public Aircraft wingman;
        /// <summary>Point the aircraft circles while cruising and from which containment is measured; the arena
        /// centre when unset.</summary>
        public Vec3? ownGround;

        private readonly Seen[] _history = new Seen[160];
        private int _head, _count;
        private readonly SimRandom _rng;
        private float _noiseX, _noiseY, _modeTimer, _extendTimer, _evadeTimer, _evadeCooldown;
        private float _jinkSign = 1f, _jinkTimer, _jamTimer;
        private float _lostTimer;       // since the target left line of sight
        private float _threatTimer;     // target behind + pointed at us
        private float _crowdTimer;      // sustained overshoot state (must persist, not blip)
        private Vec3 _evadeDir;
        private bool _coolingGuns;
        private Seen _lastSeen;         // state at the last sighting

        /// <summary>Storm avoidance: look-ahead time (s) and clearance (m) around storm cells.</summary>
        const float StormLookAhead = 6f, StormMargin = 140f;

        /// <summary>Difficulty scaling: aim multiplies the aim error, reaction multiplies the reaction time.</summary>
        public float difficultyAim = 1f, difficultyReaction = 1f;

        public AcePilot(AceProfile profile, uint seed = 7) { this.profile = profile; _rng = new SimRandom(seed); }

        public void Reset()
        {
            mode = patrol ? Mode.Patrol : Mode.Attack;
            _head = _count = 0; _noiseX = _noiseY = 0f;
            _modeTimer = 0f; _extendTimer = 0f; _evadeTimer = 0f; _evadeCooldown = 0f; _crowdTimer = 0f;
            _jamTimer = 0f; _lostTimer = 0f; _threatTimer = 0f;
            _coolingGuns = false;
            standOff = false;
        }

        public ControlInput Think(Aircraft self, Aircraft target, DuelSim world, float dt)
        {
            if (self.destroyed) return default;
            var mine = self.spec;
            _modeTimer += dt; _evadeCooldown = MathF.Max(0f, _evadeCooldown - dt);

            // Record the target's state; read back the delayed (reaction-lagged) snapshot.
            _history[_head] = new Seen { pos = target.pos, vel = target.vel, fwd = target.Forward };
            _head = (_head + 1) % _history.Length;
            if (_count < _history.Length) _count++;
            // Reaction delay in steps, capped at the samples recorded so far, so the read never
            // reaches an empty slot. At a 0.25 s reaction and a 1/60 s step the lag is 15; the
            // 160-slot ring bounds the usable delay to 159 steps.
            int lag = (int)MathF.Min(_count - 1, profile.reactionTime * difficultyReaction / MathF.Max(dt, 1e-4f));
            // Wraps a possibly negative index into the ring: with 160 slots, head 0 and lag 3,
            // (0-1-3)%160 is -4, and adding 160 then taking %160 again gives 156.
            var seen = _history[((_head - 1 - lag) % _history.Length + _history.Length) % _history.Length];
            // The lagged snapshot is pushed forward by its own age along its stale velocity, so
            // the pilot reacts late to manoeuvres but not to straight-line motion.
            seen.pos = seen.pos + seen.vel * (lag * dt);

            // Memory: line of sight refreshes the last sighting; once lost, it is extrapolated for at most 1.5 s
            // and then held. The first look after a reset counts as a sighting, so a pilot who starts out of sight
            // knows where his man was rather than steering for the world origin.
            bool los = world.CanSee(self, target) || target.destroyed;
            if (los || _count == 1) { _lastSeen = seen; _lostTimer = 0f; }
            else _lostTimer += dt;
            bool tracking = _lostTimer < 1.5f;
            // The lost target is extrapolated for at most 1.5 s and then frozen, so a long loss
            // never drives the aim point off to infinity.
            var tp = _lastSeen.pos + _lastSeen.vel * MathF.Min(_lostTimer, 1.5f);
            var tv = _lastSeen.vel;

            float v = MathF.Max(self.airspeed, 1f), agl = world.AltitudeAboveGround(self);
            float vs = mine.stallSpeed * MathF.Sqrt(Atmosphere.SeaLevelDensity / Atmosphere.Density(self.pos.y));
            float throttle = 1f;

            var heading = self.Forward;
            var flat = self.vel.Horizontal;
            var flightDir = (flat.SqrLength > 1f ? flat : heading.Horizontal).Normalized;

            // Aim direction: predicted intercept (velocity lead) plus mistake jitter, correlated across ~1.2 s
            // since a hand doesn't re-roll every step. OU filter: dX = -X/τ dt + σ√(2dt/τ)·u.
            const float jitterTau = 1.2f;
            // Aim error grows with gust strength through roughAir, and by a further factor of 1.6
            // in cloud; planar aircraft get PlanarAimScale on top.
            float aimSigma = profile.aimErrorDeg * difficultyAim * MathF.PI / 180f * (self.planar ? PlanarAimScale : 1f)
                           * (1f + profile.roughAir * world.weather.gust * (self.inCloud ? 1.6f : 1f))
                           * MathF.Sqrt(2f * dt / jitterTau);
            // The Gaussian step is already scaled by sqrt(2dt/tau) inside aimSigma, so the
            // steady-state spread stays near the profile's aim error whatever the time step.
            _noiseX += -_noiseX / jitterTau * dt + aimSigma * _rng.Gaussian;
            _noiseY += -_noiseY / jitterTau * dt + aimSigma * _rng.Gaussian;
            var toTarget = tp - self.pos;
            float range = MathF.Max(toTarget.Length, 1f);
            var leadDir = LeadDirection(self, tp, tv);
            var lateralRef = Vec3.Cross(Vec3.Up, leadDir); lateralRef = lateralRef.SqrLength > 1e-6f ? lateralRef.Normalized : self.Right;
            // Jitter fades in from 0 at 500 m to full at 250 m; at 375 m half the noise is
            // applied.
            float authority = FMath.InverseLerp(500f, 250f, range);   // full authority inside 250 m
            var aimRaw = leadDir + (lateralRef * _noiseX + Vec3.Cross(leadDir, lateralRef) * _noiseY) * authority;
            var dir = aimRaw.Normalized;
            if (self.planar) // scalar elevation/jitter would aim up/down the non-existent side axis
            {
                // Rotates leadDir by 90 degrees within the x-y plane, so planar jitter moves the
                // aim only up and down the plane.
                var vertical = leadDir + new Vec3(-leadDir.y, leadDir.x, 0f) * (_noiseY * authority);
                dir = vertical.Normalized;
            }
            float noseOff = Vec3.Angle(heading, dir);
            // Angle between the target's nose and the line from it to us; small means it is
            // pointing at us. This feeds the threat check.
            float theirOff = Vec3.Angle(_lastSeen.fwd, self.pos - tp); // their angle-off from seeing us

            bool cruise = patrol || target.destroyed;

            // ---- Priority 1: save your own skin (ground proximity before stall recovery). ----
            float descend = MathF.Max(0f, -self.vel.y);
            float descendFrac = FMath.Clamp(descend / v, 0f, 1f);
            // Cosine of the dive angle. turnR*(1-cos) below is the height lost pulling out of the
            // current dive along a circle.
            float diveCos = MathF.Sqrt(MathF.Max(0f, 1f - descendFrac * descendFrac));
            float cl = mine.cl0 + mine.clAlpha * profile.alphaUse * mine.alphaStall;
            float loadFactor = FMath.Clamp(MathF.Min(
                mine.maxLoadFactor, self.dynamicPressure * mine.wingAreaM2 * cl / mine.weightN), 1.15f, 8f);
            // Turn radius v^2/(g(n-1)), where n is the achievable load factor clamped to 1.15..8.
            // The floor of 0.3 on n-1 keeps the radius finite when little lift is available; at
            // 100 m/s with n=4 it is about 340 m.
            float turnR = v * v / (FMath.G * MathF.Max(loadFactor - 1f, 0.3f));
            float rollAlt = MathF.Abs(self.Bank) > 1f ? v * descendFrac * 1.4f : 0f;
            // Planar: only a near-inverted aircraft has to roll out first.
            if (self.planar) rollAlt = self.Up.y < 0.2f ? v * descendFrac * (self.HalfRollSeconds + 0.5f) : 0f;
            // Altitude needed to recover: arc loss scaled by groundMargin, sink during reaction
            // time, roll-out sink, plus a fixed 60 m buffer.
            float avoidAlt = (turnR * (1f - diveCos) * profile.groundMargin + v * descendFrac * (0.5f + profile.reactionTime) + rollAlt + 60f);
            // Flight-path ground check 2 s and 4 s ahead along the current velocity.
            float minPath = float.MaxValue;
            // Samples the projected path at 2 s and 4 s only, so rising ground between or beyond
            // those points is not seen.
            for (int k = 1; k <= 2; k++)
            {
                var fp = self.pos + self.vel * (2f * k);
                minPath = MathF.Min(minPath, fp.y - world.terrain.HeightAt(fp.x, fp.z));
            }
            bool pathLow = minPath < 60f && agl < 900f;
            bool dangerous = (descend > 1f && agl < avoidAlt) || agl < 70f || pathLow;
            if (dangerous) SetMode(Mode.AvoidGround);
            else if (mode == Mode.AvoidGround && (self.vel.y > 2f || agl > avoidAlt * 1.3f + 40f)) SetMode(cruise ? Mode.Patrol : Mode.Attack);
            // Lowers the AGL used by tactics to the path clearance plus half the current AGL, so
            // Shape limits climbing sooner near rising terrain. It runs after the mode decision,
            // so it does not change that decision.
            agl = MathF.Min(agl, MathF.Max(minPath, 0f) + 0.5f * agl);

            // Ground avoidance outranks stall recovery; its own steering is expected to handle a
            // slow aircraft.
            if (mode != Mode.AvoidGround)
            {
                // Enters recovery at 1.1 times the stall speed and leaves at 1.28 times; the gap
                // stops flipping between modes. vs is corrected for density, so it rises with
                // altitude.
                if (self.stalled || v < 1.1f * vs) SetMode(Mode.Recover);
                else if (mode == Mode.Recover && v > 1.28f * vs) SetMode(cruise ? Mode.Patrol : Mode.Attack);
            }

            ControlInput controls;
            switch (mode)
            {
                case Mode.Recover:
                    // Unload: nose slightly down along the flight path, elevator set for a small alpha.
                    controls = Steer(world, self, (flightDir - Vec3.Up * 0.25f).Normalized, 0.3f, true);
                    controls.pitch = FlightControl.ElevatorForAlpha(self, 0.03f);
                    break;
                case Mode.AvoidGround:
                {
                    Vec3 goUp = flightDir;
                    // With rising ground on the path, turn toward the lowest terrain 700 m out.
                    if (pathLow && !self.planar)
                    {
                        float bestHit = world.terrain.HeightAt(self.pos.x + flightDir.x * 700f, self.pos.z + flightDir.z * 700f);
                        var sideRef = Vec3.Cross(Vec3.Up, flightDir);
                        for (int k = -2; k <= 2; k++)
                        {
                            if (k == 0) continue;
                            float yaw = k * 0.6f;
                            var d2 = flightDir * MathF.Cos(yaw) + sideRef * MathF.Sin(yaw);
                            float hit = world.terrain.HeightAt(self.pos.x + d2.x * 700f, self.pos.z + d2.z * 700f);
                            // A side heading is taken only if its terrain is more than 25 m lower
                            // than the current best, so small differences keep the straight path.
                            // Offsets are ±0.6 and ±1.2 rad.
                            if (hit < bestHit - 25f) { bestHit = hit; goUp = d2; }
                        }
                    }
                    var up = goUp + Vec3.Up * (pathLow ? 0.5f : 0.35f);
                    controls = Steer(world, self, up.Normalized, 0.95f, false); break;
                }
                default:
                    controls = Tactics(self, world, dt, tp, tv, toTarget, range, dir, noseOff, theirOff, agl, v, vs, flightDir, tracking, cruise, ref throttle); break;
            }
            // Overspeed: near Vne cut the throttle; with the nose still down, pull out of the dive.
            float vne = profile.overspeedCare * mine.neverExceed;
            if (v > 0.9f * vne) throttle = MathF.Min(throttle, 0.1f);
            // Dive pull-out replaces whatever steering was chosen, except during ground avoidance,
            // which already climbs.
            if (v > 0.96f * vne && self.vel.y < 0f && mode != Mode.AvoidGround)
                controls = Steer(world, self, (flightDir + Vec3.Up * 0.1f).Normalized, 0.7f, false);
            bool pulling = los && !target.destroyed && !cruise;
            // Gun-heat discipline: an overheated gun cools down before it fires again.
            if (self.gunHeat > profile.burstHeatLimit) _coolingGuns = true;
            else if (self.gunHeat < MathF.Max(0.05f, profile.burstHeatLimit - 0.35f)) _coolingGuns = false;
            controls.fire = pulling && !_coolingGuns
                            && !self.jammed && range < profile.maxFireRange
                            && noseOff < profile.fireConeDeg * MathF.PI / 180f && self.ammo > 0
                            && (!(mode == Mode.StandOff && range > 160f));

            // Jam recovery: clear on a reaction-delayed timer rather than letting a jam end the match.
            controls.clearJam = false;
            if (self.jammed && self.clearTimer <= 0f)
            {
                _jamTimer += dt;
                if (_jamTimer >= profile.jamClearDelay) { controls.clearJam = true; _jamTimer = 0f; }
            }
            // Proportional throttle axis with a gain of 6; a 0.2 gap in throttle already saturates
            // the axis at ±1.
            controls.throttleAxis = FMath.Clamp((throttle - self.throttle) * 6f, -1f, 1f);
            return controls;
        }

        ControlInput Tactics(Aircraft self, DuelSim world, float dt,
            Vec3 tp, Vec3 tv, Vec3 toTarget, float range, Vec3 aimDir,
            float noseOff, float theirOff, float agl, float v, float vs,
            Vec3 heading, bool tracking, bool cruise, ref float throttle)
        {
            var mine = self.spec;
            float careSpeed = profile.overspeedCare * mine.neverExceed;

            // Vertical shape: climbing is allowed only with height and airspeed to spare.
            Vec3 Shape(Vec3 dir)
            {
                // Climb allowance is zero below 90 m AGL, reaches 0.75 by 440 m, and also falls to
                // zero as speed nears 97% of the careful Vne.
                float maxUp = MathF.Min(FMath.Clamp((agl - 90f) / 350f, 0f, 1f) * 0.75f,
                                        0.9f * FMath.InverseLerp(0.97f * careSpeed, 0.72f * careSpeed, v));
                // Desired climb slope scales with speed margin, from -0.05 at 1.25 vs up to 0.95
                // at 2 vs.
                float desire = FMath.Lerp(-0.05f, 0.95f, FMath.InverseLerp(1.25f * vs, 2f * vs, v));
                // The MathF.Max keeps the clamp range valid when desire falls below -maxUp.
                float y = FMath.Clamp(dir.y, -maxUp, MathF.Max(desire, -maxUp));
                if (y == dir.y) return dir;
                var h = dir.Horizontal; if (h.SqrLength < 1e-4f) h = heading;
                // Rescales the horizontal part so the result stays a unit vector with the clamped
                // vertical part.
                h = h.Normalized * MathF.Sqrt(MathF.Max(0f, 1f - y * y));
                return new Vec3(h.x, y, h.z);
            }

            // Cruise: hold 150 m above the start altitude; planar aircraft shuttle between ±1,300 m.
            if (cruise && self.planar)
            {
                throttle = 0.8f;
                float xturn = self.pos.x > 1300f ? -1f : self.pos.x < -1300f ? 1f : self.vel.x >= 0f ? 1f : -1f;
                var ySteer = new Vec3(xturn, FMath.Clamp((world.startAltitude + 150f - self.pos.y) / 500f, -0.2f, 0.2f), 0f);
                return Steer(world, self, Shape(ySteer.Normalized), 0.5f, gentle: true);
            }
            // Others orbit the ground point at about 1,100 m.
            if (cruise)
            {
                throttle = 0.8f;
                var w = self.pos - (ownGround ?? world.arenaCentre);
                var hh = w.Horizontal; float d = MathF.Max(hh.Length, 1f);
                var hdir = hh / d;
                // The tangent gives the orbit; the radial term pushes inward outside 1,100 m and
                // outward inside it, at most 0.8.
                var dirX = Vec3.Cross(Vec3.Up, hdir) + hdir * FMath.Clamp((1100f - d) / 500f, -0.8f, 0.8f);
                dirX = dirX.Normalized + Vec3.Up * FMath.Clamp((world.startAltitude + 150f - self.pos.y) / 500f, -0.2f, 0.2f);
                return Steer(world, self, dirX.Normalized, 0.45f, gentle: true);
            }

            // Containment: heading outbound past 2,300 m from the ground point turns back.
            var cw = self.pos - (ownGround ?? world.arenaCentre);
            var hd = cw.Horizontal;
            // Turns home past 2,300 m, unless engaged within 400 m; past 2,800 m it turns home
            // regardless. Only outbound motion triggers it.
            if (hd.Length > 2300f && Vec3.Dot(hd, self.vel) > 0f && (hd.Length > 2800f || range > 400f))
            {
                var home = Shape(((-hd).Normalized + Vec3.Up * FMath.Clamp((0.8f * world.startAltitude - self.pos.y) / 800f, -0.1f, 0.2f)).Normalized);
                return Steer(world, self, home, 0.7f, false);
            }

            // Momentary loss is handled by target memory; only a lost target past memory flips the mode.
            if (!tracking && mode != Mode.Search) SetMode(Mode.Search);
            else if (tracking && mode == Mode.Search) SetMode(Mode.Attack);

            // Threat: the target close, pointed at us and off our nose; sustained long enough, we break.
            bool threatShape = tracking && range < 340f && theirOff < 0.38f && noseOff > 0.8f;
            // Threat builds at real time and decays twice as fast, so brief exposures do not add
            // up to a break.
            _threatTimer = threatShape ? _threatTimer + dt : MathF.Max(0f, _threatTimer - 2f * dt);
            // More alert profiles break sooner: a threat held for 1.1 s at alertness 0, 0.12 s at
            // 1.
            float alert = FMath.Lerp(1.1f, 0.12f, profile.evadeAlertness);
            if (mode != Mode.Evade && _evadeCooldown <= 0f && _threatTimer > alert)
            {
                SetMode(Mode.Evade);
                _evadeTimer = 0f;
                _threatTimer = 0f;
                // Break toward the threat's side, diving a little when high; hide in a nearby cloud bank if
                // the profile allows.
                float side = Vec3.Dot(self.Right, tp - self.pos) >= 0f ? 1f : -1f;
                var lateral = Vec3.Cross(Vec3.Up, heading) * side;
                _evadeDir = (lateral + heading * 0.2f - Vec3.Up * (agl > 400f ? 0.25f : 0f)).Normalized;
                // Cloud hiding is skipped while storm cells are active, so the pilot does not
                // steer into a storm.
                if (profile.usesClouds && world.weather.cellBreakSeconds <= 0f && world.clouds is CloudBankField cb
                    && cb.Nearest(self.pos, out var nearBank, out float nd) && nd < 900f)
                    _evadeDir = (nearBank.Centre - self.pos).Normalized;
            }

            // Stand-off: hold a position beside the target at cruise speed.
            if (standOff && mode != Mode.Evade && tracking)
            {
                SetMode(Mode.StandOff);
                throttle = 0.8f;
                var away = self.pos - tp; var awayH = away.Horizontal;
                var side = awayH.SqrLength > 100f ? awayH.Normalized : self.Right.Horizontal.Normalized;
                const float standGap = 420f;
                var br = self.planar ? tp + new Vec3(side.x >= 0f ? 520f : -520f, 220f, 0f) - self.pos
                                     : (tp + side * standGap + Vec3.Up * 130f - self.pos);
                var dirSO = br.Length > 150f ? br.Normalized : (tv.Horizontal.SqrLength > 1f ? tv.Horizontal.Normalized : heading);
                return Steer(world, self, Shape(KeepClear(self, dirSO)), 0.6f, false);
            }
            if (!standOff && mode == Mode.StandOff) SetMode(Mode.Attack);

            switch (mode)
            {
                case Mode.Evade:
                    _evadeTimer += dt;
                    // The break ends once the threat clears, or after 4.5 s.
                    if ((!threatShape && _evadeTimer > 1.2f) || _evadeTimer > 4.5f) { SetMode(Mode.Attack); _evadeCooldown = 1.2f; goto default; }
                    // Slow with height to spare: trade height for speed.
                    if (v < 1.3f * vs && agl > 350f) return Steer(world, self, Shape((heading - Vec3.Up * 0.6f).Normalized), 0.6f, false);
                    // Jink: reverse the vertical offset every 0.7–1.2 s.
                    _jinkTimer -= dt;
                    // Flipping the sign at each random interval makes the vertical offset
                    // alternate.
                    if (_jinkTimer <= 0f) { _jinkTimer = 0.7f + 0.5f * _rng.Value; _jinkSign = -_jinkSign; }
                    {
                        var evasionDir = _evadeDir + Vec3.Up * (0.12f * _jinkSign);
                        // Planar evaders cannot jink off-axis.
                        if (self.planar)
                        {
                            var deviation = self.Up + self.Forward * (0.45f + 0.25f * _jinkSign);
                            evasionDir = deviation.Normalized;
                        }
                        return Steer(world, self, Shape(evasionDir.Normalized), profile.alphaUse, false);
                    }

                case Mode.Search:
                    var lastDir = _lastSeen.pos - self.pos;
                    if (lastDir.Length > 300f) return Steer(world, self, Shape(lastDir.Normalized), 0.6f, false);   // straight to where he was
                    var sweep = heading + Vec3.Cross(Vec3.Up, heading) * 0.9f;   // then orbit
                    var dirS = sweep.Normalized;
                    if (self.planar) dirS = heading;   // never sweep off the planar axis
                    return Steer(world, self, dirS, 0.55f, gentle: true);

                case Mode.Extend:
                    _extendTimer -= dt;
                    if (_extendTimer <= 0f) { SetMode(Mode.Attack); goto default; }
                    var back = -toTarget.Horizontal;
                    var climbDir = back.SqrLength > 1f ? back.Normalized : heading;
                    float climb = v > 0.8f * mine.topSpeed ? 0.15f : -0.12f;
                    if (agl < 250f) climb = MathF.Max(climb, 0.05f);   // no diving when low
                    return Steer(world, self, Shape((climbDir + Vec3.Up * climb).Normalized), 0.6f, false);

                default: // Attack
                    // After an overshot pass, occasionally extend, per the profile's energy bias.
                    if (range < 260f && noseOff > 1.9f && _modeTimer > 2f && _rng.Value < profile.energyBias * dt * 2.5f && agl > 200f)
                    { SetMode(Mode.Extend); _extendTimer = 1.5f + 3.5f * profile.energyBias; goto case Mode.Extend; }
                    // Sustained slow, close overshoot: extend (timer-gated, so a blip doesn't commit).
                    bool overshoot = range < 110f && tv.Length < 1.25f * vs && Vec3.Dot(_lastSeen.fwd, toTarget) > 0f && self.gunHeat < 0.05f;
                    _crowdTimer = overshoot ? _crowdTimer + dt : MathF.Max(0f, _crowdTimer - 2f * dt);
                    if (_crowdTimer > 4f && agl > 200f) { _crowdTimer = 0f; SetMode(Mode.Extend); _extendTimer = 6f; goto case Mode.Extend; }

                    var desired = range < 650f ? aimDir : toTarget.Normalized;   // closing: fly the lead
                    // Climb to meet a high, distant target.
                    if (range > 900f && tp.y > self.pos.y + 120f && v > 1.4f * vs)
                        desired = (toTarget.Horizontal.Normalized + Vec3.Up * 0.16f).Normalized;
                    desired = Shape(KeepClear(self, desired));
                    // Collision avoidance only in mutual closure.
                    float closure = -Vec3.Dot(tv - self.vel, toTarget.Normalized);
                    // Pull up along our own lift vector only when within 45 m and still closing.
                    if (range < 45f && closure > 0f) desired = (desired + self.Up * 1.2f).Normalized;   // genuinely imminent
                    // Behind the target and closing: ease the throttle to hold range.
                    if (Vec3.Dot(_lastSeen.fwd, toTarget) > 0.3f * range && noseOff < 0.6f && range < 450f)
                    {
                        // The throttle drives the closure rate toward a target that grows with
                        // range past 70 m; a more energetic profile closes faster.
                        float ramp = FMath.Clamp((range - 70f) * FMath.Lerp(0.12f, 0.22f, profile.energyBias), -4f, 45f);
                        throttle = FMath.Clamp(0.6f + (ramp - closure) * 0.12f, 0.05f, 1f);
                    }
                    // Line-of-sight rate feeds the steering inside 650 m; more alpha when nearly on the nose.
                    var lineRate = range < 650f ? Vec3.Cross(toTarget, tv - self.vel) / (range * range) : Vec3.Zero;
                    float alpha = range < 260f && noseOff < 0.25f ? MathF.Min(0.97f, profile.alphaUse + 0.12f) : profile.alphaUse;
                    return Steer(world, self, desired, alpha, false, lineRate);
            }
        }

        /// <summary>Steer around storm cells first; while bending around one, press at least 85% alpha and drop
        /// the rate feedforward.</summary>
        ControlInput Steer(DuelSim world, Aircraft self, Vec3 dir, float alphaFrac, bool gentle,
                           Vec3 dirRate = default)
        {
            dir = AvoidStorm(world, self, dir, out bool storm);
            // While bending around a storm, gentle steering is turned off and at least 85% alpha
            // is used so the turn is decisive.
            return FlightControl.SteerTo(self, dir, storm ? MathF.Max(alphaFrac, 0.85f) : alphaFrac,
                                         gentle && !storm, storm ? Vec3.Zero : dirRate);
        }

        Vec3 AvoidStorm(DuelSim world, Aircraft self, Vec3 dir, out bool bent)
        {
            bent = false;
            // Storm checks are skipped during ground avoidance; terrain takes precedence.
            if (world.weather.cellBreakSeconds <= 0f || mode == Mode.AvoidGround) return dir;
            var want = dir.Normalized;
            float speed = MathF.Max(self.airspeed, 25f);
            if (world.StormCellAt(self.pos, StormMargin, out var current))
            {
                bent = true;
                var away = new Vec3(self.pos.x - current.x, 0f, self.planar ? 0f : self.pos.z - current.z);
                away = away.SqrLength > 1f ? away.Normalized : self.vel.Horizontal.SqrLength > 1f ? self.vel.Horizontal.Normalized : self.Forward;
                // In the lower half of the cell the aircraft is sent downward. Planar aircraft
                // climb or dive at 0.9, others at 0.35 down or 0.1 up.
                bool low = self.pos.y - current.baseY < 0.5f * current.height;
                return (away + Vec3.Up * (self.planar ? (low ? -0.9f : 0.9f) : (low ? -0.35f : 0.1f))).Normalized;
            }
            for (int i = 1; i <= 4; i++)
            {
                float ahead = StormLookAhead * i / 4f;
                // The probe path blends 60% wanted direction with 40% current velocity and looks
                // out to 6 s in quarter steps.
                var path = self.pos + (want * 0.6f + self.vel.Normalized * 0.4f) * (speed * ahead);
                if (!world.StormCellAt(path, StormMargin, out var bank)) continue;
                bent = true;
                if (self.planar)
                {
                    bool descend = self.pos.y < bank.baseY + 40f && world.AltitudeAboveGround(self) > 250f;
                    float side = self.pos.x < bank.x ? -1f : 1f;
                    if (!descend) return new Vec3(side, 0.1f, 0f).Normalized;
                    return new Vec3(-side, -0.25f, 0f).Normalized;
                }
                var repulse = new Vec3(self.pos.x - bank.x, 0f, self.pos.z - bank.z);
                var away = repulse.SqrLength > 1f ? repulse.Normalized : -want.Horizontal.Normalized;
                var lateral = Vec3.Cross(Vec3.Up, away);
                if (Vec3.Dot(lateral, want) < 0f) lateral = -lateral;   // keep the turn the pilot already chose
                // Nearer hits push harder away: urgency is 1 at 1.5 s and 0.25 at 6 s.
                float urgency = 1f - (i - 1) / 4f;
                return (lateral + away * (0.35f + 0.9f * urgency) + Vec3.Up * FMath.Clamp(want.y, -0.2f, 0.2f)).Normalized;
            }
            return dir;
        }

        /// <summary>Back off when the wingman is close — formation flying by deflecting the aim.</summary>
        Vec3 KeepClear(Aircraft self, Vec3 dir)
        {
            if (wingman == null || wingman.destroyed) return dir;
            var away = self.pos - wingman.pos; float d = away.Length;
            if (d > 80f || d < 0.1f) return dir;
            // The push grows linearly from 0 at 80 m to 1.5 at contact. The check below 0.1 m
            // avoids dividing by near zero.
            return (dir + away / d * (1.5f * (1f - d / 80f))).Normalized;
        }

        /// <summary>Intercept aim: refines the bullet's time of flight three times, including the gravity drop.</summary>
        public static Vec3 LeadDirection(Aircraft self, Vec3 tp, Vec3 tv)
        {
            float muzzleSpeed = self.spec.guns.muzzleVelocity;
            var relative = tp - self.MuzzlePosition;
            var relVel = tv - self.vel;
            float t = relative.Length / muzzleSpeed;
            Vec3 interceptPoint = relative;
            for (int i = 0; i < 3; i++)
            {
                // Gravity drop is compensated by aiming above the target by g*t^2/2; three passes
                // refine the flight time.
                interceptPoint = relative + relVel * t + new Vec3(0f, 0.5f * FMath.G * t * t, 0f);
                t = interceptPoint.Length / muzzleSpeed;
            }
            return interceptPoint.Normalized;
        }

        /// <summary>
        /// The mode timer restarts only on a real change, so re-asserting the same mode keeps its
        /// age.
        /// </summary>
        void SetMode(Mode m) { if (mode != m) { mode = m; _modeTimer = 0f; } }

        struct Seen { public Vec3 pos, vel, fwd; }
    }
}
