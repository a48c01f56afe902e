/*
 * Drives a UI Toolkit chat drawer for a networked match. The constructor looks up named child
 * elements and wires the tabs, the send button, the text field and the quick-chat buttons to
 * MatchChat.Send. It also subscribes to static events on MatchChat, VoiceChatService and L10n,
 * which Dispose removes again. Each incoming message becomes a row appended to a scroll view; the
 * number of rows is capped, and other players' messages are counted as unread while the drawer is
 * closed. Scrolling to the bottom is deferred through a pending flag, which geometry callbacks
 * consume once layout has resolved. The team or global scope applies to both text sends and the
 * voice service, and every visible string is re-read from L10n when the locale changes.
 */
using System;
using System.Collections.Generic;
using VelvoDor.Customization;
using Mirror;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;

// The match's chat drawer. Construct it with the panel's root element; the
// newest message sits at the bottom.
public sealed class MatchChatPanel : IDisposable
{
    /// <summary>
    /// Whether this class is on the root is the drawer's only open state; IsOpen reads it back, so
    /// there is no separate bool to keep in sync.
    /// </summary>
    const string OpenClass = "chat--open";
    const string TabSelectedClass = "chat-tab--selected";
    const string MicMutedClass = "chat__mic--muted";
    const string HiddenClass = "is-hidden";
    const string PortraitClass = "chat-row__avatar--v";
    /// <summary>
    /// Portrait classes run from suffix 0 to 9, and PortraitFor clamps any unpacked variant into
    /// that range.
    /// </summary>
    const int PortraitCount = 10;
    /// <summary>
    /// Once a 61st row is added, the oldest row is removed from the list.
    /// </summary>
    const int MaxRows = 60;

    const string TeamTabKey = "chat.scope.team";
    const string GlobalTabKey = "chat.scope.global";
    const string TeamTitleKey = "chat.team_chat";
    const string GlobalTitleKey = "chat.global_chat";
    const string MatchTitleKey = "chat.match_chat";
    const string OnlineKey = "chat.online";
    const string QuickTitleKey = "chat.quick_chat";
    const string SendKey = "chat.send";
    const string PlaceholderKey = "chat.placeholder";
    const string MuteKey = "chat.mute_all";

    /// <summary>
    /// Each entry pairs a button's element name with a localization key. The same key supplies the
    /// button's label and the text that is sent.
    /// </summary>
    static readonly (string Element, string Key)[] QuickChats =
    {
        ("QuickGoingUp", "chat.quick.going_up"),
        ("QuickWatchOut", "chat.quick.watch_out"),
        ("QuickNeedHelp", "chat.quick.need_help"),
        ("QuickSaveHere", "chat.quick.save_here"),
        ("QuickPushIt", "chat.quick.push_it"),
        ("QuickGg", "chat.quick.gg"),
    };

    /// <summary>
    /// Only messages from other players arrive here while the drawer is closed; opening the drawer
    /// resets the count to 0.
    /// </summary>
    public int Unread { get; private set; }
    public bool IsOpen => _root.ClassListContains(OpenClass);
    /// <summary>
    /// Inside this class it only gates the received-message feedback in HandleMessage.
    /// </summary>
    public static bool Available => NetworkClient.active
                                    && TextChatEnabled
                                    && GameSettings.ChatFromStrangers;

    // The flag rides on MatchmakingService.Config. Without a network manager,
    // a matchmaking service or its config, text chat stays on.
    public static bool TextChatEnabled
    {
        get
        {
            NetworkManager manager = NetworkManager.singleton;
            if (manager == null) return true;
            MatchmakingService service = manager.GetComponent<MatchmakingService>();
            return service == null || service.Config == null || service.Config.enableTextChat;
        }
    }

    /// <summary>
    /// The team tab matters only when the mode has teammates. In a solo-style mode, sends and voice
    /// stay global even if _teamScope was left true.
    /// </summary>
    bool TeamOnly => _hasTeammates && _teamScope;

    readonly VisualElement _root;
    readonly ScrollView _list;
    readonly VisualElement _tabs;
    readonly Button _teamTab;
    readonly Button _globalTab;
    readonly Label _teamLabel;
    readonly Label _globalLabel;
    readonly Label _title;
    readonly Label _online;
    readonly Label _quickTitle;
    readonly Label _sendLabel;
    readonly TextField _input;
    readonly Button _mic;
    readonly Toggle _mute;
    /// <summary>
    /// The label and key are kept so Refresh can re-localize quick-chat buttons when the locale
    /// changes.
    /// </summary>
    readonly List<(Button Button, Label Label, string Key)> _quick = new List<(Button, Label, string)>();
    /// <summary>
    /// Mirrors the list's rows in insertion order, so the oldest row can be dequeued and removed
    /// from the hierarchy.
    /// </summary>
    readonly Queue<VisualElement> _rows = new Queue<VisualElement>();

