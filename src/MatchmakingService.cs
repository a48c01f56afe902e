using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Mirror;
using Nakama;
using UnityEngine;

/// <summary>
/// Client-side orchestrator for the online queue: Nakama matchmaking on the
/// control plane, then a hand-off to an authoritative Mirror game server on the
/// data plane.
/// </summary>
[RequireComponent(typeof(NetworkManager))]
public class MatchmakingService : MonoBehaviour
{
    //
    // Public events for the lobby UI
    //

    public static event Action<string> OnStatus;
    public static event Action<int> OnPlayerCount;
    public static event Action OnLobbyClosed;

    /// <summary>Fires when the server announces the roster changed (join or leave).</summary>
    public static event Action<MatchRoster> OnRosterChanged;

    /// <summary>
    /// Fires once we know where we are playing, before the client connects to the
    /// game server.
    /// </summary>
    public static event Action<MatchAssignment> OnMatchReady;
    public static event Action<string> OnError;

    /// <summary>Fires when the client is about to change scene into a match.</summary>
    public static event Action<MatchAssignment> OnMatchLaunching;

    //
    // Public state
    //

    public enum State
    {
        Idle,
        Connecting,
        Searching,
        Matched,
        Launching,
        InGame,
        Failed,
    }

    public State Current { get; private set; } = State.Idle;
    public GameMode QueuedMode { get; private set; }

    /// <summary>The assignment received from the authority server, if any.</summary>
    public MatchAssignment Assignment { get; private set; }

    /// <summary>The roster most recently announced by the server, if any.</summary>
    public MatchRoster LastRoster { get; private set; }

    //
    // Configuration
    //

    [Header("Config")]
    [SerializeField] private OnlineConfig config;
    [Header("Scenes")]
    public string homeSceneName = "Home";

    public OnlineConfig Config => config;

    private NetworkManager _manager;

    private ISocket Socket => NakamaConnection.Instance.Socket;

    private Nakama.IMatchmakerTicket _ticket;
    private string _sessionMatchId;   // the match joined after matchmaking, if any
    private Coroutine _timeoutRoutine;

    /// <summary>Waits out the match intro before connecting to the game server.</summary>
    private Coroutine _introRoutine;

    /// <summary>When the client may connect to the game server (Time.realtimeSinceStartup).</summary>
    public float LaunchAt { get; private set; }
    private bool _socketHandlersBound;

    private void Awake()
    {
        _manager = GetComponent<NetworkManager>();

        if (config != null)
        {
            return;
        }
        Debug.LogError("MatchmakingService: no OnlineConfig assigned - online play is disabled.", this);
    }

    private void OnDestroy()
    {
        UnbindSocketHandlers();
    }

    //
    // Queueing
    //

