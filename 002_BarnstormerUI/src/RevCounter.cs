using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>The tachometer: 300 degrees of sweep from 600 to 2600 rpm, with a
    /// red band and line at the engine's limit.
    /// <para>
    /// The scale starts at 600 rather than 0.</para></summary>
    public sealed class RevCounter : Instrument
    {
        /// <summary>
        /// The same sweep as the speed dial, so 1600 rpm, halfway up the scale, points straight up.
        /// </summary>
        public const float From = -150f;
        public const float Sweep = 300f;

        /// <summary>The top of the scale, in rpm.</summary>
        public const float Top = 2600f;
        /// <summary>The bottom of the scale, in rpm.</summary>
        public const float Bottom = 600f;
        /// <summary>How far below the bottom of the scale the needle may fall, as
        /// a share of the sweep.</summary>
        private const float Pin = -0.1f;

        private readonly Needle _hand;

        public float Reading { get; private set; }
        /// <summary>As <see cref="SpeedDial.HandDegrees"/>.</summary>
        public float HandDegrees => _hand.Degrees;
        public float Limit => _limit;
        public bool PastTheLine => _hand.Colour == Red;

        private float _limit = -1f;
        private float _shown = float.NaN;

        public RevCounter() : base("GaugeRevs")
        {
            // Numerals are in hundreds of rpm, every 200 from 600 to 2600, so eleven in all.
            for (var r = 6; r <= 26; r += 2)
                Word(r.ToString(), DegreesAt(r * 100f), 0.63f, 12f, Ink);
            Word("R.P.M.", 0f, 0.34f, 9.5f, Ink, 0.5f);

            _hand = new Needle(0.88f, 0.22f, 2.6f, Ink);
            Add(_hand);
        }

        /// <summary>The bearing for a reading in rpm, clamped a little past either
        /// end of the scale.</summary>
        public static float DegreesAt(float rpm)
        {
            // For example, 1100 rpm gives (500 / 2000) * 300 - 150 = -75 degrees.
            return From + Sweep * Mathf.Clamp((rpm - Bottom) / (Top - Bottom), Pin, 1.03f);
        }

        /// <param name="limit">The engine's limit in rpm; when it is positive the
        /// needle reads red above it.</param>
        public void Show(float rpm, float limit, float dt)
        {
            // Unlike the speed dial, the limit is stored as given, with a 1-rpm dead band.
            if (Mathf.Abs(limit - _limit) > 1f)
            {
                _limit = limit;
                marks.MarkDirtyRepaint();
            }

            // Negative rpm is read as zero, which DegreesAt then pins below the scale.
            Reading = Mathf.Max(0f, rpm);
            _shown = Swing(_shown, Reading, dt, 0.12f);
            _hand.Point(DegreesAt(_shown));
            // A limit of zero or less never reds the needle. Reading is the raw rpm, not the eased
            // value.
            _hand.Paint(_limit > 0f && Reading > _limit ? Red : Ink);
        }

        public void Settle()
        {
            _shown = float.NaN;
        }

        protected override void DrawMarks(Painter2D p)
        {
            for (var r = Bottom; r <= Top + 0.5f; r += 50f)
            {
                // Long ticks every 200 rpm, under the numerals, and middle ticks every 100. The
                // remaining 50-rpm steps get short ticks.
                var atTen = Mathf.RoundToInt(r) % 200 == 0;
                var atHundred = Mathf.RoundToInt(r) % 100 == 0;
                Tick(p, DegreesAt(r), atTen ? 0.82f : atHundred ? 0.88f : 0.93f, 1f,
                    atTen ? 2f : 1.1f, atTen ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.75f));
            }

            // Short arcs past either end of the scale, then the red band and
            // line at the limit.
            Band(p, DegreesAt(Bottom) - 7f, DegreesAt(Bottom) - 1.5f, 0.965f, 1.2f,
                new Color(Ink.r, Ink.g, Ink.b, 0.75f));
            Band(p, DegreesAt(Top) + 1.5f, DegreesAt(Top) + 7f, 0.965f, 1.2f,
                new Color(Ink.r, Ink.g, Ink.b, 0.75f));
            if (_limit > Bottom && _limit < Top)
            {
                // Unlike the speed dial, the band is a fixed 9 degrees past the limit, not a run
                // to the top of the scale. A limit outside the scale draws no band or line.
                Band(p, DegreesAt(_limit), DegreesAt(_limit) + 9f, 0.955f, 4.7250004f,
                    new Color(Red.r, Red.g, Red.b, 0.9f));
                Tick(p, DegreesAt(_limit), 0.8f, 1f, 2.6f, Red);
            }
        }
    }
}