    bool _teamScope;
    bool _hasTeammates;
    bool _muteOthers;
    bool _scrollPending;
    /// <summary>
    /// Starts true, so the first layout pass scrolls to the bottom. It tracks whether the reader is
    /// at the bottom, which decides whether a resize should keep them there.
    /// </summary>
    bool _atEnd = true;
    /// <summary>
    /// Holds the touch keyboard once it has been seen Visible, so that PollKeyboard can still read
    /// its later Done status.
    /// </summary>
    TouchScreenKeyboard _keyboard;

    public MatchChatPanel(VisualElement root)
    {
        _root = root;

        // Every element in the panel takes pointer events.
        root.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Position);

        _list = root.Q<ScrollView>("ChatMessages");
        _tabs = root.Q<VisualElement>("ChatTabs");
        _teamTab = root.Q<Button>("ChatTeam");
        _globalTab = root.Q<Button>("ChatGlobal");
        _teamLabel = root.Q<Label>("ChatTeamLabel");
        _globalLabel = root.Q<Label>("ChatGlobalLabel");
        _title = root.Q<Label>("ChatTitle");
        _online = root.Q<Label>("ChatOnline");
        _quickTitle = root.Q<Label>("ChatQuickTitle");
        _sendLabel = root.Q<Label>("ChatSendLabel");
        _input = root.Q<TextField>("ChatInput");
        _mic = root.Q<Button>("ChatMic");
        _mute = root.Q<Toggle>("ChatMute");

        if (_teamTab != null) _teamTab.clicked += () => SetScope(team: true);
        if (_globalTab != null) _globalTab.clicked += () => SetScope(team: false);

        Button close = root.Q<Button>("ChatClose");
        if (close != null) close.clicked += () => SetOpen(false);

        Button send = root.Q<Button>("ChatSend");
        if (send != null) send.clicked += Submit;

        // This only toggles the mute; the mic's look is updated by RenderVoice through the
        // StateChanged subscription below.
        if (_mic != null) _mic.clicked += () => VoiceChatService.Instance?.ToggleMute();
        // The flag only filters messages that arrive later; rows already shown stay.
        if (_mute != null) _mute.RegisterValueChangedCallback(e => _muteOthers = e.newValue);

        foreach ((string elementName, string key) in QuickChats)
        {
            Button button = root.Q<Button>(elementName);
            if (button == null) continue;
            // The key is localized when the button is clicked, and the scope is read then too, so
            // a quick chat follows the current locale and tab.
            button.clicked += () => MatchChat.Send(L10n.Get(key), TeamOnly);
            // The first Label inside the button may be missing; SetText ignores a null label.
            _quick.Add((button, button.Q<Label>(), key));
        }

        if (_input != null)
        {
            _input.maxLength = MatchChat.MaxLength;
            _input.textEdition.hidePlaceholderOnFocus = true;
            // The handler runs in the trickle-down phase, before the field's own handling, and
            // HandleKey stops propagation for Enter.
            _input.RegisterCallback<KeyDownEvent>(HandleKey, TrickleDown.TrickleDown);
            if (TouchScreenKeyboard.isSupported)
            {
                // Done on a phone keyboard arrives as Status.Done and raises
                // no key event, so the keyboard is polled.
                _input.schedule.Execute(PollKeyboard).Every(50);
            }
        }

        if (_list != null)
        {
            // The reader counts as at the end within 4 units of the maximum. For example, with
            // highValue 300, a value of 297 is at the end and 295 is not.
            _list.verticalScroller.valueChanged += v => _atEnd = v >= _list.verticalScroller.highValue - 4f;

            // Adding a row grows the content; that resize is where a scroll requested by
            // HandleMessage is carried out.
            _list.contentContainer.RegisterCallback<GeometryChangedEvent>(
                _ => ScrollToEndIfPending(), TrickleDown.NoTrickleDown);
            // When the viewport itself resizes, for example when the drawer opens, a reader who
            // was at the bottom is kept at the bottom.
            _list.RegisterCallback<GeometryChangedEvent>(
                _ =>
                {
                    if (_atEnd) _scrollPending = true;
                    ScrollToEndIfPending();
                }, TrickleDown.NoTrickleDown);
        }

