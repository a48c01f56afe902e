// Stand-in for UnityEngine.UIElements (UI Toolkit): StyleSheet read from .uss text — rules with type, #name,
// .class, :pseudo, descendant and child selectors, matched against the tree with USS specificity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.UIElements
{
    public partial class StyleSheet : ScriptableObject
    {
        internal readonly List<UssRule> Rules = new List<UssRule>();
        internal string SourcePath;
        static readonly Dictionary<string, StyleSheet> s_loaded = new Dictionary<string, StyleSheet>(StringComparer.OrdinalIgnoreCase);

        // Bumped whenever anything selectors look at changes (classes, names, tree, sheets, pseudo states).
        // Epoch: bumped on any change selectors can see. Each element also carries the stamp of its own last
        // such change; an element's matches stay valid while no element on its ancestor chain has a newer one.
        internal static int Epoch;
        internal static int Stamp;
        internal static void Touch(VisualElement changed)
        {
            Epoch++;
            LayoutEngine.Epoch++;
            if (changed != null) changed._selfStamp = ++Stamp;
        }

        // Rules indexed by the key their selector's last compound requires (#id, .class, Type), else universal.
        Dictionary<string, List<(UssRule, UssSelector)>> _index;
        List<(UssRule, UssSelector)> _universal;

        internal void Candidates(VisualElement e, List<(UssRule, UssSelector)> into)
        {
            if (_index == null) BuildIndex();
            into.AddRange(_universal);
            if (_index.TryGetValue("T:" + e.GetType().Name, out var l)) into.AddRange(l);
            if (!string.IsNullOrEmpty(e.name) && _index.TryGetValue("#" + e.name, out l)) into.AddRange(l);
            foreach (var c in e.ClassesRaw) if (_index.TryGetValue("." + c, out l)) into.AddRange(l);
        }

        void BuildIndex()
        {
            _index = new Dictionary<string, List<(UssRule, UssSelector)>>();
            _universal = new List<(UssRule, UssSelector)>();
            foreach (var r in Rules)
                foreach (var sel in r.Selectors)
                {
                    var last = sel.Parts[sel.Parts.Count - 1];
                    string key = last.Id != null ? "#" + last.Id : last.Classes.Count > 0 ? "." + last.Classes[0]
                               : last.Type != null && last.Type != "*" ? "T:" + last.Type : null;
                    if (key == null) { _universal.Add((r, sel)); continue; }
                    if (!_index.TryGetValue(key, out var l)) _index[key] = l = new List<(UssRule, UssSelector)>();
                    l.Add((r, sel));
                }
        }

        /// <summary>Reads a .uss file (cached by full path). Relative paths are taken from the project folder.</summary>
        public static StyleSheet Load(string path)
        {
            string full = UxmlLoader.ResolvePath(path, null);
            if (full == null || !File.Exists(full)) { Debug.LogWarning("StyleSheet: no file " + path); return null; }
            if (s_loaded.TryGetValue(full, out var s) && s != null) return s;
            s = Parse(File.ReadAllText(full), Path.GetFileNameWithoutExtension(full));
            s.SourcePath = full;
            s_loaded[full] = s;
            return s;
        }

        /// <summary>
        /// Unity's StyleSheet offers no public way to build a sheet from .uss text. Here the text
        /// is parsed directly, and declarations without a colon or a value are skipped.
        /// </summary>
        public static StyleSheet Parse(string uss, string name = null)
        {
            var sheet = CreateInstance<StyleSheet>();
            sheet.name = name ?? "";
            string text = StripComments(uss ?? "");
            int pos = 0;
            while (pos < text.Length)
            {
                int open = text.IndexOf('{', pos);
                if (open < 0) break;
                int close = text.IndexOf('}', open);
                if (close < 0) break;
                string selText = text.Substring(pos, open - pos).Trim();
                string body = text.Substring(open + 1, close - open - 1);
                pos = close + 1;
                var rule = new UssRule { Index = sheet.Rules.Count };
                foreach (var decl in body.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon <= 0) continue;
                    string prop = decl.Substring(0, colon).Trim().ToLowerInvariant();
                    string val = decl.Substring(colon + 1).Trim();
                    if (prop.Length == 0 || val.Length == 0) continue;
                    if (prop.StartsWith("--")) { rule.Decls.Add((prop, val)); continue; }
                    if (!StyleProps.Shorthand(prop, val, (p, v) => rule.Decls.Add((p, v)))) rule.Decls.Add((prop, val));
                }
                foreach (var one in selText.Split(','))
                {
                    var sel = UssSelector.Parse(one.Trim());
                    if (sel != null) rule.Selectors.Add(sel);
                }
                if (rule.Selectors.Count > 0) sheet.Rules.Add(rule);
            }
            return sheet;
        }

        static string StripComments(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (end < 0) break;
                    i = end + 1;
                    continue;
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    internal sealed partial class UssRule
    {
        public int Index;
        public readonly List<UssSelector> Selectors = new List<UssSelector>();
        public readonly List<(string prop, string value)> Decls = new List<(string, string)>();
    }

    internal sealed partial class UssCompound
    {
        public string Type, Id;
        public readonly List<string> Classes = new List<string>();
        public readonly List<string> Pseudo = new List<string>();

        public bool Matches(VisualElement e)
        {
            if (Type != null && Type != "*" && e.GetType().Name != Type) return false;
            if (Id != null && e.name != Id) return false;
            foreach (var c in Classes) if (!e.ClassListContains(c)) return false;
            foreach (var p in Pseudo)
                switch (p)
                {
                    case "disabled": if (e.enabledInHierarchy) return false; break;
                    case "enabled": if (!e.enabledInHierarchy) return false; break;
                    // Only a Toggle whose value is true passes :checked in this stub. In Unity,
                    // other bool fields such as RadioButton also carry the checked state.
                    case "checked": if (!(e is Toggle t && t.value)) return false; break;
                    case "focus": if (e.panel == null || e.panel.focusController.focusedElement != e) return false; break;
                    case "root": if (e.hierarchy.parent != null && !(e.panel != null && e.panel.visualTree == e)) return false; break;
                    default: return false; // :hover, :active and the like: no pointer rests on anything here
                }
            return true;
        }
    }

    internal sealed partial class UssSelector
    {
        public readonly List<UssCompound> Parts = new List<UssCompound>();
        public readonly List<bool> ChildOf = new List<bool>(); // ChildOf[i]: Parts[i+1] must be a direct child of Parts[i]
        public int Specificity;

        public static UssSelector Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var sel = new UssSelector();
            var tokens = text.Replace(">", " > ").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool child = false;
            foreach (var tok in tokens)
            {
                if (tok == ">") { child = true; continue; }
                var c = ParseCompound(tok, ref sel.Specificity);
                if (c == null) return null;
                if (sel.Parts.Count > 0) sel.ChildOf.Add(child);
                sel.Parts.Add(c);
                child = false;
            }
            return sel.Parts.Count > 0 ? sel : null;
        }

        static UssCompound ParseCompound(string tok, ref int spec)
        {
            var c = new UssCompound();
            int i = 0;
            string Ident()
            {
                int s = i;
                while (i < tok.Length && (char.IsLetterOrDigit(tok[i]) || tok[i] == '-' || tok[i] == '_')) i++;
                return tok.Substring(s, i - s);
            }
            if (i < tok.Length && tok[i] == '*') { c.Type = "*"; i++; }
            else if (i < tok.Length && (char.IsLetter(tok[i]) || tok[i] == '_')) { c.Type = Ident(); spec += 1; }
            while (i < tok.Length)
            {
                char k = tok[i++];
                string id = Ident();
                if (id.Length == 0) return null;
                switch (k)
                {
                    case '#': c.Id = id; spec += 100; break;
                    case '.': c.Classes.Add(id); spec += 10; break;
                    case ':': c.Pseudo.Add(id.ToLowerInvariant()); spec += 10; break;
                    default: return null;
                }
            }
            return c;
        }

        public bool Matches(VisualElement e) => MatchFrom(e, Parts.Count - 1);

        bool MatchFrom(VisualElement e, int index)
        {
            if (!Parts[index].Matches(e)) return false;
            if (index == 0) return true;
            var p = e.hierarchy.parent;
            if (ChildOf[index - 1]) return p != null && MatchFrom(p, index - 1);
            for (; p != null; p = p.hierarchy.parent)
                if (MatchFrom(p, index - 1)) return true;
            return false;
        }
    }

    // The element's view of the sheets: the winning declaration of every property its matching rules set.
    public partial class VisualElement
    {
        Dictionary<string, string> _sheetDecls;
        Dictionary<string, string> _customDecls;
        int _sheetChain = -1;
        internal int _selfStamp;
        int _chainAt = -1, _chainMax;

        // The newest stamp on this element's ancestor chain (itself included).
        internal int ChainStamp()
        {
            if (_chainAt == StyleSheet.Stamp) return _chainMax;
            _chainMax = Math.Max(_selfStamp, hierarchy.parent?.ChainStamp() ?? 0);
            _chainAt = StyleSheet.Stamp;
            return _chainMax;
        }
        internal Dictionary<string, string> _inlineCustom;

        internal Dictionary<string, string> SheetDeclarations() { RefreshSheetMatch(); return _sheetDecls; }
        internal Dictionary<string, string> CustomDeclarations() { RefreshSheetMatch(); return _customDecls; }

        void RefreshSheetMatch()
        {
            int chain = ChainStamp();
            if (_sheetChain == chain && _sheetDecls != null) return;
            _sheetChain = chain;
            _sheetDecls = new Dictionary<string, string>();
            _customDecls = new Dictionary<string, string>();
            var owners = new List<VisualElement>();
            for (var e = this; e != null; e = e.hierarchy.parent) owners.Add(e);
            var hits = new List<(int spec, int sheet, int rule, UssRule r)>();
            int sheetIndex = 0;
            for (int c = owners.Count - 1; c >= 0; c--)
            {
                var owner = owners[c];
                if (owner._styleSheets == null) continue;
                foreach (var sheet in owner._styleSheets)
                {
                    sheetIndex++;
                    if (sheet == null) continue;
                    var cands = new List<(UssRule, UssSelector)>();
                    sheet.Candidates(this, cands);
                    var best = new Dictionary<UssRule, int>();
                    foreach (var (rule, sel) in cands)
                        if ((!best.TryGetValue(rule, out var b) || sel.Specificity > b) && sel.Matches(this)) best[rule] = sel.Specificity;
                    foreach (var kv in best) hits.Add((kv.Value, sheetIndex, kv.Key.Index, kv.Key));
                }
            }
            hits.Sort((a, b) => a.spec != b.spec ? a.spec.CompareTo(b.spec) : a.sheet != b.sheet ? a.sheet.CompareTo(b.sheet) : a.rule.CompareTo(b.rule));
            foreach (var h in hits)
                foreach (var (prop, value) in h.r.Decls)
                {
                    if (prop.StartsWith("--")) _customDecls[prop] = value;
                    else _sheetDecls[prop] = value;
                }
            if (_inlineCustom != null) foreach (var kv in _inlineCustom) _customDecls[kv.Key] = kv.Value;
            // var(--x) in a declaration takes the custom property as seen from this element or an ancestor.
            foreach (var key in new List<string>(_sheetDecls.Keys))
            {
                string v = _sheetDecls[key];
                int at = v.IndexOf("var(", StringComparison.Ordinal);
                if (at < 0) continue;
                int end = v.IndexOf(')', at);
                if (end < 0) continue;
                var inner = v.Substring(at + 4, end - at - 4).Split(',');
                string name = inner[0].Trim(), found = null;
                for (var e = this; e != null && found == null; e = e.hierarchy.parent)
                    if ((e == this ? _customDecls : e.CustomDeclarations()).TryGetValue(name, out var f)) found = f;
                found ??= inner.Length > 1 ? inner[1].Trim() : null;
                if (found != null) _sheetDecls[key] = v.Substring(0, at) + found + v.Substring(end + 1);
                else _sheetDecls.Remove(key);
            }
        }
    }

    public partial struct VisualElementStyleSheetSet
    {
        readonly VisualElement _e;
        internal VisualElementStyleSheetSet(VisualElement e) { _e = e; }
        List<StyleSheet> List => _e._styleSheets ??= new List<StyleSheet>();
        public void Add(StyleSheet sheet)
        {
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));
            if (!List.Contains(sheet)) { List.Add(sheet); StyleSheet.Touch(_e); }
        }
    }
}
