using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The line-up reveal. Two facing benches of player cards, the matchup at the
/// top and a countdown at the bottom.
///
/// The bench size follows the mode: the whole field on one bench in a
/// free-for-all, the team size on each side otherwise.
///
/// Shown when MatchmakingService reports a match assignment.
/// </summary>
public class MatchStartScreen : UITKScreen
{
    [Tooltip("Where the player lands if the match falls through before the connect.")]
    [SerializeField] private string exitScreen = "StartGame";

    [Tooltip("What the header calls each scene a match can load, as UI table "
           + "entries. A scene not listed shows its own name, so a new map is "
           + "never blank - just unpolished until it is added here.")]
    [SerializeField] private MapTitle[] mapTitleKeys = new[]
    {
        new MapTitle { scene = "Map_2", key = "matchstart.map.construction_district" },
    };

    [Tooltip("UI table entries indexed by team id. Team 0 is the red side in "
           + "the match, team 1 the blue.")]
    [SerializeField] private string[] teamNameKeys = new[]
    {
        "matchstart.team.alpha",
        "matchstart.team.nova",
    };

    /// <summary>
    /// Seat markup, shared by both benches: one card per bench seat.
    /// </summary>
    [SerializeField] private VisualTreeAsset seatTemplate;

    /// <summary>Poses the seat stylesheets recognise, one class each.</summary>
    private const int RunnerFigures = 9;

    /// <summary>
    /// Class that brings the screen up. It is added a beat after Show so the
    /// transition plays.
    /// </summary>
    private const string InClass = "match-start--in";

    private Label _leftTeamName;
    private Label _rightTeamName;
    private Label _modeName;
    private Label _map;
    private Label _countdown;
    private VisualElement _leftLineup;
    private VisualElement _rightLineup;

    /// <summary>
    /// The countdown tick, bound on Show and paused on Hide. A timer that ran
    /// on would keep updating a screen that is no longer up.
    /// </summary>
    private IVisualElementScheduledItem _tick;

    // ── Wiring ───────────────────────────────────────────────────────────────

    private void OnEnable()
    {
        // Subscribed for the whole enabled lifetime, not just while shown, because this event is
        // what brings the screen up.
        MatchmakingService.OnMatchReady += HandleMatchReady;
    }

    private void OnDisable()
    {
        MatchmakingService.OnMatchReady -= HandleMatchReady;
    }

    protected override void OnBind(VisualElement root)
    {
        _leftTeamName  = root.Q<Label>("LeftTeamName");
        _rightTeamName = root.Q<Label>("RightTeamName");
        _modeName      = root.Q<Label>("ModeName");
        _map           = root.Q<Label>("Map");
        _countdown     = root.Q<Label>("Countdown");
        _leftLineup    = root.Q<VisualElement>("LeftLineup");
        _rightLineup   = root.Q<VisualElement>("RightLineup");

        // A freshly bound root gets a fresh tick on the next Show.
        _tick = null;
    }

    public override void OnShown()
    {
        // These handlers are subscribed only while the screen is shown, so a failure while it is
        // off screen never moves the router.
        MatchmakingService.OnError += HandleFellThrough;
        MatchmakingService.OnLobbyClosed += HandleClosed;

        Fill();
        Tick();

        if (_tick == null)
        {
            // Runs every 100 ms so the displayed second flips within a tenth of a second of the
            // real boundary. The item is made once per bound root and then only paused and
            // resumed.
            _tick = Root.schedule.Execute(Tick).Every(100);
        }

        _tick.Resume();

        // Drop the class and put it back a beat later. The transition fades
        // this screen up on its own frames, but only when the class is absent
        // on one frame and present on a later one - set both in one pass and
        // the first frame already renders at the end state.
        Root.RemoveFromClassList(InClass);
        // The 30 ms delay lets at least one frame render without the class. The null check covers
        // the root going away before the delay runs.
        Root.schedule.Execute(() => Root?.AddToClassList(InClass)).StartingIn(30);
    }

    public override void OnHidden()
    {
        MatchmakingService.OnError -= HandleFellThrough;
        MatchmakingService.OnLobbyClosed -= HandleClosed;

        _tick?.Pause();
    }

