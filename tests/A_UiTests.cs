// Area A: reporting a player from a match, the menu camera's lens shift and backdrop framing, and the rules and
// error paths of the account screens (settings, edit runner, profile, quit) on the in-process backend.
using System.Linq;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

public class A_UiTests : ATest
{
    /// <summary>
    /// Root of the home router's "Message" popup, read by the account-screen tests below.
    /// </summary>
    static VisualElement Message => Popup("Message");

    /// <summary>
    /// Waits until the named popup is current, shown and fully faded in (opacity at least 1), so
    /// the following clicks and reads see its final state.
    /// </summary>
    static void ShownPopup(string name) =>
        Until(() => Home.Popups.Current?.PopupName == name && Home.Popups.Current.IsShown
                    && Home.Popups.Current.Root.resolvedStyle.opacity >= 1f);

    /// <summary>
    /// Hides whatever popup is current and waits until none remains.
    /// </summary>
    static void CloseCurrent()
    {
        Home.Popups.HideCurrent();
        Until(() => Home.Popups.Current == null);
    }

    // ---- A39 ReportPlayerPopup: opened by the match overlay (scoreboard card / chat line) ----

    /// <summary>Another runner, known to the game server by a Nakama user id.</summary>
    Backend.Account Rival(string nakamaId)
    {
        var s = Backend.Server.State;
        var rival = s.CreateAccount("Rival_9");
        s.NakamaUsers[nakamaId] = new Backend.NakamaUser { Id = nakamaId, Username = "Rival_9", AccountId = rival.Id };
        return rival;
    }

    /// <summary>Solo practice from Home, the intro skipped so the overlay is in sight.</summary>
    static UITKPopupRouter SoloPopups()
    {
        // Clicks SoloPractice on Home and skips the intro; the match overlay's own popup router is
        // returned, because report popups live there and not in Home.Popups.
        Assert.True(UIText.Click("SoloPractice"));
        SkipToHud();
        return MatchUI.Instance.Popups;
    }

    /// <summary>
    /// Finds a reason chip by its visible label among the Button children of "Reasons"; First
    /// throws if no chip has that label.
    /// </summary>
    static Button Chip(VisualElement p, string label) => p.Q("Reasons").Children().OfType<Button>().First(b => b.text == label);

    [Fact]
    public void A39_ReportPlayerPopup_PicksAReasonAddsANoteAndReports()
    {
        StartHome();
        var rival = Rival("nk-rival");
        var popups = SoloPopups();
        MatchUI.Instance.ShowReport("nk-rival", "Rival_9", "m-42");
        var p = popups.PopupByName("ReportPlayer").Root;
        // Six reason chips, a hidden status line and full opacity together mean the popup has
        // finished opening and resetting.
        Until(() => p.Q("Reasons").childCount == 6 && Hidden(p.Q("Status")) && p.resolvedStyle.opacity >= 1f);
        Assert.Equal("Rival_9", Text(p, "Target"));
        Assert.True(UIText.Click(p, "Submit"));
        // Submitting without a chosen reason is refused on the client with the localized hint,
        // before any request.
        Assert.Equal(L10n.Get("report.err.choose_reason"), Text(p, "Status"));
        Assert.True(UIText.Click(Chip(p, "Cheating or hacking")));
        Assert.True(Chip(p, "Cheating or hacking").ClassListContains("is-selected"));
        UIText.Type(p, "Note", "Flew over the wall.");
        Assert.True(UIText.Click(p, "Submit"));
        Until(() => popups.Current?.PopupName == "Message");
        var message = popups.PopupByName("Message").Root;
        Assert.Equal(L10n.Get("report.sent.title"), Text(message, "Title"));
        Assert.Equal("Thanks. We will look into it. You will no longer see Rival_9.", Text(message, "Body"));
        var report = Backend.Server.State.Reports.Single();
        // The chip label "Cheating or hacking" reaches the server as the key "cheating", together
        // with the note and the match id passed to ShowReport.
        Assert.Equal((rival.Id, "cheating", "Flew over the wall.", "m-42"), (report.Target, report.Reason, report.Note, report.MatchId));
        // Reporting also puts the rival on the reporter's blocked list.
        Assert.Contains(rival.Id, Me.Blocked);
    }

