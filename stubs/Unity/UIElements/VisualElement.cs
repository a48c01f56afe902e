// Stand-in for UnityEngine.UIElements (UI Toolkit): VisualElement — the element tree (hierarchy and content
// container), names and class lists, inline/resolved/custom styles, enabled state, focus, panel attachment
// with Attach/DetachFromPanel events, schedulers, generateVisualContent and the layout rectangles.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public abstract partial class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable;
        public abstract FocusController focusController { get; }
        public virtual void Focus()
        {
            var fc = focusController;
            if (fc != null && canGrabFocus) fc.SwitchFocus(this);
        }
        public virtual void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }

    public partial class FocusController
    {
        internal FocusController(IPanel panel) { }
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            var prev = focusedElement;
            if (prev == next) return;
            focusedElement = next;
            StyleSheet.Touch(prev as VisualElement);
            StyleSheet.Touch(next as VisualElement);
            if (prev != null)
            {
                prev.SendEvent(FocusOutEvent.GetPooled(prev, next));
                prev.SendEvent(BlurEvent.GetPooled(prev, next));
            }
            if (next != null)
            {
                next.SendEvent(FocusInEvent.GetPooled(next, prev));
                next.SendEvent(FocusEvent.GetPooled(next, prev));
            }
        }
    }

    public partial class VisualElement : Focusable
    {
        string _name;
        readonly List<string> _classes = new List<string>();
        readonly List<VisualElement> _children = new List<VisualElement>();
        VisualElement _parent;
        internal Panel _panel;
        bool _enabledSelf = true;
        InlineStyle _inline;
        ResolvedStyle _resolved;
        CustomStyle _custom;
        ElementScheduler _scheduler;
        internal List<StyleSheet> _styleSheets;
        // Values the element type gives itself, as the default theme would (below the sheets, above initial).
        internal Dictionary<string, string> _builtinDecls;

        public VisualElement()
        {
            focusable = false;
            pickingMode = PickingMode.Position;
        }

        // ---- identity -------------------------------------------------------------------------------
        public string name
        {
            get => _name;
            set { if (_name == value) return; _name = value; StyleSheet.Touch(this); }
        }
        public string tooltip { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public LanguageDirection languageDirection { get; set; }
        public override string ToString() => $"{GetType().Name} {name}";

        // ---- classes --------------------------------------------------------------------------------
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
            _classes.Add(className);
            StyleSheet.Touch(this);
        }
        public void RemoveFromClassList(string className)
        {
            if (className != null && _classes.Remove(className)) StyleSheet.Touch(this);
        }
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }
        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public bool ClassListContains(string cls) => cls != null && _classes.Contains(cls);
        internal List<string> ClassesRaw => _classes;

        // ---- hierarchy ------------------------------------------------------------------------------
        public partial struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public VisualElement parent => _owner._parent;
            public int childCount => _owner._children.Count;
            public VisualElement this[int key] => _owner._children[key];
            public void Add(VisualElement child) => _owner.PhysicalInsert(_owner._children.Count, child);
            public void Clear() { while (_owner._children.Count > 0) _owner.PhysicalRemoveAt(_owner._children.Count - 1); }
        }

        public Hierarchy hierarchy => new Hierarchy(this);
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;

        void PhysicalInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (child == this) throw new ArgumentException("Cannot insert element as its own child");
            for (var p = _parent; p != null; p = p._parent)
                if (p == child) throw new ArgumentException("Cannot insert an ancestor of this element as its child");
            if (index < 0 || index > _children.Count) throw new ArgumentOutOfRangeException(nameof(index));
            if (child._parent == this)
            {
                int at = _children.IndexOf(child);
                _children.RemoveAt(at);
                if (at < index) index--;
                _children.Insert(index, child);
                LayoutEngine.Epoch++;
                return;
            }
            child.RemoveFromHierarchy();
            _children.Insert(index, child);
            child._parent = this;
            StyleSheet.Touch(child);
            if (_panel != null) child.SetPanel(_panel);
        }

        void PhysicalRemoveAt(int index)
        {
            var child = _children[index];
            _children.RemoveAt(index);
            child._parent = null;
            StyleSheet.Touch(child);
            if (child._panel != null) child.SetPanel(null);
        }

        internal void SetPanel(Panel p)
        {
            var old = _panel;
            if (old == p) return;
            if (old != null)
            {
                SendEvent(DetachFromPanelEvent.GetPooled(old, p));
                old.OnDetached(this);
            }
            _panel = p;
            _geomKnown = false;
            _paintedOnce = false;
            if (p != null) SendEvent(AttachToPanelEvent.GetPooled(old, p));
            foreach (var c in _children.ToArray()) if (c._parent == this) c.SetPanel(p);
        }

        public void Add(VisualElement child)
        {
            var c = contentContainer;
            if (c == this || c == null) PhysicalInsert(_children.Count, child); else c.Add(child);
        }
        public void Clear()
        {
            var c = contentContainer;
            if (c == this || c == null) hierarchy.Clear(); else c.Clear();
        }
        public void RemoveFromHierarchy() { if (_parent != null) _parent.PhysicalRemoveAt(_parent._children.IndexOf(this)); }

        List<VisualElement> Content => (contentContainer ?? this)._children;
        public int childCount => Content.Count;
        public VisualElement this[int key] => Content[key];
        public IEnumerable<VisualElement> Children() => Content.ToArray();

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = _parent; p != null; p = p._parent) if (p is T t) return t;
            return null;
        }

        // ---- enabled, visibility ----------------------------------------------------------------------
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy
        {
            get { for (var p = this; p != null; p = p._parent) if (!p._enabledSelf) return false; return true; }
        }
        public void SetEnabled(bool value)
        {
            if (_enabledSelf == value) return;
            _enabledSelf = value;
            StyleSheet.Touch(this);
        }
        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        // Shown as a player would see it: on a panel, displayed up to the root, visible, not transparent.
        internal bool IsShownInHierarchy()
        {
            if (_panel == null) return false;
            if (resolvedStyle.visibility != Visibility.Visible) return false;
            for (var p = this; p != null; p = p._parent)
            {
                if (p.resolvedStyle.display == DisplayStyle.None) return false;
                if (p.resolvedStyle.opacity <= 0f) return false;
            }
            return true;
        }

        // ---- styles ---------------------------------------------------------------------------------
        public IStyle style => _inline ??= new InlineStyle(this);
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => _custom ??= new CustomStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        internal InlineStyle Inline => (InlineStyle)style;

        internal void OnStyleChanged() { LayoutEngine.Epoch++; _inlineVersion++; }

        // Resolved values, kept while neither the matched rules nor the inline style change. Inherited values
        // are not kept here: they are asked of the parent, which keeps its own.
        Dictionary<string, (StyleKeyword, object)> _resolveCache;
        int _resolveChain = -1, _resolveInline = -1;
        internal int _inlineVersion;

        internal (StyleKeyword kw, object val) ResolveValue(string prop)
        {
            int chain = ChainStamp();
            if (_resolveChain != chain || _resolveInline != _inlineVersion || _resolveCache == null)
            {
                (_resolveCache ??= new Dictionary<string, (StyleKeyword, object)>()).Clear();
                _resolveChain = chain;
                _resolveInline = _inlineVersion;
            }
            if (_resolveCache.TryGetValue(prop, out var cached)) return cached;
            var r = ResolveUncached(prop, out bool fromParent);
            if (!fromParent) _resolveCache[prop] = r;
            return r;
        }

        (StyleKeyword kw, object val) ResolveUncached(string prop, out bool fromParent)
        {
            fromParent = false;
            if (!StyleProps.Table.TryGetValue(prop, out var info)) return (StyleKeyword.Undefined, null);
            if (_inline != null && _inline.Values.TryGetValue(prop, out var box))
            {
                var b = (IStyleValueBox)box;
                if (b.Keyword == StyleKeyword.Undefined) return (StyleKeyword.Undefined, b.Boxed);
                if (b.Keyword == StyleKeyword.Initial) return StyleProps.InitialOf(info);
                if (b.Keyword != StyleKeyword.Null) return (b.Keyword, null);
            }
            if (TryDeclared(SheetDeclarations(), info, prop, out var r, out fromParent) || TryDeclared(_builtinDecls, info, prop, out r, out fromParent))
                return r;
            if (info.Inherited && _parent != null) { fromParent = true; return _parent.ResolveValue(prop); }
            return StyleProps.InitialOf(info);
        }

        bool TryDeclared(Dictionary<string, string> decls, PropInfo info, string prop, out (StyleKeyword, object) result, out bool fromParent)
        {
            result = default;
            fromParent = false;
            if (decls == null || !decls.TryGetValue(prop, out var text)) return false;
            if (text.Trim().Equals("inherit", StringComparison.OrdinalIgnoreCase))
            {
                fromParent = _parent != null;
                result = _parent != null ? _parent.ResolveValue(prop) : StyleProps.InitialOf(info);
                return true;
            }
            if (!StyleProps.TryParse(info, text, out var kw, out var val)) return false;
            result = kw == StyleKeyword.Initial ? StyleProps.InitialOf(info) : (kw, val);
            return true;
        }

        // ---- geometry -------------------------------------------------------------------------------
        internal Rect _layout;
        internal bool _geomKnown;
        internal Rect _lastGeom;
        internal bool _shownLastPass;

        public Rect layout => _layout;
        public Rect contentRect
        {
            get
            {
                var rs = resolvedStyle;
                float l = rs.paddingLeft + rs.borderLeftWidth, t = rs.paddingTop + rs.borderTopWidth;
                float w = _layout.width - l - rs.paddingRight - rs.borderRightWidth;
                float h = _layout.height - t - rs.paddingBottom - rs.borderBottomWidth;
                return new Rect(l, t, Mathf.Max(0, w), Mathf.Max(0, h));
            }
        }
        internal Vector2 TranslatePx
        {
            get
            {
                var (kw, val) = ResolveValue("translate");
                if (kw != StyleKeyword.Undefined || !(val is Translate t)) return Vector2.zero;
                return new Vector2(t.x.Resolve(_layout.width), t.y.Resolve(_layout.height));
            }
        }
        /// <summary>
        /// The origin adds only each element's layout position and translate, all the way up to the
        /// root, with no scale or rotate. Unity's worldBound goes through the full world transform,
        /// so scaled or rotated ancestors give a different rectangle there.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var origin = _layout.position + TranslatePx;
                for (var p = _parent; p != null; p = p._parent) origin += p._layout.position + p.TranslatePx;
                return new Rect(origin, _layout.size);
            }
        }

        // ---- panel, focus, events ---------------------------------------------------------------------
        public IPanel panel => _panel;
        public override FocusController focusController => _panel?.focusController;
        public override bool canGrabFocus => focusable && _panel != null && enabledInHierarchy && IsShownInHierarchy();
        // As in Unity, an element that is not on a panel dispatches nothing.
        public override void SendEvent(EventBase e) { if (e != null && _panel != null) EventDispatcher.Dispatch(e, this); }

        // ---- scheduling, painting ---------------------------------------------------------------------
        internal ElementScheduler Scheduler => _scheduler ??= new ElementScheduler(this);
        public IVisualElementScheduler schedule => Scheduler;
        internal bool HasScheduled => _scheduler != null && _scheduler.Items.Count > 0;

        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        internal bool _repaintDirty = true;
        internal bool _paintedOnce;
        internal Vector2 _paintedSize;
        internal MeshGenerationContext LastPaint;
        public void MarkDirtyRepaint() => _repaintDirty = true;

        internal void Repaint()
        {
            _repaintDirty = false;
            _paintedOnce = true;
            _paintedSize = _layout.size;
            var ctx = new MeshGenerationContext(this);
            LastPaint = ctx;
            var gen = generateVisualContent;
            if (gen == null) return;
            foreach (Action<MeshGenerationContext> d in gen.GetInvocationList())
            {
                try { d(ctx); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The text an element shows, for sizing and for the text dump.
        internal virtual Vector2 MeasureContent() => Vector2.zero;
    }
}
