using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The results table shown after a match: a banner up top and one row per runner underneath,
/// with a strip heading each team in team modes.
/// Everything it shows comes from <see cref="MatchResult"/>.
/// </summary>
public class MatchResultsScreen : UITKScreen
{
    private const int RefreshMilliseconds = 200;

    private readonly MatchEndButtons _buttons = new MatchEndButtons();

    private VisualElement _banner;
    private Label _bannerWord;
    private Label _bannerTeam;
    private VisualElement _rows;
    private IVisualElementScheduledItem _refresh;

    protected override void OnBind(VisualElement root)
    {
        _banner = root.Q("Banner");
        _bannerWord = root.Q<Label>("BannerWord");
        _bannerTeam = root.Q<Label>("BannerTeam");
        _rows = root.Q("Rows");
        _buttons.Bind(root);

        _refresh = root.schedule.Execute(_buttons.Tick).Every(RefreshMilliseconds);
        _refresh.Pause();
    }

    public override void OnShown()
    {
        Render();
        _buttons.Tick();
        _refresh?.Resume();
    }

    public override void OnHidden() => _refresh?.Pause();

    // ---- Render ---------------------------------------------------------

    private void Render()
    {
        var won = MatchResult.Won;
        var byTeam = MatchResult.Mode.HasTeammates();

        _banner?.EnableInClassList("results__banner--lost", !won);

        if (_bannerWord != null)
            _bannerWord.text = L10n.Get(won ? "results.victory" : "results.defeat");

        if (_bannerTeam != null)
        {
            var local = MatchResult.Local;
            _bannerTeam.text = byTeam && local != null ? $" · {MatchResult.TeamName(local.Team)}" : string.Empty;
        }

        if (_rows == null)
            return;

        // Rows are built fresh each time the screen is shown, so old rows and their click handlers
        // go away.
        _rows.Clear();

        //  Rows arrive team by team already - the strip goes in wherever the team changes
        var inTeam = int.MinValue;
        foreach (var row in MatchResult.Rows)
        {
            // One strip per run of rows with the same team; this relies on Rank keeping each
            // team's rows together.
            if (byTeam && row.Team != inTeam)
            {
                inTeam = row.Team;
                _rows.Add(TeamBar(inTeam));
            }

            _rows.Add(Row(row));
        }
    }

    /// <summary>The strip that heads a team's rows, with the team's name.</summary>
    private static VisualElement TeamBar(int team)
    {
        var bar = new VisualElement();
        bar.AddToClassList("results-team");
        bar.AddToClassList(TeamClass("results-team", team));

        var name = new Label(MatchResult.TeamName(team));
        name.AddToClassList("results-team__name");
        bar.Add(name);

        return bar;
    }

    /// <summary>
    /// One runner's row: rank, name, altitude, falls and coins, marked when it is the local runner's.
    /// MVP comes off the same flag the outcome card uses, so the two never disagree.
    /// </summary>
    private static VisualElement Row(MatchResultRow row)
    {
        var card = new VisualElement();
        card.AddToClassList("results-row");
        card.AddToClassList(TeamClass("results-row", row.Team));
        if (row.IsLocal)
            card.AddToClassList("results-row--you");

        Add(card, "results-row__glow");
        Add(card, "results-row__plate");

        AddLabel(card, "results-row__rank", row.Rank.ToString());
        Add(card, "results-row__avatar");
        // The local name is passed through a localised suffix key rather than shown as it is.
        AddLabel(card, "results-row__name", row.IsLocal ? L10n.Get("results.you_suffix", row.Name) : row.Name);

        AddLabel(card, "results-row__cell results-row__cell--altitude", MatchOutcomeScreen.Altitude(row));
        AddLabel(card, "results-row__cell results-row__cell--falls", row.Falls.HasValue ? row.Falls.Value.ToString() : "-");
        AddLabel(card, "results-row__cell results-row__cell--coins", MatchOutcomeScreen.Coins(row));
        // The XP column always shows a dash.
        AddLabel(card, "results-row__cell results-row__cell--xp", "-");

        if (row.Mvp)
            Add(card, "results-row__mvp");

        //  A runner with an account, not the local row - taps open the report form
        if (!row.IsLocal && !string.IsNullOrEmpty(row.UserId))
        {
            // Set explicitly so the row card takes the tap, while its layers below are set to
            // ignore pointer events.
            card.pickingMode = PickingMode.Position;
            card.AddToClassList("results-row--tappable");
            // The row is captured by the lambda, so the report opens for this runner's id and
            // name.
            card.RegisterCallback<ClickEvent>(_ => MatchUI.Instance?.ShowReport(row.UserId, row.Name, null));
        }

        return card;
    }

    /// <summary>The full block name a row of this team paints under - team 1 gets "team1", every other team "team0".</summary>
    private static string TeamClass(string block, int team) => $"{block}--team{(team == 1 ? 1 : 0)}";

    /// <summary>A decorative layer with these classes that takes no pointer events.</summary>
    private static void Add(VisualElement parent, string classes)
    {
        var layer = new VisualElement { pickingMode = PickingMode.Ignore };
        // Space-separated class lists, so "a b" adds two classes; a double space would add an
        // empty name.
        foreach (var name in classes.Split(' '))
            layer.AddToClassList(name);
        parent.Add(layer);
    }

    private static void AddLabel(VisualElement parent, string classes, string text)
    {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        foreach (var name in classes.Split(' '))
            label.AddToClassList(name);
        parent.Add(label);
    }
}
