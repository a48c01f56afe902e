using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

/// <summary>
/// One place for every question "what language, which direction, what does key
/// X read as" - so a screen never decides layout from a locale code, and no two
/// panels can disagree about it.
///
/// <para>
/// Language lives in <b>UnityEngine.Localization</b>: the selected locale is a
/// property of <see cref="LocalizationSettings"/>, and its change event is what
/// labels listen to. Look strings up with <see cref="Get(string)"/>.
/// </para>
///
/// <para>
/// Direction is left to us: <see cref="IsRtl"/> infers it from the locale code,
/// and <see cref="ApplyDirection"/> applies it to a UI Toolkit tree.
/// </para>
/// </summary>
public static class L10n
{
    /// <summary>The string table every label reads from.</summary>
    public const string Table = "UI";

    /// <summary>Preferences key for the chosen language's IETF code (<c>en</c>, <c>ar</c>).</summary>
    public const string PrefKey = "settings.language";

    // "Has the player ever chosen?" is a separate flag, set when a language is
    // selected explicitly, so a first-launch prompt can tell the difference.
    private const string ChosenKey = "settings.languageChosen";

    public const string RtlClass = "lang--rtl";
    public const string English  = "en";
    public const string Arabic   = "ar";

    /// <summary>
    /// The theme's root class. <see cref="ApplyDirection"/> puts the RTL class
    /// on the element that carries it.
    /// </summary>
    public const string ThemeRootClass = "jd-root";

    /// <summary>True once the player has explicitly picked a language.</summary>
    public static bool HasChosenLanguage => PlayerPrefs.GetInt(ChosenKey, 0) == 1;

    /// <summary>The active locale, or null before the settings asset has loaded.
    /// Prefer <see cref="SelectedCode"/> for comparisons.</summary>
    public static Locale Selected => LocalizationSettings.SelectedLocale;

    /// <summary>The active IETF code, <c>en</c> when none is selected.</summary>
    public static string SelectedCode => Selected != null ? Selected.Identifier.Code : English;

    /// <summary>True when the active language is set right-to-left. Consult this,
    /// never a locale code, when choosing layout.</summary>
    public static bool IsRightToLeft => IsRtl(Selected);

    /// <summary>Direction for an arbitrary locale: right-to-left for Arabic codes.</summary>
    public static bool IsRtl(Locale locale)
    {
        // Matches any code starting with "ar", such as "ar-SA"; the match is case-sensitive.
        return locale != null && locale.Identifier.Code.StartsWith(Arabic, StringComparison.Ordinal);
    }

    /// <summary>Raised when the active language changes. Labels should subscribe
    /// and re-apply rather than reading <see cref="Selected"/> at build time.</summary>
    public static event Action<Locale> Changed
    {
        // Subscribers attach straight to the Localization event, so they must unsubscribe the same
        // delegate to be released.
        add    => LocalizationSettings.SelectedLocaleChanged += value;
        remove => LocalizationSettings.SelectedLocaleChanged -= value;
    }

    /// <summary>Looks up <paramref name="key"/> synchronously in the active language.</summary>
    public static string Get(string key)
    {
        return LocalizationSettings.StringDatabase.GetLocalizedString(Table, key);
    }

    /// <summary>Formatted lookup, for the entries that carry arguments.</summary>
    public static string Get(string key, params object[] args)
    {
        return LocalizationSettings.StringDatabase.GetLocalizedString(Table, key, args);
    }

    /// <summary>
    /// Look up one key's own text, falling back to the key itself when it is
    /// absent from the table.
    /// </summary>
    public static string GetOrSelf(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        var entry = LocalizationSettings.StringDatabase.GetTableEntry(Table, key);
        // A missing entry yields the key itself, so a raw key on screen means a table gap.
        return entry.Entry != null ? entry.Entry.GetLocalizedString() : key;
    }

    /// <summary>Switches language. Applied on the next frame by the Localization package.</summary>
    public static void Select(string code)
    {
        // Unknown codes leave the current language and the chosen flag untouched.
        var locale = LocalizationSettings.AvailableLocales.GetLocale(code);
        if (locale == null)
        {
            Debug.LogWarning($"L10n: no locale '{code}' in LocalizationSettings.");
            return;
        }
        LocalizationSettings.SelectedLocale = locale;
        // Saved at once so an explicit choice survives a crash before normal prefs flush. The code
        // itself is not written under PrefKey here.
        PlayerPrefs.SetInt(ChosenKey, 1);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Applies direction to a UI Toolkit tree: an explicit language direction on
    /// <paramref name="root"/>, and the RTL class on the theme root element -
    /// <paramref name="root"/> itself if it carries <see cref="ThemeRootClass"/>,
    /// otherwise the first descendant that does, falling back to
    /// <paramref name="root"/>.
    /// </summary>
    public static void ApplyDirection(VisualElement root)
    {
        if (root == null) return;

        bool rtl = IsRightToLeft;
        // Set on root every call, so switching back to LTR also clears it.
        root.languageDirection = rtl
            ? LanguageDirection.RTL
            : LanguageDirection.LTR;

        VisualElement themeRoot = root;
        if (!root.ClassListContains(ThemeRootClass))
            themeRoot = root.Q(classes: ThemeRootClass) ?? root;
        // EnableInClassList also removes the class when rtl is false, so one call handles both
        // directions.
        themeRoot.EnableInClassList(RtlClass, rtl);
    }
}
