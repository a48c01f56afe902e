using System;
using System.Globalization;
using Kart.Matches;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// This match's run of the monthly challenge - read out of the match that's already
/// starting, and put into the map the player is already standing in.
///
/// <para>The round is started by <see cref="Begin"/> and put away by <see cref="End"/>; in between,
/// <see cref="Tick"/> watches for the player reaching the start region and then the finish.
/// A finish is queued through <see cref="MonthlyChallengeStatus.QueueCompletion"/> - this class
/// never calls the backend itself.</para>
///
/// <para>Online matches only. Practice, Co-Op and replays have no authoritative server, so on
/// those this class stays inactive.</para>
///
/// <para>This month's snapshot (<see cref="MonthlyChallengeStatus"/>) is asked for when the one
/// held isn't current, and the round becomes active once it's there.</para>
/// </summary>
public static class MonthlyChallengeRun
{
    /// <summary>How often a running round is re-tested against its two regions.</summary>
    const float TickSeconds = 0.2f;

    /// <summary>
    /// Written only through SetState and Reset, so Changed is raised on every state change.
    /// </summary>
    public static ChallengeRunState State { get; private set; }

    /// <summary>True while the round is waiting, running, or in its last state.</summary>
    public static bool Active => State is ChallengeRunState.Waiting or ChallengeRunState.Started
                              or ChallengeRunState.Dodged or ChallengeRunState.Completed;

    /// <summary>Where the compass and the waypoint triangle should point, or nothing to show.</summary>
    public static Vector3? MarkerTarget => Area == null ? null
        : State switch
        {
            ChallengeRunState.Waiting => Area.StartMarker,
            ChallengeRunState.Started => Area.FinishMarker,
            _ => null,
        };

    /// <summary>The region and the track this match runs on, else <c>null</c>.</summary>
    public static ChallengeArea Area { get; private set; }

    /// <summary>This month's track, so the result screen can read its name and reward.</summary>
    public static ChallengeDto Challenge { get; private set; }

    /// <summary>True when this round runs on the current dev month override.</summary>
    public static bool DevMonth { get; private set; }

    /// <summary>True once the finish was crossed in this match.</summary>
    public static bool JustCompleted;

    /// <summary>
    /// Incremented by <see cref="Reset"/> - every wait for this month's snapshot records the number when
    /// it's issued, and won't adopt an answer that belongs to an older match.
    /// </summary>
    private static int _match;

    /// <summary>A match started but its region hasn't been looked at yet.</summary>
    private static bool _pending;

    /// <summary>The snapshot request is in flight.</summary>
    private static bool _awaiting;

    /// <summary>This month's snapshot was already asked for in this match.</summary>
    private static bool _asked;

    /// <summary>The match this round belongs to, recorded into the completion.</summary>
    private static string _matchId;

    /// <summary>The month the attempt began in.</summary>
    private static string _month;

    /// <summary>
    /// Kept in unscaled time, so pausing or slowing the game does not hold back region tests.
    /// </summary>
    private static float _nextTick;

    /// <summary>Fires when <see cref="State"/> changes - the panel, the compass and the track all listen.</summary>
    public static event Action Changed;

    /// <summary>Fires once, when the player reaches the start region.</summary>
    public static event Action StartedNow;

    /// <summary>Fires once, the moment the finish is crossed - the celebration plays off this.</summary>
    public static event Action CompletedNow;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOnPlay()
    {
        Reset();
        // Reset bumps the counter, and zeroing it here gives each play session the same starting
        // point.
        _match = 0;
        JustCompleted = false;
        Changed = null;
        StartedNow = null;
        CompletedNow = null;
    }

    // ----- The match's lifecycle ---------------------------------------------

    /// <summary>
    /// Called when a match starts. Clears the previous round and, in a live online match,
    /// marks this one as waiting to be located - asking for this month's snapshot when the
    /// one held isn't current.
    /// </summary>
    public static void Begin()
    {
        // Changed is raised only when something was showing, so a fresh match does not wake
        // listeners for nothing.
        bool wasRunning = State != ChallengeRunState.Inactive;
        Reset();
        if (wasRunning) Raise(Changed);

        // On any other match the round stays Inactive with nothing pending, and Tick does no work.
        if (!InLiveOnlineMatch(out string matchId)) return;

        _matchId = matchId;
        _pending = true;

        // A snapshot that is already current is used as it stands, and TryActivate picks it up on
        // the next tick.
        if (!IsCurrent(MonthlyChallengeStatus.Current)) Ask();
    }

