// Area A: account, moderation, settings, language and the shared popups, through the Home scene.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

public class A_AccountTests : ATest
{
    [Fact]
    public void A19_BannedPopup_ShowsTheBanAndSendsAnAppeal()
    {
        SignedIn();
        // A single one-day ban on the backend gives the "Strike 1 of 3." line checked below, and
        // the popup shows only after the client pulls the ban with RefreshBanAsync.
        Backend.Server.State.BanAccount(Me.Id, "griefing", TimeSpan.FromDays(1));
        Wait(ModerationService.RefreshBanAsync());
        Until(() => Home.Popups.Current is BannedPopup && Home.Popups.Current.IsShown);
        EngineLoop.Run(0.3f);
        var popup = Popup("Banned");
        Assert.Equal("griefing", Text(popup, "Reason"));
        Assert.StartsWith("SUSPENDED UNTIL ", Text(popup, "Until"));
        Assert.Equal("Strike 1 of 3.", Text(popup, "Strike"));
        Assert.False(Hidden(popup.Q("AppealForm")));

        // The short text "too short" is refused on the client with the appeal_too_short status, so
        // nothing reaches the server until the longer appeal is sent.
        UIText.Type(popup, "AppealText", "too short");
        Assert.True(UIText.Click(popup, "SendAppeal"));
        Until(() => Text(popup, "Status") == L10n.Get("moderation.appeal_too_short"));
        UIText.Type(popup, "AppealText", "I was only racing, please check the replay.");
        Assert.True(UIText.Click(popup, "SendAppeal"));
        // An accepted appeal hides the form and shows the pending state, and the account's ban
        // record on the backend also moves to "pending".
        Until(() => !Hidden(popup.Q("AppealState")));
        Assert.Equal(L10n.Get("banned.appeal.pending"), Text(popup, "AppealState"));
        Assert.True(Hidden(popup.Q("AppealForm")));
        Assert.Equal("pending", Me.Ban.Appeal.Status);
    }

