using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// One row of the leaderboard: avatar, rank, name, points, tier.
///
/// <para>
/// Every column is optional, and the row hides whatever it has nowhere to
/// show, so one row prefab can serve boards with and without points and tiers.
/// </para>
/// </summary>
public class LeaderboardItem : MonoBehaviour
{
    [Header("Columns")]
    [Tooltip("Position on the board. The SERVER states this - never recount it locally.")]
    [SerializeField] private TMP_Text rankText;

    [Tooltip("The 'Runner' column - the player's changeable username.")]
    [SerializeField] private TMP_Text nameText;

    [Tooltip("Season points. Hidden automatically on windows that do not carry points.")]
    [SerializeField] private TMP_Text pointsText;

    [Tooltip("Format applied to the rank, e.g. \"#{0}\" or \"{0}.\".")]
    [SerializeField] private string rankFormat = "{0}";

    [Header("Avatar")]
    [Tooltip("Placeholder avatars. Any number; one is chosen per player and stays stable.")]
    [SerializeField] private List<Sprite> avatarIcons = new List<Sprite>();

    [Tooltip("Optional. Filled from avatarIcons using the player's id - see AvatarIconLookup.")]
    [SerializeField] private Image avatarImage;

    [Header("Tier")]
    [Tooltip("Badges indexed by tier rank: 0 Noob, 1 Pro, 2 Legend, 3 Titan.")]
    [SerializeField] private List<Sprite> tierBadges = new List<Sprite>();

    [Tooltip("Optional badge image, filled from tierBadges by tier rank.")]
    [SerializeField] private Image tierBadge;

    [Tooltip("Optional text label, e.g. \"Legend\".")]
    [SerializeField] private TMP_Text tierLabel;

    [Header("Self")]
    [Tooltip("Optional. Enabled only on the viewer's own row so they can find themselves.")]
    [SerializeField] private GameObject selfHighlight;

    private Button _button;

    /// <summary>The row's data, or null while unbound.</summary>
    public LeaderboardEntryDto Entry { get; private set; }

    /// <summary>Fired with this row when clicked, for opening a profile.</summary>
    public event System.Action<LeaderboardItem> Clicked;

    void Awake()
    {
        _button = GetComponent<Button>();
        if (_button != null)
        {
            // Hooked once in Awake; rows without a Button never raise Clicked.
            _button.onClick.AddListener(() => Clicked?.Invoke(this));
        }
    }

    /// <summary>
    /// Fills the row from one entry.
    /// </summary>
    /// <param name="entry">The server's row, or null to blank the slot.</param>
    /// <param name="isSelf">True when this row is the viewing player.</param>
    /// <param name="showPointsAndTier">False to hide the points and tier columns.</param>
    public void Bind(LeaderboardEntryDto entry, bool isSelf = false, bool showPointsAndTier = true)
    {
        // Stored before the null check, so a blanked row reports a null Entry.
        Entry = entry;

        if (entry == null)
        {
            // A null entry hides the whole row instead of showing stale text.
            SetActiveSafe(gameObject, false);
            return;
        }

        SetActiveSafe(gameObject, true);

        if (rankText != null)
        {
            // An empty format falls back to the plain number; rank is shown as the server sent it.
            rankText.text = string.Format(string.IsNullOrEmpty(rankFormat) ? "{0}" : rankFormat, entry.Rank);
        }

        if (nameText != null)
        {
            // A missing username shows as blank rather than throwing.
            nameText.text = entry.Username ?? string.Empty;
        }

        if (pointsText != null)
        {
            // N0 adds group separators by the current culture, for example 12345 as 12,345.
            pointsText.text = showPointsAndTier ? entry.Points.ToString("N0") : string.Empty;
            SetActiveSafe(pointsText.gameObject, showPointsAndTier);
        }

        BindAvatar(entry.UserId);
        BindTier(entry.Tier, showPointsAndTier);

        if (selfHighlight != null)
        {
            selfHighlight.SetActive(isSelf);
        }
    }

    private void BindAvatar(long userId)
    {
        if (avatarImage == null)
        {
            return;
        }

        if (avatarIcons == null || avatarIcons.Count == 0)
        {
            SetActiveSafe(avatarImage.gameObject, false);
            return;
        }

        // The icon comes from the user id, so the same player gets the same avatar on every board
        // and refresh.
        Sprite icon = avatarIcons[AvatarIconLookup.IndexFor(userId, avatarIcons.Count)];
        avatarImage.sprite = icon;
        // A null sprite in the list hides the image instead of drawing a blank square.
        SetActiveSafe(avatarImage.gameObject, icon != null);
    }

    private void BindTier(string tierKey, bool show)
    {
        int rank = TierPresentation.RankOf(tierKey);

        if (tierBadge != null)
        {
            // A rank beyond the badge list, or hidden tiers, gives no badge, and the badge image
            // is hidden.
            Sprite badge = show && tierBadges != null && rank < tierBadges.Count ? tierBadges[rank] : null;
            tierBadge.sprite = badge;
            SetActiveSafe(tierBadge.gameObject, badge != null);
        }

        if (tierLabel != null)
        {
            tierLabel.text = show ? TierPresentation.LabelFor(tierKey) : string.Empty;
            // The label is hidden with the points column when tiers are not shown.
            SetActiveSafe(tierLabel.gameObject, show);
        }
    }

    private static void SetActiveSafe(GameObject go, bool active)
    {
        if (go == null) return;
        // Only flip on an actual change.
        if (go.activeSelf != active)
        {
            go.SetActive(active);
        }
    }
}
