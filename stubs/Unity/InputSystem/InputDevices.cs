// Stand-in for UnityEngine.InputSystem devices (InputDevice, Keyboard, Mouse, Pointer, Gamepad, Joystick):
// trees of controls; `current` is the device of that kind last added or last actuated.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only the keys listed here exist in this stub's enum and Keyboard. Unity's Key enum covers
    /// the whole keyboard.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab,
        A = 15, C = 17, D = 18, F = 20, Q = 31, S = 33, W = 37, Z = 40,
        Digit1 = 41, Digit9 = 49, Digit0 = 50,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape = 60, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        Delete = 71, NumpadEnter = 77,
        Numpad0 = 84, Numpad9 = 93,
        F1 = 94, F12 = 105,
    }

    public partial class InputDevice : InputControl
    {
        public bool added { get; internal set; }

        public InputDevice()
        {
            name = GetType().Name;
            displayName = name;
        }

        public override object ReadValueAsObject() => null;
        internal override void WriteValue(object value) { }

        // Recomputes controls derived from others (stick directions, any key).
        internal virtual void Sync()
        {
            void Walk(InputControl c)
            {
                foreach (var ch in c.children)
                {
                    Walk(ch);
                    if (ch is Vector2Control v) v.Sync();
                }
            }
            Walk(this);
        }

        // Makes this device the `current` one of its kinds.
        public virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }

        // Whether the layout name (as in "<Gamepad>/leftStick") names this device's class or a base of it.
        internal bool IsOfLayout(string layout)
        {
            for (var t = GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public partial class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }

        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        public ButtonControl anyKey { get; }

        public Keyboard()
        {
            anyKey = Add(new ButtonControl(), "anyKey");
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                m_Keys[k] = Add(new KeyControl(), n);
            }
        }

        /// <summary>
        /// A key that is not mapped, or Key.None, gives null in this stub. Unity's Keyboard indexer
        /// throws ArgumentOutOfRangeException for a key outside its range.
        /// </summary>
        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out var c) ? c : null;

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl fKey => this[Key.F];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];

        internal override void Sync()
        {
            bool any = false;
            foreach (var k in m_Keys.Values) any |= k.isPressed;
            anyKey.m_Value = any ? 1f : 0f;
        }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
        internal static void ResetCurrent() => current = null;
    }

    public partial class Pointer : InputDevice
    {
        public static Pointer current { get; private set; }

        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            delta = Add(new Vector2Control(), "delta");
            delta.resetsEachUpdate = true;
            press = Add(new ButtonControl(), "press");
        }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
        internal static void ResetCurrent() => current = null;
    }

    public partial class Mouse : Pointer
    {
        public new static Mouse current { get; private set; }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }

        public Mouse()
        {
            scroll = Add(new Vector2Control(), "scroll");
            scroll.resetsEachUpdate = true;
            leftButton = Add(new ButtonControl(), "leftButton");
        }

        internal override void Sync()
        {
            base.Sync();
            press.m_Value = leftButton.m_Value;
        }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
        internal override void OnRemoved() { base.OnRemoved(); if (current == this) current = null; }
        internal new static void ResetCurrent() => current = null;
    }

    public partial class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        static readonly List<Gamepad> s_All = new List<Gamepad>();

        public StickControl leftStick { get; }
        public ButtonControl buttonSouth { get; }

        /// <summary>
        /// This stub's gamepad has only these controls. Unity's Gamepad also has buttonNorth, the
        /// triggers, leftShoulder, the stick buttons, start and select, so paths naming them
        /// resolve to nothing here.
        /// </summary>
        public Gamepad()
        {
            // In this stub the sticks report raw axis values. Unity's Gamepad layout applies a
            // stickDeadzone processor to its sticks by default.
            leftStick = Add(new StickControl(), "leftStick");
            Add(new StickControl(), "rightStick");
            buttonSouth = Add(new ButtonControl(), "buttonSouth");
            Add(new ButtonControl(), "buttonEast");
            Add(new ButtonControl(), "buttonWest");
            Add(new ButtonControl(), "rightShoulder");
            Add(new StickControl(), "dpad");   // the d-pad: up/down/left/right read off its two axes
        }

        public override void MakeCurrent() => current = this;
        internal void Register() { if (!s_All.Contains(this)) s_All.Add(this); }
        internal override void OnRemoved()
        {
            s_All.Remove(this);
            if (current == this) current = s_All.Count > 0 ? s_All[s_All.Count - 1] : null;
        }
        internal static void ResetCurrent() { current = null; s_All.Clear(); }
    }

    public partial class Joystick : InputDevice
    {
        public static Joystick current { get; private set; }

        public StickControl stick { get; }

        public Joystick()
        {
            stick = Add(new StickControl(), "stick");
        }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
        internal static void ResetCurrent() => current = null;
    }
}
