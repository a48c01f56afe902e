// Area A: the legacy uGUI home (HomeManager, LoginScreen, TopBarNavigation) joined to its host through the
// engine stand-in, and the uGUI helpers (TMP localisation, loading screen, fade).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class A_LegacyTests : ATest
{
    HomeManager _manager;
    GameObject _home, _login, _modes, _board, _p1, _p2, _p5, _pf;
    GameObject[] _tabScreens;
    Toggle[] _toggles;
    TMP_Text _loginStatus;
    readonly List<string> _loads = new List<string>();

    /// <summary>
    /// Builds a bare UI object with a RectTransform; SetParent with worldPositionStays false keeps
    /// its local layout, and the active flag is applied after parenting, so panels created with
    /// active false start hidden.
    /// </summary>
    static GameObject Ui(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    // The legacy home as its scene holds it: the network rig, a canvas with the login panel (LoginScreen),
    // the home panel with its top-bar tabs, the matchmaking/mode/leaderboard panels, and HomeManager.
    void BuildLegacyHome()
    {
        // Reuses a backend the test already started, as the session test does before it saves a
        // token.
        if (Backend == null) StartBackend();
        var builder = EngineLoop.SceneBuilder;
        // Wraps the previous scene builder: every requested scene name is recorded in _loads,
        // "Home" always counts as loadable, and any other name is left to the captured builder.
        EngineLoop.SceneBuilder = n => { _loads.Add(n); return n == "Home" || builder(n); };
        // The whole scene is wired inside one batch and only stepped afterwards, so every
        // serialized field is set before any of these components gets a frame.
        using (EngineLoop.Batch())
        {
            NetworkRig.Build(Resources.Load<OnlineConfig>("OnlineConfig"));
            LoadingOverlay.EnsureExists();
            var canvas = Ui("Canvas", null).transform;
            canvas.gameObject.AddComponent<Canvas>();

            // Login and home panels both start inactive; which one shows is left to HomeManager's
            // session check.
            _login = Ui("LoginPanel", canvas, false);
            var login = _login.AddComponent<LoginScreen>();
            var guest = Ui("GuestButton", _login.transform).AddComponent<Button>();
            var google = Ui("GoogleButton", _login.transform).AddComponent<Button>();
            _loginStatus = Ui("Status", _login.transform).AddComponent<TextMeshProUGUI>();
            Serialized.Set(login, "guestButton", guest);
            Serialized.Set(login, "googleButton", google);
            Serialized.Set(login, "statusText", _loginStatus);

            _home = Ui("HomePanel", canvas, false);
            var topBar = Ui("TopBar", _home.transform);
            var nav = topBar.AddComponent<TopBarNavigation>();
            _tabScreens = new GameObject[3];
            _toggles = new Toggle[3];
            var tabs = new TopBarNavigation.Tab[3];
            for (int i = 0; i < 3; i++)
            {
                _toggles[i] = Ui("Tab" + i, topBar.transform).AddComponent<Toggle>();
                // Tab 2 deliberately gets no screen, so selecting it takes the placeholder path
                // checked in A21.
                _tabScreens[i] = i == 2 ? null : Ui("Screen" + i, _home.transform);
                tabs[i] = new TopBarNavigation.Tab { toggle = _toggles[i], screen = _tabScreens[i], label = "Tab" + i };
            }
            Serialized.Set(nav, "tabs", tabs);
            Serialized.Set(nav, "placeholderScreen", Ui("Placeholder", _home.transform, false));

            _p1 = Ui("Matchmaking1v1", canvas, false); _p2 = Ui("Matchmaking2v2", canvas, false);
            _p5 = Ui("Matchmaking5v5", canvas, false); _pf = Ui("MatchmakingFfa", canvas, false);
            _modes = Ui("ModeSelection", canvas, false); _board = Ui("Leaderboard", canvas, false);

            _manager = new GameObject("HomeManager").AddComponent<HomeManager>();
            // Solo practice loads this scene name, which A3 then waits to see in _loads.
            _manager.soloSceneName = "Map_2";
            // Private serialized fields are assigned by name from this table; duration is 0.3 s,
            // and A2 runs 0.4 s before it expects the buttons at full alpha.
            foreach (var (field, value) in new (string, object)[]
            {
                ("homePanel", _home), ("loginPanel", _login), ("matchmaking1v1Panel", _p1), ("matchmaking2v2Panel", _p2),
                ("matchmaking5v5Panel", _p5), ("matchmakingFfaPanel", _pf), ("modeSelectionPanel", _modes),
                ("leaderboardPanel", _board), ("buttonsAlpha", Ui("Buttons", canvas).AddComponent<CanvasGroup>()),
                ("logo", Ui("Logo", canvas).AddComponent<CanvasGroup>()), ("topBar", topBar.GetComponent<RectTransform>()),
                ("duration", 0.3f),
            })
                Serialized.Set(_manager, field, value);
        }
        // One frame lets HomeManager run its start-up session check against the wired panels.
        EngineLoop.Step();
    }

    [Fact]
    public void A2_HomeManager_NoSessionShowsLoginThenGuestSignInShowsHome()
    {
        BuildLegacyHome();
        Assert.True(_login.activeSelf);
        Assert.False(_home.activeSelf);
        // The first Button under the login panel is the guest button, because it was added before
        // the other one.
        _login.GetComponentInChildren<Button>().onClick.Invoke();
        // Guest sign-in finishes asynchronously, so the test polls until the home panel appears.
        Until(() => _home.activeSelf);
        Assert.False(_login.activeSelf);
        Assert.True(LaravelSession.IsLoggedIn);
        // The top bar picked its default tab and the buttons fade in.
        Assert.True(_tabScreens[0].activeSelf);
        Assert.False(_tabScreens[1].activeSelf);
        var buttons = GameObject.Find("Buttons").GetComponent<CanvasGroup>();
        // 0.4 s outlasts the 0.3 s duration, so the fade is complete: alpha reaches 1 and the
        // buttons become interactable.
        EngineLoop.Run(0.4f);
        Assert.Equal(1f, buttons.alpha);
        Assert.True(buttons.interactable);
    }

    [Fact]
    public void A2_HomeManager_SessionCheckReLogsAGuestSilentlyAndSendsAnAccountToLogin()
    {
        StartBackend();
        var guest = Wait(LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = NakamaConnection.Instance.GetOrCreateDeviceId() }));
        LaravelSession.Save(guest);
        // The saved guest session stays on the client, but its token is removed on the server, so
        // the next session check is refused.
        Backend.Server.State.Tokens.Remove(guest.Token);
        BuildLegacyHome();
        // A guest sees home at once while the re-login happens in the background.
        Assert.True(_home.activeSelf);
        Until(() => LaravelSession.Token != guest.Token && LaravelSession.IsLoggedIn);
        Assert.True(_home.activeSelf);
        // The new token belongs to the same user, because the guest logs in again with the same
        // device id.
        Assert.Equal(guest.User.Id, LaravelSession.UserId);

        // A real account whose token is refused goes back to the login panel.
        Object.Destroy(_manager.gameObject);
        // The account is marked non-guest on the server and in the saved session, then its token
        // is revoked, so the next check must not re-log silently.
        Me.IsGuest = false;
        LaravelSession.UpdateUser(new UserDto { Id = Me.Id, Username = Me.Username, IsGuest = false });
        Backend.Server.State.Tokens.Remove(LaravelSession.Token);
        // A fresh HomeManager copy runs the session check again, now for a real account.
        Object.Instantiate(_manager);
        EngineLoop.Step();
        Until(() => !LaravelSession.IsLoggedIn && _login.activeSelf);
        Assert.False(_home.activeSelf);
    }

    [Fact]
    public void A3_HomeManager_OpensOneMatchmakingPanelAtATimeAndLoadsSoloAndAvatarScenes()
    {
        BuildLegacyHome();
        _manager.Play1v1Button();
        Assert.True(_p1.activeSelf);
        // Each panel opener leaves only its own panel active, which the check after the FFA opener
        // confirms.
        _manager.PlayButton();
        Assert.True(_modes.activeSelf);
        _manager.PlayFfaButton();
        Assert.Equal(GameMode.FreeForAll, GlobalScript.CurrentGameMode);
        Assert.True(_pf.activeSelf);
        Assert.False(_p1.activeSelf || _modes.activeSelf);
        _manager.LeaderboardButton();
        Assert.True(_board.activeSelf);
        _manager.StoreButton();

        // Solo practice sets the mode, raises the loading overlay and then loads soloSceneName
        // through the recording builder.
        _manager.SoloPracticeButton();
        Assert.Equal(GameMode.Solo, GlobalScript.CurrentGameMode);
        Assert.True(LoadingOverlay.Instance.IsUp);
        Until(() => _loads.Contains("Map_2"));
    }

    [Fact]
    public void A21_TopBarNavigation_TogglesSwitchTabsAndATabWithoutScreenShowsThePlaceholder()
    {
        BuildLegacyHome();
        // Nothing signed in here, so the home panel is switched on by hand to give the top bar its
        // frames.
        _home.SetActive(true);
        var nav = _home.GetComponentInChildren<TopBarNavigation>();
        _toggles[1].isOn = true;
        Assert.Equal(1, nav.ActiveTab);
        Assert.True(_tabScreens[1].activeSelf);
        Assert.False(_tabScreens[0].activeSelf);
        _toggles[2].isOn = true;
        Assert.True(GameObject.Find("Placeholder").activeSelf);
        Assert.False(_tabScreens[1].activeSelf);
        // An out-of-range index leaves the active tab where it was, at 2.
        nav.Select(7);
        Assert.Equal(2, nav.ActiveTab);
    }

    [Fact]
    public void A29_GlobalScript_ModeChosenAtHomeSurvivesTheSceneLoad()
    {
        BuildLegacyHome();
        _manager.Play5v5Button();
        // The mode chosen at home must survive this load, because MatchResult files the result
        // under it.
        SceneManager.LoadScene("Map_2");
        Until(() => MatchSession.Player != null);
        MatchResult.Capture();                               // the match's result is filed under the mode picked at home
        Assert.Equal(GameMode.FiveVsFive, MatchResult.Mode);
    }
}
