namespace Barnstormer.Flight
{
    /// <summary>Where a hit lands on an aircraft.</summary>
    public enum HitZone
    {
        /// <summary>
        /// Airframe is the default zone for an unset value.
        /// </summary>
        Airframe,
        Wing,
        Engine,
        Tank
    }
}
