/*
 * Runs the in-run HUD on a UI Toolkit root. OnBind looks up named elements, wires the buttons,
 * builds one row per match objective and binds every on-screen control under the object. While the
 * screen is shown, Update polls the match session, the player, chat, voice and a few static slots
 * every frame, and Render writes to an element only when its cached "shown" value has changed.
 * Other code reaches the HUD through static entry points: OfferAction and ShowChallenge store
 * values that Render picks up later, while Flash paints straight onto the instance that bound
 * last. Charge, power-up and monthly-challenge events are hooked in OnShown and unhooked in
 * OnHidden and OnDestroy. Most handlers just reset a cache so the next frame repaints, or start a
 * timed banner.
 */
using System;
using System.Collections.Generic;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.UIElements;

// The in-run HUD: the timer and counters, the radial stamina/jump rings, the
// gear tray, the objectives, the timed-challenge card and chip, and the chat,
// voice and context buttons.
public class HudScreen : UITKScreen
{
    // Elements carrying this class keep taking pointer input when the rest of
    // the display is made inert.
    private const string TouchClass = "hud-touch";
    /// <summary>
    /// Used on many elements: the objectives panel, the dash row, the power-up bar, the context
    /// action, the unread badge, the challenge card, the chip, the banner and the world-power
    /// buttons.
    /// </summary>
    private const string HiddenClass = "is-hidden";
    private const string EmptyClass = "hud-gear--empty";
    private const string BagOpenClass = "hud-bag-tray--open";
    private const string GoneClass = "hud-square--gone";
    private const string DangerClass = "hud--danger";
    private const string MistakeGlowOnClass = "hud-mistake-glow--on";
    private const string ChatOpenClass = "hud--chat-open";
    private const string HeightOpenClass = "hud-height--open";
    private const string LostHeartClass = "hud-heart--lost";
    private const string GainedHeartClass = "hud-heart--gained";
    /// <summary>
    /// Also sets how long a fresh world pickup keeps its bloom class in PopWorldPower, not only how
    /// long a regained heart keeps its pop.
    /// </summary>
    private const long HeartPopMs = 140;

    // Each objective's own state lends its row these classes. `flash` is put
    // on when the objective is done and cleared again shortly after.
    private const string DoneClass = "hud-objective--done";
    private const string FailedClass = "hud-objective--failed";
    private const string FlashClass = "hud-objective--flash";
    private const string TiredClass = "is-tired";

    // The sprint button while the player is sprinting.
    private const string SprintOnClass = "is-on";

    // The jump ring while a jump is being charged; the ring changes colour
    // once the charge reaches full height.
    private const string ChargingClass = "is-charging";

    // On from the moment the screen is shown until the next frame, when the
    // fade-up begins.
    private const string BeforeArrivalClass = "hud--before-arrival";

    // Picked up on the route, not issued at the start. Two spokes: the moment
    // the player lays hands on one, and while one is running.
    private const string NewWorldPowerClass = "hud-world-power--new";
    private const string RunningWorldPowerClass = "hud-world-power--running";

    // The screen fades up over the newly loaded track rather than snapping in.
    private const string ArrivingClass = "hud--arriving";

    // Toggled on and off as a beat while an action is offered.
    private const string ActionBeatClass = "hud-action--beat";
    private const string CinematicClass = "hud--cinematic";
    /// <summary>
    /// Below this stamina the sprint button gets TiredClass and the ring turns TiredColor. Because
    /// the ring value is rounded and this test is not, a stamina of 9.6 draws the ring at 10 and
    /// still counts as tired.
    /// </summary>
    private const float SprintMinimumStamina = 10f;

    // Timed-run chip - the state spokes are CSS, like the bag tray's.
    private const string ChallengeWaitingClass = "hud-chal--waiting";
    private const string ChallengeStartedClass = "hud-chal--started";
    private const string ChallengeCompletedClass = "hud-chal--completed";
    private const string ChallengeDoneClass = "hud-chal--done";
    private const string ChallengeTestClass = "hud-chal--test";

    // The banner's look is CSS; the HUD carries BannerUpClass for as long as
    // the banner is up.
    private const string BannerUpClass = "hud--chal-banner";
    private const string BannerInClass = "hud-chal-banner--in";
    private const string BannerCompleteClass = "hud-chal-banner--complete";
    private const string BannerStillClass = "hud-chal-banner--still";

    // The banner is shown first and slid in a moment later, so the slide is
    // on screen from its first frame.
    private const int BannerInDelayMilliseconds = 30;
    /// <summary>
    /// With the 30 ms slide-in delay, a banner slides in at 30 ms, starts sliding out at 2900 ms
    /// and gets HiddenClass at 3200 ms.
    /// </summary>
    private const int BannerMilliseconds = 2900;
    private const int BannerFadeMilliseconds = 300;

    // How long a finished objective's row keeps its flash.
    private const int FlashMilliseconds = 450;

    // How long the fade-up class stays on the HUD.
    private const int ArrivalMilliseconds = 800;

    /// <summary>
    /// Mirrors the last SetControls call. Render reads it to decide whether the context action may
    /// show, and Update uses it to switch the controls off just once when the match ends.
    /// </summary>
    private bool _controlsOn;
    private HudWaypoints _waypoints;
    private MatchChatPanel _chat;

    // The whole HUD, so the layout-affecting classes can be toggled in one
    // place.
    private VisualElement _hud;

    // The inner edge of the window, drawn over the whole HUD.
    private EdgeGlow _mistakeGlow;

    /// <summary>
    /// A 16 ms repeating tick, created on the first Flash after a bind and afterwards only paused
    /// and resumed.
    /// </summary>
    private IVisualElementScheduledItem _flashTick;
    private Color _flashColor;
    private float _flashStrength;
    private float _flashSeconds;
    private float _flashStart;
    private Label _timer;
    private Label _altitude;
    private Label _lives;
    private Label _falls;
    private Label _level;
    private Label _wallet;
    private Label _collected;
    private Label _checkpoints;
    private Label _risk;
    private Label _powerUpName;
    private VisualElement _checkpointFill;
    private VisualElement _riskFill;
    private VisualElement _heightMeter;
    private VisualElement _heightFill;
    private VisualElement _powerUp;
    private VisualElement _powerUpFill;
    private VisualElement _dash;
    private VisualElement _bagTray;
    private RadialFill _stamina;
    private RadialFill _jumpCharge;
    private VoiceIcon _voiceIcon;
    private Button _sprint;
    private Button _voice;
    private Button _chatButton;
    private Label _chatUnread;
    private Button _smokeButton;
    private Button _action;
    private Label _actionLabel;
    private VisualElement _challengeChip;
    private Label _challengeName;
    private Label _challengeState;
    private VisualElement _challengeBanner;
    private Label _challengeBannerTitle;
    private Label _challengeBannerText;
    private IVisualElementScheduledItem _bannerIn;
    private IVisualElementScheduledItem _bannerOut;
    private IVisualElementScheduledItem _bannerGone;
    private VisualElement _challenge;
    private Label _challengeTitle;
    private Label _challengeClock;
    private Label _challengeCoins;
    /// <summary>
    /// Sentinel for _smokePointer meaning no pointer is aiming smoke. EndSmokeAim returns early
    /// while it holds this value.
    /// </summary>
    private const int NoPointer = -1;

