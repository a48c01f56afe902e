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

public abstract class CMatchTest : EngineTest
{
    protected TestBackend Backend;
    protected static MatchUI Match => MatchUI.Instance;
    protected static string Current => MatchUI.Instance?.Router?.Current?.ScreenName;
    protected static string Popup => MatchUI.Instance?.Popups?.Current?.PopupName;
    protected static PlayerController Runner => MatchSession.Player;

    protected static void Until(Func<bool> condition, float seconds = 5f) =>
        Assert.True(EngineLoop.RunUntil(condition, seconds), "timed out");

    /// <summary>Home on the in-process backend, signed in as a guest.</summary>
    protected void StartHome()
    {
        Backend = TestBackend.Start();
        var config = Backend.Config;
        Resources.Registered["OnlineConfig"] = () => config;
        PlayerPrefs.SetInt("settings.languageChosen", 1);
        Scenes.Install();
        SceneManager.LoadScene("Home");
        Until(() => UIText.Click("Guest"));
        Until(() => LaravelSession.IsLoggedIn && HomeUI.Instance.Router.Current?.ScreenName == "StartGame" && !HomeUI.Instance.Router.IsSwitching);
    }

    /// <summary>From Home: SOLO PRACTICE, then the run once the HUD is up (the intro skipped).</summary>
    protected void StartSolo(bool skipIntro = true)
    {
        StartHome();
        Click("SoloPractice");
        Until(() => SceneManager.GetActiveScene().name == "Map_2" && Match?.Router != null && Runner != null);
        if (!skipIntro) return;
        Until(() => UIText.Click("SkipIntro") || Current == "Hud");
        Until(() => Current == "Hud" && !Match.Router.IsSwitching);
    }

    /// <summary>Map_2 loaded straight (no backend) in the given mode, the intro skipped, the HUD up.</summary>
    protected static void StartMap(GameMode mode = GameMode.Solo)
    {
        PlayerPrefs.SetInt("settings.languageChosen", 1);
        Scenes.Install();
        GlobalScript.CurrentGameMode = mode;
        SceneManager.LoadScene("Map_2");
        Until(() => Match?.Router != null && Runner != null);
        Until(() => UIText.Click("SkipIntro") || Current == "Hud");
        Until(() => Current == "Hud" && !Match.Router.IsSwitching);
    }

    /// <summary>The runner reaches checkpoint beacon i of the route (1 and 2 ask Save or Risk).</summary>
    protected static void ReachCheckpoint(int i)
    {
        Put(Object.FindAnyObjectByType<BeaconNavigator>().chain[i].transform.position + new Vector3(0f, 0.1f, 0.5f));
        Until(() => MatchSession.CheckpointsReached > i);
    }

    /// <summary>Waits for the Save-or-Risk card and answers it.</summary>
    protected static void Answer(string button)
    {
        Until(() => Popup == "SaveOrRisk");
        ClickPopup(button);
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

    /// <summary>The shown element called name on any live panel, front-most first; null when none is shown.</summary>
    protected static VisualElement Shown(string name) =>
        UIText.Roots.Reverse().Select(r => UIText.Find(r, name)).FirstOrDefault(e => e != null && UIText.Dump(e).Length > 0);

    /// <summary>Text of the shown label called name.</summary>
    protected static string Text(string name) => (Shown(name) as TextElement)?.text;

    public override void Dispose()
    {
        base.Dispose();
        Backend?.Dispose();
    }
}

public class C_MatchTests : CMatchTest
{
    [Fact]
    public void C30_MatchUI_SoloRunIntroPlayGoalOutcomeCoinsAndBackHome()
    {
        StartSolo(skipIntro: false);
        // Hidden while the intro plays; SKIP is offered in solo.
        Until(() => Kart.Matches.MatchIntroCutscene.IsPlaying);
        Assert.Null(Shown("Hud"));
        Until(() => UIText.Click("SkipIntro"));
        Until(() => Current == "Hud");
        Assert.True(MatchSession.ClockRunning);
        var account = Backend.Server.State.ByToken(LaravelSession.Token);
        long before = account.Coins;

        // Walk the first coins, then stand on the summit goal.
        UnityEngine.InputSystem.InputDriver.Set("Move", 0f, 1f);
        Until(() => MatchSession.CoinsCollected >= 2);
        UnityEngine.InputSystem.InputDriver.Release("Move");
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => Current == "Victory" && !Match.Router.IsSwitching && MatchCoinsService.Reported);
        Assert.Equal("VICTORY", Text("OutcomeWord"));
        Assert.True(MatchSession.Won);
        Assert.Equal(before + MatchCoinsService.LastAwarded + MatchCoinsService.ObjectiveBonus, account.Coins);
        // Solo stays on the outcome: no scoreboard, no countdown home.
        EngineLoop.Run(7f);
        Assert.Equal("Victory", Current);
        Assert.True(UIText.Click("Lobby"));
        Until(() => SceneManager.GetActiveScene().name == "Home" && HomeUI.Instance?.Router?.Current != null);
        Until(() => Text("CoinBalance") == account.Coins.ToString("N0"));
    }

