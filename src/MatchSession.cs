/*
 * Holds the local player's current run as static state. Begin resets the counters and the coin,
 * objective and challenge services, finds the scene's beacon navigator, goal and checkpoints, and
 * subscribes to respawn and coin events. StartClock and Finish time the run, and End unhooks the
 * events. Each respawn counts as a fall and costs a life, while every hundred coins collected
 * gives lives back, up to the starting count. The risk values measure how far the player has
 * climbed from the reached checkpoint toward the next beacon or the goal.
 */
using System;
using JetBrains.Annotations;
using Mirror;
using UnityEngine;
using UnityEngine.Scripting;

/// <summary>
/// The run the local player is on - checkpoint, height percentage, falls, collected coins.
/// </summary>
public static class MatchSession
{
    /// <summary>
    /// AltitudeFeet multiplies world y by this, treating one unit as a metre, so y = 10 gives about
    /// 32.8 feet.
    /// </summary>
    const float FeetPerMetre = 3.28084f;

    public const int RiskWarnAbove = 50;

    public const int RiskHighAbove = 75;

    /// <summary>
    /// Found in Begin and set to null by Unhook, so every getter that reads them falls back to 0
    /// when they are absent.
    /// </summary>
    static BeaconCheckpoints _checkpoints;
    static BeaconNavigator _navigator;
    static VPlatformGoal _goal;

    static float _clockStartedAt;
    /// <summary>
    /// Holds Elapsed once the clock stops; it stays 0 if the clock never started.
    /// </summary>
    static float _stoppedAt;

    /// <summary>Three lives. A fall uses one.</summary>
    public const int StartingLives = 3;

    /// <summary>This many collected coins give one back.</summary>
    public const int CoinsPerExtraLife = 100;

    /// <summary>
    /// Lives already granted from coins, stored as total / CoinsPerExtraLife at the last grant, so
    /// only newly crossed hundreds grant more.
    /// </summary>
    static int _livesFromCoins;

    public static bool ClockRunning { get; private set; }
    /// <summary>Frozen at <see cref="Finish"/>.</summary>
    public static float Elapsed => ClockRunning ? Time.time - _clockStartedAt : _stoppedAt;
    public static int Falls { get; private set; }
    public static int CoinsOnRoute { get; private set; }
    /// <summary>Every coin counted since the run began.</summary>
    public static int CoinsCollected => CoinTracker.Count;
    /// <summary>The wallet plus what <see cref="MatchCoinsService"/> has not posted.</summary>
    public static int CoinsBalance => Wallet.Coins + (MatchCoinsService.Reported ? 0
        : CoinsCollected + MatchObjectives.BonusEarned + SaveOrRisk.CoinsEarned);
    /// <summary>
    /// Adds one to the checkpoint index, so index 2 reports 3 reached.
    /// </summary>
    public static int CheckpointsReached => _checkpoints != null ? _checkpoints.CheckpointIndex + 1 : 0;
    public static int CheckpointCount
        => _navigator != null && _navigator.chain != null ? _navigator.chain.Length : 0;

    public static PlayerController Player
        => GameManager.Instance != null ? GameManager.Instance.MyPlayer : null;

    public static float AltitudeFeet
        => Player != null ? Player.transform.position.y * FeetPerMetre : 0f;

    public static float HeightFraction
    {
        get
        {
            GameManager gm = GameManager.Instance;
            PlayerController player = Player;
            if (gm == null || player == null) return 0f;
            // An empty or inverted height range returns 0 instead of dividing by zero or a
            // negative span; with min 0, max 200 and y 50 the result is 0.25.
            if (gm.maximumHeight <= gm.minimumHeight) return 0f;
            return Mathf.Clamp01(
                (player.transform.position.y - gm.minimumHeight)
                / (gm.maximumHeight - gm.minimumHeight));
        }
    }

    /// <summary>How far along this leg the player is, 0..1.</summary>
    public static float Risk01 => LegFraction(stake: true);

    public static int RiskPercent => Mathf.RoundToInt(Risk01 * 100f);

    public static float ClimbRisk01 => LegFraction(stake: false);

    public static int ClimbRiskPercent => Mathf.RoundToInt(ClimbRisk01 * 100f);

    /// <summary>
    /// The comparison is strict, so 75% is not danger but 76% is.
    /// </summary>
    public static bool Danger => ClimbRiskPercent > RiskHighAbove;

    public static bool LocalReachedSummit { get; set; }

    static float LegFraction(bool stake)
    {
        PlayerController player = Player;
        // With stake true, TryGetLeg may start the leg at the checkpoint anchor rather than at the
        // beacon.
        if (player == null || !TryGetLeg(stake, out Vector3 from, out Vector3 to)) return 0f;
        // The span is at least 40 units: from y 100 to y 120 with the player at 110 gives 10 / 40
        // = 0.25, not 0.5.
        float span = Mathf.Max(to.y - from.y, 40f);
        return Mathf.Clamp01((player.transform.position.y - from.y) / span);
    }

    public static bool IsOver { get; private set; }

    /// <summary>True when the finish was won by this computer's team.</summary>
    public static bool Won => IsOver && WinningTeam >= 0 && WinningTeam == LocalTeam;

    public static int LocalTeam
    {
        get
        {
            NetworkManager manager = NetworkManager.singleton;
            MatchAssignment assignment = manager != null
                ? manager.GetComponent<MatchmakingService>()?.Assignment
                : null;
            // Falls back to team 0 when there is no manager, no matchmaking service or no
            // assignment.
            return assignment != null ? assignment.team : 0;
        }
    }