    [Fact]
    public void A39_ReportPlayerPopup_ASecondReportIsAlreadyReportedAnUnknownPlayerKeepsThePopup()
    {
        StartHome();
        Rival("nk-rival");
        var popups = SoloPopups();
        var p = popups.PopupByName("ReportPlayer").Root;
        // Reopens the popup for a target, checks that the note and chip selection were reset,
        // picks "Something else" and submits.
        void Report(string who)
        {
            MatchUI.Instance.ShowReport(who, "Rival_9");
            Until(() => popups.Current?.PopupName == "ReportPlayer" && p.Q("Reasons").childCount == 6 && Hidden(p.Q("Status")) && p.resolvedStyle.opacity >= 1f);
            Assert.Equal("", p.Q<TextField>("Note").value);   // a reopen starts clean
            Assert.DoesNotContain(p.Q("Reasons").Children(), c => c.ClassListContains("is-selected"));
            Assert.True(UIText.Click(Chip(p, "Something else")));
            Assert.True(UIText.Click(p, "Submit"));
        }
        Report("nk-rival");
        Until(() => popups.Current?.PopupName == "Message");
        popups.HideCurrent();
        Until(() => popups.Current == null);
        // A second report on the same player is answered with the already-reported message, which
        // still tells the player the rival is hidden.
        Report("nk-rival");
        Until(() => popups.Current?.PopupName == "Message");
        var message = popups.PopupByName("Message").Root;
        Assert.Equal(L10n.Get("report.already_reported.title"), Text(message, "Title"));
        Assert.Equal("You have already reported this player recently. You will no longer see Rival_9.", Text(message, "Body"));
        popups.HideCurrent();
        Until(() => popups.Current == null);

        Report("nk-nobody");
        // For an unknown id the popup stays open: the status line shows the server's message and
        // Submit is enabled again for another try.
        Until(() => !Hidden(p.Q("Status")) && p.Q("Submit").enabledSelf);
        Assert.Equal("That player could not be found.", Text(p, "Status"));
        Assert.Equal("ReportPlayer", popups.Current?.PopupName);
        // Only the first report was stored; the repeat and the unknown target added none.
        Assert.Single(Backend.Server.State.Reports);
    }

    // ---- A35 StageLensShift / A34 StageBackdropView: the menu stage's camera ----

    Camera _camera;
    CinemachineCamera _vcam, _reference;
    MeshRenderer _backdrop;

    /// <summary>The stage camera (brain), its Cinemachine camera with the lens shift, a reference camera and the backdrop.</summary>
    void BuildStage(float fov)
    {
        using (EngineLoop.Batch())
        {
            var cam = new GameObject("StageCamera");
            _camera = cam.AddComponent<Camera>();
            _camera.aspect = 16f / 9f;
            cam.AddComponent<CinemachineBrain>();
            _vcam = new GameObject("StageCam").AddComponent<CinemachineCamera>();
            _vcam.Lens.FieldOfView = fov;
            _vcam.gameObject.AddComponent<StageLensShift>();
            _reference = new GameObject("ReferenceCam").AddComponent<CinemachineCamera>();
            _reference.Lens.FieldOfView = 40f;
            _reference.enabled = false;
            _backdrop = new GameObject("Backdrop").AddComponent<MeshRenderer>();
            var view = _backdrop.gameObject.AddComponent<StageBackdropView>();
            Serialized.Set(view, "reference", _reference);
            Serialized.Set(view, "stageCamera", _camera);
        }
    }

    /// <summary>
    /// Reads the backdrop's "_View" vector from its property block: x and y hold the lens shift
    /// undone, z the zoom ratio against the reference camera.
    /// </summary>
    Vector4 View()
    {
        var block = new MaterialPropertyBlock();
        _backdrop.GetPropertyBlock(block);
        return block.GetVector("_View");
    }

    [Fact]
    public void A35_StageLensShift_ShiftsTheMenuCameraByTheLensAtFinalize()
    {
        BuildStage(40f);
        EngineLoop.Step();
        Assert.True(_camera.usePhysicalProperties);
        Assert.Equal(Camera.GateFitMode.Vertical, _camera.gateFit);
        // x 0.353 of the screen on a 16:9 view with a 36x24 sensor.
        Assert.Equal(-0.353f * (16f / 9f) / 1.5f, _camera.lensShift.x, 4);
        Assert.Equal(0f, _camera.lensShift.y, 4);
        Assert.Equal(Vector3.zero, _camera.transform.position);   // the camera itself stays put
    }

