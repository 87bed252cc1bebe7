namespace Barnstormer.Flight
{
    /// <summary>
    /// The kind of mission a run flies.
    /// </summary>
    public enum MissionKind
    {
        /// <summary>
        /// Dogfight is first and so is the default kind.
        /// </summary>
        Dogfight,
        Reconnaissance,
        Bombing,
        Escort,
        Intercept,
    }
}
