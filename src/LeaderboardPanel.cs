using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The full leaderboard screen. Three scope toggles - Global, Region, Friends -
/// each driving <see cref="LeaderboardService.FetchAsync"/>, with paging and a
/// pinned "your position" strip at the bottom.
///
/// <para>
/// Rows are spawned from <c>rowPrefab</c> rather than authored in the scene, so
/// the list can be however long the server returns.
/// </para>
///
/// <para>
/// Scope tabs and which elements exist in the UI are whatever the scene wires up.
/// This script only needs the three toggles and a content parent.
/// </para>
/// </summary>
public class LeaderboardPanel : MonoBehaviour
{
    [Header("Scope toggles")]
    [Tooltip("Order is the contract: 0 Global, 1 Region, 2 Friends. Any may be left empty.")]
    [SerializeField] private Toggle[] scopeToggles = new Toggle[3];

    [Header("Rows")]
    [Tooltip("Prefab with a LeaderboardItem on it. One is spawned per entry.")]
    [SerializeField] private LeaderboardItem rowPrefab;
    [Tooltip("Parent for spawned rows - normally the ScrollRect's Content.")]
    [SerializeField] private RectTransform content;
    [Tooltip("Optional. Scrolled back to the top after a scope change.")]
    [SerializeField] private ScrollRect scrollRect;

    [Header("Window")]
    [Tooltip("season | today | week | month | all. Only 'season' carries points and tiers. Exposed as a field so a future window selector needs no code change; the Friends board always serves season regardless of this.")]
    [SerializeField] private string window = "season";

    [Header("Optional UI")]
    [Tooltip("Bound from the response's 'me'. Hides itself on Friends - see MyRankBar.")]
    [SerializeField] private MyRankBar myRankBar;
    [Tooltip("Shows why a board is empty, or the error when a fetch failed.")]
    [SerializeField] private TMP_Text statusText;
    [Tooltip("Shown while a request is in flight.")]
    [SerializeField] private GameObject loadingIndicator;
    [Tooltip("Shown when the board came back with no entries and no error.")]
    [SerializeField] private GameObject emptyState;
    [Tooltip("Appends the next page. Hidden when the server says there is no more.")]
    [SerializeField] private Button loadMoreButton;

    private readonly List<LeaderboardItem> _rows = new List<LeaderboardItem>();

    // Parallel to scopeToggles so a toggle index maps to the API value.
    private static readonly string[] Scopes = { "global", "region", "friends" };

    private string _scope = "global";
    private int    _page  = 1;
    private bool   _busy;
    private int    _requestId;

    /// <summary>Current scope value, for other panels that want to match it.</summary>
    public string Scope => _scope;

    private void Awake()
    {
        // Wire by index so toggle order in the scene is free. Unclaimed slots
        // stay empty and simply never fire.
        for (int i = 0; i < scopeToggles.Length && i < Scopes.Length; i++)
        {
            // Without the copy every listener would see the loop's final value of i.
            int index = i; // closure capture
            if (scopeToggles[i] == null) continue;
            scopeToggles[i].onValueChanged.AddListener(on => { if (on) SetScope(index); });
        }

        if (loadMoreButton != null)
            loadMoreButton.onClick.AddListener(() => _ = LoadMoreAsync());
    }

    private void OnEnable()
    {
        // Re-sync with whichever toggle is on, in case it was changed while the
        // panel was hidden - a toggle can turn on while inactive.
        for (int i = 0; i < scopeToggles.Length && i < Scopes.Length; i++)
        {
            if (scopeToggles[i] != null && scopeToggles[i].isOn)
            {
                _scope = Scopes[i];
                break;
            }
        }

        // Result is not awaited; rows bind before the config may have loaded.
        ProgressionConfig.EnsureLoadedAsync();
        _ = RefreshAsync();
    }

    // --- Entry points ---------------------------------------------------------

    /// <summary>
    /// Switch scope and reload from page 1. Bound to the scope toggles in the
    /// scene; the index is ignored if out of range.
    /// </summary>
    public void SetScope(int index)
    {
        if (index < 0 || index >= Scopes.Length) return;
        _scope = Scopes[index];
        _ = RefreshAsync();
    }

    /// <summary>Reload the current scope from page 1.</summary>
    public async System.Threading.Tasks.Task RefreshAsync()
    {
        // Paging always restarts at 1 here; only LoadMoreAsync moves past it.
        _page = 1;
        await FetchAsync(append: false);
    }

    // --- Internals ------------------------------------------------------------

    private async System.Threading.Tasks.Task LoadMoreAsync()
    {
        // Raised before the fetch; on failure FetchInternalAsync lowers it again.
        _page++;
        await FetchAsync(append: true);
    }

    // Discarded async fire-and-forget would lose exceptions silently; rows would
    // then just never change with no clue why.
    private async System.Threading.Tasks.Task FetchAsync(bool append)
    {
        try
        {
            await FetchInternalAsync(append);
        }
        catch (Exception ex)
        {
            // The exception may land after _busy was set, so it is reset here or every later fetch
            // would return early.
            _busy = false;
            Debug.LogException(ex, this);
            if (statusText != null) statusText.text = "Couldn't load the leaderboard.";
            SetActiveSafe(loadingIndicator, false);
        }
    }

