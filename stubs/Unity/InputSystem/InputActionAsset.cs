// Stand-in for UnityEngine.InputSystem.InputActionMap, InputActionAsset (built in code or read from the
// .inputactions JSON), InputActionReference and InputControlScheme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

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

        public event Action<InputAction.CallbackContext> actionTriggered;

        internal void RaiseActionTriggered(InputAction.CallbackContext ctx)
        {
            actionTriggered?.Invoke(ctx);
            asset?.RaiseActionTriggered(ctx);
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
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

        public InputControlScheme(string name, IEnumerable<DeviceRequirement> devices = null, string bindingGroup = null)
        {
            this.name = name;
            this.bindingGroup = bindingGroup ?? name;
            m_Devices = devices != null ? devices.ToList() : new List<DeviceRequirement>();
        }

        public string name { get; }
        public string bindingGroup { get; }
        public IReadOnlyList<DeviceRequirement> deviceRequirements => m_Devices ?? (IReadOnlyList<DeviceRequirement>)Array.Empty<DeviceRequirement>();

        internal void AddRequirement(DeviceRequirement r) => m_Devices.Add(r);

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
            public bool isOptional { get; set; }
            public bool isRequired => !isOptional;
        }
    }

    public partial class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        internal readonly List<InputControlScheme> m_Schemes = new List<InputControlScheme>();

        public IReadOnlyList<InputActionMap> actionMaps => m_Maps;
        public IReadOnlyList<InputControlScheme> controlSchemes => m_Schemes;
        public bool enabled => m_Maps.Any(m => m.enabled);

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

        public void AddActionMap(InputActionMap map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            map.asset = this;
            m_Maps.Add(map);
        }

        public ControlSchemeSyntax AddControlScheme(string name)
        {
            m_Schemes.Add(new InputControlScheme(name));
            return new ControlSchemeSyntax(this, m_Schemes.Count - 1);
        }

        public void AddControlScheme(InputControlScheme scheme) => m_Schemes.Add(scheme);

        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }

        public IEnumerator<InputAction> GetEnumerator() => m_Maps.SelectMany(m => m.actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Reads the JSON of an .inputactions file: maps with actions and bindings, and control schemes.
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }

        public void LoadFromJson(string json)
        {
            var root = JObject.Parse(json);
            if (root["name"] != null) name = (string)root["name"];
            foreach (JObject jm in (JArray)root["maps"] ?? new JArray())
            {
                var map = AddActionMap((string)jm["name"]);
                foreach (JObject ja in (JArray)jm["actions"] ?? new JArray())
                {
                    Enum.TryParse((string)ja["type"] ?? "Value", true, out InputActionType type);
                    map.AddAction((string)ja["name"], type, null, Str(ja["interactions"]), Str(ja["processors"]),
                        null, Str(ja["expectedControlType"]));
                }
                foreach (JObject jb in (JArray)jm["bindings"] ?? new JArray())
                {
                    var action = map.FindAction((string)jb["action"]);
                    if (action == null) continue;
                    action.m_Bindings.Add(new InputBinding((string)jb["path"], action.name, Str(jb["groups"]),
                        Str(jb["processors"]), Str(jb["interactions"]), Str(jb["name"]))
                    {
                        isComposite = (bool?)jb["isComposite"] ?? false,
                        isPartOfComposite = (bool?)jb["isPartOfComposite"] ?? false,
                    });
                }
            }
            foreach (JObject js in (JArray)root["controlSchemes"] ?? new JArray())
            {
                var scheme = new InputControlScheme((string)js["name"], null, Str(js["bindingGroup"]));
                foreach (JObject jd in (JArray)js["devices"] ?? new JArray())
                    scheme.AddRequirement(new InputControlScheme.DeviceRequirement
                    {
                        controlPath = (string)jd["devicePath"],
                        isOptional = (bool?)jd["isOptional"] ?? false,
                    });
                m_Schemes.Add(scheme);
            }
        }

        static string Str(JToken t) { var s = (string)t; return string.IsNullOrEmpty(s) ? null : s; }

        public partial struct ControlSchemeSyntax
        {
            readonly InputActionAsset m_Asset;
            readonly int m_Index;
            internal ControlSchemeSyntax(InputActionAsset asset, int index) { m_Asset = asset; m_Index = index; }

            public ControlSchemeSyntax WithRequiredDevice(string controlPath) => With(controlPath, false);
            public ControlSchemeSyntax WithOptionalDevice(string controlPath) => With(controlPath, true);
            public InputControlScheme Done() => m_Asset.m_Schemes[m_Index];

            ControlSchemeSyntax With(string controlPath, bool optional)
            {
                m_Asset.m_Schemes[m_Index].AddRequirement(new InputControlScheme.DeviceRequirement { controlPath = controlPath, isOptional = optional });
                return this;
            }
        }
    }

    public partial class InputActionReference : ScriptableObject
    {
        InputAction m_Action;

        public InputAction action => m_Action;
        public InputActionAsset asset => m_Action?.actionMap?.asset;

        public void Set(InputAction action)
        {
            m_Action = action;
            if (action != null) name = action.ToString();
        }

        public void Set(InputActionAsset asset, string mapName, string actionName)
            => Set(asset.FindActionMap(mapName, true).FindAction(actionName, true));

        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.Set(action);
            return r;
        }

        public InputAction ToInputAction() => m_Action;
        public static implicit operator InputAction(InputActionReference reference) => reference?.action;
        public override string ToString() => m_Action != null ? m_Action.ToString() : base.ToString();
    }
}
