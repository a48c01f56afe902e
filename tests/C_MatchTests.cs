// Area C (match flow): solo practice on Map_2 from Home, the match overlay, its screens and popups, the run's
// rules (objectives, Save or Risk, coins) and the customizer screen, on the in-process backend.
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Shared base for the match tests: it starts solo runs from Home and adds helpers to read the
/// current screen and popup, move the runner and answer cards.
/// </summary>
public abstract class CMatchTest : HomeTest
{
    protected static MatchUI Match => MatchUI.Instance;
    /// <summary>
    /// These accessors use null-conditional reads, so they give null before the match UI exists and
    /// Until can poll them safely.
    /// </summary>
    protected static string Current => MatchUI.Instance?.Router?.Current?.ScreenName;
    protected static string Popup => MatchUI.Instance?.Popups?.Current?.PopupName;
    protected static PlayerController Runner => MatchSession.Player;

    /// <summary>From Home: SOLO PRACTICE, then the run once the HUD is up (the intro skipped).</summary>
    protected void StartSolo(bool skipIntro = true)
    {
        StartHome();
        Click("SoloPractice");
        // Skipping goes straight to the HUD; otherwise the helper waits only until the match
        // router and the runner exist, leaving the intro playing.
        if (skipIntro) SkipToHud();
        else Until(() => Match?.Router != null && Runner != null);
    }

    /// <summary>The runner reaches checkpoint beacon i of the route (1 and 2 ask Save or Risk).</summary>
    protected static void ReachCheckpoint(int i)
    {
        // The runner is placed 0.1 m above and 0.5 m beyond beacon i of the navigator's chain, so
        // it lands just past the beacon.
        Put(Object.FindAnyObjectByType<BeaconNavigator>().chain[i].transform.position + new Vector3(0f, 0.1f, 0.5f));
        // Worked example: ReachCheckpoint(1) returns once CheckpointsReached is 2 or more, since
        // the count must exceed the index.
        Until(() => MatchSession.CheckpointsReached > i);
    }

    /// <summary>Waits for the Save-or-Risk card and answers it.</summary>
    protected static void Answer(string button)
    {
        Until(() => Popup == "SaveOrRisk");
        ClickPopup(button);
        // Waiting for the card to close means the next step never sees the answered card as still
        // current.
        Until(() => Popup == null);
    }

    /// <summary>Clicks the named element of the current popup once it is shown.</summary>
    protected static void ClickPopup(string name) =>
        Until(() => Match.Popups.Current != null && UIText.Click(Match.Popups.Current.Root, name));

    /// <summary>Clicks the named element once it is shown (front-most panel first).</summary>
    protected static void Click(string name) => Until(() => UIText.Click(name));

    /// <summary>Text of the current popup's label called name.</summary>
    protected static string PopupText(string name) => Match.Popups.Current?.Root?.Q<Label>(name)?.text;

    /// <summary>Puts the runner at a point of the map (a teleport, as a respawn does).</summary>
    protected static void Put(Vector3 at) => Runner.Motor.SetPosition(at);
}

