// Area C (match flow, part 2): banking the run's coins, leaving and requeueing from the match's popups and end
// buttons, the server's goal arbiter and the local-player relays in a LAN host, the chat drawer and the network
// manager's client side — from Home on the in-process backend or from the Player's LAN rig.
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// Exercises the match's exit and network paths, each test first standing up either a solo match
/// through StartSolo or a LAN host through LanHost, then driving it by clicks and engine-loop
/// stepping and checking backend accounts, scenes and raised events. Waits use Until with explicit
/// timeouts where a scene load or a failing request takes longer than usual. The network tests feed
/// fake remote connections with ready, add-player, transform and command messages to stand in for
/// other runners. Static event subscriptions are removed in finally blocks so that later tests in
/// the same process do not see stale handlers.
/// </summary>
public class C_MatchTests2 : CMatchTest
{
    /// <summary>
    /// Read afresh on every access, so Until conditions see the active scene change after a load.
    /// </summary>
    static string Scene => SceneManager.GetActiveScene().name;

    [Fact]
    public void C57_MatchCoinsService_BanksTheRunsCoinsOnceToTheWallet()
    {
        StartSolo();
        var account = Backend.Server.State.ByToken(LaravelSession.Token);
        long before = account.Coins;
        var first = MatchCoinsService.BankAsync();
        // With no coins gathered the task is already complete with false, so there is no network
        // round trip to wait for.
        Assert.True(first.IsCompleted && !first.Result);         // nothing gathered yet: no POST
        CoinTracker.Add(3);
        // The award below stays 3, so a bonus of -5 adds nothing: 3 coins plus a floor of zero
        // gives 3, not -2.
        MatchCoinsService.SetRiskBonus(-5);                      // never below zero
        var bank = MatchCoinsService.BankAsync();
        // Checked before any stepping, while the POST is still pending.
        Assert.True(MatchCoinsService.InFlight);
        Until(() => bank.IsCompleted);
        Assert.True(bank.Result);
        Assert.True(MatchCoinsService.Reported);
        Assert.Equal(3, MatchCoinsService.LastAwarded);
        Assert.Equal(before + 3, account.Coins);
        // A second bank in the same run returns false and leaves the account at before + 3, so
        // coins are banked once per run.
        var again = MatchCoinsService.BankAsync();
        Assert.False(again.Result);
        Assert.Equal(before + 3, account.Coins);
    }

    [Fact]
    public void C57_MatchCoinsService_AFailedPostIsNotReported()
    {
        StartSolo();
        CoinTracker.Add(2);
        // Disposing and nulling the backend makes the POST fail rather than hang, and the longer
        // 15-second wait gives that failure time to surface.
        Backend.Dispose();                                       // the server is gone
        Backend = null;
        var bank = MatchCoinsService.BankAsync();
        Until(() => bank.IsCompleted, 15f);
        Assert.False(bank.Result);
        Assert.False(MatchCoinsService.Reported);
        Assert.False(MatchCoinsService.InFlight);
        // A failed post leaves LastAwarded at 0 and clears InFlight, so none of the success state
        // is set.
        Assert.Equal(0, MatchCoinsService.LastAwarded);
    }

    [Fact]
    public void C52_LeaveMatchPopup_LeaveReturnsHomeWithTheCoinsBanked()
    {
        StartSolo();
        var account = Backend.Server.State.ByToken(LaravelSession.Token);
        long before = account.Coins;
        // Placing the runner at this point picks up one coin, as the next wait confirms.
        Put(new Vector3(0f, 0.05f, 3f));
        Until(() => MatchSession.CoinsCollected == 1);
        Until(() => UIText.Click("Pause"));
        Until(() => UIText.Click("Quit"));
        Until(() => Popup == "LeaveMatch");
        Until(() => UIText.Click("Leave"));
        Until(() => Scene == "Home" && HomeUI.Instance?.Router?.Current != null, 8f);
        // Banking finishes after the return home, so this is polled rather than asserted straight
        // away.
        Until(() => account.Coins == before + 1);
    }

    [Fact]
    public void C45_MatchExit_SoloRequeueReloadsTheMapAndLeaveGuardsRepeats()
    {
        StartSolo();
        var firstUi = Match;
        MatchExit.Requeue();
        Assert.True(MatchExit.InProgress);
        // Leave is called while the requeue's exit is still in progress, and the scene that
        // follows is still Map_2.
        MatchExit.Leave();                                       // a second press while leaving does nothing
        EngineLoop.Run(1f);
        // Match != firstUi proves the map was reloaded with a new match UI rather than the old one
        // kept.
        Until(() => Scene == "Map_2" && Match != null && Match != firstUi && Runner != null, 8f);
        Assert.False(MatchExit.InProgress);
        // A solo requeue reloads the map directly and leaves no pending online requeue for Home to
        // pick up.
        Assert.False(MatchExit.TakePendingRequeue(out _));       // solo requeue is no pending online requeue
        MatchExit.Leave();
        Until(() => Scene == "Home" && HomeUI.Instance?.Router?.Current != null, 8f);
    }

