/*
 * Draws a heading compass as a card seen edge-on through a round window, with point letters and 5°
 * graduations sliding sideways and foreshortening as the heading changes, under a fixed lubber
 * line and wire. Show wraps the heading and eases the shown card angle toward it. Once that angle
 * has moved far enough, Show calls Place, which restyles the letters and repaints the card so
 * DrawCard paints graduations for the same angle. Across and InView supply the geometry both
 * layers share, so letters and graduations line up.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    public sealed class CompassDial : Instrument
    {
        /// <summary>
        /// Radius in pixels of the circular window; the clip, the card's sideways sweep and the
        /// wire length all derive from it.
        /// </summary>
        public const float Bowl = 57.75f;
        /// <summary>
        /// Smoothing time constant in the units of the dt passed to Show: after dt equal to this,
        /// the card has closed about 63% of its gap.
        /// </summary>
        public const float Damping = 0.35f;
        /// <summary>
        /// Vertical offsets from Centre.y, negative meaning above: graduation tops, middle of the
        /// letters, and the horizontal wire.
        /// </summary>
        public const float GraduationsTop = -22f;
        public const float LettersMiddle = -3f;
        public const float Wire = 11f;

        public float Reading { get; private set; }
        /// <summary>
        /// Smoothed card angle in [0, 360); NaN before the first Show and after Settle.
        /// </summary>
        public float CardDegrees => _shown;

        private static readonly string[] PointNames = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        private static readonly Color Card = new Color(0.9f, 0.97f, 0.88f);
        private readonly VisualElement _card;
        private readonly Label[] _points = new Label[8];
        /// <summary>
        /// _placed is the angle the letters were last laid out for, so Show can skip restyling on
        /// tiny moves.
        /// </summary>
        private float _shown = float.NaN;
        private float _placed = float.NaN;

        public CompassDial() : base("GaugeHollow")
        {
            var clip = new VisualElement { pickingMode = PickingMode.Ignore };
            clip.style.position = Position.Absolute;
            clip.style.left = Centre.x - Bowl;
            clip.style.top = Centre.y - Bowl;
            clip.style.width = 2 * Bowl;
            clip.style.height = 2 * Bowl;
            clip.style.borderTopLeftRadius = Bowl;
            clip.style.borderTopRightRadius = Bowl;
            clip.style.borderBottomLeftRadius = Bowl;
            clip.style.borderBottomRightRadius = Bowl;
            clip.style.overflow = Overflow.Hidden;
            clip.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>("Gauges/CompassBowl"));

            _card = Layer();
            // Reverses the clip's own offset, so inside the clip the card's coordinates match the
            // instrument's and DrawCard can use Centre directly.
            _card.style.left = Bowl - Centre.x;
            _card.style.top = Bowl - Centre.y;
            _card.generateVisualContent += ctx => DrawCard(ctx.painter2D);

            // Each letter starts centred on Centre and Place shifts it with translate; even
            // indices are the cardinal points, hence the larger bold font.
            for (int i = 0; i < 8; i++)
            {
                var point = new Label(PointNames[i]) { pickingMode = PickingMode.Ignore };
                point.style.position = Position.Absolute;
                point.style.width = 30f;
                point.style.height = 16f;
                point.style.left = Centre.x - 15f;
                point.style.top = Centre.y + LettersMiddle - 8f;
                point.style.marginLeft = 0f; point.style.marginRight = 0f;
                point.style.marginTop = 0f; point.style.marginBottom = 0f;
                point.style.paddingLeft = 0f; point.style.paddingRight = 0f;
                point.style.paddingTop = 0f; point.style.paddingBottom = 0f;
                point.style.fontSize = i % 2 == 0 ? 13f : 10f;
                point.style.color = Card;
                point.style.unityTextAlign = TextAnchor.MiddleCenter;
                point.style.unityFontStyleAndWeight = i % 2 == 0 ? FontStyle.Bold : FontStyle.Normal;
                point.style.unityTextOutlineWidth = 0f;
                point.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = 0f, color = Color.clear };
                _points[i] = point;
                _card.Add(point);
            }
            clip.Add(_card);
            Insert(0, clip);

            var glassLayer = Layer();
            glassLayer.style.backgroundImage = new StyleBackground(Resources.Load<Texture2D>("Gauges/GaugeGlass"));
            Insert(1, glassLayer);

            // Lays out for heading 0 while _shown is NaN, which leaves _placed NaN so the first
            // Show always places.
            Place();
        }

        /// <summary>
        /// Signed shortest offset, negated so a point clockwise of the heading moves left: heading
        /// 0 and point 90 give -1, the left rim.
        /// </summary>
        public static float Across(float pointDegrees, float heading)
        {
            float offset = Mathf.DeltaAngle(heading, pointDegrees) * Mathf.Deg2Rad;
            return -Mathf.Sin(offset);
        }

        /// <summary>
        /// DrawCard uses the same 88° limit for graduations, so both layers vanish at the same
        /// edge.
        /// </summary>
        public static bool InView(float pointDegrees, float heading) =>
            Mathf.Abs(Mathf.DeltaAngle(heading, pointDegrees)) < 88f;

        public void Show(float heading, float dt)
        {
            Reading = Mathf.Repeat(heading, 360f);
            // Closes 1 - exp(-dt/Damping) of the shortest-arc gap per call: dt 0.35 closes about
            // 63%, so from 350 toward 10 the card moves 12.6 and wraps to about 2.6. A NaN _shown
            // snaps to the reading.
            _shown = float.IsNaN(_shown) ? Reading
                : Mathf.Repeat(_shown + Mathf.DeltaAngle(_shown, Reading) * (1f - Mathf.Exp(-dt / Damping)), 360f);
            // Restyling only after a drift of 0.05° or more avoids resetting every label style
            // each frame once the card has settled.
            if (float.IsNaN(_placed) || Mathf.Abs(Mathf.DeltaAngle(_shown, _placed)) >= 0.05f) Place();
        }

        /// <summary>
        /// Only clears the angle; the next Show snaps the card to its heading.
        /// </summary>
        public void Settle() => _shown = float.NaN;

        private void Place()
        {
            float heading = float.IsNaN(_shown) ? 0f : _shown;
            _placed = _shown;
            for (int i = 0; i < _points.Length; i++)
            {
                float point = i * 45f;
                var letters = _points[i];
                if (!InView(point, heading))
                {
                    letters.style.display = DisplayStyle.None;
                    continue;
                }
                // closeness is 1 straight ahead and about 0.035 at the 88° limit; the horizontal
                // scale floors it at 0.05.
                float closeness = Mathf.Cos(Mathf.DeltaAngle(heading, point) * Mathf.Deg2Rad);
                letters.style.display = DisplayStyle.Flex;
                letters.style.translate = new StyleTranslate(new Translate(Across(point, heading) * Bowl, 0f));
                letters.style.scale = new StyleScale(new Vector3(Mathf.Max(0.05f, closeness), 1f, 1f));
                // Opacity runs from 0.35 at the edge to 1.0 ahead.
                letters.style.opacity = 0.35f + 0.65f * closeness;
            }
            // Graduations depend on _shown, so the card must repaint whenever the letters move.
            _card.MarkDirtyRepaint();
        }

        private void DrawCard(Painter2D p)
        {
            float heading = float.IsNaN(_shown) ? 0f : _shown;
            float left = Centre.x - Bowl, right = Centre.x + Bowl;
            // Translucent band behind graduations and letters, from 3 px above the graduation tops
            // to 3 px above the wire.
            float top = Centre.y + GraduationsTop - 3f;
            float bottom = Centre.y + Wire - 3f;
            p.BeginPath();
            p.MoveTo(new Vector2(left, top));
            p.LineTo(new Vector2(right, top));
            p.LineTo(new Vector2(right, bottom));
            p.LineTo(new Vector2(left, bottom));
            p.ClosePath();
            p.fillColor = new Color(0.01f, 0.1f, 0.06f, 0.35f);
            p.Fill();
            // Covers every 5° multiple within 88° of the heading, e.g. heading 10 gives n from -15
            // to 19; negative indices work because DeltaAngle wraps them.
            int first = Mathf.CeilToInt((heading - 88f) / 5f);
            int last = Mathf.FloorToInt((heading + 88f) / 5f);
            for (int n = first; n <= last; n++)
            {
                float graduation = n * 5f;
                float closeness = Mathf.Cos(Mathf.DeltaAngle(heading, graduation) * Mathf.Deg2Rad);
                // Every ninth index (45°) is major and every third (15°) medium; C# remainder is
                // zero for negative multiples too, so -9 stays major.
                int size = n % 9 == 0 ? 2 : n % 3 == 0 ? 1 : 0;
                float x = Centre.x + Across(graduation, heading) * Bowl;
                float depth = size == 2 ? 8f : size == 1 ? 5.5f : 3.5f;
                p.BeginPath();
                p.MoveTo(new Vector2(x, Centre.y + GraduationsTop));
                p.LineTo(new Vector2(x, Centre.y + GraduationsTop + depth));
                p.strokeColor = new Color(Card.r, Card.g, Card.b, 0.25f + 0.65f * closeness);
                p.lineWidth = (size == 2 ? 1.6f : 1f) * (0.5f + 0.5f * closeness);
                p.lineCap = LineCap.Butt;
                p.Stroke();
            }
        }

        protected override void DrawMarks(Painter2D p)
        {
            Color highlight = new Color(0.96f, 0.95f, 0.88f, 0.95f);
            Color shadow = new Color(0.02f, 0.06f, 0.04f, 0.8f);
            // Half-length of the wire: the chord of a circle 2.25 px inside the bowl at height
            // Wire, about 54.4 px, ending just short of the rim.
            float end = Mathf.Sqrt((Bowl - 2.25f) * (Bowl - 2.25f) - Wire * Wire);
            // Each pass draws the lubber line in two pieces, with a gap where the letters pass,
            // plus the wire; the wide dark shadow pass comes first so the thin light line lies on
            // top.
            for (int pass = 0; pass < 2; pass++)
            {
                p.strokeColor = pass == 0 ? shadow : highlight;
                p.lineWidth = pass == 0 ? 3f : 1.4f;
                p.lineCap = LineCap.Butt;
                p.BeginPath();
                p.MoveTo(new Vector2(Centre.x, Centre.y - Bowl * 0.93f));
                p.LineTo(new Vector2(Centre.x, Centre.y + GraduationsTop + 9f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(new Vector2(Centre.x, Centre.y + Wire));
                p.LineTo(new Vector2(Centre.x, Centre.y + Bowl * 0.93f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(new Vector2(Centre.x - end, Centre.y + Wire));
                p.LineTo(new Vector2(Centre.x + end, Centre.y + Wire));
                // Set after the path but before Stroke, so only the wire uses it; the next pass
                // resets the width.
                p.lineWidth = pass == 0 ? 2.4f : 1f;
                p.Stroke();
            }
        }
    }
}