/// <summary>
/// End-to-end match flow tests: solo run and outcome, pause and settings, the Save-or-Risk card,
/// HUD read-outs and actions, outcome and results screens, match results and the customizer.
/// </summary>
public class C_MatchTests : CMatchTest
{
    /// <summary>
    /// Checks a solo run from the intro through a goal and the victory screen to home, with the
    /// account's coins raised by the run's award and objective bonus.
    /// </summary>
    [Fact]
    public void C30_MatchUI_SoloRunIntroPlayGoalOutcomeCoinsAndBackHome()
    {
        StartSolo(skipIntro: false);
        // Hidden while the intro plays; SKIP is offered in solo.
        Until(() => Kart.Matches.MatchIntroCutscene.IsPlaying);
        // The HUD is not shown while the intro plays.
        Assert.Null(Shown("Hud"));
        Until(() => UIText.Click("SkipIntro"));
        Until(() => Current == "Hud");
        Assert.True(MatchSession.ClockRunning);
        // The account is read from the in-process backend's state by session token, so its balance
        // can be compared after the run.
        var account = Backend.Server.State.ByToken(LaravelSession.Token);
        long before = account.Coins;

        // Walk the first coins, then stand on the summit goal.
        UnityEngine.InputSystem.InputDriver.Set("Move", 0f, 1f);
        Until(() => MatchSession.CoinsCollected >= 2);
        // Releasing Move stops the walk before the runner is teleported to the goal.
        UnityEngine.InputSystem.InputDriver.Release("Move");
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        // Waiting for the coins report as well means the account balance has been updated before
        // it is compared.
        Until(() => Current == "Victory" && !Match.Router.IsSwitching && MatchCoinsService.Reported);
        Assert.Equal("VICTORY", Text("OutcomeWord"));
        Assert.True(MatchSession.Won);
        Assert.Equal(before + MatchCoinsService.LastAwarded + MatchCoinsService.ObjectiveBonus, account.Coins);
        // Solo stays on the outcome: no scoreboard, no countdown home.
        EngineLoop.Run(7f);
        Assert.Equal("Victory", Current);
        Assert.True(UIText.Click("Lobby"));
        Until(() => SceneManager.GetActiveScene().name == "Home" && HomeUI.Instance?.Router?.Current != null);
        // The home balance is shown with digit grouping ("N0"), matching the updated account.
        Until(() => Text("CoinBalance") == account.Coins.ToString("N0"));
    }

    /// <summary>
    /// Checks that pause freezes a solo run, that settings opened from pause returns to it, that
    /// toasts replace each other, and that a report needs a user id.
    /// </summary>
    [Fact]
    public void C31_MatchUI_PauseFreezesSoloSettingsReturnsToPauseToastsAndReport()
    {
        StartMap();
        // -1 marks that no return-to-lobby countdown is running in solo; online it starts at about
        // 15 seconds.
        Assert.Equal(-1f, Match.ReturnSecondsLeft);
        Click("Pause");
        Until(() => Popup == "Pause");
        // One step is needed before the time scale reads 0.
        EngineLoop.Step();
        Assert.Equal(0f, Time.timeScale);
        // Settings from the pause dialog; its BACK comes back to the dialog.
        ClickPopup("Settings");
        Until(() => Current == "Setting" && !Match.Router.IsSwitching);
        Assert.Equal(0f, Time.timeScale);
        Match.Router.Back();
        // Back from settings returns to the HUD with the pause popup still up.
        Until(() => Current == "Hud" && Popup == "Pause");
        ClickPopup("Resume");
        Until(() => Popup == null);
        EngineLoop.Step();
        Assert.Equal(1f, Time.timeScale);
        // One toast at a time, replaced by the next.
        Match.ShowToast("FIRST");
        Match.ShowToast("SECOND");
        // The second toast replaces the first at once instead of queuing behind it.
        Assert.Equal("SECOND", Shown("Toasts").Q<Label>().text);
        EngineLoop.Run(3.5f);
        // After 3.5 s the toast area is empty or gone; the null case counts as zero.
        Assert.Equal(0, Shown("Toasts")?.childCount ?? 0);
        // No report without a user id.
        Match.ShowReport(null, "x");
        Assert.Null(Popup);
        Match.ShowReport("user-2", "Rival");
        Until(() => Popup == "ReportPlayer");
    }

