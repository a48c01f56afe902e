using System;
using TELVOVIO.Audio;
using Kart.Matches;
using Mirror;
using UI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;

// The match overlay in UI Toolkit. The screens and popups live as VisualElements in the
// panel's document; MatchUI attaches them to their scripts and drives the match's stages.
//
// Structure on top of the core:
//   - UITKScreenRouter swaps screens with a fade, and holds input behind the Blocker
//     while it does.
//   - UITKPopupRouter layers Pause / LeaveMatch / Message / ReportPlayer / SaveOrRisk over
//     any screen, drawn in the Popups layer.
//
// External API: MatchUI.Instance.ShowReport/ShowPause/ShowSettings/ConfirmLeave/ShowResults/ShowToast.
[RequireComponent(typeof(PanelRenderer))]
public class MatchUI : MonoBehaviour, IUITKHost
{
    private UITKScreen[] _screens = Array.Empty<UITKScreen>();
    private UITKPopup[] _popups = Array.Empty<UITKPopup>();

    // ---- serialized config (defaults match the prefab as authored) --------------

    [SerializeField] private string hudScreen = "Hud";
    [SerializeField] private string messagePopup = "Message";

    [Tooltip("The dialog the HUD's pause button opens.")]
    [SerializeField] private string pausePopup = "Pause";

    [Tooltip("The menu's Settings screen, opened from the pause dialog. Its BACK goes "
           + "back to the dialog.")]
    [SerializeField] private string settingsScreen = "Setting";

    [Tooltip("The dialog that asks before leaving.")]
    [SerializeField] private string leavePopup = "LeaveMatch";

    [SerializeField] private float fadeDuration = 0.35f;
    [SerializeField] private float clickDebounce = 0.3f;

    [Tooltip("The result when this client's side reached the summit.")]
    [SerializeField] private string victoryScreen = "Victory";

    [Tooltip("The result when another side reached it first.")]
    [SerializeField] private string defeatScreen = "SummitLost";

    [Tooltip("The scoreboard, after the outcome. Online only: solo has nobody else "
           + "to rank.")]
    [SerializeField] private string resultsScreen = "MatchResults";

    [Tooltip("Real seconds the outcome stays up online before the scoreboard replaces "
           + "it. A tap moves on sooner.")]
    [SerializeField] private float outcomeSeconds = 6f;

    [Tooltip("Real seconds after the result before an online player is sent back to the "
           + "lobby. Keep it under MatchLifecycle.resultHoldSeconds: when that runs out "
           + "the server reloads the map and takes anyone still connected with it.")]
    [SerializeField] private float returnSeconds = 15f;

    [Tooltip("Offer SKIP during the intro in online matches too. Off: skipping hands "
           + "back control early, so online every runner waits out the same intro "
           + "and nobody starts ahead.")]
    [SerializeField] private bool skipIntroOnline;
    [Tooltip("The dialog that reports another player, from the results or a chat message.")]
    [SerializeField] private string reportPopup = "ReportPlayer";

    [Tooltip("Extra real seconds the return countdown may wait while a report is being "
           + "written. returnSeconds plus this must stay under "
           + "MatchLifecycle.resultHoldSeconds, for the same reason returnSeconds must.")]
    [SerializeField] private float reportHoldSeconds = 4f;

    private float _reportHeld;
    [Tooltip("This map's objectives. Empty hides the objectives panel and pays no objective bonus.")]
    [SerializeField] private MatchObjectiveSet objectives;

    [Tooltip("This map's Save vs Risk rules. Empty: no checkpoint asks, and every beacon "
           + "banks on arrival.")]
    [SerializeField] private SaveOrRiskRules saveOrRiskRules;

    [Tooltip("The Save vs Risk card a checkpoint opens.")]
    [SerializeField] private string saveOrRiskPopup = "SaveOrRisk";
    [Tooltip("Game-time seconds, once the runner exists, to wait for the intro to start "
           + "before deciding it is not going to. The intro itself waits only a fraction "
           + "of that.")]
    [SerializeField] private float introStartGrace = 2f;

    // ---- runtime -----------------------------------------------------------------

    public static MatchUI Instance { get; private set; }
    public UITKScreenRouter Router { get; private set; }
    public UITKPopupRouter Popups { get; private set; }

