// Area A: the Home scene (built by Player's HomeScene) on the in-process backend; the legacy uGUI home joined
// to its host through the engine stand-in; sign-in, account, settings and language.
using System;
using System.Linq;
using System.Threading.Tasks;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;
using Button = UnityEngine.UIElements.Button;
using Object = UnityEngine.Object;

public abstract class ATest : HomeTest
{
    protected static VisualElement Root => Home.GetComponent<PanelRenderer>().rootVisualElement;

    /// <summary>Quits and starts the game again: a fresh engine on the same data folder (PlayerPrefs kept).</summary>
    protected void Restart()
    {
        PlayerPrefs.Save();
        EngineLoop.Reset();
        EngineLoop.Initialize();
        var config = Backend.Config;
        Resources.Registered["OnlineConfig"] = () => config;
        Scenes.Install();
    }

    /// <summary>After a sign-in the landing chain puts up the daily login, then the new month's notice: both dismissed.</summary>
    protected static void DismissLanding()
    {
        // The chain waits on two refreshes; a refresh left hanging by an earlier case in the process holds it back.
        if (!EngineLoop.RunUntil(() => Home.Popups.Current?.PopupName == "DailyRewards" && Home.Popups.Current.IsShown, 3)) return;
        Home.Popups.HideCurrent();
        Until(() => Home.Popups.Current?.PopupName == "Message" && Home.Popups.Current.IsShown);
        EngineLoop.Run(0.3f);
        Assert.True(UIText.Click(Popup("Message"), "Secondary"));
        Until(() => Home.Popups.Current == null);
    }

    /// <summary>Home, signed in as a guest, the landing's popups dismissed.</summary>
    protected void SignedIn()
    {
        StartHome();
        DismissLanding();
    }

    /// <summary>Clicks a shown element by name and waits for the screen change to land.</summary>
    protected static void Open(string nav, string screen)
    {
        EngineLoop.Run(0.6f);
        Assert.True(UIText.Click(nav), nav);
        Until(() => Router.Current?.ScreenName == screen && !Router.IsSwitching);
    }

    protected static VisualElement Popup(string name) => Home.Popups.PopupByName(name).Root;
}

