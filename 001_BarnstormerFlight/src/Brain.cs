namespace Barnstormer.Flight
{
    /// <summary>What a pilot asks the airframe for, one tick at a time:
    /// stick, yaw pedals, throttle and the trigger, plus the one-off
    /// actions of clearing a jam, dropping a bomb and rolling over.</summary>
    public struct ControlInput
    {
        /// <summary>
        /// Continuous axes held for the tick; the bools below ask for an action only while set.
        /// </summary>
        public float pitch, roll, yaw, throttleAxis;
        public bool fire;
        public bool clearJam;
        public bool dropBomb;
        public bool rollOver;
    }

    /// <summary>The sim's terrain, seen by whoever climbs it: one
    /// question, the height of the ground at a point.</summary>
    public interface ITerrain
    {
        /// <summary>
        /// Takes horizontal x and z only; height is the y the answer supplies.
        /// </summary>
        float HeightAt(float x, float z);
    }

    /// <summary>Whether the ground at a point is rough.</summary>
    public interface IGround
    {
        /// <summary>
        /// Asked at a horizontal point only, like terrain height.
        /// </summary>
        bool Rough(float x, float z);
    }

    /// <summary>The sim, seen by whoever flies it: one aircraft's
    /// ControlInput each tick.</summary>
    public interface IPilot
    {
        /// <summary>
        /// Clears any state a pilot carries between ticks, so a new run starts fresh.
        /// </summary>
        void Reset();
        /// <summary>
        /// Called once per tick with that tick's dt; target and world give the pilot what it can
        /// see.
        /// </summary>
        ControlInput Think(Aircraft self, Aircraft target, DuelSim world, float dt);
    }
}
