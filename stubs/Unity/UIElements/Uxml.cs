// Stand-in for UnityEngine.UIElements (UI Toolkit): VisualTreeAsset read from UXML files (Assets/UI/<Name>.uxml)
// with System.Xml — elements by type name (the UI Toolkit controls and any [UxmlElement] class in the loaded
// assemblies), name/class/style attributes, other attributes set on the matching properties (kebab-case, as
// Unity maps them), <Style src>, <Template>/<Instance> with <AttributeOverrides>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class UxmlElementAttribute : Attribute
    {
        public readonly string name;
        /// <summary>
        /// Only this parameterless constructor exists here, so name is never set and stays null,
        /// which leaves the alias table that Scan builds always empty. Unity also has a constructor
        /// taking the UXML name, and that name then selects the element type in UXML.
        /// </summary>
        public UxmlElementAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed partial class UxmlAttributeAttribute : Attribute
    {
        public string name { get; set; }
        public string[] obsoleteNames { get; set; }
        /// <summary>
        /// Only a parameterless constructor exists here, so name and obsoleteNames can be given
        /// only as named settings. Unity also has constructors that take them as arguments.
        /// </summary>
        public UxmlAttributeAttribute() { }
    }

    public partial class VisualTreeAsset : ScriptableObject
    {
        internal XElement Document;
        internal string SourcePath;
        static readonly Dictionary<string, VisualTreeAsset> s_loaded = new Dictionary<string, VisualTreeAsset>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads a UXML file (cached by full path): "Assets/UI/Home.uxml", a path relative to the project folder,
        /// an absolute path, or a bare view name ("Home" → Assets/UI/Home.uxml). Null (with a warning) when missing.
        /// </summary>
        public static VisualTreeAsset Load(string path)
        {
            string full = UxmlLoader.ResolvePath(path, null);
            if (full == null || !File.Exists(full)) { Debug.LogWarning("VisualTreeAsset: no UXML file " + path); return null; }
            if (s_loaded.TryGetValue(full, out var a) && a != null) return a;
            a = Parse(File.ReadAllText(full), Path.GetFileNameWithoutExtension(full), Path.GetDirectoryName(full));
            a.SourcePath = full;
            s_loaded[full] = a;
            return a;
        }

        /// <summary>Builds an asset from UXML text; relative Style/Template paths are taken from baseDirectory.</summary>
        public static VisualTreeAsset Parse(string uxml, string name = null, string baseDirectory = null)
        {
            var a = CreateInstance<VisualTreeAsset>();
            a.name = name ?? "";
            a.Document = XElement.Parse(uxml);
            a.SourcePath = baseDirectory != null ? Path.Combine(baseDirectory, (name ?? "inline") + ".uxml") : null;
            return a;
        }

        public TemplateContainer Instantiate()
        {
            var tc = new TemplateContainer(name);
            CloneTree(tc);
            return tc;
        }
        public TemplateContainer CloneTree() => Instantiate();
        public void CloneTree(VisualElement target) => CloneTree(target, out _, out _);
        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            firstElementIndex = target.childCount;
            elementAddedCount = 0;
            if (Document == null) return;
            var templates = UxmlLoader.Templates(Document, this);
            foreach (var x in Document.Elements())
            {
                string local = x.Name.LocalName;
                if (local == "Style") { var s = UxmlLoader.LoadStyle(x, this); if (s != null) target.styleSheets.Add(s); continue; }
                if (local == "Template") continue;
                var e = UxmlLoader.Create(x, this, templates);
                if (e == null) continue;
                target.Add(e);
                elementAddedCount++;
            }
        }
    }

    internal static partial class UxmlLoader
    {
        static Dictionary<string, Type> s_byFullName, s_bySimpleName, s_byAlias;
        static int s_assemblyCount;

        // The folder Assets/ sits in.
        internal static string ProjectRoot
        {
            get
            {
                try { var d = Application.dataPath; if (!string.IsNullOrEmpty(d)) return Path.GetDirectoryName(Path.GetFullPath(d)); }
                catch (Exception) { }
                return Directory.GetCurrentDirectory();
            }
        }

        internal static string ResolvePath(string path, string baseDirectory)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string p = path.Trim();
            if (p.StartsWith("project://database/")) p = p.Substring("project://database/".Length);
            int q = p.IndexOf('?'); if (q >= 0) p = p.Substring(0, q);
            p = Uri.UnescapeDataString(p).Replace('\\', '/');
            var tries = new List<string>();
            if (Path.IsPathRooted(p) && !p.StartsWith("/Assets/")) tries.Add(p);
            string rel = p.TrimStart('/');
            if (rel.StartsWith("Assets/")) tries.Add(Path.Combine(ProjectRoot, rel));
            if (baseDirectory != null) tries.Add(Path.Combine(baseDirectory, rel));
            tries.Add(Path.Combine(ProjectRoot, rel));
            tries.Add(Path.Combine(ProjectRoot, "Assets", "UI", rel));
            if (!Path.HasExtension(rel)) tries.Add(Path.Combine(ProjectRoot, "Assets", "UI", rel + ".uxml"));
            foreach (var t in tries) if (File.Exists(t)) return Path.GetFullPath(t);
            return tries.Count > 0 ? Path.GetFullPath(tries[0]) : null;
        }

        static string BaseDir(VisualTreeAsset a) => a.SourcePath != null ? Path.GetDirectoryName(a.SourcePath) : null;

        internal static StyleSheet LoadStyle(XElement x, VisualTreeAsset owner)
        {
            string src = (string)x.Attribute("src") ?? (string)x.Attribute("path");
            if (string.IsNullOrEmpty(src)) return null;
            string full = ResolvePath(src, BaseDir(owner));
            return full != null ? StyleSheet.Load(full) : null;
        }

        internal static Dictionary<string, VisualTreeAsset> Templates(XElement doc, VisualTreeAsset owner)
        {
            var map = new Dictionary<string, VisualTreeAsset>();
            foreach (var t in doc.Elements().Where(e => e.Name.LocalName == "Template"))
            {
                string alias = (string)t.Attribute("name");
                string src = (string)t.Attribute("src") ?? (string)t.Attribute("path");
                if (alias == null || src == null) continue;
                var a = VisualTreeAsset.Load(ResolvePath(src, BaseDir(owner)));
                if (a != null) map[alias] = a;
            }
            return map;
        }

        internal static VisualElement Create(XElement x, VisualTreeAsset owner, Dictionary<string, VisualTreeAsset> templates)
        {
            string local = x.Name.LocalName;
            VisualElement e;
            if (local == "Instance")
            {
                string alias = (string)x.Attribute("template");
                if (alias == null || !templates.TryGetValue(alias, out var tpl))
                {
                    Debug.LogWarning($"UXML {owner.name}: no template '{alias}'.");
                    return null;
                }
                var tc = new TemplateContainer(alias);
                tpl.CloneTree(tc);
                foreach (var ov in x.Elements().Where(c => c.Name.LocalName == "AttributeOverrides"))
                {
                    string target = (string)ov.Attribute("element-name");
                    var hit = target == null ? null : tc.Query<VisualElement>(target).First();
                    if (hit != null) ApplyAttributes(hit, ov, skip: "element-name");
                }
                e = tc;
            }
            else
            {
                var type = FindType(local, x.Name.NamespaceName);
                if (type == null)
                {
                    Debug.LogWarning($"UXML {owner.name}: unknown element type '{local}', made a VisualElement.");
                    type = typeof(VisualElement);
                }
                e = (VisualElement)Activator.CreateInstance(type);
            }
            ApplyAttributes(e, x, skip: "template");
            VisualElement contentTarget = null;
            foreach (var c in x.Elements())
            {
                string cl = c.Name.LocalName;
                if (cl == "AttributeOverrides" || cl == "Template") continue;
                if (cl == "Style") { var s = LoadStyle(c, owner); if (s != null) e.styleSheets.Add(s); continue; }
                var child = Create(c, owner, templates);
                if (child == null) continue;
                e.Add(child);
                if (c.Attribute("content-container") != null) contentTarget = child;
            }
            if (contentTarget != null && e is TemplateContainer t2) t2._contentContainer = contentTarget;
            return e;
        }

        // ---- types ------------------------------------------------------------------------------------
        static Type FindType(string local, string ns)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                if (s_byFullName == null || asms.Length != s_assemblyCount) Scan(asms);
                if (!string.IsNullOrEmpty(ns) && s_byFullName.TryGetValue(ns + "." + local, out var t)) return t;
                if (s_byAlias.TryGetValue(local, out t)) return t;
                if (s_byFullName.TryGetValue(local, out t)) return t;
                if (s_bySimpleName.TryGetValue(local, out t)) return t;
                s_byFullName = null;
            }
            return null;
        }

        static void Scan(Assembly[] asms)
        {
            s_assemblyCount = asms.Length;
            s_byFullName = new Dictionary<string, Type>();
            s_bySimpleName = new Dictionary<string, Type>();
            s_byAlias = new Dictionary<string, Type>();
            foreach (var asm in asms)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var t in types)
                {
                    if (t.IsAbstract || t.IsGenericTypeDefinition || !typeof(VisualElement).IsAssignableFrom(t)) continue;
                    if (t.GetConstructor(Type.EmptyTypes) == null) continue;
                    s_byFullName[t.FullName.Replace('+', '.')] = t;
                    // The engine's own controls win a bare name; otherwise the first one seen.
                    if (!s_bySimpleName.ContainsKey(t.Name) || t.Namespace == "UnityEngine.UIElements") s_bySimpleName[t.Name] = t;
                    var ux = t.GetCustomAttribute<UxmlElementAttribute>();
                    if (ux != null && !string.IsNullOrEmpty(ux.name)) s_byAlias[ux.name] = t;
                }
            }
        }

        // ---- attributes -------------------------------------------------------------------------------
        internal static void ApplyAttributes(VisualElement e, XElement x, string skip)
        {
            var attrs = x.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.LocalName != skip && a.Name.Namespace == XNamespace.None).ToList();
            // Range limits before the value, so the value is not clamped to the old range.
            attrs.Sort((a, b) => (a.Name.LocalName == "value" ? 1 : 0).CompareTo(b.Name.LocalName == "value" ? 1 : 0));
            foreach (var a in attrs) Apply(e, a.Name.LocalName, a.Value);
        }

        internal static void Apply(VisualElement e, string attr, string value)
        {
            switch (attr)
            {
                case "name": e.name = value; return;
                case "class":
                    foreach (var c in value.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    return;
                case "style": ApplyInlineStyle(e, value); return;
                case "enabled": if (bool.TryParse(value, out var en)) e.SetEnabled(en); return;
                case "password": if (e is TextField pf && bool.TryParse(value, out var pw)) pf.isPasswordField = pw; return;
                case "readonly": if (e is TextField rf && bool.TryParse(value, out var ro)) rf.isReadOnly = ro; return;
                case "placeholder-text": if (e is TextField tf) tf.placeholder = value; return;
                case "content-container": case "binding-path" when !(e is BindableElement): return;
            }
            var member = FindMember(e.GetType(), attr);
            if (member == null) return;
            Type mt = member is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)member).FieldType;
            if (!TryConvert(value, mt, out var v)) { Debug.LogWarning($"UXML: cannot read '{value}' as {mt.Name} for {attr} on {e.GetType().Name}."); return; }
            try
            {
                if (member is PropertyInfo p) p.SetValue(e, v); else ((FieldInfo)member).SetValue(e, v);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static void ApplyInlineStyle(VisualElement e, string text)
        {
            foreach (var decl in text.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon <= 0) continue;
                string prop = decl.Substring(0, colon).Trim().ToLowerInvariant();
                string val = decl.Substring(colon + 1).Trim();
                if (prop.StartsWith("--")) { (e._inlineCustom ??= new Dictionary<string, string>())[prop] = val; StyleSheet.Touch(e); continue; }
                e.Inline.SetFromUss(prop, val);
            }
        }

        static readonly Dictionary<(Type, string), MemberInfo> s_members = new Dictionary<(Type, string), MemberInfo>();

        static MemberInfo FindMember(Type type, string attr)
        {
            if (s_members.TryGetValue((type, attr), out var m)) return m;
            string loose = attr.Replace("-", "");
            MemberInfo exact = null, relaxed = null;
            for (var t = type; t != null && t != typeof(object) && exact == null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (var mi in t.GetMembers(flags))
                {
                    var uxa = mi.GetCustomAttribute<UxmlAttributeAttribute>();
                    bool marked = uxa != null;
                    if (mi is PropertyInfo p)
                    {
                        if (p.GetIndexParameters().Length > 0 || p.SetMethod == null) continue;
                        if (!marked && !p.SetMethod.IsPublic) continue;
                    }
                    else if (mi is FieldInfo f) { if (!marked || f.IsInitOnly) continue; }
                    else continue;
                    string kebab = !string.IsNullOrEmpty(uxa?.name) ? uxa.name : Kebab(mi.Name);
                    if (kebab == attr || (uxa?.obsoleteNames?.Contains(attr) ?? false)) { exact = mi; break; }
                    if (relaxed == null && string.Equals(kebab.Replace("-", ""), loose, StringComparison.OrdinalIgnoreCase)) relaxed = mi;
                }
            }
            m = exact ?? relaxed;
            s_members[(type, attr)] = m;
            return m;
        }

        // "StartAngle" → "start-angle", "m_LowValue" → "low-value", "isPasswordField" → "is-password-field".
        internal static string Kebab(string name)
        {
            if (name.StartsWith("m_")) name = name.Substring(2);
            name = name.TrimStart('_');
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c))
                {
                    bool prevLower = i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]));
                    bool acronymEnd = i > 0 && char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]);
                    if (sb.Length > 0 && (prevLower || acronymEnd)) sb.Append('-');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        internal static bool TryConvert(string s, Type t, out object value)
        {
            value = null;
            var inv = CultureInfo.InvariantCulture;
            var nt = Nullable.GetUnderlyingType(t) ?? t;
            if (nt == typeof(string)) { value = s; return true; }
            if (nt == typeof(object)) { value = s; return true; }
            if (nt == typeof(bool)) { if (bool.TryParse(s.Trim(), out var b)) { value = b; return true; } return false; }
            if (nt == typeof(int)) { if (int.TryParse(s, NumberStyles.Integer, inv, out var i)) { value = i; return true; } return false; }
            if (nt == typeof(long)) { if (long.TryParse(s, NumberStyles.Integer, inv, out var l)) { value = l; return true; } return false; }
            if (nt == typeof(float)) { if (float.TryParse(s, NumberStyles.Float, inv, out var f)) { value = f; return true; } return false; }
            if (nt == typeof(double)) { if (double.TryParse(s, NumberStyles.Float, inv, out var d)) { value = d; return true; } return false; }
            if (nt == typeof(char)) { if (s.Length > 0) { value = s[0]; return true; } return false; }
            if (nt.IsEnum)
            {
                string key = s.Trim().Replace("-", "").Replace("_", "");
                foreach (var n in Enum.GetNames(nt))
                    if (string.Equals(n.Replace("_", ""), key, StringComparison.OrdinalIgnoreCase)) { value = Enum.Parse(nt, n); return true; }
                if (int.TryParse(s, out var iv)) { value = Enum.ToObject(nt, iv); return true; }
                return false;
            }
            if (nt == typeof(Color)) { if (StyleProps.TryColor(s, out var c)) { value = c; return true; } return false; }
            if (nt == typeof(Vector2) || nt == typeof(Vector3))
            {
                var p = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var v = new float[3];
                for (int i = 0; i < p.Length && i < 3; i++) if (!float.TryParse(p[i], NumberStyles.Float, inv, out v[i])) return false;
                value = nt == typeof(Vector2) ? (object)new Vector2(v[0], v[1]) : new Vector3(v[0], v[1], v[2]);
                return true;
            }
            return false;
        }
    }
}
