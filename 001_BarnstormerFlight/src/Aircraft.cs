/*
 * Simulates one aircraft: its airborne flight, its ground roll and takeoff, damage and fire,
 * gunfire, and hit testing against its shape. Step turns a ControlInput into surface deflections,
 * engine power, aerodynamic forces and body-rate changes, then integrates attitude, velocity and
 * position. StepOnGround does the same for taxiing and hands over to flight once lift beats
 * weight; TouchDown hands flight back to the ground. ApplyDamage, EngineTrouble, Wreck and Destroy
 * change the health and flags that both steppers read, and a destroyed aircraft is then flown by
 * scripted inputs. StepGuns spawns rounds through a callback, and TryHit tests a shot segment
 * against boxes in the body frame.
 */
using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// Mutable state of one aircraft, kept in public fields that callers read and write directly
    /// between steps.
    /// </summary>
    public sealed class Aircraft
    {
        /// <summary>
        /// The reference is fixed at construction, but the constructor may still fill in the spec's
        /// derived values first.
        /// </summary>
        public readonly AircraftSpec spec;
        public int id;

        public Vec3 pos;
        public Quat rot = Quat.Identity;
        public Vec3 vel;

        /// <summary>
        /// Body angular rates. Step clamps them to ±6 for pitch, ±8 for roll and ±4 for yaw.
        /// </summary>
        public float pitchRate, rollRate, yawRate;

        /// <summary>
        /// Control surface positions in -1..1. They move toward the stick at 5, 6 and 5 units per
        /// second, so a full elevator throw from centre takes 0.2 s.
        /// </summary>
        public float elevator, aileron, rudder;
        public float throttle = 0.8f;
        /// <summary>
        /// Actual engine output in 0..1. It trails the throttle at 1.4 per second, mapping throttle
        /// 0 to an idle of 0.06 and throttle 1 to 1.
        /// </summary>
        public float enginePower01 = 0.8f;
        public bool engineCut;

        /// <summary>
        /// Time spent under negative or positive g. Step cuts the engine after 0.5 s below -0.3 g
        /// and restarts it after 0.4 s above 0.1 g.
        /// </summary>
        float _negGTimer, _posGTimer;

        /// <summary>
        /// Both start at the spec's full values. Either one reaching zero through ApplyDamage
        /// destroys the aircraft.
        /// </summary>
        public float engineHealth, airframeHealth;
        public bool onFire;
        /// <summary>
        /// Burn time since ignition. The fire destroys the aircraft at FireBurnSeconds unless
        /// fireDiveTimer, which counts continuous time above FireOutSpeed, reaches FireOutSeconds
        /// first.
        /// </summary>
        public float fireTimer;
        public float fireDiveTimer;
        /// <summary>
        /// Grows while above neverExceed and drains at one second per second below it. While it is
        /// nonzero, airframe destruction is counted as a break-up.
        /// </summary>
        public float overspeedTimer;
        public float damageTakenScale = 1f;

        /// <summary>
        /// Running totals of engine health lost to hits, to over-revving and to EngineTrouble.
        /// </summary>
        public float engineShot;
        public float engineWorn;
        public float engineFault;

        /// <summary>
        /// destroyed sends the aircraft into the scripted wreck spiral. wrecked marks a ground
        /// accident that leaves it stopped on the ground with the engine cut.
        /// </summary>
        public bool destroyed;
        public bool wrecked;
        /// <summary>
        /// When set, a ground loop that breaks the airframe calls Wreck instead of Destroy.
        /// </summary>
        public bool gradedArrivals;
        public DestroyCause cause;
        public float timeSinceDestroyed;
        public bool onGround;

        public bool stallAssist;
        public float aimAssistConeDeg;
        public float aimAssistWeight;
        public bool aimAssist => aimAssistConeDeg > 0f;

        /// <summary>
        /// OverRev is the revs fraction above which the full model wears the engine. FullPullFactor
        /// raises the manoeuvre pressure in the full model. FullStrengthMargin is added to the
        /// spec's load limit there.
        /// </summary>
        public const float OverRev = 1.18f;
        public const float FullPullFactor = 1.35f;
        public const float FullStrengthMargin = 0.4f;
        public bool fullModel;
        public bool overRevving;
        public bool overstressed;
        /// <summary>
        /// _wreckSpin is ±1, set by Destroy to pick the spiral direction. _swing is the ground-loop
        /// yaw state built up by GroundSwing.
        /// </summary>
        float _wreckSpin = 1f;
        float _swing;

        /// <summary>
        /// A dead engine reads 0.3. A live one reads 0.45 to 1; for example, power 0.8 gives 0.45 +
        /// 0.44 = 0.89.
        /// </summary>
        public float Revs01 => engineHealth <= 0f ? 0.3f : 0.45f + 0.55f * enginePower01;

        /// <summary>
        /// Zero when parked or destroyed. A running engine reads the larger of Revs01 and a
        /// windmill estimate that scales with airspeed over top speed. Otherwise only the windmill
        /// term is used, with a power factor of 0.55. Example: an engine that is off, at half top
        /// speed, reads 0.55 × 0.5 = 0.275.
        /// </summary>
        public float RevsCounted01 => parked || destroyed ? 0f : (engineHealth > 0f && !engineCut
            ? MathF.Max(Revs01,
                (0.55f + 0.45f * enginePower01) * MathF.Max(0f, airspeed) / spec.topSpeed)
            : (0.55f + 0.45f * (engineHealth > 0f && !engineCut ? enginePower01 : 0f))
            * MathF.Max(0f, airspeed) / spec.topSpeed);

        /// <summary>
        /// Planar mode keeps flight in the x-y plane. planarRoll is the roll about the flight path,
        /// and it moves toward a target that steps in half turns.
        /// </summary>
        public bool planar;
        public float planarRoll;
        float _planarRollTarget;
        public bool RollingOver => planar && MathF.Abs(planarRoll - _planarRollTarget) > 0.001f;
        /// <summary>
        /// Seconds for a half roll. Example: maxRollRateDeg of 220 gives 0.5 s.
        /// </summary>
        public float HalfRollSeconds => 110f / spec.maxRollRateDeg;

        /// <summary>
        /// gunHeat runs from 0 to 1. _fireAccumulator holds fractional rounds owed, and
        /// _roundCounter sets which gun fires and the tracer cadence.
        /// </summary>
        public int ammo;
        public float gunHeat;
        public bool jammed;
        public float clearTimer;
        float _fireAccumulator;
        int _roundCounter;
        public int roundsFired;
        public int roundsHit;

        /// <summary>
        /// Derived each step from the state. alpha and beta are in radians, airspeed is measured
        /// relative to airMass, and loadFactor is lift divided by weight.
        /// </summary>
        public float alpha, beta, loadFactor, airspeed, thrust, dynamicPressure;
        public bool stalled;
        public bool inCloud;
        public float cloudTime;

        public bool inStormCore;
        public float stormTime;
        public int team;
        public IPilot pilot;
        public Aircraft target;

        public bool parked;
        public bool taxiing;
        public bool canLand;
        public float groundSpeed;
        public float groundPitch;
        /// <summary>
        /// Uses the spec's gear height, or else 14% of the span; for example, a 9 m span gives 1.26
        /// m.
        /// </summary>
        public float GearHeight => spec.gearHeightM > 0f ? spec.gearHeightM : 0.14f * spec.spanM;
        public bool Airborne => !parked && !taxiing && !onGround;
        float _groundHeading;
        public int bombs;
        /// <summary>
        /// 11 degrees in radians. This is the nose-up sitting attitude on the gear, and the upper
        /// clamp for ground pitch.
        /// </summary>
        public const float TailDownPitch = 11f * MathF.PI / 180f;
        public bool inMist;
        /// <summary>
        /// Wind velocity. It is subtracted from vel to get the air-relative velocity used for
        /// airspeed, alpha and beta.
        /// </summary>
        public Vec3 airMass;

        public Vec3 Forward => rot.Rotate(Vec3.Forward);
        public Vec3 Up => rot.Rotate(Vec3.Up);
        public Vec3 Right => rot.Rotate(Vec3.Right);

        public float AirspeedKmh => airspeed * 3.6f;
        public bool Alive => !destroyed;
        /// <summary>
        /// Zero when wings are level and upright. It is positive when the right wing is down and
        /// about ±π when inverted.
        /// </summary>
        public float Bank => MathF.Atan2(-Right.y, Up.y);
        /// <summary>
        /// Forward.y is clamped because rounding can push it just past ±1, where Asin would return
        /// NaN.
        /// </summary>
        public float Pitch => MathF.Asin(FMath.Clamp(Forward.y, -1f, 1f));

        /// <summary>
        /// Runs from 0 to 360. It is 0 with the nose along +z and 90 along +x.
        /// </summary>
        public float HeadingDeg
        {
            get
            {
                Vec3 f = Forward;
                float h = MathF.Atan2(f.x, f.z) * FMath.Rad2Deg;
                return h < 0f ? h + 360f : h;
            }
        }

        /// <summary>
        /// 28% of the length ahead of the origin and 0.45 m above it, along the body axes.
        /// </summary>
        public Vec3 MuzzlePosition => pos + Forward * (0.28f * spec.lengthM) + Up * 0.45f;

        public const float FireBurnSeconds = 10f;
        /// <summary>
        /// 220 km/h expressed in m/s, about 61.1.
        /// </summary>
        public const float FireOutSpeed = 220f / 3.6f;
        public const float FireOutSeconds = 3f;

        /// <summary>
        /// Copies the full health values and ammo from the spec. The pose stays at its defaults
        /// until Reset or PlaceOnGround is called.
        /// </summary>
        public Aircraft(AircraftSpec spec, int id)
        {
            if (!spec.derived) spec.Derive();
            this.spec = spec;
            this.id = id;
            engineHealth = spec.engineHealth;
            airframeHealth = spec.airframeHealth;
            ammo = spec.ammo;
        }

        /// <summary>
        /// Re-initialises every flight, damage, gun and ground field for a fresh airborne start at
        /// the given speed along the heading.
        /// </summary>
        public void Reset(Vec3 position, float headingDeg, float speed)
        {
            pos = position;
            rot = Quat.Heading(headingDeg);
            // In planar mode the aircraft faces ±x according to the heading, with z snapped to 0.
            // Facing west uses theta π and roll π, and PlanarAttitude then gives up = (0,1,0), so
            // it still starts upright.
            if (planar)
            {
                bool faceWest = Forward.x < 0f;
                pos.z = 0f;
                planarRoll = _planarRollTarget = faceWest ? MathF.PI : 0f;
                rot = PlanarAttitude(faceWest ? MathF.PI : 0f, planarRoll);
            }
            // airMass is zeroed below, so setting airspeed straight to speed matches this
            // velocity.
            vel = Forward * speed;
            pitchRate = rollRate = yawRate = 0f;
            elevator = aileron = rudder = 0f;
            throttle = enginePower01 = 0.85f;
            engineCut = false;
            _negGTimer = _posGTimer = 0f;
            engineHealth = spec.engineHealth;
            airframeHealth = spec.airframeHealth;
            engineShot = engineWorn = engineFault = 0f;
            onFire = false;
            fireTimer = fireDiveTimer = overspeedTimer = 0f;
            destroyed = false;
            wrecked = false;
            cause = DestroyCause.None;
            timeSinceDestroyed = 0f;
            onGround = false;
            ammo = spec.ammo;
            gunHeat = 0f;
            jammed = false;
            clearTimer = 0f;
            // Primed at one whole round, so the first trigger press fires at once.
            _fireAccumulator = 1f;
            _roundCounter = 0;
            roundsFired = roundsHit = 0;
            inCloud = false;
            inMist = false;
            cloudTime = 0f;
            stalled = false;
            airMass = Vec3.Zero;
            inStormCore = false;
            stormTime = 0f;
            overRevving = false;
            overstressed = false;
            _swing = 0f;
            gunnerFiring = false;
            gunnerBurst = gunnerRest = gunnerRounds = 0f;
            gunnerCount = 0;
            target = null;
            airspeed = speed;
            alpha = 0f;
            beta = 0f;
            loadFactor = 1f;
            parked = false;
            taxiing = false;
            groundSpeed = 0f;
            groundPitch = 0f;
        }

        /// <summary>
        /// Starts a standing taxi: zero speed, tail down, throttle closed and the engine at its
        /// 0.06 idle. _landed is cleared so the extra landing brake and the liftoff block don't
        /// apply.
        /// </summary>
        public void PlaceOnGround(Vec3 position, float headingDeg)
        {
            Reset(position, headingDeg, 0f);
            taxiing = true;
            groundSpeed = 0f;
            groundPitch = TailDownPitch;
            _groundHeading = headingDeg * FMath.Deg2Rad;
            _landed = false;
            throttle = 0f;
            enginePower01 = 0.06f;
            GroundPose(position.y);
        }

        /// <summary>
        /// Moves the aircraft far below the world and stops it. No other state is reset, and
        /// RevsCounted01 reads 0 while parked.
        /// </summary>
        public void Park()
        {
            parked = true;
            taxiing = false;
            pos = new Vec3(0f, -5000f, 0f);
            vel = Vec3.Zero;
        }

        /// <summary>
        /// Set by TouchDown. It multiplies rolling friction by LandedBrake and blocks liftoff until
        /// the throttle passes 0.6.
        /// </summary>
        bool _landed;
        public bool Landed => _landed;
        public const float LandedBrake = 1.5f;

        /// <summary>
        /// Turns flight into a ground roll. Heading comes from the nose's horizontal direction,
        /// then velocity if the nose is near vertical, then +z. Ground speed is the forward
        /// component of velocity, never negative, and pitch is clamped to -2..11 degrees.
        /// </summary>
        public void TouchDown(float groundY)
        {
            Vec3 flat = Forward.Horizontal;
            if (flat.SqrLength < 0.0001f) flat = vel.Horizontal;
            flat = flat.SqrLength > 1e-6f ? flat.Normalized : Vec3.Forward;
            _groundHeading = MathF.Atan2(flat.x, flat.z);
            groundSpeed = MathF.Max(0f, Vec3.Dot(vel, flat));
            groundPitch = FMath.Clamp(Pitch, -2f * MathF.PI / 180f, TailDownPitch);
            taxiing = true;
            _landed = true;
            pitchRate = rollRate = yawRate = 0f;
            stalled = false;
            GroundPose(groundY);
        }

        /// <summary>
        /// Rebuilds rotation, height and velocity from heading, groundPitch and groundSpeed. The
        /// aircraft sits GearHeight above groundY, and vertical speed is discarded.
        /// </summary>
        void GroundPose(float groundY)
        {
            Vec3 flat = new Vec3(MathF.Sin(_groundHeading), 0f, MathF.Cos(_groundHeading));
            Vec3 f = flat * MathF.Cos(groundPitch) + Vec3.Up * MathF.Sin(groundPitch);
            rot = Quat.LookRotation(f, Vec3.Up);
            pos.y = groundY + GearHeight;
            vel = flat * groundSpeed;
        }

        /// <summary>
        /// One taxi tick: controls, air-relative run speed, thrust, attitude, forces, speed,
        /// steering, movement, then the liftoff check. friction is a rolling coefficient applied to
        /// weight not carried by lift.
        /// </summary>
        public void StepOnGround(float dt, in ControlInput input, float groundY, float friction)
        {
            var s = spec;
            elevator = FMath.MoveTowards(elevator, FMath.Clamp(input.pitch, -1f, 1f), 5f * dt);
            aileron = FMath.MoveTowards(aileron, FMath.Clamp(input.roll, -1f, 1f), 6f * dt);
            rudder = FMath.MoveTowards(rudder, FMath.Clamp(input.yaw, -1f, 1f), 5f * dt);
            throttle = FMath.Clamp01(throttle + FMath.Clamp(input.throttleAxis, -1f, 1f) * 0.5f * dt);

            Vec3 flat = new Vec3(MathF.Sin(_groundHeading), 0f, MathF.Cos(_groundHeading));
            // Wind along the heading is subtracted, so a headwind adds run speed. Example: 10 m/s
            // ground speed with a 5 m/s headwind gives an airMass·flat of -5 and a runSpeed of 15.
            float runSpeed = groundSpeed - Vec3.Dot(airMass, flat);
            airspeed = MathF.Abs(runSpeed);
            float rho = Atmosphere.Density(pos.y);
            float q = 0.5f * rho * runSpeed * runSpeed;
            dynamicPressure = q;
            float qS = q * s.wingAreaM2;

            float enginePowerOk = engineCut || engineHealth <= 0f ? 0f : FMath.Lerp(0.06f, 1f, throttle);
            enginePower01 = FMath.MoveTowards(enginePower01, enginePowerOk, 1.4f * dt);
            // Thrust scales from 35% at nearly zero engine health to 100% at full health; for
            // example, half health gives 0.675.
            float eh = engineHealth <= 0f ? 0f : FMath.Lerp(0.35f, 1f, FMath.Clamp01(engineHealth / s.engineHealth));
            thrust = s.Thrust(MathF.Max(0f, runSpeed), enginePower01 * eh, pos.y);

            // The lift blend is 0 below 30% of stall speed and 1 above 70%. As it rises, the
            // attitude eases from tail-down to level, and the elevator adds up to ±TailDownPitch
            // scaled by the blend.
            float lift = FMath.SmoothStep(0.3f * s.stallSpeed, 0.7f * s.stallSpeed, runSpeed);
            float groundAttitude = FMath.Lerp(TailDownPitch, 0f, lift) + elevator * lift * TailDownPitch;
            float prevPitch = groundPitch;
            // Pitch slews at 25 degrees per second and stays within -2..11 degrees.
            groundPitch = FMath.MoveTowards(groundPitch, FMath.Clamp(groundAttitude, -2f * MathF.PI / 180f, TailDownPitch), 25f * MathF.PI / 180f * dt);
            alpha = groundPitch;
            beta = 0f;
            float cl = s.LiftCoefficient(alpha);
            float lifted = qS * cl;
            float drag = qS * (s.DragCoefficient(alpha, cl) + 0.012f);
            // Only weight not carried by lift presses on the wheels. A tail-down attitude above 8
            // degrees adds 0.26 of extra drag coefficient.
            float normal = MathF.Max(0f, s.weightN - lifted);
            float tailDownRolling = groundPitch > 8f * MathF.PI / 180f ? 0.26f : 0f;
            float deceleration = (friction + tailDownRolling) * normal * (_landed ? LandedBrake : 1f);

            float forceAlongMotion = thrust - drag * MathF.Sign(runSpeed);
            // A stopped aircraft stays put until net thrust exceeds friction, so friction can
            // never push it backwards. Otherwise speed is integrated and floored at 0.
            if (groundSpeed < 0.05f && forceAlongMotion < deceleration) groundSpeed = 0f;
            else groundSpeed = MathF.Max(0f, groundSpeed + (forceAlongMotion - deceleration) * (dt / s.massKg));
            loadFactor = lifted / s.weightN;

            // Steering is zero when stopped and reaches full strength at 3 m/s. It is weighted by
            // wing lift and engine power.
            float blend = MathF.Min(1f, groundSpeed / 3f) * (0.3f + 0.5f * lift + 0.3f * enginePower01);
            yawRate = rudder * blend * 0.9f;
            if (fullModel && !destroyed)
                yawRate = GroundSwing(dt, yawRate, lift, groundPitch - prevPitch, flat);
            _groundHeading += yawRate * dt;
            pitchRate = 0f;
            rollRate = 0f;
            stalled = false;
            flat = new Vec3(MathF.Sin(_groundHeading), 0f, MathF.Cos(_groundHeading));
            pos += flat * (groundSpeed * dt);
            GroundPose(groundY);
            // Opening past 0.6 throttle cancels the landing state so a touch-and-go can lift off.
            if (throttle > 0.6f) _landed = false;
            // Liftoff needs lift above 1.05 × weight and more than 3 degrees of nose-up. Clearing
            // taxiing and adding 0.8 m/s upward hands control to Step.
            if (!_landed && lifted > 1.05f * s.weightN && groundPitch > 3f * MathF.PI / 180f)
            {
                taxiing = false;
                vel = flat * groundSpeed + Vec3.Up * 0.8f;
            }
        }

        /// <summary>
        /// Ground-loop model layered over the rudder yaw. Rudder yaw is capped so rudderYaw × speed
        /// stays at or below 0.4 g; for example, at 20 m/s the cap is about 0.196 rad/s.
        /// </summary>
        float GroundSwing(float dt, float rudderYaw, float bite, float pitchChange, Vec3 flat)
        {
            var s = spec;
            const float yawHeadroom = 0.4f * FMath.G;
            float yawLimit = yawHeadroom / MathF.Max(groundSpeed, 1f);
            rudderYaw = FMath.Clamp(rudderYaw, -yawLimit, yawLimit);
            // Propeller torque yaws against propHand in proportion to power. It weakens by up to
            // 70% as the wings take load, and crosswind on the side axis adds to it.
            float torque = -s.propHand * 0.18f * enginePower01 * (1f - 0.7f * bite);
            Vec3 side = new Vec3(flat.z, 0f, -flat.x);
            torque -= 0.02f * Vec3.Dot(airMass, side);
            // A pitch change while the prop spins, such as the tail coming up, kicks _swing.
            // _swing then decays with a 0.7 s time constant.
            _swing += 0.45f * s.propHand * s.rotatingInertia * s.engineOmega * Revs01 / s.yawInertia * pitchChange;
            _swing *= MathF.Exp(-dt / 0.7f);
            // Torque and swing fade in over the first 2 m/s, so a standing aircraft doesn't turn.
            float total = rudderYaw + (torque + _swing) * MathF.Min(1f, groundSpeed / 2f);
            // Sideways acceleration is estimated as |yaw rate| × speed. Above 0.5 g the loop feeds
            // itself in the turn direction and scrubs speed. Past 1.7 × 0.5 g it damages the
            // airframe; for example, 0.9 g gives over = 0.8 and a loss of 5 health per second.
            float sideways = MathF.Abs(total) * groundSpeed;
            const float gear = 0.5f * FMath.G;
            if (sideways > gear)
            {
                float over = sideways / gear - 1f;
                _swing += MathF.Sign(total) * 0.7f * over * dt;
                groundSpeed = MathF.Max(0f, groundSpeed - 4f * over * dt);
                if (over > 0.7f)
                {
                    airframeHealth -= 50f * (over - 0.7f) * dt;
                    if (airframeHealth <= 0f)
                    {
                        airframeHealth = 0f;
                        if (gradedArrivals) Wreck(0.5f);
                        else
                        {
                            Destroy(DestroyCause.Crashed);
                            taxiing = false;
                            onGround = true;
                            groundSpeed = 0f;
                        }
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Ignored once destroyed or wrecked. It removes 35% to 95% of full airframe health by
        /// severity (0.5 gives 65%), stops and cuts the engine, and puts out any fire. destroyed is
        /// not set, even when health reaches zero.
        /// </summary>
        public void Wreck(float severity)
        {
            if (destroyed || wrecked) return;
            wrecked = true;
            taxiing = false;
            onGround = true;
            groundSpeed = 0f;
            vel = Vec3.Zero;
            pitchRate = rollRate = yawRate = 0f;
            airframeHealth = MathF.Max(0f, airframeHealth - spec.airframeHealth * (0.35f + 0.6f * FMath.Clamp01(severity)));
            enginePower01 = 0f;
            throttle = 0f;
            engineCut = true;
            onFire = false;
            Vec3 flat = Forward.Horizontal;
            flat = flat.SqrLength > 1e-6f ? flat.Normalized : Vec3.Forward;
            // Tips the nose down by 0.35 to 0.6 rad and leans the up vector sideways to leave a
            // crashed pose.
            float lean = -(0.35f + 0.25f * FMath.Clamp01(severity));
            Vec3 f = new Vec3(flat.x * MathF.Cos(lean), MathF.Sin(lean), flat.z * MathF.Cos(lean));
            Vec3 side = new Vec3(flat.z, 0f, -flat.x);
            rot = Quat.LookRotation(f, (Vec3.Up + side * 0.25f).Normalized);
        }

        /// <summary>
        /// Only the first call counts, so the first cause is kept. Even ids spiral one way and odd
        /// ids the other.
        /// </summary>
        public void Destroy(DestroyCause why)
        {
            if (destroyed) return;
            destroyed = true;
            cause = why;
            timeSinceDestroyed = 0f;
            _wreckSpin = (id & 1) == 0 ? 1f : -1f;
        }

        public bool gunnerFiring;
        public float gunnerBurst, gunnerRest, gunnerRounds;
        public int gunnerCount;

        /// <summary>
        /// One airborne tick. It does nothing while onGround. Order: inputs, surfaces, air data,
        /// engine, forces (panel model or simple model), moments, integration, then stall, g-cut,
        /// overspeed, stress, over-rev and fire checks.
        /// </summary>
        public void Step(float dt, in ControlInput input)
        {
            if (onGround) return;
            var s = spec;
            float airframe01 = FMath.Clamp01(airframeHealth / s.airframeHealth);
            float pitch = FMath.Clamp(input.pitch, -1f, 1f);
            float roll = FMath.Clamp(input.roll, -1f, 1f);
            float yaw = FMath.Clamp(input.yaw, -1f, 1f);
            float thr = FMath.Clamp(input.throttleAxis, -1f, 1f);

            // A destroyed aircraft ignores the pilot. Slight back stick, steady roll and yaw in
            // the _wreckSpin direction, and a closing throttle make it spiral down.
            if (destroyed)
            {
                timeSinceDestroyed += dt;
                pitch = 0.2f;
                roll = 0.9f * _wreckSpin;
                yaw = 0.3f * _wreckSpin;
                thr = -1f;
            }
            // In planar mode roll and yaw inputs are zeroed; roll comes only from half-roll
            // requests in StepPlanarAttitude.
            if (planar) { roll = 0f; yaw = 0f; }

            elevator = FMath.MoveTowards(elevator, pitch, 5f * dt);
            aileron = FMath.MoveTowards(aileron, roll, 6f * dt);
            rudder = FMath.MoveTowards(rudder, yaw, 5f * dt);
            throttle = FMath.Clamp01(throttle + thr * 0.5f * dt);

            Vec3 airVel = vel - airMass;
            airspeed = airVel.Length;
            Vec3 f = Forward, up = Up, right = Right;
            // Below 0.5 m/s, direction and angles are set to the body axis and 0, rather than
            // taken from a tiny, noisy vector.
            Vec3 airDir = airspeed > 0.5f ? airVel / airspeed : f;
            Vec3 localVel = rot.InverseRotate(airVel);
            // alpha is positive when air meets the wing from below. beta is the sideways angle of
            // the airflow in the body frame.
            alpha = airspeed > 0.5f ? MathF.Atan2(-localVel.y, localVel.z) : 0f;
            beta = airspeed > 0.5f ? MathF.Asin(FMath.Clamp(localVel.x / airspeed, -1f, 1f)) : 0f;

            float rho = Atmosphere.Density(pos.y);
            float q = 0.5f * rho * airspeed * airspeed;
            dynamicPressure = q;
            float qS = q * s.wingAreaM2;

            // The same power law as on the ground, but a destroyed engine also produces nothing.
            float enginePowerOk = engineCut || destroyed || engineHealth <= 0f ? 0f : FMath.Lerp(0.06f, 1f, throttle);
            enginePower01 = FMath.MoveTowards(enginePower01, enginePowerOk, 1.4f * dt);
            float eh = engineHealth <= 0f ? 0f : FMath.Lerp(0.35f, 1f, FMath.Clamp01(engineHealth / s.engineHealth));
            thrust = s.Thrust(MathF.Max(0f, localVel.z), enginePower01 * eh, pos.y);

            // The two-panel model runs only when fullModel is set and the aircraft is neither
            // planar nor destroyed.
            bool full = fullModel && !planar && !destroyed;
            float manoeuvreQ = full ? s.manoeuvreQ * FullPullFactor : s.manoeuvreQ;
            // Above the manoeuvre pressure, control authority falls in proportion; for example, q
            // at twice manoeuvreQ halves it.
            float stressScale = q > manoeuvreQ ? manoeuvreQ / q : 1f;
            float airframeAuthority = 0.5f + 0.5f * airframe01;
            float sinBeta = MathF.Sin(beta);
            // Extra parasitic drag coefficient: up to 1.5 × cd0 from airframe damage, 0.008 at
            // zero power, 0.9 sin²β from sideslip and 0.08 once destroyed. The simple branch adds
            // the same terms into cd.
            float cd0eff = s.cd0 * 1.5f * (1f - airframe01) + 0.008f * (1f - enginePower01) + 0.9f * sinBeta * sinBeta
                + (destroyed ? 0.08f : 0f);

            Vec3 aeroAccel;
            float lifted;
            float pl = 0f;
            float pn = 0f;
            float detailAlphaMax = alpha, detailAlphaMin = alpha;

            // The wing is split into two panels at ±panelArm. Each panel sees airflow changed by
            // roll rate, yaw rate and sideslip through dihedral, and the aileron raises one
            // panel's angle while lowering the other's.
            if (full)
            {
                float arm = s.panelArm;
                float axial = localVel.z;
                float vertical = -localVel.y;
                float aileronDeflection = aileron * stressScale * airframeAuthority * s.aileronAlpha;
                float axOut = axial - yawRate * arm;
                float axIn = axial + yawRate * arm;
                float peOut = vertical + rollRate * arm + localVel.x * s.dihedralAlpha;
                float peIn = vertical - rollRate * arm - localVel.x * s.dihedralAlpha;
                float alphaOut = MathF.Atan2(peOut, axOut);
                float alphaIn = MathF.Atan2(peIn, axIn);
                float localAlphaOut = alphaOut - aileronDeflection;
                float localAlphaIn = alphaIn + aileronDeflection;
                // Each panel carries half the wing area, so 0.5 × 0.5 gives the 0.25 factor.
                float qOut = 0.25f * rho * (axOut * axOut + peOut * peOut) * s.wingAreaM2;
                float qIn = 0.25f * rho * (axIn * axIn + peIn * peIn) * s.wingAreaM2;
                float reduced = 0.75f + 0.25f * airframe01;
                float clOut = s.LiftCoefficient(localAlphaOut) * reduced;
                float clIn = s.LiftCoefficient(localAlphaIn) * reduced;
                float liftOut = qOut * clOut;
                float liftIn = qIn * clIn;
                float dragOut = qOut * s.DragCoefficient(localAlphaOut, clOut);
                float dragIn = qIn * s.DragCoefficient(localAlphaIn, clIn);
                // Panel lift and drag are resolved from the airflow frame into the body normal
                // (fx) and body axial (fy) directions.
                float fxOut = liftOut * MathF.Cos(alphaOut) + dragOut * MathF.Sin(alphaOut);
                float fxIn = liftIn * MathF.Cos(alphaIn) + dragIn * MathF.Sin(alphaIn);
                float fyOut = dragOut * MathF.Cos(alphaOut) - liftOut * MathF.Sin(alphaOut);
                float fyIn = dragIn * MathF.Cos(alphaIn) - liftIn * MathF.Sin(alphaIn);
                // The difference in normal force gives the roll acceleration, and the difference
                // in axial drag gives the yaw acceleration, both per unit inertia.
                pl = arm * (fxIn - fxOut) / s.rollInertia;
                pn = arm * (fyOut - fyIn) / s.yawInertia;
                detailAlphaMax = MathF.Max(localAlphaOut, localAlphaIn);
                detailAlphaMin = MathF.Min(localAlphaOut, localAlphaIn);
                lifted = fxOut + fxIn;
                // Despite its name this is a total force in newtons: panel forces, parasitic drag
                // along the airflow, side force, thrust and weight. It is divided by massKg when
                // velocity is integrated.
                aeroAccel = up * lifted - f * (fyOut + fyIn)
                    - airDir * (qS * cd0eff)
                    - right * (qS * s.sideForce * beta)
                    + f * thrust + new Vec3(0f, -s.weightN, 0f);
            }
            else
            {
                float cl = s.LiftCoefficient(alpha) * (0.75f + 0.25f * airframe01);
                float cd = s.DragCoefficient(alpha, cl) + s.cd0 * 1.5f * (1f - airframe01)
                    + 0.008f * (1f - enginePower01) + 0.9f * sinBeta * sinBeta
                    + (destroyed ? 0.08f : 0f);
                // Lift acts perpendicular to both the airflow and the wing. It falls back to body
                // up when the airflow runs along the wing's axis.
                Vec3 liftDir = Vec3.Cross(airDir, right);
                liftDir = liftDir.SqrLength > 1e-6f ? liftDir.Normalized : up;
                lifted = qS * cl;
                aeroAccel = liftDir * lifted - airDir * (qS * cd) - right * (qS * s.sideForce * beta) + f * thrust
                    + new Vec3(0f, -s.weightN, 0f);
            }
            // Example: lift equal to twice the weight gives a load factor of 2.
            loadFactor = lifted / s.weightN;

            // Floored at 8 m/s so rate damping doesn't vanish at very low speed.
            float qRate = 0.25f * rho * MathF.Max(airspeed, 8f);
            float ktPitch = s.wingAreaM2 * s.meanChordM / s.pitchInertia;
            float ktRoll = s.wingAreaM2 * s.spanM / s.rollInertia;
            float ktYaw = s.wingAreaM2 * s.spanM / s.yawInertia;
            float disc = MathF.PI * 0.25f * s.propDiameterM * s.propDiameterM;
            // Adds 0.35 × thrust per unit disc area to q, so elevator and rudder keep some
            // authority at low speed under power.
            float slipstream = q + 0.35f * thrust / disc;
            float elevatorCommand = elevator;
            // Scales back-stick only: full command at 4 degrees below the stall angle, falling to
            // 25% at the stall angle.
            if (stallAssist && !destroyed && elevator > 0f)
            {
                float past = FMath.InverseLerp(s.alphaStall, s.alphaStall - 4f * MathF.PI / 180f, alpha);
                elevatorCommand *= FMath.Lerp(0.25f, 1f, past);
            }
            // Pitch acceleration is the sum of static stability, elevator (with the stress and
            // damage limits) and pitch-rate damping.
            float mPitch = q * ktPitch * s.cmAlpha * alpha
                         + slipstream * ktPitch * s.cmElevator * elevatorCommand * stressScale * airframeAuthority
                         + qRate * ktPitch * s.meanChordM * s.cmq * pitchRate;
            float mRoll = 0f, mYaw = 0f;
            if (full)
            {
                // Engine torque is power divided by shaft speed and rolls the aircraft against
                // propHand. Prop gyroscopics couple yaw rate into pitch and pitch rate into yaw.
                float shaft = s.engineOmega * Revs01;
                float powerW = s.PowerW * enginePower01 * eh * Atmosphere.PowerFraction(pos.y);
                float torque = powerW / shaft;
                float gyro = s.propHand * s.rotatingInertia * shaft;
                float drive = 0.1f * torque * (0.55f * s.lengthM) / (0.35f * s.propDiameterM);
                float slipstreamYaw = thrust * 0.5f * s.propDiameterM * MathF.Sin(alpha) * airspeed
                                      / MathF.Max(20f, 0.375f * shaft * s.propDiameterM);
                mRoll = pl - s.propHand * torque / s.rollInertia;
                mYaw = q * ktYaw * s.weathercock * beta
                     + slipstream * ktYaw * s.rudderPower * rudder * airframeAuthority
                     + qRate * ktYaw * s.spanM * s.yawDamping * yawRate
                     + pn - s.propHand * (drive + slipstreamYaw) / s.yawInertia
                     + gyro * pitchRate / s.yawInertia;
                mPitch -= gyro * yawRate / s.pitchInertia;
            }
            else
            {
                // Roll authority and roll damping lose up to 70% as the stall blend rises.
                float wingAuthority = 1f - 0.7f * s.StallBlend(alpha);
                mRoll = q * ktRoll * s.aileronPower * aileron * stressScale * airframeAuthority * wingAuthority
                      + qRate * ktRoll * s.spanM * s.rollDamping * rollRate * wingAuthority
                      - q * ktRoll * s.dihedralEffect * beta;
                mYaw = q * ktYaw * s.weathercock * beta
                     + slipstream * ktYaw * s.rudderPower * rudder * airframeAuthority
                     + qRate * ktYaw * s.spanM * s.yawDamping * yawRate;
                if (s.gyroCoupling > 0f)
                {
                    float cplTorque = s.gyroCoupling * enginePower01;
                    mPitch -= cplTorque * yawRate;
                    mYaw += cplTorque * pitchRate;
                }
            }

            // Moments are already per unit inertia, so they add directly to the rates.
            pitchRate = FMath.Clamp(pitchRate + mPitch * dt, -6f, 6f);
            // In planar mode attitude comes from StepPlanarAttitude, and z velocity and position
            // are held at 0.
            if (planar)
            {
                StepPlanarAttitude(dt, input.rollOver);
                vel += aeroAccel * (dt / s.massKg);
                vel.z = 0f;
                pos += vel * dt;
                pos.z = 0f;
            }
            else
            {
                rollRate = FMath.Clamp(rollRate + mRoll * dt, -8f, 8f);
                yawRate = FMath.Clamp(yawRate + mYaw * dt, -4f, 4f);
                // Body rates are fed to Integrate as (-pitch, yaw, -roll), matching the sign
                // convention used for alpha and bank.
                rot = rot.Integrate(new Vec3(-pitchRate, yawRate, -rollRate), dt);
                vel += aeroAccel * (dt / s.massKg);
                pos += vel * dt;
            }

            // The full model tests the panel extremes, so one panel can stall while the mean alpha
            // is still below the stall angle.
            stalled = !destroyed && (detailAlphaMax > s.alphaStall || detailAlphaMin < s.alphaStallNeg || airspeed < 0.9f * s.stallSpeed);

            if (!destroyed)
            {
                // Between -0.3 and 0.1 g neither timer changes.
                if (loadFactor < -0.3f) { _negGTimer += dt; _posGTimer = 0f; }
                else if (loadFactor > 0.1f) { _posGTimer += dt; _negGTimer = 0f; }
                if (!engineCut && _negGTimer > 0.5f) engineCut = true;
                else if (engineCut && _posGTimer > 0.4f) engineCut = false;

                if (airspeed > s.neverExceed)
                {
                    overspeedTimer += dt;
                    // Flutter damage is 8 per second. In the full model it grows by 15× the
                    // fractional excess; for example, 10% over gives 8 × 2.5 = 20 per second. It
                    // is unscaled, so damageTakenScale doesn't soften it.
                    float flutter = fullModel ? 8f * (1f + 15f * (airspeed / s.neverExceed - 1f)) : 8f;
                    ApplyDamage(HitZone.Airframe, flutter * dt, scaled: false);
                    if (s.weakLowerWing && overspeedTimer > s.weakWingSeconds) Destroy(DestroyCause.BrokeUp);
                }
                else overspeedTimer = MathF.Max(0f, overspeedTimer - dt);

                if (full && !destroyed)
                {
                    // The negative limit is 60% of the positive one. Example: a maxLoadFactor of 6
                    // gives +6.4 and -3.84, and each g beyond removes 25 health per second.
                    float limit = s.maxLoadFactor + FullStrengthMargin;
                    float excess = MathF.Max(loadFactor - limit, -loadFactor - 0.6f * limit);
                    overstressed = excess > 0f;
                    if (overstressed)
                    {
                        airframeHealth -= 25f * excess * dt;
                        if (airframeHealth <= 0f) { airframeHealth = 0f; Destroy(DestroyCause.BrokeUp); }
                    }
                    // A windmill estimate of revs from forward speed. Above OverRev the engine
                    // wears at 3 plus 60 per unit of excess, per second.
                    float revsNow = (0.55f + 0.45f * enginePower01) * MathF.Max(0f, localVel.z) / s.topSpeed;
                    overRevving = engineHealth > 0f && revsNow > OverRev;
                    if (overRevving)
                    {
                        float before = engineHealth;
                        // Over-revving wears the engine down to no less than 15 percent of full
                        // health, so it never kills the engine by itself, and never raises it when
                        // health is already lower.
                        engineHealth = MathF.Min(engineHealth, MathF.Max(0.15f * s.engineHealth,
                                                 engineHealth - (3f + 60f * (revsNow - OverRev)) * dt));
                        engineWorn += before - engineHealth;
                    }
                }
                else { overstressed = false; overRevving = false; }

                if (onFire)
                {
                    fireTimer += dt;
                    // The dive timer resets whenever speed drops below FireOutSpeed, so the dive
                    // must be continuous.
                    fireDiveTimer = airspeed > FireOutSpeed ? fireDiveTimer + dt : 0f;
                    if (fireDiveTimer >= FireOutSeconds)
                    {
                        onFire = false;
                        fireTimer = fireDiveTimer = 0f;
                        return;
                    }
                    if (fireTimer >= FireBurnSeconds) Destroy(DestroyCause.Burned);
                }
            }
        }

        /// <summary>
        /// theta is the flight-path angle in the x-y plane, and roll turns the up vector toward -z.
        /// Example: theta 0 with roll π gives up = (0,-1,0), inverted.
        /// </summary>
        static Quat PlanarAttitude(float theta, float roll)
        {
            Vec3 f = new Vec3(MathF.Cos(theta), MathF.Sin(theta), 0f);
            Vec3 up = new Vec3(-MathF.Sin(theta), MathF.Cos(theta), 0f) * MathF.Cos(roll)
                    + new Vec3(0f, 0f, -1f) * MathF.Sin(roll);
            return Quat.LookRotation(f, up);
        }

        /// <summary>
        /// Half rolls run at π / HalfRollSeconds. A request adds π to the target only when no roll
        /// is under way, so holding the input queues one half roll at a time.
        /// </summary>
        void StepPlanarAttitude(float dt, bool rollOver)
        {
            yawRate = 0f;
            const float halfTurn = MathF.PI;
            float halfTurnRate = halfTurn / HalfRollSeconds;

            if (destroyed)
            {
                planarRoll += 1.6f * _wreckSpin * dt;
                _planarRollTarget = planarRoll;
                rollRate = 1.6f * _wreckSpin;
            }
            else
            {
                if (rollOver && !RollingOver) _planarRollTarget += halfTurn;
                float previous = planarRoll;
                planarRoll = FMath.MoveTowards(planarRoll, _planarRollTarget, halfTurnRate * dt);
                rollRate = (planarRoll - previous) / dt;
            }
            // Both angles drop by 2π together, which keeps their difference and stops them from
            // growing without bound.
            if (planarRoll >= 2f * MathF.PI && _planarRollTarget >= 2f * MathF.PI)
            {
                planarRoll -= 2f * MathF.PI;
                _planarRollTarget -= 2f * MathF.PI;
            }

            // Pitch is applied alone, then the in-plane flight angle is read back. If the result
            // has no x-y component, the current forward vector is used instead.
            Quat pitched = rot.Integrate(new Vec3(-pitchRate, 0f, 0f), dt);
            Vec3 along = pitched.Rotate(Vec3.Forward);
            float theta = along.x * along.x + along.y * along.y > 1e-8f
                ? MathF.Atan2(along.y, along.x)
                : MathF.Atan2(Forward.y, Forward.x);
            rot = PlanarAttitude(theta, planarRoll);
        }

        /// <summary>
        /// Returns true only when this call destroys the aircraft. Airframe loss is checked first,
        /// so a hit that empties both healths is a crash or break-up rather than a shoot-down.
        /// </summary>
        public bool ApplyDamage(HitZone zone, float amount, bool scaled = true)
        {
            if (destroyed) return false;
            if (scaled) amount *= damageTakenScale;
            if (zone == HitZone.Engine)
            {
                float before = engineHealth;
                engineHealth = MathF.Max(0f, engineHealth - amount);
                engineShot += before - engineHealth;
            }
            else airframeHealth = MathF.Max(0f, airframeHealth - amount);

            if (airframeHealth <= 0f)
            {
                Destroy(zone == HitZone.Airframe && overspeedTimer > 0f ? DestroyCause.BrokeUp : DestroyCause.Crashed);
                return true;
            }
            if (engineHealth <= 0f)
            {
                Destroy(DestroyCause.ShotDown);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes share × full engine health, but never below 25% of full and never raising it.
        /// Example: share 0.3 takes 100% to 70%, but takes 40% only to 25%.
        /// </summary>
        public void EngineTrouble(float share)
        {
            if (destroyed) return;
            float before = engineHealth;
            engineHealth = MathF.Min(engineHealth, MathF.Max(0.25f * spec.engineHealth, engineHealth - share * spec.engineHealth));
            engineFault += before - engineHealth;
        }

        /// <summary>
        /// Returns the rounds fired this tick. spawn receives the shooter, the muzzle origin, a
        /// velocity of aircraft velocity plus muzzle velocity, and a tracer flag.
        /// </summary>
        public int StepGuns(float dt, in ControlInput input, SimRandom rng,
                            System.Action<Aircraft, Vec3, Vec3, bool> spawn, out bool jammedNow, out bool clearedNow)
        {
            jammedNow = clearedNow = false;
            GunSpec g = spec.guns;

            if (destroyed || wrecked) return 0;

            // Pressing clearJam while jammed starts the timer once. When it runs out the guns
            // clear and heat is capped at 0.5.
            if (jammed)
            {
                if (clearTimer > 0f)
                {
                    clearTimer -= dt;
                    if (clearTimer <= 0f)
                    {
                        jammed = false;
                        clearTimer = 0f;
                        clearedNow = true;
                        gunHeat = MathF.Min(gunHeat, 0.5f);
                    }
                }
                else if (input.clearJam) clearTimer = g.clearSeconds;
            }

            bool firing = input.fire && !jammed && ammo > 0;
            int shots = 0;

            if (firing)
            {
                gunHeat = MathF.Min(1f, gunHeat + g.heatPerSecond * dt);
                // Rounds owed build up at the fire rate, and each whole round is fired. A jam
                // partway through ends the loop and the rest of the burst.
                _fireAccumulator += dt * g.roundsPerSecond;
                while (_fireAccumulator >= 1f && ammo > 0 && !jammed)
                {
                    _fireAccumulator -= 1f;
                    ammo--;
                    roundsFired++;
                    shots++;
                    _roundCounter++;

                    float disp = g.dispersionMrad * 0.001f;
                    // The spread is Gaussian, with a standard deviation of dispersionMrad
                    // milliradians on each axis.
                    Vec3 dir = (Forward + Right * (rng.Gaussian * disp) + Up * (rng.Gaussian * disp)).Normalized;
                    // Consecutive rounds leave from alternating sides, 0.14 m either way.
                    Vec3 origin = MuzzlePosition + Right * ((_roundCounter & 1) == 0 ? 0.14f : -0.14f);
                    if (planar)
                    {
                        dir = new Vec3(dir.x, dir.y, 0f).Normalized;
                        origin.z = 0f;
                    }
                    bool tracer = (_roundCounter % g.tracerEvery) == 0;
                    spawn(this, origin, vel + dir * g.muzzleVelocity, tracer);

                    if (gunHeat > g.jamThreshold && rng.Value < g.jamChancePerRound)
                    {
                        jammed = true;
                        jammedNow = true;
                        clearTimer = 0f;
                    }
                }
            }
            else
            {
                // While not firing, the guns cool. If the trigger is released, the accumulator is
                // re-primed so the next press fires at once. If the trigger is held while jammed
                // or empty, it is only capped at 1.
                gunHeat = MathF.Max(0f, gunHeat - g.coolPerSecond * dt);
                _fireAccumulator = MathF.Min(_fireAccumulator, 1f);
                if (!input.fire) _fireAccumulator = 1f;
            }

            return shots;
        }

        /// <summary>
        /// The segment is moved into the body frame and tested against engine, tank, rear fuselage,
        /// tailplane, fin and both wing boxes. The nearest entry wins, and an earlier box keeps
        /// ties. A segment starting inside a box hits at from. On a miss, zone is Airframe and
        /// point is to.
        /// </summary>
        public bool TryHit(Vec3 from, Vec3 to, out HitZone zone, out Vec3 point)
        {
            zone = HitZone.Airframe;
            point = to;
            Vec3 a = rot.InverseRotate(from - pos);
            Vec3 b = rot.InverseRotate(to - pos);
            float L = spec.lengthM;
            float halfSpan = 0.5f * spec.spanM;
            float gap = spec.wingGapM;

            float best = float.MaxValue;
            HitZone bestZone = HitZone.Airframe;
            float t;
            if (SegmentBox(a, b, -0.50f, 0.50f, -0.50f, 0.50f, 0.12f * L, 0.30f * L, out t) && t < best) { best = t; bestZone = HitZone.Engine; }
            if (SegmentBox(a, b, -0.42f, 0.42f, -0.45f, 0.45f, -0.08f * L, 0.12f * L, out t) && t < best) { best = t; bestZone = HitZone.Tank; }
            if (SegmentBox(a, b, -0.30f, 0.30f, -0.35f, 0.35f, -0.70f * L, -0.08f * L, out t) && t < best) { best = t; bestZone = HitZone.Airframe; }
            if (SegmentBox(a, b, -1.30f, 1.30f, 0f, 0.14f, -0.70f * L, -0.52f * L, out t) && t < best) { best = t; bestZone = HitZone.Airframe; }
            if (SegmentBox(a, b, -0.07f, 0.07f, -0.20f, 0.90f, -0.70f * L, -0.52f * L, out t) && t < best) { best = t; bestZone = HitZone.Airframe; }

            float wingFront = -0.02f * L;
            float wingBack = wingFront + spec.meanChordM;
            // In planar mode the wings are thickened and an extra box links fuselage and upper
            // wing.
            float wingHalfThick = planar ? 0.2f : 0.12f;
            if (SegmentBox(a, b, -halfSpan, halfSpan, -0.3f * gap - wingHalfThick, -0.3f * gap + wingHalfThick, wingFront, wingBack, out t) && t < best) { best = t; bestZone = HitZone.Wing; }
            if (SegmentBox(a, b, -halfSpan, halfSpan, 0.7f * gap - wingHalfThick, 0.7f * gap + wingHalfThick, wingFront, wingBack, out t) && t < best) { best = t; bestZone = HitZone.Wing; }

            if (planar && SegmentBox(a, b, -0.4f, 0.4f, 0.45f, 0.7f * gap - wingHalfThick, wingFront, wingBack, out t) && t < best) { best = t; bestZone = HitZone.Airframe; }

            if (best == float.MaxValue) return false;
            zone = bestZone;
            point = from + (to - from) * best;
            return true;
        }

        /// <summary>
        /// Clips [tMin, tMax] to where one axis lies between lo and hi. A segment parallel to the
        /// slab hits only if its coordinate already lies inside.
        /// </summary>
        static bool Slab(float a, float d, float lo, float hi, ref float tMin, ref float tMax)
        {
            if (MathF.Abs(d) < 1e-7f) return a >= lo && a <= hi;
            float t1 = (lo - a) / d, t2 = (hi - a) / d;
            if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
            if (t1 > tMin) tMin = t1;
            if (t2 < tMax) tMax = t2;
            return tMin <= tMax;
        }

        /// <summary>
        /// The range starts at [0, 1] so only the segment itself counts. tHit is the entry
        /// fraction, which is 0 when a starts inside the box.
        /// </summary>
        static bool SegmentBox(Vec3 a, Vec3 b, float x0, float x1, float y0, float y1, float z0, float z1, out float tHit)
        {
            float tMin = 0f, tMax = 1f;
            tHit = 0f;
            if (!Slab(a.x, b.x - a.x, x0, x1, ref tMin, ref tMax)) return false;
            if (!Slab(a.y, b.y - a.y, y0, y1, ref tMin, ref tMax)) return false;
            if (!Slab(a.z, b.z - a.z, z0, z1, ref tMin, ref tMax)) return false;
            tHit = tMin;
            return true;
        }
    }
}
