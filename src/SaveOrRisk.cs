using System;
using UnityEngine;

/// Save or risk.
///
/// Hitting a rest point opens a decision instead of saving on its own. Save banks
/// the checkpoint; Risk arms a bonus.
///
/// An armed bonus pays coins and perks on reaching the next rest point, and
/// compounds while the streak holds. Falling back to an earlier rest point
/// disarms it and resets the streak; nothing already banked is taken away.
public static class SaveOrRisk
{
    public enum Resolution { Save, Risk, Cancelled }
    public struct Payout
    {
        public int Index;
        public int Coins;
        public string Perk;
        public bool Banked;
        public bool Fresh;
        public int Streak;
    }

    // The rest point behind the decision on screen.
    public static event Action<int> Opened;
    /// <summary>
    /// Arguments are the resolution, whether it timed out, and whether a countdown had started when
    /// it was resolved.
    /// </summary>
    public static event Action<Resolution, bool, bool> Resolved;
    public static event Action<Payout> RiskPaid;
    public static event Action<int> RiskLost;

    // Cleared at boot, not between joins, so a subscriber added in an awake()
    // (and so after the first match's reset) survives into the next match.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOnPlay() { Opened = null; Resolved = null; RiskPaid = null; RiskLost = null; Clear(); }

    static SaveOrRiskRules _rules;
    static BeaconCheckpoints _checkpoints;

    // The rest point awaiting a choice. Negative means nothing waiting.
    public static int PendingIndex { get; private set; } = -1;
    /// The rest point whose decision was last answered. Once that happens
    /// PendingIndex is -1, so a caller reading it after the fact has nothing
    /// else to go on.
    public static int LastResolvedIndex { get; private set; } = -1;

    static float _openedAt;
    public static float Deadline { get; private set; }       // 0 until the card is shown
    /// The bar fills once the card is on screen, not the instant the climber
    /// arrives. Otherwise the prompt delay spends decision time before you can decide.
    public static float SecondsLeft => Deadline > 0 ? Mathf.Max(0, Deadline - Time.unscaledTime) : DecisionSeconds;
    public static bool Active { get; private set; }
    public static bool Armed { get; private set; }
    public static int Streak { get; private set; }
    /// The highest beacon seen this match. A climber coming back up over
    /// beacons passed before does not bank their coins again.
    static int _highestArrival = -1;
    public static int CoinsEarned { get; private set; }      // banked so far, riding on the final score
    public static Payout LastPayout { get; private set; }

    public static SaveOrRiskRules Rules => _rules;
    public static float DecisionSeconds => _rules != null ? _rules.decisionSeconds : 5f;

    /// The card cannot go up the instant a climber stops at a rest point.
    /// It is held back by the rules' prompt delay after arriving.
    public static bool ReadyToShow => Active && PendingIndex >= 0 && Time.time - _openedAt >= (_rules != null ? _rules.promptDelay : 0f);

    /// Kicks the timer off once the card is actually on screen.
    public static void Shown()
    {
        // Deadline already set means the card was shown once; a repeat call does not restart the
        // countdown.
        if (!Active || PendingIndex < 0 || Deadline > 0) return;
        Deadline = Time.unscaledTime + DecisionSeconds;
    }

    /// The last payout, if it was for the rest point at this index.
    public static bool TryGetPayoutFor(int index, out Payout payout)
    {
        payout = LastPayout;
        // The flag is cleared on each arrival, so a payout from an earlier beacon is not reported
        // against a later one.
        return _hasPayout && index >= 0 && payout.Index == index;
    }

    static bool _hasPayout;

    // Setup

    public static void Begin(SaveOrRiskRules rules, BeaconCheckpoints checkpoints)
    {
        Clear();
        _rules = rules;
        // Without rules enabled and a checkpoint source the feature stays inactive and checkpoints
        // keep saving on their own.
        Active = rules != null && rules.enabled && checkpoints != null;
        if (!Active) return;

        _checkpoints = checkpoints;
        // Saves are deferred so arriving at a rest point waits for this decision instead of
        // banking immediately.
        _checkpoints.DeferSaves = true;
        _checkpoints.CheckpointReached += HandleReached;
        _checkpoints.Returning += HandleReturning;
    }

