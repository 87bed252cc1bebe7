namespace Barnstormer.Flight
{
    /// <summary>
    /// The named weathers a run can start from.
    /// Clear is every simulation's default.
    /// </summary>
    public static class WeatherLibrary
    {
        /// <summary>The five words of weather.</summary>
        public static readonly string[] Ids = { "clear", "overcast", "rain", "mist", "storm" };

        /// <summary>
        /// Where a bank's base sits: cumulus in a clear sky, heavier
        /// banks in a storm. Raise shifts the deck without changing
        /// which banks suit the weather.
        /// </summary>
        public const float CumulusBase = 600f, StormBase = 900f;

        /// <summary>
        /// The floor of a storm's deck.
        /// </summary>
        public const float StormDeck = 2300f;

        /// <summary>
        /// Fair weather: the default of every simulation and every view.
        /// </summary>
        public static Weather Clear() => new Weather();

        /// <summary>
        /// A cloud deck and a brisk wind.
        /// </summary>
        public static Weather Overcast() =>
            new Weather { id = "overcast", displayName = "Overcast and wind",
                wind = new Vec3(9f, 0f, 0f), gust = 1.5f, visibility = 6000f,
                deckBase = 1900f, deckTop = 2400f };

        /// <summary>
        /// Rain squalls: a grey ceiling to fly under.
        /// </summary>
        public static Weather Rain() =>
            new Weather { id = "rain", displayName = "Rain squalls",
                wind = new Vec3(6f, 0f, -3.5f), gust = 2f,
                visibility = 900f, deckBase = 1400f, deckTop = 2200f,
                startAltitude = 1100f };

        /// <summary>
        /// Morning mist in light air: a low layer over the ground with
        /// short visibility inside it.
        /// </summary>
        public static Weather Mist() =>
            new Weather { id = "mist", displayName = "Morning mist",
                wind = new Vec3(2f, 0f, 0f), gust = 0f,
                mistTop = 250f, mistVisibility = 150f };

        /// <summary>
        /// A thunderstorm: gusty, with cell draughts and lightning.
        /// </summary>
        public static Weather Thunderstorm() =>
            new Weather { id = "storm", displayName = "Thunderstorm",
                wind = new Vec3(10f, 0f, 6.5f), gust = 4f,
                visibility = 2500f, cellDraught = 6f, lightningEvery = 10f,
                cellBreakSeconds = 4f, deckBase = StormDeck, deckTop = 3000f };

        /// <summary>The cloud banks of a weather: six cumulus banks when
        /// clear, three heavier banks based at <see cref="StormBase"/> in
        /// a storm, none otherwise.</summary>
        public static CloudBankField Banks(string id, float raise = 0f)
        {
            // A fresh field each call, so adding banks to one weather's field never touches
            // another's.
            var field = new CloudBankField();
            // Only "clear" and "storm" get banks; any other id, including an unknown one or null,
            // returns an empty field.
            if (id == "clear")
            {
                // Every clear bank shares one base, so raise lifts them all together; raise 100
                // puts the base at 700.
                var deck = CumulusBase + raise;
                field.banks.Add(new CloudBank(-2200f, 0f, deck, 480f, 560f));
                field.banks.Add(new CloudBank(1900f, 0f, deck, 520f, 620f));
                field.banks.Add(new CloudBank(500f, 2100f, deck, 450f, 520f));
                field.banks.Add(new CloudBank(-900f, 1500f, deck, 500f, 600f));
                field.banks.Add(new CloudBank(2600f, 1300f, deck, 420f, 480f));
                field.banks.Add(new CloudBank(-600f, -2300f, deck, 480f, 560f));
            }
            if (id == "storm")
            {
                // With raise 0 the storm banks sit at 900, well below the storm deck floor at
                // 2300.
                var deck = StormBase + raise;
                field.banks.Add(new CloudBank(-1700f, 0f, deck, 800f, 2000f));
                field.banks.Add(new CloudBank(1900f, 300f, deck, 750f, 1900f));
                field.banks.Add(new CloudBank(300f, 2500f, deck, 850f, 2100f));
            }
            return field;
        }

        /// <summary>The weather a name was saved with: an unknown name
        /// is clear, which is every simulation's default.</summary>
        public static Weather ById(string id)
        {
            // Matching is exact and case-sensitive, so "Storm" or "" falls through to clear.
            return id switch
            {
                "overcast" => Overcast(),
                "rain" => Rain(),
                "mist" => Mist(),
                "storm" => Thunderstorm(),
                _ => Clear(),
            };
        }
    }
}
