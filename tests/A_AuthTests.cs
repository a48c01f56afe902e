// Area A: sign-in — AuthFlow, the sign-in screen, the email dialog and service, the REST client and session,
// and the platform sign-in providers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class A_AuthTests : ATest
{
    [Fact]
    public void A9_AuthFlow_ReportsBusyAndATryAgainLineWhenTheGameServerIsDown()
    {
        StartHome(false);
        var busy = new List<bool>();
        AuthFlow.BusyChanged += busy.Add;
        // The REST backend still answers, but no game server listens on port 1, so only the second
        // stage of sign-in fails.
        Backend.Config.nakamaPort = 1;   // nothing listens there
        var screen = Screen("SignIn");
        Assert.True(UIText.Click("Guest"));
        // The Guest button is disabled while busy and enabled again once the attempt ends.
        Assert.False(screen.Q("Guest").enabledInHierarchy);
        Until(() => !AuthFlow.IsBusy);
        // BusyChanged fires exactly twice, true then false.
        Assert.Equal(new[] { true, false }, busy);
        Assert.Equal(L10n.Get("auth.error.try_again"), Text(screen, "Status"));
        Assert.True(screen.Q("Guest").enabledInHierarchy);
        // Signed in with the REST backend all the same; the game server was the part that failed.
        Assert.True(LaravelSession.IsLoggedIn);
        Assert.Equal("SignIn", Router.Current.ScreenName);
    }

    [Fact]
    public void A9_AuthFlow_ShowsTheServersMessageAndIgnoresASecondAttemptWhileBusy()
    {
        StartHome(false);
        string status = null;
        AuthFlow.StatusChanged += s => status = s;
        // An invalid platform player id makes the server refuse the sign-in.
        PlatformSignIn.NextPlayerId = "not a valid id";
        var first = AuthFlow.RunAsync(() => AuthFlow.SocialAsync("google_play"));
        int ran = 0;
        // A second RunAsync while the first is busy completes at once and never runs its body, so
        // ran stays 0.
        var second = AuthFlow.RunAsync(() => { ran++; return System.Threading.Tasks.Task.CompletedTask; });
        Assert.True(second.IsCompleted);
        Until(() => first.IsCompleted);
        Assert.Equal(0, ran);
        // The status shows the server's refusal text as is.
        Assert.Equal("The sign-in could not be verified.", status);
        Assert.False(LaravelSession.IsLoggedIn);
    }

    [Fact]
    public void A13_SignInScreen_GuestButtonSignsInWithStatusWhileBusyAndProvidersHidden()
    {
        StartHome(false);
        var screen = Screen("SignIn");
        // The Google and Apple buttons start hidden, and the status line stays hidden until an
        // attempt begins.
        Assert.True(Hidden(screen.Q("Google")) && Hidden(screen.Q("Apple")));
        Assert.True(Hidden(screen.Q("Status")));
        Assert.True(UIText.Click("Guest"));
        Assert.Equal(L10n.Get("auth.status.signing_in"), Text(screen, "Status"));
        Assert.False(Hidden(screen.Q("Status")));
        // While busy, all four sign-in buttons are disabled, the hidden ones included.
        Assert.All(new[] { "Guest", "Email", "Google", "Apple" }, n => Assert.False(screen.Q(n).enabledInHierarchy));
        Until(() => Router.Current.ScreenName == "StartGame");
        Assert.True(LaravelSession.IsGuest);
    }

    [Fact]
    public void A11_EmailAuthService_RegisterCapturesTheCodeVerifyRefusesAWrongOneAndTakesTheRightOne()
    {
        StartBackend();
        var reg = Wait(EmailAuthService.RegisterAsync("ann@example.com", "password1", "Ann_1"));
        Assert.True(reg.Ok);
        var account = Backend.Server.State.ByEmail("ann@example.com");
        // The verification code the client captured must equal the one the backend stored for the
        // new account.
        Assert.Equal(account.VerifyCode, EmailAuthService.LastDevCode);
        Assert.Equal("ann@example.com", EmailAuthService.PendingEmail);
        Assert.Equal("Ann_1", reg.Data.User.Username);

        // The wrong code "000000" maps to CodeInvalidCode with its localized message and leaves
        // the account unverified.
        var wrong = Wait(EmailAuthService.VerifyAsync("ann@example.com", "000000"));
        Assert.False(wrong.Ok);
        Assert.Equal(EmailAuthService.CodeInvalidCode, wrong.Code);
        Assert.Equal(L10n.Get("auth.email.invalid_code"), wrong.Message);
        Assert.False(account.IsVerified);

        var right = Wait(EmailAuthService.VerifyAsync("ann@example.com", EmailAuthService.LastDevCode));
        Assert.True(right.Ok);
        Assert.True(account.IsVerified);
    }

    [Fact]
    public void A11_EmailAuthService_MapsRefusalsToTheirMessages()
    {
        StartBackend();
        Wait(EmailAuthService.RegisterAsync("bo@example.com", "password1"));
        // A second registration with the same email gets the already_registered message, whatever
        // password is used.
        var again = Wait(EmailAuthService.RegisterAsync("bo@example.com", "password2"));
        Assert.Equal(L10n.Get("auth.email.already_registered"), again.Message);
        var badLogin = Wait(EmailAuthService.LoginAsync("bo@example.com", "nope-nope"));
        Assert.Equal(EmailAuthService.CodeInvalidCredentials, badLogin.Code);
        Assert.Equal(L10n.Get("auth.email.invalid_credentials"), badLogin.Message);
        // A validation refusal (422) shows the server's own text.
        var shortPassword = Wait(EmailAuthService.RegisterAsync("cy@example.com", "short"));
        Assert.Equal("The password must be at least 8 characters.", shortPassword.Message);
        // Linking needs a session; an unconfigured client is refused before anything is sent.
        Assert.Equal(EmailAuthService.CodeNotSignedIn, Wait(EmailAuthService.LinkAsync("dee@example.com", "password1")).Code);
        // Configure(null) comes last because it leaves the client unconfigured; the login that
        // follows is refused with CodeNotConfigured.
        LaravelApi.Configure(null);
        Assert.Equal(EmailAuthService.CodeNotConfigured, Wait(EmailAuthService.LoginAsync("bo@example.com", "password1")).Code);
    }

    [Fact]
    public void A11_EmailAuthService_LinksAGuestAndResetsAForgottenPassword()
    {
        StartBackend();
        LaravelSession.Save(Wait(LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "dev-1" })));
        UserDto upgraded = null;
        // Linking an email upgrades the guest: the response lists the "email" provider, and
        // Upgraded hands over a user that is no longer a guest.
        EmailAuthService.Upgraded += u => upgraded = u;
        var link = Wait(EmailAuthService.LinkAsync("eve@example.com", "password1"));
        Assert.True(link.Ok);
        Assert.Contains("email", link.Data.LinkedProviders);
        Assert.False(upgraded.IsGuest);
        Assert.False(LaravelSession.IsGuest);
        Assert.True(Wait(EmailAuthService.ResendAsync("eve@example.com")).Ok);

        Assert.True(Wait(EmailAuthService.ForgotAsync("eve@example.com")).Ok);
        // The reset code is read from the backend's account after ForgotAsync; "111111" is refused
        // and the stored code resets the password.
        string code = Backend.Server.State.ByEmail("eve@example.com").ResetCode;
        Assert.False(Wait(EmailAuthService.ResetAsync("eve@example.com", "111111", "password2")).Ok);
        var reset = Wait(EmailAuthService.ResetAsync("eve@example.com", code, "password2"));
        Assert.True(reset.Ok);
        // Logging in with the new password shows the reset took effect.
        Assert.True(Wait(EmailAuthService.LoginAsync("eve@example.com", "password2")).Ok);
    }

    [Fact]
    public void A12_EmailLoginPopup_RefusesAnEmptyEmailThenRegistersAndSignsIn()
    {
        StartHome(false);
        Assert.True(UIText.Click("Email"));
        EngineLoop.Run(0.3f);
        var popup = Popup("EmailLogin");
        var dialog = popup.Q("Dialog");
        Assert.True(dialog.ClassListContains("email--signin"));
        // Sign In with an empty email is refused on the client with email.err.enter_email.
        Assert.True(UIText.Click(popup, "SignIn"));
        Assert.Equal(L10n.Get("email.err.enter_email"), Text(popup, "Status"));

        // ToRegister replaces the email--signin class with email--register and changes the title.
        Assert.True(UIText.Click(popup, "ToRegister"));
        Assert.True(dialog.ClassListContains("email--register") && !dialog.ClassListContains("email--signin"));
        Assert.Equal(L10n.Get("email.create_account"), Text(popup, "Title"));
        Assert.True(UIText.Type(popup, "Email", "fay@example.com"));
        Assert.True(UIText.Type(popup, "Username", "Fay_1"));
        Assert.True(UIText.Type(popup, "Password", "password1"));
        Assert.True(UIText.Click(popup, "Register"));
        Until(() => Router.Current.ScreenName == "StartGame" && LaravelSession.IsLoggedIn);
        Assert.Equal("Fay_1", LaravelSession.Username);
        Assert.False(LaravelSession.IsGuest);
        // Sign-in completion closes whatever popup was up, this one included.
        Until(() => Home.Popups.Current?.PopupName != "EmailLogin");
    }

    [Fact]
    public void A12_EmailLoginPopup_ForgotPasswordMovesToResetAndTheCodeSignsIn()
    {
        StartBackend();
        // The account is registered through the service before the home scene starts, so the popup
        // only has to handle the reset.
        Wait(EmailAuthService.RegisterAsync("gus@example.com", "password1"));
        StartHome(false);
        Home.Popups.Show("EmailLogin");
        EngineLoop.Run(0.3f);
        var popup = Popup("EmailLogin");
        UIText.Type(popup, "Email", "gus@example.com");
        Assert.True(UIText.Click(popup, "Forgot"));
        // Forgot moves the dialog to the email--reset step after the server answers, showing
        // reset_sent.
        Until(() => popup.Q("Dialog").ClassListContains("email--reset"));
        Assert.Equal(L10n.Get("email.status.reset_sent"), Text(popup, "Status"));
        // The reset step shows the code field and refuses a blank one.
        Assert.True(UIText.Click(popup, "Reset"));
        Assert.Equal(L10n.Get("email.err.enter_code_from_email"), Text(popup, "Status"));
        // Typing the backend's reset code and a new password, then pressing Reset, signs in and
        // leads to StartGame.
        UIText.Type(popup, "Code", Backend.Server.State.ByEmail("gus@example.com").ResetCode);
        UIText.Type(popup, "Password", "password9");
        Assert.True(UIText.Click(popup, "Reset"));
        Until(() => Router.Current.ScreenName == "StartGame" && LaravelSession.IsLoggedIn);
    }

    [Fact]
    public void A14_LaravelApi_SendsTheBearerTokenAndTurnsRefusalsIntoExceptions()
    {
        StartBackend();
        // Without a saved session, GET /me fails with a LaravelApiException carrying 401 and the
        // code "unauthenticated".
        var unauth = Assert.Throws<LaravelApiException>(() => Wait(LaravelApi.GetAsync<MeResponse>("/me")));
        Assert.Equal(401, unauth.StatusCode);
        Assert.Equal("unauthenticated", unauth.Code);

        var auth = Wait(LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "dev-2" }));
        Assert.False(string.IsNullOrEmpty(auth.NakamaCustomId));   // snake_case on the wire
        // Once the session is saved, the bearer token goes with each request, so /me answers with
        // the guest's own id.
        LaravelSession.Save(auth);
        Assert.Equal(auth.User.Id, Wait(LaravelApi.GetAsync<MeResponse>("/me")).User.Id);

        // Sending the three-letter country "USA" gets a 422, whose message comes from the server
        // and whose field errors name "country".
        var invalid = Assert.Throws<LaravelApiException>(() => Wait(LaravelApi.PatchAsync<object, MeResponse>("/me", new { country = "USA" })));
        Assert.Equal(422, invalid.StatusCode);
        Assert.Equal("The country must be a two-letter country code.", invalid.Message);
        Assert.True(invalid.FieldErrors.ContainsKey("country"));
    }

    [Fact]
    public void A15_LaravelSession_PersistsAcrossARestartAndClearsWithWalletAndBan()
    {
        // The default StartHome signs in; the token and user id are read back after the restart.
        StartHome();
        long id = LaravelSession.UserId;
        string token = LaravelSession.Token;
        Restart();
        Assert.Equal(token, LaravelSession.Token);
        Assert.Equal(id, LaravelSession.UserId);
        Assert.True(LaravelSession.IsGuest);
        // With the session restored, the home scene opens on StartGame rather than SignIn.
        StartHome(false);
        Assert.Equal("StartGame", Router.Current.ScreenName);

        Backend.Server.State.BanAccount(id, "spam", TimeSpan.FromHours(1));
        Wait(ModerationService.RefreshBanAsync());
        Assert.True(ModerationService.IsBanned);
        // Clear resets the user id to 0, the ban flag and the wallet's coins as well as the login.
        LaravelSession.Clear();
        Assert.False(LaravelSession.IsLoggedIn);
        Assert.Equal(0L, LaravelSession.UserId);
        Assert.False(ModerationService.IsBanned);
        Assert.Equal(0, Wallet.Coins);
    }

    [Fact]
    public void A18_LoginProviders_PlatformStandInsSignInThroughAuthFlow()
    {
        StartHome(false);
        // Keys are sorted before comparing, so the order in which providers are registered does
        // not matter.
        Assert.Equal(new[] { "apple", "facebook", "google_play" }, LoginProviders.All.Select(p => p.ProviderKey).OrderBy(k => k));
        Assert.True(AuthFlow.IsProviderAvailable("apple"));
        PlatformSignIn.NextPlayerId = "player42";
        var signIn = AuthFlow.RunAsync(() => AuthFlow.SocialAsync("apple"));
        Until(() => signIn.IsCompleted && Router.Current.ScreenName == "StartGame");
        Assert.False(LaravelSession.IsGuest);
        // The platform id "player42" is recorded as the account's linked apple id.
        Assert.Equal("player42", Me.Linked["apple"]);
        long first = LaravelSession.UserId;

        // The same platform account signs in to the same game account; an unknown key does nothing.
        PlatformSignIn.NextPlayerId = "player42";
        var again = AuthFlow.RunAsync(() => AuthFlow.SocialAsync("apple"));
        Until(() => again.IsCompleted);
        Assert.Equal(first, LaravelSession.UserId);
        var unknown = AuthFlow.RunAsync(() => AuthFlow.SocialAsync("myspace"));
        Until(() => unknown.IsCompleted);
        Assert.Equal(first, LaravelSession.UserId);
        // The availability flag is static, so the finally block sets it back for the tests that
        // run after this one.
        PlatformSignIn.Available = false;
        try { Assert.False(AuthFlow.IsProviderAvailable("apple")); }
        finally { PlatformSignIn.Available = true; }
    }
}
