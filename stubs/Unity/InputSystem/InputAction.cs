// Stand-in for UnityEngine.InputSystem.InputAction (+ CallbackContext, InputBinding, binding syntax):
// each input update an enabled action reads its value from the InputDriver (by name) or else from the
// controls its bindings name (simple and composite), and raises started/performed/canceled as its phase
// changes (Value, Button and PassThrough behaviours).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public partial struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;

        public InputBinding(string path, string action = null, string groups = null, string processors = null,
            string interactions = null, string name = null)
        {
            this.path = path; this.action = action; this.groups = groups; this.processors = processors;
            this.interactions = interactions; this.name = name;
            overridePath = null; isComposite = false; isPartOfComposite = false;
        }

        public override string ToString() => isComposite ? name + ":" + path : effectivePath;
    }

    public sealed partial class InputAction : IDisposable
    {
        static readonly List<InputAction> s_Enabled = new List<InputAction>();

        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        object m_Value;
        float m_Magnitude;
        bool m_Pressed;
        int m_PressedUpdate = -1;
        double m_StartTime;

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public string processors { get; }
        /// <summary>
        /// The listed interactions, on the action or on its bindings, are stored but never read in
        /// this stub. Unity runs them (hold, tap, press and so on) to decide when started,
        /// performed and canceled fire. Here only the type-based behaviour in UpdateState applies.
        /// </summary>
        public string interactions { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public InputControl activeControl { get; private set; }

        // The controls the bindings resolve to, composite parts included.
        public List<InputControl> controls
        {
            get
            {
                var list = new List<InputControl>();
                foreach (var b in m_Bindings)
                    if (!b.isComposite) list.AddRange(InputSystem.ResolvePath(b.effectivePath));
                return list;
            }
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.interactions = interactions;
            this.processors = processors;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public void Enable()
        {
            if (enabled) return;
            InputSystem.EnsureInitialized();
            enabled = true;
            phase = InputActionPhase.Waiting;
            m_Value = null; m_Magnitude = 0f; m_Pressed = false; activeControl = null;
            s_Enabled.Add(this);
        }

        // Disabling an action in progress cancels it, as in Unity.
        public void Disable()
        {
            if (!enabled) return;
            bool inProgress = phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
            enabled = false;
            s_Enabled.Remove(this);
            if (inProgress)
            {
                m_Value = null; m_Magnitude = 0f;
                Fire(InputActionPhase.Canceled, activeControl);
            }
            m_Value = null; m_Magnitude = 0f; m_Pressed = false; activeControl = null;
            phase = InputActionPhase.Disabled;
        }

        public void Dispose() => Disable();

        public TValue ReadValue<TValue>() where TValue : struct => enabled ? InputValueConvert.To<TValue>(m_Value) : default;
        public object ReadValueAsObject() => enabled ? m_Value : null;
        public bool WasPressedThisFrame() => enabled && m_PressedUpdate == InputSystem.updateCount;

        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            m_Bindings.Add(new InputBinding(path, name, groups, processors, interactions));
            return new BindingSyntax(this, m_Bindings.Count - 1);
        }

        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            string compositeName = composite;
            int paren = compositeName.IndexOf('(');
            if (paren >= 0) compositeName = compositeName.Substring(0, paren);
            m_Bindings.Add(new InputBinding(composite, name, null, processors, interactions, compositeName) { isComposite = true });
            return new CompositeSyntax(this, m_Bindings.Count - 1);
        }

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        // Engine reset: every action ends disabled, without callbacks into the torn-down scene.
        internal static void ResetAll()
        {
            foreach (var a in s_Enabled)
            {
                a.enabled = false;
                a.phase = InputActionPhase.Disabled;
                a.m_Value = null; a.m_Magnitude = 0f; a.m_Pressed = false; a.activeControl = null;
            }
            s_Enabled.Clear();
        }

        internal static void UpdateAll()
        {
            foreach (var a in s_Enabled.ToArray())
                if (a.enabled) a.UpdateState();
        }

        void UpdateState()
        {
            object value;
            float mag;
            InputControl control = null;
            if (InputDriver.TryGetOverride(this, out var values))
            {
                value = values.Length switch
                {
                    0 => (object)1f,
                    1 => values[0],
                    2 => new Vector2(values[0], values[1]),
                    _ => new Vector3(values[0], values[1], values[2]),
                };
                mag = InputValueConvert.Magnitude(value);
            }
            else
            {
                ReadBindings(out value, out mag, out control);
            }

            bool changed = !Equals(value, m_Value);
            m_Value = value;
            m_Magnitude = mag;
            activeControl = mag > 0f ? control : null;

            float press = InputSystem.defaultButtonPressPoint;
            bool wasPressed = m_Pressed;
            m_Pressed = wasPressed ? mag >= press * InputSystem.buttonReleaseThreshold : mag >= press;
            if (m_Pressed && !wasPressed) m_PressedUpdate = InputSystem.updateCount;

            switch (type)
            {
                // Unity performs a PassThrough action for each change on any bound control, with
                // no conflict resolution. This stub uses only the strongest binding's value from
                // ReadBindings, and fires performed only when that value differs from the previous
                // update.
                case InputActionType.PassThrough:
                    if (changed) { Fire(InputActionPhase.Performed, control); phase = InputActionPhase.Performed; }
                    break;
                case InputActionType.Button:
                    if (phase == InputActionPhase.Waiting)
                    {
                        if (mag > 0f) { m_StartTime = Now; Fire(InputActionPhase.Started, control); }
                        if (m_Pressed) Fire(InputActionPhase.Performed, control);
                    }
                    else if (phase == InputActionPhase.Started)
                    {
                        if (m_Pressed) Fire(InputActionPhase.Performed, control);
                        else if (mag <= 0f) { Fire(InputActionPhase.Canceled, control); phase = InputActionPhase.Waiting; }
                    }
                    else if (phase == InputActionPhase.Performed && !m_Pressed)
                    {
                        Fire(InputActionPhase.Canceled, control);
                        phase = InputActionPhase.Waiting;
                    }
                    break;
                default:
                    if (phase == InputActionPhase.Waiting)
                    {
                        if (mag > 0f)
                        {
                            m_StartTime = Now;
                            Fire(InputActionPhase.Started, control);
                            Fire(InputActionPhase.Performed, control);
                            phase = InputActionPhase.Started;
                        }
                    }
                    else if (mag <= 0f)
                    {
                        Fire(InputActionPhase.Canceled, control);
                        phase = InputActionPhase.Waiting;
                    }
                    else if (changed)
                    {
                        Fire(InputActionPhase.Performed, control);
                        phase = InputActionPhase.Started;
                    }
                    break;
            }
        }

        static double Now => Time.realtimeSinceStartupAsDouble;

        void Fire(InputActionPhase newPhase, InputControl control)
        {
            phase = newPhase;
            var ctx = new CallbackContext(this, newPhase, control, m_Value, Now, m_StartTime);
            Action<CallbackContext> handler = newPhase switch
            {
                InputActionPhase.Started => started,
                InputActionPhase.Performed => performed,
                _ => canceled,
            };
            handler?.Invoke(ctx);
            actionMap?.RaiseActionTriggered(ctx);
        }

        // The strongest of the bound controls (or composites) drives the action, as Unity's
        // conflict resolution does.
        void ReadBindings(out object value, out float magnitude, out InputControl control)
        {
            value = null; magnitude = 0f; control = null;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                var b = m_Bindings[i];
                if (b.isPartOfComposite) continue;
                object v;
                float m;
                InputControl c;
                if (b.isComposite)
                {
                    int first = i + 1, end = first;
                    while (end < m_Bindings.Count && m_Bindings[end].isPartOfComposite) end++;
                    EvaluateComposite(b, first, end, out v, out c);
                }
                else
                {
                    v = null; c = null;
                    float best = -1f;
                    foreach (var ctrl in InputSystem.ResolvePath(b.effectivePath))
                    {
                        float cm = ctrl.EvaluateMagnitude();
                        if (cm > best) { best = cm; v = ctrl.ReadValueAsObject(); c = ctrl; }
                    }
                    if (c == null) continue;
                }
                v = ApplyProcessors(ApplyProcessors(v, b.processors), processors);
                m = InputValueConvert.Magnitude(v);
                if (control == null || m > magnitude)
                {
                    value = v; magnitude = m; control = c;
                }
            }
            if (magnitude <= 0f) control = null;
        }

        void EvaluateComposite(InputBinding composite, int first, int end, out object value, out InputControl control)
        {
            var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            control = null;
            float strongest = 0f;
            for (int i = first; i < end; i++)
            {
                var part = m_Bindings[i];
                float best = 0f;
                foreach (var ctrl in InputSystem.ResolvePath(part.effectivePath))
                {
                    float f = InputValueConvert.ToFloat(ApplyProcessors(ctrl.ReadValueAsObject(), part.processors));
                    if (Mathf.Abs(f) > Mathf.Abs(best)) best = f;
                    if (Mathf.Abs(f) > strongest) { strongest = Mathf.Abs(f); control = ctrl; }
                }
                string key = part.name ?? "";
                parts[key] = parts.TryGetValue(key, out var prev) && Mathf.Abs(prev) > Mathf.Abs(best) ? prev : best;
            }
            float P(string n) => parts.TryGetValue(n, out var f) ? f : 0f;
            string kind = composite.path ?? "";
            if (kind.IndexOf('(') >= 0) kind = kind.Substring(0, kind.IndexOf('('));
            kind = kind.Trim().ToLowerInvariant();
            string mode = ParameterOf(composite.path, "mode");
            switch (kind)
            {
                // The minValue, maxValue and whichSideWins parameters of Unity's axis composite
                // are ignored here. The result is always positive minus negative: both parts fully
                // pressed give 1 - 1 = 0.
                case "1daxis":
                case "axis":
                    value = P("positive") - P("negative");
                    break;
                // The result here is always a float, while Unity's one-modifier composites pass on
                // the bound part's value in its own type, such as a Vector2.
                case "buttonwithonemodifier":
                case "onemodifier":
                    value = P("modifier") >= InputSystem.defaultButtonPressPoint ? P("button") + P("binding") : 0f;
                    break;
                // Any other composite name lands in this branch and is read as up, down, left and
                // right parts, so Unity's TwoModifiers and 3DVector kinds yield a Vector2 built
                // from parts they do not have.
                default: // 2DVector / Dpad
                    bool analog = mode == "2" || string.Equals(mode, "analog", StringComparison.OrdinalIgnoreCase);
                    bool digital = mode == "1" || string.Equals(mode, "digital", StringComparison.OrdinalIgnoreCase);
                    float Part(string n) => analog ? P(n) : (P(n) >= InputSystem.defaultButtonPressPoint ? 1f : 0f);
                    var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
                    if (!analog && !digital && v.sqrMagnitude > 0f) v = v.normalized;
                    value = v;
                    break;
            }
        }

        static string ParameterOf(string spec, string parameter)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            int open = spec.IndexOf('('), close = spec.LastIndexOf(')');
            if (open < 0 || close < open) return null;
            foreach (var kv in spec.Substring(open + 1, close - open - 1).Split(','))
            {
                var pair = kv.Split('=');
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), parameter, StringComparison.OrdinalIgnoreCase))
                    return pair[1].Trim();
            }
            return null;
        }

        // The processors a binding or action lists, e.g. "invertVector2(invertX=false),scale(factor=2)".
        static object ApplyProcessors(object value, string list)
        {
            if (string.IsNullOrEmpty(list) || value == null) return value;
            int depth = 0, start = 0;
            var items = new List<string>();
            for (int i = 0; i <= list.Length; i++)
            {
                if (i == list.Length || (list[i] == ',' && depth == 0))
                {
                    var item = list.Substring(start, i - start).Trim();
                    if (item.Length > 0) items.Add(item);
                    start = i + 1;
                }
                else if (list[i] == '(') depth++;
                else if (list[i] == ')') depth--;
            }
            foreach (var item in items)
            {
                int paren = item.IndexOf('(');
                string proc = (paren < 0 ? item : item.Substring(0, paren)).Trim().ToLowerInvariant();
                float F(string p, float def)
                {
                    var s = ParameterOf(item, p);
                    return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;
                }
                bool B(string p, bool def)
                {
                    var s = ParameterOf(item, p);
                    return s != null ? string.Equals(s, "true", StringComparison.OrdinalIgnoreCase) || s == "1" : def;
                }
                // Processors not named in this switch leave the value unchanged here, whereas
                // Unity applies them. Examples are stickDeadzone, axisDeadzone and normalize.
                switch (proc)
                {
                    case "invert":
                        value = -InputValueConvert.ToFloat(value);
                        break;
                    case "scale":
                        value = InputValueConvert.ToFloat(value) * F("factor", 1f);
                        break;
                    case "clamp":
                        value = Mathf.Clamp(InputValueConvert.ToFloat(value), F("min", 0f), F("max", 0f));
                        break;
                    case "invertvector2":
                    {
                        var v = InputValueConvert.ToVector2(value);
                        value = new Vector2(B("invertX", true) ? -v.x : v.x, B("invertY", true) ? -v.y : v.y);
                        break;
                    }
                    case "scalevector2":
                    {
                        var v = InputValueConvert.ToVector2(value);
                        value = new Vector2(v.x * F("x", 1f), v.y * F("y", 1f));
                        break;
                    }
                    case "normalizevector2":
                        value = InputValueConvert.ToVector2(value).normalized;
                        break;
                }
            }
            return value;
        }

        public partial struct CallbackContext
        {
            readonly object m_Value;

            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control, object value, double time, double startTime)
            {
                this.action = action; this.phase = phase; this.control = control; m_Value = value;
                this.time = time; this.startTime = startTime;
            }

            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public InputControl control { get; }
            public double time { get; }
            public double startTime { get; }
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct => InputValueConvert.To<TValue>(m_Value);
            public object ReadValueAsObject() => m_Value;

            public override string ToString() => $"{{ action={action} phase={phase} value={m_Value} }}";
        }

        public partial struct BindingSyntax
        {
            /// <summary>
            /// The action and index are dropped here, unlike Unity's BindingSyntax, which keeps
            /// them so later calls can edit the binding just added.
            /// </summary>
            internal BindingSyntax(InputAction action, int index) { }
        }

        public partial struct CompositeSyntax
        {
            readonly InputAction m_Action;
            readonly int m_Index;
            internal CompositeSyntax(InputAction action, int index) { m_Action = action; m_Index = index; }

            // Adds a part ("up", "negative", ...) of the composite.
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                int insertAt = m_Index + 1;
                while (insertAt < m_Action.m_Bindings.Count && m_Action.m_Bindings[insertAt].isPartOfComposite) insertAt++;
                m_Action.m_Bindings.Insert(insertAt, new InputBinding(binding, m_Action.name, groups, processors, null, name) { isPartOfComposite = true });
                return this;
            }
        }
    }
}
