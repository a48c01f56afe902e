using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The monthly challenge screen: this month's challenge, its state, and the reward to open.
///
/// Opening a ready reward runs one beat inside one panel: the player picks one of three
/// face-down cards, the chosen card turns to show what it paid, and the other cards
/// follow. Collect or Later closes the panel again.
/// </summary>
public class ChallengesScreen : UITKScreen
{
    const string HiddenClass = "is-hidden";
    const string ReduceMotionClass = "mc--reduce-motion";
    const string RevealingClass = "mc--revealing";
    const string PulseClass = "mc--pulse";
    const string StateReadyClass = "mc__state--ready";
    const string StateDoneClass = "mc__state--done";
    const string PrimaryRewardClass = "mc__primary--reward";
    const string RewardsReadyClass = "mc__rewards--ready";
    const string RewardsClaimedClass = "mc__rewards--claimed";
    const string RewardsLockedClass = "mc__rewards--locked";
    const string ToastOnClass = "mc__toast--on";
    const string PlatePrefix = "mc__plate--";
    const string HeroPrefix = "mc__hero--";

    const string TurnedClass = "mc-card--turned";
    const string WonClass = "mc-card--won";
    const string OtherClass = "mc-card--other";
    const string SquashClass = "mc-card--squash";
    const string ChosenClass = "mc-card--chosen";
    const string PileSilverClass = "mc-pile--silver";
    const string PileGoldClass = "mc-pile--gold";
    const string PileTitanClass = "mc-pile--titan";
    const string RevealOpenClass = "mc-reveal--open";
    const string RevealShownClass = "mc-reveal--shown";
    const string RevealPickingClass = "mc-reveal--picking";
    const string RevealDoneClass = "mc-reveal--done";
    const string RevealCollectClass = "mc-reveal--collect";
    const string ResultWonClass = "mc-reveal__result--won";
    const string ResultErrorClass = "mc-reveal__result--error";

    /// <summary>How long the card takes to squash before it turns over.</summary>
    const int HalfFlipMs = 175;
    /// <summary>When the result line appears after the chosen card starts to turn.</summary>
    const int ResultAtMs = 380;
    const int OthersAtMs = 900;
    const int OthersStaggerMs = 160;
    /// <summary>
    /// Collect appears once the whole beat is over.
    /// </summary>
    const int CollectAtMs = 1450;
    const int FadeMs = 240;
    const int PulseMs = 900;

    /// <summary>How long the hand keeps showing a message before it fades away.</summary>
    [Tooltip("How long a message stays up, in seconds.")]
    [SerializeField] private float statusSeconds = 4f;

    /// <summary>
    /// The Premium Pass screen, where this month's premium is unlocked.
    /// </summary>
    [Tooltip("The Premium Pass screen, where this month's premium is unlocked.")]
    [SerializeField] private string passScreenName = "SeasonPass";

    /// <summary>
    /// The lobby. PLAY queues a match through it, and a reveal opened on the way back
    /// from a match returns there once the reward is collected.
    /// </summary>
    [Tooltip("The lobby. PLAY queues through its online mode, and a reveal opened on the way back from a match returns there once the reward is collected.")]
    [SerializeField] private string lobbyScreenName = "StartGame";

    // ---- screen + reveal chrome ----

    Label _month;
    VisualElement _testBadge;
    Label _testMonth;
    VisualElement _hero;
    VisualElement _heroStill;
    Label _zone;
    Label _name;
    Label _objective;
    VisualElement _stateRow;
    Label _state;
    Button _primary;
    Label _primaryLabel;
    VisualElement _rewards;
    Label _rewardCopy;
    VisualElement _premium;
    Label _premiumNote;
    Button _premiumButton;
    VisualElement _premiumActive;
    VisualElement _dev;
    Label _devMonth;
    Button _devPrev;
    Button _devNext;
    Button _devReal;
    Button _devSimulate;
    Button _devReset;
    VisualElement _toast;
    Label _toastLabel;

    VisualElement _reveal;
    Label _revealKicker;
    Label _revealResult;
    Label _revealNote;
    Button _revealLater;
    Button _revealCollect;
    readonly Button[] _cards = new Button[3];
    readonly VisualElement[] _piles = new VisualElement[3];
    readonly Label[] _amounts = new Label[3];
    readonly Button[] _revealCards = new Button[3];
    readonly VisualElement[] _revealPiles = new VisualElement[3];
    readonly Label[] _revealAmounts = new Label[3];
    readonly List<IVisualElementScheduledItem> _steps = new List<IVisualElementScheduledItem>();

    IVisualElementScheduledItem _hideReveal;
    IVisualElementScheduledItem _pulse;
    IVisualElementScheduledItem _clearStatus;

    string _plateClass;
    string _heroClass;

    /// <summary>
    /// One match, one reveal. Another match can finish while the first reveal is
    /// still up - the screen behind it is alive - so this has to be checked again
    /// before opening.
    /// </summary>
    bool _revealOpen;
    bool _revealDone;
    bool _revealAuto;
    string _revealMonth;
    bool _picking;
    bool _devBusy;
    bool _loadFailed;
    bool _reduceMotion;

    /// <summary>Whether the server has ever said time travel is on.</summary>
    bool _timeTravelSeen;