    // ── Events ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Lands the screen on top of whatever is up, or refreshes it if it is
    /// already the current screen.
    /// </summary>
    private void HandleMatchReady(MatchAssignment assignment)
    {
        if (Router == null)
        {
            return;
        }

        // A second assignment while the screen is already current only refreshes it. It does not
        // push the same screen again.
        if (Router.Current == this)
        {
            // Already up; refresh what it shows.
            if (IsShown)
            {
                Fill();
            }
            return;
        }

        // A transition is already running, so this jumps straight to the screen rather than
        // starting a second animated change.
        if (Router.IsSwitching)
        {
            Router.ShowImmediate(this);
            return;
        }

        Router.ShowTab(this);
    }

    /// <summary>
    /// The match fell through. Step back rather than sitting on a countdown
    /// that cannot complete.
    /// </summary>
    private void HandleFellThrough(string message)
    {
        Leave();
    }

    private void HandleClosed()
    {
        Leave();
    }

    private void Leave()
    {
        // If the screen is not up, a late error or close must not pull the player off whatever
        // screen is current.
        if (!IsShown || Router == null)
        {
            return;
        }

        var fallback = Router.ScreenByName(exitScreen);
        if (fallback != null)
        {
            Router.ShowImmediate(fallback);
        }
    }

    // ── Countdown ────────────────────────────────────────────────────────────

    /// <summary>
    /// What is left until launch, derived from the launch instant the
    /// matchmaker holds rather than counting its own seconds.
    /// </summary>
    private void Tick()
    {
        if (_countdown == null)
        {
            return;
        }

        var matchmaker = Matchmaker;
        // With no matchmaker the remaining time is zero, so the label reads "starting" instead of
        // counting. Real time is used so that a time scale change cannot stretch the countdown.
        var remaining = matchmaker != null ? matchmaker.LaunchAt - Time.realtimeSinceStartup : 0f;

        if (remaining <= 0)
        {
            _countdown.text = L10n.Get("matchstart.starting");
            return;
        }

        // Rounding up means 0.2 s left still shows 0:01, and 0:00 is never shown before launch.
        // For example, 75.3 s gives 76, which shows as "1:16".
        var seconds = Mathf.CeilToInt(remaining);
        _countdown.text = L10n.Get("matchstart.starts_in", $"{seconds / 60}:{seconds % 60:00}");
    }

    // ── Fill ─────────────────────────────────────────────────────────────────

    private void Fill()
    {
        var matchmaker = Matchmaker;
        var assignment = matchmaker != null ? matchmaker.Assignment : null;
        var roster = matchmaker != null ? matchmaker.LastRoster : null;

        // A mode key that is not an online mode falls back to the mode picked locally, so the
        // header never names an offline mode.
        var mode = assignment != null ? GameModeExtensions.FromModeKey(assignment.mode) : GlobalScript.CurrentGameMode;
        if (!mode.IsOnline())
        {
            mode = GlobalScript.CurrentGameMode;
        }

        if (_modeName != null)
        {
            _modeName.text = mode.DisplayName();
        }
        if (_map != null)
        {
            _map.text = MapTitleFor(assignment?.scene);
        }

        var teamMode = mode.IsTeamMode();

        // Free-for-all and small teams each get their own layout modifier.
        Root.EnableInClassList("match-start--ffa", !teamMode);
        // A free-for-all takes the ffa layout. A team size of two or fewer takes the roomy one.
        Root.EnableInClassList("match-start--roomy", teamMode && mode.TeamSize() <= 2);

        var me = NakamaConnection.Instance != null ? NakamaConnection.Instance.UserId : null;
        var players = roster != null ? roster.players : null;
        players ??= new List<RosterPlayer>();

        if (!teamMode)
        {
            // One bench, ordered by team and then slot.
            var ordered = new List<RosterPlayer>(players);
            // Sorting a copy leaves the roster's own list order untouched.
            ordered.Sort((a, b) => a.team != b.team ? a.team.CompareTo(b.team) : a.slot.CompareTo(b.slot));

            // The free-for-all bench has a figure offset of zero and no assignment passed, so
            // before the roster arrives no card is marked as this player's.
            FillLineup(_leftLineup, ordered, mode.PlayerCount(), 0, me, assignment, false);
            _rightLineup?.Clear();
            return;
        }

        // This player's side goes on the left bench, the other on the right.
        var mySide = assignment != null ? assignment.team : 0;
        // Any side other than 0 counts as 1 here, so the right bench is always 0 or 1.
        var theirSide = mySide == 0 ? 1 : 0;

        SetTeam(_leftTeamName, mySide);
        SetTeam(_rightTeamName, theirSide);

        var size = mode.TeamSize();

        FillLineup(_leftLineup, roster != null ? roster.Team(mySide) : new List<RosterPlayer>(),
            size, 0, me, assignment, true);
        // The right bench starts its poses at the team size so the two benches do not repeat the
        // same figures. It also gets no assignment, so it never marks a seat as this player's.
        FillLineup(_rightLineup, roster != null ? roster.Team(theirSide) : new List<RosterPlayer>(),
            size, size, me, null, false);
    }

