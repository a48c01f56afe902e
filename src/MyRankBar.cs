using TMPro;
using UnityEngine;

/// <summary>
/// The strip pinned under the leaderboard with the player's own standing. It
/// hides itself on the Friends board, where the player's own row is already in
/// the list, and when the server sent no standing.
/// </summary>
public class MyRankBar : MonoBehaviour
{
    [SerializeField] private TMP_Text rankText;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text pointsText;
    [SerializeField] private TMP_Text tierLabel;

    [Tooltip("Format applied to the rank, e.g. \"#{0}\".")]
    [SerializeField] private string rankFormat = "#{0}";

    [Tooltip("Shown in the rank column while the player has no rank.")]
    [SerializeField] private string unrankedText = "-";

    public void Bind(MyRankDto me, string scope, string username)
    {
        if (me == null || scope == "friends")
        {
            Hide();
            return;
        }

        if (!gameObject.activeSelf) gameObject.SetActive(true);

        if (rankText != null)
            rankText.text = me.Ranked && me.Rank.HasValue
                ? string.Format(string.IsNullOrEmpty(rankFormat) ? "{0}" : rankFormat, me.Rank.Value)
                : unrankedText;
        if (nameText != null) nameText.text = username ?? string.Empty;
        if (pointsText != null) pointsText.text = me.Points.ToString("N0");
        if (tierLabel != null) tierLabel.text = TierPresentation.LabelFor(me.Tier);
    }

    public void Hide()
    {
        if (gameObject.activeSelf) gameObject.SetActive(false);
    }
}
