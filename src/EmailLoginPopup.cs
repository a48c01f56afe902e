/*
 * Runs an email sign-in dialog with four steps: sign in, register, enter a verification code, and
 * reset a password. The current step is shown by switching one modifier class per step on the
 * dialog element, so the layout decides what is visible. Every action button hands its flow to
 * AuthFlow.RunAsync. While the popup is shown it listens to AuthFlow's status and busy events to
 * update the status label and lock the inputs. Registering moves to the code step, a reset request
 * moves to the reset step, and a successful verification closes the popup.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class EmailLoginPopup : UITKPopup
{
    /// <summary>
    /// SetStep builds class names from these enum names, so renaming a value changes the class the
    /// layout must match.
    /// </summary>
    private enum Step { SignIn, Register, Code, Reset }

    private TextField _email;
    private TextField _password;
    private TextField _username;
    private TextField _code;
    private Label _status;
    private Label _title;
    private VisualElement _dialogRoot;
    private Step _step;

    protected override void OnBind(VisualElement root)
    {
        _dialogRoot = root.Q<VisualElement>("Dialog");
        _title = root.Q<Label>("Title");
        _status = root.Q<Label>("Status");
        _email = root.Q<TextField>("Email");
        _password = root.Q<TextField>("Password");
        _username = root.Q<TextField>("Username");
        _code = root.Q<TextField>("Code");
        if (_password != null) _password.isPasswordField = true;
        if (_code != null) _code.maxLength = 6;
        Placeholder(_email, L10n.Get("email.placeholder.email"));
        Placeholder(_username, L10n.Get("email.placeholder.display_name"));
        Placeholder(_password, L10n.Get("email.placeholder.password"));
        Placeholder(_code, L10n.Get("email.placeholder.code"));

        Click(root, "SignIn", () => Run(SignInAsync));
        Click(root, "Register", () => Run(RegisterAsync));
        Click(root, "Verify", () => Run(VerifyAsync));
        Click(root, "Resend", () => Run(ResendAsync));
        Click(root, "Forgot", () => Run(ForgotAsync));
        Click(root, "Reset", () => Run(ResetAsync));
        // These two buttons switch steps without sending any request.
        Click(root, "ToRegister", () => SetStep(Step.Register));
        Click(root, "ToSignIn", () => SetStep(Step.SignIn));
    }

    public override void OnShow(UITKPopupData data)
    {
        AuthFlow.StatusChanged += HandleStatusChanged;
        AuthFlow.BusyChanged += HandleBusyChanged;
        // Every opening starts at the sign-in step with a cleared status, whatever step was left
        // last time.
        SetStep(Step.SignIn);
        SetStatus(string.Empty);
        _email?.Focus();
    }

    public override void OnHidden()
    {
        AuthFlow.StatusChanged -= HandleStatusChanged;
        AuthFlow.BusyChanged -= HandleBusyChanged;
    }

    private void SetStep(Step step)
    {
        _step = step;
        if (_dialogRoot == null) return;
        // Exactly one class stays enabled. For Step.Code, "email--code" is added while
        // "email--signin", "email--register" and "email--reset" are removed.
        foreach (Step value in Enum.GetValues(typeof(Step)))
        {
            _dialogRoot.EnableInClassList("email--" + value.ToString().ToLowerInvariant(), value == step);
        }
        if (_title != null) _title.text = TitleFor(step);
        // On the reset step the password field also serves as the new-password field, so only its
        // placeholder changes.
        Placeholder(_password, L10n.Get(step == Step.Reset ? "email.new_password" : "email.placeholder.password"));
        SetStatus(string.Empty);
    }

    private static string TitleFor(Step step)
    {
        switch (step)
        {
            case Step.Register: return L10n.Get("email.create_account");
            case Step.Code: return L10n.Get("email.check_email");
            case Step.Reset: return L10n.Get("email.new_password");
            default: return L10n.Get("email.login");
        }
    }

    // Keeps placeholder text visible while the field is focused;
    // UI Toolkit's default hides it on focus.
    private static void Placeholder(TextField field, string text)
    {
        if (field == null) return;
        field.textEdition.placeholder = text;
        field.textEdition.hidePlaceholderOnFocus = false;
    }

    // --- Flows ------------------------------------------------------------
    private async Task SignInAsync()
    {
        // Require short-circuits, so only the first missing field's message is shown.
        if (!Require(Email, "email.err.enter_email") || !Require(Password, "email.err.enter_password")) return;
        SetStatus(L10n.Get("email.status.signing_in"));
        AuthFlow.ConfigureApi();
        ApiResult<AuthResponse> result = await EmailAuthService.LoginAsync(Email, Password);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }
        await AuthFlow.CompleteSignInAsync(result.Data);
    }

    private async Task RegisterAsync()
    {
        if (!Require(Email, "email.err.enter_email") || !Require(Password, "email.err.choose_password")) return;
        SetStatus(L10n.Get("email.status.creating"));
        AuthFlow.ConfigureApi();
        ApiResult<AuthResponse> result = await EmailAuthService.RegisterAsync(Email, Password, Username);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }
        await AuthFlow.CompleteSignInAsync(result.Data);
        // The code step is entered only after CompleteSignInAsync returns. Changing step clears
        // any status set during sign-in.
        SetStep(Step.Code);
        PrefillDevCode();
    }

    private async Task VerifyAsync()
    {
        if (!Require(Email, "email.err.enter_email") || !Require(Code, "email.err.enter_code")) return;
        SetStatus(L10n.Get("email.status.checking_code"));
        AuthFlow.ConfigureApi();
        ApiResult<OkResponse> result = await EmailAuthService.VerifyAsync(Email, Code);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }
        SetStatus(L10n.Get("email.status.verified"));
        // A verified code closes the popup right after the success status is set.
        Hide();
    }

    private async Task ResendAsync()
    {
        if (!Require(Email, "email.err.enter_email")) return;
        SetStatus(L10n.Get("email.status.sending_code"));
        AuthFlow.ConfigureApi();
        ApiResult<OkResponse> result = await EmailAuthService.ResendAsync(Email);
        // Resend stays on the current step and reports either success or the error.
        SetStatus(result.Ok ? L10n.Get("email.status.code_sent") : result.Message);
    }

    private async Task ForgotAsync()
    {
        if (!Require(Email, "email.err.enter_email")) return;
        SetStatus(L10n.Get("email.status.sending_reset"));
        AuthFlow.ConfigureApi();
        ApiResult<OkResponse> result = await EmailAuthService.ForgotAsync(Email);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }
        // The step changes before the message is set because SetStep clears the status.
        SetStep(Step.Reset);
        SetStatus(L10n.Get("email.status.reset_sent"));
    }

    private async Task ResetAsync()
    {
        if (!Require(Email, "email.err.enter_email")
            || !Require(Code, "email.err.enter_code_from_email")
            || !Require(Password, "email.err.choose_new_password"))
        {
            return;
        }
        SetStatus(L10n.Get("email.status.setting_password"));
        AuthFlow.ConfigureApi();
        // Email, code and new password go in one request, and a success signs in directly.
        ApiResult<AuthResponse> result = await EmailAuthService.ResetAsync(Email, Code, Password);
        if (!result.Ok)
        {
            SetStatus(result.Message);
            return;
        }
        await AuthFlow.CompleteSignInAsync(result.Data);
    }

    // --- Helpers ----------------------------------------------------------
    private string Email
    {
        get
        {
            // When the email box is blank or missing, EmailAuthService.PendingEmail is used
            // instead, so the code and reset steps can go ahead with an empty field.
            return _email == null || string.IsNullOrWhiteSpace(_email.value)
                ? EmailAuthService.PendingEmail
                : _email.value.Trim();
        }
    }
    /// <summary>
    /// The password is not trimmed, so leading or trailing spaces count as part of it.
    /// </summary>
    private string Password { get { return _password == null ? null : _password.value; } }
    private string Code { get { return _code == null ? null : _code.value.Trim(); } }
    /// <summary>
    /// A blank display name becomes null, so registration can go ahead without one.
    /// </summary>
    private string Username { get { return _username == null || string.IsNullOrWhiteSpace(_username.value) ? null : _username.value.Trim(); } }

    private void Run(Func<Task> flow)
    {
        // The task is not awaited here. Locking and status changes reach the popup only through
        // HandleBusyChanged and HandleStatusChanged.
        AuthFlow.RunAsync(flow);
    }

    private bool Require(string value, string messageKey)
    {
        // Whitespace-only input counts as missing.
        if (!string.IsNullOrWhiteSpace(value)) return true;
        SetStatus(L10n.Get(messageKey));
        return false;
    }

    private void HandleStatusChanged(string message)
    {
        // Empty messages are ignored, so these events never blank out a status the popup set
        // itself.
        if (!string.IsNullOrEmpty(message)) SetStatus(message);
    }

    private void HandleBusyChanged(bool busy)
    {
        if (_dialogRoot == null) return;
        // Locks every button and text field in the dialog, including the step navigation, until
        // busy is cleared.
        _dialogRoot.Query<Button>().ForEach(b => b.SetEnabled(!busy));
        _dialogRoot.Query<TextField>().ForEach(f => f.SetEnabled(!busy));
    }

    private void PrefillDevCode()
    {
        // A code handed back by the server is filled in so it need not be typed.
        string dev = EmailAuthService.LastDevCode;
        if (!string.IsNullOrEmpty(dev) && _code != null) _code.value = dev;
    }

    private void SetStatus(string message)
    {
        if (_status == null) return;
        _status.text = message ?? string.Empty;
        // A null or empty message clears the label and also hides it.
        _status.EnableInClassList("is-hidden", string.IsNullOrEmpty(message));
    }

    private static void Click(VisualElement root, string elementName, Action action)
    {
        Button button = root.Q<Button>(elementName);
        // A button missing from the layout is skipped without error.
        if (button != null) button.clicked += action;
    }
}