    [Fact]
    public void A34_StageBackdropView_CancelsTheLensShiftAndZoomForTheStageCameraOnly()
    {
        BuildStage(30f);
        EngineLoop.Step();
        var v = View();
        Assert.Equal(0.353f, v.x, 3);   // the lens shift, undone on the backdrop
        Assert.Equal(0f, v.y, 4);
        // The zoom compares half-angle tangents: reference 40 degrees gives tan 20° ≈ 0.3640,
        // stage 30 degrees gives tan 15° ≈ 0.2679, a ratio of about 1.358.
        Assert.Equal(Mathf.Tan(20f * Mathf.Deg2Rad) / Mathf.Tan(15f * Mathf.Deg2Rad), v.z, 4);

        // Another camera rendering leaves the backdrop alone; so does a disabled view.
        var other = new GameObject("Other").AddComponent<Camera>();
        other.fieldOfView = 90f;
        _vcam.Lens.FieldOfView = 40f;
        // With the view disabled, neither the other camera at 90 degrees nor the stage camera
        // going back to 40 may change the vector.
        _backdrop.GetComponent<StageBackdropView>().enabled = false;
        EngineLoop.Step();
        Assert.Equal(v, View());
        _backdrop.GetComponent<StageBackdropView>().enabled = true;
        EngineLoop.Step();
        // Re-enabled, the stage now matches the reference at 40 degrees, so the zoom ratio is
        // exactly 1.
        Assert.Equal(1f, View().z, 4);
    }

    // ---- rules and error paths of the account screens ----

    [Fact]
    public void A41_SettingScreen_GuestIsOfferedAnEmailAccountALinkedOneSeesItsProviders()
    {
        SignedIn();
        Open("NavSetting", "Setting");
        var s = Screen("Setting");
        // A guest's connect button names the platform provider, and the confirming message names
        // it too.
        Assert.Equal("CONNECT Apple ID", Text(s, "ConnectPlatformLabel"));
        Assert.True(UIText.Click(s, "ConnectPlatform"));
        ShownPopup("Message");
        Assert.Equal(L10n.Get("settings.popup.connect.body", "Apple ID"), Text(Message, "Body"));
        Assert.True(UIText.Click(Message, "Primary"));
        ShownPopup("EditRunner");                          // the email account is offered through the runner's editor
        CloseCurrent();
        // Linked (as the editor does it): the connect button gives way to the list, the email provider by its localized name.
        ProfileService.Publish(Wait(EmailAuthService.LinkAsync("runner@example.com", "secret123")).Data.User);
        Assert.True(Hidden(s.Q("ConnectPlatform")) && !Hidden(s.Q("LinkedAccounts")));
        Assert.True(UIText.Click(s, "LinkedAccounts"));
        ShownPopup("Message");
        Assert.Equal("Linked: Email", Text(Message, "Body"));
        CloseCurrent();
        Assert.True(UIText.Click(s, "SignOut"));
        ShownPopup("Message");
        // A linked account gets the linked variant of the sign-out warning.
        Assert.Equal(L10n.Get("settings.popup.sign_out.body_linked"), Text(Message, "Body"));
        Assert.True(UIText.Click(Message, "Secondary"));   // cancel keeps the session
        Until(() => Home.Popups.Current == null);
        Assert.True(LaravelSession.IsLoggedIn);
        Assert.Equal("Setting", Router.Current.ScreenName);
    }

    [Fact]
    public void A41_SettingScreen_StatusToggleOpensBlockedPlayersAndFollowsOutsideChanges()
    {
        SignedIn();
        Open("NavSetting", "Setting");
        var s = Screen("Setting");
        Assert.False(Hidden(s.Q("AccountOnline")));
        // ShowStatus starts on; one click turns it off and hides the online marker in the same
        // frame.
        Assert.True(UIText.Click(s, "ShowStatus"));   // the online marker follows at once
        Assert.False(GameSettings.ShowStatus);
        Assert.True(Hidden(s.Q("AccountOnline")));
        Assert.True(UIText.Click(s, "BlockedPlayers"));
        Until(() => Router.Current.ScreenName == "BlockedPlayers" && !Router.IsSwitching);
        TELVOVIO.Audio.AudioSettings.SfxVolume = 0.2f;   // changed elsewhere: shown when the screen comes back
        Assert.True(UIText.Click(Screen("BlockedPlayers"), "Back"));
        Until(() => Router.Current.ScreenName == "Setting" && !Router.IsSwitching);
        // The volume of 0.2 is shown as a whole percentage, "20%", once Setting is active again.
        Assert.Equal("20%", Text(s, "SfxValue"));
    }