    /// <summary>
    /// True when this screen was asked to show the reward before the status here had
    /// arrived. It is consumed the moment the reward shows, and goes stale so a reward
    /// that never arrives does not reveal itself on the next visit.
    /// </summary>
    static bool _revealRequested;

    /// <summary>Whether that request wants to finish on the lobby.</summary>
    static bool _revealBackToLobby;

    /// <summary>When the request was made.</summary>
    static float _revealRequestedAt;

    /// <summary>The screen currently bound and shown, so a request can be acted on at once.</summary>
    static ChallengesScreen _shown;

    /// <summary>How long a request stays valid, in seconds.</summary>
    const float RevealRequestLifetime = 3f;

    /// <summary>
    /// Bound and attached to a panel. Async continuations check this before touching UI.
    /// </summary>
    bool Alive => Root != null && Root.panel != null;

    /// <summary>
    /// Statics survive entering play mode when domain reload is off. They are reset here so an old
    /// request or screen does not leak into a new session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearStatics()
    {
        _revealRequested = false;
        _revealBackToLobby = false;
        _revealRequestedAt = 0f;
        _shown = null;
    }

    /// <summary>
    /// Shows the open-the-chest beat. The request is carried by the type and acted on by
    /// whoever is shown - here at once, or in OnShown if this screen is not on top yet.
    /// </summary>
    public static void RequestRewardReveal(bool backToLobby = false)
    {
        _revealRequested = true;
        _revealBackToLobby = backToLobby;
        _revealRequestedAt = Time.unscaledTime;
        if (_shown != null) _shown.TryRequestedReveal();
    }

    protected override void OnBind(VisualElement root)
    {
        _month = root.Q<Label>("Month");
        _testBadge = root.Q<VisualElement>("TestBadge");
        _testMonth = root.Q<Label>("TestMonth");
        _hero = root.Q<VisualElement>("Hero");
        _heroStill = root.Q<VisualElement>("HeroStill");
        _zone = root.Q<Label>("Zone");
        _name = root.Q<Label>("Name");
        _objective = root.Q<Label>("Objective");
        _stateRow = root.Q<VisualElement>("StateRow");
        _state = root.Q<Label>("State");
        _primary = root.Q<Button>("Primary");
        _primaryLabel = root.Q<Label>("PrimaryLabel");
        _rewards = root.Q<VisualElement>("Rewards");
        _rewardCopy = root.Q<Label>("RewardCopy");
        _premium = root.Q<VisualElement>("Premium");
        _premiumNote = root.Q<Label>("PremiumNote");
        _premiumButton = root.Q<Button>("PremiumButton");
        _premiumActive = root.Q<VisualElement>("PremiumActive");
        _dev = root.Q<VisualElement>("Dev");
        _devMonth = root.Q<Label>("DevMonth");
        _devPrev = root.Q<Button>("DevPrev");
        _devNext = root.Q<Button>("DevNext");
        _devReal = root.Q<Button>("DevReal");
        _devSimulate = root.Q<Button>("DevSimulate");
        _devReset = root.Q<Button>("DevReset");
        _toast = root.Q<VisualElement>("Toast");
        _toastLabel = root.Q<Label>("Status");

        _reveal = root.Q<VisualElement>("Reveal");
        _revealKicker = root.Q<Label>("RevealKicker");
        _revealResult = root.Q<Label>("RevealResult");
        _revealNote = root.Q<Label>("RevealNote");
        _revealLater = root.Q<Button>("RevealLater");
        _revealCollect = root.Q<Button>("RevealCollect");

        for (var i = 0; i < 3; i++)
        {
            _cards[i] = root.Q<Button>("Card" + i);
            _piles[i] = root.Q<VisualElement>("Pile" + i);
            _amounts[i] = root.Q<Label>("Amount" + i);
            _revealCards[i] = root.Q<Button>("RevealCard" + i);
            _revealPiles[i] = root.Q<VisualElement>("RevealPile" + i);
            _revealAmounts[i] = root.Q<Label>("RevealAmount" + i);

            // A per-iteration copy, so each reveal card's handler keeps its own index and not the
            // final value of i.
            var index = i;
            // Every card on the screen only opens the reveal. The actual pick happens on the
            // reveal's own cards.
            if (_cards[i] != null) _cards[i].clicked += () => OpenReward(false);
            if (_revealCards[i] != null) _revealCards[i].clicked += () => Pick(index);
        }

        if (_primary != null) _primary.clicked += OnPrimary;
        if (_premiumButton != null) _premiumButton.clicked += GoToPremium;
        if (_devPrev != null) _devPrev.clicked += () => ShiftMonth(-1);
        if (_devNext != null) _devNext.clicked += () => ShiftMonth(1);
        if (_devReal != null) _devReal.clicked += RealMonth;
        if (_devSimulate != null) _devSimulate.clicked += Simulate;
        if (_devReset != null) _devReset.clicked += ResetMonth;

        // Later closes without claiming. Both buttons are ignored while a pick is in flight.
        if (_revealLater != null) _revealLater.clicked += () => { if (!_picking) CloseReveal(false); };

        // Collect finishes on the lobby only when the reveal was opened by a request that asked
        // for it. Later never does.
        if (_revealCollect != null) _revealCollect.clicked += () => { if (!_picking) CloseReveal(_revealAuto); };

        _plateClass = null;
        _heroClass = null;
        _revealOpen = false;
    }