public class A_HomeTests : ATest
{
    [Fact]
    public void A1_SplashManager_LoadsNextSceneAfterDelay()
    {
        string built = null;
        EngineLoop.SceneBuilder = n => { built = n; return true; };
        var splash = new GameObject("Splash").AddComponent<SplashManager>();
        splash.sceneName = "Home";
        splash.nextSceneLoadDelay = 1f;
        EngineLoop.Run(0.9f);
        Assert.Null(built);
        EngineLoop.Run(0.2f);
        Assert.Equal("Home", built);
        Assert.Equal("Home", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void A4_HomeUI_BuildsDocumentRoutersChromeAndBackdropAndRebuildsInPlace()
    {
        StartHome(false);
        Assert.Equal("SignIn", Router.Current.ScreenName);
        Assert.Same(Root.Q("Screens"), Screen("SignIn").parent);
        Assert.Same(Root.Q("Popups"), Popup("Message").parent);
        // The top bar is down over the sign-in screen, which does not show it.
        Assert.Equal(DisplayStyle.None, Root.Q("TopBar").style.display.value);
        // The backdrop is the loop's picture once the opening film is over.
        var loop = GameObject.Find("LoopPlayer").GetComponent<UnityEngine.Video.VideoPlayer>();
        Assert.Same(loop.targetTexture, Root.Q("Video").style.backgroundImage.value.renderTexture);

        SignInAsGuest();
        Open("NavProfile", "Profile");
        var oldProfile = Screen("Profile");
        Home.GetComponent<PanelRenderer>().Reload();
        EngineLoop.Step();
        Assert.Equal("Profile", Router.Current.ScreenName);
        Assert.NotSame(oldProfile, Screen("Profile"));
        Assert.Equal(DisplayStyle.Flex, Root.Q("TopBar").style.display.value);
        Assert.Equal("500", Text(Root, "CoinBalance"));
    }

    [Fact]
    public void A5_HomeUI_FirstRunShowsSignInWithLanguagePick()
    {
        StartHome(false, languageChosen: false);
        Assert.Equal("SignIn", Router.Current.ScreenName);
        Assert.Equal("LanguagePick", Home.Popups.Current?.PopupName);
        Assert.True(Screen("SignIn").Q("Guest").enabledInHierarchy);
    }

    [Fact]
    public void A5_HomeUI_CachedSessionIsCheckedAndAnExpiredOneHandledByAccountKind()
    {
        StartHome();
        // Restart with the session cached: straight to the start screen, and /me refreshes the user.
        Me.Username = "Renamed_1";
        SceneManager.LoadScene("Home");
        Until(() => Router?.Current?.ScreenName == "StartGame" && LaravelSession.Username == "Renamed_1");

        // A guest whose token expired signs in again silently with the device id.
        string old = LaravelSession.Token;
        Backend.Server.State.Tokens.Remove(old);
        SceneManager.LoadScene("Home");
        Until(() => LaravelSession.IsLoggedIn && LaravelSession.Token != old);
        Assert.Equal("StartGame", Router.Current.ScreenName);
        Assert.Equal("Renamed_1", LaravelSession.Username);

        // An email account whose token expired drops to sign-in.
        Me.IsGuest = false;
        LaravelSession.UpdateUser(new UserDto { Username = "Renamed_1", IsGuest = false });
        Backend.Server.State.Tokens.Remove(LaravelSession.Token);
        SceneManager.LoadScene("Home");
        Until(() => !LaravelSession.IsLoggedIn && Router?.Current?.ScreenName == "SignIn");
    }

    [Fact]
    public void A5_HomeUI_PendingRequeueLandsOnTheQueueScreen()
    {
        StartHome();
        GlobalScript.CurrentGameMode = GameMode.TwoVsTwo;
        MatchExit.Requeue();          // from the match's result screen: home, with a request for a new match
        SceneManager.LoadScene("Home");
        Until(() => Router?.Current?.ScreenName == "Searching");
        Assert.Equal(GameMode.TwoVsTwo, GlobalScript.CurrentGameMode);
        Assert.False(MatchExit.TakePendingRequeue(out _));
    }

    [Fact]
    public void A10_AuthFlow_GuestSignInSavesSessionConnectsNakamaLoadsWalletAndCompletes()
    {
        StartHome(false);
        int completed = 0;
        AuthFlow.Completed += () => completed++;
        SignInAsGuest();
        Assert.Equal(1, completed);
        Assert.True(LaravelSession.IsGuest);
        Assert.Equal(Me.NakamaCustomId, LaravelSession.NakamaCustomId);
        Assert.True(NakamaConnection.Instance.Socket.IsConnected);
        Assert.Equal(Me.NakamaCustomId, Backend.Server.State.NakamaUsers[NakamaConnection.Instance.UserId].CustomId);
        Assert.Equal(500, Wallet.Coins);
        Assert.Equal(Me.Username, LaravelSession.Username);
    }

    [Fact]
    public void A6_HomeUI_ReactsToBanChangesMatchmakingErrorsAndLocale()
    {
        StartHome();
        DismissLanding();
        Backend.Server.State.BanAccount(Me.Id, "cheating", TimeSpan.FromHours(2));
        Wait(ModerationService.RefreshBanAsync());
        Assert.Equal("Banned", Home.Popups.Current?.PopupName);
        Assert.Equal("cheating", Text(Popup("Banned"), "Reason"));
        Backend.Server.State.Unban(Me.Id);
        Wait(ModerationService.RefreshBanAsync());
        Until(() => Home.Popups.Current == null);

        Backend.Config.nakamaPort = 1;   // the game server is down
        NetworkManager.singleton.GetComponent<MatchmakingService>().Queue(GameMode.OneVsOne);
        Until(() => Home.Popups.Current?.PopupName == "Message");
        Assert.True(Popup("Message").ClassListContains("popup--error"));
        Assert.Equal(L10n.Get("common.server_unreachable"), Text(Popup("Message"), "Body"));

        L10n.Select("ar");
        Until(() => Root.languageDirection == LanguageDirection.RTL);
        Assert.True(Root.Q(className: "jd-root").ClassListContains("lang--rtl"));
    }

    [Fact]
    public void A7_HomeUI_LandingShowsDailyLoginThenTheMonthsChallengeNotice()
    {
        StartHome();
        Until(() => Home.Popups.Current?.PopupName == "DailyRewards");
        Home.Popups.HideCurrent();
        Until(() => Home.Popups.Current?.PopupName == "Message" && Home.Popups.Current.IsShown);
        var notice = Popup("Message");
        Assert.Equal(L10n.Get("popup.challenge_new.title"), Text(notice, "Title"));
        Assert.True(notice.ClassListContains("popup--update"));
        EngineLoop.Run(0.3f);
        Assert.True(UIText.Click(notice, "Primary"));
        Until(() => Router.Current.ScreenName == "Challenges");
        Assert.False(MonthlyChallengeStatus.IsNewsUnseen);
    }

    [Fact]
    public void A8_HomeFilm_PlaysTheIntroThenLoopsAndATapSkipsIt()
    {
        StartBackend();
        SceneManager.LoadScene("Home");
        EngineLoop.Run(0.2f);
        var film = Object.FindFirstObjectByType<HomeFilm>();
        var intro = GameObject.Find("IntroPlayer").GetComponent<UnityEngine.Video.VideoPlayer>();
        var loop = GameObject.Find("LoopPlayer").GetComponent<UnityEngine.Video.VideoPlayer>();
        // A fresh session opens on the intro, holding the menu out of sight; its soundtrack is silent.
        Assert.True(film.IsIntroPlaying && intro.isPlaying);
        Assert.EndsWith("Home_Start.mp4", intro.url);
        Assert.True(Root.ClassListContains("home--intro"));
        Assert.False(UIText.Click("Guest"));
        Assert.Equal(0f, intro.GetDirectAudioVolume(0));
        int finished = 0;
        film.IntroFinished += () => finished++;
        Until(() => !film.IsIntroPlaying);             // the one-second placeholder film ends by itself
        Assert.Equal(1, finished);
        Assert.False(Root.ClassListContains("home--intro"));
        Assert.Same(loop.targetTexture, Root.Q("Video").style.backgroundImage.value.renderTexture);
        EngineLoop.Run(0.1f);
        Assert.True(loop.isPlaying && loop.isLooping && !intro.isPlaying);
        Assert.False(film.WantsIntro);

        film.PlayIntro();
        EngineLoop.Run(0.1f);
        Assert.True(UIText.Click(Root.Q("Video")));     // a tap skips
        Assert.Equal(2, finished);
        Assert.False(film.IsIntroPlaying);
        film.Pause();
        Assert.False(loop.isPlaying);
        film.Resume();
        Assert.True(loop.isPlaying);

        // Seen once this session: the next visit plays the loop alone.
        SceneManager.LoadScene("Home");
        EngineLoop.Run(0.1f);
        Assert.False(Object.FindFirstObjectByType<HomeFilm>().IsIntroPlaying);
        Assert.False(Root.ClassListContains("home--intro"));
    }
}
