using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>The ALT dial: a ring of fifty divisions numbered 0 to 9, a long
    /// hand that turns once every 1000 feet, a short hand that turns once every
    /// 10000 feet, and a mark on the rim that turns once every 100000 feet.
    /// <para>One division is 7.2 degrees, which is 20 feet on the long hand.</para>
    /// </summary>
    public sealed class HeightDial : Instrument
    {
        /// <summary>Feet in a metre: the game works in metres and the dial reads
        /// feet.</summary>
        public const float FeetPerMetre = 3.28084f;

        private readonly Needle _hand;
        private readonly Needle _small;
        private readonly RimMark _tens;
        private readonly Label _unit;

        public float Reading { get; private set; }
        public string Unit => _unit.text;
        /// <summary>The long hand's bearing, in degrees.</summary>
        public float HandDegrees => _hand.Degrees;
        /// <summary>The short hand's bearing, in degrees.</summary>
        public float SmallHandDegrees => _small.Degrees;
        public float RimMarkDegrees => _tens.Degrees;

        private float _shown = float.NaN;

        public HeightDial() : base("GaugeHeight")
        {
            // Ten numerals round the dial, ALT above the pivot and the unit
            // below it.
            for (var decade = 0; decade < 10; decade++)
                Word(decade.ToString(), decade * 36f, 0.66f, 14f, Ink);
            // Small letters at 0.3 of the radius, above the pivot, clear of the numerals at 0.66.
            Word("ALT", 0f, 0.3f, 9f, new Color(Ink.r, Ink.g, Ink.b, 0.8f), 1.5f);
            _unit = Word("100 FT", 180f, 0.32f, 9f, new Color(Ink.r, Ink.g, Ink.b, 0.8f), 1f);

            // The rim mark goes in first, so the hands are drawn over it.
            _tens = new RimMark();
            // The short hand is shorter and wider than the long one so the two can be told apart
            // when they overlap.
            _small = new Needle(0.50f, 0.14f, 4.2f, Ink);
            _hand = new Needle(0.90f, 0.22f, 2.4f, Ink);
            // Added after the base layers, and in this order, so the long hand draws over the
            // short hand and both draw over the rim mark.
            Add(_tens);
            Add(_small);
            Add(_hand);
        }

        /// <summary>The long hand: one full turn per 1000 feet.</summary>
        public static float LongDegrees(float feet) => Mathf.Repeat(feet, 1000f) * 0.36f;

        /// <summary>The short hand: one full turn per 10000 feet.</summary>
        public static float ShortDegrees(float feet) => Mathf.Repeat(feet, 10000f) * 0.036f;

        /// <summary>The rim mark: one full turn per 100000 feet.</summary>
        public static float RimDegrees(float feet) => Mathf.Repeat(feet, 100000f) * 0.0036f;

        /// <summary>Takes the altitude in metres and moves the hands toward it
        /// in feet.</summary>
        public void Show(float metres, float dt)
        {
            Reading = metres * FeetPerMetre;
            // Eased in feet before wrapping into degrees. A climb through 1000 feet turns the long
            // hand forward past the top instead of spinning it back.
            _shown = Swing(_shown, Reading, dt, 0.06f);
            _hand.Point(LongDegrees(_shown));
            _small.Point(ShortDegrees(_shown));
            _tens.Point(RimDegrees(_shown));
        }

        public void Settle()
        {
            _shown = float.NaN;
        }

        protected override void DrawMarks(Painter2D p)
        {
            // Fifty divisions of 7.2 degrees. Every fifth one, at 36 degrees, is long and lines up
            // with a numeral.
            for (var division = 0; division < 50; division++)
            {
                var isTen = division % 5 == 0;
                Tick(p, division * 7.2f, isTen ? 0.84f : 0.92f, 1f, isTen ? 2f : 1.1f,
                    isTen ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.75f));
            }
        }
    }
}
