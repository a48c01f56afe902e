using System;
using System.Globalization;
using UnityEngine.Localization.Settings;

// Player-facing text for challenges. The HUD asks the "UI" string table first and
// falls back to the catalogue string only when no entry translates the key.
//
// Keys:
//   challenge.area.<key>.name / .objective   <- challenge KEY
//   challenge.zone.<zone>                    <- zone KEY
public static class ChallengeText
{
    /// <summary>
    /// A null challenge gives an empty string rather than throwing, so the HUD can bind before data
    /// arrives.
    /// </summary>
    public static string Name(ChallengeDto challenge)      { return challenge == null ? string.Empty : NameFor(challenge.Key, challenge.Name); }
    public static string Objective(ChallengeDto challenge) { return challenge == null ? string.Empty : ObjectiveFor(challenge.Key, challenge.Objective); }
    public static string Zone(ChallengeDto challenge)      { return challenge == null ? string.Empty : ZoneFor(challenge.Zone); }

    public static string NameFor(string key, string fallback)
    {
        // An empty fallback becomes the humanised key, so a missing catalogue name shows as, for
        // example, "DRIFTING ROCKS" rather than blank; the objective has no such fallback.
        return Lookup("challenge.area." + key + ".name", string.IsNullOrEmpty(fallback) ? Humanise(key) : fallback);
    }

    public static string ObjectiveFor(string key, string fallback)
    {
        return Lookup("challenge.area." + key + ".objective", fallback);
    }

    public static string ZoneFor(string zone)
    {
        return Lookup("challenge.zone." + zone, Humanise(zone));
    }

    // Amount with invariant-culture digit grouping, e.g. "1,500".
    public static string Coins(int amount)
    {
        return amount.ToString("N0", CultureInfo.InvariantCulture);
    }

    // Localization keys for the month names, indexed by month - 1.
    private static readonly string[] MonthKeys =
    {
        "pass.month.january", "pass.month.february", "pass.month.march", "pass.month.april",
        "pass.month.may", "pass.month.june", "pass.month.july", "pass.month.august",
        "pass.month.september", "pass.month.october", "pass.month.november", "pass.month.december"
    };

    public static string MonthName(string yyyyMM)
    {
        // Only exact "yyyy-MM" is accepted, for example "2024-03" gives the March key plus "
        // 2024"; anything else, including null, is returned unchanged or as an empty string.
        if (!DateTime.TryParseExact(yyyyMM, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime month))
        {
            return yyyyMM ?? string.Empty;
        }
        // Parsed months are 1 to 12, so month - 1 always indexes MonthKeys within range.
        return L10n.Get(MonthKeys[month.Month - 1]) + " " + month.Year.ToString(CultureInfo.InvariantCulture);
    }

    // A key with an empty segment (trailing dot or "..") has no table entry, so it
    // skips the lookup and returns the fallback directly.
    private static string Lookup(string key, string fallback)
    {
        if (fallback == null)
            fallback = string.Empty;
        // A null or empty key part yields keys like "challenge.zone." or "challenge.area..name",
        // which this catches.
        if (key.EndsWith(".", StringComparison.Ordinal) || key.Contains(".."))
            return fallback;

        UnityEngine.Localization.Tables.StringTableEntry entry =
            LocalizationSettings.StringDatabase.GetTableEntry("UI", key).Entry;
        string translated = entry != null ? entry.GetLocalizedString() : null;
        // An empty translation counts as missing, so the fallback is used instead of blank text.
        return string.IsNullOrEmpty(translated) ? fallback : translated;
    }

    // "open_sky" -> "OPEN SKY" for keys added to the catalogue before their table
    // rows exist (visibly un-translated, never blank).
    private static string Humanise(string key)
    {
        return string.IsNullOrEmpty(key) ? string.Empty : key.Replace('_', ' ').ToUpperInvariant();
    }
}