        // Removes any rows authored in the layout, so that the list and _rows start out matching
        // and empty.
        _list?.Clear();

        VisualElement host = root.parent;
        // The parent is captured once here, and the safe area is reapplied to it whenever the
        // root's geometry changes.
        if (host != null) _root.RegisterCallback<GeometryChangedEvent>(
            _ => UITKSafeArea.Apply(host, null));

        // These are static events, so until Dispose runs they keep this panel reachable and its
        // handlers firing.
        MatchChat.OnMessage += HandleMessage;
        MatchChat.OnOnlineCountChanged += HandleOnlineCount;
        VoiceChatService.StateChanged += RenderVoice;
        L10n.Changed += HandleLocaleChanged;

        // ApplyModeAffordances must run before Refresh, because the title Refresh picks depends on
        // _hasTeammates.
        ApplyModeAffordances();
        Refresh();
        RenderVoice();
    }

    public void Dispose()
    {
        MatchChat.OnMessage -= HandleMessage;
        MatchChat.OnOnlineCountChanged -= HandleOnlineCount;
        VoiceChatService.StateChanged -= RenderVoice;
        L10n.Changed -= HandleLocaleChanged;
    }

    public void Toggle() => SetOpen(!IsOpen);

    public void SetOpen(bool open)
    {
        // Repeating the current state is a no-op, so Unread is not reset and no scroll is
        // scheduled again.
        if (open == IsOpen) return;
        _root.EnableInClassList(OpenClass, open);

        if (open)
        {
            Unread = 0;
            // The geometry callbacks consume this flag once the opened drawer has a resolved
            // layout.
            _scrollPending = true;
        }
        else
        {
            _input?.Blur();
        }
    }

    // Return, keypad Enter or a newline character sends the message.
    void HandleKey(KeyDownEvent evt)
    {
        // Any other key passes through to the field untouched.
        if (evt.keyCode != KeyCode.Return
            && evt.keyCode != KeyCode.KeypadEnter
            && evt.character != '\n')
            return;

        evt.StopPropagation();
        // Focus is kept so the player can type the next message straight away.
        Submit(keepTyping: true);
    }

    /// <summary>
    /// Runs every 50 ms. It captures the keyboard while it is Visible and returns early as long as
    /// it stays Visible. On Done it submits without refocusing. For Done or any other status, the
    /// held reference is then dropped.
    /// </summary>
    void PollKeyboard()
    {
        if (_input == null) return;

        TouchScreenKeyboard current = _input.touchScreenKeyboard;
        if (current != null && current.status == TouchScreenKeyboard.Status.Visible)
            _keyboard = current;

        if (_keyboard == null) return;

        switch (_keyboard.status)
        {
            case TouchScreenKeyboard.Status.Visible:
                return;

            case TouchScreenKeyboard.Status.Done:
                Submit(keepTyping: false);
                break;
        }

        _keyboard = null;
    }

    /// <summary>
    /// Uses the keyboard's text when it is not blank, and otherwise the field's value. It is only
    /// reached from Submit after _input has been checked for null.
    /// </summary>
    string PendingText()
    {
        TouchScreenKeyboard keyboard = _keyboard ?? _input.touchScreenKeyboard;
        if (keyboard != null && !string.IsNullOrWhiteSpace(keyboard.text))
            return keyboard.text;

        return _input.value;
    }

    void Submit() => Submit(keepTyping: true);

    void Submit(bool keepTyping)
    {
        if (_input == null) return;

        string raw = PendingText();
        // Blank or whitespace-only input sends nothing and leaves the field as it is.
        if (string.IsNullOrWhiteSpace(raw)) return;

        // When Send returns false, the text is left in place so the player can edit it or try
        // again.
        if (!MatchChat.Send(raw, TeamOnly)) return;

        // Clears the keyboard that supplied the text, as well as the field, so the same text is
        // not picked up by PendingText on the next submit.
        if (_keyboard != null) _keyboard.text = string.Empty;
        else if (_input.touchScreenKeyboard != null) _input.touchScreenKeyboard.text = string.Empty;
        _input.value = string.Empty;

        if (keepTyping) _input.Focus();
    }

    void ApplyModeAffordances()
    {
        _hasTeammates = CurrentMode().HasTeammates();
        // The scope tabs are hidden in modes without teammates.
        _tabs?.EnableInClassList(HiddenClass, !_hasTeammates);
        ApplyVoiceScope();
    }

    void SetScope(bool team)
    {
        // Clicking the tab that is already selected does nothing and does not call the voice
        // service again.
        if (_teamScope == team) return;
        _teamScope = team;
        Refresh();
        ApplyVoiceScope();
    }

    void ApplyVoiceScope()
    {
        VoiceChatService voice = VoiceChatService.Instance;
        // The returned task is discarded, so the scope change is not awaited and its outcome is
        // not observed here.
        if (voice != null) _ = voice.SetScopeAsync(TeamOnly);
    }

    /// <summary>
    /// Prefers the mode key from the matchmaking assignment. With no manager, service, assignment
    /// or mode key, it falls back to GlobalScript.CurrentGameMode.
    /// </summary>
    static GameMode CurrentMode()
    {
        NetworkManager manager = NetworkManager.singleton;
        MatchmakingService service = manager != null
            ? manager.GetComponent<MatchmakingService>()
            : null;
        MatchAssignment assignment = service != null ? service.Assignment : null;

        return assignment != null && !string.IsNullOrEmpty(assignment.mode)
            ? GameModeExtensions.FromModeKey(assignment.mode)
            : GlobalScript.CurrentGameMode;
    }

    void HandleLocaleChanged(Locale _) => Refresh();

    void Refresh()
    {
        SetText(_teamLabel, Upper(TeamTabKey));
        SetText(_globalLabel, Upper(GlobalTabKey));
        _teamTab?.EnableInClassList(TabSelectedClass, _teamScope);
        _globalTab?.EnableInClassList(TabSelectedClass, !_teamScope);

        // With no teammates the title is the match title; otherwise it is the team or global
        // title, chosen by TeamOnly.
        string title = !_hasTeammates ? MatchTitleKey : (TeamOnly ? TeamTitleKey : GlobalTitleKey);
        SetText(_title, Upper(title));
        // Re-renders the online count so it follows the new locale.
        HandleOnlineCount(MatchChat.OnlineCount);

        SetText(_quickTitle, Upper(QuickTitleKey));
        foreach ((_, Label label, string key) in _quick)
            SetText(label, Upper(key));

        SetText(_sendLabel, Upper(SendKey));
        if (_mute != null) _mute.text = L10n.Get(MuteKey);
        if (_input != null) _input.textEdition.placeholder = L10n.Get(PlaceholderKey);
    }

    /// <summary>
    /// With a count of 5, the label reads "· " followed by the online string localized with 5.
    /// </summary>
    void HandleOnlineCount(int count)
        => SetText(_online, "· " + L10n.Get(OnlineKey, count));

    /// <summary>
    /// ToUpperInvariant ignores locale-specific casing rules.
    /// </summary>
    static string Upper(string key) => L10n.Get(key).ToUpperInvariant();

    static void SetText(Label label, string text)
    {
        if (label != null) label.text = text;
    }

    void RenderVoice()
    {
        if (_mic == null) return;

        VoiceChatService voice = VoiceChatService.Instance;
        // The mic is usable only when the service exists, is available and is connected.
        bool usable = voice != null && voice.IsAvailable && voice.IsConnected;

        _mic.SetEnabled(usable);
        // When the service is null, usable is false, so the || short-circuits before voice.IsMuted
        // is read.
        _mic.EnableInClassList(MicMutedClass, !usable || voice.IsMuted);
    }

    void HandleMessage(string senderUserId, string senderName, int team, int packedAvatar,
                       string message, bool teamOnly)
    {
        // Ownership is decided by comparing user IDs; a message with no sender ID never counts as
        // the player's own.
        bool own = IsLocalPlayer(senderUserId);

        // Mute affects other players only.
        if (!own && _muteOthers) return;

        // Feedback is played even when there is no list to show the row.
        if (own) GameFeel.ChatSent();
        else if (Available) GameFeel.ChatReceived();

        if (_list == null) return;

        // The stamp uses the receiver's local clock in 24-hour form, such as "14:05".
        string stamp = DateTime.Now.ToString("HH:mm");
        VisualElement row = own
            ? MineRow(message, stamp)
            : TheirRow(senderUserId, senderName, packedAvatar, message, stamp);

        // New rows go to the bottom, so the newest message sits at the end.
        _list.Add(row);
        _rows.Enqueue(row);
        while (_rows.Count > MaxRows) _rows.Dequeue().RemoveFromHierarchy();

        // An open drawer schedules a scroll instead of counting the message; a closed drawer
        // counts only other players' messages.
        if (IsOpen) _scrollPending = true;
        else if (!own) Unread++;
    }

    VisualElement TheirRow(string senderUserId, string senderName, int packedAvatar,
                           string message, string stamp)
    {
        VisualElement row = Part("chat-row");
        // The portrait is chosen by a class such as "chat-row__avatar--v3".
        row.Add(Part("chat-row__avatar", PortraitClass + PortraitFor(packedAvatar)));

        VisualElement body = Part("chat-row__body");
        body.Add(Text("chat-row__meta", senderName + " · " + stamp));

        VisualElement bubble = Part("chat-bubble");
        bubble.Add(Text("chat-bubble__text", message));

        body.Add(bubble);
        row.Add(body);

        // Tapping the row opens the report view for the sender, but only when a sender ID came
        // with the message.
        if (!string.IsNullOrEmpty(senderUserId))
            row.AddManipulator(new TapManipulator(() =>
                MatchUI.Instance?.ShowReport(senderUserId, senderName, null)));

        return row;
    }

    /// <summary>
    /// The player's own rows show no name or portrait index. The time sits inside the bubble, and
    /// the avatar comes after the bubble, which places it on the other side.
    /// </summary>
    static VisualElement MineRow(string message, string stamp)
    {
        VisualElement row = Part("chat-row", "chat-row--mine");

        VisualElement bubble = Part("chat-bubble", "chat-bubble--mine");
        bubble.Add(Text("chat-bubble__text", message));
        bubble.Add(Text("chat-bubble__time", "· " + stamp));

        row.Add(bubble);
        row.Add(Part("chat-row__avatar", "chat-row__avatar--mine"));
        return row;
    }

    // An unset packed value shows the default portrait.
    static int PortraitFor(int packedAvatar)
    {
        if (packedAvatar == MatchChat.UnknownAvatar)
            return 0;

        AvatarLoadout avatar = AvatarLoadout.Unpack(packedAvatar);
        // The first variant, clamped to the portrait range: 12 becomes 9 and -1 becomes 0. No
        // variants gives 0.
        return Mathf.Clamp(
            avatar.variants == null || avatar.variants.Length == 0
                ? 0
                : avatar.variants[0],
            0,
            PortraitCount - 1);
    }

    /// <summary>
    /// Takes the Nakama user ID, or, if that is empty, the Mirror authenticator's client ID. An
    /// empty ID on either side gives false.
    /// </summary>
    static bool IsLocalPlayer(string senderUserId)
    {
        if (string.IsNullOrEmpty(senderUserId)) return false;

        string own = NakamaConnection.Instance != null ? NakamaConnection.Instance.UserId : null;
        if (string.IsNullOrEmpty(own) && NetworkManager.singleton != null
            && NetworkManager.singleton.authenticator is MirrorTicketAuthenticator mirror)
            own = mirror.ClientUserId;

        return !string.IsNullOrEmpty(own) && own == senderUserId;
    }

    /// <summary>
    /// A scroll happens only when one is pending, the list exists and the drawer is open; otherwise
    /// the flag waits for a later geometry event.
    /// </summary>
    void ScrollToEndIfPending()
    {
        if (!_scrollPending || _list == null || !IsOpen) return;

        // For a content height of 800 and a viewport of 300, the offset is 500. Content shorter
        // than the viewport gives a negative value, which is raised to 0.
        float bottom = _list.contentContainer.layout.height - _list.contentViewport.layout.height;
        if (float.IsNaN(bottom)) return; // geometry has not resolved yet

        // The flag is cleared only once the geometry is usable, so a NaN pass leaves the scroll
        // for the next event.
        _scrollPending = false;
        _atEnd = true;
        _list.scrollOffset = new Vector2(0f, Mathf.Max(0f, bottom));
    }

    /// <summary>
    /// Builds an empty element carrying each given class in order.
    /// </summary>
    static VisualElement Part(params string[] classes)
    {
        VisualElement element = new VisualElement();
        foreach (string css in classes) element.AddToClassList(css);
        return element;
    }

    static Label Text(string className, string text)
    {
        Label label = new Label(text);

        // Messages are user input: no tags rendered, no escape sequences
        // interpreted, so "<color=red>" lands as the literal text.
        label.enableRichText = false;
        label.parseEscapeSequences = false;
        label.AddToClassList(className);
        return label;
    }
}
