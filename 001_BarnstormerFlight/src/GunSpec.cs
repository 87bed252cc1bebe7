using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// A single aircraft-mounted machine gun: rate of fire, ballistics, dispersion, heat,
    /// jamming and damage figures.
    /// </summary>
    [Serializable]
    public class GunSpec
    {
        /// <summary>
        /// Default figures; library types override only the ballistic fields, so heat, jam and
        /// damage values carry over unless set.
        /// </summary>
        public string name = "Vickers .303";
        /// <summary>Muzzle velocity in metres per second.</summary>
        public float muzzleVelocity = 744f;
        public float roundsPerSecond = 18f;
        /// <summary>Angular dispersion (1 sigma), milliradians.</summary>
        public float dispersionMrad = 4f;
        /// <summary>Drag coefficient divided by mass: deceleration = dragPerMeter * v^2.</summary>
        public float dragPerMeter = 0.00107f;
        public float lifeSeconds = 1.3f;

        /// <summary>
        /// Heat rises at this rate while firing and falls at the cool rate, so sustained fire
        /// reaches the 0.8 jam threshold in under three seconds of a cold gun.
        /// </summary>
        public float heatPerSecond = 0.30f;
        public float coolPerSecond = 0.15f;
        /// <summary>Heat above which rounds may jam.</summary>
        public float jamThreshold = 0.8f;
        /// <summary>Jam chance per round above the jam threshold.</summary>
        public float jamChancePerRound = 0.02f;
        public float clearSeconds = 1.8f;
        /// <summary>Every Nth round is a tracer (visual).</summary>
        public int tracerEvery = 4;

        /// <summary>Health each direct hit deducts from an airframe, per section.</summary>
        public float damageAirframe = 9f;
        public float damageWing = 6f;
        public float damageEngine = 15f;
        /// <summary>Probability that one direct hit starts a fire.</summary>
        public float fireChance = 0.08f;

        /// <summary>
        /// Shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public GunSpec Clone() => (GunSpec)MemberwiseClone();
    }
}
