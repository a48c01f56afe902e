using System;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

// The home document: the menu video as the backdrop, the chrome that is always there, and one
// element or template per screen and popup.
//
// The root carries a PanelRenderer so a document swap rebuilds everything in place.
[RequireComponent(typeof(PanelRenderer))]
public class HomeUI : MonoBehaviour, IUITKHost
{
    public static HomeUI Instance { get; private set; }

    [Tooltip("The looping menu video, rendered by VidPlayer. Shown as the document's backdrop; leave empty to fall back to whatever the style sheet paints.")]
    [SerializeField] private RenderTexture menuVideo;
    [Tooltip("The 3D stage behind the menu. It is the background on the screens that have their own shot - Customize and Leaderboard; the film has the rest.")]
    [SerializeField] private HomeStage stage;
    [Tooltip("Holds the menu back while the opening film plays. Leave empty and the menu is up at once, over whatever the film is doing.")]
    [SerializeField] private HomeIntro intro;
    [Tooltip("Screen shown when there is a session.")]
    [SerializeField] private string homeScreen = "StartGame";
    [Tooltip("The monthly challenge: where a reward waiting on landing is opened, and where the new" +
             " month's notice's VIEW button goes.")]
    [SerializeField] private string challengesScreen = "Challenges";
    [Tooltip("How long the landing waits for a screen change already under way before it gives up" +
             " on opening the challenge, in seconds.")]
    [SerializeField] private float challengeNewsWait = 2f;
    [Tooltip("Screen shown when there is not one.")]
    [SerializeField] private string signInScreen = "SignIn";
    [Tooltip("Where REQUEUE on a match result lands: the queue for the mode just played.")]
    [SerializeField] private string queueScreen = "Searching";
    [Tooltip("The first-run language dialog, up over the entry screen until a language is saved.")]
    [SerializeField] private string languagePopup = "LanguagePick";
    [Tooltip("The daily login, up on landing while today's reward is unclaimed.")]
    [SerializeField] private string dailyRewardsPopup = "DailyRewards";
    [SerializeField] private float fadeDuration = 0.5f;
    [SerializeField] private float clickDebounce = 0.5f;

    // Added to the challenge wait so a screen change or overlay fade in flight can finish first.
    private const float OverlayFadeAllowance = 3f;

    public const string StageClass = "home--stage";

    private PanelRenderer _ui;
    private PanelRenderer.VersionedUIReloadCallback _onUIReload;
    private int _builtVersion = -1;
    private bool _started;
    private VisualElement _root;

    private UITKScreen[] _screens = Array.Empty<UITKScreen>();
    private UITKPopup[] _popups = Array.Empty<UITKPopup>();
    // The element every screen's template is materialised into: the Screens layer.
    private VisualElement _screensLayer;

    public UITKScreenRouter Router { get; private set; }
    public UITKPopupRouter Popups { get; private set; }
    public HomeTopBar TopBar { get; private set; }

    private void Awake()
    {
        _ui = GetComponent<PanelRenderer>();
        // On a game server the menu is switched off entirely; Instance stays unset there.
        if (GameServerBootstrap.IsGameServer) { _ui.enabled = false; enabled = false; return; }
        Instance = this;
        // The blank has to be up before anything this screen's own Start does; otherwise the first
        // frame shows whatever is behind it once.
        LoadingOverlay.EnsureExists();
    }

    private void Start()
    {
        _started = true;
        DecideEntryIfNeeded();
    }

    // _builtVersion is reset on disable so a rebuild of the root is accepted after re-enabling.
    private void OnEnable()
    {
        _onUIReload ??= OnUIReload;
        _ui.RegisterUIReloadCallback(_onUIReload);
        MatchmakingService.OnError += HandleMatchmakingError;
        AuthFlow.Completed += HandleAuthCompleted;
        ModerationService.BanChanged += HandleBanChanged;
        L10n.Changed += HandleLocaleChanged;
    }