    [Fact]
    public void A20_ModerationService_ReportsBlocksAndUnblocksAPlayer()
    {
        StartBackend();
        // Two guests come from different device ids: the first is the target, and the second is
        // saved as the session, so every call below runs as "my-device".
        var other = Wait(LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "other-device" }));
        var target = Backend.Server.State.Accounts[other.User.Id];
        LaravelSession.Save(Wait(LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "my-device" })));

        var reasons = Wait(ModerationService.ReasonsAsync());
        Assert.True(reasons.Ok && reasons.Data.Count > 0);
        // A null target and an empty reason are refused with their own messages; the third report
        // uses a real reason key, so only the unknown name causes the player_not_found refusal.
        Assert.Equal(L10n.Get("moderation.report_no_target"), Wait(ModerationService.ReportAsync(null, "cheating")).Message);
        Assert.Equal(L10n.Get("moderation.report_no_reason"), Wait(ModerationService.ReportAsync("someone", "")).Message);
        var unknown = Wait(ModerationService.ReportAsync("nobody-at-all", reasons.Data[0].Key));
        Assert.Equal(L10n.Get("moderation.player_not_found"), unknown.Message);

        var block = Wait(ModerationService.BlockByUserIdAsync(target.Id));
        Assert.True(block.Ok);
        // After one block, the blocked list holds exactly the target's id, and one unblock empties
        // it again.
        Assert.Equal(new[] { target.Id }, Wait(ModerationService.BlockedAsync()).Data.Select(c => c.Id));
        Assert.True(Wait(ModerationService.UnblockAsync(target.Id)).Ok);
        Assert.Empty(Wait(ModerationService.BlockedAsync()).Data);
    }

    [Fact]
    public void A22_NavButton_TopBarTabsAndBackReturnToTheScreenPushedFrom()
    {
        SignedIn();
        Open("NavProfile", "Profile");
        // Profile is opened as a tab and CoinStore is pushed on top of it, so Back must return to
        // Profile and not to the first screen.
        Open("NavCoinStore", "CoinStore");           // a Push
        EngineLoop.Run(0.6f);
        Assert.True(Router.Back());
        Until(() => Router.Current.ScreenName == "Profile");
        // Every NavButton in the top bar must carry the "btn" class.
        Assert.All(Root.Q("TopBar").Query<NavButton>().ToList(), b => Assert.True(b.ClassListContains("btn")));
    }

    [Fact]
    public void A23_L10n_SelectsArabicLooksUpAndTurnsTheDocumentRightToLeft()
    {
        StartHome(false, languageChosen: false);
        // Before any choice, lookups give the English text.
        Assert.False(L10n.HasChosenLanguage);
        Assert.Equal("OK", L10n.Get("common.ok"));
        L10n.Select("ar");
        Assert.True(L10n.HasChosenLanguage);
        Assert.Equal("ar", L10n.SelectedCode);
        Assert.True(L10n.IsRightToLeft);
        Assert.Equal("حسنًا", L10n.Get("common.ok"));
        // The argument "X" is formatted into the Arabic region text.
        Assert.Equal("المنطقة: X", L10n.Get("settings.region", "X"));
        // GetOrSelf gives back the key itself when no text exists for it.
        Assert.Equal("no.such.key", L10n.GetOrSelf("no.such.key"));
        // The document's direction only changes after an engine step, not at the moment Select is
        // called.
        EngineLoop.Step();
        Assert.Equal(LanguageDirection.RTL, Root.languageDirection);
        // An unknown code such as "xx" is ignored and leaves Arabic selected.
        L10n.Select("xx");
        Assert.Equal("ar", L10n.SelectedCode);
        L10n.Select("en");
        EngineLoop.Step();
        Assert.Equal(LanguageDirection.LTR, Root.languageDirection);
        // Returning to English also removes the lang--rtl class from the root.
        Assert.False(Root.Q(className: "jd-root").ClassListContains("lang--rtl"));
    }

    [Fact]
    public void A24_LanguagePopup_ArabicChoiceIsKeptAndNotAskedAgain()
    {
        StartHome(false, languageChosen: false);
        EngineLoop.Run(0.3f);
        Assert.True(UIText.Click(Popup("LanguagePick"), "Arabic"));
        Until(() => Home.Popups.Current == null);
        Assert.Equal(LanguageDirection.RTL, Root.languageDirection);
        // After the restart, StartHome again passes languageChosen: false, yet the stored Arabic
        // choice is kept, no language popup comes up and the root keeps the lang--rtl class.
        Restart();
        StartHome(false, languageChosen: false);
        Assert.Equal("ar", L10n.SelectedCode);
        Assert.Null(Home.Popups.Current);
        Assert.True(Root.Q(className: "jd-root").ClassListContains("lang--rtl"));
    }

    [Fact]
    public void A25_TmpLocalizedText_FollowsTheLanguageWithShapedArabic()
    {
        StartBackend();
        var label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
        var localized = label.gameObject.AddComponent<TmpLocalizedText>();
        localized.Key = "common.ok";
        // The localized text is set after one engine step; after a language switch, Arabic arrives
        // already shaped and the label is flagged right to left.
        EngineLoop.Step();
        Assert.Equal("OK", label.text);
        Assert.False(label.isRightToLeftText);
        L10n.Select("ar");
        EngineLoop.Step();
        Assert.Equal(ArabicShaper.Shape("حسنًا"), label.text);
        Assert.True(label.isRightToLeftText);
    }

    [Fact]
    public void A26_ArabicShaper_JoinsLettersMakesLamAlefAndKeepsDigitsReadable()
    {
        // Besides the letter forms, the digits "12" must come out as "21", and the space is kept.
        Assert.Equal("\uFEB3\uFEFC\uFEE1 21", ArabicShaper.Shape("سلام 12"));
        Assert.Equal("\uFEFB", ArabicShaper.Shape("لا"));              // isolated lam-alef
        Assert.Equal("\uFE91\uFEE8\uFE96", ArabicShaper.Shape("بَنت"));   // initial, medial, final; haraka dropped
        // Latin text passes through unchanged and does not count as Arabic.
        Assert.Equal("abc", ArabicShaper.Shape("abc"));
        Assert.False(ArabicShaper.HasArabic("abc 12"));
    }

    [Fact]
    public void A27_LoadingScreenController_FillsTheBarAndActivatesTheNextScene()
    {
        string built = null;
        // The scene builder is replaced so the test records which scene name gets activated and
        // reports success without loading anything.
        EngineLoop.SceneBuilder = n => { built = n; return true; };
        var bar = new GameObject("Bar", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
        var percent = new GameObject("Percent", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        var controller = new GameObject("Loading").AddComponent<LoadingScreenController>();
        // Serialized.Set fills the controller's serialized fields by name, as the inspector would.
        Serialized.Set(controller, "barFilled", bar);
        Serialized.Set(controller, "percentageText", percent);
        EngineLoop.Step();
        // After one step the bar is only partly filled and no scene is activated yet; the bar
        // reaches 1 and "100%" only once Map_2 is activated.
        Assert.InRange(bar.fillAmount, 0f, 0.9f);
        Assert.Null(built);
        Until(() => built == "Map_2");
        Assert.Equal(1f, bar.fillAmount);
        Assert.Equal("100%", percent.text);
    }

    [Fact]
    public void A28_ScreenFade_FadesAnOverlayThatOutlivesSceneLoads()
    {
        EngineLoop.SceneBuilder = n => true;
        ScreenFade.FadeTo(1f, 0.5f);
        EngineLoop.Run(0.25f);
        // A quarter second into a half-second fade, the alpha must be somewhere in the middle.
        Assert.InRange(ScreenFade.CurrentAlpha, 0.2f, 0.8f);
        SceneManager.LoadScene("Map_2");
        // The fade runs on across the scene load: 0.25 + 0.35 = 0.6 s is past the 0.5 s fade, so
        // the alpha ends at exactly 1.
        EngineLoop.Run(0.35f);
        Assert.Equal(1f, ScreenFade.CurrentAlpha);
        // A zero-length fade takes effect on the next step.
        ScreenFade.FadeTo(0f, 0f);
        EngineLoop.Step();
        Assert.Equal(0f, ScreenFade.CurrentAlpha);
    }

    [Fact]
    public void A30_PlaceholderScreen_ComingSoonShowsAndItsNavGoesBackToStart()
    {
        SignedIn();
        Router.ShowTab(Router.ScreenByName("ComingSoon"));
        // Switching tabs takes frames, so the title is read only after IsSwitching clears.
        Until(() => !Router.IsSwitching);
        Assert.Equal("COMING SOON", Text(Screen("ComingSoon"), "Title"));
        Open("Back", "StartGame");
    }

    [Fact]
    public void A31_MessagePopup_ShowsItsDataAndRunsTheChosenButtonAfterClosing()
    {
        SignedIn();
        string chose = null;
        Home.Popups.Show("Message", new MessagePopupData { Title = "T", Body = "B", Primary = "YES", Secondary = "NO", Style = "update", OnPrimary = () => chose = "yes", OnSecondary = () => chose = "no" });
        EngineLoop.Run(0.3f);
        var popup = Popup("Message");
        // Each field of the data maps to the element of the same name, and Style "update" becomes
        // the class popup--update.
        Assert.Equal(new[] { "T", "B", "YES", "NO" }, new[] { "Title", "Body", "Primary", "Secondary" }.Select(n => Text(popup, n)));
        Assert.True(popup.ClassListContains("popup--update"));
        Assert.True(UIText.Click(popup, "Secondary"));
        Assert.Null(chose);                          // runs once the popup is down
        Until(() => chose == "no");
        Home.Popups.Show("Message", new MessagePopupData { Body = "oops" });
        // The second Show reuses the same popup element. With only Body given, the style falls
        // back to popup--error, Secondary is hidden and the title falls back to
        // common.something_wrong.
        Assert.False(popup.ClassListContains("popup--update"));
        Assert.True(popup.ClassListContains("popup--error"));
        Assert.True(Hidden(popup.Q("Secondary")));
        Assert.Equal(L10n.Get("common.something_wrong"), Text(popup, "Title"));
    }

    [Fact]
    public void A33_UITKButtonFeedback_ButtonPressesClickAndPulse()
    {
        StartHome(false);
        // UI clicks are counted as ui_click one-shots summed over every AudioSource in the scene.
        var ui = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.InstanceID);
        int Clicks() => ui.Sum(s => s.OneShots.Count(o => o.clip != null && o.clip.name == "ui_click"));
        var pad = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>();
        Assert.True(UIText.Click("Email"));
        Assert.Equal(1, Clicks());
        // With a gamepad attached, a button press also starts its high-frequency motor.
        Assert.True(pad.HighFrequencyMotorSpeed > 0f);
        Assert.True(UIText.Click(Screen("SignIn").Q("Heading")));   // not a button: silent
        Assert.Equal(1, Clicks());
    }

    [Fact]
    public void A36_ProfileService_RefreshesAndSavesOnlyTheChangedFields()
    {
        StartBackend();
        LaravelSession.Save(Wait(LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = "prof-device" })));
        int updates = 0;
        // Updated fires once for RefreshAsync and once for UpdateAsync, so the count is 2 below.
        ProfileService.Updated += _ => updates++;
        var me = Wait(ProfileService.RefreshAsync());
        Assert.Same(me, ProfileService.Last);
        Assert.NotNull(me.Stats);
        // A freshly made guest refreshes to a wallet of 500 coins.
        Assert.Equal(500, Wallet.Coins);
        // Only the country is sent: "fr" comes back as "FR", and the username stays as it was.
        var saved = Wait(ProfileService.UpdateAsync(country: "fr"));
        Assert.True(saved.Ok);
        Assert.Equal("FR", ProfileService.Last.Country);
        Assert.Equal(me.Username, ProfileService.Last.Username);
        Assert.Equal(2, updates);
        // A two-letter username is refused with the server's own message.
        var tooShort = Wait(ProfileService.UpdateAsync(username: "ab"));
        Assert.False(tooShort.Ok);
        Assert.Equal("Username must be at least 3 characters.", tooShort.Message);
        ProfileService.Clear();
        Assert.Null(ProfileService.Last);
    }

    [Fact]
    public void A38_EditRunnerPopup_UpgradesTheGuestRenamesTheRunnerAndTheNameSurvivesARestart()
    {
        SignedIn();
        Open("NavSetting", "Setting");
        Assert.True(UIText.Click("ConnectPlatform"));
        EngineLoop.Run(0.3f);
        // For a guest, ConnectPlatform first shows a message popup; its primary button opens
        // EditRunner.
        Assert.True(UIText.Click(Popup("Message"), "Primary"));      // ADD EMAIL
        Until(() => Home.Popups.Current?.PopupName == "EditRunner" && Home.Popups.Current.IsShown);
        EngineLoop.Run(0.3f);
        var popup = Popup("EditRunner");
        // Link with no email is refused on the client with edit_runner.err.enter_email.
        Assert.True(UIText.Click(popup, "Link"));
        Assert.Equal(L10n.Get("edit_runner.err.enter_email"), Text(popup, "Status"));
        UIText.Type(popup, "LinkEmail", "hal@example.com");
        UIText.Type(popup, "LinkPassword", "password1");
        Assert.True(UIText.Click(popup, "Link"));
        Until(() => Text(popup, "Status") == L10n.Get("edit_runner.status.account_saved"));
        // After a successful link the upgrade section is hidden and the session is no longer a
        // guest.
        Assert.True(Hidden(popup.Q("Upgrade")));
        Assert.False(LaravelSession.IsGuest);
        Assert.Equal("hal@example.com", Me.Email);
        UIText.Type(popup, "NameField", "Runner_77");
        // Saving the name closes the popup, and the settings screen picks up the new name.
        Assert.True(UIText.Click(popup, "Save"));
        Until(() => Home.Popups.Current == null);
        Assert.Equal("Runner_77", Me.Username);
        Until(() => Text(Screen("Setting"), "AccountName") == "Runner_77");

        Restart();
        StartHome(false);
        // The new username is read from the stored session after the restart.
        Assert.Equal("Runner_77", LaravelSession.Username);
    }

    [Fact]
    public void A40_QuitAndStopPopup_QuitsTheApp()
    {
        StartHome(false);
        Home.Popups.Show("QuitAndStop");
        EngineLoop.Run(0.3f);
        Assert.True(UIText.Click(Popup("QuitAndStop"), "Quit"));
        // Pressing Quit only sets Application.QuitRequested, which the test reads.
        Assert.True(Application.QuitRequested);
    }

    [Fact]
    public void A41_SettingScreen_ChangesSettingsShowsTheAccountAndSignsOut()
    {
        SignedIn();
        Open("NavSetting", "Setting");
        var screen = Screen("Setting");
        // The account line is filled asynchronously, so the test waits for both the name and the
        // "ID " prefix with the account code.
        Until(() => Text(screen, "AccountName") == Me.Username && (Text(screen, "AccountMeta") ?? "").StartsWith("ID " + Me.AccountCode));
        Assert.True(Hidden(screen.Q("LinkedAccounts")));            // a guest gets the connect button instead

        // Typing "0.25" into the music slider shows "25%" and sets MusicVolume to 0.25, compared
        // to three decimals.
        UIText.Type(screen, "Music", "0.25");
        Assert.Equal("25%", Text(screen, "MusicValue"));
        Assert.Equal(0.25f, TELVOVIO.Audio.AudioSettings.MusicVolume, 3);
        Assert.True(UIText.Click("ShowFps"));
        Assert.True(GameSettings.ShowFps);
        Assert.True(screen.Q("ShowFps").Q(className: "set-switch").ClassListContains("is-selected"));
        Assert.True(UIText.Click("Haptics2"));
        Assert.Equal(HapticIntensity.High, GameSettings.HapticIntensity);
        // Quality0 must be disabled on this screen.
        Assert.False(screen.Q("Quality0").enabledInHierarchy);
        Assert.True(UIText.Click("Language1"));
        Assert.Equal("ar", L10n.SelectedCode);
        Assert.True(screen.Q("Language1").ClassListContains("is-selected"));

        // A guest gets the guest variant of the sign-out text.
        Assert.True(UIText.Click("SignOut"));
        EngineLoop.Run(0.3f);
        Assert.Equal(L10n.Get("settings.popup.sign_out.body_guest"), Text(Popup("Message"), "Body"));
        string token = LaravelSession.Token;
        Assert.True(UIText.Click(Popup("Message"), "Primary"));
        Until(() => Router.Current.ScreenName == "SignIn" && !LaravelSession.IsLoggedIn);
        // Confirming sign-out deletes the token on the server, returns to SignIn and clears the
        // cached profile.
        Assert.False(Backend.Server.State.Tokens.ContainsKey(token));
        Assert.Null(ProfileService.Last);
        Assert.Equal(1, PlayerPrefs.GetInt("settings.showFps"));   // saved when the screen went down
    }
}
