using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The player's own profile: name, level, tier, match count, wins, win rate,
/// badges and a short list of recent matches.
///
/// Altitude, falls and MVP awards are not tracked yet, so they read "-".
/// The recent list is fetched separately from the profile.
/// </summary>
public class ProfileScreen : UITKScreen
{
    /// <summary>
    /// One match row. Only its "Card" root is cloned per match.
    /// </summary>
    [SerializeField] private VisualTreeAsset matchCardTemplate;

    /// <summary>
    /// The name highlight, and the win (green) and loss (red) tint.
    /// </summary>
    private const string Orange = "#F6A652";
    private const string Green = "#5BE08A";
    private const string Red = "#F0514C";

    private Label _name;
    private Label _level;
    private VisualElement _tierBadge;
    private Label _tierLabel;
    private Label _matchCount;
    private Label _wins;
    private Label _winRate;
    private Label _altitude;
    private Label _falls;
    private Label _mvp;

    /// <summary>
    /// Badges, earned off the profile's stats and the wallet.
    /// </summary>
    private VisualElement _badgeFirstAscent;
    private VisualElement _badgeStreakFlame;
    private VisualElement _badgeCoinMaster;
    private VisualElement _badgeTeamPlayer;

    private VisualElement _recent;
    private Label _recentNote;

    /// <summary>
    /// Last profile ProfileService reported, so a repaint without a new one
    /// still shows the tally.
    /// </summary>
    private UserDto _user;

    /// <summary>
    /// Stops an older load's answer landing after a newer one has been asked
    /// for: Show waits on two network reads and either can lag the other.
    /// </summary>
    private int _loadToken;

    protected override void OnBind(VisualElement root)
    {
        _name = root.Q<Label>("Username");
        _level = root.Q<Label>("Level");
        _tierBadge = root.Q<VisualElement>("TierBadge");
        _tierLabel = root.Q<Label>("TierLabel");
        _matchCount = root.Q<Label>("MatchCount");
        _wins = root.Q<Label>("Wins");
        _winRate = root.Q<Label>("WinRate");
        _altitude = root.Q<Label>("BestAltitude");
        _falls = root.Q<Label>("TotalFalls");
        _mvp = root.Q<Label>("MvpAwards");

        _badgeFirstAscent = root.Q<VisualElement>("BadgeFirstAscent");
        _badgeStreakFlame = root.Q<VisualElement>("BadgeStreakFlame");
        _badgeCoinMaster = root.Q<VisualElement>("BadgeCoinMaster");
        _badgeTeamPlayer = root.Q<VisualElement>("BadgeTeamPlayer");

        _recent = root.Q<VisualElement>("RecentList");
        _recentNote = root.Q<Label>("RecentNote");
    }

    public override void OnShown()
    {
        ProfileService.Updated += Show;
        // Coins live on the wallet, not on the profile, so the Coin Master badge
        // is repainted off its own refresh rather than off ProfileService.
        WalletService.Refreshed += ShowBadges;

        Show(ProfileService.Last);
        _ = LoadAsync();
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= Show;
        WalletService.Refreshed -= ShowBadges;
    }

    // ── Load ─────────────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // Each call claims a new token. Any earlier load still waiting then sees a mismatch and
        // drops its result.
        var token = ++_loadToken;

        if (!LaravelApi.IsConfigured)
        {
            AuthFlow.ConfigureApi();
        }

        // Both calls run at once: the card needs neither before the other.
        SetRecentNote(L10n.Get("profile.loading_matches"));
        // The fetch starts before the profile refresh is awaited, so both are in flight together.
        var matches = RecentMatchesService.FetchAsync(1, RecentMatchesService.ProfileCount);

        await ProfileService.RefreshAsync();
        if (!Current(token))
        {
            return;
        }

        var result = await matches;
        if (!Current(token))
        {
            return;
        }

