namespace Barnstormer.Flight
{
    /// <summary>What destroyed an aircraft; None if nothing did.</summary>
    public enum DestroyCause
    {
        /// <summary>
        /// None comes first, so a default-initialised value reads as not destroyed.
        /// </summary>
        None,
        ShotDown,
        Crashed,
        BrokeUp,
        Burned,
        Flak,
        Storm,
        Collided
    }
}
