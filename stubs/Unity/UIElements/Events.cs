// Stand-in for UnityEngine.UIElements (UI Toolkit): events and their dispatch — callbacks registered per element
// and phase, trickle-down from the root to the target, then bubble-up, as Unity propagates them; pointer events
// go to the element holding that pointer's capture; disabled elements get no input events.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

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
        /// <summary>
        /// Nothing is returned to a pool here, and GetPooled in this file always builds a new
        /// event. Unity recycles pooled events on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public static partial class PointerId
    {
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
    }

    public partial interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        int clickCount { get; }
    }

    public abstract partial class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = true; tricklesDown = true; }
        internal override bool IsInput => true;
        public int pointerId { get; set; } = PointerId.mousePointerId;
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
        public int clickCount { get; set; }
    }

    public sealed partial class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed partial class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed partial class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed partial class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract partial class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        protected PointerCaptureEventBase() { bubbles = true; tricklesDown = true; }
        public int pointerId { get; set; }
        /// <summary>
        /// The related handler is ignored, unlike Unity, which stores it as the event's
        /// relatedTarget.
        /// </summary>
        public static T GetPooled(IEventHandler target, IEventHandler related, int pointerId)
            => new T { target = target, pointerId = pointerId };
    }
    public sealed partial class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed partial class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    public abstract partial class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        protected KeyboardEventBase() { bubbles = true; tricklesDown = true; }
        internal override bool IsInput => true;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public static T GetPooled(char c, KeyCode keyCode) => new T { character = c, keyCode = keyCode };
    }
    public sealed partial class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public abstract partial class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        /// <summary>
        /// The related focusable is ignored, unlike Unity, which stores it as relatedTarget.
        /// </summary>
        public static T GetPooled(IEventHandler target, Focusable related) => new T { target = target };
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

    public partial interface IChangeEvent { }
    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public ChangeEvent() { bubbles = true; tricklesDown = true; }
        public T newValue { get; set; }
        /// <summary>
        /// previousValue is dropped, and this stub's event carries only newValue. Unity's
        /// ChangeEvent&lt;T&gt; also exposes previousValue.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { newValue = newValue };
    }

    public sealed partial class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        /// <summary>
        /// Both rectangles are ignored, unlike Unity, where the event exposes them as oldRect and
        /// newRect.
        /// </summary>
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) => new GeometryChangedEvent();
    }

    public abstract partial class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        /// <summary>
        /// Both panels are ignored, unlike Unity, which exposes originPanel and destinationPanel on
        /// the event.
        /// </summary>
        public static T GetPooled(IPanel originPanel, IPanel destinationPanel) => new T();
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
            public Type EventType; public Delegate Callback; public bool Trickle; public bool Removed;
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

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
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
