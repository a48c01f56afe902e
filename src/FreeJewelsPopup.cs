/*
 * Shows a daily ladder of rewarded-ad steps and a referral-code panel, redrawing both from
 * FreeJewelsService.Current whenever the service raises Changed. OnBind caches the named elements
 * and wires the buttons. OnShow subscribes to Changed, clears the status, draws from whatever
 * state is cached, and asks the service to refresh; OnHidden unsubscribes. Watch, Apply and
 * DevNextDay are async handlers that share the _busy flag so only one request runs at a time, and
 * after awaiting they check that the popup still exists before touching the UI. The status line
 * and the rounds note share one slot, so showing one hides the other.
 */
using TELVOVIO.AI;
using TELVOVIO.Progression.Live;
using UnityEngine;
using UnityEngine.UIElements;

public class FreeJewelsPopup : UITKPopup
{
    VisualElement _rows;
    VisualElement _nodes;
    Label _today;
    Label _roundsNote;
    Label _status;
    Label _inviteBody;
    Label _code;
    VisualElement _enter;
    TextField _codeField;
    VisualElement _dev;

    /// <summary>
    /// Set while an ad or request is in flight. It blocks re-entry into the action handlers,
    /// disables any Watch button built meanwhile, and stops DrawAds from posting its own info
    /// messages.
    /// </summary>
    bool _busy;

    protected override void OnBind(VisualElement root)
    {
        _rows = root.Q<VisualElement>("Rows");
        _nodes = root.Q<VisualElement>("Nodes");
        _today = root.Q<Label>("Today");
        _roundsNote = root.Q<Label>("RoundsNote");
        _status = root.Q<Label>("Status");
        _inviteBody = root.Q<Label>("InviteBody");
        _code = root.Q<Label>("Code");
        _enter = root.Q<VisualElement>("Enter");
        _codeField = root.Q<TextField>("CodeField");
        _dev = root.Q<VisualElement>("Dev");

        var inviteTitle = root.Q<Label>("InviteTitle");
        if (inviteTitle != null) inviteTitle.text = L10n.Get("rewards.invite.title");

        Click(root, "NoThanks", () => Hide());
        Click(root, "Copy", Copy);
        Click(root, "Apply", Apply);
        Click(root, "DevNextDay", DevNextDay);
    }

    /// <summary>
    /// A button missing from the layout is skipped, so a layout may leave out any of these, such as
    /// the dev button.
    /// </summary>
    static void Click(VisualElement root, string name, System.Action action)
    {
        var button = root.Q<Button>(name);
        if (button != null) button.clicked += action;
    }

    public override void OnShow(UITKPopupData data)
    {
        // Subscribing before RefreshAsync lets the refreshed state trigger a redraw. Clearing the
        // status first lets DrawAds post its info messages again on this showing.
        FreeJewelsService.Changed += Redraw;
        SetStatus(null);
        Redraw();
        FreeJewelsService.RefreshAsync();
    }

    public override void OnHidden()
    {
        // Pairs with the subscription in OnShow; without it every showing would add one more
        // handler.
        FreeJewelsService.Changed -= Redraw;
    }

    void Redraw()
    {
        // DrawAds uses _rows without a null check, so nothing is drawn until it is bound.
        if (_rows == null) return;

        var state = FreeJewelsService.Current;
        // The dev panel stays hidden while there is no state or the state is not flagged Dev.
        _dev?.EnableInClassList("is-hidden", state == null || !state.Dev);

        DrawAds(state?.Ads);
        DrawInvite(state?.Referral);
    }