    /// <summary>
    /// Called from Update, at most every <see cref="TickSeconds"/>. Cheap region tests, so there's
    /// no need for a Physics query or a trigger collider on the map.
    /// </summary>
    public static void Tick()
    {
        // Returns early when there is nothing pending and no round running, so idle matches stay
        // cheap.
        if (!_pending && State != ChallengeRunState.Waiting && State != ChallengeRunState.Started)
            return;

        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + TickSeconds;

        // A tick that runs activation skips the region tests until the next tick.
        if (_pending) { TryActivate(); return; }

        // Not while the match is over, the cutscene is up or the HUD is cinematic.
        if (MatchSession.IsOver || MatchIntroCutscene.IsPlaying || HudScreen.Cinematic) return;

        PlayerController player = PlayerController.Local;
        // Tested only while the local player moves under their own control, never while a script
        // carries them.
        if (player == null || !player.IsLocalOwner || player.IsHeldByScript || player.IsScripted) return;

        Vector3 position = player.transform.position;
        if (State == ChallengeRunState.Waiting)
        {
            // Each tick can move the state by at most one step, so reaching the start and then the
            // finish takes two ticks.
            if (Area.InStart(position)) StartChallenge();
        }
        else if (Area.InFinish(position))
        {
            CompleteChallenge();
        }
    }

    /// <summary>
    /// Called when the match goes to its results - puts the round away.
    /// </summary>
    public static void End()
    {
        bool wasRunning = State != ChallengeRunState.Inactive;
        Reset();
        if (wasRunning) Raise(Changed);
    }

    // ----- Activation --------------------------------------------------------

    /// <summary>
    /// Asks for this month's snapshot, and records whether a new one came back.
    /// </summary>
    static async void Ask()
    {
        // The match number is captured before awaiting, so an answer that arrives after Begin or
        // End is dropped.
        int match = _match;
        // Held before the request so the reply can be told apart from the snapshot that was
        // already there.
        ChallengesResponse before = MonthlyChallengeStatus.Current;

        _asked = true;
        _awaiting = true;

        try { await MonthlyChallengeStatus.RefreshAsync(); }
        catch (Exception e) { Debug.LogWarning($"{nameof(MonthlyChallengeRun)}: {e.Message}"); }

        // The match may have changed while this was on the wire.
        if (match != _match) return;

        _awaiting = false;

        ChallengesResponse after = MonthlyChallengeStatus.Current;
        // Only a new, non-null snapshot counts as an answer. Getting the same instance back means
        // the refresh brought nothing.
        _answered = after != null && !ReferenceEquals(after, before);
        // Zeroed so the next Tick acts on the answer straight away instead of waiting up to 0.2 s.
        _nextTick = 0;
    }

    /// <summary>
    /// True once the check has come back with a new snapshot.
    /// </summary>
    static bool _answered;

    static void TryActivate()
    {
        ChallengesResponse status = MonthlyChallengeStatus.Current;
        if (!IsCurrent(status))
        {
            if (!_asked)
            {
                Ask();
                return;
            }

            // While the request is in flight, _pending stays set and each tick returns here.
            if (_awaiting) return;

            // The answer is in and it carries no track - the round goes quiet for this match.
            if (!_answered || status == null || status.Month == null || status.Challenge == null)
            {
                _pending = false;
                Debug.LogWarning($"{nameof(MonthlyChallengeRun)}: no word on this month's challenge; not tracked this match.");
                return;
            }
        }

        // From here on activation is decided once: any early return below leaves the round
        // Inactive for the rest of the match.
        _pending = false;
        if (MatchSession.IsOver) return;

        ChallengeDto challenge = status.Challenge;
        if (string.IsNullOrEmpty(challenge.Key)) return;

        ChallengeArea area = ChallengeAreas.Find(challenge.Key);
        if (area == null) return;

        // Prefer the server's scene when it sent one, and fall back to the client's catalogue otherwise.
        string scene = string.IsNullOrEmpty(challenge.Scene) ? area.Scene : challenge.Scene;

        // Not the track's scene - nothing to run here.
        if (SceneManager.GetActiveScene().name != scene) return;

        Area = area;
        Challenge = challenge;
        _month = status.Month.Key;
        DevMonth = status.TimeTravel != null && status.TimeTravel.Dev;

        // A finish already sent or still queued for this month opens the round as Completed, so it
        // can't be finished twice.
        SetState(MonthlyChallengeStatus.CompletedThisMonth || MonthlyChallengeStatus.HasQueuedCompletion(_month)
            ? ChallengeRunState.Completed
            : ChallengeRunState.Waiting);
    }

