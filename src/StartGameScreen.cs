/*
 * Drives the home screen's profile card, monthly-challenge card and the Play, Solo and Customize
 * buttons. OnShown subscribes to profile and challenge updates, draws both from cached data, then
 * starts a challenge refresh whose Updated event redraws the card. Show keeps the last non-null
 * profile, so a call with null redraws from that cache. Play writes GlobalScript.CurrentGameMode
 * before routing to the queue screen, which reads it when shown; Solo sets the mode to Solo and
 * loads a scene instead.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The home screen's two entry points: start an online match, or open a solo
/// stage to play on your own.
/// </summary>
public class StartGameScreen : UITKScreen
{
    private const string HiddenClass = "is-hidden";
    private const string ChallengeReadyClass = "home-chal--ready";
    private const string ChallengeDoneClass = "home-chal--done";

    [Tooltip("Scene a practice run loads. Solo play never touches the matchmaker.")]
    [SerializeField] private string soloSceneName = "Map_2";

    [Tooltip("Screen the Avatar row opens: the customizer, over the menu's own stage.")]
    [SerializeField] private string customizeScreen = "Customize";

    [Tooltip("Scene holding the avatar customiser, loaded only when the menu has no customizer screen.")]
    [SerializeField] private string avatarSceneName = "AvatarCustomization";

    [Tooltip("The mode Play queues for.")]
    [SerializeField] private GameMode onlineMode = GameMode.FreeForAll;

    [Tooltip("Screen Play opens. It reads GlobalScript.CurrentGameMode when shown.")]
    [SerializeField] private string queueScreen = "Searching";

    private Label _level;
    private Label _rank;
    private Label _nextRank;
    private Label _earned;
    private Label _toPromote;
    private VisualElement _cardXp;
    private VisualElement _rankFill;
    private NavButton _challengeCard;
    private Label _challengeName;
    private Label _challengeZone;
    private Label _challengeState;
    /// <summary>
    /// Last profile received; Show(null) draws from it, and until one arrives the card shows level
    /// 1 with no progress.
    /// </summary>
    private UserDto _user;

    protected override void OnBind(VisualElement root)
    {
        _level = root.Q<Label>("Level");
        _rank = root.Q<Label>("Rank");
        _nextRank = root.Q<Label>("NextRank");
        _earned = root.Q<Label>("Earned");
        _toPromote = root.Q<Label>("ToPromote");
        _cardXp = root.Q<VisualElement>("CardXpFill");
        _rankFill = root.Q<VisualElement>("RankFill");
        _challengeCard = root.Q<NavButton>("ChallengeCard");
        _challengeName = root.Q<Label>("ChallengeName");
        _challengeZone = root.Q<Label>("ChallengeZone");
        _challengeState = root.Q<Label>("ChallengeState");
        // Registered for the trickle-down phase, so a press anywhere inside the card, children
        // included, arms the reveal before handlers further down run.
        _challengeCard?.RegisterCallback<PointerDownEvent>(ArmRewardReveal, TrickleDown.TrickleDown);
        // Showing or hiding the card changes its layout, and this handler then reapplies the safe
        // area to the root.
        _challengeCard?.RegisterCallback<GeometryChangedEvent>(_ =>
            UITKSafeArea.Apply(root, root.Q<VisualElement>("SafeArea")), TrickleDown.NoTrickleDown);

        Button startButton = root.Q<Button>("Play");
        if (startButton != null)
        {
            startButton.clicked += OnPlayClicked;
        }

        Button soloButton = root.Q<Button>("SoloPractice");
        if (soloButton != null)
        {
            soloButton.clicked += StartSoloPractice;
        }

        Button customizeButton = root.Q<Button>("Customize");
        if (customizeButton != null)
        {
            customizeButton.clicked += OpenCustomizer;
        }
    }

    /// <summary>The Avatar row's use: the customiser's own screen if this menu has
    /// one, its scene otherwise.</summary>
    private void OpenCustomizer()
    {
        // With no router, screen stays null and the customizer scene loads instead.
        UITKScreen screen = Router?.ScreenByName(customizeScreen);
        if (screen != null)
        {
            Router.ChangeScreen(screen, true);
            return;
        }
        LoadingOverlay.Instance?.LoadScene(avatarSceneName, LoadingOverlay.Reason.Avatar);
    }

    public override void OnShown()
    {
        ProfileService.Updated += Show;
        MonthlyChallengeStatus.Updated += ShowChallenge;
        // Draws at once from the cached profile, before any update arrives.
        Show(null);
        ShowChallenge();
        // Not awaited; the result comes back through Updated, which calls ShowChallenge.
        MonthlyChallengeStatus.RefreshAsync();
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= Show;
        MonthlyChallengeStatus.Updated -= ShowChallenge;
    }

    private static void ArmRewardReveal(PointerDownEvent evt)
    {
        if (MonthlyChallengeStatus.RewardReady)
        {
            ChallengesScreen.RequestRewardReveal(false);
        }
    }

    private void ShowChallenge()
    {
        // Skips drawing while the card is missing or not attached to a panel.
        if (_challengeCard == null || _challengeCard.panel == null)
        {
            return;
        }
        ChallengesResponse response = MonthlyChallengeStatus.Current;
        ChallengeDto challenge = response?.Challenge;
        // The card hides when there is no response or no challenge.
        _challengeCard.EnableInClassList(HiddenClass, challenge == null);
        if (challenge == null)
        {
            return;
        }
        if (_challengeName != null)
        {
            _challengeName.text = ChallengeText.Name(challenge);
        }
        if (_challengeZone != null)
        {
            _challengeZone.text = ChallengeText.Zone(challenge);
        }
        bool ready = MonthlyChallengeStatus.RewardReady;
        ChallengeRewardDto reward = response.Reward;
        bool collected = reward != null && reward.IsClaimed && reward.Coins.HasValue;
        // A ready reward overrides everything, so done is false and the ready text shows. When not
        // ready, a claimed reward with 300 coins shows the collected text with 300 and adds the
        // done class; a completion this month without a collected reward shows the done text.
        bool done = !ready && (collected || MonthlyChallengeStatus.CompletedThisMonth);
        if (_challengeState != null)
        {
            _challengeState.text = ready
                ? L10n.Get("home.challenge.state.ready")
                : collected
                    ? L10n.Get("home.challenge.state.collected", ChallengeText.Coins(reward.Coins.Value))
                    : done
                        ? L10n.Get("home.challenge.state.done")
                        : L10n.Get("home.challenge.state.not_done");
        }
        _challengeCard.EnableInClassList(ChallengeReadyClass, ready);
        _challengeCard.EnableInClassList(ChallengeDoneClass, done);
    }

    private void Show(UserDto user)
    {
        if (user != null)
        {
            _user = user;
        }

        ProgressionDto progression = _user?.Progression;
        // With no progression, the level falls back to 1.
        int level = progression?.Level ?? 1;
        if (_level != null)
        {
            _level.text = level.ToString();
        }

        // A tier such as "gold" shows as "GOLD"; a missing or empty tier shows the unranked text.
        string tier = progression != null && !string.IsNullOrEmpty(progression.Tier)
            ? progression.Tier.ToUpperInvariant()
            : L10n.Get("home.card.unranked");
        if (_rank != null)
        {
            _rank.text = L10n.Get("home.card.rank", tier);
        }

        if (_nextRank != null)
        {
            // Only for ranked players: level 7 shows the next-rank text with 8.
            _nextRank.text = progression != null && progression.Ranked
                ? L10n.Get("home.rank.next", level + 1)
                : string.Empty;
        }

        long xp = progression?.Xp ?? 0;
        long? cap = progression?.NextLevelXp;
        float progress;
        string toPromote;
        // There are four cases: no progression gives an empty bar and empty text; unranked gives
        // an empty bar and a prompt to play; no next cap gives a full bar and the max-level text;
        // otherwise the bar shows progress toward the cap.
        if (progression == null)
        {
            progress = 0f;
            toPromote = string.Empty;
        }
        else if (!progression.Ranked)
        {
            progress = 0f;
            toPromote = L10n.Get("home.rank.play_to_rank");
        }
        else if (!cap.HasValue)
        {
            progress = 1f;
            toPromote = L10n.Get("home.rank.max_level");
        }
        else
        {
            // For xp 450 and cap 600, progress is 0.75 and 150 remains. For xp 700, progress
            // clamps to 1 and the remainder clamps to 0. A cap of 0 gives an empty bar.
            progress = cap.Value > 0 ? Mathf.Clamp01(xp / (float)cap.Value) : 0f;
            toPromote = L10n.Get("home.rank.to_promote",
                Math.Max(0L, cap.Value - xp).ToString("N0"));
        }

        SetFill(_cardXp, progress);
        SetFill(_rankFill, progress);
        if (_earned != null)
        {
            _earned.text = progression != null
                ? L10n.Get("home.rank.xp_earned", xp.ToString("N0"))
                : L10n.Get("home.rank.no_progress");
        }
        if (_toPromote != null)
        {
            _toPromote.text = toPromote;
        }
    }

    private static void SetFill(VisualElement fill, float progress)
    {
        if (fill != null)
        {
            fill.style.width = Length.Percent(progress * 100f);
        }
    }

    private void OnPlayClicked()
    {
        // Only Play checks Router.CanClick; StartOnlineMatch skips that check when called
        // directly.
        if (Router == null || !Router.CanClick)
        {
            return;
        }
        StartOnlineMatch();
    }

    /// <summary>Sets the online mode and opens the queue screen.</summary>
    public void StartOnlineMatch()
    {
        if (Router == null)
        {
            return;
        }
        // When no screen has that name, a warning is logged and the game mode is left unchanged.
        UITKScreen queue = Router.ScreenByName(queueScreen);
        if (queue == null)
        {
            Debug.LogWarning($"{nameof(StartGameScreen)}: no screen called '{queueScreen}', so Play has nowhere to go.", this);
            return;
        }
        // Set before the screen change because the queue screen reads the mode when it is shown.
        GlobalScript.CurrentGameMode = onlineMode;
        Router.ChangeScreen(queue, true);
    }

    /// <summary>
    /// Loads the practice stage with the mode set to Solo, without matchmaking.
    /// </summary>
    private void StartSoloPractice()
    {
        // The mode is set even when no loading overlay instance exists, in which case no scene
        // loads.
        GlobalScript.CurrentGameMode = GameMode.Solo;
        LoadingOverlay.Instance?.LoadScene(soloSceneName, LoadingOverlay.Reason.Solo);
    }
}
