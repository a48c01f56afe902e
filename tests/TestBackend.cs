// Test helper: the backend stand-in started in-process on free loopback ports, and an OnlineConfig
// pointing the game at it; HomeTest starts the game's Home on it and signs in as a guest.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public sealed class TestBackend : IDisposable
{
    public Backend.Server Server { get; }
    public OnlineConfig Config { get; }

    TestBackend(Action<Backend.BackendSettings> configure)
    {
        Server = Backend.Server.Start(0, 0, configure);
        Config = ScriptableObject.CreateInstance<OnlineConfig>();   // the game's setting, pointed at this server
        JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(System.IO.Path.Combine(Application.dataPath, "Resources", "OnlineConfig.json")), Config);
        Config.laravelBaseUrl = Server.RestBaseUrl;
        Config.nakamaHost = "127.0.0.1";
        Config.nakamaPort = Server.NakamaPort;
        LaravelApi.Configure(Config);
    }

    public static TestBackend Start(Action<Backend.BackendSettings> configure = null) => new TestBackend(configure);

    public void Dispose() => Server.Dispose();
}

public abstract class HomeTest : EngineTest
{
    protected TestBackend Backend;
    protected static HomeUI Home => HomeUI.Instance;
    protected static UITKScreenRouter Router => Home?.Router;
    protected Backend.Account Me => Backend.Server.State.Accounts[LaravelSession.UserId];

    /// <summary>A fresh backend, and the game's OnlineConfig and scene table pointed at it.</summary>
    protected void StartBackend(Action<Backend.BackendSettings> configure = null)
    {
        Backend = TestBackend.Start(configure);
        var config = Backend.Config;
        Resources.Registered["OnlineConfig"] = () => config;
        Scenes.Install();
    }

    /// <summary>Loads the Home scene as Splash does and waits for the menu (the opening film over); then signs in
    /// as a guest unless told not to.</summary>
    protected void StartHome(bool signIn = true, Action<Backend.BackendSettings> configure = null, bool languageChosen = true)
    {
        if (Backend == null) StartBackend(configure);
        if (languageChosen) PlayerPrefs.SetInt("settings.languageChosen", 1);
        SceneManager.LoadScene("Home");
        Until(() => Router?.Current != null && !Home.GetComponent<PanelRenderer>().rootVisualElement.ClassListContains("home--intro") && !Router.IsSwitching);
        if (signIn) SignInAsGuest();
    }

    /// <summary>GUEST on the sign-in screen, then the start screen once the session is in.</summary>
    protected static void SignInAsGuest()
    {
        Until(() => UIText.Click("Guest"));
        Until(() => LaravelSession.IsLoggedIn && Router.Current.ScreenName == "StartGame" && !Router.IsSwitching);
    }

    protected static VisualElement Screen(string name) => Router.ScreenByName(name).Root;

    public override void Dispose()
    {
        base.Dispose();
        Backend?.Dispose();
    }
}