    private PanelRenderer _ui;
    private PanelRenderer.VersionedUIReloadCallback _onUIReload;
    private int _builtVersion = -1;

    private bool _frozen;

    private VisualElement _root;
    private VisualElement _screensLayer;
    private VisualElement _toastsLayer;

    private Stage _stage;
    private float _introWaitStartedAt;
    private bool _introSeen;
    private MatchIntroCutscene _intro;
    private float _endedAt;
    private UITKScreen _outcome;

    private const string HiddenClass = "match--hidden";
    private const string IntroClass = "match--intro";
    private const string ToastClass = "match-toast";
    private const string ToastInClass = "match-toast--in";
    private const int ToastMilliseconds = 2800;
    private const int ToastFadeMilliseconds = 300;

    private enum Stage
    {
        WaitingForPlayer,
        Intro,
        Playing,
        Ended,
    }

    /// <summary>
    /// Seconds the online return countdown has left, or -1 while the match is still
    /// running. Solo never counts down: Leave returns straight away.
    /// </summary>
    public float ReturnSecondsLeft =>
        _stage != Stage.Ended || !GlobalScript.CurrentGameMode.IsOnline() ? -1f
            : Mathf.Max(0f, this.returnSeconds - (Time.unscaledTime - _endedAt));

    // ---- lifecycle ---------------------------------------------------------------

    private void Awake()
    {
        _ui = GetComponent<PanelRenderer>();

        // The headless server renders nothing: the renderer and this script are both
        // switched off there.
        if (GameServerBootstrap.IsGameServer)
        {
            _ui.enabled = false;
            enabled = false;
            return;
        }

        Instance = this;

        LoadingOverlay.EnsureExists();

        MatchSession.Begin(objectives, saveOrRiskRules);
        _intro = FindAnyObjectByType<MatchIntroCutscene>();
    }

    private void OnEnable()
    {
        _onUIReload ??= OnUIReload;
        _ui.RegisterUIReloadCallback(_onUIReload);

        GameManager.OnMatchWon += HandleMatchWon;
        MatchSession.OutOfLives += HandleOutOfLives;
        PlayerPowerUpSync.PowerNotice += HandlePowerNotice;
        PlayerPowerUpSync.PowerFizzled += HandlePowerFizzled;
        L10n.Changed += HandleLocaleChanged;
        SaveOrRisk.Resolved += HandleSaveOrRiskResolved;
        SaveOrRisk.RiskPaid += HandleRiskPaid;
        SaveOrRisk.RiskLost += HandleRiskLost;
    }

    private void OnDisable()
    {
        GameManager.OnMatchWon -= HandleMatchWon;
        MatchSession.OutOfLives -= HandleOutOfLives;
        PlayerPowerUpSync.PowerNotice -= HandlePowerNotice;
        PlayerPowerUpSync.PowerFizzled -= HandlePowerFizzled;
        L10n.Changed -= HandleLocaleChanged;
        SaveOrRisk.Resolved -= HandleSaveOrRiskResolved;
        SaveOrRisk.RiskPaid -= HandleRiskPaid;
        SaveOrRisk.RiskLost -= HandleRiskLost;

        Freeze(false);

        if (_ui != null && _onUIReload != null)
            _ui.UnregisterUIReloadCallback(_onUIReload);

        // Resetting the version makes the next registration rebuild even if the panel reports the
        // same version.
        _builtVersion = -1;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;

        // Skipped on the server because Awake never began a session there.
        if (!GameServerBootstrap.IsGameServer)
            MatchSession.End();
    }

    private void OnApplicationPause(bool paused)
    {
        if (!paused || !enabled)
            return;

        MatchObjectives.Refresh();
        // Coins are banked when the app is sent to the background, since the process may be killed
        // there without OnDestroy running.
        MatchCoinsService.BankAsync();
    }

