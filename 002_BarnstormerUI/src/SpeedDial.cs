using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>The ASI: 300 degrees of sweep across 0 to 200 knots.</summary>
    public sealed class SpeedDial : Instrument
    {
        /// <summary>The numerals go every 40 knots, 0 to 200.</summary>
        private const float NumeralEvery = 40f;
        /// <summary>Long ticks every 20 knots, middle ones every 10, short ones every 5.</summary>
        private const float Major = 20f;
        /// <summary>
        /// Mid and Minor are tested the same way as Major in DrawMarks: every 5-knot step is a
        /// tick, and its length is chosen by whether it falls on 20 or 10.
        /// </summary>
        private const float Mid = 10f;
        private const float Minor = 5f;

        /// <summary>Where the sweep starts, in degrees from the top of the dial.</summary>
        public const float From = -150f;
        /// <summary>The dial's full sweep, in degrees.</summary>
        public const float Sweep = 300f;

        /// <summary>The game works in metres per second; this is knots per metre
        /// per second.</summary>
        public const float KnotsPerMs = 1.943844f;

        /// <summary>The top of the scale, in knots.</summary>
        public const float Top = 200f;
        private readonly Needle _hand;
        private readonly Label _unit;

        public float Reading { get; private set; }
        /// <summary>The unit word on the glass.</summary>
        public string Unit => _unit.text;
        /// <summary>The pointer's bearing, in degrees; NaN until it has been
        /// pointed.</summary>
        public float HandDegrees => _hand.Degrees;
        /// <summary>The never-exceed figure marked on the glass, negative until
        /// an aircraft has one.</summary>
        public float Limit => _limit;
        /// <summary>
        /// The state is read back from the needle's colour, so it reflects the last Paint and not
        /// the current reading.
        /// </summary>
        public bool PastTheLine => _hand.Colour == Red;

        private float _limit = -1f;
        private float _shown = float.NaN;

        public SpeedDial() : base("GaugeSpeed")
        {
            // The extra 0.5 lets float accumulation still reach 200, giving numerals at 0, 40, 80,
            // 120, 160 and 200.
            for (var knots = 0f; knots <= Top + 0.5f; knots += NumeralEvery)
                Word(Mathf.RoundToInt(knots).ToString(), DegreesAt(knots), 0.63f, 13f, Ink);
            _unit = Word("KNOTS", 180f, 0.78f, 9.5f, new Color(Ink.r, Ink.g, Ink.b, 0.8f), 1f);

            _hand = new Needle(0.88f, 0.22f, 2.6f, Ink);
            Add(_hand);
        }

        /// <summary>The bearing for a reading in knots, clamped just past either
        /// end of the scale.</summary>
        public static float DegreesAt(float knots)
        {
            // The clamp lets the needle sit just outside the scale rather than run round the dial:
            // -0.01 to 1.03 of the sweep is -153 to 159 degrees. For example, 100 knots gives -150
            // + 300 * 0.5 = 0, straight up.
            return From + Sweep * Mathf.Clamp(knots / Top, -0.01f, 1.03f);
        }

        /// <summary>Moves the needle toward the airspeed, given in metres per
        /// second, and reds it past the never-exceed speed; the marks repaint
        /// only when the limit moved.</summary>
        public void Show(float airspeed, float neverExceed, float dt)
        {
            // The limit is kept in knots, and a change under half a knot does not repaint the
            // marks. The initial -1 forces the first call with a real limit to store it.
            if (Mathf.Abs(neverExceed * KnotsPerMs - _limit) > 0.5f)
            {
                _limit = neverExceed * KnotsPerMs;
                marks.MarkDirtyRepaint();
            }

            Reading = airspeed * KnotsPerMs;
            // Eased in knots, not degrees, so the clamp in DegreesAt applies after easing.
            _shown = Swing(_shown, Reading, dt, 0.09f);
            _hand.Point(DegreesAt(_shown));
            // Compared in metres per second against the raw limit, not the eased value. The red
            // shows at once, even while the needle is still swinging toward the line.
            _hand.Paint(airspeed > neverExceed ? Red : Ink);
        }

        /// <summary>
        /// The next Show puts the needle straight on its reading instead of easing from the old
        /// one.
        /// </summary>
        public void Settle()
        {
            _shown = float.NaN;
        }

        protected override void DrawMarks(Painter2D p)
        {
            // The band runs from the limit to the top of the scale, and only when the limit is
            // inside the scale. A limit of zero or less, as set at start, draws none. The band
            // width is 0.09 of the face.
            if (_limit > 0f && _limit < Top)
                Band(p, DegreesAt(_limit), DegreesAt(Top), 0.955f, 4.7250004f,
                    new Color(Red.r, Red.g, Red.b, 0.9f));

            for (float knots = 0f; knots <= Top + 0.5f; knots += Minor)
            {
                // The 0.01 tolerance absorbs float drift in the accumulated knots, so multiples of
                // 20 and 10 are still found.
                var isMajor = Mathf.Abs(knots / Major - Mathf.Round(knots / Major)) < 0.01f;
                var isMid = Mathf.Abs(knots / Mid - Mathf.Round(knots / Mid)) < 0.01f;
                Tick(p, DegreesAt(knots), isMajor ? 0.82f : isMid ? 0.88f : 0.93f, 1f,
                    isMajor ? 2f : 1.1f, isMajor ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.75f));
            }

            // Uses <= here, unlike the band, so a limit exactly at the top still gets its line.
            if (_limit > 0f && _limit <= Top)
                Tick(p, DegreesAt(_limit), 0.8f, 1f, 2.6f, Red);
        }
    }
}
