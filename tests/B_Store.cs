// Area B test rig: the Home scene on the in-process backend, signed in as a guest from the sign-in screen.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

public abstract class BTest : EngineTest
{
    protected TestBackend Backend;
    protected static HomeUI Home => HomeUI.Instance;
    protected static UITKScreenRouter Router => Home?.Router;

    protected void StartHome(bool signIn = true, Action<Backend.BackendSettings> configure = null)
    {
        Backend = TestBackend.Start(configure);
        var config = Backend.Config;
        Resources.Registered["OnlineConfig"] = () => config;
        Scenes.Install();
        SceneManager.LoadScene("Home");
        System.IO.File.AppendAllText("/tmp/areaB/trace.txt", "loaded\n");
        Until(() => UIText.Click("English"));
        System.IO.File.AppendAllText("/tmp/areaB/trace.txt", "current " + Router.Current.ScreenName + "\n");
        if (!signIn) return;
        Until(() => UIText.Click("Guest"));
        System.IO.File.AppendAllText("/tmp/areaB/trace.txt", "clicked\n");
        Until(() => LaravelSession.IsLoggedIn && Router.Current.ScreenName != "SignIn" && !Router.IsSwitching);
        System.IO.File.AppendAllText("/tmp/areaB/trace.txt", "signed in\n");
    }

    protected static void Until(Func<bool> condition, float seconds = 5f) =>
        Assert.True(EngineLoop.RunUntil(condition, seconds), "timed out");

    /// <summary>Clicks a top-bar (or any shown) element by name and waits for the screen change to land.</summary>
    protected static void Open(string nav, string screen)
    {
        EngineLoop.Run(0.6f);
        Assert.True(UIText.Click(nav), nav);
        Until(() => Router.Current?.ScreenName == screen && !Router.IsSwitching);
    }

    protected static VisualElement Screen(string name) => Router.ScreenByName(name).Root;
    protected static string Text(VisualElement root, string name) => root.Q<TextElement>(name)?.text;
    protected static long AccountId => LaravelSession.UserId;
    protected Backend.Account Me => Backend.Server.State.Accounts[AccountId];

    public override void Dispose()
    {
        base.Dispose();
        Backend?.Dispose();
    }
}

public class B_StoreTests : BTest
{
    [Fact]
    public void B2_ShopScreen_ShowsGearGridWithServerPrices()
    {
        StartHome();
        Open("NavShop", "Shop");
        var grid = Screen("Shop").Q("Grid");
        Until(() => grid.Q<Label>("Amount")?.text == "150");
        var cards = grid.Query<Button>("Card").ToList();
        Assert.Equal(8, cards.Count);
        Assert.Equal(new[] { "150", "200", "6", "100", "80" }, cards.Take(5).Select(c => c.Q<Label>("Amount").text));
        Assert.True(cards[2].Q("Currency").ClassListContains("st-card__currency--gem"));
        Assert.All(cards.Skip(5), c => Assert.True(c.ClassListContains("st-card--soon")));
    }
}
