// Pick one of a handful of curated reason chips, leave an optional note, send it.

using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Runs a report form for one player. OnShow resets this shared popup from the
/// ReportPlayerPopupData it receives and loads the reason chips if none are cached. A chip click
/// sets the chosen reason, and Submit sends that reason, the note and the match id through
/// ModerationService. While sending, every dialog button and the note are disabled. Success or a
/// report_cooldown failure closes this popup and opens the Message popup; any other failure stays
/// open and shows its message.
/// </summary>
public class ReportPlayerPopupData : UITKPopupData
{
    public string NakamaUserId;
    public string Username;
    public string MatchId;
}

public class ReportPlayerPopup : UITKPopup
{
    private const string SelectedClass = "is-selected";

    private Label _target;
    private VisualElement _reasons;
    private TextField _note;
    private Label _status;
    private VisualElement _dialog;

    private readonly List<Button> _reasonButtons = new List<Button>();
    private string _reason;
    private bool _busy;

    protected override void OnBind(VisualElement root)
    {
        _dialog = root.Q<VisualElement>("Dialog");
        _target = root.Q<Label>("Target");
        _reasons = root.Q<VisualElement>("Reasons");
        _note = root.Q<TextField>("Note");
        _status = root.Q<Label>("Status");

        if (_note != null) _note.maxLength = 280;

        Button cancel = root.Q<Button>("Cancel");
        if (cancel != null) cancel.clicked += () => { if (!_busy) Hide(); };

        Button submit = root.Q<Button>("Submit");
        if (submit != null) submit.clicked += () => SubmitAsync();

        // OnShow fetches reasons only while this list is empty, so clearing it here makes the next
        // show load them.
        _reasonButtons.Clear();
    }

    public override void OnShow(UITKPopupData data)
    {
        // Every time, not once: the popup is one shared instance, so whatever it was holding -
        // the last target and the last typed note - belongs to somebody else now.
        ReportPlayerPopupData report = data as ReportPlayerPopupData;

        if (_target != null)
            _target.text = report != null ? report.Username : string.Empty;

        if (_note != null) _note.value = string.Empty;

        _reason = null;
        SelectReason(null);
        SetStatus(string.Empty);
        SetBusy(false);

        // One fetch per popup setup; a reopen reuses the cached chips.
        if (_reasonButtons.Count == 0) LoadReasonsAsync();
    }

    private async Task LoadReasonsAsync()
    {
        SetStatus(L10n.Get("report.status.loading"));

        ApiResult<List<ReportReasonDto>> result = await ModerationService.ReasonsAsync();
        // After the await the popup may be destroyed or hidden, so nothing is touched. The chips
        // stay uncached, and the next show fetches again.
        if (this == null || !IsShown) return;

        // On failure the old chips are kept, so an empty list means the next show retries.
        if (!result.Ok) { SetStatus(result.Message); return; }

        _reasons?.Clear();
        _reasonButtons.Clear();

        foreach (ReportReasonDto reason in result.Data)
        {
            string key = reason.Key;
            // userData holds the key so SelectReason can match a chip to the chosen reason.
            Button chip = new Button(() => SelectReason(key)) { text = reason.Label, userData = key };
            chip.AddToClassList("btn");
            chip.AddToClassList("rp__reason");
            _reasons?.Add(chip);
            _reasonButtons.Add(chip);
        }

        SetStatus(string.Empty);
    }

    /// <summary>
    /// A null key clears the highlight on every chip.
    /// </summary>
    private void SelectReason(string key)
    {
        _reason = key;
        foreach (Button chip in _reasonButtons)
            chip.EnableInClassList(SelectedClass, key != null && (string)chip.userData == key);
    }

    private async Task SubmitAsync()
    {
        if (_busy) return;

        ReportPlayerPopupData data = CurrentData as ReportPlayerPopupData;
        // Without report data there is nobody to report, so the popup just closes.
        if (data == null) { Hide(); return; }

        if (string.IsNullOrEmpty(_reason))
        {
            SetStatus(L10n.Get("report.err.choose_reason"));
            return;
        }

        SetBusy(true);
        SetStatus(L10n.Get("report.status.sending"));

        ApiResult<ReportCreatedDto> result = await ModerationService.ReportAsync(
            data.NakamaUserId, _reason, _note?.value, data.MatchId);

        // Returning here skips SetBusy(false), but the next OnShow resets the busy state anyway.
        if (this == null || !IsShown) return;
        SetBusy(false);

        // A cooldown still tells you who's blocked, so it ends on the message popup too.
        if (!result.Ok && !result.Failed("report_cooldown"))
        {
            SetStatus(result.Message);
            return;
        }

        string username = data.Username;
        // Without returned data, blocked follows the failure. For example, a report_cooldown
        // failure with no data counts as blocked, while a success with Blocked false does not.
        bool blocked = result.Data != null ? result.Data.Blocked : !result.Ok;
        string body = result.Ok ? L10n.Get("report.sent.body") : result.Message;
        if (blocked) body += " " + L10n.Get("report.sent.blocked", username);

        UITKPopupRouter router = Router;
        // The Message popup opens in the Hide callback, using the router read before hiding began.
        Hide(() => router?.Show("Message", new MessagePopupData
        {
            Title   = L10n.Get(result.Ok ? "report.sent.title" : "report.already_reported.title"),
            Body    = body,
            Primary = L10n.Get("common.ok"),
            Style   = "update"
        }));
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // This covers every button under Dialog: chips, Cancel and Submit.
        _dialog?.Query<Button>().ForEach(b => b.SetEnabled(!busy));
        _note?.SetEnabled(!busy);
    }

    private void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // The label stays hidden whenever there is no message to show.
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