    // When the running power-up ends, and which one it is.
    private float _powerUpEndsAt;
    /// <summary>
    /// Remembers which power-up the bar is timing, so a cancel event for any other power-up leaves
    /// the bar alone.
    /// </summary>
    private PowerUp _barPowerUp;
    private bool _bagOpen;
    /// <summary>
    /// Only three hearts exist. With more than three lives the label shows the count, but no heart
    /// goes beyond index 2.
    /// </summary>
    private readonly VisualElement[] _hearts = new VisualElement[3];
    private readonly List<ObjectiveRow> _objectiveRows = new List<ObjectiveRow>();
    /// <summary>
    /// Starts as an empty array so that SetControls and OnDestroy can loop over it safely before
    /// any bind.
    /// </summary>
    private UITKOnScreenControl[] _controls = Array.Empty<UITKOnScreenControl>();
    private readonly Button[] _bagItems = new Button[BagOrder.Length];
    private readonly Label[] _bagCounts = new Label[BagOrder.Length];
    private readonly Button[] _worldButtons = new Button[WorldPowers.Length];
    private readonly Label[] _worldCounts = new Label[WorldPowers.Length];
    /// <summary>
    /// The world-power counts seen at the last RenderCharges. A higher count now is what marks a
    /// fresh pickup.
    /// </summary>
    private readonly int[] _worldHeld = new int[WorldPowers.Length];
    private int _smokePointer = NoPointer;

    // How much of that duration the shrinking fill is measured against - the
    // power-up's length, not a class's worth of it.
    private float _powerUpDuration = 1f;
    /// <summary>
    /// The pending job that removes ArrivingClass. It is paused when a new arrival starts or the
    /// screen is hidden.
    /// </summary>
    private IVisualElementScheduledItem _arrivalDone;
    /// <summary>
    /// The frame on which Update should call Arrive, or -1 when no fade-up is pending.
    /// </summary>
    private int _arriveOnFrame = -1;

    // What each readout was last written with, so only a change is written.
    private int _shownSeconds;
    private int _shownFeet;
    private int _shownLives;
    private int _shownFalls;
    private int _shownLevel;
    private int _shownWallet;
    private int _shownCollected;
    private int _shownCheckpoints;
    private int _shownDanger;
    private int _shownRisk;
    private int _shownHeight;
    private int _shownStamina;
    private int _shownTired;
    private int _shownSprint;
    private int _shownJumpCharge;
    private int _shownJumpCharging;
    private int _shownJumpOvercharge;
    private int _shownDash;
    private int _shownPowerUp;
    private int _shownWorldRunning;
    private int _shownChat;
    private int _shownUnread;
    private int _shownVoice;
    private int _shownAction;
    private int _shownActionBeat;
    private int _shownCinematic;
    /// <summary>
    /// Static, so any code can put every HUD into or out of cinematic mode. Render notices the
    /// change on its next frame.
    /// </summary>
    public static bool Cinematic { get; set; }
    private int _shownChallenge;
    private string _shownActionText;
    private int _shownTimedChallenge;
    private int _shownChallengeTenths;
    private int _shownChallengeCoins;
    private int _shownChallengeDanger;
    private string _shownChallengeTitle;
    private string _shownChallengeNote;

    // What the corner button should say and do while it is on. Owned by
    // whoever offered it, so only that owner can withdraw it.
    public static void OfferAction(object owner, string label, Action onPressed)
    {
        // Replaces any current offer whatever its owner, so the last caller wins. A null label
        // with a non-null callback still shows the button.
        s_actionOwner = owner;
        s_actionText = label;
        s_actionPressed = onPressed;
    }

    public static void WithdrawAction(object owner)
    {
        // Reference comparison: an owner that was displaced by a later OfferAction cannot clear
        // the newer offer.
        if (s_actionOwner != owner) return;
        s_actionOwner = null;
        s_actionText = null;
        s_actionPressed = null;
    }

    /// <summary>
    /// These slots are static and shared by every HudScreen. Render only reads them; only the four
    /// static methods above and below write them.
    /// </summary>
    private static object s_actionOwner;
    private static string s_actionText;
    private static Action s_actionPressed;
    private static object s_challengeOwner;
    private static string s_challengeTitle;
    private static float s_challengeSeconds;
    private static int s_challengeGot;
    private static int s_challengeTotal;
    private static float s_challengeDanger;
    private static string s_challengeNote;

    // The bound HUD that Flash paints on.
    private static HudScreen s_bound;

    /// <summary>
    /// A negative seconds value hides the clock. A total of zero or less hides the coin count
    /// unless a note is given, and a note replaces the count while it is set.
    /// </summary>
    public static void ShowChallenge(
        object owner, string title, float seconds, int got, int total, float danger,
        string note = null)
    {
        s_challengeOwner = owner;
        s_challengeTitle = title;
        s_challengeSeconds = seconds;
        s_challengeGot = got;
        s_challengeTotal = total;
        // Danger is clamped to 0..1 because RenderTimedChallenge uses it directly as a pulse
        // weight.
        s_challengeDanger = Mathf.Clamp01(danger);
        s_challengeNote = note;
    }

    public static void HideChallenge(object owner)
    {
        // Only the owner and title are cleared. A null owner is enough for RenderTimedChallenge to
        // hide the card, and the next ShowChallenge overwrites every other field.
        if (s_challengeOwner != owner) return;
        s_challengeOwner = null;
        s_challengeTitle = null;
    }

    // The bag columns, in the order the tray lists them.
    private static readonly PowerUp[] BagOrder =
    {
        PowerUp.Dash, PowerUp.DoubleJump, PowerUp.Sticky, PowerUp.Cloak, PowerUp.Juice,
    };

    /// <summary>
    /// The order of this array fixes both the indices of the world arrays and the bit positions in
    /// the running mask Render builds.
    /// </summary>
    private static readonly PowerUp[] WorldPowers = GearCharges.WorldFound;
    private static readonly Color StaminaColor = new Color(0.35f, 0.78f, 0.93f);
    private static readonly Color TiredColor = new Color(0.89f, 0.29f, 0.29f);
    private static readonly Color JumpChargeColor = new Color(1f, 0.86f, 0.36f);
    private static readonly Color JumpOverchargeColor = new Color(1f, 0.45f, 0.18f);

    // The on-screen controls stay off until the screen is shown.
    private void Awake()
    {
        // The true argument includes inactive children, so controls under disabled objects are
        // switched off too.
        foreach (UITKOnScreenControl control in GetComponentsInChildren<UITKOnScreenControl>(
            true))
            control.enabled = false;
    }

