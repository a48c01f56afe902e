/*
 * Shows the daily-login reward cards from FreeJewelsService.Current and lets the player claim
 * today's reward. OnShow subscribes Redraw to FreeJewelsService.Changed, draws whatever state is
 * cached and then requests a refresh. OnHidden removes that subscription. Redraw throws away and
 * rebuilds every card each time, so a card's look and its claim button depend only on the latest
 * state and the _busy flag. Claim and the dev next-day action share _busy, so only one of their
 * requests runs at a time.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class DailyRewardsPopup : UITKPopup
{
    private VisualElement _cards;
    private Label _streak;
    private Label _note;
    private Label _status;
    private VisualElement _dev;
    /// <summary>
    /// True while a claim or dev request is awaiting. It rejects further clicks and makes the next
    /// Redraw build the claim button disabled.
    /// </summary>
    private bool _busy;

    protected override void OnBind(VisualElement root)
    {
        _cards = root.Q<VisualElement>("Cards");
        _streak = root.Q<Label>("Streak");
        _note = root.Q<Label>("Note");
        _status = root.Q<Label>("Status");
        _dev = root.Q<VisualElement>("Dev");

        var close = root.Q<Button>("Close");
        if (close != null) close.clicked += () => Hide();
        var dev = root.Q<Button>("DevNextDay");
        if (dev != null) dev.clicked += DevNextDay;
    }

    public override void OnShow(UITKPopupData data)
    {
        FreeJewelsService.Changed += Redraw;
        SetStatus(null);
        Redraw();
        FreeJewelsService.RefreshAsync();
    }

    public override void OnHidden()
    {
        FreeJewelsService.Changed -= Redraw;
    }

    private void Redraw()
    {
        if (_cards == null) return;
        // Clearing happens before the null checks. With no state or no daily data the card row
        // ends up empty, while the streak and note labels keep their previous text.
        _cards.Clear();

        RewardsStateDto state = FreeJewelsService.Current;
        DailyLoginDto daily = state != null ? state.Daily : null;
        // The dev controls are hidden unless the state exists and its Dev flag is set.
        _dev?.EnableInClassList("is-hidden", state == null || !state.Dev);
        if (daily == null || daily.Cards == null) return;

        foreach (DailyCardDto card in daily.Cards)
        {
            _cards.Add(BuildCard(card, daily.Cards.Count));
        }

        if (_streak != null)
            _streak.text = L10n.Get("rewards.daily.streak", daily.Streak);
        if (_note != null && daily.Amounts != null)
            _note.text = L10n.Get("rewards.daily.missed_note", daily.Amounts.Irregular);
    }

    private VisualElement BuildCard(DailyCardDto card, int days)
    {
        bool today = card.State == "today";
        // Bonus styling applies only to the card whose Day equals the number of cards and whose
        // Bonus is positive. With seven cards, day 7 with Bonus 50 qualifies and day 6 does not.
        bool reward = card.Day == days && card.Bonus > 0;

        var box = new VisualElement();
        box.AddToClassList("dr-card");
        // The state string becomes a modifier class, so "claimed" yields "dr-card--claimed".
        box.AddToClassList("dr-card--" + card.State);
        if (reward) box.AddToClassList("dr-card--bonus");

        box.Add(MakeLabel("dr-card__day", today ? L10n.Get("rewards.daily.today") : L10n.Get("rewards.daily.day", card.Day)));
        var art = new VisualElement { pickingMode = PickingMode.Ignore };
        art.AddToClassList("dr-card__art");
        var tick = new VisualElement { pickingMode = PickingMode.Ignore };
        tick.AddToClassList("dr-card__tick");
        art.Add(tick);
        box.Add(art);
        // The shown amount includes the bonus: Jewels 100 plus Bonus 50 displays 150.
        box.Add(MakeLabel("dr-card__amount", L10n.Get("rewards.jewels_amount", card.Jewels + card.Bonus)));
        // A claimed card says so even when it is the bonus card. The streak-bonus footer appears
        // only while the bonus card is unclaimed.
        if (card.State == "claimed")
            box.Add(MakeLabel("dr-card__foot", L10n.Get("rewards.daily.claimed")));
        else if (reward)
            box.Add(MakeLabel("dr-card__foot", L10n.Get("rewards.daily.streak_bonus")));
        if (today) box.Add(MakeClaimButton());
        return box;
    }

    private Button MakeClaimButton()
    {
        var button = new Button { name = "Claim" };
        button.AddToClassList("btn");
        button.AddToClassList("btn-slant");
        button.AddToClassList("btn-slant--prominent");
        button.AddToClassList("dr-card__claim");
        var glow = new VisualElement { pickingMode = PickingMode.Ignore };
        glow.AddToClassList("btn-slant__glow");
        button.Add(glow);
        var ring = new VisualElement { pickingMode = PickingMode.Ignore };
        ring.AddToClassList("btn-slant__ring");
        button.Add(ring);
        var label = MakeLabel("btn-slant__label", L10n.Get("rewards.daily.claim"));
        button.Add(label);
        // Reads _busy at build time, which is why Claim redraws right after setting it.
        button.SetEnabled(!_busy);
        button.clicked += Claim;
        return button;
    }

    private static Label MakeLabel(string className, string text)
    {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList(className);
        return label;
    }

    private async void Claim()
    {
        if (_busy) return;
        _busy = true;
        SetStatus(null);
        // Redrawing here rebuilds the claim button disabled while the request runs.
        Redraw();
        ApiResult<RewardsStateDto> result = await FreeJewelsService.ClaimDailyAsync();
        // _busy is reset before the liveness check, so a popup closed mid-request is usable when
        // reopened.
        _busy = false;
        // Stops without touching the UI when the popup was destroyed or hidden during the await.
        if (this == null || !IsShown) return;
        if (result.Ok)
        {
            GameFeel.ChallengeReward();
            Redraw();
        }
        else
        {
            GameFeel.UiError();
            SetStatus(result.Message);
            Redraw();
        }
    }

    private async void DevNextDay()
    {
        if (_busy) return;
        _busy = true;
        ApiResult<RewardsStateDto> result = await FreeJewelsService.DevNextDayAsync();
        _busy = false;
        if (this == null || !IsShown) return;
        // Only a failure shows a message; a success just redraws.
        if (!result.Ok) SetStatus(result.Message);
        Redraw();
    }

    private void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // A null or empty message clears the label and also hides it.
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
