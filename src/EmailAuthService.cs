using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Email + password account management: register, login, link, verify,
/// resend, forgot and reset.
///
/// Failures come back as error codes and are returned, not thrown. These calls
/// all have ordinary known outcomes the screen has to show: a wrong password,
/// a taken username, a code that has expired, an address already registered.
///
/// This service never touches <see cref="NakamaConnection"/>; the caller does.
/// </summary>
public static class EmailAuthService
{
    // Error codes this service recognises or produces itself. Other failure
    // reasons returned by the API pass through untouched.
    public const string CodeInvalidCredentials = "invalid_credentials";
    public const string CodeInvalidCode = "invalid_code";
    public const string CodeEmailAlreadyRegistered = "email_already_registered";

    public const string CodeNotSignedIn = "not_signed_in";
    public const string CodeNotConfigured = "not_configured";

    /// <summary>The user's profile after a successful <see cref="LinkAsync"/>.</summary>
    public static event Action<UserDto> Upgraded;

    /// <summary>
    /// The code returned by the most recent <see cref="RegisterAsync"/>, or null
    /// where the server mailed it instead.
    /// </summary>
    public static string LastDevCode { get; private set; }

    /// <summary>
    /// The email address the pending-verification or pending-reset form is
    /// working with. Held in memory only, so the screen can carry the address
    /// from one form to the next.
    /// </summary>
    public static string PendingEmail { get; set; }

    /// <summary>
    /// Create an account with an email and a password. The username is optional
    /// and only sent when it is not blank.
    /// </summary>
    public static Task<ApiResult<AuthResponse>> RegisterAsync(string email, string password, string username = null)
    {
        if (!Configured(out var failure))
            return Task.FromResult(Recast<AuthResponse>(failure));

        // The cast to object lets the two anonymous shapes share one variable. A blank username is
        // left out of the body entirely rather than sent empty.
        var body = string.IsNullOrWhiteSpace(username)
            ? (object)new { email, password }
            : new { email, password, username };

        // Set before the request, so the address is kept even when registration fails.
        PendingEmail = email;
        // Only a successful response with a non-empty code changes LastDevCode.
        return CaptureDevCode(
            PostAsync<AuthResponse>("/auth/email/register", body,
                L10n.Get("auth.email.register_failed")),
            r => r?.DevCode);
    }

    /// <summary>
    /// Start a session against an existing email account.
    /// </summary>
    public static Task<ApiResult<AuthResponse>> LoginAsync(string email, string password)
    {
        if (!Configured(out var failure))
            return Task.FromResult(Recast<AuthResponse>(failure));

        return PostAsync<AuthResponse>("/auth/email/login", new { email, password },
            L10n.Get("auth.email.login_failed"));
    }

    /// <summary>
    /// Add an email and a password to the account you are signed in as. On
    /// success <see cref="LaravelSession"/> is updated with the returned user and
    /// <see cref="Upgraded"/> is raised.
    /// </summary>
    public static async Task<ApiResult<LinkResponse>> LinkAsync(string email, string password)
    {
        if (!Configured(out var failure))
            return Recast<LinkResponse>(failure);

        // Checked after configuration, so an unconfigured client reports not_configured even when
        // signed out.
        if (!LaravelSession.IsLoggedIn)
            return ApiResult<LinkResponse>.Fail(CodeNotSignedIn, L10n.Get("auth.sign_in_first"));

        try
        {
            var data = await LaravelApi.PostAsync<object, LinkResponse>(
                "/auth/email/link", new { email, password });

            // A success without a user is still returned as success, but the session is left as it
            // was and Upgraded is not raised.
            if (data?.User != null)
            {
                // The session is updated before Upgraded fires, so listeners that read
                // LaravelSession see the new user.
                LaravelSession.UpdateUser(data.User);
                Upgraded?.Invoke(data.User);
            }

            return ApiResult<LinkResponse>.Success(data);
        }
        catch (LaravelApiException e)
        {
            return ApiResult<LinkResponse>.Fail(e.Code, MessageFor(e, L10n.Get("auth.email.link_failed")));
        }
    }

    /// <summary>
    /// Verify the email address with the code. LaravelSession.User is refreshed
    /// from the response when the endpoint returns one.
    /// </summary>
    public static async Task<ApiResult<OkResponse>> VerifyAsync(string email, string code)
    {
        if (!Configured(out var failure))
            return Recast<OkResponse>(failure);

        var result = await PostAsync<OkResponse>("/auth/email/verify", new { email, code },
            L10n.Get("auth.email.verify_failed"));

        // A failed verify, or a success with no user, leaves the session untouched.
        if (result.Ok && result.Data?.User != null)
            LaravelSession.UpdateUser(result.Data.User);

        return result;
    }