    [Fact]
    public void A38_EditRunnerPopup_RefusesBadValuesShowsTheServersReasonAndClosesWhenNothingChanged()
    {
        SignedIn();
        Home.Popups.Show("EditRunner");
        ShownPopup("EditRunner");
        var p = Popup("EditRunner");
        string name = Me.Username;
        // Types both fields and clicks Save; every refusal lands in the "Status" label.
        void Save(string n, string c) { UIText.Type(p, "NameField", n); UIText.Type(p, "CountryField", c); UIText.Click(p, "Save"); }

        // A name containing a space is refused before any request is sent.
        Save("Bad Name", "");
        Assert.Equal(L10n.Get("edit_runner.err.name"), Text(p, "Status"));
        Save(name, "d1");
        Assert.Equal(L10n.Get("edit_runner.err.country"), Text(p, "Status"));
        UIText.Type(p, "LinkEmail", "a@example.com");
        UIText.Click(p, "Link");
        Assert.Equal(L10n.Get("email.err.choose_password"), Text(p, "Status"));
        // Nineteen characters pass the client's limit, so the server's own refusal text is shown
        // verbatim, Save is enabled again and the username is unchanged.
        Save("Twenty_Characters_1", "");   // the client allows 24, the server 16
        Until(() => Text(p, "Status") == "Username may not be longer than 16 characters.");
        Assert.True(p.Q("Save").enabledSelf);
        Assert.Equal(name, Me.Username);

        Save(name, "de");   // only the country changed: only it is sent
        Until(() => Home.Popups.Current == null);
        // The country typed in lower case is stored upper case.
        Assert.Equal((name, "DE"), (Me.Username, Me.Country));
        Home.Popups.Show("EditRunner");
        ShownPopup("EditRunner");
        Assert.Equal("DE", p.Q<TextField>("CountryField").value);
        // The fields now equal the saved values, so Save simply closes the popup.
        Save(name, "de");   // nothing changed: closes without a request
        Until(() => Home.Popups.Current == null);
    }

    [Fact]
    public void A37_ProfileScreen_TintsWinsInTurnAndSaysWhenTheyWere()
    {
        SignedIn();
        var s = Backend.Server.State;
        string[] outcomes = { "win", "loss", "win", "win" };   // newest first
        for (int i = 0; i < outcomes.Length; i++)
            Me.Matches.Add(new Backend.MatchEntry { MatchId = "m" + i, Mode = "2v2", Outcome = outcomes[i], PointsDelta = outcomes[i] == "win" ? 30 : -10, XpDelta = outcomes[i] == "win" ? 100 : 0, FinishedAt = s.Now.AddHours(-i * 3 - 0.01) });
        Me.Username = "Guest_2185";
        Open("NavProfile", "Profile");
        var p = Screen("Profile");
        // Four matches exist but the recent list shows three cards.
        Until(() => p.Q("RecentList").childCount == 3);
        // The username is shown in upper case with its digits in the accent colour.
        Assert.Equal("GUEST_<color=#F6A652>2185</color>", Text(p, "Username"));
        // Three wins out of four matches gives 75%.
        Assert.Equal(("4", "3", "75%"), (Text(p, "MatchCount"), Text(p, "Wins"), Text(p, "WinRate")));
        // Newest first the outcomes are win, loss, win, win, so the longest run is the two oldest
        // wins, too short for the flame badge.
        Assert.False(p.Q("BadgeStreakFlame").ClassListContains("pf-badge--earned"));   // best streak 2
        var cards = p.Q("RecentList").Children().ToList();
        // Wins are tinted in turn, win-0 then win-1, counted over wins only; the loss card carries
        // the plain loss class.
        Assert.True(cards[0].ClassListContains("pf-match--win-0") && cards[1].ClassListContains("pf-match--loss") && cards[2].ClassListContains("pf-match--win-1"));
        Assert.Equal($"<color=#5BE08A>{L10n.Get("history.victory")}</color> · {GameMode.TwoVsTwo.DisplayName()} · <color=#5BE08A>{L10n.Get("history.rp_delta", "+30")}</color>", Text(cards[0], "Result"));
        // Match 0 ended 0.01 h ago, so it reads "just now", followed by its XP gain.
        Assert.Equal($"{L10n.Get("history.ago.just_now")} · {L10n.Get("history.xp_delta", "+100")}", Text(cards[0], "Detail"));
        // Match 1 ended about 3 hours ago; a loss earns no XP, so only the time is shown.
        Assert.Equal(L10n.Get("history.ago.hours", 3), Text(cards[1], "Detail"));   // no xp: time alone
        Assert.Contains(L10n.Get("history.rp_delta", "-10"), Text(cards[1], "Result"));

        // The wallet badge follows the wallet's own refresh.
        Me.Coins = 12000;
        // The coin badge is earned from the wallet's own refresh, with the profile left open.
        var refresh = WalletService.RefreshAsync();
        Until(() => refresh.IsCompleted);
        Assert.True(p.Q("BadgeCoinMaster").ClassListContains("pf-badge--earned"));
    }

