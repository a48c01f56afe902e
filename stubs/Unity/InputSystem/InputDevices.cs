// Stand-in for UnityEngine.InputSystem devices (InputDevice, Keyboard, Mouse, Pointer, Gamepad, Joystick):
// trees of controls; `current` is the device of that kind last added or last actuated.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert,
        Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply,
        NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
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
        internal override object ReadPreviousValueAsObject() => null;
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
                m_Keys[k] = Add(new KeyControl { keyCode = k }, n);
            }
        }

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

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            position = Add(new Vector2Control(), "position");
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
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            scroll = Add(new Vector2Control(), "scroll");
            scroll.resetsEachUpdate = true;
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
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
        public StickControl rightStick { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }

        public Gamepad()
        {
            leftStick = Add(new StickControl(), "leftStick");
            rightStick = Add(new StickControl(), "rightStick");
            buttonSouth = Add(new ButtonControl(), "buttonSouth");
            buttonEast = Add(new ButtonControl(), "buttonEast");
            buttonWest = Add(new ButtonControl(), "buttonWest");
            buttonNorth = Add(new ButtonControl(), "buttonNorth");
            leftShoulder = Add(new ButtonControl(), "leftShoulder");
            rightShoulder = Add(new ButtonControl(), "rightShoulder");
            leftTrigger = Add(new ButtonControl(), "leftTrigger");
            rightTrigger = Add(new ButtonControl(), "rightTrigger");
            startButton = Add(new ButtonControl(), "start");
            selectButton = Add(new ButtonControl(), "select");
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
        public ButtonControl trigger { get; }

        public Joystick()
        {
            stick = Add(new StickControl(), "stick");
            trigger = Add(new ButtonControl(), "trigger");
        }

        public override void MakeCurrent() => current = this;
        internal override void OnRemoved() { if (current == this) current = null; }
        internal static void ResetCurrent() => current = null;
    }
}
