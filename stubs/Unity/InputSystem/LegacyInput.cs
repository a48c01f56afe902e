// Stand-in for UnityEngine.Input (the legacy input manager): key state set through InputDriver.SetKey,
// with per-frame down/up edges computed at each input update.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool down)> s_Queue = new List<(KeyCode, bool)>();

        /// <summary>
        /// A key counts as pressed this frame when a queued legacy event put it down or when the
        /// Input System keyboard reports it, so a press through either path gives true here; in
        /// Unity the legacy manager reads its own backend and not the Input System's devices.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key) || (DeviceKey(key)?.wasPressedThisFrame ?? false);

        static KeyControl DeviceKey(KeyCode key)
        {
            var k = ToKey(key);
            return k == Key.None ? null : Keyboard.current?[k];
        }

        internal static void QueueKey(KeyCode key, bool down)
        {
            lock (InputSystem.InputSystem.s_Lock) s_Queue.Add((key, down));
        }

        internal static void UpdateState()
        {
            s_Down.Clear();
            s_Up.Clear();
            (KeyCode key, bool down)[] events;
            lock (InputSystem.InputSystem.s_Lock) { events = s_Queue.ToArray(); s_Queue.Clear(); }
            foreach (var (key, down) in events)
            {
                if (down && s_Held.Add(key)) s_Down.Add(key);
                else if (!down && s_Held.Remove(key)) s_Up.Add(key);
            }
        }

        internal static void ResetState()
        {
            s_Held.Clear(); s_Down.Clear(); s_Up.Clear();
            lock (InputSystem.InputSystem.s_Lock) s_Queue.Clear();
        }

        internal static Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z) return Key.A + (code - KeyCode.A);
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9) return Key.Digit1 + (code - KeyCode.Alpha1);
            if (code >= KeyCode.F1 && code <= KeyCode.F12) return Key.F1 + (code - KeyCode.F1);
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) return Key.Numpad0 + (code - KeyCode.Keypad0);
            switch (code)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.RightAlt: return Key.RightAlt;
            }
            return Key.None;
        }
    }
}
