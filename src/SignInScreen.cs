/*
 * Binds four sign-in buttons. Guest sign-in runs through AuthFlow, Email opens the host's popup,
 * and the two provider buttons are wired but hidden. While shown, the screen mirrors AuthFlow's
 * status text into the label and its busy flag into every button's enabled state; OnHidden removes
 * both handlers.
 */
using System;
using UnityEngine.UIElements;

/// <summary>
/// Sign-in screen: guest sign-in, plus provider sign-in where available.
/// </summary>
public class SignInScreen : UITKScreen
{
    private Label _status;
    private Button _guest;
    private Button _email;
    /// <summary>
    /// Empty until OnBind runs, so a SetBusy call before binding does nothing.
    /// </summary>
    private Button[] _all = Array.Empty<Button>();

    protected override void OnBind(VisualElement root)
    {
        _status = root.Q<Label>("Status");

        _guest = root.Q<Button>("Guest");
        _email = root.Q<Button>("Email");
        Button google = root.Q<Button>("Google");
        Button apple = root.Q<Button>("Apple");
        // Includes the hidden provider buttons so that busy state disables all four; null entries
        // are skipped in SetBusy.
        _all = new[] { _guest, _email, google, apple };

        if (_guest != null)
        {
            _guest.clicked += () => AuthFlow.RunAsync(AuthFlow.GuestAsync);
        }
        // The host is looked up at click time; when none is found, the click does nothing.
        if (_email != null) _email.clicked += () => GetComponentInParent<IUITKHost>()?.Popups?.Show("EmailLogin");
        WireProvider(google, "google_play");
        WireProvider(apple, "apple");
        // Neither provider sign-in ships yet: their buttons stay hidden.
        google?.AddToClassList("is-hidden");
        apple?.AddToClassList("is-hidden");

        SetStatus(string.Empty);
    }

    public override void OnShown()
    {
        AuthFlow.StatusChanged += SetStatus;
        AuthFlow.BusyChanged += SetBusy;
        // Clears any message left from an earlier visit and syncs the buttons with a sign-in that
        // may already be running.
        SetStatus(string.Empty);
        SetBusy(AuthFlow.IsBusy);
    }

    public override void OnHidden()
    {
        AuthFlow.StatusChanged -= SetStatus;
        AuthFlow.BusyChanged -= SetBusy;
    }

    private void WireProvider(Button button, string providerKey)
    {
        if (button == null)
        {
            return;
        }
        button.clicked += () =>
        {
            // Availability is checked on each click, and an unavailable provider gets a status
            // message instead of a sign-in attempt.
            if (!AuthFlow.IsProviderAvailable(providerKey))
            {
                SetStatus(L10n.Get("sign_in.provider_unavailable",
                    AuthFlow.DisplayNameFor(providerKey)));
                return;
            }
            AuthFlow.RunAsync(() => AuthFlow.SocialAsync(providerKey));
        };
    }

    private void SetStatus(string message)
    {
        if (_status == null)
        {
            return;
        }
        _status.text = message ?? string.Empty;
        // A null or empty message hides the label.
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }

    private void SetBusy(bool busy)
    {
        foreach (Button button in _all)
        {
            button?.SetEnabled(!busy);
        }
    }
}