    /// <summary>Join the queue and wait for the server to form a match.</summary>
    public async void Queue(GameMode mode)
    {
        // Only Idle or Failed may start a queue. Any other state means a ticket, session match or
        // launch is already in flight.
        if (Current != State.Idle && Current != State.Failed)
        {
            Debug.LogWarning($"MatchmakingService: already busy ({Current}); ignoring Queue({mode}).");
            return;
        }

        if (!mode.IsOnline())
        {
            Debug.LogError($"MatchmakingService: {mode} is not an online mode.");
            return;
        }

        QueuedMode = mode;
        GlobalScript.CurrentGameMode = mode;
        Assignment = null;
        LastRoster = null;

        SetState(State.Connecting, L10n.Get("matchmaking.connecting"));
        OnPlayerCount?.Invoke(0);

        NakamaConnection connection = NakamaConnection.Instance;
        bool ok = await connection.ConnectAsync(config);
        if (!ok)
        {
            Fail(L10n.Get("common.server_unreachable"));
            return;
        }

        await connection.EnsureFreshSessionAsync();

        // Handlers are bound before the ticket is added, so a match that forms right away still
        // reaches HandleMatchmakerMatched.
        BindSocketHandlers();

        try
        {
            string modeKey = mode.ToModeKey();
            int count = mode.PlayerCount();

            (double mmr, int tierRank) standing = await FetchStandingAsync();
            // Kept in fields because WidenOverTime and ReissueTicketAsync rebuild the query from
            // them.
            _tierRank = standing.tierRank;
            _wideningStep = 0;

            // Stored so that every reissued ticket carries the same properties as the first one.
            _stringProps = new Dictionary<string, string>
            {
                { "mode", modeKey },
                { "queue", QueueRandom },
            };

            _numericProps = new Dictionary<string, double>
            {
                { "mmr", standing.mmr },
                { "tier_rank", standing.tierRank },
            };

            // Min and max are both the mode's player count, so only full matches form.
            _ticket = await Socket.AddMatchmakerAsync(
                BuildQuery(modeKey, QueueRandom, _tierRank, TierSpreads[0].spread),
                count, count, _stringProps, _numericProps);

            // A cancel or failure while connecting drops the new ticket instead of searching.
            if (Current != State.Connecting)
            {
                await SafeRemoveTicketAsync();
                return;
            }

            SetState(State.Searching, L10n.Get("matchmaking.searching", mode.DisplayName()));
            OnPlayerCount?.Invoke(1);

            // The timeout runs alongside widening. If it fires first, Fail stops widening and
            // removes the ticket.
            StartTimeout(config.matchmakingTimeoutSeconds, L10n.Get("matchmaking.no_match"));
            StartWidening(modeKey, count);
        }
        catch (Exception e)
        {
            // A ban is recognised only by the text of the exception message.
            if (ModerationService.IsBanError(e.Message))
            {
                FailBanned();
                return;
            }
            Fail(L10n.Get("matchmaking.queue_failed", e.Message));
        }
    }

    /// <summary>Matchmaking refused because the account is banned: say why instead of failing generically.</summary>
    private void FailBanned()
    {
        // This call is not awaited, so BanMessage reads whatever ActiveBan holds at this moment.
        ModerationService.RefreshBanAsync();
        Fail(ModerationService.BanMessage(ModerationService.ActiveBan));
    }

    //
    // Party queueing
    //
    // Unlike Queue(), these methods do NOT open the socket themselves: they
    // assume the shared socket is already connected.

    public const string QueueRandom = "random";
    public const string QueueParty  = "party";

    /// <summary>
    /// For a party member: wait for the match formed by the leader's ticket.
    /// </summary>
    public void EnterPartyQueue(GameMode mode)
    {
        // Busy callers are ignored silently, unlike Queue, which logs a warning.
        if (Current != State.Idle && Current != State.Failed)
        {
            return;
        }

        QueuedMode = mode;
        GlobalScript.CurrentGameMode = mode;

        // If the socket is null, nothing is bound and no match can arrive. Only the timeout below
        // will end the search.
        BindSocketHandlers();

        SetState(State.Searching, L10n.Get("matchmaking.searching_party", mode.DisplayName()));
        StartTimeout(config.matchmakingTimeoutSeconds, L10n.Get("matchmaking.no_match"));
    }