    private void Update()
    {
        MatchObjectives.Refresh();
        MonthlyChallengeRun.Tick();

        SaveOrRisk.Tick();
        ShowSaveOrRiskWhenReady();

        // In solo, the pause and leave dialogues, the settings screen and the Save vs Risk
        // card stop the match while they are up.
        var freeze = GlobalScript.CurrentGameMode == GameMode.Solo
            && _stage == Stage.Playing
            && (Popups?.Current is PausePopup or LeaveMatchPopup || IsSettings(Router?.Current) || CardUp);
        Freeze(freeze);

        // SKIP is offered only while the intro plays, and online only where
        // skipIntroOnline allows it.
        _root?.EnableInClassList(IntroClass,
            _stage == Stage.Intro && MatchIntroCutscene.IsPlaying
             && (skipIntroOnline || !GlobalScript.CurrentGameMode.IsOnline()));

        switch (_stage)
        {
            case Stage.WaitingForPlayer:
                if (MatchSession.Player == null || !MatchSession.Player.isActiveAndEnabled) return;
                _stage = Stage.Intro;
                _introWaitStartedAt = Time.time;
                ApplyStage();
                break;

            case Stage.Intro:
                if (!IntroFinished()) return;
                _stage = Stage.Playing;
                MatchSession.StartClock();
                ApplyStage();
                break;

            case Stage.Playing:
                break;

            case Stage.Ended:
                // A screen opened over the outcome is replaced by it again, unless it is
                // the scoreboard.
                if (_outcome != null && Router?.Current != _outcome
                    && (Router?.Current == null || Router.Current.ScreenName != resultsScreen))
                    Router.ChangeScreen(_outcome);

                if (!GlobalScript.CurrentGameMode.IsOnline()) return;

                // A report being written keeps the screens up. Only as much of it as was
                // actually spent on the report, so walking away still leaves the return
                // countdown what it had.
                if (Popups?.Current is ReportPlayerPopup && _reportHeld < reportHoldSeconds) {
                    // Capped so the total extension never exceeds reportHoldSeconds. With 4 s
                    // allowed and 3.9 s already held, a 0.2 s frame adds only 0.1 s.
                    float held = Mathf.Min(Time.unscaledDeltaTime, reportHoldSeconds - _reportHeld);
                    _reportHeld += held;
                    // Pushing _endedAt forward is what stops the countdown. ReturnSecondsLeft and
                    // the outcome timer both measure from it, so both pause together.
                    _endedAt += held;
                }

                // This check comes before the outcome timer, so a countdown that has run out
                // leaves at once rather than first switching to the scoreboard.
                if (ReturnSecondsLeft <= 0f) {
                    MatchExit.Leave("Home");
                } else if (Time.unscaledTime - _endedAt >= outcomeSeconds) {
                    // Solo has no end screens at all: the outcome stays as it was and the
                    // player leaves when they mean to. Online moves on: the scoreboard
                    // replaces the outcome on its own.
                    ShowResults();
                }
                break;
        }
    }

    // Every wait is bounded: a lost flag must degrade to "start now", not to a stalled match.
    private bool IntroFinished()
    {
        // No intro object, or a disabled one, means there is nothing to wait for.
        if (_intro == null || !_intro.isActiveAndEnabled) return true;

        if (MatchIntroCutscene.IsPlaying)
        {
            _introSeen = true;
            return false;
        }

        // Once the intro has been seen to play, its ending counts as finished straight away. If it
        // never starts, the grace period caps the wait in game time, so a lost IsPlaying flag
        // still lets the match begin.
        return _introSeen || Time.time - _introWaitStartedAt > introStartGrace;
    }

    private void HandleLocaleChanged(Locale _)
    {
        // The screens are already built, so a switch re-applies the direction and
        // refreshes the screen on top.
        L10n.ApplyDirection(_root);
        Router?.RefreshCurrent();
    }

    // Runs when the document is (re)built — first instantiate, and again whenever the panel reloads it.
    private void OnUIReload(PanelRenderer ui, VisualElement root, int version)
    {
        if (root == null || version == _builtVersion)
            return;

        _builtVersion = version;
        Build(root);
    }

