using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The claim on a checkpoint beacon, answered in a few seconds.
///
/// RISK banks nothing now: the next reached checkpoint does. The timer
/// running out counts as SAVE.
/// </summary>
public class SaveOrRiskPopup : UITKPopup
{
    /// <summary>Marks the popup while an online game runs under it.</summary>
    const string LiveClass = "save-risk--live";
    const string HiddenClass = "is-hidden";

    static readonly Color RingColor = new(0.96f, 0.63f, 0.24f, 1f);
    static readonly Color RingWarnColor = new(0.945f, 0.33f, 0.31f, 1f);

    /// <summary>
    /// How often the countdown is repainted. A question lasts only a few
    /// seconds, so once a frame is the readable speed, and a Tick against a
    /// hidden popup costs nothing.
    /// </summary>
    const int TickMilliseconds = 16;

    /// <summary>Below this the ring turns warning colour.</summary>
    const float RingWarnSeconds = 1.5f;

    Label _payout;
    Label _badgeValue;
    RadialFill _ring;
    Label _timerValue;
    Label _saveSub;
    Label _saveLoss;
    Label _riskGain1;
    Label _riskGain2;
    Label _riskLoss;
    IVisualElementScheduledItem _tick;

    int _shownIndex = -1;
    int _shownSeconds = -1;
    int _shownRisk = -1;
    bool _warned;

    protected override void OnBind(VisualElement root)
    {
        _payout = root.Q<Label>("Payout");
        _badgeValue = root.Q<Label>("BadgeValue");
        _ring = root.Q<RadialFill>("TimerRing");
        _timerValue = root.Q<Label>("TimerValue");
        _saveSub = root.Q<Label>("SaveSub");
        _saveLoss = root.Q<Label>("SaveLoss");
        _riskGain1 = root.Q<Label>("RiskGain1");
        _riskGain2 = root.Q<Label>("RiskGain2");
        _riskLoss = root.Q<Label>("RiskLoss");

        var save = root.Q<Button>("Save");
        if (save != null) save.clicked += () => Answer(save: true);
        var risk = root.Q<Button>("Risk");
        if (risk != null) risk.clicked += () => Answer(save: false);

        bool live = GlobalScript.CurrentGameMode.IsOnline();
        root.EnableInClassList(LiveClass, live);
        if (live)
        {
            // Online the game goes on underneath: the root and the scrim
            // let touches through to the HUD.
            root.pickingMode = PickingMode.Ignore;
            var scrim = root.Q<VisualElement>("Scrim");
            if (scrim != null) scrim.pickingMode = PickingMode.Ignore;
        }

        // The schedule is built once per bind and paused until a show, so it runs only while a
        // question is on screen.
        _tick = root.schedule.Execute(Tick).Every(TickMilliseconds);
        _tick.Pause();
    }

    public override void OnShow(UITKPopupData data)
    {
        // The index is captured before anything else so Fill, Tick and Answer all test against the
        // question this show belongs to; Tick hides the popup as soon as the pending index moves
        // on.
        _shownIndex = SaveOrRisk.PendingIndex;
        // Minus one never matches a real value, so the first Tick after a show always writes the
        // timer and the badge.
        _shownSeconds = _shownRisk = -1;
        _warned = false;
        if (_ring != null) _ring.FillColor = RingColor;
        Fill();
        // Reported before the first Tick and before the schedule resumes, so the countdown is
        // painted from the state that exists once the question is marked shown.
        SaveOrRisk.Shown();
        Tick();
        _tick?.Resume();
    }

    public override void OnHidden()
    {
        _tick?.Pause();
        // Clearing the index makes any late press or Tick on a hidden popup a no-op.
        _shownIndex = -1;
    }