    private void OnDisable()
    {
        MatchmakingService.OnError -= HandleMatchmakingError;
        AuthFlow.Completed -= HandleAuthCompleted;
        ModerationService.BanChanged -= HandleBanChanged;
        L10n.Changed -= HandleLocaleChanged;
        // Also reached after an early Awake return, so _ui and the callback are guarded.
        if (_ui != null && _onUIReload != null) _ui.UnregisterUIReloadCallback(_onUIReload);
        _builtVersion = -1;
        TopBar?.Unbind();
        TopBar = null;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void OnUIReload(PanelRenderer ui, VisualElement root, int version)
    {
        // The same version is never built twice; a rebuild happens only on a new document version,
        // or on any version after a disable reset this to -1.
        if (root == null || version == _builtVersion) return;
        _builtVersion = version;
        Build(root);
    }

    private void Build(VisualElement root)
    {
        _root = root;
        _screensLayer = root.Q<VisualElement>("Screens");

        UITKQuality.Apply(root);
        UITKButtonFeedback.Attach(root);
        L10n.ApplyDirection(root);

        // The menu video fills the document; the style sheet paints over it.
        var videoLayer = root.Q<VisualElement>("Video");
        if (videoLayer != null && menuVideo != null)
            videoLayer.style.backgroundImage = Background.FromRenderTexture(menuVideo);

        bool stageInScene = stage != null && stage.gameObject.activeInHierarchy;
        _screens = GetComponentsInChildren<UITKScreen>(true);
        _popups = GetComponentsInChildren<UITKPopup>(true);

        // Read before the rebuild replaces Router, so the screen the player was on survives a
        // document swap.
        string upAfter = Router?.Current?.ScreenName;

        // Nothing may be bound to a previous document - this is also what a reload looks like
        // from here.
        foreach (var screen in _screens) screen.Detach();
        foreach (var popup in _popups) popup.Detach();

        foreach (var screen in _screens)
        {
            // Screens that materialise per open have no element in this document at all.
            if (screen.Template != null) continue;
            var element = root.Q<VisualElement>(screen.ScreenName);
            if (element == null)
            {
                Debug.LogWarning($"HomeUI: no element called '{screen.ScreenName}' in the document, so that screen can never be shown.", screen);
                continue;
            }
            screen.Attach(element);
        }

        var popupsLayer = root.Q<VisualElement>("Popups");
        foreach (var popup in _popups)
        {
            // Popups with a template are instantiated into the Popups layer; the rest are found in
            // the document.
            var element = popup.Template != null
                ? UITKTemplates.Instantiate(popup.Template, popupsLayer, popup.PopupName)
                : root.Q<VisualElement>(popup.PopupName);
            if (element == null)
            {
                Debug.LogWarning($"HomeUI: no element called '{popup.PopupName}' in the document.", popup);
                continue;
            }
            popup.Attach(element);
        }

        Popups = new UITKPopupRouter(_popups, 1f);
        Router = new UITKScreenRouter(_screens, root.Q<VisualElement>("Blocker"), Popups,
                                      fadeDuration, clickDebounce,
                                      screen => UITKTemplates.Materialise(screen, _screensLayer));
        Popups.Bind(Router);

        UITKNav.Wire(root.Q<VisualElement>("Chrome"), nav => Router?.Follow(nav));
        TopBar?.Unbind();
        TopBar = new HomeTopBar(Router);
        TopBar.Bind(root.Q<VisualElement>("TopBar"));

        if (stageInScene)
            stage.Bind(Router, root.Q<VisualElement>("Home"));

        // A name the new document no longer has gives null here and falls back to the entry
        // decision.
        var restored = upAfter != null ? Router.ScreenByName(upAfter) : null;
        if (restored != null)
            Router.ShowImmediate(restored); // after a reload the screen the player was on, not the entry screen
        else
            DecideEntryIfNeeded();

        intro?.Bind(root, Router);
    }

    private void DecideEntryIfNeeded()
    {
        // Runs from both Start and Build; whichever comes second makes the call, and once a screen
        // is current it never re-decides.
        if (!_started || Router == null || Router.Current != null) return;
        DecideEntry();
    }

    // With a session cached, the stored token is checked against the server with /me.
    private void DecideEntry()
    {
        var config = Matchmaker != null ? Matchmaker.Config : null;
        if (config == null)
            Debug.LogWarning("HomeUI: no OnlineConfig reachable via the NetworkManager, so login state cannot be decided. Showing the sign-in screen.", this);
        // A missing config counts as signed out, so the sign-in screen is the fallback whenever
        // login state cannot be read.
        bool needsSignIn = config == null || (config.enableLaravel && !LaravelSession.IsLoggedIn);
        // If the sign-in screen is not in the document, the home screen is shown instead.
        var target = Router.ScreenByName(needsSignIn ? signInScreen : homeScreen)
                     ?? Router.ScreenByName(homeScreen);
        // A pending REQUEUE goes straight on to the queue screen.
        if (MatchExit.TakePendingRequeue(out var requeueMode) && !needsSignIn)
        {
            GlobalScript.CurrentGameMode = requeueMode;
            target = Router.ScreenByName(queueScreen) ?? target;
        }
        if (target == null)
        {
            Debug.LogError("HomeUI: neither the sign-in screen nor the home screen exists, so there is nothing to show.", this);
            return;
        }
        Router.ShowTab(target);

        // Up over whatever screen came up underneath it until a language is chosen.
        if (!L10n.HasChosenLanguage)
            Popups?.Show(languagePopup);

        // config is non-null here because needsSignIn is true whenever it is null. The task is not
        // awaited; its failures are handled inside.
        if (!needsSignIn && config.enableLaravel)
            ValidateSessionAsync(config);
    }

    private async Task ValidateSessionAsync(OnlineConfig config)
    {
        LaravelApi.Configure(config);
        try
        {
            var me = await LaravelApi.GetAsync<MeResponse>("/me");
            LaravelSession.UpdateUser(me.User);
            ModerationService.Apply(me.User); // a banned account comes home straight into the ban popup
            WalletService.Apply(me.Wallet);   // the coin/jewel totals as of now, fresher than the cached user
            AfterSignedIn();
        }
        catch (LaravelApiException e) when (e.StatusCode == 401)
        {
            // The device id is the guest, so asking again is silent and the sign-in screen is not
            // shown for a guest token that only expired.
            if (LaravelSession.IsGuest)
            {
                // Only a guest gets the silent retry; a signed-in account with a rejected token
                // drops to sign-in.
                try
                {
                    string deviceId = NakamaConnection.Instance.GetOrCreateDeviceId();
                    LaravelSession.Save(await LaravelApi.PostAsync<object, AuthResponse>(
                        "/auth/guest", new { device_id = deviceId }));
                    await WalletService.RefreshAsync();
                    AfterSignedIn();
                    return;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"HomeUI: guest re-login failed ({ex.Message}).");
                }
            }
            LaravelSession.Clear();
            // The await may outlive this object; a destroyed Unity object compares equal to null,
            // so nothing is touched after that.
            if (this == null) return;
            var home = Router?.ScreenByName(signInScreen);
            if (home != null) Router.ShowTab(home);
        }
        catch (Exception e)
        {
            // Any other failure, such as a network error, leaves the cached session and the
            // current screen as they are.
            Debug.LogWarning($"HomeUI: /me validation failed ({e.Message}); keeping cached session.");
        }
    }

