// Jobs C1–C27: online matchmaking, the game server, the network rig and the play screens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mirror;
using Nakama;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// The tests start the in-process backend, the Home scene or a bare game server, then drive Nakama
/// matchmaking, Mirror ticket checks and the play screens. They read the results back from screen
/// text and server state.
/// </summary>
public class C_NetworkTests : HomeTest
{
    // ---- helpers ------------------------------------------------------------------------------

    /// <summary>The game from its Home scene, signed in as a guest, on the start screen; a match's intro lasts `intro` seconds.</summary>
    TestBackend SignedInHome(Action<Backend.BackendSettings> configure = null, float intro = 5f)
    {
        // The intro length is written into the backend config after the backend starts and before
        // Home loads.
        StartBackend(configure);
        Backend.Config.matchIntroSeconds = intro;
        StartHome();
        // Returned so tests can look at the backend's waiting tickets and accounts.
        return Backend;
    }

    /// <summary>
    /// Inactive objects are included, so a screen that is hidden is still found and its IsShown can
    /// be asserted.
    /// </summary>
    static T Screen<T>() where T : UITKScreen => UnityEngine.Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);
    /// <summary>
    /// Looked up again on every use, through whichever NetworkManager is the singleton at the time.
    /// </summary>
    static MatchmakingService Matchmaker => NetworkManager.singleton.GetComponent<MatchmakingService>();
    /// <summary>
    /// Returns the first element with that name across all UI roots, or null when no root has one.
    /// </summary>
    static VisualElement Find(string name) => UIText.Roots.Select(r => UIText.Find(r, name)).FirstOrDefault(e => e != null);
    /// <summary>
    /// True when any element with that name is enabled in the hierarchy and actually visible, as
    /// IsShown decides.
    /// </summary>
    static bool Shown(string name) => UIText.Roots.Any(r => r.Query<VisualElement>(name).ToList().Any(e => e.enabledInHierarchy && IsShown(e)));
    static bool IsShown(VisualElement e)
    {
        // Walks from the element up through its parents. Any ancestor with display None or visible
        // false hides it.
        for (var x = e; x != null; x = x.parent)
            if (x.resolvedStyle.display == DisplayStyle.None || !x.visible) return false;
        // An element detached from a panel is never counted as shown.
        return e.panel != null;
    }
    static void Click(string name)
    {
        bool clicked = false;
        // Once a click has landed, the latch stops further polls from clicking again. Failing to
        // land a click within three seconds fails the test with the button's name.
        Assert.True(EngineLoop.RunUntil(() => clicked || (clicked = UIText.Click(name)), 3), "click " + name);
    }

    /// <summary>Start screen → Modes → the mode's button, once the router takes clicks.</summary>
    static void PickMode(string button)
    {
        Click("Modes");
        // The mode button is clicked only once the mode screen is up and its router accepts
        // clicks; a click during the switch would be lost.
        Until(() => Screen<ModeSelectionScreen>().IsShown && Screen<ModeSelectionScreen>().Router.CanClick);
        Click(button);
    }

    /// <summary>1 VS 1 picked and searching, and another player queued for it.</summary>
    Rival QueueAgainstRival()
    {
        PickMode("OneVsOne");
        // The rival queues only after our own ticket is in, so the two tickets can meet.
        Until(() => Matchmaker.Current == MatchmakingService.State.Searching);
        var rival = Rival.Connect(Backend);
        rival.Queue("1v1", 2);
        return rival;
    }

    /// <summary>Another player: a Nakama session and socket of its own, as a second device holds them.</summary>
    sealed class Rival : IDisposable
    {
        public ISocket Socket;
        public ISession Session;
        /// <summary>
        /// Each match-state message is stored as its op code and its UTF-8 decoded payload. A
        /// concurrent queue is used because the socket's handlers may run off the test thread.
        /// </summary>
        public readonly ConcurrentQueue<(long op, string json)> States = new ConcurrentQueue<(long, string)>();

        /// <summary>
        /// The async sign-in runs on the thread pool and Wait blocks until it is done. A fresh GUID
        /// as the device id makes each rival a new account.
        /// </summary>
        public static Rival Connect(TestBackend backend) => Wait(Task.Run(async () =>
        {
            var client = new Client("http", "127.0.0.1", backend.Config.nakamaPort, backend.Config.nakamaServerKey);
            var r = new Rival { Session = await client.AuthenticateDeviceAsync(Guid.NewGuid().ToString()) };
            r.Socket = Nakama.Socket.From(client);
            // When matched, the rival joins the match by itself without awaiting the join, much
            // like a client that accepts automatically.
            r.Socket.ReceivedMatchmakerMatched += m => _ = r.Socket.JoinMatchAsync(m);
            r.Socket.ReceivedMatchState += s => r.States.Enqueue((s.OpCode, Encoding.UTF8.GetString(s.State)));
            // The handlers are attached before connecting, so no message that arrives early is
            // missed.
            await r.Socket.ConnectAsync(r.Session);
            return r;
        }));

        /// <summary>
        /// Minimum and maximum count are both set to count. The query requires the same mode and
        /// the random queue. The rival advertises an mmr of 1000 and the given tier_rank.
        /// </summary>
        public void Queue(string mode, int count, int tier = 0) => Wait(Task.Run(() => Socket.AddMatchmakerAsync(
            $"+properties.mode:{mode} +properties.queue:random", count, count,
            new Dictionary<string, string> { ["mode"] = mode, ["queue"] = "random" },
            new Dictionary<string, double> { ["mmr"] = 1000, ["tier_rank"] = tier })));

        /// <summary>
        /// Parses the first state message with op code 1. The value stays null until such a message
        /// has arrived.
        /// </summary>
        public MatchAssignment Assignment => States.Where(s => s.op == 1).Select(s => JsonUtility.FromJson<MatchAssignment>(s.json)).FirstOrDefault();

        /// <summary>
        /// Closing is started but not awaited.
        /// </summary>
        public void Dispose() => Socket?.CloseAsync();
    }

    /// <summary>Two matched players' tickets for a 1v1, as the match module hands them out.</summary>
    static (MatchAssignment a, MatchAssignment b, Rival ra, Rival rb) Matched(TestBackend backend)
    {
        // Both tickets come from rivals queued by the test itself, with no client game involved.
        // The caller must dispose the two rivals.
        var ra = Rival.Connect(backend);
        var rb = Rival.Connect(backend);
        ra.Queue("1v1", 2);
        rb.Queue("1v1", 2);
        // Polling waits until both sides have received their assignment.
        Until(() => ra.Assignment != null && rb.Assignment != null);
        return (ra.Assignment, rb.Assignment, ra, rb);
    }

    /// <summary>The dedicated game server: the Home rig's Mirror server, in the match map with its spawn points.</summary>
    static JDNetworkManager GameServer(TestBackend backend)
    {
        // When the code loads "OnlineConfig" from Resources, it gets this backend's settings.
        Resources.Registered["OnlineConfig"] = () => backend.Config;
        Scenes.Install();
        // These arguments put the process in server mode on port 7777 with serverId gs-test. The
        // bootstrap reads them from this static state.
        GameServerBootstrap.ReadCommandLine(new[] { "-server", "-port", "7777", "-serverId", "gs-test" });
        SceneManager.LoadScene("Home");
        // One step gets Home loaded before the bootstrap object is added.
        EngineLoop.Step();
        // What GameServerBootstrap's load hook adds once the first scene is in (it runs once a process).
        new GameObject("GameServerBootstrap").AddComponent<GameServerBootstrap>();
        // The server is ready once Map_2 is active, the Mirror server is running and no scene load
        // is pending.
        Until(() => SceneManager.GetActiveScene().name == "Map_2" && NetworkServer.active && !NetworkServer.isLoadingScene);
        return (JDNetworkManager)NetworkManager.singleton;
    }

    static NetworkConnectionToClient Join(int id, string ticket)
    {
        var conn = new NetworkConnectionToClient(id, "127.0.0." + id);
        Assert.True(NetworkServer.ConnectRemote(conn));
        // Sends the ticket as the authentication request, then waits for the authenticator's reply
        // on the same connection.
        conn.Receive(new MirrorTicketAuthenticator.AuthRequestMessage { Ticket = ticket });
        Until(() => conn.Sent.OfType<MirrorTicketAuthenticator.AuthResponseMessage>().Any());
        return conn;
    }

    /// <summary>
    /// The code of the first authentication reply. In these tests 100 means accepted and 200 means
    /// rejected.
    /// </summary>
    static byte Code(NetworkConnectionToClient conn) => conn.Sent.OfType<MirrorTicketAuthenticator.AuthResponseMessage>().First().Code;

    static int FreePort()
    {
        // Binding to port 0 lets the operating system pick a free port. The listener is stopped at
        // once so the port can be handed on.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The dedicated game server as its own process (the start with -server), checking tickets with the backend.</summary>
    sealed class GameServerProcess : IDisposable
    {
        readonly System.Diagnostics.Process _process;
        readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        public string Log => string.Join("\n", _lines);

        GameServerProcess(System.Diagnostics.Process process) => _process = process;

        public static GameServerProcess Start(TestBackend backend, int port)
        {
            // Standard output is redirected so the server's log lines can be watched.
            var info = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            // The server is launched by running the assembly that holds Program with dotnet. It
            // gets a port, a serverId and the backend's Nakama address and HTTP key.
            foreach (var arg in new[] { typeof(Program).Assembly.Location, "-server", "-port", port.ToString(), "-serverId", "gs-wire",
                "-nakamaUrl", $"http://127.0.0.1:{backend.Config.nakamaPort}", "-nakamaKey", backend.Server.State.Settings.HttpKey })
                info.ArgumentList.Add(arg);
            // The child process shares the test's persistent data folder.
            info.Environment["GAME_PERSISTENT_DATA"] = Application.persistentDataPath;
            var server = new GameServerProcess(System.Diagnostics.Process.Start(info));
            server._process.OutputDataReceived += (_, e) => { if (e.Data != null) server._lines.Enqueue(e.Data); };
            // Output events fire only after BeginOutputReadLine, so a handler attached just before
            // it misses no lines.
            server._process.BeginOutputReadLine();
            // Readiness is the exact log line for loading Map_2, awaited for up to 30 seconds. On
            // a timeout the collected log becomes the failure message.
            Assert.True(SpinWait.SpinUntil(() => server._lines.Contains("[Player] loading scene Map_2"), 30000), server.Log);
            return server;
        }

        /// <summary>
        /// Kill(true) stops the whole process tree. The wait then makes sure it is gone before the
        /// handle is released.
        /// </summary>
        public void Dispose() { _process.Kill(true); _process.WaitForExit(); _process.Dispose(); }
    }

    /// <summary>A bare client of the game server's wire: frames of a 4-byte length, then "type, assembly", a line break and the message's JSON.</summary>
    sealed class WireClient : IDisposable
    {
        readonly TcpClient _tcp = new TcpClient();
        /// <summary>
        /// Each frame received is stored as its type header and parsed JSON body. A concurrent
        /// queue is used because the reader runs on its own thread.
        /// </summary>
        public readonly ConcurrentQueue<(string type, JObject body)> Got = new ConcurrentQueue<(string, JObject)>();

        public WireClient(int port)
        {
            _tcp.Connect(IPAddress.Loopback, port);
            // A background thread keeps reading frames without keeping the test process alive.
            new Thread(Read) { IsBackground = true }.Start();
        }

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            // The body is the message's full type name, a comma, the assembly's simple name, a
            // line break and the JSON of the message.
            var body = Encoding.UTF8.GetBytes(typeof(T).FullName + ", " + typeof(T).Assembly.GetName().Name + "\n" + JsonConvert.SerializeObject(message));
            // The frame is the body's length as four bytes from BitConverter, followed by the
            // body. A 40-byte body is sent as 44 bytes.
            _tcp.GetStream().Write(BitConverter.GetBytes(body.Length).Concat(body).ToArray());
        }

        void Read()
        {
            var stream = _tcp.GetStream();
            var head = new byte[4];
            try
            {
                while (true)
                {
                    stream.ReadExactly(head);
                    // The length header sets the size of the buffer for the body. ReadExactly
                    // blocks until the whole body is in.
                    var body = new byte[BitConverter.ToInt32(head)];
                    stream.ReadExactly(body);
                    var text = Encoding.UTF8.GetString(body);
                    // Everything before the first line break is the type. The rest is parsed as
                    // the JSON body.
                    int split = text.IndexOf('\n');
                    Got.Enqueue((text.Substring(0, split), JObject.Parse(text.Substring(split + 1))));
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException) { }
        }

        public void Dispose() => _tcp.Dispose();
    }

    public override void Dispose()
    {
        // The server command line and the authenticated connections are static. Resetting them
        // keeps later tests out of server mode and free of old logins.
        GameServerBootstrap.ReadCommandLine(Array.Empty<string>());
        MirrorTicketAuthenticator.Authed.Clear();
        base.Dispose();
    }

    // ---- one test per job ---------------------------------------------------------------------

    [Fact]
    public void C16_SearchingScreen_PlayOnlineQueuesShowsSeatsAndCancelReturns()
    {
        var backend = SignedInHome();
        // Play queues a free-for-all by default. Exactly one ticket is then waiting on the
        // backend.
        Click("Play");
        var mm = Matchmaker;
        Until(() => mm.Current == MatchmakingService.State.Searching);
        Assert.Equal(1, backend.Server.Realtime.WaitingCount);
        Assert.Equal("Searching for a Free-for-all match...", Text("Status"));
        Assert.Equal("FREE-FOR-ALL · ENTRY 50", Text("Detail"));
        Assert.Equal("0/4", Text("Found"));
        // One seat per player of the mode, four for a free-for-all.
        Assert.Equal(4, Find("Seats").childCount);

        // Cancel removes the ticket and returns to the start screen.
        Click("Cancel");
        Until(() => Screen<StartGameScreen>().IsShown);
        Assert.Equal(MatchmakingService.State.Idle, mm.Current);
        Assert.Equal(0, backend.Server.Realtime.WaitingCount);

        // A cancel while the queue is still connecting leaves no ticket behind.
        mm.Queue(GameMode.OneVsOne);
        Assert.Equal(MatchmakingService.State.Connecting, mm.Current);
        mm.Cancel();
        // At least one second of real time passes, measured by a stopwatch, so any late ticket
        // would have had time to arrive. Afterwards the test checks that none is left.
        var settle = System.Diagnostics.Stopwatch.StartNew();
        Until(() => settle.ElapsedMilliseconds > 1000, 60f);
        Until(() => mm.Current == MatchmakingService.State.Idle && backend.Server.Realtime.WaitingCount == 0);
    }

    [Fact]
    public void C15_ModeSelectionScreen_PicksModeAndOpensQueue()
    {
        SignedInHome();
        // Picking 2v2 shows the searching screen, sets the global mode and queues that mode.
        PickMode("TwoVsTwo");
        Until(() => Screen<SearchingScreen>().IsShown);
        Assert.Equal(GameMode.TwoVsTwo, GlobalScript.CurrentGameMode);
        Assert.Equal(4, Find("Seats").childCount);
        Until(() => Matchmaker.Current == MatchmakingService.State.Searching);
        Assert.Equal(GameMode.TwoVsTwo, Matchmaker.QueuedMode);
    }

    [Fact]
    public void C3_MatchmakingService_MatchRosterAndAssignmentReachTheScreen()
    {
        SignedInHome();
        MatchAssignment ready = null;
        Action<MatchAssignment> onReady = a => ready = a;
        MatchmakingService.OnMatchReady += onReady;
        try
        {
            using var rival = QueueAgainstRival();
            var mm = Matchmaker;

            // The match-ready event is the signal. By then the service is Launching and holds a
            // two-player roster.
            Until(() => ready != null);
            Assert.Equal(MatchmakingService.State.Launching, mm.Current);
            Assert.Equal(2, mm.LastRoster.Count);
            Assert.Equal("2/2", Text("Found"));
            var seats = Find("Seats").Children().ToList();
            // Every seat is marked taken, and the rival's username is among the seat names.
            Assert.All(seats, s => Assert.True(s.ClassListContains("seat--taken")));
            Assert.Contains(rival.Session.Username, seats.Select(s => s.Q<Label>("Name").text));
            Assert.Equal("Joining the match...", Text("Status"));

            // The event hands out the same assignment object the service keeps.
            Assert.Same(ready, mm.Assignment);
            // The assignment points at the local game server on 7777, for mode 1v1 and map Map_2.
            Assert.Equal(("127.0.0.1", 7777, "1v1", "Map_2"), (ready.host, ready.port, ready.mode, ready.scene));
            Until(() => rival.Assignment != null);
            // The two players get different tickets and different teams.
            Assert.NotEqual(ready.ticket, rival.Assignment.ticket);
            Assert.NotEqual(ready.team, rival.Assignment.team);
        }
        finally { MatchmakingService.OnMatchReady -= onReady; }
    }

    [Fact]
    public void C37_MatchStartScreen_RevealsBothLineupsWithTheCountdownOnAssignment()
    {
        SignedInHome();
        using var rival = QueueAgainstRival();

        // The line-up screen is checked only once the router has finished switching to it.
        Until(() => HomeUI.Instance.Router.Current?.ScreenName == "MatchStart" && !HomeUI.Instance.Router.IsSwitching);
        Assert.Equal(GameMode.OneVsOne.DisplayName(), Text("ModeName"));
        // With the default five-second intro, the countdown shows a value from 0:01 to 0:05.
        Assert.Matches(@"^STARTS IN 0:0[1-5]$", Text("Countdown"));
        var names = Find("LeftLineup").Query<Label>("Name").ToList().Concat(Find("RightLineup").Query<Label>("Name").ToList()).Select(l => l.text).ToList();
        Assert.Contains(rival.Session.Username, names);
        // Exactly one seat across both line-ups is marked as the local player.
        Assert.Single(Find("MatchStart").Query<VisualElement>(className: "match-start__seat--you").ToList());
    }

    [Fact]
    public void C4_MatchmakingService_HandsOffAfterIntroAndReportsFailedConnect()
    {
        // Nothing listens on port 7791, so the connect after a two-second intro has to fail.
        SignedInHome(s => s.GameServerPort = 7791, intro: 2f);
        using var rival = QueueAgainstRival();
        var mm = Matchmaker;
        Until(() => mm.Current == MatchmakingService.State.Launching);
        // The planned hand-off time is kept to show the service waits for it.
        float launchAt = mm.LaunchAt;

        Until(() => mm.Current != MatchmakingService.State.Launching);
        // Launching ends no earlier than LaunchAt on the real-time clock.
        Assert.True(Time.realtimeSinceStartup >= launchAt);
        Assert.Equal(MatchmakingService.State.Failed, mm.Current);
        // The line-up screen gives way and the failure is told in the home's message popup.
        Until(() => Text("Body") == "Could not reach 127.0.0.1:7791.");
        // The address and port from the assignment are applied even though the connect fails, and
        // the client is left inactive.
        Assert.Equal("127.0.0.1", NetworkManager.singleton.networkAddress);
        Assert.Equal(7791, ((kcp2k.KcpTransport)Transport.active).port);
        Assert.False(NetworkClient.active);
        // The line-up screen hands back to its exit screen.
        Until(() => HomeUI.Instance.Router.Current?.ScreenName == "StartGame");
    }

    [Fact]
    public void C1_MatchmakingService_WidensTierWindowUntilARivalFits()
    {
        var backend = SignedInHome();
        // The rival connects first, so the game time its sign-in takes does not eat into our first window.
        using var rival = Rival.Connect(backend);
        PickMode("OneVsOne");
        var mm = Matchmaker;
        Until(() => mm.Current == MatchmakingService.State.Searching);
        // A rival two tiers up whose own query takes any tier: only a window of ±2 around ours (tier 0) lets it in.
        rival.Queue("1v1", 2, tier: 2);
        // Both tickets are in the pool and stay unmatched through eight seconds of 0.1-second
        // steps, so the first tier window does not reach tier 2.
        Until(() => backend.Server.Realtime.WaitingCount == 2);
        EngineLoop.Run(8f, 0.1f);
        Assert.Equal(2, backend.Server.Realtime.WaitingCount);
        // Only once the status says the search is widening can the rival fit, and the match
        // launches within 25 seconds.
        Until(() => Text("Status") == "Widening the search...", 8);
        Assert.Equal(MatchmakingService.State.Searching, mm.Current);
        Until(() => mm.Current == MatchmakingService.State.Launching, 25);
    }

    [Fact]
    public void C1_MatchmakingService_TimesOutAndCanQueueAgain()
    {
        var backend = SignedInHome();
        var said = new List<string>();
        Action<string> onStatus = said.Add;
        // OnStatus is static, so every status message is recorded in order and the handler is
        // removed in finally.
        MatchmakingService.OnStatus += onStatus;
        try
        {
            PickMode("OneVsOne");
            var mm = Matchmaker;
            Until(() => mm.Current == MatchmakingService.State.Searching);
            // With no rival the search fails within 70 seconds, after two widenings and a search
            // over all ranks, in the exact order asserted.
            Until(() => mm.Current == MatchmakingService.State.Failed, 70);
            Assert.Equal(new[] { "Connecting...", "Searching for a 1v1 match...", "Widening the search...", "Widening the search...",
                "Searching all ranks...", "No match found. Try again in a moment." }, said);
            // After the failure the ticket is gone, and a new queue reaches Searching again.
            Until(() => backend.Server.Realtime.WaitingCount == 0);
            mm.Queue(GameMode.OneVsOne);
            Until(() => mm.Current == MatchmakingService.State.Searching);
        }
        finally { MatchmakingService.OnStatus -= onStatus; }
    }

    [Fact]
    public void C2_MatchmakingService_PartyQueueAsMemberWaitsAndLeaderErrorLeavesStateAlone()
    {
        SignedInHome();
        var mm = Matchmaker;
        // The leader call is awaited only through IsCompleted. It faults and leaves the service
        // Idle.
        var task = mm.QueueAsPartyLeaderAsync(GameMode.TwoVsTwo, "party-1");
        Until(() => task.IsCompleted);
        Assert.True(task.IsFaulted);
        Assert.Equal(MatchmakingService.State.Idle, mm.Current);

        // Entering a party queue as a member sets Searching and the global mode at once, without a
        // ticket of its own.
        mm.EnterPartyQueue(GameMode.TwoVsTwo);
        Assert.Equal(MatchmakingService.State.Searching, mm.Current);
        Assert.Equal(GameMode.TwoVsTwo, GlobalScript.CurrentGameMode);
        // 61 seconds of 0.25-second steps are enough for the member's wait to fail.
        EngineLoop.Run(61f, 0.25f);
        Assert.Equal(MatchmakingService.State.Failed, mm.Current);
    }

    [Fact]
    public void C5_MatchmakingService_ServerCancelFailsWithReasonAndCleansUp()
    {
        // An empty game server host makes the backend cancel the match with a reason, once both
        // players are matched.
        SignedInHome(s => s.GameServerHost = "");
        string error = null; int closed = 0;
        Action<string> onError = e => error = e; Action onClosed = () => closed++;
        MatchmakingService.OnError += onError; MatchmakingService.OnLobbyClosed += onClosed;
        try
        {
            using var rival = QueueAgainstRival();
            var mm = Matchmaker;
            Until(() => mm.Current == MatchmakingService.State.Failed);
            Assert.Equal("No game server is free right now.", error);
            // The cancel fires OnError with the reason and closes the lobby exactly once. The
            // reason is also the status text.
            Assert.Equal(1, closed);
            Assert.Equal(error, Text("Status"));
            // The searching screen stays up after the failure, and only Cancel takes it away.
            Assert.True(Screen<SearchingScreen>().IsShown);
            Click("Cancel");
            Until(() => !Screen<SearchingScreen>().IsShown);
        }
        finally { MatchmakingService.OnError -= onError; MatchmakingService.OnLobbyClosed -= onClosed; }
    }

    [Fact]
    public void C5_MatchmakingService_QuitToHomeFromAnotherSceneLoadsHome()
    {
        SignedInHome();
        GlobalScript.CurrentGameMode = GameMode.Solo;
        // A solo map is loaded through the overlay so that QuitToHome is called from a scene other
        // than Home.
        LoadingOverlay.Instance.LoadScene("Map_2", LoadingOverlay.Reason.Solo);
        Until(() => SceneManager.GetActiveScene().name == "Map_2");
        EngineLoop.Run(1f);
        Matchmaker.QuitToHome();
        Until(() => SceneManager.GetActiveScene().name == "Home");
        // Quitting from the map loads Home and leaves matchmaking Idle.
        Assert.Equal(MatchmakingService.State.Idle, Matchmaker.Current);
    }

    [Fact]
    public void C7_LobbyManager_QueuesWithFeeLineAndQuitClosesPanel()
    {
        var backend = SignedInHome();
        // The legacy home's 1v1 queue panel, opened by activating it.
        var panel = new GameObject("Matchmaking1v1");
        // The panel starts inactive so the component's fields can be set before it is enabled.
        // Activating it is what starts the queue.
        panel.SetActive(false);
        var lobby = panel.AddComponent<LobbyManager>();
        lobby.player1 = new GameObject("P1"); lobby.player2 = new GameObject("P2");
        lobby.statusText = new GameObject("Status").AddComponent<TMPro.TextMeshProUGUI>();
        lobby.entryFeeText = new GameObject("Fee").AddComponent<TMPro.TextMeshProUGUI>();
        panel.SetActive(true);
        Until(() => Matchmaker.Current == MatchmakingService.State.Searching);
        // One player slot is shown and the second stays hidden while searching.
        Assert.True(lobby.player1.activeSelf);
        Assert.False(lobby.player2.activeSelf);
        Assert.Equal("Entry costs 50 coins", lobby.entryFeeText.text);
        Assert.Equal("Searching for a 1v1 match...", lobby.statusText.text);

        // QuitButton deactivates the panel and removes the ticket from the backend.
        lobby.QuitButton();
        Until(() => !panel.activeSelf);
        Assert.Equal(0, backend.Server.Realtime.WaitingCount);
    }

    [Fact]
    public void C20_MatchFees_GateQueueingOnWallet()
    {
        var backend = SignedInHome();
        var check = Wait(MatchFees.CheckAsync(GameMode.FiveVsFive));
        // 5v5 costs 100, and the fresh guest account can pay it.
        Assert.Equal((100L, true), (check.Fee, check.CanQueue));
        // The backend's only account is the guest's. Its coins are lowered under the state's lock,
        // then the client's wallet is refreshed to see 20.
        lock (backend.Server.State.Sync) backend.Server.State.Accounts.Values.Single().Coins = 20;
        Assert.True(Wait(WalletService.RefreshAsync()));
        PickMode("OneVsOne");
        // 20 coins are short of the 50 fee, so picking 1v1 shows the shortfall and never queues.
        Until(() => Text("Status") == "Entry costs 50 coins for 1v1; you have 20.");
        EngineLoop.Run(0.5f);
        Assert.Equal(MatchmakingService.State.Idle, Matchmaker.Current);
        Assert.Equal(0, backend.Server.Realtime.WaitingCount);
    }

    [Fact]
    public void C17_StartGameScreen_SoloPracticeAndCustomizer()
    {
        SignedInHome();
        Click("Customize");
        Until(() => SceneManager.GetActiveScene().name == "AvatarCustomization");
        // Home is loaded again directly, and its start screen must be up and clickable within 10
        // seconds.
        SceneManager.LoadScene("Home");
        Until(() => Screen<StartGameScreen>() != null && Screen<StartGameScreen>().IsShown && Screen<StartGameScreen>().Router.CanClick, 10);
        Click("SoloPractice");
        // The fade is at full alpha right after the click and clears once Map_2 is in.
        Assert.Equal(1f, ScreenFade.CurrentAlpha);   // the cover is up over the change, and comes down once Map_2 is in
        Until(() => SceneManager.GetActiveScene().name == "Map_2");
        Until(() => ScreenFade.CurrentAlpha == 0f);
        Assert.Equal(GameMode.Solo, GlobalScript.CurrentGameMode);
        Assert.Equal(MatchmakingService.State.Idle, Matchmaker.Current);
    }

    [Fact]
    public void C18_StartGameScreen_RankCardFollowsProfile()
    {
        SignedInHome();
        // Level 4, gold, ranked, 300 of 1200 XP, published as the signed-in profile.
        ProfileService.Publish(new UserDto
        {
            Username = "runner",
            Progression = new ProgressionDto { Level = 4, Tier = "gold", Ranked = true, Xp = 300, NextLevelXp = 1200 },
        });
        Assert.Equal("4", Text("Level"));
        Assert.Equal("RANK GOLD", Text("Rank"));
        Assert.Equal("Next: level 5", Text("NextRank"));
        // 1200 minus 300 leaves 900 XP to promote.
        Assert.Equal("900 XP to promote", Text("ToPromote"));
        // 300 of 1200 XP fills the card's bar to 25 percent.
        Assert.Equal(Length.Percent(25f), Find("CardXpFill").style.width.value);
        Assert.False(Find("ChallengeCard").ClassListContains("is-hidden"));
        Assert.Equal("NOT DONE", Text("ChallengeState"));
    }

    [Fact]
    public void C8_JDNetworkManager_SpawnsEachTicketAtItsTeamsPoint()
    {
        using var backend = TestBackend.Start();
        var (a, b, ra, rb) = Matched(backend);
        using (ra) using (rb)
        {
            GameServer(backend);
            // Both players' tickets go through the same join, ready and add-player steps on
            // connections 21 and 22.
            foreach (var (id, asg) in new[] { (21, a), (22, b) })
            {
                var conn = Join(id, asg.ticket);
                conn.Receive(new ReadyMessage());
                conn.Receive(new AddPlayerMessage());
                Assert.NotNull(conn.identity);
                // The spawned runner is named after its team and slot, for example "Player
                // [T0:1]", and placed at that team's spawn point.
                Assert.Equal($"Player [T{asg.team}:{asg.slot}]", conn.identity.name);
                Assert.Equal(TeamSpawnPoint.Find(asg.team, asg.slot).position, conn.identity.transform.position);
            }
        }
    }

    [Fact]
    public void C9_JDNetworkManager_DropForgetsIdentityAndLobbySceneStopsPushing()
    {
        using var backend = TestBackend.Start();
        var (a, b, ra, rb) = Matched(backend);
        using (ra) using (rb)
        {
            var server = GameServer(backend);
            var conn = Join(21, a.ticket);
            conn.Receive(new ReadyMessage());
            conn.Receive(new AddPlayerMessage());
            var player = conn.identity.gameObject;
            // A disconnect removes the connection from Authed, and after one step its runner
            // object is destroyed.
            conn.Disconnect();
            EngineLoop.Step();
            Assert.False(MirrorTicketAuthenticator.Authed.ContainsKey(21));
            Assert.True(player == null);

            // After moving the server back to Home, the network scene name is empty.
            server.ServerChangeScene("Home");
            Until(() => SceneManager.GetActiveScene().name == "Home" && !NetworkServer.isLoadingScene);
            Assert.Equal("", NetworkManager.networkSceneName);
            // A late player is still accepted with code 100 but is sent no scene message.
            var late = Join(22, b.ticket);
            Assert.Equal(100, Code(late));
            Assert.Empty(late.Sent.OfType<SceneMessage>());
        }
    }

    [Fact]
    public void C11_MirrorTicketAuthenticator_AcceptsAnIssuedTicketAndRecordsIdentity()
    {
        using var backend = TestBackend.Start();
        var (a, b, ra, rb) = Matched(backend);
        using (ra) using (rb)
        {
            GameServer(backend);
            var conn = Join(21, a.ticket);
            Assert.Equal(100, Code(conn));
            Assert.True(conn.isAuthenticated);
            var who = MirrorTicketAuthenticator.Authed[21];
            // The accepted connection is recorded with the ticket holder's user id, team, slot,
            // match id and mode.
            Assert.Equal((ra.Session.UserId, a.team, a.slot, a.matchId, "1v1"), (who.UserId, who.Team, who.Slot, who.MatchId, who.Mode));
        }
    }

    [Fact]
    public void C11_MirrorTicketAuthenticator_RejectsUsedUnknownMissingAndMismatchedTickets()
    {
        using var backend = TestBackend.Start();
        var (a, b, ra, rb) = Matched(backend);
        using (ra) using (rb)
        {
            GameServer(backend);
            Assert.Equal(100, Code(Join(21, a.ticket)));
            // The ticket already used above, a made-up one and an empty one are each refused with
            // code 200 and their reason. Each of those connections is dropped and never recorded.
            foreach (var (id, ticket, why) in new[] { (22, a.ticket, "invalid ticket"), (23, "forged", "invalid ticket"), (24, "", "missing ticket") })
            {
                var conn = Join(id, ticket);
                var reply = conn.Sent.OfType<MirrorTicketAuthenticator.AuthResponseMessage>().Single();
                Assert.Equal((200, why), (reply.Code, reply.Message));
                Assert.True(conn.disconnected);
                Assert.False(MirrorTicketAuthenticator.Authed.ContainsKey(id));
            }
            // This request carries a valid unused ticket with the other player's user id. Join is
            // not used here because the reply ends in a disconnect, which the test waits for
            // directly.
            var liar = new NetworkConnectionToClient(25, "127.0.0.25");
            NetworkServer.ConnectRemote(liar);
            liar.Receive(new MirrorTicketAuthenticator.AuthRequestMessage { Ticket = b.ticket, UserId = ra.Session.UserId });
            Until(() => liar.disconnected);
            Assert.Equal("identity mismatch", liar.Sent.OfType<MirrorTicketAuthenticator.AuthResponseMessage>().Single().Message);
        }
    }

    [Fact]
    public void C12_MirrorTicketAuthenticator_ClientOfTheGameServerProcessIsSpawnedAtItsPointAndSeenMoving()
    {
        int port = FreePort();
        // The backend hands out assignments for the free port, where the separate server process
        // listens.
        using var backend = TestBackend.Start(s => s.GameServerPort = port);
        var (a, b, ra, rb) = Matched(backend);
        using (ra) using (rb) using (var server = GameServerProcess.Start(backend, port))
        {
            Resources.Registered["OnlineConfig"] = () => backend.Config;
            Scenes.Install();
            var manager = NetworkRig.Build(backend.Config).GetComponent<JDNetworkManager>();
            EngineLoop.Step();
            ((MirrorTicketAuthenticator)manager.authenticator).SetClientCredentials(a.ticket, ra.Session.UserId);
            ((kcp2k.KcpTransport)manager.transport).port = (ushort)port;
            manager.networkAddress = a.host;
            manager.StartClient();
            // Connecting, authenticating, loading Map_2 and spawning may take up to 20 seconds
            // across the two processes.
            Until(() => NetworkClient.localPlayer != null, 20);
            Assert.Equal("Map_2", SceneManager.GetActiveScene().name);
            Assert.True(NetworkClient.connection.isAuthenticated);
            var runner = NetworkClient.localPlayer;
            Assert.Equal(TeamSpawnPoint.Find(a.team, a.slot).position, runner.transform.position);

            // The rival joins as a bare client of the wire and watches the server's copy of our runner.
            using var rival = new WireClient(port);
            // The rival authenticates over the raw wire with ticket b, then marks itself ready to
            // receive spawns.
            rival.Send(new MirrorTicketAuthenticator.AuthRequestMessage { Ticket = b.ticket });
            Until(() => rival.Got.Any(m => m.type.Contains("AuthResponseMessage")), 10);
            rival.Send(new ReadyMessage());
            // The server spawns our runner on the rival's side under the same netId.
            Until(() => rival.Got.Any(m => m.type.Contains("SpawnMessage") && (uint)m.body["netId"] == runner.netId), 10);

            // Move input of (0, 1) drives the runner forward along z.
            Screens.Input("Move", new[] { "0", "1" });
            float startZ = runner.transform.position.z;
            // The local runner must pass two units while the rival's copy has passed one. The
            // lower bar allows for the server's copy lagging behind.
            Until(() => runner.transform.position.z > startZ + 2f && rival.Got.Any(m =>
                m.type.Contains("TransformMessage") && (uint)m.body["netId"] == runner.netId && (float)m.body["position"]["z"] > startZ + 1f), 10);
        }
    }

    [Fact]
    public void C13_GameServerLauncher_ConnectsToTheAssignedAddressWithTheTicket()
    {
        using var backend = TestBackend.Start();
        Resources.Registered["OnlineConfig"] = () => backend.Config;
        var rig = NetworkRig.Build(backend.Config);
        EngineLoop.Step();
        var launcher = rig.GetComponent<GameServerLauncher>();
        int port = FreePort();   // nothing listens there
        // An assignment without a ticket is refused, and no client is started.
        Assert.False(launcher.Connect(new MatchAssignment { host = "127.0.0.1", port = port }));
        Assert.False(NetworkClient.active);

        // With a ticket the launcher starts connecting to the given host and port. Since nothing
        // listens there, the client later stops.
        Assert.True(launcher.Connect(new MatchAssignment { host = "127.0.0.1", port = port, ticket = "t-1" }));
        Assert.True(NetworkClient.isConnecting);
        Assert.Equal("127.0.0.1", NetworkManager.singleton.networkAddress);
        Assert.Equal(port, ((kcp2k.KcpTransport)Transport.active).port);
        Until(() => !NetworkClient.active);
    }

    [Fact]
    public void C14_NetworkDiscoveryButtons_LanHostStartsAMatchAndIsFound()
    {
        Scenes.Install();
        var lan = NetworkRig.BuildLan();
        EngineLoop.Step();
        var buttons = lan.GetComponent<NetworkDiscoveryButtons>();
        int updates = 0;
        // The test gives the component a fresh event so it can count the server list refreshes.
        buttons.OnServersUpdated = new UnityEngine.Events.UnityEvent();
        buttons.OnServersUpdated.AddListener(() => updates++);
        // Hosting on the LAN moves to Map_2 as the server and spawns the host's runner.
        Assert.True(Screens.Click("LanHost"));
        Until(() => NetworkClient.localPlayer != null);
        Assert.Equal("Map_2", SceneManager.GetActiveScene().name);
        Assert.True(NetworkServer.active);

        buttons.FindServers();
        // Discovery finds the host's own server, on port 7777.
        Until(() => buttons.DiscoveredCount == 1);
        var found = buttons.DiscoveredServers.Single();
        Assert.Equal(7777, found.uri.Port);
        var list = lan.transform.Find("LanPanel/LanServers");
        Assert.Equal(1, list.childCount);
        Assert.Equal("127.0.0.1", list.GetChild(0).GetComponentInChildren<TMPro.TMP_Text>(true).text);   // the panel hides once the host's runner joins
        // At least two refreshes are counted while the list fills.
        Assert.True(updates >= 2);
    }

    [Fact]
    public void C19_MatchSession_ClockRunsFromStartAndFreezesAtFinish()
    {
        MatchSession.Begin();
        Assert.Equal(MatchSession.StartingLives, MatchSession.Lives);
        MatchSession.StartClock();
        EngineLoop.Run(2f);
        MatchSession.Finish(0);
        float at = MatchSession.Elapsed;
        // Two seconds of run time read back as elapsed within 0.05 seconds either way.
        Assert.InRange(at, 1.95f, 2.05f);
        EngineLoop.Run(1f);
        // A second Finish a second later leaves the elapsed time frozen at the first finish, and
        // the match stays over and won.
        MatchSession.Finish(1);
        Assert.Equal(at, MatchSession.Elapsed);
        Assert.True(MatchSession.IsOver);
        Assert.True(MatchSession.Won);
        MatchSession.End();
    }

    [Fact]
    public void C21_VoiceChatService_StaysInertWithItsChannelNames()
    {
        VoiceChatService.EnsureExists();
        var voice = VoiceChatService.Instance;
        // Joining completes at once without connecting, and the service stays muted.
        Assert.True(voice.JoinForMatchAsync("m1", 1).IsCompletedSuccessfully);
        Assert.False(voice.IsConnected);
        Assert.True(voice.IsMuted);
        // Channel names are built from the match id, with the team number added when one is given.
        Assert.Equal("jd-m1-t1", VoiceChatService.ChannelFor("m1", 1));
        Assert.Equal("jd-m1", VoiceChatService.ChannelFor("m1"));
        SceneManager.LoadScene("Empty");
        EngineLoop.Step();
        // Loading another scene keeps the same instance.
        Assert.Same(voice, VoiceChatService.Instance);
    }

    [Fact]
    public void C27_GameModeExtensions_KeysSizesAndNamesRoundTrip()
    {
        // Each multiplayer mode's key reads back as the same mode.
        foreach (var mode in new[] { GameMode.OneVsOne, GameMode.TwoVsTwo, GameMode.FiveVsFive, GameMode.FreeForAll })
            Assert.Equal(mode, GameModeExtensions.FromModeKey(mode.ToModeKey()));
        Assert.Null(GameMode.Solo.ToModeKey());
        // Solo has no key, and the key "duel" reads back as Solo.
        Assert.Equal(GameMode.Solo, GameModeExtensions.FromModeKey("duel"));
        // Player counts are 2, 4, 10 and 4 for the multiplayer modes and 1 for Solo.
        Assert.Equal(new[] { 2, 4, 10, 4, 1 }, new[] { GameMode.OneVsOne, GameMode.TwoVsTwo, GameMode.FiveVsFive, GameMode.FreeForAll, GameMode.Solo }.Select(m => m.PlayerCount()));
        Assert.Equal(new[] { false, true, true, false }, new[] { GameMode.OneVsOne, GameMode.TwoVsTwo, GameMode.FiveVsFive, GameMode.FreeForAll }.Select(m => m.HasTeammates()));
        Assert.False(GameMode.FreeForAll.IsTeamMode());
        Assert.Equal("Free-for-all", GameMode.FreeForAll.DisplayName());
    }

    [Fact]
    public void C6_MatchDtos_AssignmentValidityAndTeamLists()
    {
        // An assignment is invalid with port 0 or an empty ticket, and valid with host, port and
        // ticket set.
        Assert.False(new MatchAssignment { host = "h", port = 0, ticket = "t" }.IsValid);
        Assert.False(new MatchAssignment { host = "h", port = 7777, ticket = "" }.IsValid);
        Assert.True(JsonUtility.FromJson<MatchAssignment>("{\"host\":\"h\",\"port\":7777,\"ticket\":\"t\"}").IsValid);
        var roster = JsonUtility.FromJson<MatchRoster>("{\"mode\":\"2v2\",\"players\":[{\"userId\":\"a\",\"team\":1,\"slot\":1},{\"userId\":\"b\",\"team\":0,\"slot\":0},{\"userId\":\"c\",\"team\":1,\"slot\":0}]}");
        // Team(1) is ordered by slot: c in slot 0 comes before a in slot 1, while the players list
        // keeps its JSON order.
        Assert.Equal(new[] { "c", "a" }, roster.Team(1).Select(p => p.userId));
        Assert.Equal("a", roster.players[0].userId);
        // A roster whose players are null counts 0.
        Assert.Equal(0, new MatchRoster { players = null }.Count);
    }

    [Fact]
    public void C23_MatchChat_ServerChecksRateLimitsAndScopesToTeam()
    {
        using var backend = TestBackend.Start();
        var (a, b, ra, rb) = Matched(backend);
        using (ra) using (rb)
        {
            GameServer(backend);
            var chat = MatchChat.Instance;
            var ca = Join(31, a.ticket);
            var cb = Join(32, b.ticket);
            ca.Receive(new ReadyMessage());
            cb.Receive(new ReadyMessage());
            // Both ready connections count as online.
            Assert.Equal(2, MatchChat.OnlineCount);

            // The padded line with a line break and a tag, sent as team chat, arrives as "hi
            // team". The padding, the line break and the tag do not survive.
            ca.SendCommand(chat, "CmdSend", "  hi\nteam</noparse>  ", true);
            // A second line sent at once is dropped, so only one Receive call reaches a.
            ca.SendCommand(chat, "CmdSend", "too soon", false);
            // Collects the chat receive calls sent to one connection, leaving out every other RPC.
            RpcMessage[] Rpcs(NetworkConnectionToClient c) => c.Sent.OfType<RpcMessage>().Where(m => m.functionName.EndsWith("Receive")).ToArray();
            var mine = Rpcs(ca).Single();
            Assert.Equal("TargetReceive", mine.functionName);
            // The message is sent with TargetReceive to the sender alone. It carries the user id,
            // username, team, the unknown avatar, the cleaned text and the team flag. b is on the
            // other team and gets nothing.
            Assert.Equal(new object[] { ra.Session.UserId, ra.Session.Username, a.team, MatchChat.UnknownAvatar, "hi team", true }, mine.args);
            Assert.Empty(Rpcs(cb));

            // After more than a second the limit has passed, and an all-chat line reaches b as an
            // RpcReceive.
            EngineLoop.Run(1.1f);
            ca.SendCommand(chat, "CmdSend", "gg", false);
            Assert.Equal("RpcReceive", Rpcs(cb).Single().functionName);
            Assert.Equal("gg", Rpcs(cb).Single().args[4]);

            // Disconnecting b brings the online count down to 1.
            cb.Disconnect();
            Assert.Equal(1, MatchChat.OnlineCount);
        }
    }
}