    /// <summary>
    /// Checks that a Save-or-Risk card reached during pause waits until pause is closed, and that
    /// an unanswered card saves the checkpoint and toasts it when its countdown ends.
    /// </summary>
    [Fact]
    public void C32_MatchUI_SaveOrRiskCardWaitsForAClearHudThenTimesOutToSave()
    {
        StartMap();
        ReachCheckpoint(1);
        Match.ShowPause();
        EngineLoop.Run(1f);
        // Held back while the pause dialog is up.
        Assert.Equal("Pause", Popup);
        // The checkpoint waiting for its card is recorded by index while the pause dialog stays on
        // top.
        Assert.True(SaveOrRisk.PendingIndex == 1);
        Match.Popups.HideCurrent();
        // Hiding pause lets the held card show; IsShown makes sure it has finished opening.
        Until(() => Popup == "SaveOrRisk" && Match.Popups.Current.IsShown);
        // Unanswered, the card saves the checkpoint when its countdown runs out.
        Until(() => Popup == null, 8f);
        var checkpoints = Object.FindAnyObjectByType<BeaconCheckpoints>();
        // With no answer, checkpoint 1 is the saved one.
        Assert.Equal(1, checkpoints.SavedIndex);
        Assert.Equal(L10n.Get("match.toast.checkpoint_auto_saved"), Shown("Toasts").Q<Label>().text);
    }

    /// <summary>
    /// True when the shown element, or a same-named element found under any root, carries the
    /// class; comparing with true turns a missing element into false.
    /// </summary>
    static bool Has(string name, string cls) => Shown(name)?.ClassListContains(cls) == true || UIText.Roots.Any(r => UIText.Find(r, name)?.ClassListContains(cls) == true);

    /// <summary>
    /// Checks the HUD read-outs for lives, checkpoints, clock, coins, wallet, objectives and
    /// altitude, and that a fall takes one heart and counts the fall.
    /// </summary>
    [Fact]
    public void C33_HudScreen_ReadsOutClockHeightLivesCoinsCheckpointsAndObjectives()
    {
        StartMap();
        Assert.Equal("3 LIVES", Text("Lives"));
        Assert.Equal("1/3", Text("Checkpoints"));
        EngineLoop.Run(2.1f);
        // 2.1 s reads as 00:02, whole seconds only.
        Assert.Equal("00:02", Text("Timer"));
        CoinTracker.Add(8);
        EngineLoop.Step();
        Assert.Equal("8/10", Text("Collected"));
        // The wallet read-out adds the eight run coins and the 15-coin bonus of the eight-coin
        // objective to the stored balance.
        Assert.Equal((Wallet.Coins + 8 + 15).ToString("N0"), Text("Wallet"));
        // The second objective row, the coin goal, is marked done.
        Assert.True(Shown("ObjectiveRows").Query(className: "hud-objective").ToList()[1].ClassListContains("hud-objective--done"));
        Put(new Vector3(0f, MatchScene.SummitHeight + 0.02f, 38f));
        EngineLoop.Run(0.2f);
        Assert.Equal("10 FT", Text("Altitude"));
        // A fall takes a life: one heart goes, the falls count goes up.
        Put(new Vector3(0f, -80f, 30f));
        Until(() => MatchSession.Falls == 1);
        EngineLoop.Step();
        Assert.Equal("2 LIVES", Text("Lives"));
        Assert.Equal("1", Text("Falls"));
        // After the fall, Heart2 is marked lost while Heart1 is kept.
        Assert.True(Has("Heart2", "hud-heart--lost"));
        Assert.False(Has("Heart1", "hud-heart--lost"));
    }