    private void HandleAuthCompleted()
    {
        // Clears whatever popup was up during sign-in before the home screen is shown.
        Popups?.HideCurrent();
        var home = Router?.ScreenByName(homeScreen);
        if (home != null) Router.ShowTab(home);
        // The ban popup comes after ShowTab because ShowBanNotice refuses while the current screen
        // is sign-in.
        if (ModerationService.IsBanned) ShowBanNotice();
        AfterSignedIn();
    }

    // Login, guest re-entry and the entry validation all land here.
    private void AfterSignedIn()
    {
        // Not awaited: it waits for the home screen to settle by itself.
        _ = ShowChallengeNewsAsync();
    }

    private async Task ShowChallengeNewsAsync()
    {
        // Both reads need the same answer: whose reward is waiting decides which of the two panels
        // may open, and which notice - if any - may follow.
        await Task.WhenAll(MonthlyChallengeStatus.RefreshAsync(), FreeJewelsService.RefreshAsync());
        // Checked after every await because the component can be destroyed while waiting.
        if (this == null) return;
        // Held while the opening film is still playing.
        while (this != null && intro != null && !intro.IsSettled)
            await Awaitable.NextFrameAsync();
        if (this == null) return;
        // One bounded wait for a screen change or overlay already under way to land.
        float giveUpAt = Time.unscaledTime + challengeNewsWait + OverlayFadeAllowance;
        while (this != null && Time.unscaledTime < giveUpAt
               && ((Router != null && Router.IsSwitching)
                   || (LoadingOverlay.Exists && LoadingOverlay.Instance.IsUp)))
            await Awaitable.NextFrameAsync();
        if (this == null) return;
        // A completion already claimed is not replayed: the just-completed flag is dropped when
        // the month is done but no reward is ready.
        if (MonthlyChallengeStatus.CompletedThisMonth && !MonthlyChallengeStatus.RewardReady)
            MonthlyChallengeRun.JustCompleted = false;
        if (!CanShowChallengeNews()) return;

        var screen = Router.ScreenByName(challengesScreen);
        if (screen == null) return;
        // A waiting reward wins over the notice; the flag is cleared first so the reveal happens
        // once.
        if (MonthlyChallengeRun.JustCompleted || MonthlyChallengeStatus.RewardReady)
        {
            MonthlyChallengeRun.JustCompleted = false;
            ChallengesScreen.RequestRewardReveal(backToLobby: true);
            Router.ShowTab(screen);
            return;
        }

        // The notice follows the daily login when that is up first.
        if (FreeJewelsService.DailyReady && Popups.PopupByName(dailyRewardsPopup) != null)
        {
            // The notice is deferred into the daily popup's close callback and rechecks the gate
            // then, since the state can change while it is up.
            Popups.Show(dailyRewardsPopup,
                new UITKPopupData(() => { if (this != null && CanShowChallengeNews()) ShowChallengeNotice(); }));
            return;
        }

        ShowChallengeNotice();
    }

