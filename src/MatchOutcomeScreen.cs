using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The outcome card shown when a match ends: victory or defeat, stars, coins, runner cards and level progress.</summary>
public class MatchOutcomeScreen : UITKScreen
{
    /// <summary>UI-table key of the map's name as the subtitle shows it, after VICTORY or DEFEAT.</summary>
    [Tooltip("UI-table key of the map's name as the subtitle shows it, after VICTORY or DEFEAT.")]
    [SerializeField] private string mapNameKey = "results.map.construction_district";

    private const int RefreshMilliseconds = 200;
    private const string HiddenClass = "is-hidden";
    private const string LitStarClass = "outcome-star--lit";
    private const string DimInk = "#8C8C99";

    private readonly MatchEndButtons _buttons = new MatchEndButtons();

    private Label _outcomeWord;
    private Label _mapName;
    private VisualElement _stars;
    private VisualElement[] _star;
    private Label _starsCount;
    private VisualElement _cardYou;
    private VisualElement _cardMate;
    private Label _coinsReward;
    private VisualElement _tierRail;
    private VisualElement _tierFill;
    private Label _tierLabel;
    private IVisualElementScheduledItem _refresh;

    protected override void OnBind(VisualElement root)
    {
        _outcomeWord = root.Q<Label>("OutcomeWord");
        _mapName = root.Q<Label>("MapName");
        _stars = root.Q("Stars");
        _star = new[] { root.Q("Star0"), root.Q("Star1"), root.Q("Star2") };
        _starsCount = root.Q<Label>("StarsCount");
        _cardYou = root.Q("CardYou");
        _cardMate = root.Q("CardMate");
        _coinsReward = root.Q<Label>("CoinsReward");
        _tierRail = root.Q("TierRail");
        _tierFill = root.Q("TierFill");
        _tierLabel = root.Q<Label>("TierLabel");

        _buttons.Bind(root);
        root.RegisterCallback<PointerUpEvent>(OnTap);

        // The buttons are ticked on a fixed schedule while the screen is up; it is paused here and
        // resumed only in OnShown.
        _refresh = root.schedule.Execute(_buttons.Tick).Every(RefreshMilliseconds);
        _refresh.Pause();
    }

    public override void OnShown()
    {
        Render();
        _buttons.Tick();
        _refresh?.Resume();
        // Paired with the unsubscribe in OnHidden, so a hidden screen never redraws the tier and a
        // re-shown one is not subscribed twice.
        ProfileService.Updated += OnProfileUpdated;
    }

    public override void OnHidden()
    {
        _refresh?.Pause();
        ProfileService.Updated -= OnProfileUpdated;
    }

    private void OnProfileUpdated(UserDto _) => RenderTier();

    /// <summary>A tap on the card itself opens Results; taps that land on the buttons below it keep their own job.</summary>
    private static void OnTap(PointerUpEvent evt)
    {
        var tapped = evt.target as VisualElement;
        // Checks the target and its ancestors, since a press can land on a label inside a button.
        if (tapped is Button || tapped?.GetFirstAncestorOfType<Button>() != null)
            return;

        MatchUI.Instance?.ShowResults();
    }

    // ---- Render ---------------------------------------------------------

    private void Render()
    {
        if (_outcomeWord != null)
            _outcomeWord.text = L10n.Get(MatchResult.Won ? "results.victory" : "results.defeat");

        if (_mapName != null)
            _mapName.text = " · " + L10n.Get(mapNameKey);

        if (_coinsReward != null)
            _coinsReward.text = $"+{MatchResult.CoinsEarned:N0}";

        RenderStars();
        RenderCard(_cardYou, MatchResult.Local);
        RenderCard(_cardMate, MatchResult.BestTeammate);
        RenderTier();
    }

    /// <summary>One star per objective, lit when it is done; stars beyond the objective count are hidden.</summary>
    private void RenderStars()
    {
        // At most three stars are drawn, however many objectives the map sets.
        var total = Mathf.Min(MatchObjectives.Count, _star.Length);
        // With no objectives the whole star row is hidden, not just each star.
        _stars?.EnableInClassList(HiddenClass, total == 0);

        var kept = 0;
        for (var index = 0; index < _star.Length; index++)
        {
            if (_star[index] == null)
                continue;

            _star[index].EnableInClassList(HiddenClass, index >= total);

            // Lit from the objective state live at render time, not from
            // MatchResult.ObjectivesDone.
            var done = index < total && MatchObjectives.StateOf(index) == MatchObjectiveState.Done;
            _star[index].EnableInClassList(LitStarClass, done);

            if (done)
                kept++;
        }

        if (_starsCount != null)
            _starsCount.text = $"{kept}/{total}";
    }

    /// <summary>
    /// One runner card, hidden when there is no runner for it.
    /// MVP is drawn from the same flag the table reads, so the two never disagree.
    /// </summary>
    private static void RenderCard(VisualElement card, MatchResultRow row)
    {
        if (card == null)
            return;

        // Hidden before the null return, so a card left from an earlier render does not keep stale
        // text.
        card.EnableInClassList(HiddenClass, row == null);
        if (row == null)
            return;

        SetText(card, "Name", row.Name);
        SetText(card, "Altitude", Altitude(row));
        SetText(card, "Falls", row.Falls.HasValue ? row.Falls.Value.ToString() : "-");
        SetText(card, "Coins", Coins(row));

        card.Q("Mvp")?.EnableInClassList(HiddenClass, !row.Mvp);
    }

    /// <summary>The level progression bar, filled by the profile's XP towards the next level; hidden without a profile.</summary>
    private void RenderTier()
    {
        var progression = ProfileService.Last?.Progression;
        _tierRail?.EnableInClassList(HiddenClass, progression == null);
        if (progression == null)
            return;

        if (_tierLabel != null)
            _tierLabel.text = L10n.Get("results.tier_next", progression.Level, progression.Level + 1);

        // No next-level XP, or a value of zero or below, draws the bar full; this also avoids
        // dividing by zero. At 300 of 1200 XP the fill is 25%.
        var fraction = progression.NextLevelXp is > 0
            ? Mathf.Clamp01(progression.Xp / (float)progression.NextLevelXp.Value)
            : 1f;

        if (_tierFill != null)
            _tierFill.style.height = Length.Percent(fraction * 100f);
    }

    /// <summary>"42m", or a dash while the runner has no altitude</summary>
    public static string Altitude(MatchResultRow row) =>
        row.AltitudeMetres.HasValue
            ? L10n.Get("results.altitude_metres", Mathf.RoundToInt(row.AltitudeMetres.Value).ToString("N0"))
            : "-";

    /// <summary>"6/10" - coins kept against the coins on the route - or a dash when there is no count</summary>
    public static string Coins(MatchResultRow row) =>
        row.Coins.HasValue
            ? $"{row.Coins.Value}<color={DimInk}>/{row.CoinsOnRoute.GetValueOrDefault()}</color>"
            : "-";

    private static void SetText(VisualElement parent, string name, string text)
    {
        var label = parent.Q<Label>(name);
        if (label != null)
            label.text = text;
    }
}