    // ----- The round ---------------------------------------------------------

    static void StartChallenge()
    {
        SetState(ChallengeRunState.Started);
        GameFeel.ChallengeStarted();

        // After SetState, so a banner that asks State for anything sees Started, not Waiting.
        Raise(StartedNow);
    }

    static void CompleteChallenge()
    {
        // Queued before the state changes, so a Changed listener can already see the queued
        // completion.
        MonthlyChallengeStatus.QueueCompletion(_matchId, _month, Challenge.Key);
        JustCompleted = true;

        SetState(ChallengeRunState.Completed);
        GameFeel.ChallengeCompleted();
        Raise(CompletedNow);
    }

    // ----- Checks ------------------------------------------------------------

    static bool InLiveOnlineMatch(out string matchId)
    {
        matchId = null;
        // A dedicated server and offline modes return false before the network state is looked at.
        if (GameServerBootstrap.IsGameServer || !GlobalScript.CurrentGameMode.IsOnline()) return false;
        if (!NetworkClient.isConnected) return false;

        NetworkManager manager = NetworkManager.singleton;
        MatchmakingService matchmaking = manager != null ? manager.GetComponent<MatchmakingService>() : null;
        if (matchmaking == null || matchmaking.Current != MatchmakingService.State.InGame) return false;

        MatchAssignment assignment = matchmaking.Assignment;
        if (assignment == null || string.IsNullOrEmpty(assignment.matchId)) return false;

        matchId = assignment.matchId;
        return true;
    }

    /// <summary>
    /// True when the held snapshot is actually this month's - a stale one (a match lingering past
    /// midnight, or a dev clock that's been snapped back) is never acted on.
    /// </summary>
    static bool IsCurrent(ChallengesResponse status)
    {
        if (status == null || status.Month == null || status.Challenge == null) return false;

        string dev = MonthlyChallengeStatus.DevMonth;
        // With a dev month set, only its key is compared, and the calendar and end time are
        // ignored.
        if (dev != null) return status.Month.Key == dev;

        // The invariant culture keeps the key in the form "2025-03" whatever the device locale.
        if (status.Month.Key != DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture))
            return false;

        // A month whose window has already ended is over, even if it still carries this month's name.
        return !DateTimeOffset.TryParse(status.Month.EndsAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset endsAt) || endsAt > DateTimeOffset.UtcNow;
    }

    // ----- Plumbing ----------------------------------------------------------

    static void SetState(ChallengeRunState state)
    {
        if (State == state) return;
        State = state;
        Raise(Changed);
    }

    /// <summary>Blanks everything this class holds for the round.</summary>
    static void Reset()
    {
        // Bump the match counter so any in-flight ask from the old match doesn't land in this one.
        _match++;

        _pending = false;
        _asked = false;
        _awaiting = false;
        _answered = false;
        _matchId = null;
        _month = null;
        _nextTick = 0;
        State = ChallengeRunState.Inactive;
        Area = null;
        Challenge = null;
        DevMonth = false;
    }

    static void Raise(Action handler)
    {
        // A listener that throws is logged, so the remaining state change and the events after it
        // still go ahead.
        try { handler?.Invoke(); }
        catch (Exception e) { Debug.LogError($"{nameof(MonthlyChallengeRun)}: a listener threw - {e}"); }
    }
}
