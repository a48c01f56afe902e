using System;
using UnityEngine;

/// <summary>
/// How many charges of each gear the player holds.
///
/// Counts are kept in PlayerPrefs, one key per gear. A gear nobody has touched
/// yet starts at <see cref="DefaultCharges"/>, except the world-found gears
/// (<see cref="WorldFound"/>), which start at zero and are picked up in a scene.
/// At most <see cref="MaxWorldFoundHeld"/> world-found charges are held at once.
/// </summary>
public static class GearCharges
{
    /// <summary>
    /// Starting count for every gear outside WorldFound.
    /// </summary>
    public const int DefaultCharges = 10;

    /// <summary>How many world-found charges, summed, a player may hold.</summary>
    public const int MaxWorldFoundHeld = 2;

    /// <summary>
    /// Raised after every Set with the gear and its clamped new value, including when the value did
    /// not change.
    /// </summary>
    public static event Action<PowerUp, int> Changed;

    private const string KeyPrefix = "GearCharge_";

    /// <summary>
    /// One key per gear, built from the enum name, so renaming an enum member orphans its saved
    /// count.
    /// </summary>
    public static string Key(PowerUp powerUp) => KeyPrefix + powerUp;

    /// <summary>
    /// The starting count of a gear: zero for a world-found gear,
    /// <see cref="DefaultCharges"/> for every other one.
    /// </summary>
    public static int DefaultChargesFor(PowerUp powerUp) =>
        IsWorldFound(powerUp) ? 0 : DefaultCharges;

    public static int Get(PowerUp powerUp)
    {
        string key = Key(powerUp);
        // Materialise the default once, so PlayerPrefs always has the value and
        // the gear HUD can show a real number on the first frame.
        if (!PlayerPrefs.HasKey(key))
        {
            PlayerPrefs.SetInt(key, DefaultChargesFor(powerUp));
            PlayerPrefs.Save();
        }

        // The fallback only matters if the key vanished between the two calls.
        return PlayerPrefs.GetInt(key, DefaultChargesFor(powerUp));
    }

    public static void Set(PowerUp powerUp, int value)
    {
        // Negative values are clamped to zero, so Add with a large negative amount empties a gear
        // instead of going below zero.
        value = Mathf.Max(0, value);
        PlayerPrefs.SetInt(Key(powerUp), value);
        // Every write is flushed to disk at once, which costs a save per spend.
        PlayerPrefs.Save();
        Changed?.Invoke(powerUp, value);
    }

    public static void Add(PowerUp powerUp, int amount)
    {
        Set(powerUp, Get(powerUp) + amount);
    }

    public static bool Has(PowerUp powerUp)
    {
        return Get(powerUp) > 0;
    }

    /// <summary>
    /// Spends one charge if one is held. Returns false when the player is out,
    /// so a gear button can no-op instead of going negative.
    /// </summary>
    public static bool TrySpend(PowerUp powerUp)
    {
        int held = Get(powerUp);
        if (held <= 0)
        {
            return false;
        }

        // Goes through Set so listeners such as count labels hear about the spend.
        Set(powerUp, held - 1);
        return true;
    }

    /// <summary>
    /// Resets every gear to its default count.
    /// </summary>
    public static void ResetAll()
    {
        foreach (PowerUp gear in Enum.GetValues(typeof(PowerUp)))
        {
            // Fires Changed once per gear, so every label refreshes.
            Set(gear, DefaultChargesFor(gear));
        }
    }

    /// <summary>
    /// The gears found out in a world rather than held from the start.
    /// <see cref="DefaultChargesFor"/> gives each one nothing to start with.
    /// </summary>
    public static readonly PowerUp[] WorldFound = { PowerUp.Smoke, PowerUp.Freeze, PowerUp.Swap };

    /// <summary>
    /// True for the world-found gears, which <see cref="DefaultChargesFor"/>
    /// starts a player at zero.
    /// </summary>
    public static bool IsWorldFound(PowerUp powerUp) =>
        Array.IndexOf(WorldFound, powerUp) >= 0;

    /// <summary>
    /// How many charges of world found gears the player is holding, summed
    /// across all of them.
    /// </summary>
    public static int WorldFoundHeld()
    {
        int held = 0;
        foreach (PowerUp gear in WorldFound)
        {
            // Get creates missing keys at zero for these gears, so summing never reads an unset
            // count.
            held += Get(gear);
        }

        return held;
    }

    /// <summary>
    /// True while the player holds fewer than <see cref="MaxWorldFoundHeld"/>
    /// world found charges in total.
    /// </summary>
    public static bool CanPickUpWorldFound() =>
        WorldFoundHeld() < MaxWorldFoundHeld;

    /// <summary>
    /// Empties every world found gear out of the player's holdings.
    /// </summary>
    public static void ClearWorldFound()
    {
        foreach (PowerUp gear in WorldFound)
        {
            // Skips gears already at zero so no needless save or Changed event fires for them.
            if (Get(gear) != 0)
            {
                Set(gear, 0);
            }
        }
    }
}
