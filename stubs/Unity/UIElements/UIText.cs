// Stand-in for UnityEngine.UIElements (UI Toolkit): the text device's view of the UI — a dump of what is shown
// (names, texts, field values, indented), and clicking/typing on a shown element by name with the pointer,
// click and key events a player's touch or keyboard would send.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public static partial class UIText
    {
        /// <summary>The roots of the live panels, back to front.</summary>
        public static IReadOnlyList<VisualElement> Roots => Panel.Ordered().Select(p => p.visualTree).ToList();

        /// <summary>What the element's generateVisualContent painted at its last repaint: the vertices of its meshes
        /// (element-local positions and tints), in the order written; empty when it has not painted.</summary>
        public static IReadOnlyList<Vertex> Painted(VisualElement e)
            => e?.LastPaint == null ? Array.Empty<Vertex>() : e.LastPaint.Meshes.SelectMany(m => m.Vertices).ToArray();

        /// <summary>What the element's painter2D recorded at its last repaint (path and stroke/fill operations, in order).</summary>
        public static IReadOnlyList<string> PaintOps(VisualElement e)
            => e?.LastPaint == null ? Array.Empty<string>() : e.LastPaint.painter2D.Ops.ToArray();

        /// <summary>Every live panel's dump, back to front.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var r in Roots)
            {
                string body = Dump(r);
                if (body.Length == 0) continue;
                sb.Append("== ").Append(r.name).Append(" ==\n").Append(body);
            }
            return sb.ToString();
        }

        /// <summary>The shown elements under root (display, visibility and opacity as resolved), with names and texts, indented.</summary>
        public static string Dump(VisualElement root)
        {
            var sb = new StringBuilder();
            if (root != null && Shown(root)) Write(root, 0, sb);
            return sb.ToString();
        }

        static bool Shown(VisualElement e) => e.panel == null ? SelfShown(e) : e.IsShownInHierarchy();
        static bool SelfShown(VisualElement e)
        {
            var rs = e.resolvedStyle;
            return rs.display != DisplayStyle.None && rs.opacity > 0f;
        }

        static void Write(VisualElement e, int depth, StringBuilder sb)
        {
            if (!SelfShown(e)) return;
            string line = Describe(e);
            bool visible = e.resolvedStyle.visibility == Visibility.Visible;
            if (e.panel != null && e.panel.visualTree == e) line = null;
            if (line != null && visible) sb.Append(' ', depth * 2).Append(line).Append('\n');
            int next = line != null && visible ? depth + 1 : depth;
            if (IsField(e)) return;
            for (int i = 0; i < e.hierarchy.childCount; i++) Write(e.hierarchy[i], next, sb);
        }

        static bool IsField(VisualElement e) => e.GetType().GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INotifyValueChanged<>)) && !(e is TextElement);

        static readonly Regex s_tags = new Regex("<[^>]*>");
        static string Plain(TextElement t) => t.enableRichText ? s_tags.Replace(t.text ?? "", "") : t.text ?? "";
        static string Quote(string s) => "\"" + s.Replace("\n", "\\n") + "\"";

        static string Describe(VisualElement e)
        {
            string name = string.IsNullOrEmpty(e.name) || e.name.StartsWith("unity-") ? null : e.name;
            string disabled = e.enabledInHierarchy ? "" : " (disabled)";
            switch (e)
            {
                case TextField tf:
                {
                    string shown = tf.isPasswordField ? new string(tf.maskChar, tf.text.Length) : tf.text;
                    string ph = tf.text.Length == 0 && !string.IsNullOrEmpty(tf.placeholder) ? " (" + tf.placeholder + ")" : "";
                    return $"{name ?? "TextField"} [text field]{Label(tf.label)} {Quote(shown)}{ph}{disabled}";
                }
                case Toggle tg:
                    return $"{name ?? "Toggle"} [{(tg.value ? "x" : " ")}]{(string.IsNullOrEmpty(tg.label) ? "" : " " + tg.label)}{(string.IsNullOrEmpty(tg.text) ? "" : " " + Quote(tg.text))}{disabled}";
                case Slider sl:
                    return $"{name ?? "Slider"} [slider]{Label(sl.label)} = {sl.value.ToString("0.###", CultureInfo.InvariantCulture)} ({sl.lowValue.ToString(CultureInfo.InvariantCulture)}..{sl.highValue.ToString(CultureInfo.InvariantCulture)}){disabled}";
                case SliderInt si:
                    return $"{name ?? "SliderInt"} [slider]{Label(si.label)} = {si.value} ({si.lowValue}..{si.highValue}){disabled}";
                case Button b:
                {
                    string text = Plain(b);
                    return $"{name ?? "Button"} [button]{(text.Length > 0 ? " " + Quote(text) : "")}{disabled}";
                }
                case TextElement t:
                {
                    string text = Plain(t);
                    if (name == null && text.Length == 0) return null;
                    if (t.hierarchy.parent != null && t.hierarchy.parent.name == "unity-text-input") return null;
                    return (name != null ? name + " " : "") + Quote(text);
                }
            }
            if (IsField(e)) return $"{name ?? e.GetType().Name} = {ValueOf(e)}{disabled}";
            if (name == null) return null;
            return e is ScrollView || e.GetType().Namespace != "UnityEngine.UIElements" && e.GetType() != typeof(VisualElement)
                ? $"{name} [{e.GetType().Name}]{disabled}" : name + disabled;
        }

        static string Label(string label) => string.IsNullOrEmpty(label) ? "" : " " + label + ":";
        static object ValueOf(VisualElement e) => e.GetType().GetProperty("value")?.GetValue(e);

        /// <summary>The first element called name under root that is shown (else the first one at all).</summary>
        public static VisualElement Find(VisualElement root, string name)
        {
            if (root == null) return null;
            var all = root.Query<VisualElement>(name).ToList();
            return all.FirstOrDefault(Shown) ?? all.FirstOrDefault();
        }

        static VisualElement FindShown(string name)
        {
            foreach (var r in Roots.Reverse())
            {
                // One that takes the pointer before one that lets it through (a HUD read-out under a popup's button);
                // of those, the one drawn last, on top (a popup's button over a screen's element of the same name).
                var shown = r.Query<VisualElement>(name).ToList().Where(Shown).ToList();
                var e = shown.LastOrDefault(x => x.pickingMode == PickingMode.Position) ?? shown.LastOrDefault();
                if (e != null) return e;
            }
            return null;
        }

        /// <summary>Clicks the shown element called name on the front-most panel that has one.</summary>
        public static bool Click(string name) { var e = FindShown(name); return e != null && Click(e); }

        /// <summary>
        /// Clicks the shown element called name under root: a pointer press and release on it, then a ClickEvent,
        /// as a tap does. False when there is no such shown element or it is disabled.
        /// </summary>
        public static bool Click(VisualElement root, string name)
        {
            var e = Find(root, name);
            return e != null && Shown(e) && Click(e);
        }

        /// <summary>Taps the element itself (or its nearest pickable ancestor).</summary>
        public static bool Click(VisualElement element)
        {
            var target = element;
            while (target != null && target.pickingMode == PickingMode.Ignore) target = target.hierarchy.parent;
            target ??= element;
            if (target.panel == null) return false;
            bool enabled = element.enabledInHierarchy;   // as it was when tapped: the click may disable it
            var wb = target.worldBound;
            var pos = new Vector3(wb.center.x, wb.center.y, 0);
            int id = PointerId.mousePointerId;
            target.SendEvent(new PointerDownEvent { target = target, pointerId = id, button = 0, pressedButtons = 1, position = pos, clickCount = 1 });
            target.SendEvent(new PointerUpEvent { target = target, pointerId = id, button = 0, pressedButtons = 0, position = pos, clickCount = 1 });
            target.SendEvent(new ClickEvent { target = target, pointerId = id, button = 0, position = pos, clickCount = 1 });
            return enabled;
        }

        /// <summary>Types into the shown field called name on the front-most panel that has one.</summary>
        public static bool Type(string name, string text) { var e = FindShown(name); return e != null && Type(e, text); }

        /// <summary>
        /// Types text into the shown field called name under root: a TextField gets focus and the text as typed
        /// (maxLength applies; a delayed field commits); a Toggle/Slider/other field takes the text as its value.
        /// </summary>
        public static bool Type(VisualElement root, string name, string text)
        {
            var e = Find(root, name);
            return e != null && Shown(e) && Type(e, text);
        }

        public static bool Type(VisualElement element, string text)
        {
            if (element == null || !element.enabledInHierarchy) return false;
            text ??= "";
            if (element is TextField tf)
            {
                if (tf.isReadOnly) return false;
                tf.Focus();
                tf.TypeText(text);
                if (tf.isDelayed) tf.CommitText();
                return true;
            }
            var prop = element.GetType().GetProperty("value");
            if (prop == null || !prop.CanWrite || !IsField(element)) return false;
            string t = text.Trim();
            if (prop.PropertyType == typeof(bool))
            {
                string l = t.ToLowerInvariant();
                if (l == "on" || l == "1" || l == "yes") t = "true";
                if (l == "off" || l == "0" || l == "no") t = "false";
            }
            if (!UxmlLoader.TryConvert(t, prop.PropertyType, out var v)) return false;
            prop.SetValue(element, v);
            return true;
        }
    }
}
