using UnityEngine;
using UnityEngine.UIElements;

namespace Barnstormer.UI
{
    /// <summary>A mark on the dial's outer rim: a small triangle turned about the
    /// pivot, its base just outside the glass and its tip pointing in toward the
    /// pivot.</summary>
    public sealed class RimMark : VisualElement
    {
        /// <summary>
        /// NaN until the first Point call.
        /// </summary>
        public float Degrees { get; private set; } = float.NaN;

        public RimMark()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0f;
            style.top = 0f;
            style.width = Instrument.Size;
            style.height = Instrument.Size;
            generateVisualContent += Draw;
        }

        /// <summary>Turns about the pivot; an unchanged reading costs nothing.</summary>
        public void Point(float degrees)
        {
            // The same 0.04-degree dead band as Needle.Point.
            if (float.IsNaN(Degrees) || Mathf.Abs(degrees - Degrees) >= 0.04f)
                Degrees = degrees;
            else
                return;
            style.rotate = new Rotate(new Angle(degrees));
        }

        private static void Draw(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            var centre = Instrument.Centre;
            // The base sits at 1.03 of the radius, just outside the glass, and the tip at 0.86
            // points inward. The half-width of 0.075 of the face is about 3.9 units.
            var rim = 1.03f * Instrument.Face;
            var tip = 0.86f * Instrument.Face;
            var w = 0.075f * Instrument.Face;

            p.BeginPath();
            p.MoveTo(new Vector2(centre.x - w, centre.y - rim));
            p.LineTo(new Vector2(centre.x + w, centre.y - rim));
            p.LineTo(new Vector2(centre.x, centre.y - tip));
            p.ClosePath();
            p.fillColor = Instrument.Ink;
            p.Fill();
            p.strokeColor = new Color(0f, 0f, 0f, 0.6f);
            p.lineWidth = 0.8f;
            p.Stroke();
        }
    }
}
