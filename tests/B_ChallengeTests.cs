// Jobs B21–B29: the monthly challenge screen (state, PLAY, reward reveal, dev tools), its service, its run inside
// a live online match, its texts, the ring-island visuals and the start/finish catalogue.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>
/// Tests for the monthly challenge screen, service, run, texts, visuals and area catalogue. Each
/// test sets up its case by editing the in-process backend directly: the signed-in account `Me` and
/// `Backend.Server.State`. It then drives the screen through the base class's `Screen`, `Text`,
/// `Click` and `Until` helpers.
/// </summary>
public class B_ChallengeTests : BTest
{
    // Each test is a new play session for the challenge's statics, as Unity runs these hooks on entering play.
    public B_ChallengeTests() => NewSession(typeof(MonthlyChallengeStatus), typeof(ChallengesScreen), typeof(MonthlyChallengeRun), typeof(ChallengeAreas));

    /// <summary>
    /// Reflects over every static method of each given type, public or not. It invokes, with no
    /// arguments, only those marked `RuntimeInitializeOnLoadMethod` with load type
    /// `SubsystemRegistration`. A hook with another load type is left alone, and a marked hook that
    /// takes parameters would make `Invoke` throw. It is internal static so other test classes can
    /// reset the same statics.
    /// </summary>
    internal static void NewSession(params Type[] types)
    {
        foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.SubsystemRegistration)
                m.Invoke(null, null);
    }

    /// <summary>
    /// The Challenges screen's root, looked up again on every use, so it follows the screen if the
    /// router rebuilds it.
    /// </summary>
    VisualElement Mc => Screen("Challenges");
    /// <summary>
    /// The server clock's month as a `Me.Months` key: `yyyy-MM` with a two-digit month. It uses the
    /// invariant culture so the key never depends on the machine's locale.
    /// </summary>
    string MonthKey => Backend.Server.State.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns the account's progress record for a month, the current one by default. If the record
    /// is absent, an empty one is created and stored. Calling it therefore always leaves an entry
    /// behind, so checks that a month has no entry use `Me.Months.ContainsKey` instead.
    /// </summary>
    Backend.MonthProgress Progress(string month = null)
    {
        month ??= MonthKey;
        if (!Me.Months.TryGetValue(month, out var p)) Me.Months[month] = p = new Backend.MonthProgress();
        return p;
    }

    /// <summary>
    /// Opens the screen from its nav button. It then waits until the status has loaded and the name
    /// label is filled, so the assertions that follow never see a half-drawn screen.
    /// </summary>
    void OpenChallenges()
    {
        Open("NavChallenges", "Challenges");
        Until(() => MonthlyChallengeStatus.Current != null && !string.IsNullOrEmpty(Text(Mc, "Name")));
    }

    [Fact]
    public void B21_ChallengesScreen_ShowsMonthChallengeStateRewardsAndPremium()
    {
        StartHome();
        OpenChallenges();
        // A fresh account has finished nothing, so the screen shows the not-completed state, a
        // PLAY button, the locked rewards panel and the premium offer.
        var c = MonthlyChallengeStatus.Current.Challenge;
        Assert.Equal(L10n.Get("challenge.area." + c.Key + ".name"), Text(Mc, "Name"));
        Assert.StartsWith(ChallengeText.MonthName(MonthKey) + " · ", Text(Mc, "Month"));
        Assert.Equal("Not completed yet.", Text(Mc, "State"));
        Assert.Equal("PLAY", Text(Mc, "PrimaryLabel"));
        Assert.True(Mc.Q("Rewards").ClassListContains("mc__rewards--locked"));
        Assert.Equal("Finish the challenge to unlock a reward.", Text(Mc, "RewardCopy"));
        Assert.False(Hidden(Mc.Q("Premium")));
        // The hero plate carries a class built from the challenge's zone key, so each zone can be
        // styled on its own.
        Assert.True(Mc.Q("Hero").ClassListContains("mc__plate--" + c.Zone));
    }

    [Fact]
    public void B22_ChallengesScreen_PlayQueuesAnOnlineMatchFromTheLobby()
    {
        StartHome();
        OpenChallenges();
        // While the month is not completed, the primary button is PLAY. It hands off to
        // matchmaking, which the test sees as the router moving to the Searching screen.
        Click("Primary");
        Until(() => Router.Current.ScreenName == "Searching");
        Assert.Equal(GameMode.FreeForAll, GlobalScript.CurrentGameMode);
    }

    [Fact]
    public void B23_ChallengesScreen_RevealPicksACardFlipsTheOthersAndCollects()
    {
        StartHome();
        // Setting a completed match id on the server's record marks the month done without
        // playing. The primary button therefore becomes OPEN REWARD.
        Progress().CompletedMatchId = "m-1";
        OpenChallenges();
        Assert.Equal("Completed! Your reward is ready.", Text(Mc, "State"));
        Assert.Equal("OPEN REWARD", Text(Mc, "PrimaryLabel"));
        // The balance is taken before the reveal so the credit from the pick can be measured
        // exactly.
        long coins = Me.Coins;
        var reveal = Mc.Q("Reveal");
        Click("Primary");
        Until(() => reveal.ClassListContains("mc-reveal--shown"));
        Assert.Equal(ChallengeText.MonthName(MonthKey) + " · " + Text(Mc, "Name"), Text(Mc, "RevealKicker"));
        Assert.Equal("Pick a card", Text(Mc, "RevealResult"));

        Click("RevealCard1");
        var result = Mc.Q("RevealResult");
        Until(() => result.ClassListContains("mc-reveal__result--won"));
        // The server stores the amount it paid on the month's record. That amount is the reference
        // for both the balance and the result text.
        int won = Progress().Coins.Value;
        Assert.Equal(coins + won, Me.Coins);
        Assert.Equal($"You won {won:N0} coins!", Text(Mc, "RevealResult"));
        Assert.True(Mc.Q("RevealCard1").ClassListContains("mc-card--won"));
        // The others turn later, then Collect shows.
        Assert.False(Mc.Q("RevealCard0").ClassListContains("mc-card--turned"));
        Assert.False(reveal.ClassListContains("mc-reveal--collect"));
        Until(() => reveal.ClassListContains("mc-reveal--collect"));
        Assert.All(new[] { "RevealCard0", "RevealCard2" }, n => Assert.True(Mc.Q(n).ClassListContains("mc-card--other") && Mc.Q(n).ClassListContains("mc-card--turned")));
        // Each card's face is parsed as an integer, allowing thousands separators; for example
        // "1,000" parses as 1000. Sorted, the three faces must be exactly 100, 250 and 500, and
        // the face under the picked card 1 must equal the coins won.
        var faces = new[] { 0, 1, 2 }.Select(i => int.Parse(Text(Mc, "RevealAmount" + i), NumberStyles.AllowThousands, CultureInfo.InvariantCulture)).ToList();
        Assert.Equal(new[] { 100, 250, 500 }, faces.OrderBy(f => f));
        Assert.Equal(won, faces[1]);
        // The client wallet mirrors the server balance as an int, so the two must agree after the
        // credit.
        Assert.Equal((int)Me.Coins, Wallet.Coins);

        // Collect closes the reveal. The screen then redraws as claimed: the state line gives the
        // amount, and the screen's own card 1 and the rewards panel take their won and claimed
        // classes.
        Click("RevealCollect");
        Until(() => !reveal.ClassListContains("mc-reveal--open"));
        Until(() => Text(Mc, "State") == $"Collected {won:N0} coins.");
        Assert.True(Mc.Q("Card1").ClassListContains("mc-card--won"));
        Assert.True(Mc.Q("Rewards").ClassListContains("mc__rewards--claimed"));
    }

    [Fact]
    public void B24_ChallengesScreen_DevToolsTravelMonthsSimulateAndReset()
    {
        StartHome();
        OpenChallenges();
        // The dev panel shows while the server's dev endpoints are on, which is the backend's
        // default here. A later test turns them off.
        Assert.False(Hidden(Mc.Q("Dev")));
        Assert.Equal(ChallengeText.MonthName(MonthKey), Text(Mc, "DevMonth"));
        // The following month's key, derived from the server clock with `AddMonths(1)`, so month
        // 12 rolls over to month 01 of the next year.
        string next = Backend.Server.State.Now.AddMonths(1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
        Click("DevNext");
        // DevNext switches the screen to a test month. That is flagged by the TEST MONTH badge,
        // and `Current.Month.Key` follows it.
        Until(() => MonthlyChallengeStatus.Current.Month.Key == next);
        Assert.Equal(ChallengeText.MonthName(next), Text(Mc, "DevMonth"));
        Assert.False(Hidden(Mc.Q("TestBadge")));
        Assert.Equal("TEST MONTH: " + ChallengeText.MonthName(next), Text(Mc, "TestMonth"));

        // Simulate records a completion on the test month only. The real month's record is never
        // created, which `ContainsKey` checks without creating it.
        Click("DevSimulate");
        Until(() => Text(Mc, "Status") == "Completion simulated.");
        Until(() => Text(Mc, "State") == "Completed! Your reward is ready.");
        Assert.NotNull(Progress(next).CompletedMatchId);
        Assert.False(Me.Months.ContainsKey(MonthKey));

        // Reset removes the test month's whole record from the account, not just its completion.
        Click("DevReset");
        Until(() => Text(Mc, "Status") == "Month reset." && Text(Mc, "State") == "Not completed yet.");
        Assert.False(Me.Months.ContainsKey(next));

        // DevReal drops the test month: status follows the server clock again, the badge hides and
        // `DevMonth` is cleared.
        Click("DevReal");
        Until(() => MonthlyChallengeStatus.Current.Month.Key == MonthKey);
        Assert.True(Hidden(Mc.Q("TestBadge")));
        Assert.Null(MonthlyChallengeStatus.DevMonth);
    }

    [Fact]
    public void B25_MonthlyChallengeService_ReportsAMatchFinishThenPicksTheReward()
    {
        StartHome();
        // A match record with a seat for this account is planted, so the server accepts "m-7" as a
        // match this player was assigned to.
        var seat = new Backend.MatchSeat { AccountId = Me.Id, UserId = "n-1" };
        Backend.Server.State.Matches["m-7"] = new Backend.MatchRecord { Id = "m-7", Assigned = true, Seats = { seat } };
        var month = Wait(MonthlyChallengeService.FetchAsync());
        Assert.True(month.Ok);
        Assert.Equal(MonthKey, month.Data.Month.Key);
        // `Changed` is counted only from here, after the fetch. The expected 2 is one raise for
        // the accepted report and one for the pick.
        int changed = 0;
        MonthlyChallengeService.Changed += () => changed++;

        var done = Wait(MonthlyChallengeService.ReportCompletionAsync("m-7", MonthKey, month.Data.Challenge.Key));
        Assert.True(done.Ok);
        // A verified completion makes the reward ready at once, and the server records "m-7" on
        // the current month.
        Assert.True(done.Data.Completion.IsVerified && done.Data.Reward.IsReady);
        Assert.Equal("m-7", Progress().CompletedMatchId);

        var pick = Wait(MonthlyChallengeService.PickRewardAsync(0));
        Assert.True(pick.Ok);
        // The coins paid equal the face the server placed at the picked index, which is 0 here.
        Assert.Equal(pick.Data.Faces[0], pick.Data.Coins);
        Assert.Equal((int)Me.Coins, Wallet.Coins);
        Assert.Equal(2, changed);
    }

    [Fact]
    public void B25_MonthlyChallengeService_RefusalsMapToTheirMessages()
    {
        StartHome();
        string key = Wait(MonthlyChallengeService.FetchAsync()).Data.Challenge.Key;
        // These three calls are refused with different messages. The second and third also use the
        // unknown match "nope", yet get the wrong-month and wrong-challenge messages. So the month
        // and the challenge key are checked before the match.
        var r = Wait(MonthlyChallengeService.ReportCompletionAsync("nope", MonthKey, key));
        Assert.Equal(("unknown_match", "That match is not one you played."), (r.Code, r.Message));
        r = Wait(MonthlyChallengeService.ReportCompletionAsync("nope", "last-month", key));
        Assert.Equal(("wrong_month", "That month is over."), (r.Code, r.Message));
        r = Wait(MonthlyChallengeService.ReportCompletionAsync("nope", MonthKey, "gummy"));
        Assert.Equal("That is not this month's challenge.", r.Message);

        // Picking before completion is refused. After a simulated completion, the first pick
        // succeeds and any further pick is refused, whatever card it names.
        var pick = Wait(MonthlyChallengeService.PickRewardAsync(1));
        Assert.Equal(("reward_locked", "Finish the challenge to open its reward."), (pick.Code, pick.Message));
        Assert.True(Wait(MonthlyChallengeService.DevSimulateCompletionAsync()).Ok);
        Assert.True(Wait(MonthlyChallengeService.PickRewardAsync(1)).Ok);
        pick = Wait(MonthlyChallengeService.PickRewardAsync(2));
        Assert.Equal("This month's reward has already been taken.", pick.Message);

        // An empty JSON receipt is refused with the `invalid_receipt` code.
        var pass = Wait(MonthlyChallengeService.RedeemPremiumAsync("{}"));
        Assert.Equal(("invalid_receipt", "Premium could not be unlocked."), (pass.Code, pass.Message));

        // With dev endpoints off on the server, the dev calls are refused with their own message
        // rather than running.
        Backend.Server.Settings.DevEndpoints = false;
        Assert.Equal("Dev tools are off on this server.", Wait(MonthlyChallengeService.DevResetMonthAsync()).Message);

        // With the session cleared, even a plain fetch is refused with the sign-in message.
        LaravelSession.Clear();
        var signedOut = Wait(MonthlyChallengeService.FetchAsync());
        Assert.Equal("Sign in to play challenges.", signedOut.Message);
    }

    [Fact]
    public void B23_ChallengesScreen_CarryoverIsOfferedFirstAndPaidToItsOwnMonth()
    {
        StartHome();
        // The previous month's key, derived with `AddMonths(-1)`, so month 01 rolls back to month
        // 12 of the year before.
        string last = Backend.Server.State.Now.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // Both months are completed and neither is picked. The screen must offer the older month's
        // reward first.
        Progress(last).CompletedMatchId = "m-old";
        Progress().CompletedMatchId = "m-new";
        OpenChallenges();
        string lastName = ChallengeText.MonthName(last);
        Until(() => Text(Mc, "State") == $"Your reward from {lastName} is waiting.");
        // Card2 on the main panel opens the reveal for the month being offered, which is the
        // carryover month. Its kicker therefore names last month.
        Click("Card2");
        Until(() => Mc.Q("Reveal").ClassListContains("mc-reveal--shown"));
        Assert.StartsWith(lastName + " · ", Text(Mc, "RevealKicker"));
        Assert.Equal("", Text(Mc, "RevealNote"));
        Click("RevealCard0");
        Until(() => Mc.Q("Reveal").ClassListContains("mc-reveal--collect"));
        // The pick is stored on last month's record only. The current month's record already
        // exists, so `Progress()` reads it without creating one, and it stays unpicked.
        Assert.Equal(0, Progress(last).Picked);
        Assert.Null(Progress().Picked);
        Assert.Equal("", Text(Mc, "RevealNote"));
        // Collected: this month's own reward is next.
        Click("RevealCollect");
        Until(() => Text(Mc, "State") == "Completed! Your reward is ready.");
    }

    [Fact]
    public void B23_ChallengesScreen_PickRefusalsReplayTheServersPickOrCloseAndLaterClaimsNothing()
    {
        StartHome();
        // Reduce motion puts a class on the screen root. The reveal's open and close are then
        // asserted right after each click, with no wait.
        GameSettings.ReduceMotion = true;
        Progress().CompletedMatchId = "m-1";
        OpenChallenges();
        var reveal = Mc.Q("Reveal");
        Assert.True(Mc.ClassListContains("mc--reduce-motion"));

        // Later closes without taking anything; the top bar is held only while the reveal is up.
        Click("Primary");
        Assert.True(reveal.ClassListContains("mc-reveal--open"));
        Click("RevealLater");
        Assert.False(reveal.ClassListContains("mc-reveal--open"));
        Assert.Null(Progress().Picked);

        // Picked on another device meanwhile: the lost reply is replayed from the server's record at once.
        Click("Primary");
        var p = Progress();
        // The server record is changed while the reveal is open, as if card 2 had been picked
        // elsewhere for 777. Picking card 0 must then show card 2 and 777, the server's record,
        // instead of the tapped card.
        p.Picked = 2; p.Coins = 777;
        Click("RevealCard0");
        Until(() => reveal.ClassListContains("mc-reveal--collect"));
        Assert.True(Mc.Q("RevealCard2").ClassListContains("mc-card--won"));
        Assert.Equal("You won 777 coins!", Text(Mc, "RevealResult"));
        Click("RevealCollect");

        // The month turned over under an open reveal: it closes and says why.
        Me.Months.Clear();
        Progress().CompletedMatchId = "m-2";
        Wait(MonthlyChallengeStatus.RefreshAsync());
        Click("Primary");
        Me.Months.Clear();
        Click("RevealCard1");
        Until(() => Text(Mc, "Status") == "Finish the challenge to open its reward.");
        // After that refusal the reveal closes, the status line shows the server's message, and
        // the state falls back to not completed.
        Assert.False(reveal.ClassListContains("mc-reveal--open"));
        Until(() => Text(Mc, "State") == "Not completed yet.");
    }

    [Fact]
    public void B27_ChallengeText_LocalisedNamesFallbacksCoinsAndMonths()
    {
        // The text helpers are exercised without an account, so sign-in is skipped.
        StartHome(signIn: false);
        // For a key the localisation knows, the name and objective come from the string table and
        // the DTO's own "x" and "y" are ignored. The zone is shown upper-case.
        var c = new ChallengeDto { Key = "gummy_tower", Zone = "giants_room", Name = "x", Objective = "y" };
        Assert.Equal(("Gummy Tower", "Climb the gummy tower to its top.", "GIANT'S ROOM"), (ChallengeText.Name(c), ChallengeText.Objective(c), ChallengeText.Zone(c)));
        // For an unknown key, the name is the key upper-cased with underscores as spaces
        // ("open_sky" becomes "OPEN SKY"), the objective falls back to the DTO's text, and the
        // zone key is treated the same way as the name.
        var unknown = new ChallengeDto { Key = "open_sky", Zone = "high_wind", Name = "", Objective = "Fly." };
        Assert.Equal(("OPEN SKY", "Fly.", "HIGH WIND"), (ChallengeText.Name(unknown), ChallengeText.Objective(unknown), ChallengeText.Zone(unknown)));
        // A null challenge and an empty zone key both give an empty string rather than throwing.
        Assert.Equal("", ChallengeText.Name(null));
        Assert.Equal("", ChallengeText.ZoneFor(""));
        Assert.Equal("1,500", ChallengeText.Coins(1500));
        // `MonthName` formats only a `yyyy-MM` key with a two-digit month. A one-digit month comes
        // back unchanged and null gives an empty string.
        Assert.Equal(("March 2024", "2024-3", ""), (ChallengeText.MonthName("2024-03"), ChallengeText.MonthName("2024-3"), ChallengeText.MonthName(null)));
    }

    [Fact]
    public void B29_ChallengeAreas_FindsStartAndFinishBoxesByKey()
    {
        // Each marker lies inside its own box and outside the other, so standing on one end can
        // never count as the other.
        var rocks = ChallengeAreas.Find("drifting_rocks");
        Assert.True(rocks.InStart(rocks.StartMarker) && rocks.InFinish(rocks.FinishMarker));
        Assert.False(rocks.InStart(rocks.FinishMarker) || rocks.InFinish(rocks.StartMarker));
        var tower = ChallengeAreas.Find("gummy_tower");
        // A point outside the first finish box but inside a second one still counts, so a key may
        // carry several finish boxes.
        Assert.True(tower.InFinish(new Vector3(170f, 1560f, -545f)));   // the second finish box
        Assert.Equal("Map_2", tower.Scene);
        Assert.Equal(6, ChallengeAreas.All.Count);
        // Lookup is by exact, case-sensitive key, and a null key returns null rather than
        // throwing.
        Assert.Null(ChallengeAreas.Find("Drifting_Rocks"));
        Assert.Null(ChallengeAreas.Find(null));
    }

    // A ring island as the map holds it: the platform over its island (a floor and, when asked, a coin to collect)
    // and, beside it, its visual controller with the meshes and materials its setup assigns.
    static (TimedChallengePlatform, ChallengeVisualController) RingIsland(Vector3 at, bool coin, float seconds = 2f)
    {
        // All objects are built inside `EngineLoop.Batch`. The tuple is returned from within that
        // block, so the island is whole before any later step runs.
        using (EngineLoop.Batch())
        {
            var go = new GameObject("RingIsland");
            go.transform.position = at;
            var island = new GameObject("Island").transform;
            island.SetParent(go.transform, false);
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.transform.SetParent(island, false);
            floor.transform.localScale = new Vector3(10f, 1f, 10f);
            // A trigger coin on the island keeps the challenge open until the timer runs out.
            // Without it the platform has nothing left to collect.
            if (coin)
            {
                var c = new GameObject("Coin");
                c.transform.SetParent(island, false);
                c.transform.localPosition = new Vector3(2f, 1f, 0f);
                c.AddComponent<SphereCollider>().isTrigger = true;
                c.AddComponent<MapCoin>();
            }
            var platform = go.AddComponent<TimedChallengePlatform>();
            platform.islandRoot = island;
            // A boundary radius of 6 covers the 10 by 10 floor, whose half-width is 5, and the
            // coin at x = 2.
            platform.boundaryRadius = 6f;
            // With auto-activation off, a test starts the challenge itself with `Activate`.
            platform.autoActivate = false;
            platform.challengeDuration = seconds;
            // The phase timings are cut to tenths of a second, so a whole fail-and-reset cycle
            // finishes within a short `Until`.
            platform.fallDuration = 0.3f; platform.fadeStart = 0.1f; platform.fadeOutDuration = 0.1f; platform.fadeInDuration = 0.1f; platform.resetDelay = 0.2f;
            var fx = go.AddComponent<ChallengeVisualController>();
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            fx.ringMesh = new Mesh(); fx.discMesh = new Mesh(); fx.leafMesh = new Mesh();
            fx.ringMaterial = new Material(lit); fx.discMaterial = new Material(lit); fx.sparkMaterial = new Material(lit); fx.leafMaterial = new Material(lit);
            return (platform, fx);
        }
    }

    /// <summary>
    /// Reads `_BaseColor` from the material of the Ring renderer under the controller's own
    /// `~ChallengeVisuals` child.
    /// </summary>
    static Color RingColor(ChallengeVisualController fx) =>
        fx.transform.Find("~ChallengeVisuals/Ring").GetComponent<MeshRenderer>().material.GetColor("_BaseColor");

    /// <summary>
    /// Reports whether the named particle system under `~ChallengeVisuals` is currently emitting.
    /// `Find` fails with a null reference if the path is absent.
    /// </summary>
    static bool Emitting(ChallengeVisualController fx, string path) =>
        fx.transform.Find("~ChallengeVisuals/" + path).GetComponent<ParticleSystem>().isEmitting;

    [Fact]
    public void B28_ChallengeVisualController_PlaysActivateUrgencyAndFailOnItsPlatform()
    {
        var (platform, fx) = RingIsland(Vector3.zero, coin: true);
        // One frame lets the controller build its `~ChallengeVisuals` tree, which starts hidden
        // while the platform is inactive.
        EngineLoop.Step();
        var visuals = fx.transform.Find("~ChallengeVisuals").gameObject;
        Assert.Equal(ChallengeVisualController.VisualState.Inactive, fx.State);
        Assert.False(visuals.activeSelf);

        platform.Activate();
        // The controller picks up the activation on the next frame: rising motes start, and edge
        // sparks wait until the ring is fully active.
        EngineLoop.Step();
        Assert.Equal(ChallengeVisualController.VisualState.Activating, fx.State);
        Assert.True(visuals.activeSelf && Emitting(fx, "RisingMotes") && !Emitting(fx, "EdgeSparks"));
        Until(() => fx.State == ChallengeVisualController.VisualState.Active);
        Assert.True(Emitting(fx, "EdgeSparks") && Emitting(fx, "Orbit_0/Leaves"));
        // The calm ring's red channel is kept as the baseline for the urgency colour check.
        float calm = RingColor(fx).r;
        Assert.InRange(RingColor(fx).a, 0.7f, 1f);

        // The last second: the ring turns to the edge colour.
        Until(() => platform.TimeRemaining < 0.4f);
        EngineLoop.Step();
        Assert.True(RingColor(fx).r < calm - 0.3f);

        Until(() => fx.State == ChallengeVisualController.VisualState.Failing);
        Assert.False(Emitting(fx, "EdgeSparks") || Emitting(fx, "RisingMotes"));
        Until(() => fx.State == ChallengeVisualController.VisualState.Failed);
        // Once failed, the ring's colour is fully transparent.
        Assert.Equal(0f, RingColor(fx).a);
        // The platform returns to Inactive after its reset delay. The controller follows one frame
        // later and hides its visuals again.
        Until(() => platform.State == TimedChallengePlatform.ChallengeState.Inactive);
        EngineLoop.Step();
        Assert.Equal(ChallengeVisualController.VisualState.Inactive, fx.State);
        Assert.False(visuals.activeSelf);
    }

    [Fact]
    public void B28_ChallengeVisualController_CompletesAndIgnoresOtherPlatforms()
    {
        var (a, fxA) = RingIsland(Vector3.zero, coin: false);
        // A second island 50 units away is never activated. Its controller must stay Inactive
        // while the first one runs.
        var (_, fxB) = RingIsland(new Vector3(50f, 0f, 0f), coin: false);
        EngineLoop.Step();
        a.Activate();
        EngineLoop.Step();
        // No coin to collect: cleared on the first live frame, which cuts the activation short.
        Until(() => fxA.State == ChallengeVisualController.VisualState.Completing);
        Assert.Equal(TimedChallengePlatform.ChallengeState.Completed, a.State);
        Until(() => fxA.State == ChallengeVisualController.VisualState.Completed);
        Assert.False(fxA.transform.Find("~ChallengeVisuals").gameObject.activeSelf);
        Assert.False(Emitting(fxA, "Orbit_1/Leaves"));
        Assert.Equal(ChallengeVisualController.VisualState.Inactive, fxB.State);
    }

    /// <summary>A rival on another device queueing for the same 1v1 over its own Nakama socket.</summary>
    Nakama.ISocket QueueRival()
    {
        // The rival authenticates with a new random device id, so it is a separate user from the
        // test player. It joins whatever match the matchmaker pairs it into.
        return Wait(System.Threading.Tasks.Task.Run(async () =>
        {
            var client = new Nakama.Client("http", "127.0.0.1", Backend.Config.nakamaPort, Backend.Config.nakamaServerKey);
            var socket = Nakama.Socket.From(client);
            socket.ReceivedMatchmakerMatched += m => _ = socket.JoinMatchAsync(m);
            await socket.ConnectAsync(await client.AuthenticateDeviceAsync(Guid.NewGuid().ToString()));
            // The query requires both properties to match, and the minimum and maximum count of 2
            // pair it with exactly one other ticket: the test player's 1v1 random search.
            await socket.AddMatchmakerAsync("+properties.mode:1v1 +properties.queue:random", 2, 2,
                new System.Collections.Generic.Dictionary<string, string> { ["mode"] = "1v1", ["queue"] = "random" },
                new System.Collections.Generic.Dictionary<string, double> { ["mmr"] = 1000, ["tier_rank"] = 0 });
            return socket;
        }));
    }

    [Fact]
    public void B26_MonthlyChallengeRun_TracksStartAndFinishInALiveMatchAndQueuesTheFinish()
    {
        StartHome();
        Backend.Config.matchIntroSeconds = 30f;
        Open("Modes", "ModeSelection");
        Click("OneVsOne");
        var mm = Mirror.NetworkManager.singleton.GetComponent<MatchmakingService>();
        Until(() => mm.Current == MatchmakingService.State.Searching);
        var rival = QueueRival();
        Until(() => mm.Current == MatchmakingService.State.Launching);
        // The assignment supplies the ticket for the server's authenticator and the match id the
        // server later checks.
        var assignment = mm.Assignment;

        // The game server for this ticket runs in this process: the client joins it as its host, and once the
        // ticket is accepted the server brings it into the match map, as a dedicated server does.
        var manager = Mirror.NetworkManager.singleton;
        ((MirrorTicketAuthenticator)manager.authenticator).SetClientCredentials(assignment.ticket, NakamaConnection.Instance.UserId);
        // An empty online scene keeps `StartHost` from loading a scene itself. With
        // `autoCreatePlayer` off, no player is spawned before the switch to the match map.
        manager.onlineScene = "";
        manager.autoCreatePlayer = false;
        manager.StartHost();
        Until(() => mm.Current == MatchmakingService.State.InGame);
        // `autoCreatePlayer` is turned back on before the scene change, so the player is spawned
        // when the match map loads.
        manager.autoCreatePlayer = true;
        manager.ServerChangeScene(NetworkRig.MatchSceneName);
        Until(() => MatchSession.Player != null, 10f);
        Until(() => MonthlyChallengeRun.State == ChallengeRunState.Waiting, 10f);
        var area = MonthlyChallengeRun.Area;
        // The run tracks the area whose key is the current month's challenge.
        Assert.Equal(MonthlyChallengeStatus.Current.Challenge.Key, area.Key);
        // The map's islands under the two markers.
        foreach (var at in new[] { area.StartMarker, area.FinishMarker })
        {
            var island = new GameObject("Island").AddComponent<BoxCollider>();
            island.size = new Vector3(6f, 1f, 6f);
            // Each box is 6 by 6 by 1 with its centre one unit below the marker, so its top face
            // sits 0.5 below the marker.
            island.transform.position = at + Vector3.down;
        }
        // Before the start is reached, the marker points to the start. After it, the marker
        // switches to the finish.
        Assert.Equal(area.StartMarker, MonthlyChallengeRun.MarkerTarget);

        MatchSession.Player.Motor.SetPosition(area.StartMarker);
        Until(() => MonthlyChallengeRun.State == ChallengeRunState.Started, 3f);
        Assert.Equal(area.FinishMarker, MonthlyChallengeRun.MarkerTarget);
        MatchSession.Player.Motor.SetPosition(area.FinishMarker);
        Until(() => MonthlyChallengeRun.State == ChallengeRunState.Completed, 3f);
        Assert.True(MonthlyChallengeRun.JustCompleted);
        // Finishing does not report at once: the completion is queued under the month key.
        Assert.True(MonthlyChallengeStatus.HasQueuedCompletion(MonthKey));

        // The next refresh hands the finish to the server, which checks the match was played.
        Wait(MonthlyChallengeStatus.RefreshAsync());
        // The refresh sends the queued finish. The server accepts it for the assigned match and
        // clears it from the queue.
        Assert.Equal(assignment.matchId, Progress().CompletedMatchId);
        Assert.True(MonthlyChallengeStatus.CompletedThisMonth);
        Assert.False(MonthlyChallengeStatus.HasQueuedCompletion(MonthKey));
        rival.CloseAsync();
    }

    [Fact]
    public void B26_MonthlyChallengeStatus_QueuedFinishWaitsForItsMatchAndRefusedOnesAreDropped()
    {
        StartHome();
        string key = Wait(MonthlyChallengeService.FetchAsync()).Data.Challenge.Key;
        // Finished before the server heard of the match: kept (once only) and sent again.
        MonthlyChallengeStatus.QueueCompletion("m-late", MonthKey, key);
        // Queuing the same match, month and key twice keeps a single entry.
        MonthlyChallengeStatus.QueueCompletion("m-late", MonthKey, key);
        Wait(MonthlyChallengeStatus.RefreshAsync());
        // The server does not know "m-late" yet, so the refresh leaves the entry queued and the
        // month not completed.
        Assert.True(MonthlyChallengeStatus.HasQueuedCompletion(MonthKey));
        Assert.False(MonthlyChallengeStatus.CompletedThisMonth);
        // Once the match exists with a seat for this account, the next refresh delivers the entry
        // and completes the month.
        Backend.Server.State.Matches["m-late"] = new Backend.MatchRecord { Id = "m-late", Assigned = true, Seats = { new Backend.MatchSeat { AccountId = Me.Id } } };
        Wait(MonthlyChallengeStatus.RefreshAsync());
        Assert.True(MonthlyChallengeStatus.CompletedThisMonth);
        Assert.False(MonthlyChallengeStatus.HasQueuedCompletion(MonthKey));

        // A match the server never knows is given up after three tries; another month's track at once.
        Me.Months.Clear();
        MonthlyChallengeStatus.QueueCompletion("m-ghost", MonthKey, key);
        // Two refused refreshes keep "m-ghost" queued, and the third one drops it.
        for (int i = 0; i < 2; i++) Wait(MonthlyChallengeStatus.RefreshAsync());
        Assert.True(MonthlyChallengeStatus.HasQueuedCompletion(MonthKey));
        Wait(MonthlyChallengeStatus.RefreshAsync());
        Assert.False(MonthlyChallengeStatus.HasQueuedCompletion(MonthKey));
        // An entry with a challenge key that is not this month's is dropped on its first refresh,
        // and it completes nothing.
        MonthlyChallengeStatus.QueueCompletion("m-late", MonthKey, "beanstalk_x");
        Wait(MonthlyChallengeStatus.RefreshAsync());
        Assert.False(MonthlyChallengeStatus.HasQueuedCompletion(MonthKey));
        Assert.False(MonthlyChallengeStatus.CompletedThisMonth);
    }

    [Fact]
    public void B26_MonthlyChallengeRun_StaysInactiveInSoloPractice()
    {
        StartHome();
        Wait(MonthlyChallengeStatus.RefreshAsync());
        Click("SoloPractice");
        Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Map_2" && MatchSession.Player != null);
        var area = ChallengeAreas.Find(MonthlyChallengeStatus.Current.Challenge.Key);
        var island = new GameObject("Island").AddComponent<BoxCollider>();
        island.size = new Vector3(6f, 1f, 6f);
        island.transform.position = area.StartMarker + Vector3.down;
        MatchSession.Player.Motor.SetPosition(area.StartMarker);
        // A full second at the start marker in solo practice leaves the run Inactive, with no
        // marker and `Active` false.
        EngineLoop.Run(1f);
        Assert.Equal(ChallengeRunState.Inactive, MonthlyChallengeRun.State);
        Assert.Null(MonthlyChallengeRun.MarkerTarget);
        Assert.False(MonthlyChallengeRun.Active);
    }
}
