// "Searching for opponents..." while the matchmaking lobby waits, with the seats lighting up as
// people are found. Cancel calls MatchmakingService.Cancel().

using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Mirror;

public class SearchingScreen : UITKScreen
{
    [SerializeField] private VisualTreeAsset seatTemplate;

    private Label _status;
    private Label _title;
    private Label _found;
    private Label _detail;
    private VisualElement _seats;
    private Button _cancel;

    /// <summary>
    /// Overwritten from GlobalScript on every show; this is only the value before the first show.
    /// </summary>
    private GameMode _mode = GameMode.OneVsOne;
    // The lobby closing after a failure is not a cancel - don't pretend it was.
    private bool _failed;

    /// <summary>
    /// Null when there is no NetworkManager or it lacks the component; callers show an error or
    /// just go back.
    /// </summary>
    private static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null ? NetworkManager.singleton.GetComponent<MatchmakingService>() : null;

    protected override void OnBind(VisualElement root)
    {
        _status = root.Q<Label>("Status");
        _title = root.Q<Label>("Title");
        _found = root.Q<Label>("Found");
        _detail = root.Q<Label>("Detail");
        _seats = root.Q<VisualElement>("Seats");
        _cancel = root.Q<Button>("Cancel");

        if (_cancel != null) _cancel.clicked += Quit;
    }

    public override void OnShown()
    {
        _mode = GlobalScript.CurrentGameMode;
        // Reset per show so a failure from a previous search cannot block the back navigation.
        _failed = false;

        // These are static events: OnHidden must remove exactly these handlers or a hidden screen
        // keeps reacting.
        MatchmakingService.OnStatus += HandleStatus;
        MatchmakingService.OnRosterChanged += HandleRoster;
        MatchmakingService.OnError += HandleError;
        MatchmakingService.OnLobbyClosed += HandleClosed;

        if (_title != null) _title.text = L10n.Get("searching.title");
        if (_detail != null) _detail.text = _mode.DisplayName().ToUpperInvariant();
        // Draws all seats empty before any roster arrives.
        Fill(null);
        HandleStatus(L10n.Get("searching.status.searching", _mode.DisplayName()));

        // The queue starts from here, for the mode GlobalScript.CurrentGameMode holds.
        BeginQueueAsync();
    }

    public override void OnHidden()
    {
        MatchmakingService.OnStatus -= HandleStatus;
        MatchmakingService.OnRosterChanged -= HandleRoster;
        MatchmakingService.OnError -= HandleError;
        MatchmakingService.OnLobbyClosed -= HandleClosed;
    }

    private async Task BeginQueueAsync()
    {
        MatchFees.EntryCheck entry = await MatchFees.CheckAsync(_mode);
        // The screen may have closed while the fee check ran; queueing then would start a search
        // nobody sees.
        if (this == null || !IsShown) return;

        // No fee, the detail keeps just the mode.
        if (_detail != null && entry.Fee > 0)
            _detail.text = L10n.Get("searching.detail.entry", _mode.DisplayName().ToUpperInvariant(),
                entry.Fee.ToString("N0"));

        if (!entry.CanQueue)
        {
            GameFeel.UiError();
            HandleError(entry.Message);
            return;
        }

        MatchmakingService mm = Matchmaker;
        if (mm != null)
            mm.Queue(_mode);
        else
            HandleError(L10n.Get("searching.error.no_matchmaker"));
    }

    private void Quit()
    {
        MatchmakingService mm = Matchmaker;
        if (_failed)
        {
            // After a failure the lobby closing does not navigate, so go back here.
            if (mm != null) mm.Cancel();
            Router?.Back();
        }
        else if (mm != null)
            mm.Cancel();           // the lobby closing is what navigates back
        else
            Router?.Back();
    }

    private void HandleStatus(string status)
    {
        if (_status != null) _status.text = status;
    }

    // A failure leaves its message up: the lobby closing after it must not navigate away.
    private void HandleError(string message)
    {
        if (_status != null) _status.text = message;
        _failed = true;
    }

    private void HandleClosed()
    {
        if (_failed) return;

        // A close without a failure is a cancel: go back.
        Router?.Back();
    }

    private void HandleRoster(MatchRoster roster)
    {
        Fill(roster == null ? null : Everyone(roster));
    }

    // Everyone in the roster, ordered by team, then slot.
    private static List<RosterPlayer> Everyone(MatchRoster roster)
    {
        List<RosterPlayer> players = new List<RosterPlayer>();
        if (roster.players == null) return players;

        players.AddRange(roster.players);
        // Team first, then slot, so seats fill in a stable order, e.g. team 0 slot 1 comes before
        // team 1 slot 0.
        players.Sort((a, b) => a.team != b.team ? a.team.CompareTo(b.team) : a.slot.CompareTo(b.slot));
        return players;
    }

    // One seat per slot the mode needs, taken by the name sitting there.
    private void Fill(List<RosterPlayer> players)
    {
        int needed = _mode.PlayerCount();
        // Extra players beyond the mode's count get no seat; the label can still read e.g. "5/4".
        int taken = players?.Count ?? 0;

        if (_found != null) _found.text = L10n.Get("searching.found", taken, needed);

        if (_seats == null || seatTemplate == null) return;
        _seats.Clear();

        for (int i = 0; i < needed; i++)
        {
            bool occupied = i < taken;

            // Each seat is a fresh clone of the template; a template without an element named
            // "Seat" adds nothing.
            VisualElement seatEl = seatTemplate.CloneTree().Q<VisualElement>("Seat");
            if (seatEl == null) continue;

            seatEl.EnableInClassList("seat--taken", occupied);

            Label name = seatEl.Q<Label>("Name");
            // i < taken guarantees players is non-null and index i exists.
            if (name != null) name.text = occupied ? players[i].username : string.Empty;

            _seats.Add(seatEl);
        }
    }
}