    private void ShowChallengeNotice()
    {
        // Marking seen on either button keeps the notice from coming back next landing.
        if (!MonthlyChallengeStatus.IsNewsUnseen) return;
        var progress = MonthlyChallengeStatus.Current;
        var challenge = progress?.Challenge;
        if (challenge == null) return;

        Popups.Show("Message", new MessagePopupData
        {
            Title = L10n.Get("popup.challenge_new.title"),
            Body = L10n.Get("popup.challenge_new.body", ChallengeText.Name(challenge)),
            Primary = L10n.Get("popup.challenge_new.view"),
            Secondary = L10n.Get("common.later"),
            // Marked seen on the way out, by either exit.
            OnPrimary = () =>
            {
                MonthlyChallengeStatus.MarkNewsSeen();
                var screen = Router?.ScreenByName(challengesScreen);
                if (screen != null) Router.ShowTab(screen);
            },
            OnSecondary = MonthlyChallengeStatus.MarkNewsSeen,
            Style = "update",
        });
    }

    // Nothing on the sign-in screen, in the searching queue, during matchmaking, behind a live
    // popup, over a ban, or while the loading overlay is up.
    private bool CanShowChallengeNews()
    {
        // Any switch in flight or popup already up blocks it, so this never stacks over another
        // dialog.
        if (Router?.Current == null || Router.IsSwitching) return false;
        if (Popups == null || Popups.Current != null || ModerationService.IsBanned) return false;
        string screen = Router.Current.ScreenName;
        if (screen == signInScreen || screen == queueScreen) return false;
        var matchmaker = Matchmaker;
        // Idle and Failed are the only matchmaker states that allow it.
        if (matchmaker != null && matchmaker.Current != MatchmakingService.State.Idle
                               && matchmaker.Current != MatchmakingService.State.Failed)
            return false;
        return !LoadingOverlay.Exists || !LoadingOverlay.Instance.IsUp;
    }

    // Lifting the ban drops the panel.
    private void HandleBanChanged(BanDto ban)
    {
        if (ban != null)
            ShowBanNotice();
        else if (Popups?.Current is BannedPopup)
            Popups.HideCurrent();
    }

    private void ShowBanNotice()
    {
        // Nothing shows before a screen is current or on sign-in; HandleAuthCompleted shows it
        // after login.
        if (Popups == null || Router?.Current == null || Router.Current.ScreenName == signInScreen) return;
        Popups.Show("Banned", new BannedPopupData { Ban = ModerationService.ActiveBan });
    }

    private void HandleMatchmakingError(string message)
    {
        // A banned player gets the ban panel in place of the generic matchmaking error.
        if (ModerationService.IsBanned) { ShowBanNotice(); return; }
        Popups?.Show("Message", new MessagePopupData
        {
            Title = L10n.Get("common.something_wrong"),
            Body = message,
            Primary = L10n.Get("common.ok"),
            Style = "error",
        });
    }

    // HomeUI moves the document's direction axis and asks the current screen to redraw.
    private void HandleLocaleChanged(UnityEngine.Localization.Locale _)
    {
        // Re-runs the direction setting Build applied, so a switch between left-to-right and
        // right-to-left takes effect without a rebuild.
        L10n.ApplyDirection(_root);
        Router?.RefreshCurrent();
    }

    /// <summary>
    /// Null when there is no NetworkManager; callers treat that as no matchmaker and no config.
    /// </summary>
    private static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>()
            : null;
}
