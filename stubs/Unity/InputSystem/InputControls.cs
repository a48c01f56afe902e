// Stand-in for UnityEngine.InputSystem controls (InputControl, AxisControl, ButtonControl, KeyControl,
// Vector2Control, StickControl): each leaf holds a float written by queued state events; edges compare
// with the value at the start of the current input update.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract partial class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputControl parent { get; internal set; }
        public InputDevice device => this as InputDevice ?? parent?.device;
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal T Add<T>(T child, string childName) where T : InputControl
        {
            child.name = childName;
            child.displayName = childName;
            child.parent = this;
            children.Add(child);
            return child;
        }

        public abstract object ReadValueAsObject();
        public virtual float EvaluateMagnitude() => 0f;
        public bool IsPressed() => EvaluateMagnitude() >= InputSystem.defaultButtonPressPoint;

        // Writes a value (float, bool, int, double, Vector2, Vector3 or float[]) into this control's leaves.
        internal abstract void WriteValue(object value);

        internal InputControl FindChild(string childName)
        {
            foreach (var c in children)
                if (string.Equals(c.name, childName, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        internal IEnumerable<InputControl> Leaves()
        {
            if (this is AxisControl) yield return this;
            foreach (var c in children)
                foreach (var l in c.Leaves()) yield return l;
        }

        public override string ToString() => path;
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    internal static class InputValueConvert
    {
        internal static float ToFloat(object v)
        {
            switch (v)
            {
                case null: return 0f;
                case float f: return f;
                case double d: return (float)d;
                case int i: return i;
                case bool b: return b ? 1f : 0f;
                case Vector2 v2: return v2.magnitude;
                case Vector3 v3: return v3.magnitude;
                case float[] a: return a.Length > 0 ? a[0] : 0f;
            }
            return Convert.ToSingle(v);
        }

        internal static Vector2 ToVector2(object v)
        {
            switch (v)
            {
                case Vector2 v2: return v2;
                case Vector3 v3: return new Vector2(v3.x, v3.y);
                case float[] a: return new Vector2(a.Length > 0 ? a[0] : 0f, a.Length > 1 ? a[1] : 0f);
            }
            return new Vector2(ToFloat(v), 0f);
        }

        internal static Vector3 ToVector3(object v)
        {
            switch (v)
            {
                case Vector3 v3: return v3;
                case Vector2 v2: return new Vector3(v2.x, v2.y, 0f);
                case float[] a: return new Vector3(a.Length > 0 ? a[0] : 0f, a.Length > 1 ? a[1] : 0f, a.Length > 2 ? a[2] : 0f);
            }
            return new Vector3(ToFloat(v), 0f, 0f);
        }

        internal static float Magnitude(object v)
        {
            switch (v)
            {
                case null: return 0f;
                case Vector2 v2: return v2.magnitude;
                case Vector3 v3: return v3.magnitude;
                case bool b: return b ? 1f : 0f;
                case float[] a:
                    float s = 0f;
                    foreach (var x in a) s += x * x;
                    return Mathf.Sqrt(s);
            }
            return Mathf.Abs(ToFloat(v));
        }

        internal static TValue To<TValue>(object v)
        {
            var t = typeof(TValue);
            if (v is TValue same) return same;
            if (t == typeof(float)) return (TValue)(object)ToFloat(v);
            if (t == typeof(Vector2)) return (TValue)(object)ToVector2(v);
            if (t == typeof(Vector3)) return (TValue)(object)ToVector3(v);
            if (t == typeof(bool)) return (TValue)(object)(Magnitude(v) >= InputSystem.defaultButtonPressPoint);
            if (t == typeof(int)) return (TValue)(object)Mathf.RoundToInt(ToFloat(v));
            if (t == typeof(double)) return (TValue)(object)(double)ToFloat(v);
            return default;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class AxisControl : InputControl<float>
    {
        internal float m_Value, m_Previous;
        // Deltas (mouse delta, scroll) return to zero at the start of every input update.
        internal bool resetsEachUpdate;

        /// <summary>
        /// Returns the raw stored float. Unity's axis controls can apply clamp, normalize, scale
        /// and invert parameters, and none of these run in this stub.
        /// </summary>
        public override float ReadValue() => m_Value;
        public override float EvaluateMagnitude() => Mathf.Abs(m_Value);
        internal override void WriteValue(object value) => m_Value = InputValueConvert.ToFloat(value);
    }

    public partial class ButtonControl : AxisControl
    {
        /// <summary>
        /// Every button in this stub uses the fixed press point. Unity lets each ButtonControl
        /// override it with its own pressPoint.
        /// </summary>
        public bool isPressed => m_Value >= InputSystem.defaultButtonPressPoint;
        public bool wasPressedThisFrame => isPressed && !(m_Previous >= InputSystem.defaultButtonPressPoint);
    }

    public partial class KeyControl : ButtonControl
    {
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control()
        {
            x = Add(new AxisControl(), "x");
            y = Add(new AxisControl(), "y");
        }

        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
        public override float EvaluateMagnitude() => ReadValue().magnitude;

        internal override void WriteValue(object value)
        {
            var v = InputValueConvert.ToVector2(value);
            x.m_Value = v.x;
            y.m_Value = v.y;
        }

        internal virtual void Sync() { }

        internal bool resetsEachUpdate
        {
            set { x.resetsEachUpdate = value; y.resetsEachUpdate = value; }
        }
    }

    public partial class StickControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public StickControl()
        {
            up = Add(new ButtonControl(), "up");
            down = Add(new ButtonControl(), "down");
            left = Add(new ButtonControl(), "left");
            right = Add(new ButtonControl(), "right");
        }

        // The direction buttons follow the stick's axes.
        internal override void Sync()
        {
            up.m_Value = Mathf.Clamp01(y.m_Value);
            down.m_Value = Mathf.Clamp01(-y.m_Value);
            right.m_Value = Mathf.Clamp01(x.m_Value);
            left.m_Value = Mathf.Clamp01(-x.m_Value);
        }
    }
}
