// Stand-in for UnityEngine.InputSystem.InputSystem: the device list, the queue of state events and the
// input update run at the start of every frame (EngineLoop.EarlyUpdate): apply queued values, compute
// per-frame edges, then update every enabled InputAction and raise its callbacks.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using System.Runtime.CompilerServices;

namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        /// <summary>
        /// Both thresholds are fixed constants in this stub. In Unity they are
        /// defaultButtonPressPoint and buttonReleaseThreshold in InputSystem.settings, which a
        /// project can change.
        /// </summary>
        internal const float defaultButtonPressPoint = 0.5f;
        internal const float buttonReleaseThreshold = 0.75f;

        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly List<(InputControl control, object value)> s_Queue = new List<(InputControl, object)>();
        internal static readonly object s_Lock = new object();
        static bool s_Initialized;

        internal static int updateCount { get; private set; }

        public static IReadOnlyList<InputDevice> devices { get { EnsureInitialized(); return s_Devices; } }

#pragma warning disable CA2255 // hooks the shared loop as soon as the engine assembly loads
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void HookLoop()
        {
            EngineLoop.EarlyUpdate += Update;
            EngineLoop.ResetHooks += ResetState;
        }

        // A desktop player starts with a keyboard and a mouse, as Unity's does.
        internal static void EnsureInitialized()
        {
            if (s_Initialized) return;
            s_Initialized = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        static void ResetState()
        {
            lock (s_Lock) s_Queue.Clear();
            foreach (var d in s_Devices.ToArray()) { d.added = false; d.OnRemoved(); }
            s_Devices.Clear();
            Keyboard.ResetCurrent(); Mouse.ResetCurrent(); Pointer.ResetCurrent(); Gamepad.ResetCurrent(); Joystick.ResetCurrent();
            InputAction.ResetAll();
            InputDriver.ResetState();
            EnhancedTouch.Touch.ResetState();
            Users.InputUser.ResetState();
            OnScreen.OnScreenControl.ResetState();
            Input.ResetState();
            s_Initialized = false;
            updateCount = 0;
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            if (!string.IsNullOrEmpty(name)) { device.name = name; device.displayName = name; }
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.added) return;
            EnsureInitialized();
            s_Devices.Add(device);
            device.added = true;
            if (device is Gamepad g) g.Register();
            device.MakeCurrent();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            s_Devices.Remove(device);
            device.added = false;
            device.OnRemoved();
            lock (s_Lock) s_Queue.RemoveAll(e => e.control.device == device);
        }

        // The delta is written into the control at the next input update.
        public static void QueueDeltaStateEvent<TDelta>(InputControl control, TDelta delta, double time = -1) where TDelta : struct
            => QueueValue(control, delta);

        internal static void QueueValue(InputControl control, object value)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            lock (s_Lock) s_Queue.Add((control, value));
        }

        // One input update: what EngineLoop.EarlyUpdate runs each frame.
        public static void Update()
        {
            EnsureInitialized();
            updateCount++;

            foreach (var d in s_Devices)
                foreach (var leaf in d.Leaves())
                {
                    var a = (AxisControl)leaf;
                    a.m_Previous = a.m_Value;
                    if (a.resetsEachUpdate) a.m_Value = 0f;
                }

            (InputControl control, object value)[] events;
            lock (s_Lock) { events = s_Queue.ToArray(); s_Queue.Clear(); }
            foreach (var (control, value) in events)
            {
                var device = control.device;
                if (device == null || !device.added) continue;
                control.WriteValue(value);
                device.MakeCurrent();
            }
            foreach (var d in s_Devices) d.Sync();

            Input.UpdateState();
            EnhancedTouch.Touch.UpdateState();
            InputAction.UpdateAll();
        }

        // Every control that a binding path such as "<Gamepad>/leftStick", "<Keyboard>/space",
        // "/OnScreenJoystickGamepad/leftStick/x" or "*/stick" names on the devices now present.
        internal static List<InputControl> ResolvePath(string path)
        {
            var result = new List<InputControl>();
            if (string.IsNullOrEmpty(path)) return result;
            EnsureInitialized();
            string p = path.Trim();
            string devicePart;
            string rest;
            bool byLayout;
            if (p.StartsWith("<"))
            {
                int close = p.IndexOf('>');
                if (close < 0) return result;
                devicePart = p.Substring(1, close - 1);
                rest = p.Substring(close + 1);
                byLayout = true;
            }
            else
            {
                if (p.StartsWith("/")) p = p.Substring(1);
                int slash = p.IndexOf('/');
                devicePart = slash < 0 ? p : p.Substring(0, slash);
                rest = slash < 0 ? "" : p.Substring(slash);
                byLayout = false;
            }
            // A usage ("{LeftHand}") after the layout narrows nothing here.
            int brace = devicePart.IndexOf('{');
            if (brace >= 0) devicePart = devicePart.Substring(0, brace);
            var segments = rest.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var d in s_Devices)
            {
                bool match = devicePart == "*" || devicePart.Length == 0
                    || (byLayout ? d.IsOfLayout(devicePart) : string.Equals(d.name, devicePart, StringComparison.OrdinalIgnoreCase));
                if (!match) continue;
                InputControl c = d;
                foreach (var s in segments)
                {
                    c = c.FindChild(s);
                    if (c == null) break;
                }
                if (c != null) result.Add(c);
            }
            return result;
        }
    }
}
