/*
 * A settings screen that binds the sliders, toggles and segmented rows it finds in a UI Toolkit
 * tree to audio, game and language settings, and shows account details, linked providers, purchase
 * restore and sign-out. OnBind wires each control it finds once and stores a refresh closure for
 * it in a shared list. OnShown and locale changes replay those closures, so controls repaint from
 * stored values without firing their change callbacks. While shown, account rows redraw from the
 * latest profile, falling back to session data, whenever the profile service reports an update.
 * OnHidden unsubscribes and flushes both settings stores, and the async restore and sign-out paths
 * check the object still exists before touching UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;
using AudioSettings = TELVOVIO.Audio.AudioSettings;

public class SettingScreen : UITKScreen
{
    const string SelectedClass = "is-selected";
    const string HiddenClass = "is-hidden";
    const string BareClass = "set-screen--bare";
    const string SignInScreen = "SignIn";
    const string EditRunnerPopup = "EditRunner";
    /// <summary>
    /// The Quality row always reports this index as selected; because it is bound with a null
    /// setter, its cells are disabled.
    /// </summary>
    const int FixedQualityIndex = 2;
    /// <summary>
    /// Display name used for the "apple" provider and in the connect label and popups.
    /// </summary>
    const string PlatformAccount = "Apple ID";

    /// <summary>
    /// One repaint closure per bound control; cleared at the start of OnBind so binding again does
    /// not keep closures for an earlier tree.
    /// </summary>
    readonly List<Action> _refresh = new();
    Label _accountName;
    Label _accountInitial;
    Label _accountMeta;
    VisualElement _accountOnline;
    Label _region;
    Label _connectLabel;
    Button _linkedAccounts;
    Button _connectPlatform;
    Button _restore;
    Button _signOut;
    Button _blocked;
    const string BlockedPlayersScreenName = "BlockedPlayers";
    /// <summary>
    /// Set before the restore await and cleared after it, so a second click during a restore is
    /// ignored.
    /// </summary>
    bool _restoring;

    /// <summary>
    /// Resolved on every access through the parent host; when there is no host this is null, and
    /// every Popups?.Show call does nothing.
    /// </summary>
    UITKPopupRouter Popups => GetComponentInParent<IUITKHost>()?.Popups;

    protected override void OnBind(VisualElement root)
    {
        _refresh.Clear();

        // Volumes are shown as whole percentages, e.g. 0.756 becomes 75.6, rounds to 76 and shows
        // "76%".
        BindSlider(root, "Master", () => AudioSettings.MasterVolume, v => AudioSettings.MasterVolume = v, Percent);
        BindSlider(root, "Music", () => AudioSettings.MusicVolume, v => AudioSettings.MusicVolume = v, Percent);
        BindSlider(root, "Sfx", () => AudioSettings.SfxVolume, v => AudioSettings.SfxVolume = v, Percent);
        BindSlider(root, "Voice", () => AudioSettings.VoiceVolume, v => AudioSettings.VoiceVolume = v, Percent);
        BindToggle(root, "MuteAll", () => AudioSettings.MuteAll, on => AudioSettings.MuteAll = on);

        BindSegment(root, "Haptics",
            () => (int)GameSettings.HapticIntensity,
            index =>
            {
                // The segment index is cast straight to the enum, so cell order in the markup must
                // match the enum order; a medium impact is played right after the change.
                GameSettings.HapticIntensity = (HapticIntensity)index;
                Haptics.Play(HapticImpact.Medium);
            });
        BindSlider(root, "Camera",
            () => GameSettings.CameraSensitivity,
            v => GameSettings.CameraSensitivity = v,
            v => v.ToString("0.0", CultureInfo.InvariantCulture));
        // Fixed for now; the row stays (disabled) so it can come back without a markup change.
        BindSegment(root, "Quality", () => FixedQualityIndex, null);
        BindToggle(root, "ShowFps", () => GameSettings.ShowFps, on => GameSettings.ShowFps = on);
        BindToggle(root, "ReduceMotion", () => GameSettings.ReduceMotion, on => GameSettings.ReduceMotion = on);
        // Only two languages map to cells: any code other than "ar" paints cell 0, and any index
        // other than 1 selects "en".
        BindSegment(root, "Language",
            () => L10n.SelectedCode == "ar" ? 1 : 0,
            index => L10n.Select(index == 1 ? "ar" : "en"));
        BindToggle(root, "ChatFromStrangers", () => GameSettings.ChatFromStrangers, on => GameSettings.ChatFromStrangers = on);
        BindToggle(root, "ShowStatus", () => GameSettings.ShowStatus, on =>
        {
            GameSettings.ShowStatus = on;
            // The status setting controls the online indicator, so the account block is redrawn
            // from the cached profile.
            ShowAccount(null);
        });
        BindToggle(root, "MatchInvites", () => GameSettings.MatchInvites, on => GameSettings.MatchInvites = on);
        BindToggle(root, "BlockVoiceChat", () => GameSettings.BlockVoiceChat, on => GameSettings.BlockVoiceChat = on);

        _accountName = root.Q<Label>("AccountName");
        _accountInitial = root.Q<Label>("AccountInitial");
        _accountMeta = root.Q<Label>("AccountMeta");
        _accountOnline = root.Q<VisualElement>("AccountOnline");
        _region = root.Q<Label>("Region");
        _linkedAccounts = root.Q<Button>("LinkedAccounts");
        if (_linkedAccounts != null) _linkedAccounts.clicked += ShowLinkedAccounts;
        _connectPlatform = root.Q<Button>("ConnectPlatform");
        if (_connectPlatform != null) _connectPlatform.clicked += OfferPlatformLink;
        _connectLabel = root.Q<Label>("ConnectPlatformLabel");
        // Rendered here for the current locale; HandleLocaleChanged redraws it later.
        RenderConnectLabel();
        _blocked = root.Q<Button>(BlockedPlayersScreenName);
        if (_blocked != null)
            _blocked.clicked += () =>
            {
                // The screen is looked up at click time, so a missing router or screen makes the
                // click do nothing.
                UITKScreen screen = Router?.ScreenByName(BlockedPlayersScreenName);
                if (screen != null) Router.ChangeScreen(screen, true);
            };
        _restore = root.Q<Button>("RestorePurchases");
        // The returned task is discarded; RestoreAsync manages its own button state and errors
        // from the popup path.
        if (_restore != null) _restore.clicked += () => RestoreAsync();
        _signOut = root.Q<Button>("SignOut");
        if (_signOut != null) _signOut.clicked += ConfirmSignOut;

        Label version = root.Q<Label>("Version");
        if (version != null) version.text = "v" + Application.version;

        (root.Q("SettingRoot") ?? root).EnableInClassList(BareClass, !ShowsTopBar);
    }

    public override void OnShown()
    {
        // Repaints every control from current stored values before the handlers below are
        // attached.
        foreach (Action refresh in _refresh) refresh();
        // Paired with the removal in OnHidden; each show adds one handler and each hide removes
        // one.
        L10n.Changed += HandleLocaleChanged;
        // Sign-out is hidden when no screen named SignIn is registered or there is no router.
        _signOut?.EnableInClassList(HiddenClass, Router?.ScreenByName(SignInScreen) == null);
        _blocked?.EnableInClassList(HiddenClass, Router?.ScreenByName(BlockedPlayersScreenName) == null);
        // Subscribed while shown; the cached profile is drawn immediately after.
        ProfileService.Updated += ShowAccount;
        ShowAccount(null);
        // Shows the cache at once, then reconciles with the server.
        ProfileService.RefreshAsync();
    }

    public override void OnHidden()
    {
        ProfileService.Updated -= ShowAccount;
        L10n.Changed -= HandleLocaleChanged;
        // Setters write on every control change; leaving the screen is where both stores are
        // flushed.
        AudioSettings.Flush();
        GameSettings.Flush();
    }

    void HandleLocaleChanged(Locale _)
    {
        // Ignores locale events that arrive while the screen is not shown.
        if (!IsShown) return;
        foreach (Action refresh in _refresh) refresh();
        RenderConnectLabel();
        ShowAccount(null);
    }

    void RenderConnectLabel()
    {
        if (_connectLabel != null)
            _connectLabel.text = L10n.Get("settings.account.connect", PlatformAccount);
    }

    static string Percent(float value)
    {
        // Mathf.RoundToInt rounds half to even, so an exact half such as 0.125 gives "12%".
        return Mathf.RoundToInt(value * 100f).ToString() + "%";
    }

    void BindSlider(VisualElement root, string name, Func<float> get, Action<float> set, Func<float, string> format)
    {
        Slider slider = root.Q<Slider>(name);
        // A missing slider gets no wiring and no refresh entry.
        if (slider == null) return;
        Label value = root.Q<Label>(name + "Value");
        AddFill(slider);
        slider.RegisterValueChangedCallback(evt =>
        {
            set(evt.newValue);
            UpdateFill(slider);
            // The label is reformatted from get() rather than evt.newValue, so it shows whatever
            // value the store actually kept.
            if (value != null) value.text = format(get());
        });
        _refresh.Add(() =>
        {
            float current = get();
            // Without notify, so a refresh never re-runs the setter or its side effects.
            slider.SetValueWithoutNotify(current);
            UpdateFill(slider);
            if (value != null) value.text = format(current);
        });
    }

    // The fill is added once to the track and resized to the thumb offset whenever the track's geometry changes.
    static void AddFill(Slider slider)
    {
        VisualElement track = slider.Q(className: "unity-base-slider__tracker");
        // Skips when the track is missing or already has a fill, so binding the same slider twice
        // adds only one.
        if (track == null || track.Q(className: "set-slider__fill") != null) return;
        var fill = new VisualElement { pickingMode = PickingMode.Ignore };
        fill.AddToClassList("set-slider__fill");
        track.Add(fill);
        // Widths are only valid after layout, so the fill is resized each time the track's
        // geometry changes.
        track.RegisterCallback<GeometryChangedEvent>(_ => UpdateFill(slider));
    }

    static void UpdateFill(Slider slider)
    {
        VisualElement track = slider.Q(className: "unity-base-slider__tracker");
        VisualElement fill = track?.Q(className: "set-slider__fill");
        VisualElement dragger = slider.Q(className: "unity-base-slider__dragger");
        if (fill == null || dragger == null) return;
        float span = slider.highValue - slider.lowValue;
        // A zero or negative range gives t = 0, avoiding a divide by zero.
        float t = span > 0f ? Mathf.Clamp01((slider.value - slider.lowValue) / span) : 0f;
        float thumbWidth = dragger.layout.width;
        // The fill ends at the thumb centre, e.g. track 200, thumb 20, t 0.5 gives 10 + 0.5 × 180
        // = 100.
        fill.style.width = thumbWidth * 0.5f + t * Mathf.Max(0f, track.layout.width - thumbWidth);
    }

    void BindToggle(VisualElement root, string name, Func<bool> get, Action<bool> set)
    {
        Button button = root.Q<Button>(name);
        if (button == null) return;
        VisualElement toggle = button.Q(className: "set-switch");
        button.clicked += () =>
        {
            set(!get());
            toggle?.EnableInClassList(SelectedClass, get());
        };
        _refresh.Add(() => toggle?.EnableInClassList(SelectedClass, get()));
    }

    void BindSegment(VisualElement root, string name, Func<int> get, Action<int> set)
    {
        VisualElement container = root.Q(name);
        if (container == null) return;
        // Cells are taken in tree order; a cell's position is the int passed to get and set.
        List<Button> cells = container.Query<Button>().ToList();
        for (int i = 0; i < cells.Count; i++)
        {
            // A copy of the loop variable, so each click handler captures its own index rather
            // than the final loop count.
            int index = i;
            // With no setter the cells are disabled, but Paint is still registered so the
            // selection still shows.
            if (set == null) cells[i].SetEnabled(false);
            else cells[index].clicked += () =>
            {
                set(index);
                Paint();
            };
        }
        _refresh.Add(Paint);

        void Paint()
        {
            int chosen = get();
            // A chosen index outside the cell range leaves no cell selected.
            for (int i = 0; i < cells.Count; i++) cells[i].EnableInClassList(SelectedClass, i == chosen);
        }
    }

    void ShowAccount(UserDto user)
    {
        // A null argument, as passed on show and from toggles, means use the last cached profile;
        // Updated passes the fresh one.
        user ??= ProfileService.Last;
        // With no profile at all, name and guest state come from the session.
        string username = user != null ? user.Username : LaravelSession.Username;
        if (string.IsNullOrEmpty(username)) username = L10n.Get("common.runner");
        bool isGuest = user != null ? user.IsGuest : LaravelSession.IsGuest;

        if (_accountName != null) _accountName.text = username;
        if (_accountInitial != null) _accountInitial.text = username.Substring(0, 1).ToUpperInvariant();
        if (_accountMeta != null)
        {
            var meta = new List<string>();
            if (!string.IsNullOrEmpty(user?.AccountCode)) meta.Add(L10n.Get("settings.account.id", user.AccountCode));
            // Joined date is converted to local time and formatted as abbreviated month and year
            // in invariant culture; with no code and no date the meta line is empty.
            if (user?.JoinedAt != null) meta.Add(L10n.Get("settings.account.joined", user.JoinedAt.Value.ToLocalTime().ToString("MMM yyyy", CultureInfo.InvariantCulture)));
            _accountMeta.text = string.Join(" · ", meta);
        }
        _accountOnline?.EnableInClassList(HiddenClass, !GameSettings.ShowStatus);

        // Guests see the connect button, linked accounts see the linked-accounts button, never
        // both.
        _linkedAccounts?.EnableInClassList(HiddenClass, isGuest);
        _connectPlatform?.EnableInClassList(HiddenClass, !isGuest);

        // A missing region shows "-".
        if (_region != null) _region.text = L10n.Get("settings.region", string.IsNullOrEmpty(user?.Region) ? "-" : user.Region);
    }

    void ShowLinkedAccounts()
    {
        var names = new List<string>();
        // Only the cached profile is read; with none, or no providers, the body_none text is
        // shown.
        string[] providers = ProfileService.Last?.LinkedProviders;
        if (providers != null)
            foreach (string provider in providers) names.Add(ProviderName(provider));

        Popups?.Show("Message", new MessagePopupData
        {
            Title = L10n.Get("settings.popup.linked_accounts.title"),
            Body = names.Count > 0 ? L10n.Get("settings.popup.linked_accounts.body", string.Join(", ", names)) : L10n.Get("settings.popup.linked_accounts.body_none"),
            Primary = L10n.Get("common.ok"),
            Style = "update",
        });
    }

    static string ProviderName(string provider)
    {
        switch (provider)
        {
            case "email": return L10n.Get("settings.provider.email");
            case "google": return "Google";
            case "apple": return PlatformAccount;
            case "facebook": return "Facebook";
            // Unknown providers are shown as their raw identifier.
            default: return provider;
        }
    }

    void OfferPlatformLink()
    {
        // Add-credentials lives behind an in-match popup, so from the menu it stops at a notice.
        if (Popups?.PopupByName(EditRunnerPopup) == null)
        {
            // Without the EditRunner popup registered, only a notice is shown and there is nothing
            // to open.
            Popups?.Show("Message", new MessagePopupData
            {
                Title = L10n.Get("common.coming_soon"),
                Body = L10n.Get("settings.popup.connect.body_from_match", PlatformAccount),
                Primary = L10n.Get("common.ok"),
                Style = "update"
            });
            return;
        }
        // With it available, the primary button opens that popup.
        Popups?.Show("Message", new MessagePopupData
        {
            Title = L10n.Get("common.coming_soon"),
            Body = L10n.Get("settings.popup.connect.body", PlatformAccount),
            Primary = L10n.Get("settings.popup.connect.add_email"),
            Secondary = L10n.Get("common.later"),
            OnPrimary = () => Popups?.Show(EditRunnerPopup),
            Style = "update"
        });
    }

    async Task RestoreAsync()
    {
        // Re-entry guard; together with disabling the button it keeps only one restore running.
        if (_restoring) return;
        _restoring = true;
        _restore?.SetEnabled(false);
        string result = await PurchaseRestoreService.RestoreAsync();
        _restoring = false;
        // Unity's overloaded == treats a destroyed component as null, so this stops before
        // touching freed UI.
        if (this == null) return; // Destroyed while awaiting.
        _restore?.SetEnabled(true);
        if (!IsShown) return; // Left before processing finished; this would otherwise flash over the new screen.
        Popups?.Show("Message", new MessagePopupData
        {
            Title = L10n.Get("settings.popup.purchases.title"),
            Body = result,
            Primary = L10n.Get("common.ok"),
            Style = "update"
        });
    }

    void ConfirmSignOut()
    {
        // Guest state selects which warning body the confirmation shows.
        bool isGuest = ProfileService.Last != null ? ProfileService.Last.IsGuest : LaravelSession.IsGuest;
        Popups?.Show("Message", new MessagePopupData
        {
            Title = L10n.Get("settings.popup.sign_out.title"),
            Body = isGuest
                ? L10n.Get("settings.popup.sign_out.body_guest")
                : L10n.Get("settings.popup.sign_out.body_linked"),
            Primary = L10n.Get("settings.account.sign_out"),
            Secondary = L10n.Get("common.cancel"),
            OnPrimary = () => SignOutAsync(),
            Style = "error"
        });
    }

    async Task SignOutAsync()
    {
        // Best effort: a revoke that never completes must not hold up signing out.
        await Task.WhenAny(RevokeTokenAsync(), Task.Delay(2000));
        if (this == null) return; // Destroyed while awaiting (returning to the title scene).
        // Session is cleared before the profile, then the SignIn tab is shown if the router has
        // one.
        LaravelSession.Clear();
        ProfileService.Clear();
        UITKScreen signIn = Router?.ScreenByName(SignInScreen);
        if (signIn != null) Router.ShowTab(signIn);
    }

    static async Task RevokeTokenAsync()
    {
        // Nothing to revoke when the API is not configured or no one is logged in.
        if (!LaravelApi.IsConfigured || !LaravelSession.IsLoggedIn) return;
        try
        {
            // Any failure is logged rather than rethrown, so this task always completes normally;
            // the caller stops waiting after 2000 ms anyway.
            await LaravelApi.PostAsync<LaravelApi.EmptyResponse>("/auth/logout");
        }
        catch (Exception e)
        {
            Debug.Log($"SettingScreen: logout request did not complete ({e.Message}).");
        }
    }
}