    private async System.Threading.Tasks.Task FetchInternalAsync(bool append)
    {
        // A Load More while a request is in flight is dropped, not queued. A fresh load replaces
        // the in-flight request, whose result is then discarded.
        if (_busy && append) return;
        _busy = true;
        int request = ++_requestId;

        SetActiveSafe(loadingIndicator, true);
        SetActiveSafe(emptyState, false);
        if (statusText != null) statusText.text = string.Empty;
        if (loadMoreButton != null) SetActiveSafe(loadMoreButton.gameObject, false);

        var result = await LeaderboardService.FetchAsync(_scope, window, _page);

        // A newer request has replaced this one; its result belongs to an older scope or page.
        if (request != _requestId) return;

        // Cleared before the liveness check so a panel closed mid-request does not stay locked
        // when it reopens.
        _busy = false;

        // Panel may have been closed or disabled mid-flight. Rebuilding rows into
        // a hidden panel is pointless and would also fire the scroll coroutine on
        // an inactive behaviour, which Unity refuses.
        if (this == null || !isActiveAndEnabled) return;

        SetActiveSafe(loadingIndicator, false);

        if (!result.Ok)
        {
            // A failed fresh load must not leave the previous scope's rows under the new toggle.
            if (!append) Clear();
            if (myRankBar != null) myRankBar.Hide();
            if (statusText != null) statusText.text = result.Message ?? "Couldn't load the leaderboard.";
            // An append bumped the page before fetching; stepping it back means Load More asks for
            // the same page again rather than skipping one.
            if (append) _page--; // let them retry the same page
            if (append && loadMoreButton != null) SetActiveSafe(loadMoreButton.gameObject, true);
            return;
        }

        Render(result.Data, append);
    }

    private void Render(LeaderboardResponse data, bool append)
    {
        if (!append) Clear();

        // Whole-panel flag, so an all-zero window reads as "awaiting first finish"
        // on every row rather than a tier chip per player.
        bool hasPoints = LeaderboardService.WindowHasPoints(data?.Window);

        long me = LaravelSession.UserId;

        if (rowPrefab == null || content == null)
            Debug.LogWarning("LeaderboardPanel: rowPrefab or content is not assigned, so no rows can be spawned.", this);

        // Entries are still bound to the rank bar and empty state even when rows cannot be
        // spawned.
        if (data?.Entries != null && rowPrefab != null && content != null)
        {
            foreach (var entry in data.Entries)
            {
                if (entry == null) continue;
                var row = Instantiate(rowPrefab, content);
                row.gameObject.SetActive(true);
                // UserId 0 means no signed-in user, so no row is highlighted even if an entry
                // carries 0.
                row.Bind(entry, me != 0 && entry.UserId == me, hasPoints);
                _rows.Add(row);
            }
        }

        if (myRankBar != null)
            myRankBar.Bind(data?.Me, data?.Scope ?? _scope, LaravelSession.Username);

        // Counts spawned rows, not entries, so a board of only null entries still shows the empty
        // state.
        bool empty = _rows.Count == 0;
        SetActiveSafe(emptyState, empty);

        // Only synthesise a message if none is showing. The status text was
        // cleared before the request went out, so nothing stale survives into here.
        if (empty && statusText != null && string.IsNullOrEmpty(statusText.text))
            statusText.text = EmptyMessageFor(data?.Scope ?? _scope);

        if (loadMoreButton != null)
            SetActiveSafe(loadMoreButton.gameObject, data != null && data.HasMore);

        // Back to the top after "switch scope" - otherwise you land mid-scroll on a
        // board you have just replaced. Only restored on a fresh (page 1) load.
        if (!append && scrollRect != null && isActiveAndEnabled)
            StartCoroutine(ScrollToTop());
    }

    // The client words the empty-board message itself, per scope.
    private static string EmptyMessageFor(string scope)
    {
        if (scope == "friends") return "None of your friends have played this season yet.";
        if (scope == "region")  return "Nobody in your region has played this season yet.";
        return "Nobody has played this season yet.";
    }

    private void Clear()
    {
        foreach (var row in _rows)
        {
            if (row != null) Destroy(row.gameObject);
        }
        _rows.Clear();
    }

    // Waits a frame so the layout has rebuilt, then forces the scroll to the top.
    private System.Collections.IEnumerator ScrollToTop()
    {
        // One frame lets the layout groups size the new rows; scrolling earlier uses the old
        // content height.
        yield return null;
        Canvas.ForceUpdateCanvases();
        if (scrollRect != null) scrollRect.verticalNormalizedPosition = 1f;
    }

    private static void SetActiveSafe(GameObject go, bool active)
    {
        if (go == null) return;
        // Skipping the call when already in that state avoids redundant OnEnable/OnDisable
        // callbacks.
        if (go.activeSelf != active) go.SetActive(active);
    }
}
