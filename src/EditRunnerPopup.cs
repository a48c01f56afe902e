/*
 * Edits the current runner profile and, for guests, links an email account. OnShow fills the
 * fields from ProfileService.Last, falling back to LaravelSession for the name and guest flag when
 * no profile is cached. The upgrade section is shown only for guests. Save and Link both go
 * through RunAsync, which refuses to start while another action runs and disables every button and
 * text field in the dialog until it ends. SaveAsync validates locally and sends only the values
 * that changed, and LinkAsync publishes the user returned by the link call.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Edits the runner's name and two-letter country code, and offers
/// guests an account upgrade by email and password.
/// </summary>
public class EditRunnerPopup : UITKPopup
{
    /// <summary>
    /// Three to 24 ASCII letters, digits or underscores. The 24 matches the maxLength set on the
    /// name field in OnBind.
    /// </summary>
    private static readonly Regex NamePattern = new Regex("^[A-Za-z0-9_]{3,24}$");
    /// <summary>
    /// Exactly two ASCII letters. Input is upper-cased before the check, so "de" passes as "DE".
    /// </summary>
    private static readonly Regex CountryPattern = new Regex("^[A-Za-z]{2}$");

    private TextField _name;
    private TextField _country;
    private TextField _email;
    private TextField _password;
    private VisualElement _upgrade;
    private VisualElement _dialog;
    private Label _status;
    private bool _busy;

    protected override void OnBind(VisualElement root)
    {
        _dialog = root.Q<VisualElement>("Dialog");
        _name = root.Q<TextField>("NameField");
        _country = root.Q<TextField>("CountryField");
        _email = root.Q<TextField>("LinkEmail");
        _password = root.Q<TextField>("LinkPassword");
        _upgrade = root.Q<VisualElement>("Upgrade");
        _status = root.Q<Label>("Status");

        if (_password != null) _password.isPasswordField = true;
        if (_name != null) _name.maxLength = 24;
        if (_country != null) _country.maxLength = 2;

        var save = root.Q<Button>("Save");
        if (save != null) save.clicked += () => RunAsync(SaveAsync);
        var link = root.Q<Button>("Link");
        if (link != null) link.clicked += () => RunAsync(LinkAsync);
    }

    public override void OnShow(UITKPopupData data)
    {
        UserDto user = ProfileService.Last;
        string username = user != null ? user.Username : LaravelSession.Username;
        bool guest = user != null ? user.IsGuest : LaravelSession.IsGuest;

        if (_name != null) _name.value = username ?? string.Empty;
        // Without a cached profile the country starts empty, which SaveAsync treats as leaving it
        // unchanged.
        if (_country != null) _country.value = user != null ? (user.Country ?? string.Empty) : string.Empty;
        if (_email != null) _email.value = string.Empty;
        if (_password != null) _password.value = string.Empty;
        _upgrade?.EnableInClassList("is-hidden", !guest);
        SetStatus(string.Empty);
        // Clears any busy state left over from a previous opening.
        SetBusy(false);
    }

    private async Task SaveAsync()
    {
        UserDto user = ProfileService.Last;
        string current = user != null ? user.Username : LaravelSession.Username;
        string name = _name?.value?.Trim() ?? string.Empty;
        // Trimmed and upper-cased, so " fr " becomes "FR".
        string country = _country?.value?.Trim().ToUpperInvariant() ?? string.Empty;

        if (!NamePattern.IsMatch(name))
        {
            SetStatus(L10n.Get("edit_runner.err.name"));
            return;
        }
        // An empty code leaves the country unchanged.
        if (country.Length > 0 && !CountryPattern.IsMatch(country))
        {
            SetStatus(L10n.Get("edit_runner.err.country"));
            return;
        }

        // Unchanged values are passed as null. With the name "Runner_1" left as is and "FR" typed
        // where the stored code is "FR", both values are null and the popup closes without a
        // request.
        string nameToSave = name != current ? name : null;
        // With no cached profile the comparison is against null, so any non-empty code is sent.
        string countryToSave = country.Length > 0 && country != (user != null ? user.Country : null)
            ? country
            : null;
        if (nameToSave == null && countryToSave == null)
        {
            Hide();
            return;
        }

        SetStatus(L10n.Get("edit_runner.status.saving"));
        ApiResult<UserDto> result = await ProfileService.UpdateAsync(nameToSave, countryToSave);
        // Stops if the popup was destroyed or hidden while the update was pending.
        if (this == null || !IsShown) return;
        if (!result.Ok)
        {
            // A failed update keeps the popup open with the server message; only success closes
            // it.
            SetStatus(result.Message);
            return;
        }
        Hide();
    }

    private async Task LinkAsync()
    {
        // The email is trimmed but the password is sent as typed. A whitespace-only password is
        // still rejected below.
        string email = _email?.value?.Trim();
        string password = _password?.value;
        if (string.IsNullOrWhiteSpace(email))
        {
            SetStatus(L10n.Get("edit_runner.err.enter_email"));
            return;
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            SetStatus(L10n.Get("email.err.choose_password"));
            return;
        }

        SetStatus(L10n.Get("edit_runner.status.saving_account"));
        AuthFlow.ConfigureApi();
        ApiResult<LinkResponse> response = await EmailAuthService.LinkAsync(email, password);
        if (this == null || !IsShown) return;
        if (!response.Ok)
        {
            SetStatus(response.Message);
            return;
        }
        // On success the returned user, possibly null, is published and the upgrade section is
        // hidden. The popup stays open to show the confirmation.
        ProfileService.Publish(response.Data?.User);
        _upgrade?.AddToClassList("is-hidden");
        SetStatus(L10n.Get("edit_runner.status.account_saved"));
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A second click while busy is dropped, not queued.
        if (_busy) return;
        SetBusy(true);
        try
        {
            await action();
        }
        finally
        {
            // The modal can close while a request is in flight; re-arming
            // a destroyed popup would throw, and resetting `_busy` keeps
            // the next open usable.
            if (this != null) SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        if (_dialog == null) return;
        // This also disables Save and Link, because they sit inside the dialog. Without a dialog
        // element only the flag changes.
        _dialog.Query<Button>().ForEach(b => b.SetEnabled(!busy));
        _dialog.Query<TextField>().ForEach(f => f.SetEnabled(!busy));
    }

    private void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }
}
