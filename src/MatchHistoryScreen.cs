using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The match history screen: the player's recent matches, twenty at a time, the next page
/// loading as the list nears its end.
///
/// Each row is a match: the map's picture and name, the mode, the result, whatever stats the
/// server sent, what it earned, and when it ended. Practice matches are not saved, so the
/// Practice filter shows a sentence saying so instead of the list.
/// </summary>
public class MatchHistoryScreen : UITKScreen
{
    /// <summary>
    /// One map the rows can show: the scene, the name the screen uses for it, and the row class
    /// that draws its picture.
    /// </summary>
    [Serializable]
    public class MapArt
    {
        public string scene;
        [Tooltip("UI table entry that names the map.")]
        public string nameKey;
        [Tooltip("The row class that draws the map's picture, from MatchHistory.uss.")]
        public string thumbClass;
    }

    /// <summary>
    /// Every map a row can show. A scene not listed shows its own name and no picture.
    /// </summary>
    [Tooltip("Each map a match can load: its name and its picture on the row. A scene not listed shows its own name and no picture.")]
    [SerializeField] private MapArt[] maps =
    {
        new MapArt
        {
            scene = "Map_2",
            nameKey = "matchstart.map.construction_district",
            thumbClass = "mh-row__thumb--construction"
        }
    };

    [SerializeField] private VisualTreeAsset rowTemplate;

    [Tooltip("The scene a row shows when the server does not say. /me/matches does not send one yet, and every mode's pool is Map_2 (server/nakama/data/modules/config.lua).")]
    [SerializeField] private string assumedScene = "Map_2";

    // Between the parts of a row's stats, and of what it earned.
    const string Separator = "  ·  ";

    // How many matches the dev Simulate button adds per press.
    const int SimulateCount = 10;

    VisualElement _rows;
    ScrollView _scroll;
    VisualElement _scrollTrack;
    VisualElement _scrollThumb;
    VisualElement _filters;
    Label _note;
    VisualElement _dev;
    Button _devSimulate;
    Button _devClear;

    RecentMatchesResponse _lastPage;
    bool _loading;
    // Which load is current: a reload started while an older load is awaiting makes the older one
    // drop its result instead of appending it.
    int _loadToken;

    Filter _filter = Filter.All;

    enum Filter
    {
        All,
        Ranked,
        Practice
    }

    // The last status line, shown again when the Practice filter is left.
    string _status;

