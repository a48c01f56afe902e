// Stand-in for UnityEngine.UIElements (UI Toolkit): events and their dispatch — callbacks registered per element
// and phase, trickle-down from the root to the target, then bubble-up, as Unity propagates them; pointer events
// go to the element holding that pointer's capture; disabled elements get no input events.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, BubbleUp = 3 }

    public partial interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract partial class EventBase : IDisposable
    {
        static long s_nextTypeId;
        internal static long NextTypeId() => ++s_nextTypeId;

        public virtual long eventTypeId => -1;
        public long timestamp { get; private set; } = (long)(Time.realtimeSinceStartup * 1000f);
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch { get; internal set; }
        // Input events are not delivered to disabled elements.
        internal virtual bool IsInput => false;

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        public void Dispose() { }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long s_typeId = NextTypeId();
        public static long TypeId() => s_typeId;
        public override long eventTypeId => s_typeId;
        public static T GetPooled() => new T();
    }

    public static partial class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
        public static readonly int touchPointerCount = 20;
        public static readonly int penPointerIdBase = 21;
        public static readonly int penPointerCount = 2;
    }

    public static partial class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
        public static readonly string pen = "pen";
        public static readonly string unknown = "";
    }

    public partial interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        bool isPrimary { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        float deltaTime { get; }
        int clickCount { get; }
        float pressure { get; }
    }

    public abstract partial class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = true; tricklesDown = true; }
        internal override bool IsInput => true;
        public int pointerId { get; set; } = PointerId.mousePointerId;
        public string pointerType { get; set; } = PointerType.mouse;
        public bool isPrimary { get; set; } = true;
        public int button { get; set; } = -1;
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        // Relative to the element whose callback is running.
        public Vector3 localPosition
        {
            get
            {
                var ve = (currentTarget ?? target) as VisualElement;
                return ve == null ? position : (Vector3)ve.WorldToLocal(new Vector2(position.x, position.y));
            }
        }
        public Vector3 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int clickCount { get; set; }
        public float pressure { get; set; }
        public float tangentialPressure { get; set; }
        public float altitudeAngle { get; set; }
        public float azimuthAngle { get; set; }
        public float twist { get; set; }
        public Vector2 tilt { get; set; }
        public Vector2 radius { get; set; }
        public Vector2 radiusVariance { get; set; }
        public bool shiftKey { get; set; }
        public bool ctrlKey { get; set; }
        public bool altKey { get; set; }
        public bool commandKey { get; set; }
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed partial class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed partial class PointerOutEvent : PointerEventBase<PointerOutEvent> { }
    public sealed partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public sealed partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }
    public sealed partial class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract partial class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        protected PointerCaptureEventBase() { bubbles = true; tricklesDown = true; }
        public IEventHandler relatedTarget { get; set; }
        public int pointerId { get; set; }
        public static T GetPooled(IEventHandler target, IEventHandler related, int pointerId)
            => new T { target = target, relatedTarget = related, pointerId = pointerId };
    }
    public sealed partial class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed partial class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    public abstract partial class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        protected KeyboardEventBase() { bubbles = true; tricklesDown = true; }
        internal override bool IsInput => true;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shiftKey { get; set; }
        public bool ctrlKey { get; set; }
        public bool altKey { get; set; }
        public bool commandKey { get; set; }
        public static T GetPooled(char c, KeyCode keyCode) => new T { character = c, keyCode = keyCode };
    }
    public sealed partial class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed partial class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract partial class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }
        public static T GetPooled(IEventHandler target, Focusable related) => new T { target = target, relatedTarget = related };
    }
    public sealed partial class FocusEvent : FocusEventBase<FocusEvent> { }
    public sealed partial class BlurEvent : FocusEventBase<BlurEvent> { }
    public sealed partial class FocusInEvent : FocusEventBase<FocusInEvent> { public FocusInEvent() { bubbles = true; tricklesDown = true; } }
    public sealed partial class FocusOutEvent : FocusEventBase<FocusOutEvent> { public FocusOutEvent() { bubbles = true; tricklesDown = true; } }

    public abstract partial class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        protected NavigationEventBase() { bubbles = true; tricklesDown = true; }
        internal override bool IsInput => true;
    }
    public sealed partial class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed partial class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    public partial interface IChangeEvent { }
    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public ChangeEvent() { bubbles = true; tricklesDown = true; }
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) => new GeometryChangedEvent { oldRect = oldRect, newRect = newRect };
    }

    public abstract partial class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
        public static T GetPooled(IPanel originPanel, IPanel destinationPanel) => new T { originPanel = originPanel, destinationPanel = destinationPanel };
    }
    public sealed partial class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed partial class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed partial class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public abstract partial class CallbackEventHandler : IEventHandler
    {
        sealed class Entry
        {
            public Type EventType; public Delegate Callback; public bool Trickle; public object Args; public bool Removed;
            public Action<EventBase, Entry> Invoke;
        }
        List<Entry> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            if (Find(typeof(TEventType), callback, useTrickleDown) != null) return;
            (_callbacks ??= new List<Entry>()).Add(new Entry
            {
                EventType = typeof(TEventType), Callback = callback, Trickle = useTrickleDown == TrickleDown.TrickleDown,
                Invoke = (e, _) => callback((TEventType)e),
            });
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs,
                                                                TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            var existing = Find(typeof(TEventType), callback, useTrickleDown);
            if (existing != null) { existing.Args = userArgs; return; }
            (_callbacks ??= new List<Entry>()).Add(new Entry
            {
                EventType = typeof(TEventType), Callback = callback, Trickle = useTrickleDown == TrickleDown.TrickleDown, Args = userArgs,
                Invoke = (e, entry) => callback((TEventType)e, (TUserArgsType)entry.Args),
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() => Remove(typeof(TEventType), callback, useTrickleDown);

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback,
                                                                  TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() => Remove(typeof(TEventType), callback, useTrickleDown);

        Entry Find(Type type, Delegate cb, TrickleDown td)
        {
            if (_callbacks == null) return null;
            bool trickle = td == TrickleDown.TrickleDown;
            foreach (var e in _callbacks)
                if (e.EventType == type && e.Trickle == trickle && Equals(e.Callback, cb)) return e;
            return null;
        }

        void Remove(Type type, Delegate cb, TrickleDown td)
        {
            var e = Find(type, cb, td);
            if (e == null) return;
            e.Removed = true;
            _callbacks.Remove(e);
        }

        public bool HasTrickleDownHandlers() => _callbacks != null && _callbacks.Exists(e => e.Trickle);
        public bool HasBubbleUpHandlers() => _callbacks != null && _callbacks.Exists(e => !e.Trickle);
        internal bool HasCallback(Type eventType) => _callbacks != null && _callbacks.Exists(e => e.EventType == eventType);

        public abstract void SendEvent(EventBase e);

        // Runs this handler's callbacks for the event's current phase.
        public virtual void HandleEvent(EventBase evt) => InvokeCallbacks(evt, evt.propagationPhase == PropagationPhase.TrickleDown);

        internal void InvokeCallbacks(EventBase evt, bool trickle)
        {
            if (_callbacks == null || _callbacks.Count == 0) return;
            var type = evt.GetType();
            foreach (var e in _callbacks.ToArray())
            {
                if (e.Removed || e.Trickle != trickle || e.EventType != type) continue;
                try { e.Invoke(evt, e); }
                catch (Exception ex) { Debug.LogException(ex); }
                if (evt.isImmediatePropagationStopped) return;
            }
        }
    }

    internal static partial class EventDispatcher
    {
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            evt.target ??= target;
            var t = evt.target as VisualElement;
            if (t == null)
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                evt.currentTarget = evt.target;
                (evt.target as CallbackEventHandler)?.InvokeCallbacks(evt, true);
                if (!evt.isPropagationStopped) (evt.target as CallbackEventHandler)?.InvokeCallbacks(evt, false);
                evt.currentTarget = null; evt.propagationPhase = PropagationPhase.None;
                return;
            }
            // A captured pointer's events go to the capturing element.
            if (evt is IPointerEvent pe && t.panel is Panel p)
            {
                var cap = p.GetCapturingElement(pe.pointerId) as VisualElement;
                if (cap != null && cap != t && cap.panel == p) evt.target = t = cap;
            }
            evt.dispatch = true;
            bool input = evt.IsInput;
            var path = new List<VisualElement>();
            for (var e = t.hierarchy.parent; e != null; e = e.hierarchy.parent) path.Add(e);
            path.Reverse();
            try
            {
                if (evt.tricklesDown)
                {
                    evt.propagationPhase = PropagationPhase.TrickleDown;
                    foreach (var e in path)
                    {
                        if (input && !e.enabledInHierarchy) continue;
                        evt.currentTarget = e;
                        e.InvokeCallbacks(evt, true);
                        if (evt.isPropagationStopped) return;
                    }
                }
                if (!input || t.enabledInHierarchy)
                {
                    evt.currentTarget = t;
                    evt.propagationPhase = PropagationPhase.AtTarget;
                    t.InvokeCallbacks(evt, true);
                    if (evt.isPropagationStopped) return;
                    t.InvokeCallbacks(evt, false);
                    if (evt.isPropagationStopped) return;
                }
                if (evt.bubbles)
                {
                    evt.propagationPhase = PropagationPhase.BubbleUp;
                    for (int i = path.Count - 1; i >= 0; i--)
                    {
                        var e = path[i];
                        if (input && !e.enabledInHierarchy) continue;
                        evt.currentTarget = e;
                        e.InvokeCallbacks(evt, false);
                        if (evt.isPropagationStopped) return;
                    }
                }
            }
            finally
            {
                evt.currentTarget = null;
                evt.propagationPhase = PropagationPhase.None;
                evt.dispatch = false;
                // A press gives focus to the element pressed (or its nearest focusable ancestor).
                if (evt is PointerDownEvent && !evt.isDefaultPrevented && t.panel != null && (!input || t.enabledInHierarchy))
                {
                    for (var e = t; e != null; e = e.hierarchy.parent)
                        if (e.canGrabFocus) { e.Focus(); break; }
                }
            }
        }
    }
}