    /// <summary>
    /// Ticket the whole party as the leader.
    ///
    /// Returns the ticket for the caller to cancel; the match it forms comes over
    /// the match-state subscription, handled by the normal match path below.
    /// </summary>
    public async Task<string> QueueAsPartyLeaderAsync(GameMode mode, string partyId)
    {
        string modeKey = mode.ToModeKey();
        int count = mode.PlayerCount();

        (double mmr, int tierRank) standing = await FetchStandingAsync();

        _stringProps = new Dictionary<string, string>
        {
            { "mode", modeKey },
            { "queue", QueueParty },
        };
        // Party tickets carry no tier_rank, and BuildQuery ignores tiers for the party queue
        // anyway.
        _numericProps = new Dictionary<string, double> { { "mmr", standing.mmr } };

        BindSocketHandlers();

        IPartyMatchmakerTicket ticket = await Socket.AddMatchmakerPartyAsync(
            partyId,
            BuildQuery(modeKey, QueueParty, standing.tierRank, 0),
            count, count, _stringProps, _numericProps);

        // State changes only after the ticket exists, so an exception from AddMatchmakerPartyAsync
        // reaches the caller with state untouched. The ticket is not kept in _ticket, so Cancel
        // and Fail never remove it; the caller owns it.
        QueuedMode = mode;
        GlobalScript.CurrentGameMode = mode;

        SetState(State.Searching, L10n.Get("matchmaking.searching_party", mode.DisplayName()));
        StartTimeout(config.matchmakingTimeoutSeconds, L10n.Get("matchmaking.no_match"));

        return ticket.Ticket;
    }

    //
    // Tier widening
    //
    // The ticket is replaced on a schedule with one that accepts a wider tier range.

    /// <summary>Schedule: same tier, then ±1, then ±2, then all tiers; times in seconds since queueing.</summary>
    private static readonly (float afterSeconds, int spread)[] TierSpreads = new (float afterSeconds, int spread)[]
    {
        (0f,  0),
        (15f, 1),
        (30f, 2),
        (45f, 3),
    };

    private int _tierRank;
    private int _wideningStep;
    private Dictionary<string, string> _stringProps;
    private Dictionary<string, double> _numericProps;
    private Coroutine _widening;

    /// <summary>
    /// Query for a tier window. Tiers are ranks 0 .. 3, not MMR; party tickets and
    /// the widest spread match any tier.
    /// </summary>
    private static string BuildQuery(string modeKey, string queue, int tierRank, int spread)
    {
        // Each "+" term is required. For example, mode "duel" with queue "random" gives
        // "+properties.mode:duel +properties.queue:random".
        string query = $"+properties.mode:{modeKey} +properties.queue:{queue}";

        // The last entry's spread (3) drops the tier clause entirely, so any tier matches.
        if (queue == QueueParty || spread >= TierSpreads[TierSpreads.Length - 1].spread)
        {
            return query;
        }

        int low = Mathf.Max(0, tierRank - spread);
        // Clamped to ranks 0 .. 3. For example, tierRank 0 with spread 1 gives 0..1, and tierRank
        // 2 with spread 2 gives 0..3.
        int high = Mathf.Min(3, tierRank + spread);

        return query + $" +properties.tier_rank:>={low} +properties.tier_rank:<={high}";
    }

    private void StartWidening(string modeKey, int count)
    {
        StopWidening();
        _widening = StartCoroutine(WidenOverTime(modeKey, count));
    }

    private void StopWidening()
    {
        if (_widening != null)
        {
            StopCoroutine(_widening);
            _widening = null;
        }
    }