    private void Build(VisualElement root)
    {
        _root = root;
        _screensLayer = root.Q<VisualElement>("Screens");
        _toastsLayer = root.Q<VisualElement>("Toasts");

        // Every element from the root up to the top of the panel ignores picking, so empty overlay
        // areas let pointer input through to the game. Children keep their own picking modes.
        for (var e = root; e != null; e = e.parent)
            e.pickingMode = PickingMode.Ignore;

        UITKQuality.Apply(root);
        UITKButtonFeedback.Attach(root);
        L10n.ApplyDirection(root);
        var skip = root.Q<Button>("SkipIntro");
        if (skip != null)
            skip.clicked += SkipIntro;
        UITKSafeArea.Track(root.Q<VisualElement>("SkipLayer"));

        _screens = GetComponentsInChildren<UITKScreen>(true);
        _popups = GetComponentsInChildren<UITKPopup>(true);

        // Restore the named screen after a reload —
        // guessing at game state here would strand the player on the wrong screen.
        var wanted = Router?.Current?.ScreenName;

        // Everything is detached first, so no script stays bound to an element from the document
        // that was just discarded.
        foreach (var screen in _screens) screen.Detach();
        foreach (var popup in _popups) popup.Detach();

        foreach (var screen in _screens)
        {
            // A screen with a template is attached by UITKScreenRouter when its content is materialised.
            if (screen.Template != null) continue;

            var element = root.Q<VisualElement>(screen.ScreenName);
            if (element == null)
            {
                Debug.LogWarning($"MatchUI: no element called '{screen.ScreenName}' in the document.", screen);
                continue;
            }

            screen.Attach(element);
        }

        var popupsLayer = root.Q<VisualElement>("Popups");
        foreach (var popup in _popups)
        {
            // Popups built from a template are instantiated into the Popups layer. Popups without
            // one are expected to already exist somewhere under the root.
            var parent = popup.Template != null ? popupsLayer : root;
            var element = popup.Template != null
                ? UITKTemplates.Instantiate(popup.Template, parent, popup.PopupName)
                : root.Q<VisualElement>(popup.PopupName);

            if (element == null)
            {
                Debug.LogWarning($"MatchUI: no element called '{popup.PopupName}' in the document.", popup);
                continue;
            }

            popup.Attach(element);
        }

        // The popup router is created first because the screen router takes it as a dependency.
        // Bind then closes the loop in the other direction.
        Popups = new UITKPopupRouter(_popups, 1f);
        Router = new UITKScreenRouter(
            _screens, root.Q<VisualElement>("Blocker"), Popups, fadeDuration, clickDebounce, Materialise);
        Popups.Bind(Router);
        Router.CurrentChanged += HandleScreenChanged;
        // Reset so the first CurrentChanged after a rebuild is not taken for a departure from a
        // screen of the old document.
        _lastScreen = null;

        MakeUnfocusable(root);

        // A screen named before the reload is shown again without a fade. Otherwise ApplyStage
        // picks the HUD once play has started.
        var retained = wanted != null ? Router.ScreenByName(wanted) : null;
        if (retained != null)
            Router.ShowImmediate(retained);

        ApplyStage();
    }

    private void SkipIntro()
    {
        var intro = _intro != null ? _intro : FindAnyObjectByType<MatchIntroCutscene>();
        if (intro == null) return;

        intro.Skip();
    }

    // The router materialises a screen's content into the stack just before showing it.
    // Takes no focus: TextField is the only control on match screens that may.
    private VisualElement Materialise(UITKScreen screen)
    {
        var element = UITKTemplates.Materialise(screen, _screensLayer);
        MakeUnfocusable(element);
        return element;
    }

    private static void MakeUnfocusable(VisualElement root)
    {
        if (root == null) return;
        root.Query<VisualElement>().ForEach(e => {
            // TextFields and everything inside them keep focusability, so text can still be typed.
            if (e is TextField || e.GetFirstAncestorOfType<TextField>() != null) return;
            e.focusable = false;
        });
    }

    // ---- public API --------------------------------------------------------------

    // One report dialog for the whole match, from the chat line or the scoreboard. Not
    // offered over the Save vs Risk card, nor against this client's own player.
    public void ShowReport(string nakamaUserId, string username, string matchId = null)
    {
        if (Popups == null || string.IsNullOrEmpty(nakamaUserId))
            return;

        if (CardUp)
            return;

        // Compared against the signed-in Nakama user, so players can never report themselves.
        if (nakamaUserId == NakamaConnection.Instance?.UserId)
            return;

        // Without a match id, the report is filed against the server's current match
        // assignment, if there is one.
        if (string.IsNullOrEmpty(matchId))
            matchId = NetworkManager.singleton is { } manager && manager != null
                ? manager.GetComponent<MatchmakingService>()?.Assignment?.matchId : null;

        Popups.Show(reportPopup, new ReportPlayerPopupData
        {
            NakamaUserId = nakamaUserId, Username = username, MatchId = matchId
        });
    }

