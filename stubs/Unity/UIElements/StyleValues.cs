// Stand-in for UnityEngine.UIElements (UI Toolkit): style value types (Length, Angle, Translate/Rotate/Scale,
// Background, StyleLength/StyleFloat/StyleColor/StyleEnum<T>/... with Unity's implicit conversions) and style enums.
using System;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    /// <summary>
    /// Wrap has only NoWrap in this stub, so flex-wrap cannot ask for wrapping. Unity's Wrap also
    /// has Wrap and WrapReverse.
    /// </summary>
    public enum Wrap { NoWrap }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    /// <summary>
    /// WhiteSpace has only Normal in this stub. Unity's WhiteSpace also has NoWrap.
    /// </summary>
    public enum WhiteSpace { Normal }
    /// <summary>
    /// TextOverflow has only Clip in this stub. Unity's TextOverflow also has Ellipsis.
    /// </summary>
    public enum TextOverflow { Clip }
    public enum LanguageDirection { LTR = 1, RTL }

    public partial struct Length : IEquatable<Length>
    {
        internal bool _auto, _none;
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; _auto = _none = false; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public bool IsAuto() => _auto;
        public bool IsNone() => _none;
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit && _auto == o._auto && _none == o._none;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => _auto ? "auto" : _none ? "none" : value.ToString(CultureInfo.InvariantCulture) + (unit == LengthUnit.Percent ? "%" : "px");
        // Pixels for a given reference size (the parent's for percentages).
        internal float Resolve(float reference) => unit == LengthUnit.Percent ? reference * value / 100f : value;
    }

    public partial struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
        public static Angle Gradians(float value) => new Angle(value, AngleUnit.Gradian);
        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);
        public float ToDegrees() => unit switch
        {
            AngleUnit.Radian => value * 180f / MathF.PI,
            AngleUnit.Gradian => value * 0.9f,
            AngleUnit.Turn => value * 360f,
            _ => value,
        };
        public float ToRadians() => ToDegrees() * MathF.PI / 180f;
        public bool Equals(Angle o) => ToDegrees() == o.ToDegrees();
        public override bool Equals(object obj) => obj is Angle a && Equals(a);
        public override int GetHashCode() => ToDegrees().GetHashCode();
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public override string ToString() => ToDegrees().ToString(CultureInfo.InvariantCulture) + "deg";
    }

    public partial struct Translate : IEquatable<Translate>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(Translate o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object obj) => obj is Translate t && Equals(t);
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode();
        public static bool operator ==(Translate a, Translate b) => a.Equals(b);
        public static bool operator !=(Translate a, Translate b) => !a.Equals(b);
        public override string ToString() => $"{x} {y}";
    }

    public partial struct Rotate : IEquatable<Rotate>
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public Rotate(Angle angle) : this(angle, new Vector3(0, 0, 1)) { }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }
        public bool Equals(Rotate o) => angle == o.angle && axis == o.axis;
        public override bool Equals(object obj) => obj is Rotate r && Equals(r);
        public override int GetHashCode() => angle.GetHashCode();
        public static bool operator ==(Rotate a, Rotate b) => a.Equals(b);
        public static bool operator !=(Rotate a, Rotate b) => !a.Equals(b);
        public override string ToString() => angle.ToString();
    }

    public partial struct Scale : IEquatable<Scale>
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }
        public bool Equals(Scale o) => value == o.value;
        public override bool Equals(object obj) => obj is Scale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public static bool operator ==(Scale a, Scale b) => a.Equals(b);
        public static bool operator !=(Scale a, Scale b) => !a.Equals(b);
        public override string ToString() => $"{value.x} {value.y}";
    }

    public partial struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public Object GetSelectedImage() => (Object)texture ?? (Object)sprite ?? renderTexture;
        public bool Equals(Background o) => texture == o.texture && sprite == o.sprite && renderTexture == o.renderTexture;
        public override bool Equals(object obj) => obj is Background b && Equals(b);
        public override int GetHashCode() => 0;
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public override string ToString() => GetSelectedImage() != null ? GetSelectedImage().name : "none";
    }

    // Every inline style value: a value, or a keyword (Null = not set inline, so the style sheets decide).
    internal interface IStyleValueBox { StyleKeyword Keyword { get; } object Boxed { get; } }

    public partial struct StyleLength : IEquatable<StyleLength>, IStyleValueBox
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = v.IsAuto() ? StyleKeyword.Auto : v.IsNone() ? StyleKeyword.None : StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleFloat : IEquatable<StyleFloat>, IStyleValueBox
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleFloat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString(CultureInfo.InvariantCulture) : keyword.ToString();
    }

    public partial struct StyleColor : IEquatable<StyleColor>, IStyleValueBox
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleColor o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    public partial struct StyleEnum<T> : IEquatable<StyleEnum<T>>, IStyleValueBox where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleTranslate : IEquatable<StyleTranslate>, IStyleValueBox
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleTranslate o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleTranslate s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    public partial struct StyleRotate : IEquatable<StyleRotate>, IStyleValueBox
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleRotate o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleRotate s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    public partial struct StyleScale : IEquatable<StyleScale>, IStyleValueBox
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleScale o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleScale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    public partial struct StyleBackground : IEquatable<StyleBackground>, IStyleValueBox
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        StyleKeyword IStyleValueBox.Keyword => keyword;
        object IStyleValueBox.Boxed => value;
        public bool Equals(StyleBackground o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleBackground s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }
}