    /// <summary>
    /// Checks the gear bag: counts and empty states, using a power uses a charge and closes the
    /// tray, a world power shows only while held, and the corner action can be withdrawn only by
    /// its owner.
    /// </summary>
    [Fact]
    public void C34_HudScreen_GearBagActivatesPowersWorldPowersShowWhenHeldAndContextAction()
    {
        StartMap();
        // Charges are set directly, two Dash and none of Cloak, so both the count and the empty
        // state can be checked.
        GearCharges.Set(PowerUp.Dash, 2);
        GearCharges.Set(PowerUp.Cloak, 0);
        Assert.False(Has("BagTray", "hud-bag-tray--open"));
        Click("Bag");
        Until(() => Has("BagTray", "hud-bag-tray--open"));
        Assert.Equal("x2", Shown("BagDash").Q<Label>(className: "hud-gear__count").text);
        Assert.True(Has("BagCloak", "hud-gear--empty"));
        Click("BagDash");
        Until(() => Runner.HasPowerUp(PowerUp.Dash));
        Assert.False(Has("BagTray", "hud-bag-tray--open"));
        EngineLoop.Step();
        Assert.Equal(L10n.Get("hud.powerup.dash"), Text("PowerUpName"));
        // The Dash count is read again from the roots and has dropped to one.
        Assert.Equal("x1", UIText.Roots.Select(r => r.Q<Button>("BagDash")).First(b => b != null).Q<Label>(className: "hud-gear__count").text);
        // A world power shows only while one is held.
        Assert.Null(Shown("WorldFreeze"));
        GearCharges.Set(PowerUp.Freeze, 1);
        Until(() => Shown("WorldFreeze") != null);
        // The corner action: offered, pressed, withdrawn only by its owner.
        object owner = new object();
        int pressed = 0;
        HudScreen.OfferAction(owner, "BOARD", () => pressed++);
        Until(() => Text("ContextActionLabel") == "BOARD");
        Click("ContextAction");
        Assert.Equal(1, pressed);
        HudScreen.WithdrawAction(new object());
        EngineLoop.Step();
        // Withdrawing with a different object leaves the action shown.
        Assert.NotNull(Shown("ContextAction"));
        HudScreen.WithdrawAction(owner);
        Until(() => Shown("ContextAction") == null);
    }

    /// <summary>
    /// Checks the timed challenge card: title, tenths clock, coins line, a note replacing that
    /// line, the danger state, and hiding only by its owner.
    /// </summary>
    [Fact]
    public void C35_HudScreen_TimedChallengeCardClockCoinsNoteAndOwner()
    {
        StartMap();
        Assert.Null(Shown("Challenge"));
        Assert.Null(Shown("ChallengeChip"));
        object trial = new object();
        HudScreen.ShowChallenge(trial, "RING RUN", 12.34f, 3, 10, 0f);
        Until(() => Shown("Challenge") != null);
        Assert.Equal("RING RUN", Text("ChallengeTitle"));
        // 12.34 s reads as 12.4, so the clock rounds up to the next tenth rather than cutting down
        // to 12.3.
        Assert.Equal("12.4", Text("ChallengeClock"));
        Assert.Equal("3 / 10 COINS", Text("ChallengeCoins"));
        // The same owner updates the card in place: 2 s left, the last number at 0.8 and a note,
        // which replaces the coins line and adds the danger class.
        HudScreen.ShowChallenge(trial, "RING RUN", 2f, 3, 10, 0.8f, "LAST RING!");
        EngineLoop.Step();
        Assert.Equal("LAST RING!", Text("ChallengeCoins"));
        Assert.True(Has("Challenge", "hud-challenge--danger"));
        HudScreen.HideChallenge(new object());
        EngineLoop.Step();
        // Hiding with a different object leaves the card on screen.
        Assert.NotNull(Shown("Challenge"));
        HudScreen.HideChallenge(trial);
        Until(() => Shown("Challenge") == null);
    }

