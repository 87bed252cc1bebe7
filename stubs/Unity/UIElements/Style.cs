// Stands in for Unity's UIElements styles: inline style values are kept as set and read back.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Inline style values are stored and read back with no stylesheets, cascade or layout:
    /// StyleLength, StyleFloat and StyleEnum record whether they were set, and ResolvedStyle turns
    /// that into what the program reads. The enums hold fewer members than Unity's; StyleKeyword,
    /// for one, lacks Undefined, Null and Initial.
    /// </summary>
    public enum StyleKeyword
    {
        Auto,
        None
    }

    public enum Position
    {
        Relative,
        Absolute
    }

    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum FlexDirection
    {
        Column,
        Row
    }

    public enum Justify
    {
        FlexStart,
        Center,
        FlexEnd
    }

    public enum Align
    {
        FlexStart,
        Center,
        FlexEnd
    }

    public enum Overflow
    {
        Visible,
        Hidden
    }

    public enum WhiteSpace
    {
        Normal
    }

    public enum AngleUnit
    {
        Degree
    }

    /// <summary>
    /// Unity's BackgroundSizeType also has Length.
    /// </summary>
    public enum BackgroundSizeType
    {
        Cover,
        Contain
    }

    public enum BackgroundPositionKeyword
    {
        Center
    }

    /// <summary>
    /// Declares only some of the properties of Unity's IStyle.
    /// </summary>
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleRotate rotate { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
    }

    /// <summary>
    /// Setting a value only stores it; unlike Unity, nothing is marked for layout or repaint.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleFloat unityTextOutlineWidth { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleTextShadow textShadow { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleBackgroundSize backgroundSize { get; set; }
        public StyleBackgroundPosition backgroundPositionX { get; set; }
        public StyleBackgroundPosition backgroundPositionY { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleScale scale { get; set; }
    }

    /// <summary>
    /// Offers only four of Unity's resolved style values.
    /// </summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float width { get; }
        float height { get; }
        float borderTopLeftRadius { get; }
    }

    // What was set inline, or the default. Sizes resolve only from pixel lengths; a document's root
    // spans the screen. Anything else reads as zero, as there is no layout.
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;

        internal ResolvedStyle(VisualElement e)
        {
            _e = e;
        }

        public DisplayStyle display => _e.style.display.set ? _e.style.display.v : DisplayStyle.Flex;
        public float width => Pixels(_e.style.width, _e.ownPanel != null ? Screen.width : 0f);
        public float height => Pixels(_e.style.height, _e.ownPanel != null ? Screen.height : 0f);
        public float borderTopLeftRadius => Pixels(_e.style.borderTopLeftRadius, 0f);

        /// <summary>
        /// For example, an element whose ownPanel is set, with width unset, Length.Percent(100) or
        /// StyleKeyword.Auto, reads Screen.width, and with width 300 reads 300; an element with no
        /// ownPanel and a percentage width reads 0. Unity would give the laid-out size.
        /// </summary>
        private static float Pixels(StyleLength s, float otherwise) =>
            s.set && s.k == null && !s.v.percent ? s.v.value : otherwise;
    }

    public struct Length
    {
        internal readonly float value;
        internal readonly bool percent;

        private Length(float value, bool percent)
        {
            this.value = value;
            this.percent = percent;
        }

        public static Length Percent(float value) => new Length(value, true);
        public static implicit operator Length(float value) => new Length(value, false);
    }

    public struct StyleLength
    {
        internal readonly bool set;
        internal readonly Length v;
        internal readonly StyleKeyword? k;

        private StyleLength(Length v, StyleKeyword? k)
        {
            set = true;
            this.v = v;
            this.k = k;
        }

        public static implicit operator StyleLength(float v) => new StyleLength(v, null);
        public static implicit operator StyleLength(Length v) => new StyleLength(v, null);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(default, k);
    }

    /// <summary>
    /// Takes no keyword, unlike Unity's StyleFloat, which also converts from StyleKeyword.
    /// </summary>
    public struct StyleFloat
    {
        internal readonly bool set;
        internal readonly float v;

        private StyleFloat(float v)
        {
            set = true;
            this.v = v;
        }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    /// <summary>
    /// Keeps no keyword or set flag, so an unset color reads the same as one set to all-zero
    /// components; Unity's StyleColor carries a keyword.
    /// </summary>
    public struct StyleColor
    {
        internal readonly Color v;

        public StyleColor(Color v)
        {
            this.v = v;
        }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    // An unset value equals nothing that was set.
    public struct StyleEnum<T> where T : struct
    {
        internal readonly bool set;
        internal readonly T v;

        private StyleEnum(T v)
        {
            set = true;
            this.v = v;
        }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) =>
            a.set == b.set && EqualityComparer<T>.Default.Equals(a.v, b.v);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && this == o;
        public override int GetHashCode() => set ? v.GetHashCode() : -1;
    }

    /// <summary>
    /// Keeps a render texture but, unlike Unity's Background, has no renderTexture getter to read
    /// it back.
    /// </summary>
    public struct Background
    {
        internal Texture2D tex;
        internal RenderTexture renderTex;

        public Texture2D texture => tex;

        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTex = rt };
    }

    public struct StyleBackground
    {
        internal readonly StyleKeyword? k;

        public Background value { get; }

        public StyleBackground(Texture2D v)
        {
            value = new Background { tex = v };
            k = null;
        }

        public StyleBackground(StyleKeyword keyword)
        {
            value = default;
            k = keyword;
        }

        private StyleBackground(Background v)
        {
            value = v;
            k = null;
        }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
    }

    public struct BackgroundSize
    {
        internal readonly BackgroundSizeType type;

        public BackgroundSize(BackgroundSizeType sizeType)
        {
            type = sizeType;
        }
    }

    public struct StyleBackgroundSize
    {
        internal readonly BackgroundSize v;

        public StyleBackgroundSize(BackgroundSize v)
        {
            this.v = v;
        }

        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    public struct BackgroundPosition
    {
        internal readonly BackgroundPositionKeyword keyword;

        public BackgroundPosition(BackgroundPositionKeyword keyword)
        {
            this.keyword = keyword;
        }
    }

    public struct StyleBackgroundPosition
    {
        internal readonly BackgroundPosition v;

        public StyleBackgroundPosition(BackgroundPosition v)
        {
            this.v = v;
        }
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    public struct StyleTextShadow
    {
        internal readonly TextShadow v;

        public StyleTextShadow(TextShadow v)
        {
            this.v = v;
        }

        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    public struct StyleFontDefinition
    {
        internal readonly Font font;

        public StyleFontDefinition(Font f)
        {
            font = f;
        }
    }

    public struct Angle
    {
        internal readonly float degrees;

        public Angle(float value) : this(value, AngleUnit.Degree)
        {
        }

        /// <summary>
        /// The unit is ignored and the value kept as degrees; Unity's Angle keeps the unit, and its
        /// AngleUnit also has Gradian, Radian and Turn.
        /// </summary>
        public Angle(float value, AngleUnit unit)
        {
            degrees = value;
        }

        public static Angle Degrees(float value) => new Angle(value);
    }

    public struct Rotate
    {
        internal readonly Angle angle;

        public Rotate(Angle angle)
        {
            this.angle = angle;
        }
    }

    public struct StyleRotate
    {
        internal readonly Rotate v;

        public StyleRotate(Rotate v)
        {
            this.v = v;
        }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct Translate
    {
        internal readonly Length x;
        internal readonly Length y;

        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct StyleTranslate
    {
        internal readonly Translate v;

        public StyleTranslate(Translate v)
        {
            this.v = v;
        }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct Scale
    {
        internal readonly Vector3 value;

        public Scale(Vector3 scale)
        {
            value = scale;
        }

        public static implicit operator Scale(Vector3 scale) => new Scale(scale);
    }

    public struct StyleScale
    {
        internal readonly Scale v;

        public StyleScale(Scale v)
        {
            this.v = v;
        }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }
}