    [Fact]
    public void C31_MatchUI_PauseFreezesSoloSettingsReturnsToPauseToastsAndReport()
    {
        StartMap();
        Assert.Equal(-1f, Match.ReturnSecondsLeft);
        Click("Pause");
        Until(() => Popup == "Pause");
        EngineLoop.Step();
        Assert.Equal(0f, Time.timeScale);
        // Settings from the pause dialog; its BACK comes back to the dialog.
        ClickPopup("Settings");
        Until(() => Current == "Setting" && !Match.Router.IsSwitching);
        Assert.Equal(0f, Time.timeScale);
        Match.Router.Back();
        Until(() => Current == "Hud" && Popup == "Pause");
        ClickPopup("Resume");
        Until(() => Popup == null);
        EngineLoop.Step();
        Assert.Equal(1f, Time.timeScale);
        // One toast at a time, replaced by the next.
        Match.ShowToast("FIRST");
        Match.ShowToast("SECOND");
        Assert.Equal("SECOND", Shown("Toasts").Q<Label>().text);
        EngineLoop.Run(3.5f);
        Assert.Equal(0, Shown("Toasts")?.childCount ?? 0);
        // No report without a user id.
        Match.ShowReport(null, "x");
        Assert.Null(Popup);
        Match.ShowReport("user-2", "Rival");
        Until(() => Popup == "ReportPlayer");
    }

    [Fact]
    public void C32_MatchUI_SaveOrRiskCardWaitsForAClearHudThenTimesOutToSave()
    {
        StartMap();
        ReachCheckpoint(1);
        Match.ShowPause();
        EngineLoop.Run(1f);
        // Held back while the pause dialog is up.
        Assert.Equal("Pause", Popup);
        Assert.True(SaveOrRisk.PendingIndex == 1);
        Match.Popups.HideCurrent();
        Until(() => Popup == "SaveOrRisk" && Match.Popups.Current.IsShown);
        // Unanswered, the card saves the checkpoint when its countdown runs out.
        Until(() => Popup == null, 8f);
        var checkpoints = Object.FindAnyObjectByType<BeaconCheckpoints>();
        Assert.Equal(1, checkpoints.SavedIndex);
        Assert.Equal(L10n.Get("match.toast.checkpoint_auto_saved"), Shown("Toasts").Q<Label>().text);
    }