    [Fact]
    public void A37_ProfileScreen_NewRunnerHasDashesAndANoMatchesNote()
    {
        SignedIn();
        Open("NavProfile", "Profile");
        var p = Screen("Profile");
        Until(() => Text(p, "RecentNote") == L10n.Get("profile.no_matches") && !Hidden(p.Q("RecentNote")));
        // With no matches the win rate shows a dash and the tier reads unranked.
        Assert.Equal(("0", "-", L10n.Get("profile.unranked")), (Text(p, "MatchCount"), Text(p, "WinRate"), Text(p, "TierLabel")));
        Assert.Equal(0, p.Q("RecentList").childCount);
    }

    [Fact]
    public void A36_ProfileService_RefusesWithoutSessionOrChangeAndMapsServerRefusals()
    {
        StartHome(false);
        // Without a session the update is refused on the client with "not_signed_in".
        Assert.Equal("not_signed_in", Wait(ProfileService.UpdateAsync("Someone")).Code);
        SignInAsGuest();
        var r = Wait(ProfileService.UpdateAsync());
        // Called with nothing to change, the service refuses with "nothing_to_do" and its
        // localized message.
        Assert.Equal(("nothing_to_do", L10n.Get("profile.nothing_to_save")), (r.Code, r.Message));
        Backend.Server.State.CreateAccount("Taken_1");
        r = Wait(ProfileService.UpdateAsync("Taken_1"));
        // A name held by another account comes back with the server's refusal message.
        Assert.Equal("That username is already taken.", r.Message);
        Backend.Dispose();   // the server goes away
        Backend = null;
        r = Wait(ProfileService.UpdateAsync("Fresh_1"));
        // With the server disposed, the request fails as "connection_failed" with the
        // unreachable-server message.
        Assert.Equal(("connection_failed", L10n.Get("common.server_unreachable")), (r.Code, r.Message));
    }

    [Fact]
    public void A40_QuitAndStopPopup_CancelKeepsTheGameRunning()
    {
        StartHome(false);
        int asked = 0;
        // Counts quit requests; the Close button must not raise any.
        Application.wantsToQuit += () => { asked++; return true; };
        Home.Popups.Show("QuitAndStop");
        ShownPopup("QuitAndStop");
        Assert.True(UIText.Click(Popup("QuitAndStop"), "Close"));
        Until(() => Home.Popups.Current == null);
        Assert.Equal(0, asked);
        Assert.Equal("SignIn", Router.Current.ScreenName);
    }

