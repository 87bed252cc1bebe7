// Stands in for Unity's UIElements vector drawing: nothing is drawn, the painter keeps what is set.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// These enums hold fewer members than Unity's: LineJoin lacks Miter and Bevel, and
    /// ArcDirection lacks CounterClockwise.
    /// </summary>
    public enum LineCap
    {
        Butt,
        Round
    }

    public enum LineJoin
    {
        Round
    }

    public enum ArcDirection
    {
        Clockwise
    }

    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public sealed class Painter2D
    {
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath()
        {
        }

        public void MoveTo(Vector2 pos)
        {
        }

        public void LineTo(Vector2 pos)
        {
        }

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle,
            ArcDirection direction = ArcDirection.Clockwise)
        {
        }

        public void ClosePath()
        {
        }

        public void Stroke()
        {
        }

        public void Fill()
        {
        }
    }
}