    public override void OnShown()
    {
        // Recorded first so a RequestRewardReveal made during this method is acted on here.
        _shown = this;
        _reduceMotion = GameSettings.ReduceMotion;
        Root?.EnableInClassList(ReduceMotionClass, _reduceMotion);

        // Removed before adding so repeated OnShown calls never stack handlers.
        MonthlyChallengeStatus.Updated -= OnStatusUpdated;
        MonthlyChallengeStatus.Updated += OnStatusUpdated;

        _pulse?.Pause();
        // No pulse timer runs with reduced motion, and Pulse is then never called.
        _pulse = _reduceMotion || Root == null
            ? null
            : Root.schedule.Execute(Pulse).Every(PulseMs);

        // Paint what is already known at once, so the screen never shows an empty frame
        // while the network catches up.
        Render();

        // A request may already be answerable from the status in hand, in which case
        // nothing will ever fire for it.
        if (_revealRequested && Time.unscaledTime - _revealRequestedAt > RevealRequestLifetime)
            _revealRequested = false;
        TryRequestedReveal();

        Refresh();
    }

    public override void OnHidden()
    {
        MonthlyChallengeStatus.Updated -= OnStatusUpdated;

        // A hidden screen must not act on a later reveal request.
        if (_shown == this) _shown = null;
        // Any pending request dies with the screen, so it cannot fire on a later visit.
        _revealRequested = false;

        _pulse?.Pause();
        _pulse = null;

        if (_revealOpen)
        {
            // The player left while the reveal was up. Stop its steps, but let a claim
            // already in flight finish.
            _revealOpen = false;
            CancelSteps();
            HideRevealNow();
            Root?.RemoveFromClassList(RevealingClass);
        }

        SuppressTopBar(false);
    }

    void OnStatusUpdated()
    {
        if (!Alive) return;

        // Any status clears a previous load failure, so the state line stops saying it failed.
        if (MonthlyChallengeStatus.Current != null) _loadFailed = false;
        Render();
        TryRequestedReveal();
    }

    async void Refresh()
    {
        _loadFailed = false;
        await RefreshQuietly();

        if (!Alive || !IsShown) return;

        // Only after the refresh finishes with nothing at all does the screen count as failed. A
        // failure with an older status in hand still shows that status.
        _loadFailed = MonthlyChallengeStatus.Current == null;
        Render();
        TryRequestedReveal();
    }

    static async Task RefreshQuietly()
    {
        try
        {
            await MonthlyChallengeStatus.RefreshAsync();
        }
        catch (Exception e)
        {
            // A failed refresh is not an empty month - the last good status is still
            // what this screen shows. Say so rather than swallowing it.
            Debug.LogWarning($"ChallengesScreen: refresh failed ({e.Message}).");
        }
    }

    // ---- screen ----

    void OnPrimary()
    {
        var stage = StageOf(MonthlyChallengeStatus.Current);
        if (stage == Stage.Ready || stage == Stage.Carryover)
        {
            OpenReward(false);
            return;
        }
        Play();
    }

    void Play()
    {
        if (Router == null) return;

        // PLAY queues a match through the lobby's online mode.
        if (!(Router.ScreenByName(lobbyScreenName) is StartGameScreen lobby))
        {
            Debug.LogWarning(
                $"ChallengesScreen: no StartGameScreen called '{lobbyScreenName}', so PLAY has nowhere to queue from.", this);
            return;
        }

        lobby.StartOnlineMatch();
    }

    void GoToPremium()
    {
        if (Router == null) return;

        var screen = Router.ScreenByName(passScreenName);
        if (screen == null)
        {
            Debug.LogWarning($"ChallengesScreen: no screen called '{passScreenName}'.", this);
            return;
        }

        // The tab only changes when the router is accepting clicks.
        if (Router.CanClick) Router.ShowTab(screen);
    }

    void ShiftMonth(int delta)
    {
        if (_devBusy || _picking) return;
        _loadFailed = false;
        MonthlyChallengeStatus.ShiftMonth(delta);
        Refresh();
    }

    void RealMonth()
    {
        if (_devBusy || _picking) return;
        _loadFailed = false;
        MonthlyChallengeStatus.ResetMonth();
        Refresh();
    }

    async void Simulate()
    {
        if (_devBusy || _picking) return;
        _devBusy = true;
        Render();

        var result = await MonthlyChallengeService.DevSimulateCompletionAsync();

        // Cleared before the Alive check, so the tools are not left disabled if the screen went
        // away mid-call.
        _devBusy = false;
        if (!Alive) return;
        Say(result.Ok ? L10n.Get("challenges.dev.simulated") : result.Message);
        Render();
    }

    async void ResetMonth()
    {
        if (_devBusy || _picking) return;
        _devBusy = true;
        Render();

        var result = await MonthlyChallengeService.DevResetMonthAsync();

        _devBusy = false;
        if (!Alive) return;
        Say(result.Ok ? L10n.Get("challenges.dev.reset_done") : result.Message);
        Render();
    }

