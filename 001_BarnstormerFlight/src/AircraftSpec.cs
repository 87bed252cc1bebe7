using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// The defining numbers for one aircraft, and derived aerodynamic coefficients.
    ///
    /// Derived coefficients are solved from the stated top speed, stall speed, engine power
    /// and geometry, so that lift, drag and thrust all come from the same figures.
    /// </summary>
    [Serializable]
    public class AircraftSpec
    {
        const float Deg2Rad = 0.017453292f;

        public string id = "camel";
        public string displayName = "Sopwith Camel F.1";

        // ---- Geometry ---------------------------------------------------------

        public float massKg = 659f;
        public float wingAreaM2 = 21.5f;
        public float spanM = 8.53f;
        public float lengthM = 5.72f;
        public float meanChordM = 1.37f;
        public float wingGapM = 1.50f;

        // ---- Power plant ------------------------------------------------------

        public float enginePowerKw = 97f;
        public float topSpeedKmh = 185f;
        public float stallSpeedKmh = 77f;
        public float neverExceedKmh = 290f;
        /// <summary>Maximum roll rate, degrees per second.</summary>
        public float maxRollRateDeg = 80f;
        /// <summary>True for rotaries: the cylinder block and crank spin with the propeller.</summary>
        public bool rotaryEngine = true;
        public float gyroCoupling;
        public float weakWingSeconds = 2.0f;
        public bool weakLowerWing;

        // ---- Armament ---------------------------------------------------------

        public int ammo = 500;
        public GunSpec guns = new GunSpec();

        // ---- Propeller ---------------------------------------------------------

        /// <summary>Fraction of engine power converted to thrust at speed.</summary>
        public float propEfficiency = 0.75f;
        public float propDiameterM = 2.6f;
        /// <summary>Static thrust per kilowatt, N/kW.</summary>
        public float staticThrustPerKw = 32f;

        // ---- Lift and drag ------------------------------------------------------

        public float cl0 = 0.20f;
        /// <summary>Lift-curve slope, per radian.</summary>
        public float clAlpha = 3.9f;
        /// <summary>Fraction of peak lift retained around the negative stall.</summary>
        public float negativeStallFraction = 0.6f;
        public float oswald = 0.9f;
        /// <summary>Pitching moment about the centre of gravity, 1/rad.</summary>
        public float cmAlpha = -0.6f;
        /// <summary>Pitch damping, per (q * chord / 2V).</summary>
        public float cmq = -9.0f;
        /// <summary>Angle of attack the elevator can trim to, degrees.</summary>
        public float maxTrimAlphaDeg = 17f;
        public float maxLoadFactor = 5.5f;

        // ---- Inertia ------------------------------------------------------------

        /// <summary>Pitch gyration radius as a fraction of fuselage length.</summary>
        public float pitchGyrationFraction = 0.19f;
        /// <summary>Roll gyration radius as a fraction of the span.</summary>
        public float rollGyrationFraction = 0.12f;
        public float yawGyrationFraction = 0.23f;

        /// <summary>Roll damping derivative, dimensionless (negative means damping).</summary>
        public float rollDamping = -0.45f;
        /// <summary>Dihedral effect, per unit sideslip.</summary>
        public float dihedralEffect = 0.05f;
        public float weathercock = 0.09f;
        public float yawDamping = -0.14f;
        /// <summary>Rudder moment per unit of rudder authority per q*S*b.</summary>
        public float rudderPower = 0.022f;
        /// <summary>Side force per unit sideslip.</summary>
        public float sideForce = 0.7f;

        // ---- Damage sensitivity --------------------------------------------------

        /// <summary>Engine hit points.</summary>
        public float engineHealth = 100f;
        public float airframeHealth = 100f;

        // ---- Propulsion and rotor -------------------------------------------------

        /// <summary>Engine speed, rpm.</summary>
        public float propRpm = 1250f;
        /// <summary>Rotating engine and propeller inertia, kg·m².</summary>
        public float rotatingInertia = 11f;
        /// <summary>Propeller rotation sense.</summary>
        public float propHand = 1f;

        /// <summary>Rear-gun fire rate, range and error.</summary>
        public float rearGunRps = 7f;
        public float rearGunRange = 220f;
        public float rearGunErrorMrad = 28f;

        /// <summary>True when the type carries a flexible rear gun.</summary>
        public bool rearGun;

        public float PowerW => enginePowerKw * 1000f;

        public float gearHeightM;

        // ---- Derived coefficients (call <see cref="Derive"/>) --------------------

        [NonSerialized] public float weightN;
        [NonSerialized] public float clMax;
        [NonSerialized] public float alphaStall;       // radians, positive stall
        [NonSerialized] public float alphaStallNeg;    // radians, negative stall (negative)
        [NonSerialized] public float inducedK;         // 1 / (pi e AR)
        [NonSerialized] public float cd0;
        /// <summary>Airspeed where thrust has fallen to 1/sqrt2 of its static value.</summary>
        [NonSerialized] public float thrustKneeSpeed;

        [NonSerialized] public float pitchInertia;
        [NonSerialized] public float rollInertia;
        [NonSerialized] public float yawInertia;

        [NonSerialized] public float aileronPower;
        [NonSerialized] public float cmElevator;       // per rad
        [NonSerialized] public float manoeuvreQ;       // q at maxLoadFactor, Pa
        [NonSerialized] public float topSpeed;         // m/s
        [NonSerialized] public float stallSpeed;
        [NonSerialized] public float neverExceed;
        [NonSerialized] public float engineOmega;        // rad/s
        [NonSerialized] public float panelArm;
        [NonSerialized] public float aileronAlpha;       // control derivative
        [NonSerialized] public float dihedralAlpha;      // stability derivative
        [NonSerialized] public bool derived;

        /// <summary>
        /// Must run after any field change; derived fields are not serialized, so a deserialized
        /// spec needs this call before use.
        /// </summary>
        public void Derive()
        {
            weightN = massKg * FMath.G;
            topSpeed = topSpeedKmh / 3.6f;
            stallSpeed = stallSpeedKmh / 3.6f;
            neverExceed = neverExceedKmh / 3.6f;

            // CL at the stall speed: W = q CLmax S.
            clMax = 2f * weightN / (Atmosphere.SeaLevelDensity * wingAreaM2 * stallSpeed * stallSpeed);
            alphaStall = (clMax - cl0) / clAlpha;
            // Negative stall sits at a smaller lift magnitude, so this angle is below zero for any
            // positive clMax and cl0.
            alphaStallNeg = (-negativeStallFraction * clMax - cl0) / clAlpha;

            float ar = spanM * spanM / wingAreaM2;
            inducedK = 1f / (MathF.PI * oswald * ar);

            // Thrust: T(V) = eta * P / sqrt(V^2 + V_knee^2), which reduces to eta*P/V at speed and
            // to the static thrust eta*P/V_knee at rest. V_knee follows from the static thrust.
            float staticThrust = staticThrustPerKw * enginePowerKw;
            // Camel: 0.75*97000/(32*97) ≈ 23.4 m/s; static thrust then equals staticThrustPerKw
            // times power.
            thrustKneeSpeed = propEfficiency * PowerW / staticThrust;

            // Solve CD0 so that at top speed, level-flight thrust equals level-flight drag.
            float qtop = 0.5f * Atmosphere.SeaLevelDensity * topSpeed * topSpeed;
            // Lift coefficient needed for level flight at top speed.
            float req = weightN / (qtop * wingAreaM2);
            // Thrust depends only on thrustKneeSpeed, so it must be set first; altitude zero
            // matches the sea-level density used here.
            float thrustTop = Thrust(topSpeed, 1f, 0f);
            // The 0.02 floor keeps parasite drag positive when induced drag alone would exceed the
            // available thrust.
            cd0 = MathF.Max(0.02f, thrustTop / (qtop * wingAreaM2) - inducedK * req * req);

            // Inertia. Gyration radii are fractions of length/span.
            float k = pitchGyrationFraction * lengthM;
            pitchInertia = massKg * k * k;
            // Elevator coefficient sized to balance cmAlpha at the maximum trim angle.
            cmElevator = -cmAlpha * maxTrimAlphaDeg * Deg2Rad;

            float kRoll = rollGyrationFraction * spanM;
            float kYaw = yawGyrationFraction * lengthM;
            rollInertia = massKg * kRoll * kRoll;
            yawInertia = massKg * kYaw * kYaw;

            // Sized so full aileron meets damping at maxRollRateDeg with a speed of 1.4 times top
            // speed in the denominator.
            aileronPower = maxRollRateDeg * Deg2Rad * spanM * -rollDamping
                         / (1.4f * topSpeed);

            // Dynamic pressure at which full clMax gives maxLoadFactor; above it the load limit is
            // reached below the stall.
            manoeuvreQ = maxLoadFactor * weightN / (clMax * wingAreaM2);

            engineOmega = propRpm * MathF.PI * 2f / 60f;
            // Requires rollDamping negative and clAlpha positive, or the square root yields NaN.
            panelArm = spanM * MathF.Sqrt(-rollDamping / (2f * clAlpha));
            aileronAlpha = aileronPower * spanM / (clAlpha * panelArm);
            dihedralAlpha = dihedralEffect * spanM / (clAlpha * panelArm);

            derived = true;
        }

        /// <summary>Thrust in newtons at a given axial airspeed, engine setting (0-1) and altitude.</summary>
        public float Thrust(float axialSpeed, float power01, float altitudeM)
        {
            float powerW = propEfficiency * PowerW * power01 * Atmosphere.PowerFraction(altitudeM);
            // Negative axial speed is clamped so reversed flow gives static thrust, never more.
            float v = MathF.Max(0f, axialSpeed);
            // Finite at zero speed because thrustKneeSpeed is nonzero for positive power and
            // static thrust.
            return powerW / MathF.Sqrt(v * v + thrustKneeSpeed * thrustKneeSpeed);
        }

        /// <summary>Lift coefficient at an angle of attack, including a separated plate model past
        /// the stall.</summary>
        public float LiftCoefficient(float alpha)
        {
            float linear = cl0 + clAlpha * alpha;
            // Flat-plate lift peaks at 0.95 at 45 degrees and returns to zero at 90.
            float plate = 0.95f * MathF.Sin(2f * alpha);
            float blend = StallBlend(alpha);
            return FMath.Lerp(linear, plate, blend);
        }

        /// <summary>Blend from attached (0) to fully separated (1) in the post-stall region.</summary>
        public float StallBlend(float alpha)
        {
            // Separation begins 1.5 degrees before the stall angle and completes 6 degrees past
            // it.
            float pos = FMath.SmoothStep(alphaStall - 0.02617994f, alphaStall + 0.10471976f, alpha);
            // Mirrors the positive blend by negating both the angle and the negative stall angle.
            float neg = FMath.SmoothStep(-alphaStallNeg - 0.02617994f, -alphaStallNeg + 0.10471976f, -alpha);
            return MathF.Max(pos, neg);
        }

        /// <summary>Drag coefficient: parasite plus induced, but past the stall blended into the
        /// separated-flow drag of a flat plate.</summary>
        public float DragCoefficient(float alpha, float cl)
        {
            float blend = StallBlend(alpha);
            float attached = cd0 + inducedK * cl * cl;
            float plateSin = MathF.Sin(alpha);
            // Separated drag adds 0.03 plus up to 1.7 at ninety degrees angle of attack.
            float separated = cd0 + 0.030f + 1.7f * plateSin * plateSin;
            return FMath.Lerp(attached, separated, blend);
        }

        public AircraftSpec Clone()
        {
            var c = (AircraftSpec)MemberwiseClone();
            // Guns are cloned separately so the copy does not share its gun with the source spec.
            c.guns = guns.Clone();
            // Re-derives because derived fields hold values computed from the source's inputs,
            // which may have changed since.
            c.Derive();
            return c;
        }
    }

    // ------------------------------------------------------------------------
    // The aeroplanes.
    // ------------------------------------------------------------------------

    public static class AircraftLibrary
    {
        /// <summary>Sopwith F.1 Camel.</summary>
        public static AircraftSpec Camel()
        {
            var s = new AircraftSpec
            {
                id = "camel", displayName = "Sopwith Camel F.1",
                massKg = 659f, wingAreaM2 = 21.5f, spanM = 8.53f, lengthM = 5.72f,
                meanChordM = 1.37f, wingGapM = 1.50f,
                enginePowerKw = 97f,
                topSpeedKmh = 185f, stallSpeedKmh = 77f, neverExceedKmh = 290f,
                maxRollRateDeg = 85f, gyroCoupling = 0.28f, rotaryEngine = true,
                ammo = 500,
                propDiameterM = 2.59f, propRpm = 1250f, rotatingInertia = 22.5f,
                guns = new GunSpec { name = "Vickers .303", muzzleVelocity = 744f, dragPerMeter = 0.00107f }
            };
            s.Derive();
            return s;
        }

        /// <summary>Albatros D.V, with a weak lower wing.</summary>
        public static AircraftSpec AlbatrosDV()
        {
            var s = new AircraftSpec
            {
                id = "albatros", displayName = "Albatros D.V",
                massKg = 937f, wingAreaM2 = 21.2f, spanM = 9.05f, lengthM = 7.33f,
                meanChordM = 1.30f, wingGapM = 1.60f,
                enginePowerKw = 134f, topSpeedKmh = 186f, stallSpeedKmh = 85f, neverExceedKmh = 270f,
                maxRollRateDeg = 50f, rotaryEngine = false, weakLowerWing = true,
                ammo = 1000,
                propDiameterM = 2.8f, propRpm = 1400f, rotatingInertia = 11.5f,
                maxTrimAlphaDeg = 16f,
                guns = new GunSpec { name = "LMG 08/15", muzzleVelocity = 890f, dragPerMeter = 0.00095f }
            };
            s.Derive();
            return s;
        }

        /// <summary>Fokker Dr.I triplane.</summary>
        public static AircraftSpec FokkerDrI()
        {
            var s = new AircraftSpec
            {
                id = "dr1", displayName = "Fokker Dr.I",
                massKg = 586f, wingAreaM2 = 18.7f, spanM = 7.19f, lengthM = 5.77f,
                meanChordM = 1.00f, wingGapM = 1.80f,
                enginePowerKw = 82f, topSpeedKmh = 165f, stallSpeedKmh = 72f, neverExceedKmh = 280f,
                maxRollRateDeg = 75f, gyroCoupling = 0.24f, weathercock = 0.06f,
                rotaryEngine = true, ammo = 1000,
                propDiameterM = 2.62f, propRpm = 1200f, rotatingInertia = 20f,
                oswald = 1.25f, maxTrimAlphaDeg = 18f,
                guns = new GunSpec { name = "LMG 08/15", muzzleVelocity = 890f, dragPerMeter = 0.00095f }
            };
            s.Derive();
            return s;
        }

        /// <summary>Fokker D.VII.</summary>
        public static AircraftSpec FokkerDVII()
        {
            var s = new AircraftSpec
            {
                id = "d7", displayName = "Fokker D.VII",
                massKg = 906f, wingAreaM2 = 20.5f, spanM = 8.9f, lengthM = 6.95f,
                meanChordM = 1.45f, wingGapM = 1.40f,
                enginePowerKw = 138f, topSpeedKmh = 200f, stallSpeedKmh = 80f, neverExceedKmh = 320f,
                maxRollRateDeg = 62f, rotaryEngine = false, ammo = 1000,
                propDiameterM = 2.8f, propRpm = 1400f, rotatingInertia = 11.5f,
                negativeStallFraction = 0.65f, oswald = 1.10f,
                guns = new GunSpec { name = "LMG 08/15", muzzleVelocity = 890f, dragPerMeter = 0.00095f }
            };
            s.Derive();
            return s;
        }

        /// <summary>Airco D.H.4 two-seater.</summary>
        public static AircraftSpec DH4()
        {
            var s = new AircraftSpec
            {
                id = "dh4", displayName = "Airco D.H.4",
                massKg = 1575f, wingAreaM2 = 40.3f, spanM = 12.92f, lengthM = 9.35f,
                meanChordM = 1.68f, wingGapM = 1.68f,
                enginePowerKw = 280f, topSpeedKmh = 220f, stallSpeedKmh = 86f, neverExceedKmh = 300f,
                maxRollRateDeg = 35f, rotaryEngine = false, ammo = 0,
                propDiameterM = 3.0f, propRpm = 1080f, rotatingInertia = 19f,
                airframeHealth = 150f,
                guns = new GunSpec { name = "Vickers .303", muzzleVelocity = 744f, dragPerMeter = 0.00107f }
            };
            s.Derive();
            return s;
        }

        /// <summary>LVG C.VI two-seater with a flexible rear gun.</summary>
        public static AircraftSpec LVG()
        {
            var s = new AircraftSpec
            {
                id = "lvg", displayName = "LVG C.VI",
                massKg = 1390f, wingAreaM2 = 37f, spanM = 13f, lengthM = 7.45f,
                meanChordM = 1.6f, wingGapM = 1.7f,
                enginePowerKw = 147f, topSpeedKmh = 170f, stallSpeedKmh = 82f, neverExceedKmh = 260f,
                maxRollRateDeg = 38f, rotaryEngine = false, ammo = 0,
                propDiameterM = 2.9f, propRpm = 1400f, rotatingInertia = 12.5f,
                airframeHealth = 140f, rearGun = true,
                guns = new GunSpec { name = "Parabellum LMG 14", muzzleVelocity = 890f, dragPerMeter = 0.00095f,
                                     damageAirframe = 6f, damageWing = 4f, damageEngine = 9f, fireChance = 0.03f }
            };
            s.Derive();
            return s;
        }

        /// <summary>
        /// Any unknown or null id falls back to the Camel.
        /// </summary>
        public static AircraftSpec ById(string id) => id switch
        {
            "lvg" => LVG(),
            "dh4" => DH4(),
            "albatros" => AlbatrosDV(),
            "dr1" => FokkerDrI(),
            "d7" => FokkerDVII(),
            _ => Camel(),
        };
    }
}
