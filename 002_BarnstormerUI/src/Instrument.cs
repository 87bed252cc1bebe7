using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>
    /// One of the flying instruments, and the yard they are laid out in.
    /// <para>
    /// The glass is a picture, separate and untouched, and only what the game
    /// reads off it -- the needle, the ticks, the numerals -- is drawn on top.
    /// </para>
    /// <para>
    /// One yard holds every dial, at 150 by 150, so "centred on the glass" is one
    /// number however the cluster is scaled. Each layer is its own element,
    /// pinned to the yard's corner (the same per-element discipline as
    /// <see cref="Needle"/>).
    /// </para>
    /// </summary>
    public abstract class Instrument : VisualElement
    {
        /// <summary>The yard every dial is laid out in, in its own units.</summary>
        public const float Size = 150f;
        /// <summary>The glass's radius in the yard's units; every share of the
        /// face is measured against it.</summary>
        public const float Face = 52.5f;

        /// <summary>The dial's pivot, where the needle turns about.</summary>
        public static readonly Vector2 Centre = new Vector2(Size / 2f, Size / 2f);

        /// <summary>The warm ink the numerals and ticks are drawn in.</summary>
        public static readonly Color Ink = new Color(0.953f, 0.914f, 0.824f);
        /// <summary>The never-exceed band and the pointer past it.</summary>
        public static readonly Color Red = new Color(0.91f, 0.3f, 0.2f);

        /// <summary>The glass and the case around it, drawn whole from a picture
        /// and not touched.</summary>
        protected readonly VisualElement body;
        /// <summary>The ticks and bands, drawn by <see cref="DrawMarks"/>.</summary>
        protected readonly VisualElement marks;
        /// <summary>The numbers, one label apiece, placed round the dial.</summary>
        protected readonly VisualElement words;

        /// <summary>Draws the ticks and bands on the marks layer.</summary>
        protected abstract void DrawMarks(Painter2D p);

        /// <summary>
        /// False when Resources.Load found no picture under Gauges/ for this dial. The dial still
        /// draws its marks, words and needle without the glass.
        /// </summary>
        public bool HasBody => body.style.backgroundImage.value.texture != null;

        protected Instrument(string picture)
        {
            pickingMode = PickingMode.Ignore;
            style.width = Size;
            style.height = Size;
            // The slot is this fixed count of pixels and no layout pressure may
            // shrink it, or the numerals would shift off the glass.
            style.flexShrink = 0f;

            // Children draw in the order they are added, so the picture sits under the marks and
            // the marks sit under the numerals. Needles a subclass adds later go on top of all
            // three.
            body = Layer();
            body.style.backgroundImage = new StyleBackground(
                Resources.Load<Texture2D>("Gauges/" + picture));

            marks = Layer();
            // The marks layer repaints only when something calls marks.MarkDirtyRepaint. The dials
            // do this when their limit changes.
            marks.generateVisualContent += ctx => DrawMarks(ctx.painter2D);

            words = Layer();

            Add(body);
            Add(marks);
            Add(words);
        }

        protected static VisualElement Layer()
        {
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    position = Position.Absolute,
                    left = 0f,
                    top = 0f,
                    width = Size,
                    height = Size
                }
            };
        }

        /// <summary>A point on the face a degree-reading and a share of the
        /// glass's radius out from its centre.</summary>
        public static Vector2 At(float degrees, float share)
        {
            // Bearings run clockwise from the top of the dial. Zero degrees at share 1 is (75,
            // 22.5), and 90 degrees is (127.5, 75). Screen y grows downward, hence the minus on
            // the cosine.
            var radians = degrees * Mathf.Deg2Rad;
            return new Vector2(
                Centre.x + Mathf.Sin(radians) * share * Face,
                Centre.y - Mathf.Cos(radians) * share * Face);
        }

        /// <summary>A numeral, or a scale word like "KNOTS": small letters on the
        /// glass, centred at a bearing and a share of the radius.</summary>
        protected Label Word(string text, float degrees, float share, float size,
            Color colour, float spacing = 0f)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            var at = At(degrees, share);
            label.style.position = Position.Absolute;
            // The 70x20 box is offset by half its size, so the text's centre lands on the point
            // from At.
            label.style.left = at.x - 35f;
            label.style.top = at.y - 10f;
            label.style.width = 70f;
            label.style.height = 20f;
            // The theme pads every element, and padding is counted inside the
            // width and height, so margins and padding are cleared to keep the
            // text centred on its reading.
            label.style.marginLeft = 0f;
            label.style.marginRight = 0f;
            label.style.marginTop = 0f;
            label.style.marginBottom = 0f;
            label.style.paddingLeft = 0f;
            label.style.paddingRight = 0f;
            label.style.paddingTop = 0f;
            label.style.paddingBottom = 0f;
            label.style.fontSize = size;
            label.style.color = colour;
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            label.style.letterSpacing = spacing;
            label.style.unityTextOutlineWidth = 0f;
            label.style.textShadow = new TextShadow
            {
                offset = Vector2.zero,
                blurRadius = 0f,
                color = Color.clear
            };
            // Every label goes on the words layer, which sits above the marks.
            words.Add(label);
            return label;
        }

        /// <summary>A radial tick from <paramref name="from"/> to
        /// <paramref name="to"/>, as shares of the glass's radius.</summary>
        protected static void Tick(Painter2D p, float degrees, float from, float to,
            float width, Color colour)
        {
            p.BeginPath();
            p.MoveTo(At(degrees, from));
            p.LineTo(At(degrees, to));
            p.strokeColor = colour;
            p.lineWidth = width;
            p.lineCap = LineCap.Butt;
            p.Stroke();
        }

        /// <summary>An arc of the dial out at a radius: the never-exceed band.</summary>
        protected static void Band(Painter2D p, float fromDegrees, float toDegrees,
            float share, float width, Color colour)
        {
            // About one segment per 4 degrees, with at least two. For example, a 60-degree band
            // uses 15 straight segments, and a 3-degree band uses 2.
            var steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(toDegrees - fromDegrees) / 4f));
            p.BeginPath();
            for (var step = 0; step <= steps; step++)
            {
                // Interpolates the bearing rather than the point, so the segments follow the arc
                // at a constant radius.
                var here = At(Mathf.Lerp(fromDegrees, toDegrees, (float)step / steps), share);
                if (step == 0)
                    p.MoveTo(here);
                else
                    p.LineTo(here);
            }
            p.strokeColor = colour;
            p.lineWidth = width;
            p.lineCap = LineCap.Butt;
            p.Stroke();
        }

        /// <summary>A circular path, filled by the caller: the needle's pivot cap.</summary>
        public static void Disc(Painter2D p, Vector2 c, float radius)
        {
            p.BeginPath();
            // A 28-sided polygon, which is close enough to a circle at the cap's few-unit radius.
            for (var i = 0; i < 28; i++)
            {
                var a = i * Mathf.PI * 2f / 28f;
                var at = new Vector2(c.x + Mathf.Cos(a) * radius, c.y + Mathf.Sin(a) * radius);
                if (i == 0)
                    p.MoveTo(at);
                else
                    p.LineTo(at);
            }
            p.ClosePath();
        }

        /// <summary>The needle eases toward its reading rather than jumping to it;
        /// the first reading is taken as it is.</summary>
        protected static float Swing(float shown, float reading, float dt, float seconds)
        {
            // The factor 1 - exp(-dt/seconds) keeps the easing the same at any frame rate. With dt
            // equal to seconds, the needle covers about 63% of the remaining gap. A dt of zero
            // leaves it where it is. A NaN shown value, as set by Settle, jumps straight to the
            // reading.
            return float.IsNaN(shown)
                ? reading
                : Mathf.Lerp(shown, reading, 1f - Mathf.Exp(-dt / seconds));
        }
    }
}