    private IEnumerator WidenOverTime(string modeKey, int count)
    {
        // With four entries, the ticket is reissued three times: at 15, 30 and 45 seconds.
        while (_wideningStep < TierSpreads.Length - 1)
        {
            (float afterSeconds, int spread) next = TierSpreads[_wideningStep + 1];
            float wait = next.afterSeconds - TierSpreads[_wideningStep].afterSeconds;
            yield return new WaitForSeconds(wait);

            // Checked after the wait, so a match, failure or cancel during the wait stops widening
            // without reissuing.
            if (Current != State.Searching)
            {
                yield break;
            }

            // Advanced before the reissue, so the schedule moves on even if the reissue fails.
            _wideningStep++;

            Task reissue = ReissueTicketAsync(modeKey, count, next.spread);
            // The coroutine polls each frame until the reissue finishes, so two reissues never
            // overlap.
            while (!reissue.IsCompleted)
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Swap the ticket for one with the wider window: remove the current ticket,
    /// then add the new one.
    /// </summary>
    private async Task ReissueTicketAsync(string modeKey, int count, int spread)
    {
        try
        {
            // The old ticket is removed before the new one is added. In between, the player holds
            // no ticket.
            if (_ticket != null)
            {
                await Socket.RemoveMatchmakerAsync(_ticket);
            }

            // A cancel, match or failure during the removal ends the reissue.
            if (Current != State.Searching)
            {
                return;
            }

            _ticket = await Socket.AddMatchmakerAsync(
                BuildQuery(modeKey, QueueRandom, _tierRank, spread),
                count, count, _stringProps, _numericProps);

            if (Current != State.Searching)
            {
                await SafeRemoveTicketAsync();
                return;
            }

            // Status text switches to "all tiers" once the widest spread is reached.
            SetState(State.Searching, L10n.Get(spread >= TierSpreads[TierSpreads.Length - 1].spread
                ? "matchmaking.searching_all_tiers"
                : "matchmaking.widening"));
        }
        catch (Exception e)
        {
            if (ModerationService.IsBanError(e.Message))
            {
                FailBanned();
                return;
            }
            Fail(L10n.Get("matchmaking.widen_failed", e.Message));
        }
    }

    private async Task<(double mmr, int tierRank)> FetchStandingAsync()
    {
        try
        {
            IApiRpc rpc = await NakamaConnection.Instance.Client.RpcAsync(
                NakamaConnection.Instance.Session,
                "rpc_get_profile",
                "{}");

            ProfileRpcResponse response = JsonUtility.FromJson<ProfileRpcResponse>(rpc.Payload);

            // A missing response or profile falls back to 1000 MMR and tier 0, the same defaults
            // as the catch path.
            double mmr = response?.profile?.mmr ?? 1000.0;
            int tierRank = response?.profile?.tier_rank ?? 0;

            return (mmr, tierRank);
        }
        catch (Exception e)
        {
            // Fall back to the default standing.
            Debug.LogWarning("Matchmaking: could not read standing (" + e.Message + "); using defaults.");
            return (1000.0, 0);
        }
    }

    /// <summary>
    /// JsonUtility maps JSON keys to field names, so renaming these fields breaks parsing.
    /// </summary>
    [Serializable]
    private class ProfileRpcResponse
    {
        public ProfilePayload profile;
    }

    [Serializable]
    private class ProfilePayload
    {
        public double mmr;
        public int tier_rank;
    }

    /// <summary>
    /// Leave the queue or back out of a match.
    /// </summary>
    public async void Cancel()
    {
        // Coroutines are stopped first so none of them can call Fail during the awaits below. The
        // ticket and session match are released before Mirror is stopped, and handlers are unbound
        // last.
        StopWidening();

        StopTimeout();
        StopIntro();
        await SafeRemoveTicketAsync();
        await SafeLeaveSessionMatchAsync();
        TeardownMirror();
        UnbindSocketHandlers();
        SetState(State.Idle, L10n.Get("matchmaking.cancelled"));
        OnLobbyClosed?.Invoke();

        // When the NetworkManager has an offline scene, Mirror loads it on stop, so no manual
        // scene change is made here.
        if (!string.IsNullOrWhiteSpace(_manager.offlineScene))
        {
            return;
        }
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != homeSceneName)
        {
            LoadingOverlay.Instance?.LoadScene(homeSceneName, LoadingOverlay.Reason.ReturnHome);
        }
    }

    /// <summary>Intentional exit from a live match back to the main menu, e.g. on endgame.</summary>
    public void QuitToHome()
    {
        // Cancel is async void, so this returns before the cleanup finishes.
        Cancel();
    }

    //
    // Nakama socket handlers
    //

    /// <summary>
    /// The Nakama socket is a shared connection, so the handlers are bound once
    /// and tracked with a flag.
    /// </summary>
    private void BindSocketHandlers()
    {
        // Guards against adding handlers twice. If the socket is null, the flag stays false so a
        // later call can bind.
        if (_socketHandlersBound || Socket == null)
        {
            return;
        }

        Socket.ReceivedMatchmakerMatched += HandleMatchmakerMatched;
        Socket.ReceivedMatchState += HandleMatchState;
        NakamaConnection.OnDisconnected += HandleNakamaDisconnected;
        _socketHandlersBound = true;
    }

    private void UnbindSocketHandlers()
    {
        if (!_socketHandlersBound)
        {
            return;
        }

        // If the socket is gone, only the static disconnect event is unbound.
        if (Socket != null)
        {
            Socket.ReceivedMatchmakerMatched -= HandleMatchmakerMatched;
            Socket.ReceivedMatchState -= HandleMatchState;
        }

        NakamaConnection.OnDisconnected -= HandleNakamaDisconnected;
        _socketHandlersBound = false;
    }

    private async void HandleMatchmakerMatched(IMatchmakerMatched matched)
    {
        // Matches arriving outside Searching are ignored, for example after Cancel.
        if (Current != State.Searching)
        {
            return;
        }

        // The matchmaker consumed the ticket. Clearing it stops Cancel and Fail from trying to
        // remove it.
        _ticket = null;
        LastRoster = null;
        StopTimeout();

        SetState(State.Matched, L10n.Get("matchmaking.found_preparing"));

        try
        {
            IMatch session = await Socket.JoinMatchAsync(matched.MatchId);
            _sessionMatchId = session.Id;

            // A cancel or failure during the join leaves the session match again.
            if (Current != State.Matched)
            {
                await SafeLeaveSessionMatchAsync();
                return;
            }

            // Wait for the server to assign a game server.
            StartTimeout(config.matchReadyTimeoutSeconds, L10n.Get("matchmaking.start_failed"));
        }
        catch (Exception e)
        {
            Fail(L10n.Get("matchmaking.join_failed", e.Message));
        }
    }

    private void HandleMatchState(IMatchState state)
    {
        // Every opcode's payload is decoded as UTF-8 JSON.
        string json = Encoding.UTF8.GetString(state.State);

        switch (state.OpCode)
        {
            // Opcodes are numbers agreed with the server: 1 assigned, 2 cancelled, 3 roster.
            case 3: // roster
                {
                    MatchRoster roster = JsonUtility.FromJson<MatchRoster>(json);
                    // A roster updates the UI only and never changes State.
                    if (roster != null)
                    {
                        LastRoster = roster;
                        OnRosterChanged?.Invoke(roster);
                        OnPlayerCount?.Invoke(roster.Count);

                        GameMode mode = QueuedMode;
                        OnStatus?.Invoke(L10n.Get("matchmaking.found_ready",
                            roster.Count, mode.PlayerCount()));
                    }
                    break;
                }
            case 1: // assigned
                {
                    MatchAssignment assignment = JsonUtility.FromJson<MatchAssignment>(json);
                    // An invalid or unparsable assignment ends matchmaking instead of connecting
                    // to a bad endpoint.
                    if (assignment == null || !assignment.IsValid)
                    {
                        Fail(L10n.Get("matchmaking.invalid_assignment"));
                        return;
                    }

                    LaunchInto(assignment);
                    break;
                }
            case 2: // cancelled
                {
                    MatchCancelled cancelled = JsonUtility.FromJson<MatchCancelled>(json);
                    // A missing payload or reason maps to the generic message.
                    Fail(FriendlyCancelReason(cancelled != null ? cancelled.reason : null));
                    break;
                }
            default:
                {
                    // Unknown opcodes are ignored so the protocol can grow.
                    break;
                }
        }
    }

    private void HandleNakamaDisconnected(string reason)
    {
        if (Current == State.InGame || Current == State.Launching)
        {
            // The data plane (Mirror) does not depend on Nakama once connected.
            return;
        }

        // After Cancel the state is Idle, and a late disconnect is not reported as a failure.
        if (Current == State.Idle)
        {
            return;
        }

        Fail(L10n.Get("matchmaking.connection_lost"));
    }

    //
    // Game server hand-off
    //

    private void LaunchInto(MatchAssignment assignment)
    {
        // Stops the match-ready timeout started in HandleMatchmakerMatched.
        StopTimeout();
        Assignment = assignment;

        SetState(State.Launching, L10n.Get("matchmaking.joining"));
        Debug.Log($"Matchmaking: assigned to {assignment}");

        // A negative intro is treated as 0, and a missing config connects immediately.
        float intro = config != null ? Mathf.Max(0f, config.matchIntroSeconds) : 0f;
        // Real time ignores Time.timeScale. For example, intro 3 at time 100 gives LaunchAt 103.
        LaunchAt = Time.realtimeSinceStartup + intro;

        OnMatchReady?.Invoke(assignment);
        // The session match only served to deliver the assignment. Leaving it is not awaited, and
        // _sessionMatchId is cleared once that finishes.
        SafeLeaveSessionMatchAsync();

        // An earlier intro is stopped, so a second assignment replaces the first.
        StopIntro();
        if (intro > 0f)
        {
            _introRoutine = StartCoroutine(ConnectAfterIntro(assignment));
            return;
        }

        ConnectTo(assignment);
    }

    private IEnumerator ConnectAfterIntro(MatchAssignment assignment)
    {
        while (Time.realtimeSinceStartup < LaunchAt)
        {
            yield return null;
        }
        _introRoutine = null;

        // Reference comparison: a cancel or a newer assignment during the wait stops this connect.
        if (Current != State.Launching || Assignment != assignment)
        {
            yield break;
        }
        ConnectTo(assignment);
    }

    private void StopIntro()
    {
        if (_introRoutine != null)
        {
            StopCoroutine(_introRoutine);
            _introRoutine = null;
        }
    }

    private void ConnectTo(MatchAssignment assignment)
    {
        // Fires before the launcher is found, so listeners see it even when connecting then fails.
        OnMatchLaunching?.Invoke(assignment);

        GameServerLauncher launcher = GetComponent<GameServerLauncher>();
        if (launcher == null)
        {
            Fail("GameServerLauncher is missing from the network rig.");
            return;
        }

        bool started = launcher.Connect(assignment);
        if (!started)
        {
            Fail(L10n.Get("matchmaking.connect_failed"));
            return;
        }

        // The launcher reports back through HandleGameServerConnected / HandleGameServerDisconnected.
    }

    /// <summary>Called by GameServerLauncher once Mirror reports a connected, authenticated client.</summary>
    public void HandleGameServerConnected()
    {
        // Late or repeated callbacks outside Launching are ignored.
        if (Current != State.Launching)
        {
            return;
        }

        SetState(State.InGame, L10n.Get("matchmaking.in_match"));
        Debug.Log("Matchmaking: connected to game server.");

        if (Assignment != null)
        {
            VoiceChatService.EnsureExists();
            VoiceChatService.Instance.JoinForMatchAsync(Assignment.matchId, Assignment.team);
        }
    }

    /// <summary>Called by GameServerLauncher when Mirror reports the connection has dropped.</summary>
    public void HandleGameServerDisconnected()
    {
        LeaveVoice();

        switch (Current)
        {
            // A drop before connecting is reported as a failure with the endpoint. A drop
            // mid-match returns home through Cancel, ending in Idle rather than Failed.
            case State.Launching:
                string endpoint = Assignment != null ? $"{Assignment.host}:{Assignment.port}" : L10n.Get("matchmaking.the_game_server");
                Fail(L10n.Get("matchmaking.game_server_unreachable", endpoint));
                break;
            case State.InGame:
                QuitToHome();
                break;
        }
    }

    private void TeardownMirror()
    {
        // Host is checked first because a host has both an active server and a connected client.
        if (NetworkServer.active && NetworkClient.isConnected)
        {
            _manager.StopHost();
        }
        else if (NetworkClient.isConnected || NetworkClient.active)
        {
            _manager.StopClient();
        }
        else if (NetworkServer.active)
        {
            _manager.StopServer();
        }
    }

    //
    // Nakama local cleanup helpers
    //

    private async Task SafeRemoveTicketAsync()
    {
        // Cleared even when nothing is removed, so later calls do not retry a stale ticket.
        if (_ticket == null || Socket == null || !Socket.IsConnected)
        {
            _ticket = null;
            return;
        }

        try
        {
            await Socket.RemoveMatchmakerAsync(_ticket);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Matchmaking: could not remove ticket (" + e.Message + ").");
        }
        finally
        {
            _ticket = null;
        }
    }

    private async Task SafeLeaveSessionMatchAsync()
    {
        if (string.IsNullOrEmpty(_sessionMatchId) || Socket == null || !Socket.IsConnected)
        {
            _sessionMatchId = null;
            return;
        }

        try
        {
            await Socket.LeaveMatchAsync(_sessionMatchId);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Matchmaking: could not leave match (" + e.Message + ").");
        }
        finally
        {
            _sessionMatchId = null;
        }
    }

    /// <summary>The reason strings are matched server-side; map them onto UI copy.</summary>
    private static string FriendlyCancelReason(string reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            return L10n.Get("matchmaking.cancel.generic");
        }
        // The first substring found wins. For example, a reason containing both "insufficient" and
        // "entry fee" maps to insufficient coins.
        if (reason.Contains("insufficient"))
        {
            return L10n.Get("matchmaking.cancel.insufficient_coins");
        }
        if (reason.Contains("entry fee"))
        {
            return L10n.Get("matchmaking.cancel.entry_fee_failed");
        }
        if (reason.Contains("no game server"))
        {
            return L10n.Get("matchmaking.cancel.no_servers");
        }
        if (reason.Contains("left before"))
        {
            return L10n.Get("matchmaking.cancel.player_left");
        }
        if (reason.Contains("timed out"))
        {
            return L10n.Get("matchmaking.cancel.player_timeout");
        }
        return L10n.Get("matchmaking.cancel.generic");
    }