    /// <summary>
    /// Every lookup is by element name. A name missing from the layout leaves its field null, and
    /// each use further down checks for null.
    /// </summary>
    protected override void OnBind(VisualElement root)
    {
        // Everything but the buttons and the touch controls ignores the pointer.
        root.Query<VisualElement>().ForEach(e =>
        {
            // Pointer input stays on Button elements and on anything tagged with TouchClass. Every
            // other element in the tree is set to ignore it.
            if ((e is Button) == false && e.ClassListContains(TouchClass) == false)
                e.pickingMode = PickingMode.Ignore;
        });

        _hud = root.Q("HudRoot");

        // A rebind cancels the flash and reads the glow afresh.
        _flashTick?.Pause();
        _flashTick = null;
        _mistakeGlow = root.Q<EdgeGlow>("MistakeGlow");
        // The last HUD to bind becomes the one Flash paints on. OnDestroy clears it only if it
        // still points at this instance.
        s_bound = this;

        _timer = root.Q<Label>("Timer");
        _altitude = root.Q<Label>("Altitude");
        _lives = root.Q<Label>("Lives");
        _falls = root.Q<Label>("Falls");
        _level = root.Q<Label>("Level");
        _wallet = root.Q<Label>("Wallet");
        _collected = root.Q<Label>("Collected");
        _checkpoints = root.Q<Label>("Checkpoints");
        _risk = root.Q<Label>("Risk");
        _powerUpName = root.Q<Label>("PowerUpName");
        _checkpointFill = root.Q("CheckpointFill");
        _riskFill = root.Q("RiskFill");
        _heightMeter = root.Q("HeightMeter");
        _heightFill = root.Q("HeightFill");
        _powerUp = root.Q("PowerUp");
        _powerUpFill = root.Q("PowerUpFill");
        _dash = root.Q("Dash");
        _bagTray = root.Q("BagTray");
        _stamina = root.Q<RadialFill>("StaminaRing");
        _jumpCharge = root.Q<RadialFill>("JumpChargeRing");
        _voiceIcon = root.Q<VoiceIcon>("VoiceIcon");

        // The hearts are expected to be named Heart0, Heart1 and Heart2, matching the array
        // length.
        for (int i = 0; i < _hearts.Length; i++)
            _hearts[i] = root.Q("Heart" + i);
        BuildObjectiveRows(root.Q("ObjectivesPanel"), root.Q("ObjectiveRows"));

        _sprint = root.Q<Button>("Sprint");
        if (_sprint != null)
            _sprint.clicked += ToggleSprint;

        var bag = root.Q<Button>("Bag");
        if (bag != null)
            bag.clicked += () => SetBagOpen(!_bagOpen);

        var pause = root.Q<Button>("Pause");
        if (pause != null)
            pause.clicked += () => MatchUI.Instance?.ShowPause();

        var heightTab = root.Q<Button>("HeightTab");
        if (heightTab != null)
            heightTab.clicked += () => _heightMeter?.ToggleInClassList(HeightOpenClass);

        _voice = root.Q<Button>("Voice");
        if (_voice != null)
            _voice.clicked += ToggleVoice;

        _action = root.Q<Button>("ContextAction");
        _actionLabel = root.Q<Label>("ContextActionLabel");
        if (_action != null)
            _action.clicked += () => s_actionPressed?.Invoke();

        // Cancels any running banner timers before the banner fields are replaced, so no pending
        // callback acts on elements from an earlier bind.
        StopBanner();
        _challengeChip = root.Q("ChallengeChip");
        _challengeName = root.Q<Label>("ChallengeName");
        _challengeState = root.Q<Label>("ChallengeState");
        _challengeBanner = root.Q("ChallengeBanner");
        _challengeBannerTitle = root.Q<Label>("ChallengeBannerTitle");
        _challengeBannerText = root.Q<Label>("ChallengeBannerText");
        _challenge = root.Q("Challenge");
        _challengeTitle = root.Q<Label>("ChallengeTitle");
        _challengeClock = root.Q<Label>("ChallengeClock");
        _challengeCoins = root.Q<Label>("ChallengeCoins");
        _chatButton = root.Q<Button>("Chat");
        if (_chatButton != null)
            _chatButton.clicked += () => _chat?.Toggle();
        _chatUnread = root.Q<Label>("ChatUnread");

        for (int i = 0; i < BagOrder.Length; i++)
        {
            // Each click lambda captures this per-iteration local rather than i, so every button
            // activates its own power-up.
            PowerUp powerUp = BagOrder[i];
            _bagItems[i] = root.Q<Button>("Bag" + powerUp);
            _bagCounts[i] = _bagItems[i]?.Q<Label>(className: "hud-gear__count");
            if (_bagItems[i] != null)
                _bagItems[i].clicked += () => Activate(powerUp);
        }

        // Power-ups found on the route, activated the same way as the bag's;
        // smoke is aimed by press and release instead.
        for (int i = 0; i < WorldPowers.Length; i++)
        {
            PowerUp powerUp = WorldPowers[i];
            _worldButtons[i] = root.Q<Button>("World" + powerUp);
            _worldCounts[i] = _worldButtons[i]?.Q<Label>(className: "hud-gear__count");
            if (_worldButtons[i] != null)
            {
                if (powerUp == PowerUp.Smoke) BindSmokeAim(_worldButtons[i]);
                else _worldButtons[i].clicked += () => Activate(powerUp);
            }
        }

        // Runs after the bag buttons have been found, so they start with pickingMode Ignore and a
        // closed tray. Otherwise the pointer pass above would have left them pickable.
        SetBagOpen(false);

        // The previous chat panel and waypoint helper are disposed before new ones wrap the
        // freshly bound elements.
        _chat?.Dispose();
        var chat = root.Q("ChatPanel");
        _chat = chat != null ? new MatchChatPanel(chat) : null;

        _waypoints?.Dispose();
        var waypoints = root.Q("Waypoints");
        _waypoints = waypoints != null ? new HudWaypoints(waypoints) : null;

        // Every on-screen control under the screen, bound to this root.
        _controls = GetComponentsInChildren<UITKOnScreenControl>(true);
        // Each control gets the new root. OnDestroy later unbinds the same array.
        foreach (UITKOnScreenControl control in _controls)
            control.Bind(root);

        // Resets every cache so the first Render after a bind writes every readout from scratch.
        Forget();
    }

    // Builds the race's rows, each with its box and one spoke per state. A row
    // with another objective before it is preceded by a rule.
    private void BuildObjectiveRows(VisualElement panel, VisualElement container)
    {
        // The list is cleared first, so a layout without the panel or container ends up with no
        // rows, and RenderObjectives then does nothing.
        _objectiveRows.Clear();
        if (panel == null || container == null) return;

        container.Clear();
        // The whole panel gets HiddenClass when the match has no objectives.
        panel.EnableInClassList(HiddenClass, MatchObjectives.Count == 0);
        for (int i = 0; i < MatchObjectives.Count; i++)
        {
            // Rules go between rows only. Three objectives give row, rule, row, rule, row.
            if (i > 0)
                container.Add(Part("hud-objective__rule"));

            var row = Part("hud-objective");
            var box = Part("hud-objective__box");
            box.Add(Part("hud-objective__check"));
            box.Add(Part("hud-objective__cross", "hud-objective__cross--a"));
            box.Add(Part("hud-objective__cross", "hud-objective__cross--b"));
            row.Add(box);

            // The label text is read once, at build time. Later frames update only the value label
            // and the state classes.
            var name = new Label(MatchObjectives.Get(i).Label) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("hud-objective__text");
            row.Add(name);

            var value = new Label { pickingMode = PickingMode.Ignore };
            value.AddToClassList("hud-objective__value");
            row.Add(value);

            container.Add(row);
            _objectiveRows.Add(new ObjectiveRow { Root = row, Value = value });
        }
    }

    /// <summary>
    /// Makes a bare element that ignores the pointer and carries the given classes. Used for every
    /// decorative part of an objective row.
    /// </summary>
    private static VisualElement Part(params string[] classes)
    {
        var part = new VisualElement { pickingMode = PickingMode.Ignore };
        foreach (string c in classes) part.AddToClassList(c);
        return part;
    }

    /// <summary>
    /// Shown handlers are attached here and removed in OnHidden. Repainting charges, clearing the
    /// caches and starting the fade-up happen on every show.
    /// </summary>
    public override void OnShown()
    {
        GearCharges.Changed += HandleChargesChanged;
        PlayerController.OnPowerUpActivated += HandlePowerUpActivated;
        PlayerController.OnPowerUpCancelled += HandlePowerUpCancelled;
        // The challenge handlers are removed before they are added, so showing twice without a
        // hide in between still leaves one subscription each.
        MonthlyChallengeRun.Changed -= HandleChallengeChanged;
        MonthlyChallengeRun.Changed += HandleChallengeChanged;
        MonthlyChallengeRun.StartedNow -= HandleChallengeStarted;
        MonthlyChallengeRun.StartedNow += HandleChallengeStarted;
        MonthlyChallengeRun.CompletedNow -= HandleChallengeCompleted;
        MonthlyChallengeRun.CompletedNow += HandleChallengeCompleted;
        // Called without celebrate, so counts repaint and _worldHeld catches up without blooming
        // pickups made while the HUD was hidden.
        RenderCharges();
        Forget();
        // The controls come on only if the match is still running. Update turns them off again
        // later if it ends while shown.
        SetControls(!MatchSession.IsOver);
        BeginArrival();
    }

