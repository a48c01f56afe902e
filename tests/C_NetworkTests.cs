// Jobs C1–C27: online matchmaking, the game server, the network rig and the play screens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Mirror;
using Nakama;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

public class C_NetworkTests : EngineTest
{
    // ---- helpers ------------------------------------------------------------------------------

    /// <summary>The game from its Home scene, signed in as a guest, on the start screen.</summary>
    static TestBackend Home(Action<Backend.BackendSettings> configure = null, float intro = 5f)
    {
        var backend = TestBackend.Start(configure);
        backend.Config.matchIntroSeconds = intro;
        Resources.Registered["OnlineConfig"] = () => backend.Config;
        Scenes.Install();
        SceneManager.LoadScene("Home");
        Click("English");
        Click("Guest");
        var sw = System.Diagnostics.Stopwatch.StartNew(); float t0 = Time.unscaledTime;
        bool ok = EngineLoop.RunUntil(() => Screen<StartGameScreen>().IsShown && Screen<StartGameScreen>().Router.CanClick, 10);
        System.IO.File.WriteAllText("/tmp/c1/dump.txt", $"{ok} {sw.ElapsedMilliseconds} {Time.unscaledTime - t0} {Screen<StartGameScreen>().IsShown}\n" + UIText.Dump());
        Assert.True(ok);
        return backend;
    }

