namespace Barnstormer.Flight
{
    /// <summary>
    /// The weather a simulation flies in. The defaults are clear weather: still air, unlimited
    /// visibility, no deck, no mist and no storm cells.
    /// </summary>
    [System.Serializable]
    public sealed class Weather
    {
        public string id = "clear";
        public string displayName = "Clear";

        /// <summary>The steady wind, in metres per second.</summary>
        public Vec3 wind;

        /// <summary>The strength of the gusts on top of the wind.</summary>
        public float gust;

        /// <summary>How far a pilot sees; above 1e8 is unlimited.</summary>
        public float visibility = 1e9f;

        /// <summary>The base and top of the cloud deck; none when the top is not above the base.</summary>
        public float deckBase, deckTop;

        /// <summary>The altitude a duel starts at; zero leaves the duel's own.</summary>
        public float startAltitude;

        /// <summary>The top of the mist layer (none at zero) and how far one sees inside it.</summary>
        public float mistTop, mistVisibility = 1e9f;

        /// <summary>The updraught at a storm cell's centre.</summary>
        public float cellDraught;

        /// <summary>The seconds between lightning strikes; zero for none.</summary>
        public float lightningEvery;

        /// <summary>The seconds a storm core takes to break a sound airframe; zero for no storm cores.</summary>
        public float cellBreakSeconds;

        /// <summary>The seconds in a storm core before it starts to tell on the airframe.</summary>
        public float cellGrace = 1.5f;

        public bool HasDeck => deckTop > deckBase;

        /// <summary>
        /// A copy of this weather lifted by <paramref name="datum"/>: the deck, the mist and the
        /// start altitude stand that much higher, over ground at that height.
        /// </summary>
        public Weather Raised(float datum)
        {
            var w = (Weather)MemberwiseClone();
            if (HasDeck) { w.deckBase += datum; w.deckTop += datum; }
            if (mistTop > 0f) w.mistTop += datum;
            if (startAltitude > 0f) w.startAltitude += datum;
            return w;
        }
    }
}
