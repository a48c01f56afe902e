// Test and player-start driver for the Input System and legacy Input stand-ins (not a Unity API): sets
// what actions read by name, what device controls and legacy keys hold, and the touches on the screen.
// Everything takes effect at the next input update (the start of the next frame).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public static partial class InputDriver
    {
        static readonly Dictionary<string, float[]> s_Overrides = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);

        // Every enabled action called actionName ("Jump") or "Map/Action" reads these values from the
        // next input update on: one value for a float or button (1 pressed, 0 released), two for a
        // Vector2, three for a Vector3; none means pressed. The action raises started/performed/canceled
        // as its value changes, as if a bound control moved.
        public static void Set(string actionName, params float[] values)
        {
            if (string.IsNullOrEmpty(actionName)) throw new ArgumentException("action name required", nameof(actionName));
            lock (InputSystem.s_Lock) s_Overrides[actionName] = values ?? Array.Empty<float>();
        }

        // Hands the action back to its bindings (which normally read zero, so a held action is canceled).
        public static void Release(string actionName)
        {
            lock (InputSystem.s_Lock) s_Overrides.Remove(actionName);
        }

        public static void ReleaseAll()
        {
            lock (InputSystem.s_Lock) s_Overrides.Clear();
        }

        // Writes values into every control the path names, e.g. SetControl("<Keyboard>/space", 1) or
        // SetControl("<Gamepad>/leftStick", 0, 1).
        public static int SetControl(string controlPath, params float[] values)
        {
            object value = values == null || values.Length == 0 ? (object)1f : values.Length == 1 ? values[0] : values;
            var controls = InputSystem.ResolvePath(controlPath);
            foreach (var c in controls) InputSystem.QueueValue(c, value);
            return controls.Count;
        }

        // A legacy key (UnityEngine.Input.GetKey*) and, where it has one, the same key on the keyboard device.
        public static void SetKey(KeyCode key, bool down)
        {
            var k = Input.ToKey(key);
            if (k != Key.None && Keyboard.current != null && Keyboard.current[k] != null)
                InputSystem.QueueValue(Keyboard.current[k], down ? 1f : 0f);
            else
                Input.QueueKey(key, down);
        }

        // A finger touching the screen (or moving) at a position in pixels, lifted by TouchUp.
        public static void TouchDown(int touchId, Vector2 screenPosition) => EnhancedTouch.Touch.Queue(touchId, screenPosition, false);
        public static void TouchMove(int touchId, Vector2 screenPosition) => EnhancedTouch.Touch.Queue(touchId, screenPosition, false);
        public static void TouchUp(int touchId) => EnhancedTouch.Touch.Queue(touchId, default, true);

        internal static bool TryGetOverride(InputAction action, out float[] values)
        {
            lock (InputSystem.s_Lock)
            {
                if (s_Overrides.Count == 0) { values = null; return false; }
                if (action.name != null && s_Overrides.TryGetValue(action.name, out values)) return true;
                if (action.actionMap != null && s_Overrides.TryGetValue(action.actionMap.name + "/" + action.name, out values)) return true;
            }
            values = null;
            return false;
        }

        internal static void ResetState() => ReleaseAll();
    }
}