    [Fact]
    public void C46_MatchEndButtons_ShareCopiesTheResultAndRequeuePlaysAgain()
    {
        StartSolo();
        // Setting the runner just above the goal ends the solo match as a Victory.
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => Current == "Victory" && !Match.Router.IsSwitching);
        Assert.Null(Shown("ReturnLine"));                        // solo: no countdown home
        Until(() => UIText.Click("Share"));
        Assert.Equal(MatchResult.ShareText, GUIUtility.systemCopyBuffer);
        Assert.False(string.IsNullOrEmpty(GUIUtility.systemCopyBuffer));
        Assert.Equal("Copied", Text("ReturnLine"));
        // After three seconds the Copied line is hidden again.
        EngineLoop.Run(3f);
        Assert.Null(Shown("ReturnLine"));
        var ended = Match;
        Assert.True(UIText.Click("Requeue"));
        Until(() => Scene == "Map_2" && Match != null && Match != ended && Runner != null, 8f);
    }

    [Fact]
    public void C44_MatchGoalArbiter_FirstGoalReportDecidesTheMatch()
    {
        LanHost();
        var arbiter = MatchGoalArbiter.Instance;
        var won = new List<int>();
        GameManager.OnMatchWon += won.Add;
        try
        {
            // Connection ids 41, 42 and 43 give each test's rival its own id and address.
            var rival = new NetworkConnectionToClient(41, "127.0.0.41");
            Assert.True(NetworkServer.ConnectRemote(rival));
            rival.Receive(new ReadyMessage());
            rival.Receive(new AddPlayerMessage());
            // One step lets the server spawn the rival's runner before it sends commands.
            EngineLoop.Step();
            // A report from a runner still at the start decides nothing.
            rival.SendCommand(arbiter, "CmdReportGoal");
            EngineLoop.Step();
            Assert.False(arbiter.Decided);
            var pose = rival.identity.GetComponent<NetworkTransform>();
            // The rival's pose is moved onto the goal through a transform message, as a real
            // client would send it, so its next report counts.
            rival.Receive(new TransformMessage { netId = pose.netId, componentIndex = (byte)pose.ComponentIndex, position = MatchScene.GoalPosition + Vector3.up * 0.1f, rotation = Quaternion.identity });
            rival.SendCommand(arbiter, "CmdReportGoal");        // no ticket on a LAN host: team 0
            Until(() => won.Count > 0);
            Assert.True(arbiter.Decided);
            Assert.Equal(new[] { 0 }, won);
            // The win is broadcast to the rival's client as an RPC as well as raised locally.
            Assert.Contains(rival.Sent.OfType<RpcMessage>(), m => m.functionName == "RpcMatchWon");
            // Later reports change nothing.
            GameManager.ReportLocalPlayerReachedGoal();
            rival.SendCommand(arbiter, "CmdReportGoal");
            EngineLoop.Step();
            Assert.Single(won);
        }
        finally { GameManager.OnMatchWon -= won.Add; }
    }

    [Fact]
    public void C25_PlayerNetworkEvents_RelaysTheLocalRunnersStartAndStop()
    {
        int started = 0, stopped = 0;
        // Handlers are kept in variables so the finally block can unsubscribe exactly these
        // delegates.
        System.Action up = () => started++, down = () => stopped++;
        PlayerNetworkEvents.LocalPlayerStarted += up;
        PlayerNetworkEvents.LocalPlayerStopped += down;
        try
        {
            LanHost();
            // Starting the host spawns the local runner, which fires LocalPlayerStarted once.
            Assert.Equal(1, started);
            Assert.NotNull(NetworkClient.localPlayer.GetComponent<PlayerNetworkEvents>());
            // A remote runner spawning is not the local player.
            var rival = new NetworkConnectionToClient(42, "127.0.0.42");
            NetworkServer.ConnectRemote(rival);
            rival.Receive(new ReadyMessage());
            rival.Receive(new AddPlayerMessage());
            EngineLoop.Run(0.2f);
            Assert.Equal(1, started);
            NetworkManager.singleton.StopHost();
            // One step processes the host's shutdown, after which the stop event has fired.
            EngineLoop.Step();
            Assert.Equal(1, stopped);
        }
        finally
        {
            PlayerNetworkEvents.LocalPlayerStarted -= up;
            PlayerNetworkEvents.LocalPlayerStopped -= down;
        }
    }

    [Fact]
    public void C26_LocalPlayerJoinedEvents_RaisesJoinAndLeaveForTheLocalRunner()
    {
        Scenes.Install();
        var relay = new GameObject("DiscoveryRelay");
        Object.DontDestroyOnLoad(relay);
        var events = relay.AddComponent<LocalPlayerJoinedEvents>();
        // Both events are given before LanHost so the listeners are in place when the runner
        // joins.
        events.OnLocalPlayerJoined = new UnityEngine.Events.UnityEvent();
        events.OnLocalPlayerLeft = new UnityEngine.Events.UnityEvent();
        int joined = 0, left = 0;
        events.OnLocalPlayerJoined.AddListener(() => joined++);
        events.OnLocalPlayerLeft.AddListener(() => left++);
        LanHost();
        Assert.Equal(1, joined);
        // Enabled after the runner is in: it says so at once.
        relay.SetActive(false);
        relay.SetActive(true);
        Assert.Equal(2, joined);
        NetworkManager.singleton.StopHost();
        EngineLoop.Step();
        Assert.Equal(1, left);
        // A disabled relay has let go of the static events: a new host's runner does not reach it.
        relay.SetActive(false);
        // The LanHost button starts a new host whose runner spawns while the relay is disabled.
        Assert.True(Screens.Click("LanHost"));
        Until(() => NetworkClient.localPlayer != null);
        Assert.Equal(2, joined);
    }

    [Fact]
    public void C10_JDNetworkManager_CoversTheHostsSceneChangeAndRequestsTheRunner()
    {
        // The overlay must exist before the scene change so that IsUp can be observed during it.
        LoadingOverlay.EnsureExists();
        LanHost();
        var logs = new List<string>();
        Application.LogCallback log = (m, _, _) => logs.Add(m);
        Application.logMessageReceived += log;
        var manager = NetworkManager.singleton;
        manager.autoCreatePlayer = false;                        // the match asks for its runner itself
        var before = NetworkClient.localPlayer;
        bool covered = false;
        manager.ServerChangeScene("Map_2");                      // the map restarts under the cover
        // IsUp is ORed into covered on every poll because the overlay may be up only briefly
        // between steps.
        Until(() => (covered |= LoadingOverlay.Instance.IsUp) && NetworkClient.localPlayer != null && NetworkClient.localPlayer != before);
        Application.logMessageReceived -= log;
        // Logged by the manager when it asks for the runner itself, since autoCreatePlayer is off.
        Assert.Contains("JDNetworkManager: requested player spawn in 'Map_2'.", logs);
        Until(() => !LoadingOverlay.Instance.IsUp);
    }

    [Fact]
    public void C24_MatchChatPanel_SendsPhrasesCountsUnreadAndMutesOthers()
    {
        LanHost();
        // Clicks SkipIntro when that button is there, otherwise waits for the HUD, allowing up to
        // 8 seconds.
        Until(() => Current == "Hud" || UIText.Click("SkipIntro"), 8f);
        Until(() => Current == "Hud");
        Assert.True(MatchChat.Instance.isServer);                // the map's own chat, spawned with the scene
        Until(() => UIText.Click("Chat"));
        Until(() => Shown("ChatPanel") != null);
        Assert.Equal("MATCH CHAT", Text("ChatTitle"));
        Assert.Matches(@"^· \d+ online$", Text("ChatOnline"));
        // Gathers the text of every chat bubble across all UI roots, so lines are found whichever
        // panel shows them.
        string[] Bubbles() => UIText.Roots.SelectMany(r => r.Query<Label>(className: "chat-bubble__text").ToList()).Select(l => l.text).ToArray();
        Assert.True(UIText.Click("QuickGg"));
        Until(() => Bubbles().Contains("GG"));
        EngineLoop.Run(1.1f);                                    // the server's rate limit
        Assert.True(UIText.Type("ChatInput", "hello up there"));
        Assert.True(UIText.Click("ChatSend"));
        Until(() => Bubbles().Contains("hello up there"));
        // A successful send clears the input field.
        Assert.Equal("", ((TextField)Shown("ChatInput")).value);
        Until(() => UIText.Click("ChatClose"));
        Until(() => Shown("ChatPanel") == null);
        // Another runner's line while the drawer is shut: counted as unread on the Chat button.
        var rival = new NetworkConnectionToClient(43, "127.0.0.43");
        NetworkServer.ConnectRemote(rival);
        rival.Receive(new ReadyMessage());
        rival.SendCommand(MatchChat.Instance, "CmdSend", "race you", false);
        // With the drawer shut, the rival's line raises the unread count on the Chat button to 1,
        // and reopening the drawer clears it.
        Until(() => Text("ChatUnread") == "1");
        Until(() => UIText.Click("Chat"));
        Until(() => Shown("ChatUnread") == null && Bubbles().Contains("race you"));
        // Muted: others' lines are dropped.
        Assert.True(UIText.Type("ChatMute", "true"));
        // Waiting past the rate limit ensures that a missing line is down to muting and not to
        // throttling.
        EngineLoop.Run(1.1f);
        rival.SendCommand(MatchChat.Instance, "CmdSend", "still here", false);
        EngineLoop.Run(0.2f);
        Assert.DoesNotContain("still here", Bubbles());
    }
}
