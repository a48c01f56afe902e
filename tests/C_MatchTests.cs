// Area C (match flow): solo practice on Map_2 from Home, the match overlay, its screens and popups, the run's
// rules (objectives, Save or Risk, coins) and the customizer screen, on the in-process backend.
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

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
        Until(() => HomeUI.Instance?.Router?.Current != null);
        Assert.True(UIText.Click("Guest"));
        Until(() => LaravelSession.IsLoggedIn && HomeUI.Instance.Router.Current?.ScreenName == "StartGame" && !HomeUI.Instance.Router.IsSwitching);
    }

    /// <summary>From Home: SOLO PRACTICE, then the run once the HUD is up (the intro skipped).</summary>
    protected void StartSolo(bool skipIntro = true)
    {
        StartHome();
        Assert.True(UIText.Click("SoloPractice"));
        Until(() => SceneManager.GetActiveScene().name == "Map_2" && Match?.Router != null && Runner != null);
        if (!skipIntro) return;
        Until(() => UIText.Click("SkipIntro") || Current == "Hud");
        Until(() => Current == "Hud" && !Match.Router.IsSwitching);
    }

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
        Assert.True(UIText.Click("SkipIntro"));
        Until(() => Current == "Hud");
        Assert.True(MatchSession.ClockRunning);
        var account = Backend.Server.State.ByToken(LaravelSession.Token);
        long before = account.Coins;

        // Walk the first coins, then stand on the summit goal.
        Put(new Vector3(0f, 0.1f, 2f));
        Until(() => MatchSession.CoinsCollected >= 2);
        Put(MatchScene.GoalPosition + Vector3.up * 0.1f);
        Until(() => Current == "Victory" && MatchCoinsService.Reported);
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
}
