/*
 * Each event is carried as one plain value: a SimEventType naming what happened, plus slots for an
 * aircraft id, position, velocity, hit zone, destroy cause, a number and an index that an event
 * may fill.
 */
namespace Barnstormer.Flight
{
    /// <summary>Something that happened in the sim, reported once.</summary>
    public struct SimEvent
    {
        /// <summary>
        /// Left unset, type reads as Fired, because Fired is the enum's first member and so its
        /// zero value.
        /// </summary>
        public SimEventType type;
        public int aircraftId;
        public Vec3 pos, vel;
        /// <summary>
        /// Left unset, zone reads as Airframe and cause as None, each being its enum's first
        /// member.
        /// </summary>
        public HitZone zone;
        public DestroyCause cause;
        public float value;
        public int index;
    }

    /// <summary>Every event the sim reports, once and by name.</summary>
    public enum SimEventType
    {
        /// <summary>
        /// Members take values from zero in declared order, so inserting one shifts the value of
        /// every later member.
        /// </summary>
        Fired,
        Hit,
        GroundHit,
        Jam,
        JamCleared,
        EngineCut,
        EngineRestart,
        FireStart,
        FireOut,
        Destroyed,
        Crash,
        FlakBurst,
        StallStart,
        StallEnd,
        OutOfAmmo,
        EnterCloud,
        ExitCloud,
        Lightning,
        LiftOff,
        Touchdown,
        BombDropped,
        BombBurst,
        BalloonDestroyed,
        GunDestroyed,
        TargetDestroyed,
        PlateExposed,
        EnemySighted,
        ObjectiveComplete,
        SortieComplete,
        SortieFailed,
        Rearmed,
        WrongField,
        FriendLost,
        FriendArrived,
        GunnerFired,
        RaiderTurnedBack,
        Twist,
        CrashLanded,
        Collision
    }
}