    void DrawAds(RewardedAdsDto ads)
    {
        _rows.Clear();
        _nodes?.Clear();

        // With no steps, both lists are left empty and the labels keep their previous text.
        if (ads?.Steps == null || ads.Steps.Count == 0) return;

        int steps = ads.Steps.Count;
        // ads.Watched counts every ad watched today, so completed rounds are subtracted to get
        // progress in this round. Example: 3 steps, Watched 4, Next.Round 2 gives watched = 4 - 3
        // = 1, so row 1 is done and row 2 is next. When Next is null, every row is done and the
        // last round is shown, at least 1.
        bool allRoundsDone = ads.Next == null;
        int round = allRoundsDone ? Mathf.Max(1, ads.Rounds) : ads.Next.Round;
        int watched = allRoundsDone ? steps : ads.Watched - (round - 1) * steps;

        for (int i = 0; i < ads.Steps.Count; i++)
        {
            string state;
            // Only the first unwatched row can be active, and only while ads are available;
            // everything after it is locked.
            if (i < watched) state = "done";
            else if (i == watched && ads.Available) state = "active";
            else state = "locked";

            // ahead is the distance from the first unwatched row, so ahead 1 marks the row just
            // after it.
            _rows.Add(BuildRow(i + 1, ads.Steps[i], state, ahead: i - watched));
        }

        // Each step gets one node, and every step after the first also gets a link before its
        // node, so 4 steps give 4 nodes and 3 links. A link is marked done when the node it leads
        // to is done.
        if (_nodes != null)
        {
            for (int i = 0; i < ads.Steps.Count; i++)
            {
                if (i > 0)
                {
                    var link = new VisualElement { pickingMode = PickingMode.Ignore };
                    link.AddToClassList("fj-node__link");
                    link.EnableInClassList("fj-node__link--done", i < watched);
                    _nodes.Add(link);
                }

                var node = new VisualElement { pickingMode = PickingMode.Ignore };
                node.AddToClassList("fj-node");
                node.EnableInClassList("fj-node--done", i < watched);
                _nodes.Add(node);
            }
        }

        // Uses the day-wide count, not the per-round count.
        if (_today != null) _today.text = L10n.Get("rewards.ads.today", ads.Watched, ads.Max);

        if (_roundsNote != null)
        {
            _roundsNote.text = L10n.Get("rewards.ads.rounds_note", round, Mathf.Max(1, ads.Rounds));
        }

        // Info messages appear only when the status is empty and nothing is in flight. This way
        // the result message set by Watch or Apply survives the redraw that follows it.
        if (!_busy && string.IsNullOrEmpty(_status?.text))
        {
            if (!ads.Available)
            {
                ShowInfo(L10n.Get("rewards.ads.unavailable"));
            }
            else if (allRoundsDone)
            {
                ShowInfo(L10n.Get("rewards.ads.done_today"));
            }
        }
    }

    /// <summary>
    /// The row gets a modifier class from the state, such as fj-row--active, plus one side element:
    /// a tick, the Watch button, or a lock.
    /// </summary>
    VisualElement BuildRow(int step, int jewels, string state, int ahead)
    {
        var row = new VisualElement();
        row.AddToClassList(Klass.Row);
        row.AddToClassList(Klass.Row + "--" + state);

        var bar = new VisualElement();
        bar.AddToClassList(Klass.RowBar);
        row.Add(bar);

        var icon = Make<VisualElement>(Klass.RowIcon);
        var text = MakeLabel(Klass.RowText, step == 1 ? L10n.Get("rewards.ads.row_one") : L10n.Get("rewards.ads.row_many", step));
        var count = MakeLabel(Klass.RowCount, L10n.Get("rewards.jewels_amount", jewels));
        var gems = Make<VisualElement>(Klass.RowGems);

        bar.Add(icon);
        bar.Add(text);
        bar.Add(count);
        bar.Add(gems);

        var side = Make<VisualElement>(Klass.RowSide);
        row.Add(side);

        switch (state)
        {
            case "done":
                side.Add(Make<VisualElement>(Klass.RowTick));
                break;
            case "active":
                side.Add(MakeWatchButton());
                break;
            default:
                side.Add(Make<VisualElement>(Klass.RowLock));
                // Only the locked row right after the next one gets the one-more hint.
                if (ahead == 1) side.Add(MakeLabel(Klass.RowHint, L10n.Get("rewards.ads.one_more")));
                break;
        }

        return row;
    }

    Button MakeWatchButton()
    {
        var watch = new Button();
        watch.AddToClassList(Klass.Button);
        watch.AddToClassList(Klass.ButtonSlant);
        watch.AddToClassList(Klass.ButtonSlantProminent);
        watch.AddToClassList(Klass.RowWatch);
        watch.Add(Make<VisualElement>(Klass.ButtonGlow));
        watch.Add(Make<VisualElement>(Klass.ButtonRing));
        watch.Add(MakeLabel(Klass.ButtonLabel, L10n.Get("rewards.ads.watch")));
        // Watch sets _busy and redraws before the ad plays, so the button on screen during
        // playback is disabled.
        watch.SetEnabled(!_busy);
        watch.clicked += Watch;
        return watch;
    }

    void DrawInvite(ReferralDto referral)
    {
        if (referral == null) return;

        // A placeholder is shown until the player has a code.
        if (_code != null) _code.text = string.IsNullOrEmpty(referral.Code) ? "--------" : referral.Code;

        if (_inviteBody != null)
        {
            // Once anyone has been invited, the body switches to the progress text with the
            // counts.
            _inviteBody.text = referral.Invited > 0
                ? L10n.Get("rewards.invite.body_progress", referral.Jewels, referral.Invited, referral.Earned)
                : L10n.Get("rewards.invite.body", referral.Jewels);
        }

        // The code-entry area appears only when the state allows entering a code.
        _enter?.EnableInClassList("is-hidden", !referral.CanEnterCode);
    }