    /// <summary>
    /// Answers the shown question. A press cannot belong to any other
    /// question: the popup only runs for one <see cref="SaveOrRisk.PendingIndex"/>.
    /// </summary>
    void Answer(bool save)
    {
        // A press arriving after the question changed or the popup closed is dropped instead of
        // answering a different question.
        if (!IsShown || SaveOrRisk.PendingIndex != _shownIndex) return;
        SaveOrRisk.Choose(save);
        Hide(null);
    }

    /// <summary>The two cards' copy, the bonus and the badge, freshly. Called once per show - the lines cannot change while it is open.</summary>
    void Fill()
    {
        var player = MatchSession.Player;
        // Height is rounded to whole units and floored at zero; with no player it reads 0.
        int height = player != null ? Mathf.Max(0, Mathf.RoundToInt(player.transform.position.y)) : 0;

        Write(_saveSub, L10n.Get("save_risk.save.sub", height));
        int streak = SaveOrRisk.Streak;
        Write(_saveLoss, streak > 0
            ? L10n.Get("save_risk.save.ends_streak", streak)
            : L10n.Get("save_risk.save.no_bonus"));

        int coins = SaveOrRisk.NextRiskCoins;
        Write(_riskGain1, coins > 0 ? L10n.Get("save_risk.risk.coins", coins) : L10n.Get("save_risk.risk.no_coins"));
        // The multiplier note reads only in a streak that pays coins.
        Write(_riskGain2, streak > 0 && coins > 0
            ? L10n.Get("save_risk.risk.perk_streak", SaveOrRisk.NextMultiplier.ToString("0.#", CultureInfo.InvariantCulture))
            : L10n.Get("save_risk.risk.perk"));
        int anchor = SaveOrRisk.AnchorIndex;
        // The anchor is a zero-based index shown one-based, so anchor 2 reads as checkpoint 3;
        // anchor 0 reads as the start.
        Write(_riskLoss, anchor > 0
            ? L10n.Get("save_risk.risk.loss_checkpoint", anchor + 1)
            : L10n.Get("save_risk.risk.loss_start"));

        // Hidden rather than removed, so the popup's height - and so the
        // panel's place on the canvas - is the same with or without a payout.
        string line = SaveOrRisk.TryGetPayoutFor(_shownIndex, out var payout) ? SaveOrRisk.Describe(payout) : null;
        if (_payout != null)
        {
            _payout.text = line ?? string.Empty;
            _payout.EnableInClassList(HiddenClass, string.IsNullOrEmpty(line));
        }
    }

    /// <summary>
    /// Repaints the countdown and the badge. It also watches the pending
    /// question, so a question that ended behind the popup cannot leave it open.
    /// </summary>
    void Tick()
    {
        if (!IsShown) return;
        if (SaveOrRisk.PendingIndex != _shownIndex || _shownIndex < 0)
        {
            Hide(null);
            return;
        }

        float seconds = SaveOrRisk.SecondsLeft;

        if (_ring != null)
        {
            // A zero decision length empties the ring instead of dividing by zero.
            _ring.Value = SaveOrRisk.DecisionSeconds > 0f ? seconds / SaveOrRisk.DecisionSeconds : 0f;
            bool warn = seconds <= RingWarnSeconds;
            // The colour is only assigned when the warning state flips, not on every tick.
            if (warn != _warned)
            {
                _warned = warn;
                _ring.FillColor = warn ? RingWarnColor : RingColor;
            }
        }

        // Rounding up keeps the label from reading 0 while time remains: 0.2 seconds shows as 1.
        int secondsShown = Mathf.CeilToInt(seconds);
        if (secondsShown != _shownSeconds)
        {
            _shownSeconds = secondsShown;
            Write(_timerValue, L10n.Get("save_risk.timer", secondsShown));
        }

        // The badge is repainted only when the percent changes.
        int risk = MatchSession.RiskPercent;
        if (risk != _shownRisk)
        {
            _shownRisk = risk;
            Write(_badgeValue, L10n.Get("save_risk.badge_value", risk));
        }
    }

    static void Write(Label label, string text)
    {
        if (label != null) label.text = text;
    }
}