    // ---- reward beat ----

    void TryRequestedReveal()
    {
        // The request stays pending until a shown, live screen with no open reveal can act on it.
        if (!_revealRequested || !Alive || !IsShown || _revealOpen) return;
        // Not yet: leave the request standing for the next status change.
        if (!MonthlyChallengeStatus.RewardReady) return;

        // It is cleared before opening, so a second status update cannot open the reveal twice.
        _revealRequested = false;
        OpenReward(_revealBackToLobby);
    }

    /// <summary>
    /// Starts the beat from a real reward: either the month just finished, or a month the
    /// player left behind without opening. Nothing is taken until a card is tapped.
    /// </summary>
    void OpenReward(bool auto)
    {
        var data = MonthlyChallengeStatus.Current;
        if (data == null || _revealOpen || _picking) return;

        if (HasCarryover(data))
        {
            var carryover = data.Carryover;
            var month = ChallengeText.MonthName(carryover.Month);
            var name = ChallengeText.NameFor(carryover.ChallengeKey, string.Empty);
            OpenReveal(carryover.Month, Join(month, name), string.Empty, auto);
            return;
        }

        var reward = data.Reward;
        if (reward == null || !reward.IsReady) return;

        var monthKey = data.Month != null && !string.IsNullOrEmpty(data.Month.Key) ? data.Month.Key : string.Empty;
        var monthLabel = !string.IsNullOrEmpty(monthKey) ? ChallengeText.MonthName(monthKey) : string.Empty;
        var challenge = data.Challenge != null ? ChallengeText.Name(data.Challenge) : string.Empty;
        var note = reward.Premium || (data.Premium != null && data.Premium.Unlocked)
            ? L10n.Get("challenges.premium.active_bigger")
            : L10n.Get("challenges.premium.bigger");

        OpenReveal(null, Join(monthLabel, challenge), note, auto);
    }

    /// <param name="month">
    /// Null picks the current month. Non-null picks that month specifically - the
    /// carryover path.
    /// </param>
    void OpenReveal(string month, string kicker, string note, bool auto)
    {
        if (_reveal == null) return;

        _revealMonth = month;
        _revealAuto = auto;
        _revealOpen = true;
        _revealDone = false;

        _reduceMotion = GameSettings.ReduceMotion;
        Root?.EnableInClassList(ReduceMotionClass, _reduceMotion);

        // Steps or a fade left from an earlier reveal must not fire into this one.
        CancelSteps();
        _hideReveal?.Pause();
        _hideReveal = null;

        foreach (var card in _revealCards)
        {
            if (card == null) continue;
            card.RemoveFromClassList(TurnedClass);
            card.RemoveFromClassList(WonClass);
            card.RemoveFromClassList(OtherClass);
            card.RemoveFromClassList(SquashClass);
            card.RemoveFromClassList(ChosenClass);
            // Cards were set to ignore input by the last Reveal. They are made tappable again
            // here.
            card.pickingMode = PickingMode.Position;
        }

        if (_revealKicker != null) _revealKicker.text = kicker ?? string.Empty;
        if (_revealNote != null) _revealNote.text = note ?? string.Empty;
        ShowHint(L10n.Get("challenges.reveal.hint"), false);

        _reveal.RemoveFromClassList(RevealPickingClass);
        _reveal.RemoveFromClassList(RevealDoneClass);
        _reveal.RemoveFromClassList(RevealCollectClass);
        _reveal.RemoveFromClassList(RevealShownClass);
        _reveal.AddToClassList(RevealOpenClass);
        Root?.AddToClassList(RevealingClass);

        // The top bar is held still while the reveal is up.
        SuppressTopBar(true);

        // The transition needs a change after the first layout to animate from; that
        // change (RevealShown) is made once the panel is laid out, or after a short delay.
        _reveal.RegisterCallback<GeometryChangedEvent>(OnRevealLaidOut);
        // This timed fallback covers a panel whose geometry never changes, so RevealShown is still
        // added about 120 ms in. MarkRevealShown is harmless to run twice.
        _steps.Add(_reveal.schedule.Execute(MarkRevealShown).StartingIn(120));
    }

    void OnRevealLaidOut(GeometryChangedEvent evt)
    {
        _reveal?.UnregisterCallback<GeometryChangedEvent>(OnRevealLaidOut);
        // Deferred one tick so the class change comes after the layout the transition animates
        // from.
        _reveal?.schedule.Execute(MarkRevealShown);
    }

    void MarkRevealShown()
    {
        if (!_revealOpen || _reveal == null) return;
        _reveal.AddToClassList(RevealShownClass);
    }