    public override void OnHidden()
    {
        GearCharges.Changed -= HandleChargesChanged;
        PlayerController.OnPowerUpActivated -= HandlePowerUpActivated;
        PlayerController.OnPowerUpCancelled -= HandlePowerUpCancelled;
        UnhookChallenge();
        HideBanner();
        // Cancels a smoke aim in progress without throwing and releases its pointer capture.
        EndSmokeAim(false);
        SetControls(false);
        EndArrival();
    }

    private void OnDestroy()
    {
        // Only clears the static link if this instance still holds it, so destroying an older HUD
        // does not unhook a newer one.
        if (s_bound == this) s_bound = null;
        GearCharges.Changed -= HandleChargesChanged;
        PlayerController.OnPowerUpActivated -= HandlePowerUpActivated;
        PlayerController.OnPowerUpCancelled -= HandlePowerUpCancelled;
        UnhookChallenge();
        foreach (UITKOnScreenControl control in _controls)
            if (control != null) control.Unbind();
        _waypoints?.Dispose();
        _chat?.Dispose();
    }

    private void Update()
    {
        if (!IsShown || Root == null) return;

        // Arrive runs on the first Update at or after the frame BeginArrival picked, so
        // BeforeArrivalClass is on screen for at least one frame before the fade-up class goes on.
        if (_arriveOnFrame >= 0 && Time.frameCount >= _arriveOnFrame)
            Arrive();

        // Checked every frame because the match can end while the HUD is up. Once _controlsOn is
        // false, this does not run again.
        if (_controlsOn && MatchSession.IsOver)
            SetControls(false);

        Render();
    }

    // The fade-up starts on the frame after the screen is shown; hiding the
    // screen cancels it.
    private void BeginArrival()
    {
        // Any earlier fade-up is stopped and its class removed, so showing the screen again
        // restarts the transition from the start state.
        if (_hud == null) return;

        _arrivalDone?.Pause();
        _hud.RemoveFromClassList(ArrivingClass);
        _hud.AddToClassList(BeforeArrivalClass);
        _arriveOnFrame = Time.frameCount + 1;
    }

    private void Arrive()
    {
        // Cleared first so Update does not call Arrive again, even when _hud is missing.
        _arriveOnFrame = -1;
        if (_hud == null) return;

        VisualElement hud = _hud;
        hud.RemoveFromClassList(BeforeArrivalClass);
        hud.AddToClassList(ArrivingClass);
        // The callback captures the element as it was at scheduling time. A rebind before the 800
        // ms are up still clears the class from the element that received it.
        _arrivalDone = hud.schedule.Execute(
            () => hud.RemoveFromClassList(ArrivingClass)
        ).StartingIn(ArrivalMilliseconds);
    }

    private void EndArrival()
    {
        // Undoes both arrival stages and any pending job, so a hidden HUD keeps neither class.
        _arriveOnFrame = -1;
        _arrivalDone?.Pause();
        _arrivalDone = null;
        _hud?.RemoveFromClassList(BeforeArrivalClass);
        _hud?.RemoveFromClassList(ArrivingClass);
    }

    // After the cameras have moved this frame, so the waypoint arrows aim
    // where the camera is about to render.
    private void LateUpdate()
    {
        // Waypoints tick only while the screen is shown and bound, the same condition Update
        // checks.
        if (IsShown && Root != null)
            _waypoints?.Tick();
    }

    // Turns every on-screen control on or off.
    private void SetControls(bool on)
    {
        // Records the state before looping, so Render's action gate and Update's match-over check
        // see it even if no controls exist.
        _controlsOn = on;
        foreach (UITKOnScreenControl control in _controls)
            if (control != null) control.enabled = on;
    }

    private void Forget()
    {
        // -1 never matches a real value here (every readout is zero or more, or a packed
        // non-negative key), so each Changed check on the next frame reports a change. A null
        // string or row cache does the same for text and objective rows.
        _shownSeconds = _shownFeet = _shownLives = _shownFalls = _shownLevel = _shownWallet = -1;
        _shownCollected = _shownCheckpoints = _shownDanger = _shownRisk = -1;
        _shownHeight = _shownStamina = _shownTired = _shownSprint = _shownDash = -1;
        _shownPowerUp = _shownChat = _shownUnread = _shownVoice = _shownWorldRunning = -1;
        _shownAction = _shownActionBeat = _shownCinematic = _shownChallenge = -1;
        _shownActionText = null;
        _shownTimedChallenge = _shownChallengeTenths = _shownChallengeCoins =
            _shownChallengeDanger = -1;
        _shownChallengeTitle = _shownChallengeNote = null;
        _shownJumpCharge = _shownJumpCharging = _shownJumpOvercharge = -1;
        foreach (ObjectiveRow row in _objectiveRows)
        {
            row.ShownState = null;
            row.ShownProgress = null;
        }
    }

    // -- the flash --------------------------------------------------------
    // Paints the edge glow on the bound HUD and fades it out over `seconds`,
    // timed on unscaled time so a frozen or slowed game does not hold it.
    public static void Flash(Color color, float strength, float seconds)
    {
        // Does nothing unless a bound HUD is shown and its glow element is attached to a panel.
        HudScreen hud = s_bound;
        if (hud == null || hud.IsShown == false || hud._mistakeGlow == null ||
            hud._mistakeGlow.panel == null)
            return;
        // A zero or negative strength is dropped before any field changes, so a glow already
        // running keeps its own colour and timing.
        if (strength <= 0f) return;

        hud._flashColor = color;
        hud._flashStrength = Mathf.Clamp01(strength);
        // Durations are floored at 0.05 s, which also keeps the progress division in TickFlash
        // away from zero.
        hud._flashSeconds = Mathf.Max(0.05f, seconds);
        hud._flashStart = Time.unscaledTime;

        hud._mistakeGlow.AddToClassList(MistakeGlowOnClass);
        hud.TickFlash();
        // The tick is created once and then resumed. A new Flash during a running fade just
        // restarts the timing from now.
        if (hud._flashTick == null)
            hud._flashTick = hud._mistakeGlow.schedule.Execute(hud.TickFlash).Every(16);
        else
            hud._flashTick.Resume();
    }

    // The intensity falls squared and the colour comes off with it.
    private void TickFlash()
    {
        if (_mistakeGlow == null) return;

        // Progress runs from 0 to 1 over the duration. With strength 0.8 and seconds 0.5, at 0.25
        // s progress is 0.5 and alpha is scaled by 0.8 × 0.5 × 0.5 = 0.2.
        float progress = (Time.unscaledTime - _flashStart) / _flashSeconds;
        if (progress >= 1f)
        {
            // At the end the on-class comes off and the tick pauses, ready for the next Flash to
            // resume it.
            _mistakeGlow.RemoveFromClassList(MistakeGlowOnClass);
            _flashTick?.Pause();
            return;
        }
        Color color = _flashColor;
        color.a *= _flashStrength * (1f - progress) * (1f - progress);
        _mistakeGlow.GlowColor = color;
    }

    // -- lives pop --------------------------------------------------------

    private static void Pop(VisualElement heart)
    {
        // Adds the gained class for HeartPopMs and then removes it, giving one pop per call.
        if (heart == null) return;
        heart.AddToClassList(GainedHeartClass);
        heart.schedule
            .Execute(() => heart.RemoveFromClassList(GainedHeartClass))
            .StartingIn(HeartPopMs);
    }

