namespace Barnstormer.Flight
{
    /// <summary>When an arrival happens in a mission.</summary>
    public enum Arrive
    {
        /// <summary>
        /// AtObjective comes first and is the default for an unset value.
        /// </summary>
        AtObjective,
        AfterProgress,
        OnTheWayHome
    }

    /// <summary>A round in flight.</summary>
    public struct Projectile
    {
        /// <summary>
        /// Keeping prev lets a hit test sweep the segment from prev to pos instead of a single
        /// point.
        /// </summary>
        public Vec3 pos, prev, vel;  // prev is last tick's pos
        /// <summary>
        /// The time left before the round is removed.
        /// </summary>
        public float life;
        public int ownerId;
        public bool tracer;
    }

    /// <summary>A bomb in flight: its position, velocity and who dropped it.</summary>
    public struct Bomb
    {
        /// <summary>
        /// Unlike a round, a bomb keeps no previous position.
        /// </summary>
        public Vec3 pos, vel;
        public int ownerId;

        /// <summary>The damage a bomb deals.</summary>
        public const float Damage = 60f;

        /// <summary>How far a bomb's burst reaches.</summary>
        public const float Reach = 22f;

        /// <summary>A bomb's drag per metre flown.</summary>
        public const float DragPerMetre = 0.0004f;
    }

    /// <summary>How a duel ended.</summary>
    public enum DuelOutcome { None, PlayerWon, PlayerLost, Draw }

    /// <summary>Where a sortie stands.</summary>
    public enum SortiePhase
    {
        /// <summary>
        /// OnGround is the default; Complete and Failed are the two ends.
        /// </summary>
        OnGround,
        Outbound,
        ReturnToBase,
        Complete,
        Failed
    }
}