    private void ApplyStage()
    {
        if (_root == null || Router == null) return;

        // Hide the whole document while the overlay still waits for the local player and
        // through the intro. Once play starts the HUD shows, unless a screen is already up.
        _root.EnableInClassList(HiddenClass, _stage == Stage.WaitingForPlayer || _stage == Stage.Intro);

        // The 'is' pattern binds tighter than &&, so this reads as (Playing or Ended) and no
        // current screen.
        if (_stage is Stage.Playing or Stage.Ended && Router.Current == null)
        {
            var first = Router.ScreenByName(hudScreen);
            if (first != null) Router.ShowImmediate(first);
        }
    }

    // ---- end of match ------------------------------------------------------------

    private void HandleOutOfLives()
        => HandleMatchWon(MatchSession.LocalTeam == 0 ? 1 : 0);

    private void HandleMatchWon(int winningTeam)
    {
        // Guards against a second end, such as a win arriving after lives ran out, re-running
        // Finish and resetting the timers.
        if (_stage == Stage.Ended) return;

        _stage = Stage.Ended;
        _toastsLayer?.Clear();
        MatchSession.Finish(winningTeam);
        MatchResult.Capture();
        // Unscaled time is used so the countdown still runs if solo time was left frozen at zero.
        _endedAt = Time.unscaledTime;
        _reportHeld = 0f;
        ApplyStage();
        GameplayAudio.Music(MatchSession.Won ? "Victory" : "Defeat", "Results", 0.4f);

        _outcome = Router?.ScreenByName(MatchSession.Won ? victoryScreen : defeatScreen);
        if (_outcome != null)
        {
            // Any popup is closed before the outcome screen takes over.
            Popups?.HideCurrent();
            Router.ChangeScreen(_outcome);
            return;
        }

        // No outcome screen: show a message. The opaque Message popup covers whatever
        // the outcome sits on.
        var won = MatchSession.Won;
        var bonus = MatchObjectives.BonusEarned;
        var riskBonus = SaveOrRisk.CoinsEarned;
        ShowMessage(new MessagePopupData
        {
            Title = L10n.Get(won ? "match.end.title.won" : "match.end.title.lost"),
            Body = L10n.Get("match.end.coins_collected", MatchSession.CoinsCollected)
                 + (bonus > 0 ? "\n" + L10n.Get("match.end.objective_bonus", bonus) : string.Empty)
                 + (riskBonus > 0 ? "\n" + L10n.Get("match.end.risk_bonus", riskBonus) : string.Empty),
            Primary = L10n.Get("results.lobby"),
            OnPrimary = () => MatchExit.Leave("Home"),
            Style = won ? "acquired" : "danger",
        });
    }

    // The button on the outcome screen, and the timer's way in once the window expires.
    // Idempotent while on an outcome screen; once the scoreboard is up the Router.Current
    // check turns every repeat tap into a no-op, so nothing here flips back to the outcome.
    public void ShowResults()
    {
        if (_stage != Stage.Ended || Router == null || !GlobalScript.CurrentGameMode.IsOnline()) return;

        var current = Router.Current != null ? Router.Current.ScreenName : null;
        // Only moves on from an outcome screen. Any other current screen, including the scoreboard
        // itself, is left alone.
        if (current != victoryScreen && current != defeatScreen) return;

        var results = Router.ScreenByName(resultsScreen);
        if (results != null) Router.ChangeScreen(results);
    }

    // ---- overlays ----------------------------------------------------------------

    // In-match callouts: a line on the clear board, which fades out on its own. Each one
    // replaces the last — every caller has already decided this is the one worth showing,
    // and a queue would hide the action by announcing what merely happened first.
    public void ShowToast(string text)
    {
        if (_toastsLayer == null || _stage != Stage.Playing || string.IsNullOrEmpty(text)) return;

        // Clearing the layer drops the previous toast along with its pending schedules, since they
        // belong to the removed element.
        _toastsLayer.Clear();
        var toast = new Label(text) { pickingMode = PickingMode.Ignore, focusable = false };
        toast.AddToClassList(ToastClass);
        _toastsLayer.Add(toast);

        // Enter transition: one frame after the element is attached. The schedule waits
        // that out; a same-frame class add lands before the first layout and the element
        // animates from the from-state it never left.
        toast.schedule.Execute(() => toast.AddToClassList(ToastInClass)).StartingIn(30);
        toast.schedule.Execute(() => toast.RemoveFromClassList(ToastInClass))
             .StartingIn(ToastMilliseconds);
        // Removal is timed to come once the fade-out has had ToastFadeMilliseconds to play: 2800 +
        // 300 = 3100 ms after the toast is shown.
        toast.schedule.Execute(toast.RemoveFromHierarchy).StartingIn(ToastMilliseconds + ToastFadeMilliseconds);
    }