        // The token is checked after each await, because either await can finish after the screen
        // was hidden or reloaded.
        ShowMatches(result);
    }

    /// <summary>
    /// True while this load is still the one wanted and the screen is still
    /// alive and shown.
    /// </summary>
    private bool Current(int token) =>
        this != null && IsShown && token == _loadToken;

    // ── Values ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Paints the card. Null falls back to the last profile held, so switching
    /// back to the screen shows a tally rather than dashes until the next call.
    /// </summary>
    private void Show(UserDto user)
    {
        if (user != null)
        {
            _user = user;
        }

        // Without a profile yet, the name comes from the session, so the card is not blank.
        var username = _user != null ? _user.Username : LaravelSession.Username;
        if (_name != null)
        {
            _name.text = Styled(string.IsNullOrEmpty(username) ? L10n.Get("common.runner") : username.ToUpperInvariant());
        }

        var progression = _user?.Progression;
        if (_level != null)
        {
            _level.text = progression != null ? progression.Level.ToString() : "-";
        }

        // Only a ranked player has a tier. A provisional one shows UNRANKED
        // rather than guessing at a band they have not earned yet.
        var tier = progression != null && progression.Ranked ? progression.Tier : null;
        var rank = TierPresentation.RankOf(tier);

        if (_tierBadge != null)
        {
            for (var i = 0; i < TierPresentation.Count; i++)
            {
                _tierBadge.EnableInClassList("pf-tier--" + i, i == rank);
            }
        }

        if (_tierLabel != null)
        {
            _tierLabel.text = tier != null
                ? L10n.Get("profile.tier_points", TierPresentation.LabelFor(tier).ToUpperInvariant(), progression.Points.ToString("N0"))
                : L10n.Get("profile.unranked");
        }

        // Matches played is wins plus losses. Altitude, falls and MVP awards
        // are not tracked yet, so they read as dashes.
        var stats = _user?.Stats;
        var played = stats != null ? stats.Wins + stats.Losses : 0;

        if (_matchCount != null)
        {
            _matchCount.text = stats != null ? played.ToString("N0") : "-";
        }
        if (_wins != null)
        {
            _wins.text = stats != null ? stats.Wins.ToString("N0") : "-";
        }
        if (_winRate != null)
        {
            _winRate.text = played > 0
                ? Mathf.RoundToInt(100f * stats.Wins / played) + "%"
                : "-";
        }
        if (_altitude != null)
        {
            _altitude.text = "-";
        }
        if (_falls != null)
        {
            _falls.text = "-";
        }
        if (_mvp != null)
        {
            _mvp.text = "-";
        }

        ShowBadges();
    }

    /// <summary>
    /// Badges earned off what the profile and the wallet already carry.
    /// First Ascent is a first win, read off Wins.
    /// </summary>
    private void ShowBadges()
    {
        var stats = _user?.Stats;

        Earn(_badgeFirstAscent, stats != null && stats.Wins > 0);
        Earn(_badgeStreakFlame, stats != null && stats.BestStreak >= StreakFlameBestStreak);
        // The wallet is read directly, so this badge updates on a wallet refresh even when there
        // is no profile.
        Earn(_badgeCoinMaster, Wallet.Coins >= CoinMasterCoins);

        // Wired but earned by no one: nothing the profile sends identifies
        // the user as one.
        Earn(_badgeTeamPlayer, false);
    }

    /// <summary>The win streak a three-in-a-row award rewards.</summary>
    private const int StreakFlameBestStreak = 3;

    /// <summary>What a wallet has to hold for Coin Master.</summary>
    private const int CoinMasterCoins = 10000;

    private static void Earn(VisualElement badge, bool earned)
    {
        badge?.EnableInClassList("pf-badge--earned", earned);
    }

    /// <summary>Orange after the last underscore, so "Guest_2185" reads as the
    /// game does while the stored value stays plain text.</summary>
    private static string Styled(string name)
    {
        // A leading underscore or a trailing one leaves the name unstyled. "Guest_2185" becomes
        // "Guest_" plus "2185" in orange.
        var split = name.LastIndexOf('_');

        return split > 0 && split < name.Length - 1
            ? name.Substring(0, split + 1) + $"<color={Orange}>" + name.Substring(split + 1) + "</color>"
            : name;
    }

    // ── Recent matches ───────────────────────────────────────────────────────

    private void ShowMatches(ApiResult<RecentMatchesResponse> result)
    {
        if (_recent == null)
        {
            return;
        }

        _recent.Clear();

        if (!result.Ok)
        {
            SetRecentNote(result.Message);
            return;
        }

        // This assumes that a successful result always has Data and Matches set.
        if (result.Data.Matches.Count == 0)
        {
            SetRecentNote(L10n.Get("profile.no_matches"));
            return;
        }

        SetRecentNote(string.Empty);

        if (matchCardTemplate == null)
        {
            return;
        }

        var win = 0;
        foreach (var match in result.Data.Matches)
        {
            var card = matchCardTemplate.CloneTree().Q<VisualElement>("Card");
            if (card == null)
            {
                continue;
            }

            // Each win takes its own step through three greens, so a run of them
            // does not read as one flat block of the same colour.
            if (match.Won)
            {
                // The counter counts wins only, so losses do not break the cycle. The 1st, 2nd and
                // 3rd wins get 0, 1 and 2, and the 4th wins gets 0 again.
                card.AddToClassList("pf-match--win-" + (win++ % 3));
            }
            else
            {
                card.AddToClassList("pf-match--loss");
            }

            var tint = match.Won ? Green : Red;
            // Negative deltas already carry their minus sign, so only zero and gains get a "+".
            // For example, 0 shows as "+0".
            var delta = match.PointsDelta >= 0 ? "+" : string.Empty;

            var resultLabel = card.Q<Label>("Result");
            if (resultLabel != null)
            {
                resultLabel.text = $"<color={tint}>{L10n.Get(match.Won ? "history.victory" : "history.defeat")}</color> · {GameModeExtensions.FromModeKey(match.Mode).DisplayName()} · <color={tint}>{L10n.Get("history.rp_delta", delta + match.PointsDelta)}</color>";
            }

            var detail = card.Q<Label>("Detail");
            if (detail != null)
            {
                // The experience gain is shown only when there was one.
                detail.text = match.XpDelta > 0
                    ? $"{Ago(match.FinishedAt)} · {L10n.Get("history.xp_delta", "+" + match.XpDelta)}"
                    : Ago(match.FinishedAt);
            }

            _recent.Add(card);
        }
    }

    /// <summary>
    /// How long ago a match finished, in the two units a person reads at a
    /// glance rather than a timestamp.
    /// </summary>
    private static string Ago(System.DateTime? finishedAt)
    {
        if (finishedAt == null)
        {
            return string.Empty;
        }

        // Both sides are UTC. A finish time in the future gives a negative span, which falls under
        // "just now".
        var elapsed = System.DateTime.UtcNow - finishedAt.Value.ToUniversalTime();

        if (elapsed.TotalMinutes < 1)
        {
            return L10n.Get("history.ago.just_now");
        }

        if (elapsed.TotalHours < 1)
        {
            return L10n.Get("history.ago.minutes", (int)elapsed.TotalMinutes);
        }

        if (elapsed.TotalDays < 1)
        {
            return L10n.Get("history.ago.hours", (int)elapsed.TotalHours);
        }

        // Anything from 24 to under 48 hours reads as "yesterday" rather than "1 day".
        if (elapsed.TotalDays < 2)
        {
            return L10n.Get("history.ago.yesterday");
        }

        return L10n.Get("history.ago.days", (int)elapsed.TotalDays);
    }

    private void SetRecentNote(string message)
    {
        if (_recentNote == null)
        {
            return;
        }

        _recentNote.text = message ?? string.Empty;
        // A null or empty message hides the note instead of leaving an empty line.
        _recentNote.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