    public static event Action OutOfLives;
    /// <summary>A life was taken.</summary>
    public static event Action LifeLost;

    /// <summary>
    /// SubsystemRegistration runs as play starts, so static state from a previous play session does
    /// not survive when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOnPlay() => Clear();

    public static void Begin(MatchObjectiveSet objectives = null,
        SaveOrRiskRules saveOrRisk = null)
    {
        // Clear unhooks any earlier subscriptions first, so calling Begin again does not add the
        // handlers twice.
        Clear();
        CoinTracker.Reset();
        MatchCoinsService.Reset();
        MatchObjectives.Begin(objectives);
        MonthlyChallengeRun.Begin();
        GearCharges.ClearWorldFound();
        CoinsOnRoute = UnityEngine.Object.FindObjectsByType<MapCoin>(FindObjectsInactive.Include).Length;
        _navigator = UnityEngine.Object.FindAnyObjectByType<BeaconNavigator>();
        _goal = UnityEngine.Object.FindAnyObjectByType<VPlatformGoal>();
        _checkpoints = UnityEngine.Object.FindAnyObjectByType<BeaconCheckpoints>();
        if (_checkpoints != null)
            _checkpoints.Respawned += HandleRespawned;
        CoinTracker.Changed += HandleCoins;
        SaveOrRisk.Begin(saveOrRisk, _checkpoints);
    }

    public static void StartClock()
    {
        // The clock starts only once, and never after Finish.
        if (ClockRunning || IsOver) return;
        ClockRunning = true;
        _clockStartedAt = Time.time;
    }

    /// <remarks>Freezes <see cref="Elapsed"/>.</remarks>
    public static void Finish(int winningTeam)
    {
        if (IsOver) return;
        // Elapsed is read while ClockRunning is still true, so it gives the live time before it
        // switches to returning _stoppedAt.
        if (ClockRunning) _stoppedAt = Elapsed;
        ClockRunning = false;
        IsOver = true;
        // Set before Settle because Won reads WinningTeam.
        WinningTeam = winningTeam;
        SaveOrRisk.Settle(Won);
        MatchObjectives.Refresh();
        MatchCoinsService.BankAsync();
    }

    /// <summary>
    /// Leaves IsOver, Falls and Lives untouched, so results can still be read; the next Begin
    /// resets them.
    /// </summary>
    public static void End()
    {
        MatchObjectives.Refresh();
        MonthlyChallengeRun.End();
        SaveOrRisk.End();
        Unhook();
        MatchCoinsService.BankAsync();
    }

    static bool TryGetLeg(bool stake, out Vector3 from, out Vector3 to)
    {
        from = to = Vector3.zero;
        NavBeacon[] chain = _navigator != null ? _navigator.chain : null;
        int checkpoint = _checkpoints != null ? _checkpoints.ReachedIndex : -1;
        // Fails when there is no chain, no checkpoint reached yet (index -1), an out-of-range
        // index or a destroyed beacon.
        if (chain == null || checkpoint < 0 || checkpoint >= chain.Length
            || chain[checkpoint] == null)
            return false;
        from = chain[checkpoint].transform.position;
        if (stake && _checkpoints.TryGetAnchor(out Vector3 anchor)) from = anchor;
        if (checkpoint + 1 < chain.Length && chain[checkpoint + 1] != null)
        {
            to = chain[checkpoint + 1].transform.position;
            return true;
        }
        // Past the last beacon the leg ends at the goal, and it fails if there is no goal.
        if (_goal == null) return false;
        to = _goal.transform.position;
        return true;
    }

    static void Clear()
    {
        Unhook();
        ClockRunning = false;
        _clockStartedAt = 0f;
        _stoppedAt = 0f;
        Falls = 0;
        CoinsOnRoute = 0;
        IsOver = false;
        WinningTeam = -1;
        Lives = StartingLives;
        _livesFromCoins = 0;
        LocalReachedSummit = false;
        SaveOrRisk.Clear();
    }

    static void Unhook()
    {
        if (_checkpoints != null)
            _checkpoints.Respawned -= HandleRespawned;
        CoinTracker.Changed -= HandleCoins;
        _checkpoints = null;
        _navigator = null;
        _goal = null;
    }

    static void HandleRespawned(int checkpoint)
    {
        Falls++;
        LoseLife();
    }

    /// <summary>
    /// With a total of 250, earned is 2; if one life was already granted, one more is added, capped
    /// at StartingLives. The counter still advances when the cap absorbs the grant, so those coins
    /// give nothing later.
    /// </summary>
    static void HandleCoins(int total)
    {
        if (IsOver) return;
        int earned = total / CoinsPerExtraLife;
        if (earned <= _livesFromCoins) return;
        Lives = Mathf.Min(StartingLives, Lives + (earned - _livesFromCoins));
        _livesFromCoins = earned;
    }

    static void LoseLife()
    {
        // Lives never drop below zero, so OutOfLives fires only on the step that reaches zero.
        if (IsOver || Lives <= 0) return;
        Lives--;
        LifeLost?.Invoke();
        if (Lives <= 0) OutOfLives?.Invoke();
    }

    /// <summary>
    /// -1 means no winner yet; Won needs a value of at least 0.
    /// </summary>
    public static int WinningTeam { get; private set; } = -1;

    public static int Lives { get; private set; } = StartingLives;
}