    [Fact]
    public void A33_UITKButtonFeedback_BackButtonsSoundBackAndDisabledOnesStaySilent()
    {
        StartHome(false);
        var sources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.InstanceID);
        // Counts one-shot plays of a clip, by name, across every audio source found at start.
        int Shots(string clip) => sources.Sum(s => s.OneShots.Count(o => o.clip != null && o.clip.name == clip));
        Home.Popups.Show("QuitAndStop");
        ShownPopup("QuitAndStop");
        Assert.True(UIText.Click(Popup("QuitAndStop"), "Close"));
        Until(() => Home.Popups.Current == null);
        // Close is a back button, so it plays "ui_back" and not "ui_click".
        Assert.Equal((0, 1), (Shots("ui_click"), Shots("ui_back")));
        Assert.True(UIText.Click("Guest"));
        // While the guest sign-in runs, the email button is disabled: the click is refused and no
        // sound is added.
        Assert.False(UIText.Click(Screen("SignIn").Q("Email")));   // greyed while signing in
        Assert.Equal((1, 1), (Shots("ui_click"), Shots("ui_back")));
        // Waits for the sign-in to finish so the test ends with no auth flow running.
        Until(() => !AuthFlow.IsBusy);
    }

    [Fact]
    public void A22_NavButton_ATabDropsTheWayBack()
    {
        SignedIn();
        Open("NavProfile", "Profile");
        Open("NavCoinStore", "CoinStore");   // pushed over Profile
        Open("NavSetting", "Setting");       // a tab: the way back is gone
        // 0.6 s lets the screen switches settle before Back is tried.
        EngineLoop.Run(0.6f);
        Assert.False(Router.Back());
        Assert.Equal("Setting", Router.Current.ScreenName);
    }

    [Fact]
    public void A28_ScreenFade_RunsInRealTimeTurnsBackMidFadeAndStopsDrawingWhenOpen()
    {
        // With time scale at zero the fade must still advance, so it runs on unscaled time.
        Time.timeScale = 0f;   // the world frozen, as during a load
        ScreenFade.FadeTo(1f, 0.4f, Color.red);
        EngineLoop.Run(0.2f);
        float mid = ScreenFade.CurrentAlpha;
        // Halfway through the 0.4 s fade, alpha lies near 0.5.
        Assert.InRange(mid, 0.3f, 0.7f);
        var image = GameObject.Find("~ScreenFade").GetComponentInChildren<UnityEngine.UI.Image>();
        Assert.Equal((1f, 0f, 0f), (image.color.r, image.color.g, image.color.b));
        Assert.True(image.enabled);
        ScreenFade.FadeTo(0f, 0.4f);   // turned back from where it stands
        EngineLoop.Step();
        // Reversing starts from the current alpha, so after one frame it is below the midpoint,
        // not back at 1.
        Assert.InRange(ScreenFade.CurrentAlpha, 0.2f, mid);
        EngineLoop.Run(0.5f);
        Assert.Equal(0f, ScreenFade.CurrentAlpha);
        // At alpha 0 the overlay image is disabled, so it is no longer drawn.
        Assert.False(image.enabled);
        // Restores normal time for the tests that follow.
        Time.timeScale = 1f;
    }

    [Fact]
    public void A25_TmpLocalizedText_AScriptFilledLabelIsLeftAloneAndAHiddenOneCatchesUpWhenShown()
    {
        var free = new GameObject("Free").AddComponent<TMPro.TextMeshProUGUI>();
        var script = free.gameObject.AddComponent<TmpLocalizedText>();   // no key: a script fills it
        script.Set("مرحبا 12");
        // Right-to-left text is shaped and flagged right-to-left; plain Latin text clears the flag
        // again.
        Assert.True(free.isRightToLeftText);
        Assert.Equal(ArabicShaper.Shape("مرحبا 12"), free.text);
        script.Set("Hi 12");
        Assert.False(free.isRightToLeftText);

        var keyed = new GameObject("Keyed").AddComponent<TMPro.TextMeshProUGUI>();
        keyed.gameObject.AddComponent<TmpLocalizedText>().Key = "common.ok";
        keyed.gameObject.SetActive(false);
        L10n.Select("ar");
        EngineLoop.Step();
        // A label without a key keeps the text its script set when the language changes.
        Assert.Equal("Hi 12", free.text);
        // An inactive keyed label is not redrawn by the language switch and still holds its old
        // text.
        Assert.Equal("OK", keyed.text);   // hidden: not redrawn
        keyed.gameObject.SetActive(true);
        // On activation it catches up, showing the shaped Arabic value of its key, marked
        // right-to-left.
        Assert.Equal(ArabicShaper.Shape(L10n.Get("common.ok")), keyed.text);
        Assert.True(keyed.isRightToLeftText);
    }
}