    async void Pick(int index)
    {
        if (!_revealOpen || _picking || _revealDone) return;
        if (index < 0 || index >= _revealCards.Length) return;

        _picking = true;
        _reveal?.AddToClassList(RevealPickingClass);
        _revealCards[index]?.AddToClassList(ChosenClass);
        ShowHint(L10n.Get("challenges.reveal.opening"), false);

        // Capture the month now, so a reveal reopened during the await cannot change it.
        var month = _revealMonth;

        try
        {
            ApiResult<ChallengeRewardPickResponse> result;
            try
            {
                result = await MonthlyChallengeService.PickRewardAsync(index, month);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"ChallengesScreen: the pick threw ({e.Message}).");
                result = ApiResult<ChallengeRewardPickResponse>.Fail("exception",
                    L10n.Get("common.something_wrong"));
            }

            // The await can outlast the screen or the reveal. Touching the panel after Later,
            // OnHidden or a close would repaint a reveal that is no longer up.
            if (!Alive || !_revealOpen) return;

            if (result.Ok && result.Data != null)
            {
                var data = result.Data;
                Reveal(data.Picked, data.Faces, data.Coins, data.Premium);
                return;
            }

            // Claimed already for the current month: the reply to this same pick may have
            // been lost, so refresh once and show the claimed result if it is there.
            if (result.Failed("reward_claimed") && month == null)
            {
                await RefreshQuietly();
                if (!Alive || !_revealOpen) return;

                var rewardNow = MonthlyChallengeStatus.Current?.Reward;
                // The claimed result is replayed only when the server recorded which card was
                // picked. Otherwise this falls through and closes the reveal.
                if (rewardNow != null && rewardNow.IsClaimed && rewardNow.Picked.HasValue)
                {
                    Reveal(rewardNow.Picked.Value, rewardNow.Faces, ClaimedCoins(rewardNow), rewardNow.Premium);
                    return;
                }
            }

            if (result.Failed("reward_claimed") || result.Failed("reward_locked"))
            {
                // Already taken, or the month turned over. Send them back rather than
                // leaving a screen that can never reveal anything.
                CloseReveal(false);
                Say(result.Message);
                Refresh();
                return;
            }

            // Anything else: say so plainly and let them pick again.
            _revealCards[index]?.RemoveFromClassList(ChosenClass);
            ShowHint(string.IsNullOrEmpty(result.Message)
                ? L10n.Get("common.something_wrong")
                : result.Message, true);
            GameFeel.UiError();
        }
        finally
        {
            // This runs on every path, including the early returns after an await, so the buttons
            // and cards never stay locked after a pick.
            _picking = false;
            if (Alive) _reveal?.RemoveFromClassList(RevealPickingClass);
        }
    }

    /// <summary>
    /// The reveal itself. The pick is already answered before this runs.
    /// </summary>
    void Reveal(int picked, IList<int> faces, int coins, bool premium)
    {
        _revealDone = true;
        // A pick index from the server outside 0..2 is clamped, so the reveal always turns one of
        // the three cards.
        picked = Mathf.Clamp(picked, 0, _revealCards.Length - 1);

        _reveal?.AddToClassList(RevealDoneClass);

        // What the chest paid: the response's coins, or the chosen face when those are missing.
        var amount = coins > 0 ? coins
            : faces != null && picked < faces.Count ? faces[picked] : 0;

        for (var i = 0; i < _revealCards.Length; i++)
        {
            var card = _revealCards[i];
            if (card == null) continue;

            card.pickingMode = PickingMode.Ignore;
            card.RemoveFromClassList(ChosenClass);
            // -1 marks a face the response did not send. Such a card is not filled, and below it
            // only fades to the other look without a flip.
            var revealed = i == picked ? amount
                : faces != null && i < faces.Count ? faces[i] : -1;
            if (revealed >= 0) FillFace(_revealPiles[i], _revealAmounts[i], revealed, faces);
        }

        ShowHint(string.Empty, false);
        Flip(_revealCards[picked], 0, WonClass);

        Step(ResultAtMs, () =>
        {
            if (_revealResult != null)
            {
                _revealResult.text = L10n.Get("challenges.reveal.won", ChallengeText.Coins(amount));
                _revealResult.AddToClassList(ResultWonClass);
            }
            GameFeel.ChallengeReward();
        });

        // Picked card 0: card 1 flips at 900 ms and card 2 at 1060 ms. Each turns over 175 ms
        // later. Collect appears at 1450 ms, after the last turn at 1235 ms.
        var delay = OthersAtMs;
        for (var i = 0; i < _revealCards.Length; i++)
        {
            if (i == picked || _revealCards[i] == null) continue;

            if (faces != null && i < faces.Count)
            {
                Flip(_revealCards[i], delay, OtherClass);
            }
            else
            {
                var card = _revealCards[i];
                Step(delay, () => card.AddToClassList(OtherClass));
            }
            delay += OthersStaggerMs;
        }

        // A carryover month shows no premium note.
        var note = _revealMonth != null
            ? string.Empty
            : L10n.Get(premium ? "challenges.reveal.premium_reward" : "challenges.premium.upgrade");
        Step(CollectAtMs, () =>
        {
            if (_revealNote != null) _revealNote.text = note;
            _reveal?.AddToClassList(RevealCollectClass);
        });
    }

    void Flip(VisualElement card, int startMs, string landClass)
    {
        if (card == null) return;

        Step(startMs, () => card.AddToClassList(SquashClass));
        // The card squashes at startMs and turns over HalfFlipMs later. A flip started at 900
        // lands at 1075.
        Step(startMs + HalfFlipMs, () =>
        {
            card.RemoveFromClassList(SquashClass);
            card.AddToClassList(TurnedClass);
            if (!string.IsNullOrEmpty(landClass)) card.AddToClassList(landClass);
        });
    }

    void Step(int ms, Action action)
    {
        // With reduced motion, a zero delay or no panel, the action runs now, in order. The whole
        // reveal then lands in a single frame with no squash or stagger.
        if (ms <= 0 || _reduceMotion || _reveal == null)
        {
            action.Invoke();
            return;
        }

        _steps.Add(_reveal.schedule.Execute(() =>
        {
            // A step that fires after the reveal closed or the screen left does nothing.
            // CancelSteps pauses them too, but a step already queued could still arrive.
            if (!_revealOpen) return;
            action.Invoke();
        }).StartingIn(ms));
    }

    void CancelSteps()
    {
        foreach (var step in _steps) step?.Pause();
        _steps.Clear();
        _reveal?.UnregisterCallback<GeometryChangedEvent>(OnRevealLaidOut);
    }

    /// <param name="backToLobby">
    /// A reveal opened on the way back from a match should finish where the PLAY
    /// button left the player - on the lobby - rather than on the challenge.
    /// </param>
    void CloseReveal(bool backToLobby)
    {
        if (!_revealOpen) return;

        _revealOpen = false;
        CancelSteps();
        // RevealShown comes off first so the fade-out plays. The other classes stay until
        // HideRevealNow runs FadeMs later.
        _reveal?.RemoveFromClassList(RevealShownClass);
        Root?.RemoveFromClassList(RevealingClass);
        SuppressTopBar(false);

        _hideReveal?.Pause();
        _hideReveal = null;

        if (_reduceMotion || _reveal == null)
        {
            HideRevealNow();
        }
        else
        {
            _hideReveal = _reveal.schedule.Execute(HideRevealNow).StartingIn(FadeMs);
        }

        // The lobby is shown after the close has been set off, and Render still runs for this
        // screen behind it.
        if (backToLobby && Router != null)
        {
            var lobby = Router.ScreenByName(lobbyScreenName);
            if (lobby != null) Router.ShowTab(lobby);
        }

        Render();
    }

    void HideRevealNow()
    {
        _hideReveal = null;
        // If the reveal reopened during the fade, this late hide must not strip the classes of the
        // new reveal.
        if (_reveal == null || _revealOpen) return;

        _reveal.RemoveFromClassList(RevealOpenClass);
        _reveal.RemoveFromClassList(RevealShownClass);
        _reveal.RemoveFromClassList(RevealPickingClass);
        _reveal.RemoveFromClassList(RevealDoneClass);
        _reveal.RemoveFromClassList(RevealCollectClass);
    }

    void ShowHint(string text, bool error)
    {
        if (_revealResult == null) return;
        _revealResult.text = text ?? string.Empty;
        _revealResult.RemoveFromClassList(ResultWonClass);
        _revealResult.EnableInClassList(ResultErrorClass, error);
    }

    /// <summary>
    /// Holds the home screen's top bar still while the reveal is up, and releases it after.
    /// </summary>
    static void SuppressTopBar(bool on)
    {
        var home = HomeUI.Instance;
        if (home == null || home.TopBar == null) return;
        home.TopBar.SetSuppressed(on);
    }

    // ---- rendering ----

    void Pulse()
    {
        if (!Alive) return;

        var offering = _rewards != null && _rewards.ClassListContains(RewardsReadyClass);
        // While the reveal waits for a tap, the pulse runs even if the reward strip is not ready.
        if (_revealOpen && !_picking && !_revealDone) offering = true;

        // Toggling every PulseMs makes a 900 ms on, 900 ms off beat. Removing the class stops it
        // cleanly.
        if (offering)
            Root.ToggleInClassList(PulseClass);
        else
            Root.RemoveFromClassList(PulseClass);
    }

    void Render()
    {
        if (!Alive) return;

        var data = MonthlyChallengeStatus.Current;
        RenderHeader(data);
        RenderChallenge(data);
        RenderState(data);
        RenderReward(data);
        RenderDev(data);
    }

    void RenderHeader(ChallengesResponse data)
    {
        var month = data?.Month;
        var label = month != null && !string.IsNullOrEmpty(month.Key) ? ChallengeText.MonthName(month.Key) : string.Empty;
        var dev = data?.TimeTravel != null && data.TimeTravel.Dev;

        if (_month != null)
            _month.text = month == null
                ? L10n.Get("common.loading")
                : dev
                    ? DaysText(month.DaysLeft)
                    : Join(label, DaysText(month.DaysLeft));

        _testBadge?.EnableInClassList(HiddenClass, !dev);
        if (_testMonth != null) _testMonth.text = dev ? L10n.Get("challenges.test_month", label) : string.Empty;
    }

    void RenderChallenge(ChallengesResponse data)
    {
        var challenge = data?.Challenge;

        SwapClass(_hero, ref _plateClass, Variant(PlatePrefix, challenge?.Zone));
        SwapClass(_heroStill, ref _heroClass, Variant(HeroPrefix, challenge?.Key));

        if (_zone != null) _zone.text = challenge != null ? ChallengeText.Zone(challenge) : string.Empty;
        if (_name != null) _name.text = challenge != null ? ChallengeText.Name(challenge) : string.Empty;
        if (_objective != null) _objective.text = challenge != null ? ChallengeText.Objective(challenge) : string.Empty;
    }

    void RenderState(ChallengesResponse data)
    {
        var stage = StageOf(data);
        var reward = data?.Reward;

        string text;
        switch (stage)
        {
            case Stage.Loading:
                text = L10n.Get(_loadFailed ? "challenge.load_failed" : "common.loading");
                break;
            case Stage.Ready:
                text = L10n.Get("challenges.status.ready");
                break;
            case Stage.Carryover:
                var monthLabel = ChallengeText.MonthName(data.Carryover.Month);
                text = L10n.Get("challenges.status.carryover", monthLabel);
                break;
            case Stage.Claimed:
                // Claimed shows what was paid, worked out as in ClaimedCoins.
                text = L10n.Get("challenges.status.collected", ChallengeText.Coins(ClaimedCoins(reward)));
                break;
            case Stage.Done:
                text = L10n.Get("challenges.status.done");
                break;
            default:
                text = L10n.Get("challenges.status.not_done");
                break;
        }

        var offering = stage == Stage.Ready || stage == Stage.Carryover;
        if (_state != null) _state.text = text;
        _stateRow?.EnableInClassList(StateReadyClass, offering);
        _stateRow?.EnableInClassList(StateDoneClass, stage == Stage.Claimed || stage == Stage.Done);

        if (_primaryLabel != null)
            _primaryLabel.text = L10n.Get(offering ? "challenges.open_reward" : "common.play");
        _primary?.EnableInClassList(PrimaryRewardClass, offering);
    }

    void RenderReward(ChallengesResponse data)
    {
        var reward = data?.Reward;
        var claimed = reward != null && reward.IsClaimed;
        // A carryover is offered as a reward in its own right - the same chest, the same
        // pick, for a month the player never opened.
        var available = reward != null && reward.IsReady || (HasCarryover(data) && !claimed);

        _rewards?.EnableInClassList(RewardsReadyClass, available);
        _rewards?.EnableInClassList(RewardsClaimedClass, claimed);
        _rewards?.EnableInClassList(RewardsLockedClass, !available && !claimed);

        // Faces show only once claimed. Before that every card stays face down.
        var faces = claimed ? reward.Faces : null;
        var picked = claimed && reward.Picked.HasValue ? reward.Picked.Value : -1;

        for (var i = 0; i < _cards.Length; i++)
        {
            var card = _cards[i];
            if (card == null) continue;

            card.pickingMode = available ? PickingMode.Position : PickingMode.Ignore;

            var isPicked = i == picked;
            var value = isPicked ? ClaimedCoins(reward)
                : faces != null && i < faces.Count ? faces[i] : -1;
            // Only a positive value turns a card face up, so a zero face or the -1 "unknown" stays
            // face down.
            var known = value > 0;
            if (known) FillFace(_piles[i], _amounts[i], value, faces);

            card.EnableInClassList(TurnedClass, known);
            card.EnableInClassList(WonClass, isPicked);
            card.EnableInClassList(OtherClass, claimed && !isPicked);
        }

        if (_rewardCopy != null)
        {
            if (data == null)
                _rewardCopy.text = string.Empty;
            else if (claimed)
                _rewardCopy.text = reward.ToppedUp
                    ? L10n.Get("challenges.reward.claimed_upgraded", ChallengeText.Coins(ClaimedCoins(reward)))
                    : L10n.Get("challenges.reward.claimed", ChallengeText.Coins(ClaimedCoins(reward)));
            else if (reward != null && reward.IsReady)
                _rewardCopy.text = L10n.Get("challenges.reward.ready");
            else if (HasCarryover(data))
                _rewardCopy.text = L10n.Get("challenges.reward.carryover", ChallengeText.MonthName(data.Carryover.Month));
            else
                _rewardCopy.text = L10n.Get("challenges.reward.locked");
        }

        var active = data?.Premium != null && data.Premium.Unlocked;
        // The premium block waits for a first status.
        _premium?.EnableInClassList(HiddenClass, data == null);
        _premiumNote?.EnableInClassList(HiddenClass, active);
        _premiumButton?.EnableInClassList(HiddenClass, active);
        _premiumActive?.EnableInClassList(HiddenClass, !active);

        if (_premiumNote != null)
            _premiumNote.text = L10n.Get(claimed && !reward.Premium
                ? "challenges.premium.upgrade"
                : "challenges.premium.bigger");
    }

    void RenderDev(ChallengesResponse data)
    {
        // Whether the server reports time travel is remembered from the last response
        // that carried it; until then the panel stays hidden.
        if (data?.TimeTravel != null) _timeTravelSeen = data.TimeTravel.Enabled;

        _dev?.EnableInClassList(HiddenClass, !_timeTravelSeen);
        if (!_timeTravelSeen) return;

        var devMonth = MonthlyChallengeStatus.DevMonth;
        // The dev month wins, then the month in the response, then the server's real month.
        var showing = !string.IsNullOrEmpty(devMonth) ? devMonth
            : data?.Month != null && !string.IsNullOrEmpty(data.Month.Key) ? data.Month.Key
            : data?.TimeTravel?.RealMonth;

        if (_devMonth != null) _devMonth.text = string.IsNullOrEmpty(showing) ? string.Empty : ChallengeText.MonthName(showing);

        var idle = !_devBusy;
        var loaded = idle && data != null;
        // Prev and next stay usable after a failed load, so a month that will not load can be
        // stepped away from.
        _devPrev?.SetEnabled(loaded || (idle && _loadFailed));
        _devNext?.SetEnabled(loaded || (idle && _loadFailed));
        // Back to the real month only makes sense while a dev month is set.
        _devReal?.SetEnabled(idle && !string.IsNullOrEmpty(devMonth));
        _devSimulate?.SetEnabled(loaded);
        _devReset?.SetEnabled(loaded);
    }

    // ---- stages ----

    static Stage StageOf(ChallengesResponse data)
    {
        if (data == null) return Stage.Loading;
        // A carryover beats this month's reward. The older month is offered first, and OpenReward
        // makes the same choice.
        if (HasCarryover(data)) return Stage.Carryover;

        var reward = data.Reward;
        if (reward != null && reward.IsReady) return Stage.Ready;
        if (reward != null && reward.IsClaimed) return Stage.Claimed;
        if (data.Completion != null && data.Completion.IsVerified) return Stage.Done;
        return Stage.NotDone;
    }

    static bool HasCarryover(ChallengesResponse data)
    {
        var carryover = data?.Carryover;
        return carryover != null && !string.IsNullOrEmpty(carryover.Month);
    }

    /// <summary>
    /// What a claimed reward paid: the coins when the response carries them, otherwise
    /// the face of the picked card.
    /// </summary>
    static int ClaimedCoins(ChallengeRewardDto reward)
    {
        if (reward == null) return 0;
        // Coins win when present, even 0. The picked face is used only when coins are absent.
        if (reward.Coins.HasValue) return reward.Coins.Value;

        var faces = reward.Faces;
        var picked = reward.Picked.GetValueOrDefault(-1);
        // An unpicked reward, or a pick past the faces, pays 0.
        if (faces == null || picked < 0 || picked >= faces.Count) return 0;
        return faces[picked];
    }

    static void FillFace(VisualElement pile, Label amount, int value, IList<int> faces)
    {
        if (amount != null) amount.text = ChallengeText.Coins(value);
        if (pile == null) return;

        // Rank comes off the pool itself: how many of its faces sit below this one.
        var rank = 1;
        // Rank counts how many faces in the pool sit below this value. With faces [100, 250, 500],
        // 100 ranks 0 (silver), 250 ranks 1 (gold) and 500 ranks 2 (titan). With no faces, rank
        // stays 1, so the pile shows gold.
        if (faces != null && faces.Count > 0)
        {
            // Equal faces do not count against each other, so in [200, 200, 500] both 200s rank 0.
            rank = 0;
            foreach (var other in faces)
                if (other < value) rank++;
        }

        pile.EnableInClassList(PileSilverClass, rank <= 0);
        pile.EnableInClassList(PileGoldClass, rank == 1);
        pile.EnableInClassList(PileTitanClass, rank >= 2);
    }

    // ---- text + classes ----

    static string DaysText(int days)
    {
        // Zero or negative reads as the month being over, and 1 as the last day.
        if (days <= 0) return L10n.Get("challenges.month.over");
        if (days == 1) return L10n.Get("challenges.month.last_day");
        return L10n.Get("challenges.month.days_left", days.ToString(CultureInfo.InvariantCulture));
    }

    static string Join(string a, string b)
    {
        if (string.IsNullOrEmpty(a)) return b ?? string.Empty;
        if (string.IsNullOrEmpty(b)) return a;
        // "March" and "Frost Run" become "March · Frost Run". An empty side leaves just the other.
        return a + " · " + b;
    }

    static string Variant(string prefix, string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (var c in key)
        {
            // Only lower-case letters, digits and underscores make a class name. "ice_cave" gives
            // "mc__plate--ice_cave". "Ice" or "ice-cave" gives null, so the element falls back to
            // its unstyled look.
            if (c < 'a' || c > 'z')
                if (c < '0' || c > '9')
                    if (c != '_') return null;
        }
        return prefix + key;
    }

    static void SwapClass(VisualElement element, ref string current, string next)
    {
        // No change means no class churn, so a re-render does not restart transitions.
        if (element == null || current == next) return;
        if (!string.IsNullOrEmpty(current)) element.RemoveFromClassList(current);
        current = next;
        if (!string.IsNullOrEmpty(next)) element.AddToClassList(next);
    }

    void Say(string message)
    {
        if (_toastLabel == null) return;
        _toastLabel.text = message ?? string.Empty;
        _toast?.EnableInClassList(ToastOnClass, !string.IsNullOrEmpty(message));

        // A new message restarts the timer. An empty one hides the toast at once.
        _clearStatus?.Pause();
        if (string.IsNullOrEmpty(message)) return;

        _clearStatus = _toastLabel.schedule
            .Execute(() =>
            {
                _toastLabel.text = string.Empty;
                _toast?.RemoveFromClassList(ToastOnClass);
            })
            .StartingIn((long)(statusSeconds * 1000f));
    }

    enum Stage { Loading, NotDone, Ready, Carryover, Claimed, Done }
}