    /// Call once when the match ends, before the result is broadcast.
    ///
    /// A bonus still armed is paid out when the climber won by reaching the
    /// summit.
    /// Off, return immediately and overlay nothing.
    public static void Settle(bool won)
    {
        if (!Active) return;
        // An open decision is cancelled, not saved, when the match ends.
        if (PendingIndex >= 0) Resolve(Resolution.Cancelled, false);
        // An armed bonus pays only on a win where the local climber reached the summit; index -1
        // marks a payout tied to no rest point.
        if (Armed && won && MatchSession.LocalReachedSummit) Pay(-1, fresh: true);
        Armed = false;
        Active = false;
        // Unhooking also turns deferred saves back off on the checkpoint source.
        Unhook();
    }

    /// Stop participating without touching what was already banked.
    public static void End()
    {
        // Unlike Clear, this keeps streak, banked coins and the last payout.
        Active = false;
        PendingIndex = -1;
        Unhook();
    }

    public static void Clear()
    {
        Unhook();
        _rules = null;
        Active = false;
        PendingIndex = -1;
        _openedAt = 0;
        Deadline = 0;
        Armed = false;
        Streak = 0;
        CoinsEarned = 0;
        LastPayout = default;
        _hasPayout = false;
        _highestArrival = -1;
        LastResolvedIndex = -1;
    }

    // Driven by the hud.

    /// Times the decision out into saving.
    public static void Tick()
    {
        if (!Active || PendingIndex < 0 || MatchSession.IsOver) return;

        if (Deadline > 0)
        {
            // Once the card has been shown, running out of time counts as choosing Save.
            if (Time.unscaledTime >= Deadline) Resolve(Resolution.Save, timedOut: true);
            return;
        }

        // Not shown yet. Settle once it's been waiting absurdly long, as a
        // safety net rather than a game mechanic.
        if (Time.time - _openedAt >= _rules.promptDelay + _rules.maxShowWait)
            Resolve(Resolution.Save, timedOut: true);
    }

    public static void Choose(bool save)
    {
        if (!Active || PendingIndex < 0 || MatchSession.IsOver) return;
        Resolve(save ? Resolution.Save : Resolution.Risk, timedOut: false);
    }

    /// What reaching the next rest point would bank, for the card.
    /// 0 when there is nothing to give: off, climbing through, or already paid.
    public static int NextRiskCoins
    {
        get
        {
            // Zero when the next rest point was already reached this match, since a repeat arrival
            // pays no coins.
            if (_rules == null || !CanBank || PendingIndex + 1 <= _highestArrival) return 0;
            // The card quotes the streak the next fresh payout would reach.
            return _rules.CoinsFor(Streak + 1);
        }
    }

    /// Once the match's coins are reported or on their way, nothing more can be banked.
    static bool CanBank => !MatchCoinsService.Reported && !MatchCoinsService.InFlight;

    public static float NextMultiplier => _rules != null ? _rules.MultiplierFor(Streak + 1) : 1f;

    /// The rest point the decision is about, for labelling the card.
    public static int AnchorIndex => _checkpoints != null ? _checkpoints.AnchorIndex : -1;

    /// What was banked, as a line to show the climber. Null when there is nothing
    /// to say. Lives here rather than on the screen so every way of finding out
    /// reads the same words.
    public static string Describe(Payout payout)
    {
        if (payout.Coins > 0)
            return string.IsNullOrEmpty(payout.Perk)
                ? L10n.Get("save_risk.payout", payout.Coins)
                : L10n.Get("save_risk.payout_perk", payout.Coins, payout.Perk);
        return string.IsNullOrEmpty(payout.Perk) ? null : L10n.Get("save_risk.payout_perk_only", payout.Perk);
    }

