// Stand-in for the Laravel auth routes: guest by device id, social sign-in by a platform token,
// email register/login/link/verify/resend/forgot/reset (codes returned as dev_code, as with
// MAIL_MAILER=log) and logout.
using System.Text.RegularExpressions;

namespace Backend;

public static class AuthEndpoints
{
    public static readonly string[] SocialProviders = { "google_play", "apple", "facebook" };

    /// <summary>The platform sign-in stand-ins hand out "standin.&lt;provider&gt;.&lt;player id&gt;".</summary>
    static readonly Regex SocialToken = new(@"^standin\.(google_play|apple|facebook)\.([A-Za-z0-9_\-]{1,64})$");
    static readonly Regex EmailFormat = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "POST", "/auth/guest", c =>
        {
            string device = c.Required("device_id", "device id");
            Account a = s.Accounts.Values.FirstOrDefault(x => x.DeviceId == device && x.IsGuest)
                        ?? s.CreateAccount();
            a.DeviceId = device;
            return Views.Auth(s, a, s.IssueToken(a));
        });

        r.Map(s, "POST", "/auth/social", c =>
        {
            string provider = c.Required("provider");
            string token = c.Required("token");
            if (!SocialProviders.Contains(provider)) throw ApiError.Invalid("provider", "That sign-in provider is not supported.", "unknown_provider");
            Match m = SocialToken.Match(token);
            if (!m.Success || m.Groups[1].Value != provider)
                throw new ApiError(401, "invalid_social_token", "The sign-in could not be verified.");
            string subject = m.Groups[2].Value;
            Account a = s.Accounts.Values.FirstOrDefault(x => x.Linked.TryGetValue(provider, out string id) && id == subject);
            if (a == null)
            {
                a = s.CreateAccount(s.UniqueName("Runner"));
                a.IsGuest = false;
                a.Linked[provider] = subject;
            }
            return Views.Auth(s, a, s.IssueToken(a));
        });

        r.Map(s, "POST", "/auth/email/register", c =>
        {
            string email = Email(c);
            string password = Password(c);
            string username = c.Str("username")?.Trim();
            if (!string.IsNullOrEmpty(username)) ProfileEndpoints.CheckUsername(s, username, 0);
            if (s.ByEmail(email) != null)
                throw new ApiError(409, "email_already_registered", "That email address is already registered.");
            Account a = s.CreateAccount(string.IsNullOrEmpty(username) ? s.UniqueName("Runner") : username);
            SetEmail(a, email, password);
            return Views.Auth(s, a, s.IssueToken(a), a.VerifyCode);
        });

        r.Map(s, "POST", "/auth/email/login", c =>
        {
            string email = c.Required("email");
            string password = c.Required("password");
            Account a = s.ByEmail(email);
            if (a == null || a.PasswordHash != BackendState.Hash(password))
                throw new ApiError(401, "invalid_credentials", "These credentials do not match our records.");
            return Views.Auth(s, a, s.IssueToken(a));
        });

        r.Map(s, "POST", "/auth/email/link", c =>
        {
            Account me = c.Me;
            string email = Email(c);
            string password = Password(c);
            if (me.Email != null) throw new ApiError(409, "already_linked", "This account already has an email address.");
            if (s.ByEmail(email) != null)
                throw new ApiError(409, "email_already_registered", "That email address is already registered.");
            SetEmail(me, email, password);
            me.IsGuest = false;
            return new
            {
                user = Views.User(s, me), linked_providers = me.Linked.Keys.ToArray(),
                dev_code = s.Settings.ReturnDevCodes ? me.VerifyCode : null,
            };
        });

        r.Map(s, "POST", "/auth/email/verify", c =>
        {
            Account a = s.ByEmail(c.Required("email"));
            string code = c.Required("code");
            if (a == null || a.IsVerified || a.VerifyCode == null || a.VerifyCode != code)
                throw new ApiError(422, "invalid_code", "That code is not right or has expired.");
            a.IsVerified = true;
            a.VerifyCode = null;
            return new { ok = true, user = Views.User(s, a) };
        });

        r.Map(s, "POST", "/auth/email/resend", c =>
        {
            Account a = s.ByEmail(c.Required("email"));
            if (a == null) throw ApiError.NotFound("email_not_found", "No account uses that email address.");
            if (a.IsVerified) throw new ApiError(409, "already_verified", "That email address is already verified.");
            a.VerifyCode = BackendState.RandomDigits(6);
            return new { ok = true, dev_code = s.Settings.ReturnDevCodes ? a.VerifyCode : null };
        });

        r.Map(s, "POST", "/auth/email/forgot", c =>
        {
            // Unknown addresses get the same answer, so the form reveals nothing; no code exists for them.
            Account a = s.ByEmail(c.Required("email"));
            if (a == null) return new { ok = true };
            a.ResetCode = BackendState.RandomDigits(6);
            return new { ok = true, dev_code = s.Settings.ReturnDevCodes ? a.ResetCode : null };
        });

        r.Map(s, "POST", "/auth/email/reset", c =>
        {
            Account a = s.ByEmail(c.Required("email"));
            string code = c.Required("code");
            string password = Password(c);
            if (a == null || a.ResetCode == null || a.ResetCode != code)
                throw new ApiError(422, "invalid_code", "That code is not right or has expired.");
            a.ResetCode = null;
            a.PasswordHash = BackendState.Hash(password);
            // A reset proves the mailbox, and other sessions end.
            a.IsVerified = true;
            foreach (var t in s.Tokens.Where(t => t.Value == a.Id).Select(t => t.Key).ToList()) s.Tokens.Remove(t);
            return Views.Auth(s, a, s.IssueToken(a));
        });

        r.Map(s, "POST", "/auth/logout", c =>
        {
            _ = c.Me;
            s.Tokens.Remove(c.Token);
            return new { ok = true };
        });
    }

    static string Email(Call c)
    {
        string email = c.Required("email");
        if (!EmailFormat.IsMatch(email)) throw ApiError.Invalid("email", "The email must be a valid email address.");
        return email;
    }

    static string Password(Call c)
    {
        string password = c.Str("password") ?? "";
        if (password.Length < 8) throw ApiError.Invalid("password", "The password must be at least 8 characters.");
        return password;
    }

    static void SetEmail(Account a, string email, string password)
    {
        a.Email = email;
        a.PasswordHash = BackendState.Hash(password);
        a.IsGuest = false;
        a.IsVerified = false;
        a.Linked["email"] = email;
        a.VerifyCode = BackendState.RandomDigits(6);
    }
}