    protected override void OnBind(VisualElement root)
    {
        _rows = root.Q<VisualElement>("Rows");

        _scroll = root.Q<ScrollView>("List");
        _scrollTrack = root.Q<VisualElement>("ScrollTrack");
        _scrollThumb = root.Q<VisualElement>("ScrollThumb");
        _filters = root.Q<VisualElement>("Filters");
        _note = root.Q<Label>("Note");
        _dev = root.Q<VisualElement>("Dev");
        _devSimulate = root.Q<Button>("DevSimulate");
        _devClear = root.Q<Button>("DevClear");
        if (_scroll != null)
        {
            _scroll.verticalScroller.valueChanged += HandleScrolled;
            // The thumb depends on content, viewport and track sizes; any of them changing
            // relayouts it.
            _scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => PlaceThumb());
            _scroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => PlaceThumb());
        }
        // The track's own size decides the thumb's too.
        _scrollTrack?.RegisterCallback<GeometryChangedEvent>(_ => PlaceThumb());

        WireFilter(root, "FilterAll", Filter.All);
        WireFilter(root, "FilterRanked", Filter.Ranked);
        WireFilter(root, "FilterPractice", Filter.Practice);
        HighlightFilter();

        if (_devSimulate != null)
            _devSimulate.clicked += () => DevAsync(RecentMatchesService.SimulateAsync(SimulateCount));
        if (_devClear != null)
            _devClear.clicked += () => DevAsync(RecentMatchesService.ClearSimulatedAsync());
    }

    public override void OnShown()
    {
        ApplyFilter();
        LoadAsync(1);
    }

    private void WireFilter(VisualElement root, string elementName, Filter filter)
    {
        Button f = root.Q<Button>(elementName);
        if (f == null) return;

        f.clicked += () =>
        {
            // Reselecting the current filter does nothing, so it does not reset the scroll
            // position.
            if (_filter == filter) return;
            _filter = filter;
            HighlightFilter();
            ApplyFilter();
        };
    }

    private void HighlightFilter()
    {
        if (_filters == null) return;
        _filters.Query<Button>().ForEach(b =>
            b.EnableInClassList("is-selected", b.name == "Filter" + _filter));
    }

    private void ApplyFilter()
    {
        // Practice matches are not saved, so the list gives way to a sentence saying so.
        bool practice = _filter == Filter.Practice;
        // Under Practice the list is only hidden, not cleared; leaving Practice shows the same
        // rows again.
        _scroll?.EnableInClassList("is-hidden", practice);
        _scrollTrack?.EnableInClassList("is-hidden", practice);
        if (practice)
            ShowNote(L10n.Get("history.practice_unsaved"));
        else
            ShowNote(_status);

        if (!practice && _scroll != null)
            _scroll.scrollOffset = Vector2.zero;
    }

    void HandleScrolled(float value)
    {
        PlaceThumb();
        // _loading blocks a second fetch of the same page while one is in flight.
        if (_loading || _lastPage == null || !_lastPage.HasMore || _scroll == null)
            return;

        // Fetch the next page once the list is within 200px of its end.
        if (value >= _scroll.verticalScroller.highValue - 200f)
            LoadAsync(_lastPage.Page + 1);
    }

    /// <summary>
    /// The list's own scroll rail: the thumb's height is the visible share of the content, its
    /// place the scroll position. The rail hides when nothing overflows, and under Practice.
    /// </summary>
    void PlaceThumb()
    {
        if (_scroll == null || _scrollTrack == null || _scrollThumb == null)
            return;

        float viewport = _scroll.contentViewport.resolvedStyle.height;
        float content = _scroll.contentContainer.resolvedStyle.height;
        // Not laid out yet.
        if (float.IsNaN(viewport) || float.IsNaN(content))
            return;

        // The 1px margin keeps rounding in layout from showing a rail for content that just fits.
        bool overflows = content > viewport + 1f;
        _scrollTrack.EnableInClassList("is-hidden", !overflows || _filter == Filter.Practice);

        float trackHeight = _scrollTrack.resolvedStyle.height;
        if (!overflows || float.IsNaN(trackHeight) || trackHeight <= 0f)
            return;

        // Minimum 80px keeps the thumb grabbable; with a 400px track showing 500 of 5000px of
        // content the share would be 40, so it is drawn at 80.
        float thumbHeight = Mathf.Max(80f, trackHeight * viewport / content);
        float range = _scroll.verticalScroller.highValue;
        // With no scroll range the thumb stays at the top rather than dividing by zero.
        float fraction = range > 0f ? Mathf.Clamp01(_scroll.scrollOffset.y / range) : 0f;

        _scrollThumb.style.height = thumbHeight;
        _scrollThumb.style.top = (trackHeight - thumbHeight) * fraction;
    }

    /// <summary>
    /// Loads one page of matches and appends its rows. Page 1 starts the list over, and a newer
    /// page-1 load makes any load still in flight drop its result.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync(int page)
    {
        // Only page 1 starts a new token; later pages share the current one, so a reload
        // invalidates them too.
        int token = page == 1 ? ++_loadToken : _loadToken;
        _loading = true;

        if (page == 1)
        {
            _lastPage = null;
            _rows?.Clear();
            if (_scroll != null)
                _scroll.scrollOffset = Vector2.zero;

            SetStatus(L10n.Get("profile.loading_matches"));

            // The screen can be reached before anything has configured the API.
            if (!LaravelApi.IsConfigured)
                AuthFlow.ConfigureApi();
        }

        ApiResult<RecentMatchesResponse> result = await RecentMatchesService.FetchAsync(page, RecentMatchesService.HistoryPageSize);

        // The screen may be destroyed or hidden, or a newer reload may have started, while
        // awaiting; any of these drops the result. _loading stays set in that case until the newer
        // load finishes.
        if (this == null || !IsShown || token != _loadToken)
            return;
        _loading = false;

        if (!result.Ok)
        {
            if (page == 1)
                SetStatus(result.Message);
            return;
        }

        _lastPage = result.Data;
        _dev?.EnableInClassList("is-hidden", !result.Data.Dev);
        _scroll?.EnableInClassList("mh-list--dev", result.Data.Dev);

        foreach (RecentMatchDto match in result.Data.Matches)
            AddRow(match);

        if (page == 1)
        {
            SetStatus(result.Data.Matches.Count == 0
                ? L10n.Get("profile.no_matches")
                : string.Empty);
        }
    }

    async System.Threading.Tasks.Task DevAsync(System.Threading.Tasks.Task<ApiResult<SimulatedMatchesResponse>> call)
    {
        _devSimulate?.SetEnabled(false);
        _devClear?.SetEnabled(false);

        ApiResult<SimulatedMatchesResponse> result = await call;
        // Buttons are re-enabled even when the screen is hidden, so they are usable when it is
        // shown again.
        if (this == null) return;  // The scene went while the request was in flight.

        _devSimulate?.SetEnabled(true);
        _devClear?.SetEnabled(true);

        if (!IsShown) return;

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        // Reloaded from page 1 so the list reflects the added or cleared matches.
        await LoadAsync(1);
    }

    private void AddRow(RecentMatchDto match)
    {
        if (_rows == null || rowTemplate == null)
            return;

        VisualElement row = rowTemplate.CloneTree().Q<VisualElement>("Row");
        if (row == null)
            return;

        row.EnableInClassList("mh-row--won", match.Won);
        row.EnableInClassList("mh-row--mvp", match.Mvp.GetValueOrDefault());

        // An empty scene falls back to assumedScene before the map lookup, so rows still get a
        // name.
        string scene = string.IsNullOrEmpty(match.Scene) ? assumedScene : match.Scene;
        MapArt map = MapFor(scene);
        if (map != null && !string.IsNullOrEmpty(map.thumbClass))
            row.Q<VisualElement>("Thumb")?.AddToClassList(map.thumbClass);

        Set(row, "Mode", GameModeExtensions.DisplayName(GameModeExtensions.FromModeKey(match.Mode)));
        Set(row, "Map", map != null && !string.IsNullOrEmpty(map.nameKey)
            ? L10n.Get(map.nameKey)
            : scene.Replace('_', ' ').ToUpperInvariant());
        Set(row, "Result", L10n.Get(match.Won ? "history.victory" : "history.defeat"));

        string stats = Stats(match);
        // The class lets the row's layout close up when no stat was sent.
        row.EnableInClassList("mh-row--no-stats", string.IsNullOrEmpty(stats));
        Set(row, "Stats", stats);

        Set(row, "Earned", Earned(match));
        Label earned = row.Q<Label>("Earned");
        if (earned != null)
            earned.languageDirection = LanguageDirection.LTR;

        Set(row, "When", When(match.FinishedAt));
        _rows.Add(row);
    }

    private MapArt MapFor(string scene)
    {
        foreach (MapArt map in maps)
        {
            if (map != null && map.scene == scene)
                return map;
        }
        return null;
    }

    // Only the stats the server sent, in one line.
    private static string Stats(RecentMatchDto match)
    {
        var line = new StringBuilder();
        void Add(string part)
        {
            if (line.Length > 0)
                line.Append(Separator);
            line.Append(part);
        }

        if (match.Altitude.HasValue)
            Add(L10n.Get("history.stat.altitude", new object[] { match.Altitude.Value.ToString("N0") }));
        if (match.Falls.HasValue)
            Add(L10n.Get("history.stat.falls", new object[] { match.Falls.Value }));
        if (match.Coins.HasValue)
            Add(L10n.Get("history.stat.coins", new object[] { match.Coins.Value.ToString("N0") }));

        return line.ToString();
    }

    // The ranking points always, the XP before them only when some was gained.
    private static string Earned(RecentMatchDto match)
    {
        string points = L10n.Get("history.rp_delta",
            new object[] { (match.PointsDelta >= 0 ? "+" : "") + match.PointsDelta });
        if (match.XpDelta <= 0)
            return points;

        return L10n.Get("history.xp_delta", new object[] { "+" + match.XpDelta }) + Separator + points;
    }

    private static void Set(VisualElement row, string elementName, string text)
    {
        Label label = row.Q<Label>(elementName);
        if (label != null)
            label.text = text ?? string.Empty;
    }

    private static string When(DateTime? finishedAt)
    {
        if (!finishedAt.HasValue)
            return string.Empty;

        DateTime local = finishedAt.Value.ToLocalTime();
        // Both sides are local time, so the difference is in real elapsed time for a UTC finish.
        TimeSpan ago = DateTime.Now - local;
        if (ago.TotalMinutes < 1d)
            return L10n.Get("history.when.just_now");
        if (ago.TotalHours < 1d)
            return L10n.Get("history.when.minutes", new object[] { (int)ago.TotalMinutes });
        if (ago.TotalDays < 1d)
            return L10n.Get("history.when.hours", new object[] { (int)ago.TotalHours });
        if (ago.TotalDays < 7d)
            return L10n.Get("history.when.days", new object[] { (int)ago.TotalDays });

        // Older than a week shows a date instead of a relative count.
        return local.ToString("d MMM yyyy");
    }

    // Remembered for when Practice is left; shown now unless Practice holds the note.
    private void SetStatus(string message)
    {
        _status = message;
        if (_filter != Filter.Practice)
            ShowNote(message);
    }

    private void ShowNote(string message)
    {
        if (_note == null)
            return;

        _note.text = message ?? string.Empty;
        // An empty or null message hides the note rather than showing a blank box.
        _note.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