    // Events

    static void HandleReached(int index, bool deferred)
    {
        if (!Active || MatchSession.IsOver) return;

        // Every beacon pays once. Climbing back up over one already passed this
        // match will not bank its coins a second time.
        _hasPayout = false;
        bool fresh = index > _highestArrival;
        if (fresh) _highestArrival = index;

        // A decision still open when the next rest point is reached is treated as a Save.
        if (PendingIndex >= 0) Resolve(Resolution.Save, timedOut: false);

        if (deferred)
        {
            PendingIndex = index;
            _openedAt = Time.time;
            Deadline = 0;               // started by Shown(), once the card is up
        }

        // Pay runs after the new decision is opened, so a bonus armed at the previous point pays
        // out on this arrival.
        if (Armed) Pay(index, fresh);

        // Opened fires last, after any payout, so listeners see the finished state.
        if (deferred) Opened?.Invoke(index);
    }

    static void HandleReturning(int anchor)
    {
        if (!Active) return;
        // Falling back cancels any open decision, then drops the bonus and streak; banked coins
        // stay.
        if (PendingIndex >= 0) Resolve(Resolution.Cancelled, false);
        bool hadBonus = Armed;
        Armed = false;
        Streak = 0;
        // RiskLost is raised only when a bonus was actually armed.
        if (hadBonus) RiskLost?.Invoke(anchor);
    }

    // Payouts. Nothing here can take anything away.

    static void Resolve(Resolution resolution, bool timedOut)
    {
        int index = PendingIndex;
        // Read before Deadline is cleared so listeners can tell a shown card from one resolved
        // before it appeared.
        bool hadCountdown = Deadline > 0;
        LastResolvedIndex = index;
        PendingIndex = -1;
        Deadline = 0;

        switch (resolution)
        {
            case Resolution.Save:
                if (_checkpoints != null) _checkpoints.Save(index);
                // Saving breaks the streak; a Cancelled resolution leaves the streak as it was.
                Streak = 0;
                break;
            case Resolution.Risk:
                // Coins and the perk are handed out on actually reaching the
                // next rest point, not by tapping Risk.
                Armed = true;
                break;
        }

        Resolved?.Invoke(resolution, timedOut, hadCountdown);
    }

    static void Pay(int index, bool fresh)
    {
        Armed = false;
        // A repeat arrival keeps the streak unchanged and earns no base coins.
        if (fresh) Streak++;

        bool bank = CanBank;
        int coins = fresh ? _rules.CoinsFor(Streak) : 0;
        string perkName = null;

        if (SaveOrRiskRules.TryPick(_rules.commonPerks, out var common))
        {
            // A common jackpot adds coins only on a fresh arrival that can be banked.
            perkName = Apply(common, bank && fresh, ref coins);
        }

        // The rare roll happens only on fresh arrivals, with odds taken from the streak just
        // reached.
        if (fresh && UnityEngine.Random.value < _rules.RareChanceFor(Streak)
            && SaveOrRiskRules.TryPick(_rules.rarePerks, out var rare))
        {
            string extra = Apply(rare, bank, ref coins);
            // With both perks, the line joins them as "common - rare".
            if (extra != null) perkName = perkName == null ? extra : $"{perkName} - {extra}";
        }

        if (bank)
        {
            CoinsEarned += coins;
            // The running total is sent, not the increment.
            MatchCoinsService.SetRiskBonus(CoinsEarned);
        }

        LastPayout = new Payout
        {
            Index = index,
            // Shown and stored only when it can be banked.
            Coins = bank ? coins : 0,
            Perk = perkName,
            Banked = bank,
            Fresh = fresh,
            Streak = Streak,
        };
        _hasPayout = true;
        GameFeel.RiskPaid();
        RiskPaid?.Invoke(LastPayout);
    }

    // Perks. Stamina refills the bar and is the fallback whenever a perk has
    // nothing else to give.