    /// <summary>
    /// Name and colour for one bench.
    /// </summary>
    private void SetTeam(Label label, int team)
    {
        if (label == null)
        {
            return;
        }

        // A team id past the configured keys falls back to a 1-based number, so team 2 reads as
        // "3".
        label.text = team >= 0 && team < teamNameKeys.Length
            ? L10n.Get(teamNameKeys[team])
            : L10n.Get("matchstart.team.numbered", team + 1);

        // Every team other than 1 is styled as team 0.
        label.EnableInClassList("match-start__team-name--t0", team != 1);
        label.EnableInClassList("match-start__team-name--t1", team == 1);
    }

    /// <summary>
    /// Replaces a bench with one card per seat, the roster over the empty
    /// cards.
    ///
    /// <paramref name="seats"/> is what the mode allots and
    /// <paramref name="figureOffset"/> keeps the poses apart across the two
    /// benches. <paramref name="mySeat"/> covers the assignment arriving
    /// before the first roster: on this player's own side the card in their
    /// slot is marked while the names are still on their way.
    /// </summary>
    private void FillLineup(
        VisualElement lineup,
        List<RosterPlayer> players,
        int seats,
        int figureOffset,
        string me,
        MatchAssignment mySeat,
        bool mySide)
    {
        if (lineup == null)
        {
            return;
        }

        lineup.Clear();

        if (seatTemplate == null)
        {
            return;
        }

        // A bench never draws fewer cards than it has players, so a team that
        // is slightly ahead of the layout still shows everyone.
        seats = Mathf.Max(seats, players.Count);

        for (var i = 0; i < seats; i++)
        {
            var container = seatTemplate.CloneTree();
            var seat = container.Q<VisualElement>("Seat");
            if (seat == null)
            {
                continue;
            }

            var player = i < players.Count ? players[i] : null;
            var isMine = player != null
                ? !string.IsNullOrEmpty(me) && player.userId == me
                : mySide && players.Count == 0 && mySeat != null && mySeat.slot == i;

            var runner = seat.Q<VisualElement>("Runner");
            // Poses cycle from 1 to RunnerFigures. With an offset of 5, seat 6 gets (6+5)%9+1 = 3.
            runner?.AddToClassList($"match-start__runner--{(i + figureOffset) % RunnerFigures + 1}");

            seat.EnableInClassList("match-start__seat--empty", player == null && !isMine);
            seat.EnableInClassList("match-start__seat--you", isMine);

            seat.Q<Label>("Tag")?.EnableInClassList("is-hidden", !isMine);
            var name = seat.Q<Label>("Name");
            if (name != null)
            {
                name.text = player != null ? player.username : string.Empty;
            }

            // Only the Seat element is added, not the cloned container around it.
            lineup.Add(seat);
        }
    }

    /// <summary>Localised title for a scene, and the scene itself otherwise.</summary>
    private string MapTitleFor(string scene)
    {
        if (string.IsNullOrEmpty(scene))
        {
            return string.Empty;
        }

        foreach (var entry in mapTitleKeys)
        {
            if (entry != null && entry.scene == scene && !string.IsNullOrEmpty(entry.key))
            {
                return L10n.Get(entry.key);
            }
        }

        // An unlisted scene is shown by its own name, so "Map_2" reads as "MAP 2".
        return scene.Replace('_', ' ').ToUpperInvariant();
    }

    private static MatchmakingService Matchmaker
    {
        get
        {
            if (NetworkManager.singleton == null)
            {
                return null;
            }

            // Returns null when the network manager has no MatchmakingService, which callers treat
            // as no assignment yet.
            return NetworkManager.singleton.GetComponent<MatchmakingService>();
        }
    }

    /// <summary>
    /// One scene's display title.
    /// </summary>
    [Serializable]
    public class MapTitle
    {
        public string scene;

        [Tooltip("UI table entry that names the map.")]
        public string key;
    }
}