    /// <summary>
    /// Checks that solo hides Chat and Voice, the height tab opens its meter, an edge flash clears
    /// itself, and cinematic mode hides the HUD's controls and blocks Pause until it ends.
    /// </summary>
    [Fact]
    public void C36_HudScreen_PauseHeightTabEdgeFlashCinematicLockAndSoloHidesChatAndVoice()
    {
        StartMap();
        Assert.Null(Shown("Chat"));
        Assert.Null(Shown("Voice"));
        Click("HeightTab");
        Assert.True(Has("HeightMeter", "hud-height--open"));
        HudScreen.Flash(Color.red, 1f, 0.5f);
        Assert.True(Has("MistakeGlow", "hud-mistake-glow--on"));
        EngineLoop.Run(0.7f);
        // The glow set by Flash is gone within 0.7 s.
        Assert.False(Has("MistakeGlow", "hud-mistake-glow--on"));
        var controls = Object.FindObjectsByType<UITKOnScreenControl>(FindObjectsSortMode.None);
        Assert.Equal(2, controls.Length);
        Assert.All(controls, c => Assert.True(c.enabled));
        // Cinematic is reset in finally, so a failing assertion cannot leave it set for the rest
        // of the test.
        try
        {
            HudScreen.Cinematic = true;
            EngineLoop.Step();
            Assert.True(Has("HudRoot", "hud--cinematic"));
            Assert.False(UIText.Click("Pause"));
            Assert.All(controls, c => Assert.False(c.enabled));
        }
        finally { HudScreen.Cinematic = false; }
        EngineLoop.Step();
        // Leaving cinematic mode turns both on-screen controls back on, and Pause works again.
        Assert.All(controls, c => Assert.True(c.enabled));
        Click("Pause");
        Until(() => Popup == "Pause");
    }