    static readonly PowerUp[] BagGear =
    {
        PowerUp.Dash, PowerUp.DoubleJump, PowerUp.Sticky, PowerUp.Cloak, PowerUp.Juice
    };

    /// Applies one perk and returns what to call it on the payout line, or null
    /// when the roll had nothing to give. Writes into `coins` whatever coins the
    /// roll earned.
    ///
    /// A gear activation stocks one charge of a gear the climber isn't running
    /// and activates it. With none free, stamina is refilled instead.
    static string Apply(SaveOrRiskRules.Perk perk, bool coinsCount, ref int coins)
    {
        PlayerController player = MatchSession.Player;

        switch (perk.kind)
        {
            case SaveOrRiskRules.PerkKind.GearActivation:
                if (TryActivateFree(player, out PowerUp gear))
                    return L10n.Get("save_risk.perk.gear", GearName(gear));
                return RefillStamina(player);

            case SaveOrRiskRules.PerkKind.GearCharge:
                PowerUp stocked = BagGear[UnityEngine.Random.Range(0, BagGear.Length)];
                GearCharges.Add(stocked, 1);
                return L10n.Get("save_risk.perk.charge", GearName(stocked));

            case SaveOrRiskRules.PerkKind.CoinJackpot:
                if (!coinsCount || perk.coins <= 0) return null;
                coins += perk.coins;
                return L10n.Get("save_risk.perk.jackpot", perk.coins);

            // Stamina is always the fallback rather than a result of its own.
            default:
                return RefillStamina(player);
        }
    }

    static string RefillStamina(PlayerController player)
    {
        if (player == null) return null;
        // MaxValue leaves it to SetStamina to hold the value within its own bounds.
        player.SetStamina(float.MaxValue);
        return L10n.Get("save_risk.perk.stamina");
    }

    /// Picks, in a random order, the first gear the climber isn't running,
    /// stocks one charge for it and activates it.
    static bool TryActivateFree(PlayerController player, out PowerUp powerUp)
    {
        powerUp = PowerUp.Dash;
        // Activation is skipped for a climber not locally owned, frozen or scripted; the caller
        // then refills stamina.
        if (player == null || !player.IsLocalOwner || player.IsFrozen || player.IsScripted) return false;

        // Starting at a random offset and wrapping visits each gear once in random rotation.
        int start = UnityEngine.Random.Range(0, BagGear.Length);
        for (int i = 0; i < BagGear.Length; i++)
        {
            PowerUp candidate = BagGear[(start + i) % BagGear.Length];

            // Only an empty key. Replacing one already held would overwrite
            // earned gear.
            if (player.HasPowerUp(candidate)) continue;

            // ActivatePowerUp consumes a charge, so the charge is added
            // immediately before it.
            GearCharges.Add(candidate, 1);
            player.ActivatePowerUp(candidate);

            if (player.HasPowerUp(candidate))
            {
                powerUp = candidate;
                return true;
            }

            // It refused. Take the charge back rather than leaving it behind.
            GearCharges.Add(candidate, -1);
            // A refusal stops the search instead of trying the remaining gear.
            return false;
        }

        return false;  // every key is already in use, so the caller refills stamina instead
    }

    static string GearName(PowerUp powerUp) => powerUp switch
    {
        PowerUp.Dash => L10n.Get("hud.powerup.dash"),
        PowerUp.Sticky => L10n.Get("hud.powerup.sticky"),
        PowerUp.Cloak => L10n.Get("hud.powerup.cloak"),
        PowerUp.Juice => L10n.Get("hud.powerup.juice"),
        PowerUp.DoubleJump => L10n.Get("hud.powerup.double_jump"),
        _ => powerUp.ToString().ToUpperInvariant(),
    };

    static void Unhook()
    {
        if (_checkpoints != null)
        {
            _checkpoints.CheckpointReached -= HandleReached;
            _checkpoints.Returning -= HandleReturning;
            _checkpoints.DeferSaves = false;
        }
        _checkpoints = null;
    }
}
