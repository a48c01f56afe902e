// Stand-in for UnityEngine.UIElements (UI Toolkit): panels and the PanelRenderer component that owns one. Each
// frame (EngineLoop.PreLateUpdate) a live panel runs its elements' scheduled items, resolves custom styles,
// lays the tree out, sends GeometryChangedEvents and calls generateVisualContent where a repaint is due.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public partial interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    internal sealed partial class Panel : IPanel
    {
        internal static readonly List<Panel> Live = new List<Panel>();
        static bool s_hooked;
        static int s_created;

        readonly Dictionary<int, IEventHandler> _captures = new Dictionary<int, IEventHandler>();
        internal float SortingOrder;
        internal readonly int CreatedIndex = ++s_created;
        internal Vector2? Size;
        bool _disposed;
        int _styleEpoch = -1, _layoutEpoch = -1;
        Vector2 _layoutSize;

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }

        internal Panel(string name, Object owner)
        {
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            Hook();
            Live.Add(this);
            visualTree.SetPanel(this);
        }

        static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.PreLateUpdate += UpdateAll;
            EngineLoop.ResetHooks += () => Live.Clear();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Live.Remove(this);
            visualTree.SetPanel(null);
            _captures.Clear();
        }

        internal static IEnumerable<Panel> Ordered() => Live.OrderBy(p => p.SortingOrder).ThenBy(p => p.CreatedIndex).ToArray();

        /// <summary>
        /// The size is Size or the raw screen size, falling back to 1920 by 1080 when the screen
        /// reports none. No scaling is applied; Unity scales runtime panels by the PanelSettings
        /// scale mode.
        /// </summary>
        internal Vector2 RootSize()
        {
            if (Size.HasValue) return Size.Value;
            float w = Screen.width, h = Screen.height;
            return new Vector2(w > 0 ? w : 1920, h > 0 ? h : 1080);
        }

        // ---- pointer capture --------------------------------------------------------------------------
        internal IEventHandler GetCapturingElement(int pointerId) => _captures.TryGetValue(pointerId, out var h) ? h : null;

        /// <summary>
        /// The capture changes at once, and the capture-out and capture events are sent
        /// immediately; Unity holds the new capture as pending until the next pointer event is
        /// processed.
        /// </summary>
        internal void Capture(IEventHandler handler, int pointerId)
        {
            var prev = GetCapturingElement(pointerId);
            if (prev == handler) return;
            _captures[pointerId] = handler;
            if (prev != null) prev.SendEvent(PointerCaptureOutEvent.GetPooled(prev, handler, pointerId));
            handler.SendEvent(PointerCaptureEvent.GetPooled(handler, prev, pointerId));
        }

        internal void Release(IEventHandler handler, int pointerId)
        {
            if (GetCapturingElement(pointerId) != handler) return;
            _captures.Remove(pointerId);
            handler.SendEvent(PointerCaptureOutEvent.GetPooled(handler, null, pointerId));
        }

        // An element leaving the panel loses focus and any pointer it held.
        internal void OnDetached(VisualElement e)
        {
            if (focusController.focusedElement == e) focusController.SwitchFocus(null);
            foreach (var kv in _captures.Where(kv => kv.Value == e).ToArray())
            {
                _captures.Remove(kv.Key);
                e.SendEvent(PointerCaptureOutEvent.GetPooled(e, null, kv.Key));
            }
        }

        // ---- the frame ----------------------------------------------------------------------------------
        static void UpdateAll()
        {
            long now = ElementScheduler.NowMs;
            foreach (var p in Ordered())
            {
                if (p._disposed) continue;
                try { p.Update(now); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void Update(long now)
        {
            var all = new List<VisualElement>();
            Collect(visualTree, all);

            foreach (var e in all)
                if (e.HasScheduled)
                    foreach (var item in e.Scheduler.Items.ToArray())
                        if (item.element.panel == this) item.Tick(now);

            Collect(visualTree, all = new List<VisualElement>());
            if (_styleEpoch != StyleSheet.Epoch)
            foreach (var e in all)
            {
                if (e.panel != this || !e.HasCallback(typeof(CustomStyleResolvedEvent))) continue;
                string sig = string.Join(";", e.CustomDeclarations().OrderBy(k => k.Key).Select(k => k.Key + ":" + k.Value));
                if (sig == e._customSig) continue;
                bool had = !string.IsNullOrEmpty(e._customSig);
                e._customSig = sig;
                if (sig.Length > 0 || had) e.SendEvent(new CustomStyleResolvedEvent());
            }

            _styleEpoch = StyleSheet.Epoch;
            for (int pass = 0; pass < 5; pass++)
            {
                var size = RootSize();
                if (_layoutEpoch == LayoutEngine.Epoch && _layoutSize == size) break;
                _layoutEpoch = LayoutEngine.Epoch;
                _layoutSize = size;
                LayoutEngine.Run(visualTree, new Rect(0, 0, size.x, size.y));
                var changes = new List<(VisualElement e, Rect old, Rect now)>();
                CollectGeometry(visualTree, changes);
                if (changes.Count == 0) break;
                foreach (var (e, old, rect) in changes)
                    if (e.panel == this && e.HasCallback(typeof(GeometryChangedEvent))) e.SendEvent(GeometryChangedEvent.GetPooled(old, rect));
            }

            Collect(visualTree, all = new List<VisualElement>());
            foreach (var e in all)
            {
                if (e.generateVisualContent == null || e.panel != this || !e._shownLastPass) continue;
                if (e._repaintDirty || !e._paintedOnce || e._paintedSize != e.layout.size) e.Repaint();
            }
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            into.Add(e);
            for (int i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], into);
        }

        // Elements laid out this pass whose rectangle changed, or that have just come back into display.
        static void CollectGeometry(VisualElement e, List<(VisualElement, Rect, Rect)> into)
        {
            if (!e._laidOut) { MarkHidden(e); return; }
            var rect = e.layout;
            if (!e._geomKnown || rect != e._lastGeom || !e._shownLastPass)
                into.Add((e, e._geomKnown ? e._lastGeom : Rect.zero, rect));
            e._geomKnown = true;
            e._lastGeom = rect;
            e._shownLastPass = true;
            for (int i = 0; i < e.hierarchy.childCount; i++) CollectGeometry(e.hierarchy[i], into);
        }

        static void MarkHidden(VisualElement e)
        {
            e._shownLastPass = false;
            for (int i = 0; i < e.hierarchy.childCount; i++) MarkHidden(e.hierarchy[i]);
        }
    }

    public partial class VisualElement
    {
        internal string _customSig;
        internal bool _laidOut;
    }

    public partial class PanelSettings : ScriptableObject
    {
        public float sortingOrder { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
    }

    public partial class ThemeStyleSheet : StyleSheet { }

    // The component that shows a VisualTreeAsset on its own panel. Enabling it builds the tree from the asset
    // and calls every registered reload callback with (renderer, root, version); a rebuild bumps the version.
    public partial class PanelRenderer : MonoBehaviour
    {
        public delegate void VersionedUIReloadCallback(PanelRenderer renderer, VisualElement rootElement, int version);

        [SerializeField] VisualTreeAsset m_VisualTreeAsset;
        [SerializeField] PanelSettings m_PanelSettings;

        List<VersionedUIReloadCallback> _callbacks = new List<VersionedUIReloadCallback>();
        Panel _panel;
        TemplateContainer _root;
        int _version;

        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set { if (m_VisualTreeAsset == value) return; m_VisualTreeAsset = value; if (_panel != null) Build(); }
        }
        public VisualElement rootVisualElement => _root;
        float Order => m_PanelSettings != null ? m_PanelSettings.sortingOrder : 0f;

        public void RegisterUIReloadCallback(VersionedUIReloadCallback callback)
        {
            if (callback == null || _callbacks.Contains(callback)) return;
            _callbacks.Add(callback);
            if (_root != null) Invoke(callback);
        }
        public void UnregisterUIReloadCallback(VersionedUIReloadCallback callback) => _callbacks.Remove(callback);

        /// <summary>Rebuilds the tree from the asset, as a document reload does.</summary>
        public void Reload() { if (_panel != null) Build(); }

        void Invoke(VersionedUIReloadCallback cb)
        {
            try { cb(this, _root, _version); } catch (Exception e) { Debug.LogException(e, this); }
        }

        void Build()
        {
            Teardown();
            _panel = new Panel(gameObject.name, this) { SortingOrder = Order };
            if (m_PanelSettings != null && m_PanelSettings.themeStyleSheet != null) _panel.visualTree.styleSheets.Add(m_PanelSettings.themeStyleSheet);
            _root = new TemplateContainer(m_VisualTreeAsset != null ? m_VisualTreeAsset.name : null);
            _root.pickingMode = PickingMode.Ignore;
            _root._builtinDecls = new Dictionary<string, string> { ["flex-grow"] = "1" };
            _panel.visualTree.Add(_root);
            if (m_VisualTreeAsset != null) m_VisualTreeAsset.CloneTree(_root);
            _version++;
            foreach (var cb in _callbacks.ToArray()) if (_callbacks.Contains(cb) && _root != null) Invoke(cb);
        }

        void Teardown()
        {
            if (_panel == null) return;
            var p = _panel;
            _panel = null;
            _root = null;
            p.Dispose();
        }

        internal override void OnEngineEnable() { base.OnEngineEnable(); Build(); }
        internal override void OnEngineDisable() { base.OnEngineDisable(); Teardown(); }
        internal override void OnEngineDestroy() { base.OnEngineDestroy(); Teardown(); }

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            base.CopyStateFrom(source, remap);
            var s = (PanelRenderer)source;
            m_VisualTreeAsset = s.m_VisualTreeAsset;
            m_PanelSettings = s.m_PanelSettings;
            _callbacks = new List<VersionedUIReloadCallback>();
            _panel = null; _root = null; _version = 0;
        }
    }
}
