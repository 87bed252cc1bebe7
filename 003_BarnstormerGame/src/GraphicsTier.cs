namespace Barnstormer.Game
{
    // The three graphics settings: low-end devices, standard, and rigs that
    // will take the most the engine allows.
    public enum GraphicsTier
    {
        /// <summary>
        /// Tiers rise in cost from first to last.
        /// </summary>
        Performance,
        Balanced,
        Cinematic,
    }
}
