// Stand-in for UnityEngine.InputSystem.InputActionMap, InputActionAsset (built in code), InputActionReference
// and InputControlScheme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public sealed partial class InputActionMap : IDisposable, IEnumerable<InputAction>
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => m_Actions;
        public bool enabled => m_Actions.Any(a => a.enabled);

        internal void RaiseActionTriggered(InputAction.CallbackContext ctx) => asset?.RaiseActionTriggered(ctx);

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Actions are matched only by name here, ignoring case. Unity also finds an action by
            // its ID.
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return a;
        }

        public InputAction AddAction(string name, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            if (FindAction(name) != null) throw new InvalidOperationException($"Map '{this.name}' already has an action '{name}'");
            var action = new InputAction(name, type, null, interactions, processors, expectedControlLayout) { actionMap = this };
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding, groups: groups);
            m_Actions.Add(action);
            return action;
        }

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
        public void Dispose() => Disable();

        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => asset != null ? asset.name + ":" + name : name;
    }

    public partial struct InputControlScheme
    {
        readonly List<DeviceRequirement> m_Devices;

        public string name { get; }

        // Whether one of the scheme's device requirements ("<Gamepad>", "<Keyboard>", ...) takes this device.
        public bool SupportsDevice(InputDevice device)
        {
            if (device == null || m_Devices == null) return false;
            foreach (var r in m_Devices)
            {
                string path = r.controlPath ?? "";
                if (path.StartsWith("<") && path.IndexOf('>') > 0)
                {
                    if (device.IsOfLayout(path.Substring(1, path.IndexOf('>') - 1))) return true;
                }
                else if (string.Equals(path.TrimStart('/'), device.name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public override string ToString() => name;

        public partial struct DeviceRequirement
        {
            public string controlPath { get; set; }
        }
    }

    public partial class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        internal readonly List<InputControlScheme> m_Schemes = new List<InputControlScheme>();

        public IReadOnlyList<InputControlScheme> controlSchemes => m_Schemes;

        internal event Action<InputAction.CallbackContext> actionTriggeredInternal;
        internal void RaiseActionTriggered(InputAction.CallbackContext ctx) => actionTriggeredInternal?.Invoke(ctx);

        // "Map/Action" or an action name searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            if (!string.IsNullOrEmpty(actionNameOrId))
            {
                int slash = actionNameOrId.IndexOf('/');
                if (slash >= 0)
                    found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
                else
                    foreach (var m in m_Maps)
                        if ((found = m.FindAction(actionNameOrId)) != null) break;
            }
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'", nameof(actionNameOrId));
            return found;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Maps are likewise matched only by name, ignoring case, although Unity also accepts a
            // map's ID.
            var m = m_Maps.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound)
                throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'", nameof(nameOrId));
            return m;
        }

        public InputActionMap AddActionMap(string name)
        {
            if (FindActionMap(name) != null) throw new InvalidOperationException($"Asset already has a map '{name}'");
            var map = new InputActionMap(name) { asset = this };
            m_Maps.Add(map);
            return map;
        }

        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }

        public IEnumerator<InputAction> GetEnumerator() => m_Maps.SelectMany(m => m.actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InputActionReference : ScriptableObject
    {
        InputAction m_Action;

        public InputAction action => m_Action;

        public void Set(InputAction action)
        {
            m_Action = action;
            if (action != null) name = action.ToString();
        }

        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.Set(action);
            return r;
        }

        public override string ToString() => m_Action != null ? m_Action.ToString() : base.ToString();
    }
}