    async void Watch()
    {
        // Also refuses while an ad is already showing, even if it was started elsewhere.
        if (_busy || RewardedAds.IsShowing) return;

        _busy = true;
        SetStatus(L10n.Get("rewards.ads.playing"));
        Redraw();

        RewardedAdResult result = await RewardedAds.ShowAsync();
        // Unity's destroyed-object check; the popup can be destroyed while the ad plays.
        if (this == null) return;

        // An ad that did not complete is never claimed.
        if (!result.Completed)
        {
            _busy = false;
            SetStatus(L10n.Get("rewards.ads.not_finished"));
            Redraw();
            return;
        }

        ApiResult<RewardsStateDto> response = await FreeJewelsService.ClaimAdAsync(result);

        // _busy is cleared before the shown check, so a popup hidden mid-request is not left
        // locked.
        _busy = false;
        if (this == null || !IsShown) return;

        if (response.Ok)
        {
            GameFeel.ChallengeReward();
            // The earned message appears only if the response carries ad data. Otherwise the
            // status is cleared, which lets DrawAds post its own info.
            SetStatus(response.Data?.Ad != null ? L10n.Get("rewards.ads.earned", response.Data.Ad.Jewels) : null);
        }
        else
        {
            GameFeel.UiError();
            SetStatus(response.Message);
        }

        Redraw();
    }

    void Copy()
    {
        // Reads the code from service state, not from the label, so the placeholder dashes are
        // never copied.
        string code = FreeJewelsService.Current?.Referral?.Code;
        if (string.IsNullOrEmpty(code)) return;

        GUIUtility.systemCopyBuffer = code;
        SetStatus(L10n.Get("rewards.invite.copied"));
    }

    async void Apply()
    {
        if (_busy || _codeField == null) return;

        // Input is trimmed, and blank input is ignored without a message.
        string code = _codeField.value?.Trim();
        if (string.IsNullOrEmpty(code)) return;

        _busy = true;
        ApiResult<RewardsStateDto> response = await FreeJewelsService.EnterReferralAsync(code);

        _busy = false;
        if (this == null || !IsShown) return;

        if (response.Ok)
        {
            _codeField.value = string.Empty;
            // Names the inviter returned by the server, or the typed code if none came back.
            SetStatus(L10n.Get("rewards.invite.applied", response.Data?.Referral?.InvitedBy ?? code));
        }
        else
        {
            GameFeel.UiError();
            SetStatus(response.Message);
        }

        Redraw();
    }

    async void DevNextDay()
    {
        if (_busy) return;

        _busy = true;
        ApiResult<RewardsStateDto> response = await FreeJewelsService.DevNextDayAsync();

        _busy = false;
        if (this == null || !IsShown) return;

        // On success the status is cleared, so the redraw can post the info messages for the new
        // day.
        SetStatus(response.Ok ? null : response.Message);
        Redraw();
    }

    /// <summary>
    /// Unlike SetStatus, this always shows the line. DrawAds uses it for messages that then persist
    /// until SetStatus clears them.
    /// </summary>
    void ShowInfo(string message)
    {
        if (_status == null) return;
        _status.text = message;
        ShowStatusLine(true);
    }

    void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // An empty or null message hides the status line and brings the rounds note back.
        ShowStatusLine(!string.IsNullOrEmpty(message));
    }

    void ShowStatusLine(bool shown)
    {
        _status.EnableInClassList("is-hidden", !shown);
        _roundsNote?.EnableInClassList("is-hidden", shown);
    }

    /// <summary>
    /// Decorative parts ignore picking so they do not catch clicks. The Watch button is created
    /// with new Button instead, so it stays clickable.
    /// </summary>
    static T Make<T>(string className) where T : VisualElement, new()
    {
        var element = new T { pickingMode = PickingMode.Ignore };
        element.AddToClassList(className);
        return element;
    }

    static Label MakeLabel(string className, string text)
    {
        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList(className);
        return label;
    }

    /// <summary>
    /// Class names derived from the fj-row block and the slanted-button block; note that RowCount
    /// maps to __amount.
    /// </summary>
    static class Klass
    {
        public const string Row = "fj-row";
        public const string RowBar = Row + "__bar";
        public const string RowIcon = Row + "__icon";
        public const string RowText = Row + "__text";
        public const string RowCount = Row + "__amount";
        public const string RowGems = Row + "__gems";
        public const string RowSide = Row + "__side";
        public const string RowTick = Row + "__tick";
        public const string RowLock = Row + "__lock";
        public const string RowHint = Row + "__hint";
        public const string RowWatch = Row + "__watch";

        public const string Button = "btn";
        public const string ButtonSlant = "btn-slant";
        public const string ButtonSlantProminent = "btn-slant--prominent";
        public const string ButtonGlow = "btn-slant__glow";
        public const string ButtonRing = "btn-slant__ring";
        public const string ButtonLabel = "btn-slant__label";
    }
}
