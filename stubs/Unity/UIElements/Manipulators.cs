// Stand-in for UnityEngine.UIElements (UI Toolkit): manipulators (Manipulator, PointerManipulator with activation
// filters, Clickable — a press and release on its target, a ClickEvent, or a submit invokes it), pointer
// capture helpers, and the VisualElement extension methods.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only LeftMouse exists in this stub; Unity's MouseButton also has RightMouse and MiddleMouse.
    /// </summary>
    public enum MouseButton { LeftMouse = 0 }

    public partial interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract partial class Manipulator : IManipulator
    {
        VisualElement _target;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
        public VisualElement target
        {
            get => _target;
            set
            {
                if (_target != null) UnregisterCallbacksFromTarget();
                _target = value;
                if (_target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public partial struct ManipulatorActivationFilter : IEquatable<ManipulatorActivationFilter>
    {
        public MouseButton button { get; set; }
        public int clickCount { get; set; }
        /// <summary>
        /// Only the button and click count are tested; Unity's filter also holds modifier keys and
        /// requires them to match.
        /// </summary>
        public bool Matches(IPointerEvent e) => e != null && (int)button == (e.button < 0 ? 0 : e.button) && (clickCount == 0 || e.clickCount >= clickCount);
        public bool Equals(ManipulatorActivationFilter o) => button == o.button && clickCount == o.clickCount;
        public override bool Equals(object obj) => obj is ManipulatorActivationFilter f && Equals(f);
        public override int GetHashCode() => (int)button ^ clickCount;
    }

    public abstract partial class PointerManipulator : Manipulator
    {
        ManipulatorActivationFilter _current;
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        protected bool CanStartManipulation(IPointerEvent e)
        {
            foreach (var a in activators)
                if (a.Matches(e)) { _current = a; return true; }
            return false;
        }
        protected bool CanStopManipulation(IPointerEvent e) => e != null && (e.button < 0 ? 0 : e.button) == (int)_current.button;
    }

    public partial class Clickable : PointerManipulator
    {
        int _pointerId = PointerId.invalidPointerId;
        int _upFrame = -1;

        public event Action clicked;
        protected bool active { get; set; }

        public Clickable(Action handler)
        {
            if (handler != null) clicked += handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            target.RegisterCallback<ClickEvent>(OnClick);
            target.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            target.UnregisterCallback<ClickEvent>(OnClick);
            target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
            Stop();
        }

        protected void Invoke(EventBase evt)
        {
            clicked?.Invoke();
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (active || !CanStartManipulation(evt)) return;
            active = true;
            _pointerId = evt.pointerId;
            target.CapturePointer(evt.pointerId);
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!active || evt.pointerId != _pointerId || !CanStopManipulation(evt)) return;
            var t = target;
            Stop();
            if (t.HasPointerCapture(evt.pointerId)) t.ReleasePointer(evt.pointerId);
            var wb = t.worldBound;
            bool inside = wb.width <= 0 || wb.height <= 0
                          || (evt.position.x >= wb.xMin && evt.position.x <= wb.xMax && evt.position.y >= wb.yMin && evt.position.y <= wb.yMax);
            if (!inside) return;
            _upFrame = Time.frameCount;
            Invoke(evt);
        }

        void OnPointerCancel(PointerCancelEvent evt)
        {
            if (!active || evt.pointerId != _pointerId) return;
            var t = target;
            Stop();
            if (t.HasPointerCapture(evt.pointerId)) t.ReleasePointer(evt.pointerId);
        }

        void OnCaptureOut(PointerCaptureOutEvent evt) { if (active && evt.pointerId == _pointerId) Stop(); }

        // A click that the press and release just handled is not a second click.
        void OnClick(ClickEvent evt)
        {
            if (_upFrame == Time.frameCount) { _upFrame = -1; return; }
            if (active || !CanStartManipulation(evt)) return;
            Invoke(evt);
        }

        void OnSubmit(NavigationSubmitEvent evt) => Invoke(evt);

        void Stop()
        {
            active = false;
            _pointerId = PointerId.invalidPointerId;
        }
    }

    public static partial class PointerCaptureHelper
    {
        static Panel PanelOf(IEventHandler h) => (h as VisualElement)?._panel;
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
            => PanelOf(handler)?.GetCapturingElement(pointerId) == handler && handler != null;
        public static void CapturePointer(this IEventHandler handler, int pointerId) => PanelOf(handler)?.Capture(handler, pointerId);
        public static void ReleasePointer(this IEventHandler handler, int pointerId) => PanelOf(handler)?.Release(handler, pointerId);
    }

    public static partial class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }
        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == ele) manipulator.target = null;
        }
        /// <summary>
        /// Only the world position is subtracted, so scale and rotation are ignored; Unity applies
        /// the inverse of the element's full world transform.
        /// </summary>
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => p - ele.worldBound.position;
    }
}
