using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// Cone-gated aim assist for the pilot's stick: the pilot stays in full
    /// control, and while (and only while) he is holding the nose within a few
    /// degrees of a live target, the held axes are blended towards the AI's
    /// intercept command.
    ///
    /// Evaluated every frame before the flight model reads the input, so with
    /// aim assist off, or the nose off target, the pilot's axes are produced
    /// unchanged.
    /// </summary>
    public static class AimAssist
    {
        /// <summary>Cone half-angle for Cadet handling, in degrees.</summary>
        public const float CadetConeDeg = 10f;

        /// <summary>Cone half-angle for Pilot handling, in degrees.</summary>
        public const float PilotConeDeg = 5f;

        /// <summary>
        /// The weight saturates to full strength inside this fraction of the
        /// cone, so that the pilot only has to be "in the cone", not
        /// "bullseyed" on the target.
        /// </summary>
        public const float FullFraction = 0.8f;

        /// <summary>Targets beyond this range are not assisted.</summary>
        public const float Range = 500f;

        /// <summary>
        /// Pilot stick deflection at which aim assist starts to yield; below this
        /// the whole weight applies.
        /// </summary>
        public const float YieldFrom = 0.45f;

        /// <summary>Pilot stick deflection at which aim assist has withdrawn from it entirely.</summary>
        public const float YieldFull = 0.85f;

        /// <summary>The cone for a handling level: Cadet, then Pilot; Ace has none.</summary>
        public static float ConeForSkill(int level) => level <= 0 ? CadetConeDeg : (level == 1 ? PilotConeDeg : 0f);

        /// <summary>
        /// Blend the pilot's axes towards the AI intercept solution, if the nose
        /// is in the cone and a target is selected; otherwise return the input
        /// unchanged. Also publishes the effective weight to
        /// <see cref="Aircraft.aimAssistWeight"/> (0 when inactive).
        /// </summary>
        public static ControlInput Apply(Aircraft self, Aircraft target, ControlInput input)
        {
            // Cleared first so every early return publishes 0.
            self.aimAssistWeight = 0f;
            float cone = self.aimAssistConeDeg;
            if (cone <= 0f || self.destroyed || self.taxiing || target == null || target.destroyed || target.onGround || target.parked)
                return input;

            Vec3 toTarget = target.pos - self.pos;
            float range = toTarget.Length;
            // Under 15 m the intercept direction swings too fast to follow; beyond Range no assist
            // is given.
            if (range > Range || range < 15f)
                return input;

            Vec3 want = AcePilot.LeadDirection(self, target.pos, target.vel);
            float offDeg = Vec3.Angle(self.Forward, want) * FMath.Rad2Deg;
            if (offDeg >= cone)
                return input;

            // Full strength inside FullFraction of the cone, then ramps to zero
            // at the cone edge.
            float w = FMath.SmoothStep(cone, FullFraction * cone, offDeg);

            // Feed forward the line of sight's rate of turn, so the guide follows the
            // target instead of lagging behind it and overshooting.
            Vec3 dirRate = Vec3.Cross(toTarget, target.vel - self.vel) / (range * range);
            ControlInput guide = FlightControl.SteerTo(self, want, 0.9f, false, dirRate);

            // Blend the held deflection towards the guide; the further over the pilot
            // has his stick, the less the intercept solution pulls, down to nothing at
            // full deflection.
            input.pitch = Blend(input.pitch, guide.pitch, w);
            // In planar mode roll and yaw are not produced by the guide and stay as the pilot set
            // them.
            if (!self.planar)
            {
                input.roll = Blend(input.roll, guide.roll, w);
                input.yaw = Blend(input.yaw, guide.yaw, w);
            }

            self.aimAssistWeight = w;
            return input;
        }

        private static float Blend(float pilot, float aid, float weight)
        {
            // hand is 0 up to 0.45 deflection and 1 from 0.85, so a stick held at 0.65 halves the
            // weight.
            float hand = FMath.InverseLerp(YieldFrom, YieldFull, MathF.Abs(pilot));
            return FMath.Lerp(pilot, aid, weight * (1f - hand));
        }
    }
}