    private void HandlePowerNotice(PowerUp powerUp, bool iAmTarget, string otherName)
    {
        // A null name is turned into an empty string, so the message always gets an argument.
        var who = (otherName ?? string.Empty).ToUpperInvariant();

        switch (powerUp)
        {
            case PowerUp.Freeze:
                ShowToast(L10n.Get(iAmTarget ? "match.toast.frozen_by" : "match.toast.you_froze", who));
                break;

            case PowerUp.Swap:
                ShowToast(L10n.Get(iAmTarget ? "match.toast.swapped_by" : "match.toast.you_swapped_with", who));
                break;
        }
    }

    private void HandlePowerFizzled(PowerUp powerUp)
    {
        // The error sound plays for every fizzled power, including ones with no toast of their
        // own.
        AudioManager.Instance.PlayUi(UiSound.Error);

        // When every opponent is in the rift, the toast says so rather than the power's
        // own line.
        if ((powerUp == PowerUp.Freeze || powerUp == PowerUp.Swap) && AllOpponentsInRift())
        {
            ShowToast(L10n.Get("match.toast.opponent_in_rift"));
            return;
        }

        switch (powerUp)
        {
            case PowerUp.Freeze:
                ShowToast(L10n.Get("match.toast.no_one_to_freeze"));
                break;

            case PowerUp.Swap:
                ShowToast(L10n.Get("match.toast.nothing_to_swap"));
                break;
        }
    }

    // True when every opponent this client can see is out of play: scripted (sitting in
    // the rift) with nothing left to target. An opponent this client simply cannot see
    // says nothing, not that there is nobody.
    private static bool AllOpponentsInRift()
    {
        var localTeam = MatchSession.LocalTeam;
        var teamed = GlobalScript.CurrentGameMode.HasTeammates();
        var opponents = 0;

        var players = FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude);
        for (var i = 0; i < players.Length; i++)
        {
            var other = players[i];
            // Teammates are skipped only in modes that have teammates, and only when their team is
            // known (not negative).
            if (other.IsLocalOwner) continue;

            if (teamed && other.TryGetComponent<PlayerAvatarSync>(out var avatar)
                       && avatar.Team >= 0 && avatar.Team == localTeam)
                continue;

            // A single visible opponent who is not scripted makes the answer false straight away.
            if (!other.IsScripted) return false;
            opponents++;
        }