    // -- render ------------------------------------------------------------

    private void Render()
    {
        // Whole seconds, floored, so the label changes once per second. Clock formats it as
        // minutes and seconds.
        int seconds = Mathf.FloorToInt(MatchSession.Elapsed);
        if (Changed(ref _shownSeconds, seconds))
            Write(_timer, Clock(seconds));

        int feet = Mathf.Max(0, Mathf.RoundToInt(MatchSession.AltitudeFeet));
        if (Changed(ref _shownFeet, feet))
            Write(_altitude, L10n.Get("hud.altitude_feet", feet));

        int lives = Mathf.Max(0, MatchSession.Lives);
        // The previous count is copied before Changed overwrites the cache, because the gain and
        // loss checks below compare against it.
        int shownLives = _shownLives;
        if (Changed(ref _shownLives, lives))
        {
            Write(_lives, lives == 1
                ? L10n.Get("hud.lives.one")
                : L10n.Get("hud.lives.many", lives));
            // Hearts at or beyond the life count are marked lost. With 2 lives, Heart2 is lost and
            // Heart0 and Heart1 are not.
            for (int i = 0; i < _hearts.Length; i++)
                _hearts[i]?.EnableInClassList(LostHeartClass, i >= lives);

            // shownLives is -1 right after Forget, so the first paint on bind or show pops nothing
            // and plays no sound. A rise from 1 to 3 pops Heart1 and Heart2.
            if (shownLives >= 0 && lives > shownLives)
            {
                for (int i = shownLives; i < lives && i < _hearts.Length; i++)
                    Pop(_hearts[i]);
                GameplayAudio.Play2D("life_gained");
            }
            else if (shownLives > 0 && lives < shownLives && lives > 0)
            {
                // Not on the last life going.
                GameplayAudio.Play2D("life_lost");
            }
        }

        if (Changed(ref _shownFalls, MatchSession.Falls))
            Write(_falls, MatchSession.Falls.ToString());

        UserDto profile = ProfileService.Last;
        // Falls back to level 1 when no profile or progression has been loaded.
        int level = profile?.Progression != null ? profile.Progression.Level : 1;
        if (Changed(ref _shownLevel, level))
            Write(_level, level.ToString());

        int balance = MatchSession.CoinsBalance;
        // "N0" groups thousands in the current culture's format and drops decimals.
        if (Changed(ref _shownWallet, balance))
            Write(_wallet, balance.ToString("N0"));

        int collected = MatchSession.CoinsCollected;
        if (Changed(ref _shownCollected, collected))
            Write(_collected, $"{collected}/{MatchSession.CoinsOnRoute}");

        RenderObjectives();
        RenderChallenge();

        int reached = MatchSession.CheckpointsReached;
        int total = MatchSession.CheckpointCount;
        // Reached and total are packed into one key so a change in either repaints. The packing
        // stays distinct while total stays under 1000.
        if (Changed(ref _shownCheckpoints, reached * 1000 + total))
        {
            Write(_checkpoints, $"{reached}/{total}");
            if (_checkpointFill != null)
                _checkpointFill.style.width = Length.Percent(
                    total > 0 ? 100f * reached / total : 0f
                );
        }

        int danger = MatchSession.Danger ? 1 : 0;
        if (Changed(ref _shownDanger, danger))
            _hud?.EnableInClassList(DangerClass, danger == 1);

        // At 50 neither risk class is on, from 51 to 75 only the warning class, and from 76 up
        // only the high class.
        int risk = MatchSession.RiskPercent;
        if (Changed(ref _shownRisk, risk))
        {
            Write(_risk, risk + "%");
            if (_riskFill != null)
                _riskFill.style.width = Length.Percent(risk);
            // Past half the HUD turns to warning, past three quarters to high.
            _hud?.EnableInClassList("hud--risk-warn", (risk > 50) && (risk <= 75));
            _hud?.EnableInClassList("hud--risk-high", risk > 75);
        }

        // Stored in thousandths so small changes still repaint. A fraction of 0.4567 becomes 457
        // and a fill of 45.7 %.
        int height = Mathf.RoundToInt(MatchSession.HeightFraction * 1000);
        if (Changed(ref _shownHeight, height) && _heightFill != null)
            _heightFill.style.height = Length.Percent(height / 10f);

        PlayerController player = MatchSession.Player;
        // With no player the ring reads full (100), and the tired and sprint checks below read as
        // off.
        int stamina = player != null ? Mathf.RoundToInt(player.CurrentStamina) : 100;
        if (Changed(ref _shownStamina, stamina) && _stamina != null)
            _stamina.Value = stamina / 100f;

        int tired = player != null && player.CurrentStamina < SprintMinimumStamina ? 1 : 0;
        if (Changed(ref _shownTired, tired))
        {
            _sprint?.EnableInClassList(TiredClass, tired == 1);
            if (_stamina != null)
                _stamina.FillColor = tired == 1 ? TiredColor : StaminaColor;
        }

        int sprinting = player != null && player.IsSprinting ? 1 : 0;
        if (Changed(ref _shownSprint, sprinting))
            _sprint?.EnableInClassList(SprintOnClass, sprinting == 1);

        int charging = player != null && player.IsChargingJump ? 1 : 0;
        if (Changed(ref _shownJumpCharging, charging))
            _jumpCharge?.EnableInClassList(ChargingClass, charging == 1);
        // The fill and colour update only while charging. Once charging stops the ring keeps its
        // last value, and only the charging class is removed.
        if (charging == 1 && _jumpCharge != null)
        {
            // Cached in hundredths, so the ring repaints at most once per 0.01 of charge.
            int fill = Mathf.RoundToInt(player.JumpCharge * 100);
            if (Changed(ref _shownJumpCharge, fill))
                _jumpCharge.Value = fill / 100f;

            // The ring switches to the overcharge colour once the charge reaches the player's
            // full-height threshold.
            int overcharged = player.JumpCharge >= player.FullHeightCharge ? 1 : 0;
            if (Changed(ref _shownJumpOvercharge, overcharged))
                _jumpCharge.FillColor = overcharged == 1
                    ? JumpOverchargeColor
                    : JumpChargeColor;
        }

        // Read live from the bike, so the row goes the instant the dash is spent.
        int running = player != null && player.HasPowerUp(PowerUp.Dash) ? 1 : 0;
        if (Changed(ref _shownDash, running))
            _dash?.EnableInClassList(HiddenClass, running == 0);

        // The same live read the dash row takes, for the same reason: the bike
        // says the instant a charge is spent, and a count would lag the press.
        int worldRunning = 0;
        // Builds a bitmask where bit i means WorldPowers[i] is running. Entries 0 and 2 running
        // give 5, and one Changed check then covers every button.
        for (int i = 0; i < WorldPowers.Length; i++)
            if (player != null && player.HasPowerUp(WorldPowers[i]))
                worldRunning |= 1 << i;
        if (Changed(ref _shownWorldRunning, worldRunning))
            for (int i = 0; i < WorldPowers.Length; i++)
                _worldButtons[i]?.EnableInClassList(
                    RunningWorldPowerClass,
                    (worldRunning & (1 << i)) != 0
                );

        // What remains now and not the charge it arrived with: a temporary
        // effect counts down like a fuel level.
        float left = _powerUpEndsAt - Time.time;
        // The bar is measured in half-percent steps, rounded up. With a duration of 8 and 3
        // seconds left, 3 / 8 × 200 = 75, drawn as 37.5 %. Any time left, however small, keeps the
        // bar visible. Time.time is scaled time, so pausing the game also pauses the bar.
        int barWidth = left > 0f ? Mathf.CeilToInt(left / _powerUpDuration * 200f) : 0;
        if (Changed(ref _shownPowerUp, barWidth))
        {
            _powerUp?.EnableInClassList(HiddenClass, barWidth == 0);
            // Min caps the fill at 100 % in case the remaining time runs past the recorded
            // duration.
            if (_powerUpFill != null) _powerUpFill.style.width = Length.Percent(Mathf.Min(100f, barWidth / 2f));
        }

        int cinematicState = Cinematic ? 1 : 0;
        if (Changed(ref _shownCinematic, cinematicState))
        {
            _hud?.EnableInClassList(CinematicClass, cinematicState == 1);
            // Disabling the HUD root in cinematic mode greys it out and stops its buttons.
            // SetControls also turns off the touch controls, and leaves them off after cinematic
            // mode if the match has ended.
            _hud?.SetEnabled(cinematicState == 0);
            SetControls(cinematicState == 0 && MatchSession.IsOver == false);
        }

        // Shown only while an action is offered and the controls are live.
        int actionState = s_actionPressed != null && _controlsOn ? 1 : 0;
        if (Changed(ref _shownAction, actionState))
            _action?.EnableInClassList(HiddenClass, actionState == 0);
        if (actionState == 1)
        {
            // The label is rewritten only when the offered text differs from the text last shown.
            if (_actionLabel != null && _shownActionText != s_actionText)
                _actionLabel.text = _shownActionText = s_actionText;

            // Flips every 1 / 1.8 ≈ 0.56 s of unscaled time, so the beat keeps going while the
            // game is slowed or frozen.
            int beat = Mathf.FloorToInt(Time.unscaledTime * 1.8f) & 1;
            if (Changed(ref _shownActionBeat, beat))
                _action?.EnableInClassList(ActionBeatClass, beat == 1);
        }
        RenderTimedChallenge();

        // The chat button is gone while chat is unavailable, and the card is
        // closed then.
        bool chatAvailable = _chat != null && MatchChatPanel.Available;
        // Forces the panel shut every frame chat is unavailable, so it cannot reopen until chat
        // returns.
        if (!chatAvailable) _chat?.SetOpen(false);
        // 0 means chat is unavailable and the button is gone, 1 means available and closed, and 2
        // means open, which also puts ChatOpenClass on the HUD.
        int chatState = chatAvailable ? (_chat.IsOpen ? 2 : 1) : 0;
        if (Changed(ref _shownChat, chatState))
        {
            _chatButton?.EnableInClassList(GoneClass, chatState == 0);
            _hud?.EnableInClassList(ChatOpenClass, chatState == 2);
        }

        // The unread badge counts only while the card is closed.
        int unread = chatState == 1 ? _chat.Unread : 0;
        // With the card open, or chat gone, the badge value is 0 and the badge is hidden.
        if (Changed(ref _shownUnread, unread) && _chatUnread != null)
        {
            // Counts above 99 are shown as "99+".
            _chatUnread.text = unread > 99 ? "99+" : unread.ToString();
            _chatUnread.EnableInClassList(HiddenClass, unread == 0);
        }

        VoiceChatService voice = VoiceChatService.Instance;
        // 0 means voice is unavailable or disconnected and the button is gone, 1 means connected
        // and muted, and 2 means connected and live.
        int voiceState = voice != null && voice.IsAvailable && voice.IsConnected
            ? (voice.IsMuted ? 1 : 2)
            : 0;
        if (Changed(ref _shownVoice, voiceState))
        {
            _voice?.EnableInClassList(GoneClass, voiceState == 0);
            // The icon shows muted for every state except live. State 0 has the button gone
            // anyway.
            if (_voiceIcon != null) _voiceIcon.Muted = voiceState != 2;
        }
    }

