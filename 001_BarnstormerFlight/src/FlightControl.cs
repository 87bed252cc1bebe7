using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// Flies a <see cref="Aircraft"/> at a desired attitude, both from the
    /// pilot's stick and for the AI. The flight model reads <see
    /// cref="Aircraft.Controls"/>, so each of these simply produces a
    /// <see cref="ControlInput"/> that is written there, exactly as a human
    /// pilot's input is.
    ///
    /// <see cref="SteerTo"/> derives its pitch and roll commands from the angle
    /// still to turn, so the aircraft settles onto the heading it was aimed at.
    /// </summary>
    public static class FlightControl
    {
        /// <summary>
        /// Steer towards an absolute direction in the world.
        /// </summary>
        /// <param name="alphaFrac">
        /// Fraction of the aircraft's stall angle to ride the lift coefficient with.
        /// </param>
        /// <param name="gentle">
        /// Cadet handling: gentler turn and roll rates and limited load demands.
        /// </param>
        public static ControlInput SteerTo(Aircraft s, Vec3 desiredDir, float alphaFrac, bool gentle, Vec3 dirRate = default)
        {
            if (s.planar) return SteerPlanar(s, desiredDir, alphaFrac, gentle, dirRate);

            AircraftSpec spec = s.spec;
            // The desired direction and the aircraft's motion, in the aircraft's own axes.
            Vec3 des = s.rot.InverseRotate(desiredDir.Normalized);
            // Only a nose-on direction straight behind is nudged; any lateral offset above about
            // 0.01 already defines the turn plane and is kept.
            if (des.z < 0f && des.x * des.x + des.y * des.y < 1e-4f)
            {
                // Directly behind: pick a plane for the turn, since every heading is
                // equally far from the nose there.
                des = new Vec3(0.05f, 0f, des.z);
            }
            float lat = MathF.Sqrt(des.x * des.x + des.y * des.y);
            float offAngle = MathF.Atan2(lat, des.z);
            // Scales the lateral components so their length equals the off-nose angle capped at
            // 1.3 rad; a target 90 degrees off with lat = 1 gives axis = 1.3, so lonA and latA
            // never exceed 1.3.
            float axis = lat > 1e-5f ? MathF.Min(offAngle, 1.3f) / lat : 0f;

            // c is ~1 while the nose is close to the wanted direction, and falls to 0
            // once the remaining turn grows large. Cadet handling always uses 0.
            float c = gentle ? 0f : 1f - FMath.SmoothStep(0.1f, 0.3f, offAngle);

            float lonA = des.x * axis;
            float latA = des.y * axis;
            // Sideslip is subtracted only in proportion to c, so it is ignored while the remaining
            // turn is large or for Cadet handling.
            float pitchErr = lonA - s.beta * c;

            // The demand is measured against a minimum reference speed, so a very slow
            // aircraft is not asked for an exaggerated correction.
            float v = MathF.Max(s.airspeed, 15f);
            float pitchHold = gentle ? 0.9f : FMath.Lerp(2.5f, 1.6f, c);
            float rollHold = gentle ? 0.9f : 2.5f;

            // Anticipate the turn as well as correcting for where the nose is now:
            // the rate at which the wanted direction moves is fed forward, but only
            // while the remaining error is small.
            Vec3 omega = s.rot.InverseRotate(dirRate);
            // Feed-forward fades out between 0.35 and 0.8 rad off the nose, so a large turn is
            // driven by the error alone.
            float rec = 1f - FMath.SmoothStep(0.35f, 0.8f, offAngle);
            float yawAnt = FMath.Clamp(omega.x, -1f, 1f) * rec;
            float pitchAnt = FMath.Clamp(omega.y, -1f, 1f) * rec;

            float dzD = (pitchHold * pitchErr + pitchAnt) * v;
            float dxD = (rollHold * latA - yawAnt) * v;

            if (gentle)
            {
                // Cadet handling keeps its demands within gentle limits.
                dzD = FMath.Clamp(dzD, -FMath.G, FMath.G);
                // Limits are asymmetric: about -0.5 g to +0.8 g laterally, against plus or minus 1
                // g on the other axis.
                dxD = FMath.Clamp(dxD, -4.903325f, 7.84532f);
            }

            // Gravity in body axes; subtracting it makes reqX and reqY the force the wings must
            // supply, not the net acceleration wanted.
            Vec3 grav = s.rot.InverseRotate(new Vec3(0f, -FMath.G, 0f));
            float reqX = dzD - grav.x;
            float reqY = dxD - grav.y;
            // Unit up direction in the control plane, against gravity; straight up
            // when gravity lies almost along the nose.
            float gravLat = MathF.Sqrt(grav.x * grav.x + grav.y * grav.y);
            float upX = gravLat > 0.5f ? -grav.x / gravLat : 0f;
            float upY = gravLat > 0.5f ? -grav.y / gravLat : 1f;

            // Keep a small upward component in the demand so the aircraft does not
            // sink while it turns. Cadet handling always, otherwise only near the
            // wanted direction.
            if (gentle || offAngle < 0.5f)
            {
                float ny = reqX * upX + reqY * upY;
                // Only tops up when the vertical demand is under 0.3 g and the component along up
                // is under 0.1 g; a larger demand is left alone.
                if (reqY < 2.9419951f && ny < 0.980665f)
                {
                    float add = 0.980665f - ny;
                    reqX += upX * add;
                    reqY += upY * add;
                }
            }

            float reqMag = MathF.Sqrt(reqX * reqX + reqY * reqY);
            // Bias the roll towards upright while the demand is small.
            float airFrac = 3.92266f * (1f - FMath.SmoothStep(2.9419951f, FMath.G, reqMag));
            // airFrac adds up to 0.4 g along up when reqMag is under 0.3 g, fading to zero by 1 g,
            // so a near-zero demand resolves to wings level rather than an arbitrary roll.
            float rollAngle = MathF.Atan2(reqX + upX * airFrac, reqY + upY * airFrac);
            // Near inverted, carry the roll on the way the roll rate already points
            // rather than letting numerical noise pick the direction.
            if (MathF.Abs(rollAngle) > 2.5f && MathF.Abs(s.rollRate) > 0.2f)
            {
                // Keeps the magnitude of the roll error but forces its sign to follow the current
                // roll rate.
                rollAngle = MathF.Abs(rollAngle) * MathF.Sign(s.rollRate);
            }
            // Proportional roll on the angle with roll-rate damping; 2.4 rad/unit saturates the
            // aileron at about 0.42 rad error.
            float roll = FMath.Clamp(2.4f * rollAngle - 0.45f * s.rollRate, -1f, 1f);

            // The elevator is asked for the lift coefficient the demand needs, kept
            // between a share of the negative stall angle and a share of the stall angle.
            float q = MathF.Max(s.dynamicPressure, 25f);
            // Lift demand is floored at -0.25 g, then inverted through CL = cl0 + clAlpha * alpha
            // to get the angle of attack needed.
            float alphaWanted = (MathF.Max(reqY, -2.4516625f) * spec.massKg / (q * spec.wingAreaM2) - spec.cl0) / spec.clAlpha;
            alphaWanted += 0.8f * latA * c;

            // Near the stall speed the allowed share of the stall angle is reduced.
            float alphaStall = spec.alphaStall;
            float bandVs = spec.stallSpeed * MathF.Sqrt(Atmosphere.SeaLevelDensity / Atmosphere.Density(s.pos.y));
            // frac runs from 0.55 at 1.1 times the density-corrected stall speed to 1 at 1.4
            // times; below and above it stays at those ends.
            float frac = FMath.Lerp(0.55f, 1f, FMath.InverseLerp(1.1f * bandVs, 1.4f * bandVs, s.airspeed));
            float alphaTarget = alphaFrac * frac * alphaStall;
            float alphaNeg = 0.6f * spec.alphaStallNeg;
            float elevator = ElevatorForAlpha(s, FMath.Clamp(alphaWanted, alphaNeg, alphaTarget));

            // Rudder: near the wanted direction it turns the nose, otherwise it
            // co-ordinates against sideslip; a yaw damper sits under both.
            float yaw = FMath.Clamp(c * 5f * lonA + (1f - c) * 2f * s.beta - 0.4f * s.yawRate, -1f, 1f);

            return new ControlInput { pitch = FMath.Clamp(elevator, -1f, 1f), roll = roll, yaw = yaw };
        }

        /// <summary>
        /// Steer in two dimensions, where the only rotation is about the normal of the
        /// plane. There are no ailerons to be commanded, and no rudder to co-ordinate with.
        /// </summary>
        private static ControlInput SteerPlanar(Aircraft s, Vec3 desiredDir, float alphaFrac, bool gentle, Vec3 dirRate)
        {
            AircraftSpec spec = s.spec;
            Vec3 want = new Vec3(desiredDir.x, desiredDir.y, 0f);
            // A direction with no in-plane component falls back to the current heading, giving
            // zero turn.
            want = want.SqrLength > 1e-6f ? want.Normalized : s.Forward;
            Vec3 heading = s.Forward;
            heading = new Vec3(heading.x, heading.y, 0f).Normalized;
            Vec3 up = s.Up;
            // sign flips the turn sense when the aircraft is inverted in the plane, since pitching
            // up then turns the other way.
            float sign = (up.x * -heading.y + up.y * heading.x) >= 0f ? 1f : -1f;
            float signed = MathF.Atan2(heading.x * want.y - heading.y * want.x, heading.x * want.x + heading.y * want.y);
            float turn = signed * sign;
            float off = MathF.Abs(signed);
            float rec = 1f - FMath.SmoothStep(0.35f, 0.8f, off);
            float rate = FMath.Clamp(dirRate.z, -1f, 1f) * sign * rec;
            bool rolling = s.RollingOver;
            bool fallen = up.y < -0.2f;

            ControlInput o = default(ControlInput);
            if (!rolling)
            {
                // A turn more than 0.55 rad the wrong way for the elevator is taken by rolling
                // over rather than by pitching round.
                if (turn < -0.55f)
                {
                    o.rollOver = true;
                }
                else if (fallen && off < 0.25f)
                {
                    // When upside down and near the wanted heading, roll upright once the
                    // commanded rate is small, or always for Cadet handling.
                    if (gentle || MathF.Abs(rate) < 0.1f)
                    {
                        o.rollOver = true;
                    }
                }
            }

            float v = MathF.Max(s.airspeed, 15f);
            float hold = gentle ? 0.9f : 2.5f;
            float limit = 1.3f;
            // The angle is clamped asymmetrically: up to 1.3 rad towards lift, only 0.5 rad
            // against it. During a roll-over both angle and rate feed nothing.
            float angle = rolling ? 0f : FMath.Clamp(turn, -0.5f, limit);
            float dxD = (hold * angle + (rolling ? 0f : rate)) * v;
            // Cadet handling keeps its demands within gentle limits.
            if (gentle) dxD = FMath.Clamp(dxD, -4.903325f, 7.84532f);

            float c = gentle ? 0f : 1f - FMath.SmoothStep(0.1f, 0.3f, off);
            // Adds the share of gravity the wing must carry, scaled by how upright the aircraft
            // is.
            float req = dxD + FMath.G * up.y;
            float q = MathF.Max(s.dynamicPressure, 25f);
            float alphaWanted = (MathF.Max(req, -2.4516625f) * spec.massKg / (q * spec.wingAreaM2) - spec.cl0) / spec.clAlpha;
            alphaWanted += 0.8f * angle * c;
            float bandVs = spec.stallSpeed * MathF.Sqrt(Atmosphere.SeaLevelDensity / Atmosphere.Density(s.pos.y));
            float frac = FMath.Lerp(0.55f, 1f, FMath.InverseLerp(1.1f * bandVs, 1.4f * bandVs, s.airspeed));
            float alphaTarget = alphaFrac * frac * spec.alphaStall;
            float alphaNeg = 0.6f * spec.alphaStallNeg;
            o.pitch = FMath.Clamp(ElevatorForAlpha(s, FMath.Clamp(alphaWanted, alphaNeg, alphaTarget)), -1f, 1f);
            return o;
        }

        /// <summary>
        /// Fly at a compass heading towards an altitude, at a throttle setting.
        /// </summary>
        public static ControlInput HoldCourse(Aircraft s, float headingDeg, float altitude, float throttle)
        {
            float h = headingDeg * FMath.Deg2Rad;
            Vec3 want = new Vec3(
                MathF.Sin(h),
                FMath.Clamp((altitude - s.pos.y) / 300f, -0.25f, 0.25f),
                MathF.Cos(h));
            ControlInput input = SteerTo(s, want.Normalized, 0.97f, true, default(Vec3));
            // Throttle axis is a rate command proportional to the error, saturating once the error
            // reaches 1/6.
            input.throttleAxis = FMath.Clamp((throttle - s.throttle) * 6f, -1f, 1f);
            return input;
        }

        /// <summary>
        /// The elevator deflection that drives the aircraft towards
        /// <paramref name="alphaTarget"/> at its present airspeed. This is what
        /// <see cref="SteerTo"/> uses internally, and lets a controller ask for an
        /// angle of attack without building a full steering law around it.
        /// </summary>
        public static float ElevatorForAlpha(Aircraft s, float alphaTarget)
        {
            AircraftSpec spec = s.spec;
            float maxAlpha = spec.maxTrimAlphaDeg * FMath.Deg2Rad;
            float q = s.dynamicPressure;
            // Above manoeuvreQ the feed-forward needed per unit alpha shrinks in proportion to q /
            // manoeuvreQ.
            float qRatio = q > spec.manoeuvreQ ? spec.manoeuvreQ / q : 1f;
            // Feed-forward deflection that trims to that alpha, a proportional
            // correction on the alpha error, and a pitch rate damper.
            float ff = alphaTarget / (maxAlpha * qRatio);
            float pi = 1.2f * (alphaTarget - s.alpha) / maxAlpha;
            // Pitch rate minus the rate a steady turn at the current load factor needs, so only
            // excess rotation is damped.
            float pr = s.pitchRate - FMath.G * (s.loadFactor - s.Up.y) / MathF.Max(s.airspeed, 15f);
            return FMath.Clamp(ff + pi - 0.3f * pr, -1f, 1f);
        }
    }
}
