using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The ban to show. When it is missing the popup falls back to
/// ModerationService.ActiveBan.</summary>
public class BannedPopupData : UITKPopupData
{
    public BanDto Ban;
}

/// <summary>
/// What a banned player reads: the reason, how long, and the appeal.
///
/// Two states, told apart by BanDto.Appeal, which is the whole decision:
///   - no appeal yet: write it.
///   - an appeal exists: show how it went and never send another one.
///
/// Dismissing is allowed in both states. Trapping a banned player in a box stops
/// them being able to do anything at all, which is the opposite of the point.
/// </summary>
public class BannedPopup : UITKPopup
{
    private Label _reason;
    private Label _until;
    private Label _strike;
    private VisualElement _form;
    private TextField _text;
    private Label _state;
    private Label _status;
    private Button _send;
    private bool _busy;

    protected override void OnBind(VisualElement root)
    {
        _reason = root.Q<Label>("Reason");
        _until = root.Q<Label>("Until");
        _strike = root.Q<Label>("Strike");
        _form = root.Q<VisualElement>("AppealForm");
        _text = root.Q<TextField>("AppealText");
        _state = root.Q<Label>("AppealState");
        _status = root.Q<Label>("Status");
        _send = root.Q<Button>("SendAppeal");

        if (_text != null)
        {
            // Caps the appeal at 1000 characters on the client.
            _text.maxLength = 1000;
        }

        if (_send != null)
        {
            // Not awaited; SendAsync guards itself with _busy against double clicks.
            _send.clicked += () => { SendAsync(); };
        }

        Button close = root.Q<Button>("Close");

        if (close != null)
        {
            // Closing is blocked while an appeal is sending, so the result has a popup to land on.
            close.clicked += () => { if (!_busy) Hide(); };
        }
    }

    public override void OnShow(UITKPopupData data)
    {
        if (_text != null)
        {
            _text.value = string.Empty;
        }

        SetStatus(string.Empty);
        // Passed data wins; with none, the service's current ban is shown, and with neither every
        // field clears.
        Render((data as BannedPopupData)?.Ban ?? ModerationService.ActiveBan);
    }

    private void Render(BanDto ban)
    {
        if (_reason != null)
        {
            _reason.text = ban?.Reason ?? string.Empty;
        }

        if (_until != null)
        {
            _until.text = ban == null
                ? string.Empty
                : ban.Permanent
                    ? L10n.Get("banned.permanent")
                    : L10n.Get("banned.until", ModerationService.Until(ban).ToUpperInvariant());
        }

        // Counting up toward the permanent step. Only shown while climbing, or
        // once the step has been reached.
        string strike = StrikeLine(ban);

        if (_strike != null)
        {
            _strike.text = strike ?? string.Empty;
            _strike.EnableInClassList("is-hidden", strike == null);
        }

        // An appeal switches the form off and the outcome on.
        bool hasAppeal = ban?.Appeal != null;

        _form?.EnableInClassList("is-hidden", hasAppeal);
        _send?.EnableInClassList("is-hidden", hasAppeal);
        _state?.EnableInClassList("is-hidden", !hasAppeal);

        if (_state != null && hasAppeal)
        {
            _state.text = AppealLine(ban.Appeal);
        }
    }

    private static string StrikeLine(BanDto ban)
    {
        // Strike counting only shows when both the count and the threshold are positive.
        if (ban == null || ban.Strike <= 0 || ban.PermanentAfter <= 0)
        {
            return null;
        }

        // Reaching the step makes the ban permanent, so describing that as
        // approaching the step would describe something impossible.
        if (ban.Permanent)
        {
            // A permanent ban reached below the threshold shows no strike line.
            return ban.Strike >= ban.PermanentAfter ? L10n.Get("banned.strike.permanent", ban.Strike) : null;
        }

        return ban.Strike < ban.PermanentAfter
            ? L10n.Get("banned.strike", ban.Strike, ban.PermanentAfter)
            : null;
    }

    private static string AppealLine(BanAppealDto appeal)
    {
        string outcome = appeal.Status switch
        {
            "accepted" => L10n.Get("banned.appeal.accepted"),
            "rejected" => L10n.Get("banned.appeal.rejected"),
            _ => L10n.Get("banned.appeal.pending"),
        };

        // Example: status "rejected" with note "spam" gives the rejected text, a newline, then
        // "spam" in quotes.
        return string.IsNullOrEmpty(appeal.ResolutionNote) ? outcome : $"{outcome}\n\"{appeal.ResolutionNote}\"";
    }

    private async Task SendAsync()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        _send?.SetEnabled(false);
        SetStatus(L10n.Get("report.status.sending"));

        // The router is captured before the await, so the accepted message can still be shown
        // after this popup closes.
        UITKPopupRouter router = Router;
        ApiResult<BanAppealDto> result = await ModerationService.AppealAsync(_text?.value);

        // The popup may have been destroyed during the request; Unity's null check catches that.
        if (this == null)
        {
            return;
        }

        _busy = false;
        _send?.SetEnabled(true);

        // An accepted appeal lifts the ban, so say so rather than show the form again.
        if (result.Ok && result.Data != null && result.Data.Status == "accepted")
        {
            router?.Show("Message", new MessagePopupData
            {
                Title = L10n.Get("banned.appeal.granted.title"),
                Body = L10n.Get("banned.appeal.granted.body"),
                Primary = L10n.Get("common.ok"),
                Style = "update",
            });

            return;
        }

        // After an await the popup may be hidden; status and rendering are then skipped.
        if (!IsShown)
        {
            return;
        }

        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }

        SetStatus(string.Empty);
        // Rerenders from the service, which is expected to hold the appeal just sent, switching to
        // the outcome view.
        Render(ModerationService.ActiveBan);
    }

    private void SetStatus(string message)
    {
        if (_status == null)
        {
            return;
        }

        _status.text = message ?? string.Empty;
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