    //
    // State helpers
    //

    private void SetState(State state, string status)
    {
        Current = state;
        OnStatus?.Invoke(status);
    }

    private static void LeaveVoice()
    {
        if (VoiceChatService.Instance != null)
        {
            VoiceChatService.Instance.LeaveAsync();
        }
    }

    /// <summary>
    /// Cleanup calls here are not awaited. The ticket and match id stay set until their own awaits
    /// finish. Failed lets Queue start again.
    /// </summary>
    private void Fail(string message)
    {
        Debug.LogError("Matchmaking failed: " + message);

        StopTimeout();
        StopWidening();
        StopIntro();
        SafeRemoveTicketAsync();
        SafeLeaveSessionMatchAsync();
        WalletService.RefreshAsync();
        LeaveVoice();

        // State is set after cleanup has started, so listeners of OnStatus and OnError already see
        // Failed.
        SetState(State.Failed, message);
        OnError?.Invoke(message);
        OnLobbyClosed?.Invoke();
    }

    // Timeout coroutine: fails with the given message once the time runs out.
    private void StartTimeout(float seconds, string message)
    {
        StopTimeout();
        _timeoutRoutine = StartCoroutine(TimeoutAfter(seconds, message));
    }

    private void StopTimeout()
    {
        if (_timeoutRoutine != null)
        {
            StopCoroutine(_timeoutRoutine);
            _timeoutRoutine = null;
        }
    }

    private IEnumerator TimeoutAfter(float seconds, string message)
    {
        // WaitForSeconds uses scaled time, unlike the intro, which uses real time.
        yield return new WaitForSeconds(seconds);
        // Cleared before Fail, so Fail's StopTimeout does not try to stop this running coroutine.
        _timeoutRoutine = null;
        Fail(message);
    }
}
