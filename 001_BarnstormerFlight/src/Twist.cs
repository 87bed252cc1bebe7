namespace Barnstormer.Flight
{
    /// <summary>A change dealt to a run.</summary>
    public enum Twist
    {
        /// <summary>
        /// None is the default value, meaning no twist was dealt.
        /// </summary>
        None,
        Company,
        Ambush,
        BetterMount,
        WindShift,
        EngineTrouble,
        UnmarkedGuns,
        BomberTurnsBack,
        MoreRaiders
    }
}
