using System.Collections.Generic;

/// <summary>
/// One place for what a tier is called and what rank it holds, so the store, the
/// lobby, and the ranking table all agree without each holding its own copy.
///
/// The server is the source of truth for names and thresholds now, so this reads
/// ProgressionConfig first and the local table is only a floor for when that
/// download has not happened yet. Keeping the floor does not reintroduce
/// hardcoded tiers, it keeps a screen from showing a blank before the game server
/// answers, which it will when nobody is logged in.
/// </summary>
public static class TierPresentation
{
    public const string Noob = "noob";
    public const string Pro = "pro";
    public const string Legend = "legend";
    public const string Titan = "titan";

    /// <summary>
    /// The count of the shipped tiers, not of the server's list.
    /// </summary>
    public static int Count => Keys.Length;

    /// <summary>
    /// Rank by position in the server's tier list, so the order lives in data.
    /// An unknown or empty key counts as rank 0, which is the lowest tier.
    /// </summary>
    public static int RankOf(string tierKey)
    {
        if (string.IsNullOrEmpty(tierKey))
        {
            return 0;
        }

        // Rank is the index in the server list, so reordering that list reranks every key.
        List<TierDto> tiers = ProgressionConfig.Tiers;

        if (tiers != null)
        {
            for (int i = 0; i < tiers.Count; i++)
            {
                if (tiers[i] != null && tiers[i].Key == tierKey)
                {
                    return i;
                }
            }
        }

        // No config yet, so fall back to the shipped order rather than ranking
        // everything at zero.
        for (int i = 0; i < Keys.Length; i++)
        {
            if (Keys[i] == tierKey)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// The display name for a tier key, from the server's configuration when it
    /// has one. An unknown key comes back as itself so a tier nobody has named
    /// yet is still readable.
    /// </summary>
    public static string LabelFor(string tierKey)
    {
        if (string.IsNullOrEmpty(tierKey))
        {
            return string.Empty;
        }

        List<TierDto> tiers = ProgressionConfig.Tiers;

        if (tiers != null)
        {
            for (int i = 0; i < tiers.Count; i++)
            {
                // A server entry with an empty label is skipped, letting the shipped name or the
                // key itself show instead.
                if (tiers[i] != null && tiers[i].Key == tierKey && !string.IsNullOrEmpty(tiers[i].Label))
                {
                    return tiers[i].Label;
                }
            }
        }

        // Without a config, fall back to the shipped names rather than showing a
        // raw key. This only happens before the download lands.
        for (int i = 0; i < Keys.Length; i++)
        {
            if (Keys[i] == tierKey)
            {
                return Labels[i];
            }
        }

        return tierKey;
    }

    /// <summary>The least lifetime points a tier is worth, from the server. Zero
    /// for anything it does not know about, which sorts as the lowest rank.</summary>
    public static long MinPointsFor(string tierKey)
    {
        List<TierDto> tiers = ProgressionConfig.Tiers;

        // No shipped floor here: before the config arrives every tier reports zero points.
        if (tiers == null || string.IsNullOrEmpty(tierKey))
        {
            return 0;
        }

        for (int i = 0; i < tiers.Count; i++)
        {
            if (tiers[i] != null && tiers[i].Key == tierKey)
            {
                return tiers[i].MinPoints;
            }
        }

        return 0;
    }

    /// <summary>
    /// Keys and Labels are matched by index and must stay the same length and order.
    /// </summary>
    private static readonly string[] Keys = { Noob, Pro, Legend, Titan };
    private static readonly string[] Labels = { "Noob", "Pro", "Legend", "Titan" };
}