        // Zero opponents returns false, so an empty field never reads as "everyone is in the
        // rift".
        return opponents > 0;
    }

    public void ShowPause()
    {
        if (_stage != Stage.Playing || Popups == null) return;
        if (CardUp) return;

        Popups.Show(pausePopup);
    }

    // The pause dialog's Settings button. The screen is a normal entry of the router's
    // stack, so its BACK goes back to the dialog (HandleScreenChanged reopens it).
    public void ShowSettings()
    {
        if (_stage != Stage.Playing || Router == null) return;

        var settings = Router.ScreenByName(settingsScreen);
        if (settings == null)
        {
            Debug.LogWarning($"MatchUI: no screen called '{settingsScreen}' under {name}.", this);
            return;
        }

        // retainCurrent keeps the screen underneath on the stack, which is what lets BACK return
        // there.
        Router.ChangeScreen(settings, retainCurrent: true);
    }

    private bool IsSettings(UITKScreen screen)
        => screen != null && screen.ScreenName == settingsScreen;

    private UITKScreen _lastScreen;

    // Leaving the settings screen re-opens the pause dialog it was opened from instead of
    // dropping to the bare HUD. The transition is detected here, after the current screen
    // has flipped.
    private void HandleScreenChanged(UITKScreen current)
    {
        var leaving = _lastScreen;
        _lastScreen = current;

        // Fires only when moving from settings to some other screen during play. Switches between
        // other screens never reopen pause.
        if (IsSettings(leaving) && !IsSettings(current)
            && _stage == Stage.Playing)
            Popups?.Show(pausePopup);
    }

    public void ConfirmLeave(bool fromPause = false)
    {
        if (_stage == Stage.Ended || Popups == null) return;
        if (CardUp) return;

        Popups.Show(leavePopup, new LeaveMatchPopupData { FromPause = fromPause });
    }

    /// <summary>
    /// IsShown is checked as well, so a card that is Current but still hiding or not yet shown does
    /// not block the other dialogs.
    /// </summary>
    private bool CardUp => Popups?.Current is SaveOrRiskPopup card && card.IsShown;

    // ---- Save vs Risk ------------------------------------------------------------

    // Opens the card once the game is cleared to be interrupted: the HUD screen is the
    // front screen, no popup is up, no cinematic is running and the runner is not in a
    // scripted leg.
    private void ShowSaveOrRiskWhenReady()
    {
        // The cheapest flag is checked first, so the router and popup checks run only when a card
        // is actually waiting.
        if (!SaveOrRisk.ReadyToShow) return;
        if (_stage != Stage.Playing || Popups == null || Router == null) return;
        // While the router is switching screens the card waits, because a popup shown mid-fade
        // would sit over a screen that is leaving.
        if (Popups.Current != null || Router.IsSwitching) return;
        if (Router.Current == null || Router.Current.ScreenName != hudScreen) return;
        if (HudScreen.Cinematic) return;

        var player = MatchSession.Player;
        if (player != null && player.IsScripted) return;

        var popup = Popups.PopupByName(saveOrRiskPopup);
        if (popup == null || popup.Root == null)
        {
            Debug.LogError(
                $"MatchUI: no '{saveOrRiskPopup}' popup to ask Save or Risk with; saving the checkpoint.", this);
            // With no card to ask, the checkpoint is saved, so the pending choice never blocks the
            // session.
            SaveOrRisk.Choose(true);
            return;
        }

        Popups.Show(popup);
    }

    // Every resolution comes back through here. One the player did not see is told by
    // its payout line where there is one; otherwise by which way the call went.
    private void HandleSaveOrRiskResolved(
        SaveOrRisk.Resolution resolution, bool timedOut, bool seen)
    {
        // Only an unseen resolution uses the payout line. A seen one falls through to the plain
        // save or risk line.
        if (!seen && SaveOrRisk.TryGetPayoutFor(SaveOrRisk.LastResolvedIndex, out var outcome))
        {
            var line = SaveOrRisk.Describe(outcome);
            if (line != null) { ShowToast(line); return; }
        }

        switch (resolution)
        {
            case SaveOrRisk.Resolution.Save:
                ShowToast(L10n.Get(timedOut ? "match.toast.checkpoint_auto_saved" : "match.toast.checkpoint_saved"));
                break;

            case SaveOrRisk.Resolution.Risk:
                ShowToast(L10n.Get("match.toast.risk_taken"));
                break;
        }
    }

    // A payout for the checkpoint whose card is still pending says nothing here.
    private void HandleRiskPaid(SaveOrRisk.Payout outcome)
    {
        // An index of -1 or below is never treated as pending.
        if (outcome.Index >= 0 && outcome.Index == SaveOrRisk.PendingIndex) return;

        var line = SaveOrRisk.Describe(outcome);
        if (line != null) ShowToast(line);
    }

    private void HandleRiskLost(int anchor)
        => ShowToast(anchor <= 0
            ? L10n.Get("match.toast.risk_lost_start")
            : L10n.Get("match.toast.risk_lost_checkpoint", anchor + 1));

    // ---- host hooks --------------------------------------------------------------

    private void Freeze(bool frozen)
    {
        // Only an actual change writes Time.timeScale. That keeps the per-frame Update call from
        // overwriting a time scale something else may have set.
        if (frozen == _frozen) return;
        _frozen = frozen;
        Time.timeScale = frozen ? 0f : 1f;
    }

    private void ShowMessage(MessagePopupData data)
    {
        if (Popups == null) return;

        // The current popup is hidden first, and the message is shown in the completion callback.
        // It is re-checked against null there because a rebuild may have replaced the router in
        // the meantime.
        Popups.HideCurrent(() => Popups?.Show(messagePopup, data));
    }

}
