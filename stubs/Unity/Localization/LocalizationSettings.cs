// Stand-in for UnityEngine.Localization.Settings and .Tables: the project's locales and string tables,
// read from Assets/Localization/<Table>_<code>.json (a flat JSON object key -> string; the locales are
// the codes found there). The startup locale is the one saved under PlayerPrefs "selected-locale" (the
// package's player-prefs selector), else English; choosing a locale saves it there and raises
// SelectedLocaleChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Tables
{
    public partial class StringTableEntry
    {
        /// <summary>
        /// The key argument is not kept here, while the package's entry exposes it as Key.
        /// </summary>
        internal StringTableEntry(StringTable table, string key, string value) { Table = table; Value = value; }

        public StringTable Table { get; }
        public string Value { get; set; }

        public string GetLocalizedString() => Value;
        public string GetLocalizedString(params object[] args) => StringTable.Format(Value, Table?.LocaleIdentifier.CultureInfo, args);
    }

    public partial class StringTable
    {
        readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>(StringComparer.Ordinal);

        public StringTable(string tableCollectionName, LocaleIdentifier localeIdentifier)
        {
            LocaleIdentifier = localeIdentifier;
        }

        public LocaleIdentifier LocaleIdentifier { get; }

        public StringTableEntry GetEntry(string key) => key != null && m_Entries.TryGetValue(key, out var e) ? e : null;

        public StringTableEntry AddEntry(string key, string localized)
        {
            var e = new StringTableEntry(this, key, localized);
            m_Entries[key] = e;
            return e;
        }

        // {0}-style arguments formatted with the locale's culture, as for a non-smart entry.
        internal static string Format(string value, CultureInfo culture, object[] args)
        {
            if (value == null || args == null || args.Length == 0) return value;
            try { return string.Format(culture ?? CultureInfo.InvariantCulture, value, args); }
            catch (FormatException ex)
            {
                Debug.LogError($"Localization: could not format \"{value}\": {ex.Message}");
                return value;
            }
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public partial class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            foreach (var l in Locales) if (l.Identifier.Code == code) return l;
            return null;
        }
    }

    public partial class LocalizedStringDatabase
    {
        public partial struct TableEntryResult
        {
            /// <summary>
            /// The table argument is dropped in this stub, while the package's result also exposes
            /// it as Table.
            /// </summary>
            public TableEntryResult(StringTable table, StringTableEntry entry) { Entry = entry; }
            public StringTableEntry Entry { get; }
        }

        readonly Dictionary<(string, string), StringTable> m_Tables = new Dictionary<(string, string), StringTable>();

        public StringTable GetTable(string tableReference, Locale locale)
        {
            locale = locale ?? LocalizationSettings.SelectedLocale;
            if (locale == null || string.IsNullOrEmpty(tableReference)) return null;
            var k = (tableReference, locale.Identifier.Code);
            if (!m_Tables.TryGetValue(k, out var table)) m_Tables[k] = table = LocalizationSettings.LoadTable(tableReference, locale.Identifier);
            return table;
        }

        public TableEntryResult GetTableEntry(string tableReference, string tableEntryReference, Locale locale = null)
        {
            var table = GetTable(tableReference, locale);
            return new TableEntryResult(table, table?.GetEntry(tableEntryReference));
        }

        public string GetLocalizedString(string tableReference, string tableEntryReference)
            => GetLocalizedString(tableReference, tableEntryReference, (object[])null);

        public string GetLocalizedString(string tableReference, string tableEntryReference, params object[] arguments)
        {
            var result = GetTableEntry(tableReference, tableEntryReference);
            if (result.Entry == null || result.Entry.Value == null)
                return $"No translation found for '{tableEntryReference}' in {tableReference}";
            return result.Entry.GetLocalizedString(arguments);
        }
    }

    public partial class LocalizationSettings : ScriptableObject
    {
        const string PlayerPrefKey = "selected-locale";
        const string DefaultCode = "en";

        static LocalesProvider s_Locales;
        static LocalizedStringDatabase s_StringDatabase;
        static Locale s_Selected;
        static bool s_Hooked;

        public static event Action<Locale> SelectedLocaleChanged;

        static string Folder => Path.Combine(Application.dataPath, "Localization");

        public static LocalesProvider AvailableLocales { get { Init(); return s_Locales; } }
        public static LocalizedStringDatabase StringDatabase { get { Init(); return s_StringDatabase; } }

        public static Locale SelectedLocale
        {
            get { Init(); return s_Selected; }
            set
            {
                Init();
                if (value == s_Selected) return;
                s_Selected = value;
                if (value != null) PlayerPrefs.SetString(PlayerPrefKey, value.Identifier.Code);
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        static void Init()
        {
            if (!s_Hooked)
            {
                s_Hooked = true;
                EngineLoop.ResetHooks += () => { s_Locales = null; s_StringDatabase = null; s_Selected = null; SelectedLocaleChanged = null; };
            }
            if (s_Locales != null) return;
            s_Locales = new LocalesProvider();
            s_StringDatabase = new LocalizedStringDatabase();
            var codes = new SortedSet<string>(StringComparer.Ordinal);
            if (Directory.Exists(Folder))
                foreach (var file in Directory.GetFiles(Folder, "*_*.json"))
                {
                    string stem = Path.GetFileNameWithoutExtension(file);
                    codes.Add(stem.Substring(stem.LastIndexOf('_') + 1));
                }
            foreach (var code in codes) s_Locales.Locales.Add(Locale.CreateLocale(code));
            string saved = PlayerPrefs.GetString(PlayerPrefKey, "");
            s_Selected = s_Locales.GetLocale(saved) ?? s_Locales.GetLocale(DefaultCode)
                ?? (s_Locales.Locales.Count > 0 ? s_Locales.Locales[0] : null);
        }

        internal static StringTable LoadTable(string table, LocaleIdentifier id)
        {
            string path = Path.Combine(Folder, $"{table}_{id.Code}.json");
            if (!File.Exists(path)) return null;
            var st = new StringTable(table, id);
            var entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            if (entries != null) foreach (var kv in entries) st.AddEntry(kv.Key, kv.Value);
            return st;
        }
    }
}