    private void RenderTimedChallenge()
    {
        // The card is tied to s_challengeOwner alone, so HideChallenge or a null owner hides it.
        // Nothing below runs while it is hidden.
        int shownState = s_challengeOwner != null ? 1 : 0;
        if (Changed(ref _shownTimedChallenge, shownState))
            _challenge?.EnableInClassList(HiddenClass, shownState == 0);
        if (shownState == 0) return;

        if (_shownChallengeTitle != s_challengeTitle)
            Write(_challengeTitle, _shownChallengeTitle = s_challengeTitle);

        // Tenths are rounded up, so 3.21 s shows as "3.3" and the clock reads 0.0 only at zero. A
        // negative value gives -1, which hides the clock.
        int tenths = s_challengeSeconds >= 0f
            ? Mathf.CeilToInt(s_challengeSeconds * 10f)
            : -1;
        if (Changed(ref _shownChallengeTenths, tenths))
        {
            _challengeClock?.EnableInClassList(HiddenClass, tenths < 0);
            if (tenths >= 0) Write(_challengeClock, (tenths / 10f).ToString("0.0"));
        }

        // A note owns the coin line while it is set and hands back to the
        // count after.
        if (s_challengeNote != null)
        {
            if (_shownChallengeNote != s_challengeNote)
            {
                // Setting the coin cache to -2, a value coinState never takes, makes the count
                // repaint as soon as the note clears, even if the tally has not changed.
                _shownChallengeCoins = -2;
                _challengeCoins?.EnableInClassList(HiddenClass, false);
                Write(_challengeCoins, _shownChallengeNote = s_challengeNote);
            }
        }
        else
        {
            _shownChallengeNote = null;
            // Got and total are packed into one key, which stays distinct while total is under
            // 10000. A total of zero or less gives -1 and hides the line.
            int coinState = s_challengeTotal > 0
                ? s_challengeGot * 10000 + s_challengeTotal
                : -1;
            if (Changed(ref _shownChallengeCoins, coinState))
            {
                _challengeCoins?.EnableInClassList(HiddenClass, coinState < 0);
                if (coinState >= 0) Write(_challengeCoins,
                    $"{s_challengeGot} / {s_challengeTotal} COINS");
            }
        }

        int danger = s_challengeDanger > 0f ? 1 : 0;
        if (Changed(ref _shownChallengeDanger, danger))
        {
            _challenge?.EnableInClassList("hud-challenge--danger", danger == 1);
            // When danger ends, the inline scale is removed so the clock goes back to its
            // stylesheet size.
            if (danger == 0 && _challengeClock != null)
                _challengeClock.style.scale = StyleKeyword.Null;
        }

        // The clock swells and pulses with the danger.
        if (danger == 1 && _challengeClock != null)
        {
            float weight = s_challengeDanger;
            // The size grows with the weight and pulses with |sin(14t)|. At weight 1 the scale
            // swings between 1.35 and 1.35 × 1.25 ≈ 1.69.
            float beat = 1f + weight * 0.25f
                * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 14f));
            _challengeClock.style.scale = new Scale(
                Vector3.one * (1f + weight * 0.35f) * beat
            );
        }
    }

    // A row is restyled only when its state changes, and celebrated when it
    // goes from open to done; its value is rewritten only when the progress
    // changes.
    private void RenderObjectives()
    {
        // Bounded by both counts, so objectives added after the rows were built get no row until
        // the next bind.
        for (int i = 0; i < _objectiveRows.Count && i < MatchObjectives.Count; i++)
        {
            ObjectiveRow row = _objectiveRows[i];
            MatchObjectiveState state = MatchObjectives.StateOf(i);
            if (row.ShownState != state)
            {
                // Only an Open to Done change celebrates. After Forget the cached state is null,
                // so re-showing a HUD with objectives already done paints them without a flash.
                bool justDone = row.ShownState == MatchObjectiveState.Open
                                && state == MatchObjectiveState.Done;
                row.ShownState = state;
                row.Root.EnableInClassList(DoneClass, state == MatchObjectiveState.Done);
                row.Root.EnableInClassList(FailedClass, state == MatchObjectiveState.Failed);
                if (justDone) Celebrate(row.Root);
            }

            // The value label is rewritten when the integer progress changes, using the display
            // string that MatchObjectives supplies.
            int progress = MatchObjectives.ProgressOf(i);
            if (row.ShownProgress != progress)
            {
                row.ShownProgress = progress;
                row.Value.text = MatchObjectives.ValueOf(i);
            }
        }
    }

    private void RenderChallenge()
    {
        ChallengeRunState state = MonthlyChallengeRun.State;
        // Packs the state with the dev-month flag, so a change to either repaints the chip.
        // HandleChallengeChanged also forces a repaint by setting the cache to -1.
        int snapshot = (int)state * 2 + (MonthlyChallengeRun.DevMonth ? 1 : 0);
        // The cache is updated even when the chip is missing, so a missing chip costs one
        // comparison per frame.
        if (!Changed(ref _shownChallenge, snapshot) || _challengeChip == null) return;

        bool shown = state != ChallengeRunState.Inactive;
        _challengeChip.EnableInClassList(HiddenClass, !shown);
        if (!shown) return;

        Write(_challengeName, ChallengeName());
        Write(_challengeState, ChallengeStateText(state));
        _challengeChip.EnableInClassList(ChallengeWaitingClass, state == ChallengeRunState.Waiting);
        _challengeChip.EnableInClassList(ChallengeStartedClass, state == ChallengeRunState.Started);
        _challengeChip.EnableInClassList(ChallengeCompletedClass, state == ChallengeRunState.Completed);
        _challengeChip.EnableInClassList(ChallengeDoneClass, state == ChallengeRunState.Dodged);
        _challengeChip.EnableInClassList(ChallengeTestClass, MonthlyChallengeRun.DevMonth);
    }

    // Read the same way the title screen's own labels read it.
    private static string ChallengeName()
    {
        ChallengeDto challenge = MonthlyChallengeRun.Challenge;
        // Gives an empty name when no challenge is loaded. ShowBanner's started text inserts this
        // name too.
        return challenge == null ? "" : ChallengeText.Name(challenge);
    }

    private static string ChallengeStateText(ChallengeRunState state)
    {
        switch (state)
        {
            case ChallengeRunState.Waiting: return L10n.Get("hud.challenge.state.waiting");
            case ChallengeRunState.Started: return L10n.Get("hud.challenge.state.started");
            case ChallengeRunState.Completed: return L10n.Get("hud.challenge.state.completed");
            case ChallengeRunState.Dodged: return L10n.Get("hud.challenge.state.done");
            default: return "";
        }
    }

    // Hooked while this HUD is shown, so the player is told when the run
    // starts or completes the challenge.
    private void HandleChallengeChanged() { _shownChallenge = -1; }
    /// <summary>
    /// StartedNow and CompletedNow each trigger one banner. A second event while a banner is up
    /// restarts it with the new text.
    /// </summary>
    private void HandleChallengeStarted() { ShowBanner(completed: false); }
    private void HandleChallengeCompleted() { ShowBanner(completed: true); }

    private void UnhookChallenge()
    {
        MonthlyChallengeRun.Changed -= HandleChallengeChanged;
        MonthlyChallengeRun.StartedNow -= HandleChallengeStarted;
        MonthlyChallengeRun.CompletedNow -= HandleChallengeCompleted;
    }

    // Shows the banner, slides it in a moment later, slides it out after
    // BannerMilliseconds and hides it once the fade is over. The HUD carries
    // BannerUpClass until the slide out.
    private void ShowBanner(bool completed)
    {
        // Nothing happens when the banner or HUD elements are missing or the screen is hidden, so
        // events that arrive while hidden show no banner.
        if (_challengeBanner == null || _hud == null || IsShown == false) return;

        if (completed)
        {
            Write(_challengeBannerTitle, L10n.Get("hud.challenge.complete"));
            Write(_challengeBannerText, L10n.Get("hud.challenge.reward_waiting"));
        }
        else
        {
            Write(_challengeBannerTitle, L10n.Get("hud.challenge.started"));
            Write(_challengeBannerText, L10n.Get("hud.challenge.started_detail",
                ChallengeName()));
        }

        // Cancels the timers of any banner already up, so the new banner gets its full slide-in
        // and hold time.
        StopBanner();
        VisualElement banner = _challengeBanner;
        VisualElement hud = _hud;
        banner.EnableInClassList(BannerCompleteClass, completed);
        // With reduced motion, BannerStillClass is set on the banner for its stylesheet. The
        // timing below stays the same.
        banner.EnableInClassList(BannerStillClass, GameSettings.ReduceMotion);
        banner.RemoveFromClassList(BannerInClass);
        // The banner is made visible without InClass first, so the slide added 30 ms later has a
        // start state to move from.
        banner.RemoveFromClassList(HiddenClass);
        hud.AddToClassList(BannerUpClass);

        _bannerIn = banner.schedule.Execute(() => banner.AddToClassList(BannerInClass))
            .StartingIn(BannerInDelayMilliseconds);
        // At BannerMilliseconds the slide-out starts and the HUD loses BannerUpClass. HiddenClass
        // follows once the fade time has passed.
        _bannerOut = banner.schedule.Execute(() =>
            {
                banner.RemoveFromClassList(BannerInClass);
                hud.RemoveFromClassList(BannerUpClass);
            })
            .StartingIn(BannerMilliseconds);
        _bannerGone = banner.schedule.Execute(() => banner.AddToClassList(HiddenClass))
            .StartingIn(BannerMilliseconds + BannerFadeMilliseconds);
    }

    /// <summary>
    /// Only pauses and drops the timers. The classes are left as they are, which is why HideBanner
    /// resets them itself.
    /// </summary>
    private void StopBanner()
    {
        _bannerIn?.Pause();
        _bannerOut?.Pause();
        _bannerGone?.Pause();
        _bannerIn = _bannerOut = _bannerGone = null;
    }

    // Mid-banner teardown pulls the banner and the lift with it.
    private void HideBanner()
    {
        // Used on hide: cancels the timers and sets every banner class to its end state, so the
        // next show starts clean.
        StopBanner();
        _challengeBanner?.RemoveFromClassList(BannerInClass);
        _challengeBanner?.AddToClassList(HiddenClass);
        _hud?.RemoveFromClassList(BannerUpClass);
    }

    private static void Celebrate(VisualElement row)
    {
        // The flash class comes off after FlashMilliseconds, and the row also gets a medium haptic
        // and the completion sound.
        row.AddToClassList(FlashClass);
        row.schedule.Execute(() => row.RemoveFromClassList(FlashClass)).StartingIn(FlashMilliseconds);
        Haptics.Play(HapticImpact.Medium);
        GameplayAudio.Play2D("objective_complete");
    }

    private static bool Changed(ref int shown, int value)
    {
        // Compares with the cached value and stores the new value on any change, so the caller's
        // write runs once per change.
        if (shown == value) return false;
        shown = value;
        return true;
    }

    private static void Write(Label label, string text)
    {
        if (label != null) label.text = text;
    }

    private static string Clock(int seconds)
    {
        // Minutes are not wrapped into hours: 125 shows as "02:05" and 3600 as "60:00".
        return $"{seconds / 60:00}:{seconds % 60:00}";
    }

    private void ToggleSprint()
    {
        PlayerController player = MatchSession.Player;
        // Asks the player for the opposite of the current sprint state. Whether sprinting actually
        // starts is up to the player controller.
        if (player != null) player.RequestSprint(!player.IsSprinting);
    }

    private void ToggleVoice()
    {
        VoiceChatService voice = VoiceChatService.Instance;
        if (voice != null) voice.ToggleMute();
    }

    // A smoke bomb the bike throws is aimed while the button is held and
    // thrown on release; otherwise the press simply activates it.
    private void BindSmokeAim(Button button)
    {
        _smokeButton = button;
        button.RegisterCallback<PointerDownEvent>(evt =>
        {
            // While one pointer is aiming, presses from other pointers are ignored.
            if (_smokePointer != NoPointer) return;
            PlayerController player = MatchSession.Player;
            // With no player, or a player that does not throw the bomb, the press activates smoke
            // at once, like the other world buttons.
            if (player == null || !player.ThrowsSmokeBomb)
            {
                Activate(PowerUp.Smoke);
                evt.StopImmediatePropagation();
                return;
            }

            // The pointer id is stored and captured, so its up or cancel reaches this button even
            // if the finger slides off it.
            _smokePointer = evt.pointerId;
            PointerCaptureHelper.CapturePointer(button, evt.pointerId);
            button.AddToClassList("is-pressed");
            player.BeginSmokeAim();
            // Aiming starts the player's aim and closes the bag. Propagation stops here, in the
            // trickle-down phase, so the press is not handled further.
            SetBagOpen(false);
            evt.StopImmediatePropagation();
        }, TrickleDown.TrickleDown);
        button.RegisterCallback<PointerUpEvent>(evt =>
        {
            // Only the pointer that started the aim ends it. Release throws, and a cancel below
            // aborts.
            if (evt.pointerId == _smokePointer) EndSmokeAim(throwIt: true);
        }, TrickleDown.TrickleDown);
        button.RegisterCallback<PointerCancelEvent>(evt =>
        {
            if (evt.pointerId == _smokePointer) EndSmokeAim(throwIt: false);
        }, TrickleDown.TrickleDown);
        // Losing capture aborts the aim. After a normal release _smokePointer is already
        // NoPointer, so this call returns at once.
        button.RegisterCallback<PointerCaptureOutEvent>(_ => EndSmokeAim(throwIt: false), TrickleDown.NoTrickleDown);
    }

    private void EndSmokeAim(bool throwIt)
    {
        // The pointer is cleared before anything else, so repeated calls from release, capture-out
        // and OnHidden end the aim only once.
        if (_smokePointer == NoPointer) return;
        int pointer = _smokePointer;
        _smokePointer = NoPointer;

        // The pressed class and the capture are touched only while the button is still attached to
        // a panel.
        if (_smokeButton != null && _smokeButton.panel != null)
        {
            _smokeButton.RemoveFromClassList("is-pressed");
            if (PointerCaptureHelper.HasPointerCapture(_smokeButton, pointer))
                PointerCaptureHelper.ReleasePointer(_smokeButton, pointer);
        }

        PlayerController player = MatchSession.Player;
        // With no player the aim state is still cleared locally, but nothing is thrown or
        // cancelled.
        if (player == null) return;
        if (throwIt) player.ReleaseSmokeAim();
        else player.CancelSmokeAim();
    }

    private void Activate(PowerUp powerUp)
    {
        PlayerController player = MatchSession.Player;
        // The bag closes even when there is no player to activate the power-up.
        if (player != null) player.ActivatePowerUp(powerUp);
        SetBagOpen(false);
    }

    private void SetBagOpen(bool open)
    {
        // Besides the CSS class, this sets whether the bag buttons take the pointer, so closed
        // items cannot be tapped through the tray.
        _bagOpen = open;
        _bagTray?.EnableInClassList(BagOpenClass, open);

        // The bag's items take the pointer only while the tray is open.
        foreach (Button item in _bagItems)
            if (item != null)
                item.pickingMode = open ? PickingMode.Position : PickingMode.Ignore;
    }

    // The bar shows the activated power-up's name and counts its duration
    // down.
    private void HandlePowerUpActivated(PowerUp powerUp, float duration)
    {
        // Triggered by the player's activation event. The bar takes this power-up's name and
        // length and restarts its countdown.
        _barPowerUp = powerUp;
        // The floor of 0.01 keeps Render's division away from zero, while the end time below uses
        // the raw duration.
        _powerUpDuration = Mathf.Max(0.01f, duration);
        _powerUpEndsAt = Time.time + duration;
        Write(_powerUpName, PowerUpName(powerUp));
        _shownPowerUp = -1;
    }

    private void HandlePowerUpCancelled(PowerUp powerUp)
    {
        // Only the power-up the bar is timing can stop it. Stopping sets the end time in the past
        // and forces a repaint, which hides the bar.
        if (powerUp != _barPowerUp) return;
        _powerUpEndsAt = 0f;
        _shownPowerUp = -1;
    }

    /// <summary>
    /// Power-ups not listed here show their enum name in upper case.
    /// </summary>
    private static string PowerUpName(PowerUp powerUp) => powerUp switch
    {
        PowerUp.Dash => L10n.Get("hud.powerup.dash"),
        PowerUp.Sticky => L10n.Get("hud.powerup.sticky"),
        PowerUp.Cloak => L10n.Get("hud.powerup.cloak"),
        PowerUp.Juice => L10n.Get("hud.powerup.juice"),
        PowerUp.DoubleJump => L10n.Get("hud.powerup.double_jump"),
        PowerUp.Smoke => L10n.Get("hud.powerup.smoke"),
        PowerUp.Freeze => L10n.Get("hud.powerup.freeze"),
        PowerUp.Swap => L10n.Get("hud.powerup.swap"),
        _ => powerUp.ToString().ToUpperInvariant(),
    };

    // A change in the charges repaints the tray and marks fresh pickups.
    private void HandleChargesChanged(PowerUp powerUp, int left) { RenderCharges(celebrate: true); }

    private void RenderCharges(bool celebrate = false)
    {
        for (int i = 0; i < BagOrder.Length; i++)
        {
            // Bag items always stay visible and are marked empty at zero charges, while world
            // buttons below are hidden at zero.
            int left = GearCharges.Get(BagOrder[i]);
            if (_bagCounts[i] != null)
                _bagCounts[i].text = "x" + left;
            _bagItems[i]?.EnableInClassList(EmptyClass, left <= 0);
        }

        for (int i = 0; i < WorldPowers.Length; i++)
        {
            int held = GearCharges.Get(WorldPowers[i]);
            // Compared with the last count seen, so only an increase blooms. A drop or no change
            // just updates the stored count.
            bool picked = held > _worldHeld[i];
            _worldHeld[i] = held;

            Button button = _worldButtons[i];
            if (button == null) continue;
            // A world button appears only while at least one charge is held, and shows its count
            // as "x" followed by the number.
            button.EnableInClassList(HiddenClass, held <= 0);
            if (_worldCounts[i] != null) _worldCounts[i].text = "x" + held;
            // Blooms only for calls that come from the charge event, never for the repaint on
            // show.
            if (celebrate && picked) PopWorldPower(button);
        }
    }

    // One visible bloom, then the class steps aside so a second pickup can
    // lay it on again.
    private static void PopWorldPower(VisualElement button)
    {
        // The class comes off after HeartPopMs, so a later pickup can add it again, and the pickup
        // also gets a light haptic.
        button.AddToClassList(NewWorldPowerClass);
        button.schedule
            .Execute(() => button.RemoveFromClassList(NewWorldPowerClass))
            .StartingIn(HeartPopMs);
        Haptics.Play(HapticImpact.Light);
    }

    /// <summary>
    /// One built objective row. A null ShownState or ShownProgress means the row has not been
    /// painted since the last build or Forget.
    /// </summary>
    private class ObjectiveRow
    {
        public VisualElement Root;
        public Label Value;
        public MatchObjectiveState? ShownState;
        public int? ShownProgress;
    }
}
