// Builds scene objects as the Unity player would load them; see Scenes.cs.
// "Home": the network rig, the UI Toolkit home (HomeUI on its PanelRenderer with the Home view) and, as its
// children, the screens and popups it routes to — each named as the code looks it up and made from its own
// view (Assets/UI/<Name>.uxml) — the menu films behind it and the 3D stage for the screens with a shot.
// The store/progression screens (HomeScene.Store.cs) and the play screens (HomeScene.Play.cs) add
// themselves through the two hooks below.
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

public static partial class HomeScene
{
    static partial void AddStoreScreens(GameObject homeUi);
    static partial void AddPlayScreens(GameObject homeUi);

    public static void Build()
    {
        var config = Resources.Load<OnlineConfig>("OnlineConfig");
        NetworkRig.Build(config);

        // The films come first in the scene, so their players are live when the document first binds them.
        var loop = new RenderTexture(1920, 1080, 0) { name = "HomeLoop" };
        var film = BuildFilm(loop);
        var intro = new GameObject("HomeIntro").AddComponent<HomeIntro>();
        Serialized.Set(intro, "film", film);

        var ui = new GameObject("HomeUI");
        ui.AddComponent<PanelRenderer>().visualTreeAsset = VisualTreeAsset.Load("Home");
        var home = ui.AddComponent<HomeUI>();
        Serialized.Set(home, "menuVideo", loop);
        Serialized.Set(home, "intro", intro);
        Serialized.Set(home, "stage", BuildStage());

        AddScreen<SignInScreen>(ui, "SignIn", showsTopBar: false);
        var profile = AddScreen<ProfileScreen>(ui, "Profile");
        Serialized.Set(profile, "matchCardTemplate", VisualTreeAsset.Load("MatchCard"));
        AddScreen<SettingScreen>(ui, "Setting");
        AddScreen<PlaceholderScreen>(ui, "ComingSoon");

        AddPopup<MessagePopup>(ui, "Message");
        AddPopup<LanguagePopup>(ui, "LanguagePick");
        AddPopup<BannedPopup>(ui, "Banned");
        AddPopup<EmailLoginPopup>(ui, "EmailLogin");
        AddPopup<EditRunnerPopup>(ui, "EditRunner");
        AddPopup<QuitAndStopPopup>(ui, "QuitAndStop");

        AddStoreScreens(ui);
        AddPlayScreens(ui);
    }

    /// <summary>A screen of the home document: a child of HomeUI named <paramref name="name"/>, made from Assets/UI/&lt;view&gt;.uxml (default: its name).</summary>
    public static T AddScreen<T>(GameObject homeUi, string name, string view = null, bool showsTopBar = true) where T : UITKScreen
    {
        var go = new GameObject(name);
        go.transform.SetParent(homeUi.transform, false);
        var screen = go.AddComponent<T>();
        Serialized.Set(screen, "template", VisualTreeAsset.Load(view ?? name));
        Serialized.Set(screen, "showsTopBar", showsTopBar);
        return screen;
    }

    /// <summary>A popup of the home document: a child of HomeUI named <paramref name="name"/>, made from Assets/UI/&lt;view&gt;.uxml (default: its name).</summary>
    public static T AddPopup<T>(GameObject homeUi, string name, string view = null) where T : UITKPopup
    {
        var go = new GameObject(name);
        go.transform.SetParent(homeUi.transform, false);
        var popup = go.AddComponent<T>();
        Serialized.Set(popup, "template", VisualTreeAsset.Load(view ?? name));
        return popup;
    }

    // The menu films: the intro once a session, then the loop, each into its own picture.
    static HomeFilm BuildFilm(RenderTexture loop)
    {
        var go = new GameObject("HomeFilm");
        var introPlayer = new GameObject("IntroPlayer").AddComponent<VideoPlayer>();
        introPlayer.transform.SetParent(go.transform, false);
        introPlayer.playOnAwake = false;
        introPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        introPlayer.targetTexture = new RenderTexture(1920, 1080, 0) { name = "HomeIntro" };
        var loopPlayer = new GameObject("LoopPlayer").AddComponent<VideoPlayer>();
        loopPlayer.transform.SetParent(go.transform, false);
        loopPlayer.playOnAwake = false;
        loopPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        loopPlayer.targetTexture = loop;
        var film = go.AddComponent<HomeFilm>();
        Serialized.Set(film, "introPlayer", introPlayer);
        Serialized.Set(film, "loopPlayer", loopPlayer);
        return film;
    }

    // The 3D stage behind the screens with their own shot; the store part gives the Leaderboard its view.
    static HomeStage BuildStage() => new GameObject("HomeStage").AddComponent<HomeStage>();
}