    /// <summary>
    /// Checks the online outcome screen: stars, coin reward and your card, no teammate card in
    /// one-versus-one, the return countdown running, and a tap moving on to the results.
    /// </summary>
    [Fact]
    public void C38_MatchOutcomeScreen_StarsCoinsAndCardsAndOnlineTapMovesToResults()
    {
        // OneVsOne makes this an online match, unlike the solo runs elsewhere.
        StartMap(GameMode.OneVsOne);
        CoinTracker.Add(3);
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => Current == "Victory" && !Match.Router.IsSwitching);
        // Reached the top and inside the clock: two of three stars.
        Assert.Equal("2/3", Text("StarsCount"));
        Assert.True(Has("Star0", "outcome-star--lit"));
        Assert.False(Has("Star1", "outcome-star--lit"));
        Assert.Equal("+48", Text("CoinsReward"));
        Assert.Equal("0", Shown("CardYou").Q<Label>("Falls").text);
        Assert.Equal("3m", Shown("CardYou").Q<Label>("Altitude").text);
        // A one-versus-one match has no teammate card.
        Assert.Null(Shown("CardMate"));
        // Online a tap on the card moves on to the scoreboard; the countdown home is running.
        Assert.InRange(Match.ReturnSecondsLeft, 14f, 15f);
        Assert.True(UIText.Click("OutcomeWord"));
        Until(() => Current == "MatchResults");
    }

    /// <summary>
    /// Checks that the match result records the local run (rank, MVP, coins, falls), the coins
    /// earned and the share line.
    /// </summary>
    [Fact]
    public void C40_MatchResult_CapturesTheLocalRunAndWritesTheShareLine()
    {
        StartMap();
        CoinTracker.Add(4);
        Put(new Vector3(0f, -80f, 30f));
        Until(() => MatchSession.Falls == 1);
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => MatchSession.IsOver);
        // A solo run has a single row, the local player.
        Assert.Single(MatchResult.Rows);
        var me = MatchResult.Local;
        Assert.True(MatchResult.Won);
        Assert.Equal(1, me.Rank);
        Assert.True(me.Mvp);
        Assert.Equal(4, me.Coins);
        Assert.Equal(10, me.CoinsOnRoute);
        Assert.Equal(1, me.Falls);
        Assert.Equal(4 + 25 + 20, MatchResult.CoinsEarned);
        // The share line puts height, falls and coins out of the route's total in that order, with
        // "fall" singular for one.
        Assert.Equal("I reached the summit! 3m high - 1 fall - 4/10 coins", MatchResult.ShareText);
    }

    /// <summary>
    /// Checks that an online defeat announced by the server shows the outcome and then moves by
    /// itself to the results with a lost banner, your row marked, and the return line.
    /// </summary>
    [Fact]
    public void C39_MatchResultsScreen_OnlineDefeatMovesFromOutcomeToTheScoreboard()
    {
        StartMap(GameMode.OneVsOne);
        // The server announced the other team's win.
        GameManager.RaiseMatchWon(1);
        Until(() => Current == "SummitLost" && !Match.Router.IsSwitching);
        Assert.Equal("DEFEAT", Text("OutcomeWord"));
        // No tap is made, so the move to the scoreboard must come from the outcome screen itself,
        // within eight seconds.
        Until(() => Current == "MatchResults" && !Match.Router.IsSwitching, 8f);
        Assert.Equal("DEFEAT", Text("BannerWord"));
        Assert.True(Has("Banner", "results__banner--lost"));
        var you = Shown("Rows").Query(className: "results-row--you").ToList();
        Assert.Single(you);
        Assert.Contains("(you)", UIText.Dump(you[0]));
        // Only the start of the return line is fixed; the seconds still left vary.
        Assert.StartsWith("Back to the lobby in 0:", Text("ReturnLine"));
    }

    /// <summary>
    /// Checks the customizer: a coming-soon tab shows no variants, body switching, saving behind
    /// the loading overlay, and the saved look being what opens after a reload.
    /// </summary>
    [Fact]
    public void C28_CustomizeScreen_ComingSoonTabBodySwitchSaveAndTheLookStays()
    {
        StartHome();
        Click("Customize");
        Until(() => CustomizeUI.Instance?.Router?.Current?.ScreenName == "Customize" && !CustomizeUI.Instance.Router.IsSwitching);
        Assert.Equal("ASHA", Text("SwitchName"));
        Assert.Equal(Wallet.Coins.ToString("N0"), Text("Coins"));
        Click("CatTrailFx");
        Assert.NotNull(Shown("ComingSoon"));
        Assert.Null(Shown("Variants"));
        Click("CatUpperBody");
        // The upper body tab lists two sets.
        Assert.Equal(2, Shown("Sets").childCount);
        var manager = Object.FindAnyObjectByType<VelvoDor.Customization.AvatarCustomManager>();
        Click("SwitchBody");
        Assert.Equal("KAI", Text("SwitchName"));
        // After the switch, slot 0 of the avatar manager holds variant index 2.
        Assert.Equal(2, manager.GetVariantIndex(0));
        Click("SaveLook");
        Assert.True(LoadingOverlay.Instance.IsUp);
        // In again: the saved look is what the customizer opens on.
        SceneManager.LoadScene("AvatarCustomization");
        Until(() => CustomizeUI.Instance?.Router?.Current?.ScreenName == "Customize" && Text("SwitchName") != null);
        Assert.Equal("KAI", Text("SwitchName"));
    }

    /// <summary>
    /// Checks that the customizer scene hosts the Customize screen with a loading overlay and
    /// popups, and that reloading its panel rebuilds the screen's root while the same screen stays
    /// current and shown.
    /// </summary>
    [Fact]
    public void C29_CustomizeUI_HostsTheCustomizeScreenAndKeepsItOverAReload()
    {
        // Scenes.Install runs first because this test loads the customizer directly rather than
        // going through Home.
        Scenes.Install();
        SceneManager.LoadScene("AvatarCustomization");
        Until(() => CustomizeUI.Instance?.Router?.Current != null);
        var ui = CustomizeUI.Instance;
        var screen = (CustomizeScreen)ui.Router.Current;
        Assert.Equal("Customize", screen.ScreenName);
        Assert.True(screen.IsShown);
        Assert.True(LoadingOverlay.Exists);
        Assert.NotNull(ui.Popups);
        var before = screen.Root;
        ui.GetComponent<PanelRenderer>().Reload();
        EngineLoop.Step();
        // The reload gives the screen a new root element, yet the router keeps the same screen
        // instance, still shown, with its SaveLook button rebuilt.
        Assert.NotSame(before, screen.Root);
        Assert.Same(screen, ui.Router.Current);
        Assert.True(screen.IsShown);
        Assert.NotNull(Shown("SaveLook"));
    }
}
