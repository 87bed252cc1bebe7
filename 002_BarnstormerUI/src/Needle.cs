using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>
    /// A pointer, and a pivot for it.
    /// <para>
    /// A <c>transform-origin</c> resolves against the element's own box, so a
    /// needle whose box grew with its content would swing about the wrong point.
    /// So every piece of this, the needle and each rim mark, is its own 150x150
    /// element: the pivot is the middle of it whatever the layout does.
    /// </para>
    /// <para>
    /// The pivot is 75 of the instrument's own 150, so every instrument places
    /// its pieces from <see cref="Instrument.Centre"/>, in 150-unit space, and
    /// never asks how large the dial is drawn.
    /// </para>
    /// </summary>
    public sealed class Needle : VisualElement
    {
        /// <summary>How long the painted shape is, as a share of the face.</summary>
        private readonly float _reach;
        /// <summary>How far it is drawn past the pivot, as a share of the face.</summary>
        private readonly float _tail;
        /// <summary>Half its width at the pivot.</summary>
        private readonly float _halfWidth;
        private Color _colour;

        public Color Colour => _colour;

        /// <summary>
        /// NaN until the first Point call, so that first call always sets the rotation.
        /// </summary>
        public float Degrees { get; private set; } = float.NaN;

        public Needle(float reach, float tail, float halfWidth, Color colour)
        {
            _reach = reach;
            _tail = tail;
            _halfWidth = halfWidth;
            _colour = colour;

            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0f;
            style.top = 0f;
            style.width = Instrument.Size;
            style.height = Instrument.Size;

            generateVisualContent += Draw;
        }

        /// <summary>Turns to the reading. A reading the needle already shows
        /// leaves the style alone, so a pointer holding still costs nothing
        /// beyond the rest of the dial.</summary>
        public void Point(float degrees)
        {
            // Changes under 0.04 degrees are dropped, so a steady reading does not rewrite the
            // style every frame. A NaN stored bearing always lets the first reading through.
            if (float.IsNaN(this.Degrees) || Mathf.Abs(degrees - this.Degrees) >= 0.04f)
                Degrees = degrees;
            else
                return;
            // Rotate turns the whole 150x150 element about its centre, which is the pivot. Zero
            // degrees points straight up and positive turns clockwise, matching Instrument.At.
            style.rotate = new Rotate(new Angle(degrees));
        }

        /// <summary>Shows the reading in a new colour — the speed pointer uses
        /// this to read red past the airspeed limit. Only a change repaints.</summary>
        public void Paint(Color colour)
        {
            // Skips the repaint when the colour is unchanged. The speed dial and rev counter call
            // Paint every frame.
            if (colour == _colour)
                return;

            _colour = colour;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var painter = ctx.painter2D;
            var centre = Instrument.Centre;
            // Reach and tail are shares of the glass's radius. For example, a reach of 0.88 gives
            // 0.88 * 52.5 = 46.2 units above the pivot.
            var reach = _reach * Instrument.Face;
            var tail = _tail * Instrument.Face;
            var half = _halfWidth;

            // A five-point outline drawn pointing up at zero rotation. The tip is at reach, it is
            // widest at the pivot, and it narrows to 0.7 of that width at the tail.
            painter.BeginPath();
            painter.MoveTo(new Vector2(centre.x, centre.y - reach));
            painter.LineTo(new Vector2(centre.x + half, centre.y));
            painter.LineTo(new Vector2(centre.x + half * 0.7f, centre.y + tail));
            painter.LineTo(new Vector2(centre.x - half * 0.7f, centre.y + tail));
            painter.LineTo(new Vector2(centre.x - half, centre.y));
            painter.ClosePath();

            painter.fillColor = _colour;
            painter.Fill();

            // A dark edge, so the pointer stays readable against the glass.
            painter.strokeColor = new Color(0f, 0f, 0f, 0.55f);
            painter.lineWidth = 0.8f;
            painter.Stroke();

            // The cap is drawn after the needle so it covers the join at the pivot. It is a dark
            // disc 2.2 units wider than the needle, with a small light centre 1.6 units across.
            Instrument.Disc(painter, centre, half + 2.2f);
            painter.fillColor = new Color(0.1f, 0.09f, 0.08f);
            painter.Fill();
            Instrument.Disc(painter, centre, 1.6f);
            painter.fillColor = new Color(0.72f, 0.6f, 0.36f);
            painter.Fill();
        }
    }
}
