// Stand-in for UnityEngine.UIElements (UI Toolkit): controls — TextElement/Label/Button (clicked through its
// Clickable), BaseField<T> with ChangeEvent<T> on value changes, Toggle, Slider/SliderInt (range-clamped, with
// the tracker/dragger children), TextField (typing from KeyDownEvents, maxLength, isDelayed), ScrollView with
// its viewport, content container and scrollers, TemplateContainer.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler h) { h.RegisterCallback(callback); return true; }
            return false;
        }
    }

    public partial class TextElement : BindableElement, INotifyValueChanged<string>
    {
        string _text = string.Empty;
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text
        {
            get => ((INotifyValueChanged<string>)this).value;
            set => ((INotifyValueChanged<string>)this).value = value;
        }
        string INotifyValueChanged<string>.value
        {
            get => _text ?? string.Empty;
            set
            {
                if (_text == value) return;
                string prev = _text;
                ((INotifyValueChanged<string>)this).SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<string>.GetPooled(prev, _text));
            }
        }
        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue)
        {
            if (_text == newValue) return;
            _text = newValue;
            LayoutEngine.Epoch++;
            MarkDirtyRepaint();
        }
        public bool enableRichText { get; set; } = true;
        public bool parseEscapeSequences { get; set; }

        /// <summary>
        /// Text size comes from the fixed approximation in MeasureText below, not from Unity's text
        /// engine, so measured widths will not match Unity's layout.
        /// </summary>
        internal override Vector2 MeasureContent() => string.IsNullOrEmpty(text) ? Vector2.zero : MeasureText(text, resolvedStyle.fontSize);

        internal static Vector2 MeasureText(string s, float fontSize)
        {
            if (string.IsNullOrEmpty(s)) return Vector2.zero;
            var lines = s.Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            // Each character is taken as 0.55 × fontSize wide and each line as 1.25 × fontSize
            // tall. For example, "abc\nde" at size 20 gives (33, 50). Unity measures with real
            // font glyphs.
            return new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.25f);
        }
    }

    public partial class BindableElement : VisualElement
    {
    }

    public partial class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public partial class Button : TextElement
    {
        Clickable _clickable;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            clickable = new Clickable(clickEvent);
        }
        public Clickable clickable
        {
            get => _clickable;
            set
            {
                if (_clickable != null && _clickable.target == this) this.RemoveManipulator(_clickable);
                _clickable = value;
                if (_clickable != null) this.AddManipulator(_clickable);
            }
        }
        public event Action clicked
        {
            add { if (_clickable == null) clickable = new Clickable(value); else _clickable.clicked += value; }
            remove { if (_clickable != null) _clickable.clicked -= value; }
        }
    }

    public abstract partial class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        TValueType _value;
        readonly Label _label;
        internal readonly VisualElement InputElement;

        protected BaseField(string label, VisualElement visualInput)
        {
            focusable = true;
            AddToClassList("unity-base-field");
            _builtinDecls = new Dictionary<string, string> { ["flex-direction"] = "row" };
            _label = new Label { name = null };
            _label.AddToClassList("unity-base-field__label");
            hierarchy.Add(_label);
            InputElement = visualInput ?? new VisualElement();
            InputElement.AddToClassList("unity-base-field__input");
            InputElement._builtinDecls = new Dictionary<string, string> { ["flex-grow"] = "1" };
            hierarchy.Add(InputElement);
            this.label = label;
        }

        protected TValueType rawValue { get => _value; set => _value = value; }
        public string label
        {
            get => _label.text;
            set
            {
                ((INotifyValueChanged<string>)_label).SetValueWithoutNotify(value ?? string.Empty);
                _label.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var prev = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(prev, _value)) return;
                SendEvent(ChangeEvent<TValueType>.GetPooled(prev, _value));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
            LayoutEngine.Epoch++;
            MarkDirtyRepaint();
        }
    }

    public abstract partial class BaseBoolField : BaseField<bool>
    {
        readonly Label _text;
        protected BaseBoolField(string label) : base(label, null)
        {
            var check = new VisualElement();
            check.AddToClassList("unity-toggle__checkmark");
            InputElement.Add(check);
            _text = new Label();
            _text.AddToClassList("unity-toggle__text");
            _text.style.display = DisplayStyle.None;
            InputElement.Add(_text);
            this.AddManipulator(new Clickable(() => value = !value));
        }
        public string text
        {
            get => _text.text;
            set { ((INotifyValueChanged<string>)_text).SetValueWithoutNotify(value); _text.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex; }
        }
        public override void SetValueWithoutNotify(bool newValue)
        {
            bool changed = newValue != value;
            base.SetValueWithoutNotify(newValue);
            if (changed) StyleSheet.Touch(this); // :checked
        }
    }

    public partial class Toggle : BaseBoolField
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList("unity-toggle"); }
    }

    public enum SliderDirection { Horizontal, Vertical }

    public abstract partial class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType _low, _high;
        internal readonly VisualElement DragContainer, Tracker, Dragger;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label, null)
        {
            AddToClassList("unity-base-slider");
            this.direction = direction;
            this.pageSize = pageSize;
            DragContainer = new VisualElement { name = "unity-drag-container" };
            DragContainer.AddToClassList("unity-base-slider__drag-container");
            DragContainer._builtinDecls = new Dictionary<string, string> { ["flex-grow"] = "1", ["height"] = "20px" };
            Tracker = new VisualElement { name = "unity-tracker" };
            Tracker.AddToClassList("unity-base-slider__tracker");
            Tracker._builtinDecls = new Dictionary<string, string>
                { ["position"] = "absolute", ["left"] = "0", ["right"] = "0", ["top"] = "9px", ["height"] = "2px" };
            Dragger = new VisualElement { name = "unity-dragger" };
            Dragger.AddToClassList("unity-base-slider__dragger");
            Dragger._builtinDecls = new Dictionary<string, string>
                { ["position"] = "absolute", ["top"] = "2px", ["width"] = "16px", ["height"] = "16px" };
            DragContainer.Add(Tracker);
            DragContainer.Add(Dragger);
            InputElement.Add(DragContainer);
            _low = start; _high = end;
            SetValueWithoutNotify(start);
            DragContainer.RegisterCallback<PointerDownEvent>(e => { DragContainer.CapturePointer(e.pointerId); SetFromPosition(e.localPosition); });
            DragContainer.RegisterCallback<PointerMoveEvent>(e => { if (DragContainer.HasPointerCapture(e.pointerId)) SetFromPosition(e.localPosition); });
            DragContainer.RegisterCallback<PointerUpEvent>(e => { if (DragContainer.HasPointerCapture(e.pointerId)) DragContainer.ReleasePointer(e.pointerId); });
        }

        public TValueType lowValue { get => _low; set { _low = value; ClampValue(); } }
        public TValueType highValue { get => _high; set { _high = value; ClampValue(); } }
        public float pageSize { get; set; }
        public SliderDirection direction { get; set; }
        public bool inverted { get; set; }

        internal abstract float ToFloat(TValueType v);
        internal abstract TValueType FromFloat(float f);

        TValueType Clamp(TValueType v)
        {
            var lo = _low.CompareTo(_high) <= 0 ? _low : _high;
            var hi = _low.CompareTo(_high) <= 0 ? _high : _low;
            if (v.CompareTo(lo) < 0) return lo;
            if (v.CompareTo(hi) > 0) return hi;
            return v;
        }
        void ClampValue() => value = Clamp(rawValue);

        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));

        void SetFromPosition(Vector3 local)
        {
            float w = DragContainer.layout.width - Dragger.layout.width;
            if (w <= 0) return;
            // Only the pointer's x is read, even when direction is Vertical, and pageSize is never
            // used. Unity's vertical slider follows y, and a tracker click with a nonzero pageSize
            // steps the value by a page. Here a press always jumps the value straight to the
            // pointer.
            float t = Mathf.Clamp01((local.x - Dragger.layout.width * 0.5f) / w);
            if (inverted) t = 1 - t;
            value = FromFloat(Mathf.Lerp(ToFloat(_low), ToFloat(_high), t));
        }

        // The dragger sits along the tracker at the value's place in the range.
        internal override void AfterLayout()
        {
            float lo = ToFloat(_low), span = ToFloat(_high) - lo;
            float t = span != 0 ? Mathf.Clamp01((ToFloat(rawValue) - lo) / span) : 0f;
            if (inverted) t = 1 - t;
            var d = Dragger._layout;
            if (Dragger.hierarchy.parent == DragContainer && DragContainer._layout.width > 0)
                Dragger._layout = new Rect(t * Mathf.Max(0, DragContainer._layout.width - d.width), d.y, d.width, d.height);
        }
    }

    public partial class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider"); }
        internal override float ToFloat(float v) => v;
        internal override float FromFloat(float f) => f;
    }

    public partial class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider-int"); }
        internal override float ToFloat(int v) => v;
        internal override int FromFloat(float f) => Mathf.RoundToInt(f);
    }

    public partial interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public abstract partial class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition
    {
        string _text = string.Empty;
        internal readonly TextElement TextDisplay;

        protected TextInputBaseField(string label, int maxLength, bool isPasswordField, char maskChar) : base(label, null)
        {
            AddToClassList("unity-base-text-field");
            InputElement.AddToClassList("unity-text-input");
            TextDisplay = new TextElement();
            InputElement.Add(TextDisplay);
            this.maxLength = maxLength;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
            RegisterCallback<KeyDownEvent>(OnKeyDown);
            RegisterCallback<FocusOutEvent>(_ => { if (isDelayed) CommitText(); });
        }

        public string text
        {
            get => _text;
            protected set
            {
                _text = value ?? string.Empty;
                ((INotifyValueChanged<string>)TextDisplay).SetValueWithoutNotify(isPasswordField ? new string(maskChar, _text.Length) : _text);
            }
        }
        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isReadOnly { get; set; }
        public bool isDelayed { get; set; }
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public ITextEdition textEdition => this;
        public string placeholder { get; set; } = string.Empty;
        public bool hidePlaceholderOnFocus { get; set; }
        string ITextEdition.placeholder { get => placeholder; set => placeholder = value; }

        internal abstract TValueType FromText(string s);
        internal abstract string ToText(TValueType v);

        // What a keypress types: printable characters append (up to maxLength), Backspace deletes,
        // Return commits (or adds a line when multiline).
        internal void TypeText(string s)
        {
            if (isReadOnly) return;
            if (maxLength >= 0 && s.Length > maxLength) s = s.Substring(0, maxLength);
            text = s;
            if (!isDelayed) CommitText();
        }

        internal void CommitText() => value = FromText(_text);

        void OnKeyDown(KeyDownEvent e)
        {
            if (isReadOnly || !enabledInHierarchy) return;
            // Editing only works at the end of the text: Backspace drops the last character and
            // typed characters are appended. There is no cursor or selection, unlike Unity's text
            // editor.
            if (e.keyCode == KeyCode.Backspace) { if (_text.Length > 0) TypeText(_text.Substring(0, _text.Length - 1)); return; }
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n')
            {
                if (IsMultiline) TypeText(_text + "\n"); else if (isDelayed) CommitText();
                return;
            }
            if (e.character >= ' ' && (maxLength < 0 || _text.Length < maxLength)) TypeText(_text + e.character);
        }
        internal virtual bool IsMultiline => false;

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            text = ToText(newValue);
        }

        /// <summary>
        /// The size is fixed at 6 × fontSize by 1.25 × fontSize whatever the text, unlike Unity,
        /// which measures the text.
        /// </summary>
        internal override Vector2 MeasureContent() { float fs = resolvedStyle.fontSize; return new Vector2(fs * 6f, fs * 1.25f); }
    }

    public partial class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar)
            : base(label, maxLength, isPasswordField, maskChar)
        {
            AddToClassList("unity-text-field");
            this.multiline = multiline;
            SetValueWithoutNotify(string.Empty);
        }
        public bool multiline { get; set; }
        internal override bool IsMultiline => multiline;
        public override string value
        {
            get => base.value ?? string.Empty;
            set => base.value = value ?? string.Empty;
        }
        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);
        internal override string FromText(string s) => s;
        internal override string ToText(string v) => v ?? string.Empty;
    }

    public enum ScrollViewMode { Vertical, Horizontal }

    public partial class Scroller : VisualElement
    {
        float _value, _low, _high;
        public event Action<float> valueChanged;
        public Scroller() : this(0, 0, null) { }
        /// <summary>
        /// No child slider or arrow buttons are created, unlike Unity's Scroller, which builds a
        /// slider and two repeat buttons. Here only the value and range are kept.
        /// </summary>
        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList("unity-scroller");
            _low = lowValue; _high = highValue; this.direction = direction;
            if (valueChanged != null) this.valueChanged += valueChanged;
        }
        public SliderDirection direction { get; set; }
        public float lowValue { get => _low; set { _low = value; this.value = _value; } }
        public float highValue { get => _high; set { _high = value; this.value = _value; } }
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, Mathf.Min(_low, _high), Mathf.Max(_low, _high));
                if (v == _value) return;
                _value = v;
                LayoutEngine.Epoch++;
                valueChanged?.Invoke(_value);
            }
        }
    }

    public partial class ScrollView : VisualElement
    {
        readonly VisualElement _viewport, _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            mode = scrollViewMode;
            _viewport = new VisualElement { name = "unity-content-viewport" };
            _viewport.AddToClassList("unity-scroll-view__content-viewport");
            _viewport._builtinDecls = new Dictionary<string, string> { ["flex-grow"] = "1", ["overflow"] = "hidden" };
            _content = new VisualElement { name = "unity-content-container" };
            _content.AddToClassList("unity-scroll-view__content-container");
            _viewport.hierarchy.Add(_content);
            hierarchy.Add(_viewport);
            verticalScroller = new Scroller(0, 0, _ => { }, SliderDirection.Vertical);
            horizontalScroller = new Scroller(0, 0, _ => { }, SliderDirection.Horizontal);
            foreach (var s in new[] { verticalScroller, horizontalScroller })
            {
                // Both scrollers are always hidden in this stub. Unity shows them according to the
                // scroll view's visibility settings when the content overflows.
                s._builtinDecls = new Dictionary<string, string> { ["display"] = "none" };
                hierarchy.Add(s);
            }
        }

        public ScrollViewMode mode { get; set; }
        public VisualElement contentViewport => _viewport;
        public override VisualElement contentContainer => _content;
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        // The scrollers' ranges follow the content's size against the viewport's.
        internal override void AfterLayout()
        {
            verticalScroller.highValue = Mathf.Max(0, _content.layout.height - _viewport.layout.height);
            horizontalScroller.highValue = Mathf.Max(0, _content.layout.width - _viewport.layout.width);
        }
    }

    public partial class TemplateContainer : BindableElement
    {
        internal VisualElement _contentContainer;
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; AddToClassList("unity-template-container"); }
        public string templateId { get; private set; }
        public override VisualElement contentContainer => _contentContainer ?? this;
    }
}