    /// <summary>
    /// Mail a fresh verification code.
    /// </summary>
    public static Task<ApiResult<OkResponse>> ResendAsync(string email)
    {
        if (!Configured(out var failure))
            return Task.FromResult(Recast<OkResponse>(failure));

        return PostAsync<OkResponse>("/auth/email/resend", new { email },
            L10n.Get("auth.email.resend_failed"));
    }

    /// <summary>
    /// Mail a password reset code.
    /// </summary>
    public static Task<ApiResult<OkResponse>> ForgotAsync(string email)
    {
        if (!Configured(out var failure))
            return Task.FromResult(Recast<OkResponse>(failure));

        // Set before the request, so the reset form keeps the address even if this call fails.
        PendingEmail = email;
        return PostAsync<OkResponse>("/auth/email/forgot", new { email }, L10n.Get("auth.email.forgot_failed"));
    }

    /// <summary>
    /// Check the code and set a new password in one step.
    /// </summary>
    public static Task<ApiResult<AuthResponse>> ResetAsync(string email, string code, string password)
    {
        if (!Configured(out var failure))
            return Task.FromResult(Recast<AuthResponse>(failure));

        return PostAsync<AuthResponse>("/auth/email/reset", new { email, code, password },
            L10n.Get("auth.email.reset_failed"));
    }

    static async Task<ApiResult<T>> CaptureDevCode<T>(Task<ApiResult<T>> pending, Func<T, string> pick)
    {
        var result = await pending;
        if (!result.Ok) return result;

        var code = pick(result.Data);
        if (string.IsNullOrEmpty(code)) return result;

        LastDevCode = code;
        Debug.Log($"[EmailAuth] Verification code: {code}   (returned because this server is not sending mail - MAIL_MAILER=log)");
        return result;
    }

    static async Task<ApiResult<T>> PostAsync<T>(string path, object body, string fallback)
    {
        try
        {
            return ApiResult<T>.Success(await LaravelApi.PostAsync<object, T>(path, body));
        }
        catch (LaravelApiException e)
        {
            return ApiResult<T>.Fail(e.Code, MessageFor(e, fallback));
        }
    }

    /// <summary>
    /// Failures come back as a code rather than an exception: an un-configured
    /// client is an outcome the login screen has to display, not a programming error.
    /// </summary>
    static bool Configured(out ApiResult<bool> failure)
    {
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning("EmailAuthService: LaravelApi.Configure has not been called. " +
                             "It runs from LoginScreen before each auth attempt and from " +
                             "HomeManager.ValidateSessionAsync on resume.");
            failure = ApiResult<bool>.Fail(CodeNotConfigured, L10n.Get("auth.email.unavailable"));
            return false;
        }

        // The out parameter must be assigned. Callers read it only when this returns false.
        failure = default;
        return true;
    }

    // ApiResult<bool> carries no payload, so it converts by copying the code and message.
    static ApiResult<T> Recast<T>(ApiResult<bool> failure) =>
        ApiResult<T>.Fail(failure.Code, failure.Message);

    /// <summary>
    /// Known codes win regardless of status. Then 422 shows the server's validation text, and 429
    /// gets its own wording even when the server sent text. Anything else is logged and shows the
    /// server's message, or the fallback when there is none.
    /// </summary>
    static string MessageFor(LaravelApiException e, string fallback)
    {
        switch (e.Code)
        {
            case CodeInvalidCredentials:      return L10n.Get("auth.email.invalid_credentials");
            case CodeInvalidCode:             return L10n.Get("auth.email.invalid_code");
            case CodeEmailAlreadyRegistered:  return L10n.Get("auth.email.already_registered");
            case "connection_failed":         return L10n.Get("common.server_unreachable");
        }

        // Validation messages from the server are shown verbatim.
        if (e.StatusCode == 422 && !string.IsNullOrEmpty(e.Message)) return e.Message;

        if (e.StatusCode == 429) return L10n.Get("auth.email.too_many_attempts");

        Debug.LogWarning($"EmailAuthService: {e.Code} ({e.StatusCode}) - {e.Message}");
        return string.IsNullOrEmpty(e.Message) ? fallback : e.Message;
    }
}
