// Stand-in for UnityEngine.UIElements (UI Toolkit): IStyle (inline styles held as values), IResolvedStyle
// (inline, then the style sheets, then inherited/initial values; sizes from the layout), ICustomStyle and
// CustomStyleProperty<T>, and the USS value parser they share.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public partial interface IStyle
    {
        StyleBackground backgroundImage { get; set; }
        StyleLength bottom { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength height { get; set; }
        StyleLength width { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
    }

    // The element's inline style: each property held under its USS name; absent means StyleKeyword.Null.
    internal sealed partial class InlineStyle : IStyle
    {
        readonly VisualElement _owner;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public InlineStyle(VisualElement owner) { _owner = owner; }

        T Get<T>(string prop, T nullValue) => Values.TryGetValue(prop, out var v) ? (T)v : nullValue;
        void Set<T>(string prop, T value) where T : IStyleValueBox
        {
            if (value.Keyword == StyleKeyword.Null) Values.Remove(prop); else Values[prop] = value;
            _owner.OnStyleChanged();
        }
        StyleLength L(string p) => Get(p, new StyleLength(StyleKeyword.Null));
        StyleFloat F(string p) => Get(p, new StyleFloat(StyleKeyword.Null));
        StyleEnum<T> E<T>(string p) where T : struct, IConvertible => Get(p, new StyleEnum<T>(StyleKeyword.Null));

        public StyleBackground backgroundImage { get => Get("background-image", new StyleBackground(StyleKeyword.Null)); set => Set("background-image", value); }
        public StyleLength bottom { get => L("bottom"); set => Set("bottom", value); }
        public StyleLength left { get => L("left"); set => Set("left", value); }
        public StyleLength right { get => L("right"); set => Set("right", value); }
        public StyleLength top { get => L("top"); set => Set("top", value); }
        public StyleEnum<DisplayStyle> display { get => E<DisplayStyle>("display"); set => Set("display", value); }
        public StyleLength height { get => L("height"); set => Set("height", value); }
        public StyleLength width { get => L("width"); set => Set("width", value); }
        public StyleLength paddingBottom { get => L("padding-bottom"); set => Set("padding-bottom", value); }
        public StyleLength paddingLeft { get => L("padding-left"); set => Set("padding-left", value); }
        public StyleLength paddingRight { get => L("padding-right"); set => Set("padding-right", value); }
        public StyleLength paddingTop { get => L("padding-top"); set => Set("padding-top", value); }
        public StyleFloat opacity { get => F("opacity"); set => Set("opacity", value); }
        public StyleEnum<Position> position { get => E<Position>("position"); set => Set("position", value); }
        public StyleRotate rotate { get => Get("rotate", new StyleRotate(StyleKeyword.Null)); set => Set("rotate", value); }
        public StyleScale scale { get => Get("scale", new StyleScale(StyleKeyword.Null)); set => Set("scale", value); }
        public StyleTranslate translate { get => Get("translate", new StyleTranslate(StyleKeyword.Null)); set => Set("translate", value); }
        public StyleEnum<Visibility> visibility { get => E<Visibility>("visibility"); set => Set("visibility", value); }

        // Applies one USS declaration (from a UXML style="" attribute) as an inline value.
        internal void SetFromUss(string prop, string text)
        {
            if (!StyleProps.Table.TryGetValue(prop, out var info))
            {
                StyleProps.Shorthand(prop, text, SetFromUss);
                return;
            }
            if (!StyleProps.TryParse(info, text, out var kw, out var val)) return;
            object box = info.Kind switch
            {
                PropKind.Length => kw == StyleKeyword.Undefined ? new StyleLength((Length)val) : new StyleLength(kw),
                PropKind.Float => kw == StyleKeyword.Undefined ? new StyleFloat((float)val) : new StyleFloat(kw),
                PropKind.Color => kw == StyleKeyword.Undefined ? new StyleColor((Color)val) : new StyleColor(kw),
                PropKind.Translate => kw == StyleKeyword.Undefined ? new StyleTranslate((Translate)val) : new StyleTranslate(kw),
                PropKind.Rotate => kw == StyleKeyword.Undefined ? new StyleRotate((Rotate)val) : new StyleRotate(kw),
                PropKind.Scale => kw == StyleKeyword.Undefined ? new StyleScale((Scale)val) : new StyleScale(kw),
                PropKind.Background => kw == StyleKeyword.Undefined ? new StyleBackground((Background)val) : new StyleBackground(kw),
                PropKind.Enum => Activator.CreateInstance(typeof(StyleEnum<>).MakeGenericType(info.EnumType),
                                   kw == StyleKeyword.Undefined ? val : (object)kw),
                _ => null,
            };
            if (box == null) return;
            Values[prop] = box;
            _owner.OnStyleChanged();
        }
    }

    public partial interface IResolvedStyle
    {
        float borderBottomWidth { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderTopWidth { get; }
        float top { get; }
        float height { get; }
        DisplayStyle display { get; }
        float fontSize { get; }
        float paddingBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        float opacity { get; }
        Vector3 translate { get; }
        Visibility visibility { get; }
    }

    internal sealed partial class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement _e;
        public ResolvedStyle(VisualElement e) { _e = e; }
        T V<T>(string p) => (T)_e.ResolveValue(p).val;
        float Len(string p, float reference)
        {
            var (kw, val) = _e.ResolveValue(p);
            return kw == StyleKeyword.Undefined && val is Length l ? l.Resolve(reference) : 0f;
        }
        float ParentW => _e.hierarchy.parent?.layout.width ?? 0f;

        public float borderBottomWidth => V<float>("border-bottom-width");
        public float borderLeftWidth => V<float>("border-left-width");
        public float borderRightWidth => V<float>("border-right-width");
        public float borderTopWidth => V<float>("border-top-width");
        public float top => _e.layout.y;
        public float height => _e.layout.height;
        public DisplayStyle display => V<DisplayStyle>("display");
        public float fontSize
        {
            get
            {
                var (kw, val) = _e.ResolveValue("font-size");
                if (kw != StyleKeyword.Undefined || !(val is Length l)) return 12f;
                return l.unit == LengthUnit.Percent ? l.Resolve(_e.hierarchy.parent?.resolvedStyle.fontSize ?? 12f) : l.value;
            }
        }
        public float paddingBottom => Len("padding-bottom", ParentW);
        public float paddingLeft => Len("padding-left", ParentW);
        public float paddingRight => Len("padding-right", ParentW);
        public float paddingTop => Len("padding-top", ParentW);
        public float opacity => V<float>("opacity");
        public Vector3 translate
        {
            get
            {
                var t = V<Translate>("translate");
                return new Vector3(t.x.Resolve(_e.layout.width), t.y.Resolve(_e.layout.height), t.z);
            }
        }
        public Visibility visibility => V<Visibility>("visibility");
    }

    public partial interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value);
        bool TryGetValue(CustomStyleProperty<Sprite> property, out Sprite value);
    }

    public partial struct CustomStyleProperty<T> : IEquatable<CustomStyleProperty<T>>
    {
        public string name { get; private set; }
        public CustomStyleProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) || !propertyName.StartsWith("--"))
                throw new ArgumentException("Custom style property \"" + propertyName + "\" must start with \"--\" prefix.");
            name = propertyName;
        }
        public bool Equals(CustomStyleProperty<T> o) => name == o.name;
        public override bool Equals(object obj) => obj is CustomStyleProperty<T> p && Equals(p);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    // The custom (--name) properties matched for an element, read as the type asked for.
    internal sealed partial class CustomStyle : ICustomStyle
    {
        readonly VisualElement _e;
        public CustomStyle(VisualElement e) { _e = e; }
        bool Raw(string name, out string text) => _e.CustomDeclarations().TryGetValue(name, out text);

        public bool TryGetValue(CustomStyleProperty<float> p, out float value)
        {
            value = 0; return Raw(p.name, out var t) && StyleProps.TryNumber(t, out value, out _);
        }
        public bool TryGetValue(CustomStyleProperty<Color> p, out Color value)
        {
            value = default; return Raw(p.name, out var t) && StyleProps.TryColor(t, out value);
        }
        public bool TryGetValue(CustomStyleProperty<Texture2D> p, out Texture2D value)
        {
            value = null; if (!Raw(p.name, out var t) || !StyleProps.TryAssetPath(t, out var path, out bool resource)) return false;
            value = UssAssets.Texture(path, resource); return value != null;
        }
        public bool TryGetValue(CustomStyleProperty<Sprite> p, out Sprite value)
        {
            value = null; if (!Raw(p.name, out var t) || !StyleProps.TryAssetPath(t, out var path, out _)) return false;
            value = UssAssets.Sprite(path); return value != null;
        }
    }

    // Textures and sprites named by USS url()/resource(): loaded through Resources, else a placeholder of that name.
    internal static partial class UssAssets
    {
        static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();
        internal static Texture2D Texture(string path, bool resource)
        {
            string key = ResourceKey(path);
            var t = Resources.Load<Texture2D>(key);
            if (t != null) return t;
            if (!s_textures.TryGetValue(path, out t) || t == null)
            {
                t = new Texture2D(2, 2) { name = System.IO.Path.GetFileNameWithoutExtension(path) };
                s_textures[path] = t;
            }
            return t;
        }
        internal static Sprite Sprite(string path) => Resources.Load<Sprite>(ResourceKey(path));
        static string ResourceKey(string path)
        {
            string p = path.Replace('\\', '/');
            int r = p.IndexOf("/Resources/", StringComparison.OrdinalIgnoreCase);
            if (r >= 0) p = p.Substring(r + "/Resources/".Length);
            int dot = p.LastIndexOf('.');
            if (dot > p.LastIndexOf('/')) p = p.Substring(0, dot);
            return p;
        }
    }

    internal enum PropKind { Length, Float, Int, Color, Enum, Translate, Rotate, Scale, Background }

    internal sealed partial class PropInfo
    {
        public PropKind Kind; public Type EnumType; public bool Inherited; public object Initial; public StyleKeyword InitialKeyword;
    }

    // The USS properties known here: kind, whether inherited, initial value; and the value parser.
    internal static partial class StyleProps
    {
        internal static readonly Dictionary<string, PropInfo> Table = new Dictionary<string, PropInfo>();

        static void Add(string name, PropKind kind, object initial, bool inherited = false, Type enumType = null,
                        StyleKeyword kw = StyleKeyword.Undefined)
            => Table[name] = new PropInfo { Kind = kind, Initial = initial, Inherited = inherited, EnumType = enumType, InitialKeyword = kw };

        static StyleProps()
        {
            foreach (var n in new[] { "width", "height", "left", "top", "right", "bottom", "flex-basis" })
                Add(n, PropKind.Length, default(Length), kw: StyleKeyword.Auto);
            foreach (var n in new[] { "min-width", "min-height" }) Add(n, PropKind.Length, default(Length), kw: StyleKeyword.Auto);
            foreach (var n in new[] { "max-width", "max-height" }) Add(n, PropKind.Length, default(Length), kw: StyleKeyword.None);
            foreach (var side in new[] { "top", "bottom", "left", "right" })
            {
                Add("margin-" + side, PropKind.Length, new Length(0));
                Add("padding-" + side, PropKind.Length, new Length(0));
                Add("border-" + side + "-width", PropKind.Float, 0f);
                Add("border-" + side + "-color", PropKind.Color, new Color(0, 0, 0, 1));
            }
            foreach (var n in new[] { "border-top-left-radius", "border-top-right-radius", "border-bottom-left-radius", "border-bottom-right-radius" })
                Add(n, PropKind.Length, new Length(0));
            Add("font-size", PropKind.Length, new Length(12), inherited: true);
            Add("letter-spacing", PropKind.Length, new Length(0), inherited: true);
            Add("color", PropKind.Color, new Color(0, 0, 0, 1), inherited: true);
            Add("background-color", PropKind.Color, new Color(0, 0, 0, 0));
            Add("-unity-background-image-tint-color", PropKind.Color, new Color(1, 1, 1, 1));
            Add("background-image", PropKind.Background, default(Background));
            Add("opacity", PropKind.Float, 1f);
            Add("flex-grow", PropKind.Float, 0f);
            Add("flex-shrink", PropKind.Float, 1f);
            Add("display", PropKind.Enum, DisplayStyle.Flex, enumType: typeof(DisplayStyle));
            Add("visibility", PropKind.Enum, Visibility.Visible, inherited: true, enumType: typeof(Visibility));
            Add("position", PropKind.Enum, Position.Relative, enumType: typeof(Position));
            Add("flex-direction", PropKind.Enum, FlexDirection.Column, enumType: typeof(FlexDirection));
            Add("flex-wrap", PropKind.Enum, Wrap.NoWrap, enumType: typeof(Wrap));
            Add("align-content", PropKind.Enum, Align.FlexStart, enumType: typeof(Align));
            Add("align-items", PropKind.Enum, Align.Stretch, enumType: typeof(Align));
            Add("align-self", PropKind.Enum, Align.Auto, enumType: typeof(Align));
            Add("justify-content", PropKind.Enum, Justify.FlexStart, enumType: typeof(Justify));
            Add("overflow", PropKind.Enum, Overflow.Visible, enumType: typeof(Overflow));
            Add("white-space", PropKind.Enum, WhiteSpace.Normal, inherited: true, enumType: typeof(WhiteSpace));
            Add("text-overflow", PropKind.Enum, TextOverflow.Clip, enumType: typeof(TextOverflow));
            Add("translate", PropKind.Translate, new Translate(0, 0, 0));
            Add("rotate", PropKind.Rotate, new Rotate(Angle.Degrees(0)));
            Add("scale", PropKind.Scale, new Scale(new Vector3(1, 1, 1)));
        }

        // margin/padding/border-width/border-color/border-radius/flex shorthands → their longhands.
        internal static bool Shorthand(string prop, string text, Action<string, string> set)
        {
            var parts = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string[] four(string[] p) => p.Length switch
            {
                1 => new[] { p[0], p[0], p[0], p[0] },
                2 => new[] { p[0], p[1], p[0], p[1] },
                3 => new[] { p[0], p[1], p[2], p[1] },
                _ => new[] { p[0], p[1], p[2], p[3] },
            };
            if (parts.Length == 0) return false;
            switch (prop)
            {
                case "margin": case "padding":
                {
                    var v = four(parts);
                    set(prop + "-top", v[0]); set(prop + "-right", v[1]); set(prop + "-bottom", v[2]); set(prop + "-left", v[3]);
                    return true;
                }
                case "border-width": case "border-color":
                {
                    string kind = prop.Substring(7);
                    var v = four(parts);
                    set("border-top-" + kind, v[0]); set("border-right-" + kind, v[1]); set("border-bottom-" + kind, v[2]); set("border-left-" + kind, v[3]);
                    return true;
                }
                case "border-radius":
                {
                    var v = four(parts);
                    set("border-top-left-radius", v[0]); set("border-top-right-radius", v[1]);
                    set("border-bottom-right-radius", v[2]); set("border-bottom-left-radius", v[3]);
                    return true;
                }
                case "flex":
                    set("flex-grow", parts[0]);
                    if (parts.Length > 1) set("flex-shrink", parts[1]);
                    if (parts.Length > 2) set("flex-basis", parts[2]);
                    return true;
            }
            return false;
        }

        internal static (StyleKeyword, object) InitialOf(PropInfo info) => (info.InitialKeyword, info.Initial);

        internal static bool TryParse(PropInfo info, string text, out StyleKeyword kw, out object val)
        {
            kw = StyleKeyword.Undefined; val = null;
            if (text == null) return false;
            string t = text.Trim();
            string lower = t.ToLowerInvariant();
            if (lower == "initial") { kw = StyleKeyword.Initial; return true; }
            switch (info.Kind)
            {
                case PropKind.Length:
                    if (lower == "auto") { kw = StyleKeyword.Auto; return true; }
                    if (lower == "none") { kw = StyleKeyword.None; return true; }
                    if (!TryNumber(t, out var n, out var unit)) return false;
                    // Any suffix other than % is read as pixels here, so 10em gives a 10 px
                    // Length, while Unity's USS accepts only px and % as length units.
                    val = new Length(n, unit == "%" ? LengthUnit.Percent : LengthUnit.Pixel); return true;
                case PropKind.Float:
                    if (!TryNumber(t, out var f, out _)) return false;
                    val = f; return true;
                case PropKind.Int:
                    if (!TryNumber(t, out var i, out _)) return false;
                    val = (int)i; return true;
                case PropKind.Color:
                    if (!TryColor(t, out var c)) return false;
                    val = c; return true;
                case PropKind.Enum:
                    if (!TryEnum(info.EnumType, t, out var e)) return false;
                    val = e; return true;
                case PropKind.Translate:
                {
                    if (lower == "none") { val = new Translate(0, 0, 0); return true; }
                    var p = t.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var ls = new Length[2]; float z = 0;
                    for (int k = 0; k < p.Length && k < 3; k++)
                    {
                        if (!TryNumber(p[k], out var v, out var u)) return false;
                        if (k < 2) ls[k] = new Length(v, u == "%" ? LengthUnit.Percent : LengthUnit.Pixel); else z = v;
                    }
                    val = new Translate(ls[0], ls[1], z); return true;
                }
                case PropKind.Rotate:
                    if (lower == "none") { val = new Rotate(Angle.Degrees(0)); return true; }
                    if (!TryAngle(t, out var a)) return false;
                    val = new Rotate(a); return true;
                case PropKind.Scale:
                {
                    if (lower == "none") { val = new Scale(new Vector3(1, 1, 1)); return true; }
                    var p = t.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0 || !TryNumber(p[0], out var sx, out _)) return false;
                    float sy = sx, sz = 1;
                    if (p.Length > 1 && !TryNumber(p[1], out sy, out _)) return false;
                    if (p.Length > 2 && !TryNumber(p[2], out sz, out _)) return false;
                    val = new Scale(new Vector3(sx, sy, sz)); return true;
                }
                case PropKind.Background:
                    if (lower == "none") { val = default(Background); return true; }
                    if (!TryAssetPath(t, out var path, out bool res)) return false;
                    val = Background.FromTexture2D(UssAssets.Texture(path, res)); return true;
            }
            return false;
        }

        internal static bool TryNumber(string text, out float value, out string unit)
        {
            value = 0; unit = "";
            string t = text.Trim();
            int end = t.Length;
            while (end > 0 && (char.IsLetter(t[end - 1]) || t[end - 1] == '%')) end--;
            unit = t.Substring(end).ToLowerInvariant();
            return float.TryParse(t.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        internal static bool TryAngle(string text, out Angle angle)
        {
            angle = default;
            if (!TryNumber(text, out var v, out var u)) return false;
            angle = u switch
            {
                "rad" => Angle.Radians(v),
                "grad" => Angle.Gradians(v),
                "turn" => Angle.Turns(v),
                _ => Angle.Degrees(v),
            };
            return true;
        }

        internal static bool TryEnum(Type enumType, string text, out object value)
        {
            string key = text.Trim().Replace("-", "").Replace("_", "");
            foreach (var n in Enum.GetNames(enumType))
                if (string.Equals(n, key, StringComparison.OrdinalIgnoreCase)) { value = Enum.Parse(enumType, n); return true; }
            value = null; return false;
        }

        internal static bool TryAssetPath(string text, out string path, out bool resource)
        {
            string t = text.Trim(); path = null; resource = false;
            int open = t.IndexOf('('), close = t.LastIndexOf(')');
            if (open < 0 || close < open) return false;
            string fn = t.Substring(0, open).Trim().ToLowerInvariant();
            if (fn != "url" && fn != "resource") return false;
            resource = fn == "resource";
            // The path is kept as written, so a relative url() is not resolved against the style
            // sheet's own folder as Unity does.
            path = t.Substring(open + 1, close - open - 1).Trim().Trim('"', '\'');
            int q = path.IndexOf('?'); if (q >= 0) path = path.Substring(0, q);
            if (path.StartsWith("project://database/")) path = path.Substring("project://database/".Length);
            return path.Length > 0;
        }

        /// <summary>
        /// Only these keywords parse here; other USS color keywords that Unity accepts, such as
        /// navy or purple, make TryColor return false.
        /// </summary>
        static readonly Dictionary<string, Color> s_named = new Dictionary<string, Color>
        {
            ["transparent"] = new Color(0, 0, 0, 0), ["clear"] = new Color(0, 0, 0, 0),
            ["black"] = new Color(0, 0, 0, 1), ["white"] = new Color(1, 1, 1, 1),
            ["red"] = new Color(1, 0, 0, 1), ["green"] = new Color(0, 128 / 255f, 0, 1), ["lime"] = new Color(0, 1, 0, 1),
            ["blue"] = new Color(0, 0, 1, 1), ["yellow"] = new Color(1, 1, 0, 1), ["cyan"] = new Color(0, 1, 1, 1),
            ["magenta"] = new Color(1, 0, 1, 1), ["gray"] = new Color(0.5f, 0.5f, 0.5f, 1), ["grey"] = new Color(0.5f, 0.5f, 0.5f, 1),
            ["orange"] = new Color(1, 165 / 255f, 0, 1),
        };

        internal static bool TryColor(string text, out Color color)
        {
            color = default;
            string t = text.Trim().ToLowerInvariant();
            if (s_named.TryGetValue(t, out color)) return true;
            if (t.StartsWith("#"))
            {
                string h = t.Substring(1);
                if (h.Length == 3 || h.Length == 4) { var s = ""; foreach (var ch in h) s += new string(ch, 2); h = s; }
                if (h.Length != 6 && h.Length != 8) return false;
                if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var u)) return false;
                if (h.Length == 6) u = (u << 8) | 0xFF;
                color = new Color(((u >> 24) & 0xFF) / 255f, ((u >> 16) & 0xFF) / 255f, ((u >> 8) & 0xFF) / 255f, (u & 0xFF) / 255f);
                return true;
            }
            int open = t.IndexOf('('), close = t.LastIndexOf(')');
            if ((t.StartsWith("rgb(") || t.StartsWith("rgba(")) && close > open)
            {
                var p = t.Substring(open + 1, close - open - 1).Split(',');
                if (p.Length < 3) return false;
                var v = new float[4] { 0, 0, 0, 1 };
                for (int k = 0; k < p.Length && k < 4; k++)
                    if (!float.TryParse(p[k].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[k])) return false;
                color = new Color(v[0] / 255f, v[1] / 255f, v[2] / 255f, v[3]);
                return true;
            }
            return false;
        }
    }
}
