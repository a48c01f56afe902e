// Stand-in for UnityEngine.InputSystem.OnScreen.OnScreenControl and
// UnityEngine.InputSystem.Layouts.InputControlAttribute: while enabled, an on-screen control feeds the
// control its path names ("<Gamepad>/buttonSouth", "<Joystick>/stick") on a virtual device of that layout,
// shared by every on-screen control of the layout and removed when the last one is disabled.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.OnScreen
{
    public abstract partial class OnScreenControl : MonoBehaviour
    {
        static readonly Dictionary<string, (InputDevice device, int users)> s_Devices =
            new Dictionary<string, (InputDevice, int)>(StringComparer.OrdinalIgnoreCase);

        InputControl m_Control;
        string m_Layout;

        protected abstract string controlPathInternal { get; set; }

        protected virtual void OnEnable() => Hook();

        // A copy is not hooked to the original's device until it is enabled itself.
        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            base.CopyStateFrom(source, remap);
            m_Control = null;
            m_Layout = null;
        }

        protected virtual void OnDisable() => Unhook();

        protected void SendValueToControl<TValue>(TValue value) where TValue : struct
        {
            if (m_Control == null) return;
            InputSystem.QueueValue(m_Control, value);
        }

        void Hook()
        {
            string path = controlPathInternal;
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<") || path.IndexOf('>') < 0) return;
            string layout = path.Substring(1, path.IndexOf('>') - 1);
            if (!s_Devices.TryGetValue(layout, out var entry))
            {
                // This stub finds device classes only by name in the UnityEngine.InputSystem
                // namespace, ignoring case. Unity creates the device from a registered layout name
                // instead.
                var type = Type.GetType("UnityEngine.InputSystem." + layout, false, true);
                if (type == null || !typeof(InputDevice).IsAssignableFrom(type) || type.IsAbstract)
                {
                    Debug.LogError($"OnScreenControl: no device layout '{layout}' for path '{path}'", this);
                    return;
                }
                var device = (InputDevice)Activator.CreateInstance(type);
                device.name = "OnScreen" + type.Name;
                device.displayName = device.name;
                InputSystem.AddDevice(device);
                entry = (device, 0);
            }
            InputControl c = entry.device;
            foreach (var s in path.Substring(path.IndexOf('>') + 1).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                if ((c = c?.FindChild(s)) == null) break;
            if (c == null)
            {
                Debug.LogError($"OnScreenControl: no control '{path}' on the {layout} layout", this);
                if (entry.users == 0) InputSystem.RemoveDevice(entry.device);
                return;
            }
            s_Devices[layout] = (entry.device, entry.users + 1);
            m_Layout = layout;
            m_Control = c;
        }

        void Unhook()
        {
            if (m_Layout == null) return;
            if (s_Devices.TryGetValue(m_Layout, out var entry))
            {
                if (entry.users <= 1)
                {
                    s_Devices.Remove(m_Layout);
                    InputSystem.RemoveDevice(entry.device);
                }
                else s_Devices[m_Layout] = (entry.device, entry.users - 1);
            }
            m_Layout = null;
            m_Control = null;
        }

        internal static void ResetState() => s_Devices.Clear();
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class InputControlAttribute : Attribute
    {
        public string layout { get; set; }
    }
}
