using UnityEngine;

/// <summary>
/// Save or Risk: the few seconds offered at every checkpoint beacon.
///
/// SAVE banks the height. RISK banks nothing now: the next reached
/// checkpoint pays a fixed coin amount that the streak multiplies, plus one
/// perk from the common list and, on a lucky roll, one from the rare list.
/// The rare chance grows with the streak.
///
/// ONE asset. Whether the question exists, how long it runs, what the
/// streak multiplies and which rolls are offered.
/// </summary>
[CreateAssetMenu(fileName = "SaveOrRiskRules", menuName = "VelvoDor/Save or Risk Rules")]
public class SaveOrRiskRules : ScriptableObject
{
    /// <summary>One row of a perk list. Weights are relative, not percentages.</summary>
    [System.Serializable]
    public struct Perk
    {
        public PerkKind kind;
        [Tooltip("Relative chance against the other entries in the same list.")]
        [Min(0f)] public float weight;
        [Tooltip("CoinJackpot only: how many coins.")]
        [Min(0)] public int coins;
    }

    /// <summary>Every roll RISK can pay.</summary>
    public enum PerkKind
    {
        /// <summary>Refills stamina.</summary>
        StaminaRefill,
        /// <summary>Activates the equipped gear.</summary>
        GearActivation,
        /// <summary>Recharges the equipped gear.</summary>
        GearCharge,
        /// <summary>Coins, as many as the perk's <c>coins</c>.</summary>
        CoinJackpot
    }

    [Tooltip("Off: no question is asked and every beacon banks on arrival.")]
    public bool enabled = true;

    [Header("The question")]
    [Tooltip("Real seconds the runner has to answer. Running out counts as SAVE.")]
    [Min(1f)] public float decisionSeconds = 5f;

    [Tooltip(
        "Game seconds between reaching the beacon and the card appearing, so the " +
        "claim's flare reads before a solo run is stopped for the question.")]
    [Min(0f)] public float promptDelay = 0.5f;

    [Tooltip(
        "Game seconds a question may wait for the card to be shown - behind the " +
        "rift cinematic, say - before it is answered SAVE without being seen.")]
    [Min(1f)] public float maxShowWait = 8f;

    [Header("What a RISK pays")]
    [Tooltip("Coins for a RISK that reaches the next checkpoint, before the streak multiplier.")]
    [Min(0)] public int riskCoins = 100;

    [Tooltip("Added to the multiplier for each RISK in a row after the first: 1, 1.5, 2...")]
    [Min(0f)] public float streakStep = 0.5f;

    [Tooltip("The multiplier never goes above this.")]
    [Min(1f)] public float maxMultiplier = 3f;

    [Tooltip("One of these with every paid RISK.")]
    public Perk[] commonPerks = {
        new Perk { kind = PerkKind.StaminaRefill, weight = 60f },
        new Perk { kind = PerkKind.GearActivation, weight = 40f },
    };

    [Tooltip("Chance of a rare drop on a paid RISK, on top of the common perk.")]
    [Range(0f, 1f)] public float rareChance = 0.05f;

    [Tooltip("Added to the rare chance for each RISK in a row after the first.")]
    [Range(0f, 1f)] public float rareChancePerStreak = 0.03f;

    public Perk[] rarePerks = {
        new Perk { kind = PerkKind.GearCharge, weight = 50f },
        new Perk { kind = PerkKind.CoinJackpot, weight = 50f, coins = 300 },
    };

    /// <summary>The bonus multiplier for a streak, capped.</summary>
    public float MultiplierFor(int streak) =>
        Mathf.Min(1f + streakStep * Mathf.Max(0, streak - 1), maxMultiplier);

    /// <summary>The coins a RISK with this streak pays at the next checkpoint.</summary>
    public int CoinsFor(int streak) => Mathf.RoundToInt(riskCoins * MultiplierFor(streak));

    /// <summary>The chance of a rare drop at this streak.</summary>
    public float RareChanceFor(int streak) =>
        Mathf.Clamp01(rareChance + rareChancePerStreak * Mathf.Max(0, streak - 1));

    /// <summary>A weighted pick from a perk list. False on an empty list or one whose weights add up to nothing.</summary>
    public static bool TryPick(Perk[] perks, out Perk perk)
    {
        perk = default;
        if (perks == null || perks.Length == 0) return false;

        float total = 0f;
        // Negative weights count as zero both here and in the walk below, so the two sums agree.
        foreach (var p in perks) total += Mathf.Max(0f, p.weight);
        if (total <= 0f) return false;

        // Each entry owns a slice of [0, total] as wide as its weight; a zero-weight entry is
        // skipped unless it is the last one when pick lands exactly on a boundary.
        float pick = Random.value * total;
        foreach (var p in perks)
        {
            pick -= Mathf.Max(0f, p.weight);
            if (pick <= 0f) { perk = p; return true; }
        }

        // Floating-point leftovers: the last entry.
        perk = perks[perks.Length - 1];
        return true;
    }
}
