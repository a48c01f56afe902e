// Stand-in for UnityEngine.UI controls: Selectable (interactable, honouring parent CanvasGroups), Button
// (onClick; a click invokes it), Toggle + ToggleGroup (isOn, onValueChanged, one-on-per-group), Slider
// (value clamped to 0..1, onValueChanged) and ScrollRect (normalized position moves the content).
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public partial class Selectable : UIBehaviour
    {
        /// <summary>
        /// Controls keep their state in fields and invoke their UnityEvents only when a value
        /// really changes, except through the WithoutNotify setters. A Toggle registers with its
        /// ToggleGroup while it is active, so the group can switch the other toggles off.
        /// </summary>
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.All(transform, g => g.interactable);

        // A pointer click counts for the left button on a live, interactable control.
        protected bool Clickable(PointerEventData eventData)
            => (eventData == null || eventData.button == PointerEventData.InputButton.Left) && IsActive() && IsInteractable();
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }

        // Listeners belong to this instance: readonly, so Instantiate gives the copy its own list.
        readonly ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick => m_OnClick;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (Clickable(eventData)) m_OnClick.Invoke();
        }
    }

    public partial class Toggle : Selectable, IPointerClickHandler
    {
        public partial class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        readonly ToggleEvent m_OnValueChanged = new ToggleEvent();

        public ToggleEvent onValueChanged => m_OnValueChanged;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                if (m_Group != null) m_Group.UnregisterToggle(this);
                m_Group = value;
                if (m_Group != null && IsActive()) m_Group.RegisterToggle(this);
                if (m_Group != null && m_IsOn && IsActive()) m_Group.NotifyToggleOn(this);
            }
        }

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            if (m_Group != null) m_Group.RegisterToggle(this);
        }

        internal override void OnEngineDisable()
        {
            if (m_Group != null) m_Group.UnregisterToggle(this);
            base.OnEngineDisable();
        }

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                // The last toggle of a group that may not be all-off stays on.
                if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_Group.NotifyToggleOn(this, sendCallback);
                }
            }
            if (sendCallback) m_OnValueChanged.Invoke(m_IsOn);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (Clickable(eventData)) isOn = !isOn;
        }
    }

    public partial class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        internal void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        internal void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

        // Turns every other toggle of the group off.
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // A toggle that is not registered with the group passes unchecked here. Unity's
            // ToggleGroup throws an ArgumentException for such a toggle.
            foreach (var t in m_Toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => m_Toggles.Exists(t => t.isOn);
    }

    public partial class Slider : Selectable
    {
        public partial class SliderEvent : UnityEvent<float> { }

        [SerializeField] protected float m_Value;
        readonly SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged => m_OnValueChanged;
        public virtual float value { get => Clamp(m_Value); set => Set(value, true); }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>
        /// The range is fixed at 0..1. Unity's Slider clamps to its minValue and maxValue and can
        /// round with wholeNumbers.
        /// </summary>
        float Clamp(float v) => Mathf.Clamp01(v);

        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Clamp(input);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }
    }

    public partial class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        RectTransform View => transform as RectTransform;

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        // Content bounds in the view's local space.
        bool Bounds(out Vector2 min, out Vector2 max)
        {
            min = max = Vector2.zero;
            var view = View;
            if (m_Content == null || view == null) return false;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            foreach (var c in corners)
            {
                Vector2 p = view.InverseTransformPoint(c);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return true;
        }

        float GetNormalized(int axis)
        {
            if (!Bounds(out var min, out var max)) return 0f;
            var view = View.rect;
            float hidden = (max[axis] - min[axis]) - view.size[axis];
            if (hidden <= 0f) return view.min[axis] > min[axis] ? 1f : 0f;
            return (view.min[axis] - min[axis]) / hidden;
        }

        void SetNormalized(float value, int axis)
        {
            if (!Bounds(out var min, out var max)) return;
            var view = View.rect;
            float hidden = (max[axis] - min[axis]) - view.size[axis];
            float wantedMin = view.min[axis] - value * hidden;
            float delta = wantedMin - min[axis];
            // Any move larger than Mathf.Approximately's tolerance is applied. Unity skips
            // position changes of 0.01 units or less.
            if (Mathf.Approximately(delta, 0f)) return;
            Vector3 shift = Vector3.zero;
            shift[axis] = delta;
            // The shift is measured in the view's space; move the content by it in its parent's space.
            Vector3 world = View.TransformVector(shift);
            var parent = m_Content.parent;
            Vector3 local = parent != null ? parent.InverseTransformVector(world) : world;
            m_Content.anchoredPosition += new Vector2(local.x, local.y);
        }
    }
}