    [Fact]
    public void C42_MatchObjectives_CoinsDoneClockFailsAndBonusSums()
    {
        StartMap();
        Assert.Equal(3, MatchObjectives.Count);
        CoinTracker.Add(8);
        MatchObjectives.Refresh();
        Assert.Equal(MatchObjectiveState.Done, MatchObjectives.StateOf(1));
        Assert.Equal(15, MatchObjectives.BonusEarned);
        Assert.Equal(15, MatchCoinsService.ObjectiveBonus);
        // Past the two minutes the clock objective fails and stays failed.
        EngineLoop.Run(121f, 0.5f);
        MatchObjectives.Refresh();
        Assert.Equal(MatchObjectiveState.Failed, MatchObjectives.StateOf(2));
        Assert.Equal(MatchObjectiveState.Open, MatchObjectives.StateOf(0));
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => MatchSession.IsOver);
        Assert.Equal(MatchObjectiveState.Done, MatchObjectives.StateOf(0));
        Assert.Equal(MatchObjectiveState.Failed, MatchObjectives.StateOf(2));
        Assert.Equal(40, MatchObjectives.BonusEarned);
    }

    [Fact]
    public void C48_SaveOrRisk_RiskPaysAtNextCheckpointWithStreakAndAFallLosesIt()
    {
        StartMap();
        ReachCheckpoint(1);
        Answer("Risk");
        Assert.True(SaveOrRisk.Armed);
        ReachCheckpoint(2);
        Until(() => SaveOrRisk.CoinsEarned > 0);
        Assert.Equal(20, SaveOrRisk.LastPayout.Coins - (SaveOrRisk.LastPayout.Perk?.Contains("JACKPOT") == true ? 60 : 0));
        Assert.Equal(1, SaveOrRisk.Streak);
        Assert.Equal(SaveOrRisk.CoinsEarned, MatchCoinsService.RiskBonus);
        // The next one at streak 2 would pay 1.5x; risking and then falling loses it.
        Assert.Equal(30, SaveOrRisk.NextRiskCoins);
        Answer("Risk");
        int lost = -2;
        SaveOrRisk.RiskLost += a => lost = a;
        Put(new Vector3(0f, -80f, 30f));
        Until(() => lost != -2);
        Assert.False(SaveOrRisk.Armed);
        Assert.Equal(0, SaveOrRisk.Streak);
        Assert.Equal(1, MatchSession.Falls);
    }

    [Fact]
    public void C50_SaveOrRiskPopup_SaveBanksCheckpointAndCountsDown()
    {
        StartMap();
        ReachCheckpoint(1);
        Until(() => Popup == "SaveOrRisk" && Match.Popups.Current.IsShown);
        Assert.Equal("5", PopupText("TimerValue"));
        Assert.Equal(L10n.Get("save_risk.risk.coins", 20), PopupText("RiskGain1"));
        Assert.Equal(L10n.Get("save_risk.risk.loss_start"), PopupText("RiskLoss"));
        EngineLoop.Run(2.1f);
        Assert.Equal("3", PopupText("TimerValue"));
        ClickPopup("Save");
        Until(() => Popup == null);
        Assert.Equal(1, Object.FindAnyObjectByType<BeaconCheckpoints>().SavedIndex);
        Assert.Equal(-1, SaveOrRisk.PendingIndex);
    }

    [Fact]
    public void C51_PausePopup_ShowsLiveStatsResumesAndAsksBeforeQuitting()
    {
        StartMap();
        CoinTracker.Add(3);
        Put(new Vector3(0f, SummitHeightFeetProbe, 38f));
        Until(() => Runner.Motor.GroundingStatus.IsStableOnGround);
        Click("Pause");
        Until(() => Popup == "Pause");
        Assert.Equal(L10n.Get("pause.altitude_feet", "10"), PopupText("Altitude"));
        Assert.Equal("3/10", PopupText("Coins"));
        Assert.Equal("0", PopupText("Falls"));
        ClickPopup("Quit");
        Until(() => Popup == "LeaveMatch");
        Assert.True(((LeaveMatchPopupData)Match.Popups.Current.CurrentData).FromPause);
    }

    const float SummitHeightFeetProbe = MatchScene.SummitHeight + 0.05f;

    [Fact]
    public void C52_LeaveMatchPopup_StayGoesBackToPauseLeaveReturnsHome()
    {
        StartHome();
        Click("SoloPractice");
        Until(() => Match?.Router != null && Runner != null);
        Until(() => UIText.Click("SkipIntro") || Current == "Hud");
        Until(() => Current == "Hud" && !Match.Router.IsSwitching);
        Match.ShowPause();
        Until(() => Popup == "Pause");
        Match.ConfirmLeave(fromPause: true);
        Until(() => Popup == "LeaveMatch");
        ClickPopup("Stay");
        Until(() => Popup == "Pause");
        Match.ConfirmLeave();
        Until(() => Popup == "LeaveMatch" && Match.Popups.Current.IsShown);
        ClickPopup("Leave");
        Until(() => SceneManager.GetActiveScene().name == "Home" && HomeUI.Instance?.Router?.Current != null);
        Assert.Equal(1f, Time.timeScale);
    }
}