    static void P(string s) => System.IO.File.AppendAllText("/tmp/c1/p.txt", s + "\n");
    static T Screen<T>() where T : UITKScreen => UnityEngine.Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);
    static MatchmakingService Matchmaker => NetworkManager.singleton.GetComponent<MatchmakingService>();
    static VisualElement Find(string name) => UIText.Roots.Select(r => UIText.Find(r, name)).FirstOrDefault(e => e != null);
    static string Text(string name) => (Find(name) as TextElement)?.text;
    static bool Shown(string name) => UIText.Roots.Any(r => r.Query<VisualElement>(name).ToList().Any(e => e.enabledInHierarchy && IsShown(e)));
    static bool IsShown(VisualElement e)
    {
        for (var x = e; x != null; x = x.parent)
            if (x.resolvedStyle.display == DisplayStyle.None || !x.visible) return false;
        return e.panel != null;
    }
    static void Click(string name)
    {
        bool clicked = false;
        Assert.True(EngineLoop.RunUntil(() => clicked || (clicked = UIText.Click(name)), 3), "click " + name);
    }
    static bool Until(Func<bool> cond, float seconds = 5) => EngineLoop.RunUntil(cond, seconds);

    static T Wait<T>(Task<T> task)
    {
        Assert.True(Until(() => task.IsCompleted, 5), "timed out");
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Another player: a Nakama session and socket of its own, as a second device holds them.</summary>
    sealed class Rival : IDisposable
    {
        public ISocket Socket;
        public ISession Session;
        public readonly ConcurrentQueue<(long op, string json)> States = new ConcurrentQueue<(long, string)>();

        public static Rival Connect(TestBackend backend) => Wait(Task.Run(async () =>
        {
            var client = new Client("http", "127.0.0.1", backend.Config.nakamaPort, backend.Config.nakamaServerKey);
            var r = new Rival { Session = await client.AuthenticateDeviceAsync(Guid.NewGuid().ToString()) };
            r.Socket = Nakama.Socket.From(client);
            r.Socket.ReceivedMatchmakerMatched += m => _ = r.Socket.JoinMatchAsync(m);
            r.Socket.ReceivedMatchState += s => r.States.Enqueue((s.OpCode, Encoding.UTF8.GetString(s.State)));
            await r.Socket.ConnectAsync(r.Session);
            return r;
        }));

        public void Queue(string mode, int count, int tier = 0) => Wait(Task.Run(() => Socket.AddMatchmakerAsync(
            $"+properties.mode:{mode} +properties.queue:random", count, count,
            new Dictionary<string, string> { ["mode"] = mode, ["queue"] = "random" },
            new Dictionary<string, double> { ["mmr"] = 1000, ["tier_rank"] = tier })));

        public MatchAssignment Assignment => States.Where(s => s.op == 1).Select(s => JsonUtility.FromJson<MatchAssignment>(s.json)).FirstOrDefault();

        public void Dispose() => Socket?.CloseAsync();
    }

    /// <summary>Two matched players' tickets for a 1v1, as the match module hands them out.</summary>
    static (MatchAssignment a, MatchAssignment b, Rival ra, Rival rb) Matched(TestBackend backend)
    {
        var ra = Rival.Connect(backend);
        var rb = Rival.Connect(backend);
        ra.Queue("1v1", 2);
        rb.Queue("1v1", 2);
        Assert.True(Until(() => ra.Assignment != null && rb.Assignment != null));
        return (ra.Assignment, rb.Assignment, ra, rb);
    }

    /// <summary>The dedicated game server: the Home rig's Mirror server, in the match map with its spawn points.</summary>
    static JDNetworkManager GameServer(TestBackend backend)
    {
        Resources.Registered["OnlineConfig"] = () => backend.Config;
        Scenes.Install();
        GameServerBootstrap.ReadCommandLine(new[] { "-server", "-port", "7777", "-serverId", "gs-test" });
        SceneManager.LoadScene("Home");
        Assert.True(Until(() => SceneManager.GetActiveScene().name == "Map_2" && NetworkServer.active && !NetworkServer.isLoadingScene));
        if (TeamSpawnPoint.All.Count == 0)
        {
            // The map's markers for the two sides of a 1v1.
            for (int team = 0; team < 2; team++)
            {
                var point = new GameObject($"Spawn T{team}").AddComponent<TeamSpawnPoint>();
                point.teamId = team;
                point.transform.position = new Vector3(team * 10f, 1f, 0f);
            }
        }
        return (JDNetworkManager)NetworkManager.singleton;
    }

    static NetworkConnectionToClient Join(int id, string ticket)
    {
        var conn = new NetworkConnectionToClient(id, "10.0.0." + id);
        Assert.True(NetworkServer.ConnectRemote(conn));
        conn.Receive(new MirrorTicketAuthenticator.AuthRequestMessage { Ticket = ticket });
        Until(() => conn.Sent.OfType<MirrorTicketAuthenticator.AuthResponseMessage>().Any());
        return conn;
    }

    static byte Code(NetworkConnectionToClient conn) => conn.Sent.OfType<MirrorTicketAuthenticator.AuthResponseMessage>().First().Code;

    public override void Dispose()
    {
        P("dispose");
        GameServerBootstrap.ReadCommandLine(Array.Empty<string>());
        MirrorTicketAuthenticator.Authed.Clear();
        base.Dispose();
    }

    // ---- one test per job ---------------------------------------------------------------------

    [Fact]
    public void C16_SearchingScreen_PlayOnlineQueuesShowsSeatsAndCancelReturns()
    {
        using var backend = Home();
        P("a"); Click("Play"); P("b");
        var mm = Matchmaker;
        Assert.True(Until(() => mm.Current == MatchmakingService.State.Searching));
        Assert.Equal(1, backend.Server.Realtime.WaitingCount);
        Assert.Equal("Searching for a Free-for-all match...", Text("Status"));
        Assert.Equal("FREE-FOR-ALL · ENTRY 50", Text("Detail"));
        Assert.Equal("0/4", Text("Found"));
        Assert.Equal(4, Find("Seats").childCount);

        P("c"); Click("Cancel"); P("d");
        Assert.True(Until(() => Screen<StartGameScreen>().IsShown)); P("e");
        Assert.Equal(MatchmakingService.State.Idle, mm.Current); P("f");
        Assert.Equal(0, backend.Server.Realtime.WaitingCount); P("g");
        backend.Dispose(); P("h");
    }

    [Fact]
    public void C15_ModeSelectionScreen_PicksModeAndOpensQueue()
    {
        using var backend = Home();
        Click("Modes");
        Assert.True(Until(() => Screen<ModeSelectionScreen>().IsShown && Screen<ModeSelectionScreen>().Router.CanClick));
        Click("TwoVsTwo");
        Assert.True(Until(() => Screen<SearchingScreen>().IsShown));
        Assert.Equal(GameMode.TwoVsTwo, GlobalScript.CurrentGameMode);
        Assert.Equal(4, Find("Seats").childCount);
        Assert.True(Until(() => Matchmaker.Current == MatchmakingService.State.Searching));
        Assert.Equal(GameMode.TwoVsTwo, Matchmaker.QueuedMode);
    }

    [Fact]
    public void C3_MatchmakingService_MatchRosterAndAssignmentReachTheScreen()
    {
        using var backend = Home();
        MatchAssignment ready = null;
        Action<MatchAssignment> onReady = a => ready = a;
        MatchmakingService.OnMatchReady += onReady;
        try
        {
            Click("Modes");
            Click("OneVsOne");
            var mm = Matchmaker;
            Assert.True(Until(() => mm.Current == MatchmakingService.State.Searching));
            using var rival = Rival.Connect(backend);
            rival.Queue("1v1", 2);

            Assert.True(Until(() => ready != null));
            Assert.Equal(MatchmakingService.State.Launching, mm.Current);
            Assert.Equal(2, mm.LastRoster.Count);
            Assert.Equal("2/2", Text("Found"));
            var seats = Find("Seats").Children().ToList();
            Assert.All(seats, s => Assert.True(s.ClassListContains("seat--taken")));
            Assert.Contains(rival.Session.Username, seats.Select(s => s.Q<Label>("Name").text));
            Assert.Equal("Joining the match...", Text("Status"));

            Assert.Same(ready, mm.Assignment);
            Assert.Equal(("127.0.0.1", 7777, "1v1", "Map_2"), (ready.host, ready.port, ready.mode, ready.scene));
            Assert.True(Until(() => rival.Assignment != null));
            Assert.NotEqual(ready.ticket, rival.Assignment.ticket);
            Assert.NotEqual(ready.team, rival.Assignment.team);
        }
        finally { MatchmakingService.OnMatchReady -= onReady; }
    }

    [Fact]
    public void C4_MatchmakingService_HandsOffAfterIntroAndReportsFailedConnect()
    {
        using var backend = Home(s => s.GameServerPort = 7791, intro: 2f);
        Click("Modes");
        Click("OneVsOne");
        var mm = Matchmaker;
        Assert.True(Until(() => mm.Current == MatchmakingService.State.Searching));
        using var rival = Rival.Connect(backend);
        rival.Queue("1v1", 2);
        Assert.True(Until(() => mm.Current == MatchmakingService.State.Launching));
        float launchAt = mm.LaunchAt;

        Assert.True(Until(() => mm.Current != MatchmakingService.State.Launching));
        Assert.True(Time.realtimeSinceStartup >= launchAt);
        Assert.Equal(MatchmakingService.State.Failed, mm.Current);
        Assert.Equal("Could not reach 127.0.0.1:7791.", Text("Status"));
        Assert.Equal("127.0.0.1", NetworkManager.singleton.networkAddress);
        Assert.Equal(7791, ((kcp2k.KcpTransport)Transport.active).port);
        Assert.False(NetworkClient.active);
        // A failure leaves its message up instead of going back.
        Assert.True(Screen<SearchingScreen>().IsShown);
    }
}
