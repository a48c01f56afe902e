/*
 * Runs the avatar customiser screen. OnBind looks up the UXML elements once per build and wires
 * their clicks and the stage's pointer events. Each time the screen appears, OnShown subscribes to
 * the manager, wallet and profile events and repaints, and OnHidden removes those subscriptions.
 * Each repaint reads the current look back from AvatarCustomManager through SyncFromModel and
 * Refresh, so the screen itself holds only the open category, the body on show and the look worn
 * on arrival. Choosing a body, design or skin first records that arrival look, then writes slots
 * through the manager; SAVE LOOK calls the manager's Save, and BACK writes the arrival look back,
 * before both leave by scene load or through the router.
 */
using System.Collections.Generic;
using VelvoDor.Customization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The avatar customiser, in UI Toolkit.
///
/// Dragging the stage turns the runner: through <see cref="AvatarPreviewRotator"/> when one is set, else through
/// <see cref="AvatarCustomizerMode.Spin"/>. SAVE LOOK keeps the look; BACK puts back what was worn on arrival.
///
/// <para>
/// Everything is read off <see cref="AvatarCustomManager"/> rather than owned by it: it is the one component that
/// knows the catalog and the slot order. Choosing a design sets every slot its category moves at once.
/// </para>
/// </summary>
public class CustomizeScreen : UITKScreen
{
    /// <summary>An avatar section of the Customize screen.</summary>
    [System.Serializable]
    public class Category
    {
        /// <summary>
        /// Used in the shown code only in OnBind's warning when the category's button is missing.
        /// </summary>
        public string label = "Category";
        [Tooltip("Name of the category's button in Customize.uxml.")]
        public string element = "";
        /// <summary>
        /// The first index is the lead slot: Refresh takes the design grid and its selection from
        /// slots[0] alone, while SelectSet writes the chosen design to every listed slot. With the
        /// defaults, Upper Body lists slot 1's designs and sets slots 1 and 2.
        /// </summary>
        [Tooltip("Catalog slot indices this category changes together. Empty = coming soon.")]
        public int[] slots = System.Array.Empty<int>();

        /// <summary>
        /// A null array counts as empty, so such a category shows the coming-soon label instead of
        /// the grid and ignores design clicks.
        /// </summary>
        public bool IsComingSoon => slots == null || slots.Length == 0;
    }

    /// <summary>
    /// Array order is the index that SelectCategory and _activeCategory use. _activeCategory starts
    /// at 0, so Upper Body is open first, and Trail FX has no slots, so it shows as coming soon.
    /// </summary>
    [SerializeField]
    private Category[] categories =
    {
        new() { label = "Upper Body", element = "CatUpperBody", slots = new[] { 1, 2 } },
        new() { label = "Lower Body", element = "CatLowerBody", slots = new[] { 3 } },
        new() { label = "Hood", element = "CatHood", slots = new[] { 0 } },
        new() { label = "Shoes", element = "CatShoes", slots = new[] { 5, 4 } },
        new() { label = "Trail FX", element = "CatTrailFx" },
    };

    /// <summary>
    /// Besides filtering designs, the first entry of each body's list is what SelectBody puts in
    /// every slot. SyncFromModel decides the body by looking up slot 0's variant in femaleVariants.
    /// </summary>
    [Header("Bodies")]
    [SerializeField]
    [Tooltip("Variant indices that belong to the male body, in catalog order.")]
    private int[] maleVariants = { 0, 1 };
    [SerializeField]
    [Tooltip("Variant indices that belong to the female body.")]
    private int[] femaleVariants = { 2 };
    /// <summary>
    /// Index 0 is male and 1 is female. Refresh shows the name of the body not on show, and leaves
    /// the text unchanged if the array is too short.
    /// </summary>
    [SerializeField]
    [Tooltip("The runner each body is, as the switch names them: male first.")]
    private string[] runnerNames = { "KAI", "ASHA" };

    [Header("Icons (Assets/_Game/UI/AvatarIcons)")]
    [SerializeField]
    [Tooltip("One per design, indexed by VARIANT.")]
    private Sprite[] setIcons = System.Array.Empty<Sprite>();
    [SerializeField]
    [Tooltip("One per colour, indexed by SKIN.")]
    private Sprite[] skinIcons = System.Array.Empty<Sprite>();

    [Header("Leaving")]
    [SerializeField]
    [Tooltip("Scene BACK and SAVE LOOK return to. Empty goes back a screen instead - the customizer is then a screen " +
             "in the menu, over the menu's own stage.")]
    private string backSceneName = "Home";

    [SerializeField]
    [Tooltip("Screen BACK and SAVE LOOK fall back to when there is nothing to go back to.")]
    private string homeScreen = "StartGame";

    /// <summary>
    /// OnStageMove flips the sign, so a drag to the right gives negative degrees.
    /// </summary>
    [SerializeField]
    [Tooltip("Degrees the runner turns per design pixel dragged across the stage.")]
    private float spinPerPixel = 0.4f;

    const string SelectedClass = "is-selected";
    const string HiddenClass = "is-hidden";
    const string PortraitKaiClass = "cz-switch__portrait--kai";
    const string PortraitAshaClass = "cz-switch__portrait--asha";

    /// <summary>
    /// Same length and order as categories, with null where no button was found, so entry i always
    /// belongs to category i.
    /// </summary>
    readonly List<Button> _categoryButtons = new List<Button>();
    readonly List<Button> _setTiles = new List<Button>();
    /// <summary>
    /// Parallel to _setTiles: entry i is the variant tile i selects. It is also the list
    /// RefreshSets compares against to decide whether to rebuild.
    /// </summary>
    readonly List<int> _setVariants = new List<int>();
    readonly List<Button> _skinTiles = new List<Button>();

    /// <summary>
    /// Null when the index is out of range, for example when categories is emptied in the
    /// inspector; Refresh then treats the screen as coming soon.
    /// </summary>
    Category ActiveCategory =>
        _activeCategory >= 0 && _activeCategory < categories.Length ? categories[_activeCategory] : null;

    // --- Model ---------------------------------------------------------

    [Header("Model")]
    [SerializeField] AvatarCustomManager manager;
    /// <summary>
    /// OnBind looks both of these up in the scene when they are left unset. Either may still be
    /// null, and every use checks for that.
    /// </summary>
    [SerializeField] AvatarCustomizerMode mode;

    [Tooltip("Turns the runner and the studio turntable together, with a flick's inertia. Without one the drag turns " +
             "only the runner, through the mode.")]
    [SerializeField] AvatarPreviewRotator turner;

    // --- Built -----------------------------------------------------------

    Button _male;
    Button _female;
    VisualElement _switchPortrait;
    Label _switchName;
    VisualElement _variants;
    VisualElement _sets;
    VisualElement _skins;
    Label _soon;
    Label _coins;
    Label _trophies;
    VisualElement _stage;

    // --- State ---------------------------------------------------------

    int _activeCategory;
    /// <summary>
    /// 0 is male and 1 is female. SyncFromModel derives it from slot 0, so it follows the model
    /// rather than the last button pressed.
    /// </summary>
    int _activeBody;
    /// <summary>
    /// Set once a scene load starts, so a second SAVE or BACK press does not start another load.
    /// OnShown clears it.
    /// </summary>
    bool _leaving;
    /// <summary>
    /// -1 means no drag is in progress. Otherwise it holds the pointer id captured in OnStageDown,
    /// and only that pointer turns the runner.
    /// </summary>
    int _dragPointer = -1;

    // What was worn before the first change, to put back if BACK is pressed.
    UserDto _user;
    /// <summary>
    /// Stays null until the first change of a visit. RememberArrival fills it once, and Back
    /// restores only when it is non-null, so leaving without changes writes nothing back.
    /// </summary>
    int[] _arrivedVariants;
    int _arrivedSkin;

    const string CustomizeTrack = "Customize";

    protected override void OnBind(VisualElement root)
    {
        if (manager == null)
        {
            manager = FindAnyObjectByType<AvatarCustomManager>();
        }

        if (mode == null)
        {
            mode = FindAnyObjectByType<AvatarCustomizerMode>();
        }

        // One button per category, kept so Refresh can light the open one.
        _categoryButtons.Clear();
        for (var i = 0; i < categories.Length; i++)
        {
            // Copied so that each click handler captures its own index rather than the shared loop
            // variable.
            var index = i;
            var button = root.Q<Button>(categories[i].element);
            _categoryButtons.Add(button);
            // The null was still added above, so the button list stays aligned with categories.
            if (button == null)
            {
                Debug.LogWarning($"CustomizeScreen: no button called '{categories[i].element}' for category " +
                                 $"'{categories[i].label}'.", this);
                continue;
            }

            button.clicked += () => SelectCategory(index);
        }

        _male = root.Q<Button>("BodyMale");
        _female = root.Q<Button>("BodyFemale");
        if (_male != null)
        {
            _male.clicked += () => SelectBody(0);
        }

        if (_female != null)
        {
            _female.clicked += () => SelectBody(1);
        }

        var switchButton = root.Q<Button>("SwitchBody");
        if (switchButton != null)
        {
            // 1 - _activeBody swaps 0 and 1.
            switchButton.clicked += () => SelectBody(1 - _activeBody);
        }

        _switchPortrait = root.Q<VisualElement>("SwitchPortrait");
        _switchName = root.Q<Label>("SwitchName");
        _variants = root.Q<VisualElement>("Variants");
        _sets = root.Q<VisualElement>("Sets");
        _skins = root.Q<VisualElement>("Skins");
        _soon = root.Q<Label>("ComingSoon");
        _coins = root.Q<Label>("Coins");
        _trophies = root.Q<Label>("Trophies");

        var back = root.Q<Button>("Back");
        if (back != null)
        {
            back.clicked += Back;
        }

        var save = root.Q<Button>("SaveLook");
        if (save != null)
        {
            save.clicked += SaveLook;
        }

        _stage = root.Q<VisualElement>("Stage");
        if (_stage != null)
        {
            _stage.RegisterCallback<PointerDownEvent>(OnStageDown);
            _stage.RegisterCallback<PointerMoveEvent>(OnStageMove);
            _stage.RegisterCallback<PointerUpEvent>(OnStageUp);
            // A drag the OS cancels - lose focus, or the gesture is taken over - never sends UP.
            _stage.RegisterCallback<PointerCaptureOutEvent>(_ => EndTurn());
        }

        // These lists point into the previous tree. Emptying _setVariants makes the next
        // RefreshSets see a difference and rebuild the tiles into the new Sets element.
        _setTiles.Clear();
        _setVariants.Clear();
        _dragPointer = -1;
        // Skin tiles are built only here, from the manager's SkinCount at bind time, so showing
        // the screen again does not rebuild them.
        BuildSkins();
        SyncFromModel();
    }

    /// <summary>The screen appearing - called by the router each time it is shown, not once.</summary>
    ///
    /// <remarks>
    /// <see cref="OnBind"/> runs once per build, but the screen is shown many times. Everything that depends on the
    /// live avatar or on what the player is wearing refreshes here.
    /// </remarks>
    public override void OnShown()
    {
        _leaving = false;
        // The cached profile lets the trophy count show before any Updated event arrives.
        _user = ProfileService.Last;
        // The first change of this visit records what was worn again.
        _arrivedVariants = null;

        if (manager != null)
        {
            // Removing before adding keeps a single subscription even if OnShown runs twice
            // without OnHidden in between.
            manager.SlotChanged -= OnSlotChanged;
            manager.SlotChanged += OnSlotChanged;
        }

        Wallet.Changed += OnBalanceChanged;
        WalletService.Refreshed += ShowBalances;
        ProfileService.Updated += OnProfile;
        ShowBalances();

        SyncFromModel();

        if (!Application.isBatchMode)
            TELVOVIO.Audio.AudioManager.Instance.PlayMusic(CustomizeTrack, fade: 1.2f, resume: true);

        // Once more a frame later, after the screen has shown.
        Root?.schedule.Execute(SyncFromModel);
    }

    public override void OnHidden()
    {
        if (!Application.isBatchMode)
        {
            var s = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // Menu music comes back only when the active scene is Home and the customise track is
            // still the one playing; otherwise the music is left as it is.
            var home = s.name == "Home" && TELVOVIO.Audio.AudioManager.Instance.CurrentMusic == CustomizeTrack;
            if (home)
                TELVOVIO.Audio.AudioManager.Instance.PlayMusic("MainMenu", fade: 1.2f, resume: true);
        }

        if (manager != null)
        {
            manager.SlotChanged -= OnSlotChanged;
        }

        Wallet.Changed -= OnBalanceChanged;
        WalletService.Refreshed -= ShowBalances;
        ProfileService.Updated -= OnProfile;

        // Covers the screen being hidden mid-drag; EndTurn then also releases the turner.
        if (_dragPointer != -1 && _stage != null && _stage.HasPointerCapture(_dragPointer))
        {
            _stage.ReleasePointer(_dragPointer);
        }

        EndTurn();
    }

    void OnBalanceChanged(CurrencyType currency, int balance) => ShowBalances();
    /// <summary>
    /// A null user keeps the previous profile but still repaints the balances.
    /// </summary>
    void OnProfile(UserDto user)
    {
        if (user != null)
        {
            _user = user;
        }
        ShowBalances();
    }
    void ShowBalances()
    {
        if (_coins != null)
            _coins.text = Wallet.Coins.ToString("N0");
        if (_trophies != null)
            _trophies.text = (_user?.Progression?.Points ?? 0).ToString("N0");
    }

    void OnSlotChanged(int slotIndex) => SyncFromModel();

    void SyncFromModel()
    {
        if (manager == null || Root == null)
        {
            return;
        }

        // If slot 0's variant is found in femaleVariants the body is female; anything else,
        // including a variant in neither list, counts as male. With the defaults, variant 2 gives
        // body 1, and variants 0, 1 or 3 give body 0.
        _activeBody = System.Array.IndexOf(femaleVariants, manager.GetVariantIndex(0)) >= 0 ? 1 : 0;
        Refresh();
    }

    // --- Painting ------------------------------------------------------

    void Refresh()
    {
        if (Root == null)
        {
            return;
        }

        for (var i = 0; i < _categoryButtons.Count; i++)
        {
            // Buttons missing from the document are null here and are skipped.
            _categoryButtons[i]?.EnableInClassList(SelectedClass, i == _activeCategory);
        }

        _male?.EnableInClassList(SelectedClass, _activeBody == 0);
        _female?.EnableInClassList(SelectedClass, _activeBody == 1);

        // The switch advertises the other runner. With the male body shown, other is 1, so the
        // portrait gets the asha class and the name reads ASHA.
        var other = 1 - _activeBody;
        _switchPortrait?.EnableInClassList(PortraitKaiClass, other == 0);
        _switchPortrait?.EnableInClassList(PortraitAshaClass, other == 1);
        if (_switchName != null && other < runnerNames.Length)
        {
            _switchName.text = runnerNames[other];
        }

        var category = ActiveCategory;
        var comingSoon = category == null || category.IsComingSoon;
        _variants?.EnableInClassList(HiddenClass, comingSoon);
        _soon?.EnableInClassList(HiddenClass, !comingSoon);

        // -1 tells RefreshSets to empty the grid and mark nothing.
        RefreshSets(comingSoon ? -1 : category.slots[0]);

        RefreshSkins();
    }

    /// <summary>
    /// The grid of designs: rebuilt only when the designs on offer change. Refresh runs on every slot change, and
    /// rebuilding the tiles each time would be needless churn.
    /// </summary>
    void RefreshSets(int leadSlot)
    {
        if (_sets == null || manager == null)
        {
            return;
        }

        // The list depends on the body, so switching body can rebuild the grid even while the
        // category stays the same.
        var variants = leadSlot >= 0 ? AllowedVariants(leadSlot) : new List<int>();
        if (!SameAs(_setVariants, variants))
        {
            BuildSets(variants);
        }

        // A tile is marked when its variant equals what the lead slot wears now. With leadSlot -1,
        // current is -1 and no tile matches.
        var current = leadSlot >= 0 ? manager.GetVariantIndex(leadSlot) : -1;
        for (var i = 0; i < _setTiles.Count; i++)
        {
            _setTiles[i].EnableInClassList(SelectedClass, _setVariants[i] == current);
        }
    }

    void BuildSets(List<int> variants)
    {
        _sets.Clear();
        _setTiles.Clear();
        _setVariants.Clear();

        for (var n = 0; n < variants.Count; n++)
        {
            var variant = variants[n];
            // The variable is declared inside the loop, so each tile's click captures its own
            // variant.
            var tile = new Button(() => SelectSet(variant));
            tile.AddToClassList("btn");
            tile.AddToClassList("cz-set");
            tile.Add(Icon("cz-set__icon", variant < setIcons.Length ? setIcons[variant] : null));
            // The check mark is its own element, painted after the artwork.
            tile.Add(Check());

            // Tiles are numbered by their position from 01, not by variant index. With the
            // defaults, the female body's single design 2 is labelled 01.
            var label = new Label(L10n.Get("customize.set", (n + 1).ToString("00")))
                { pickingMode = PickingMode.Ignore };
            label.AddToClassList("cz-set__label");
            tile.Add(label);

            _sets.Add(tile);
            _setTiles.Add(tile);
            _setVariants.Add(variant);
        }
    }

    void BuildSkins()
    {
        _skinTiles.Clear();
        if (_skins == null)
        {
            return;
        }

        _skins.Clear();
        var count = manager != null ? manager.SkinCount : 0;
        for (var i = 0; i < count; i++)
        {
            var skin = i;
            // Each iteration gets its own copy, so each tile selects its own skin index.
            var tile = new Button(() => SelectSkin(skin));
            tile.AddToClassList("btn");
            tile.AddToClassList("cz-skin");
            tile.Add(Icon("cz-skin__icon", i < skinIcons.Length ? skinIcons[i] : null));

            _skins.Add(tile);
            _skinTiles.Add(tile);
        }
    }

    void RefreshSkins()
    {
        // -1 when there is no manager, so no tile is marked.
        var current = manager != null ? manager.SkinIndex : -1;
        for (var i = 0; i < _skinTiles.Count; i++)
        {
            _skinTiles[i].EnableInClassList(SelectedClass, i == current);
        }
    }

    /// <summary>A tile's picture - without a background when there is no sprite.</summary>
    static VisualElement Icon(string className, Sprite sprite)
    {
        // Ignoring picking lets clicks on the picture fall through to the tile button underneath.
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList(className);
        if (sprite != null)
        {
            icon.style.backgroundImage = new StyleBackground(Background.FromSprite(sprite));
        }
        return icon;
    }

    /// <summary>The tick a selected tile shows. One per tile, empty - the stylesheet does the drawing.</summary>
    static VisualElement Check()
    {
        var check = new VisualElement { pickingMode = PickingMode.Ignore };
        check.AddToClassList("cz-check");
        return check;
    }

    /// <summary>Are two lists the same, in the same order?</summary>
    static bool SameAs(List<int> a, List<int> b)
    {
        // Order matters: [1, 2] and [2, 1] count as different and cause a rebuild.
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    // --- Choosing -------------------------------------------------------

    void SelectCategory(int index)
    {
        if (index < 0 || index >= categories.Length)
        {
            return;
        }

        _activeCategory = index;
        Refresh();
    }

    void SelectBody(int body)
    {
        if (manager == null)
        {
            return;
        }

        // Any value other than 0 or 1 is clamped into that range, so the switch's 1 - _activeBody
        // stays valid.
        body = Mathf.Clamp(body, 0, 1);
        if (body == _activeBody)
        {
            return;
        }

        // Every slot gets the body's first variant; with the defaults, switching to female sets
        // each slot to 2, and SetSlotVariant clamps that to the slot's count.
        var outfit = body == 1 ? femaleVariants : maleVariants;
        if (outfit == null || outfit.Length == 0)
        {
            return;
        }

        // Recorded before any write, so Back can restore the look from before this change.
        RememberArrival();
        _activeBody = body;
        for (var i = 0; i < manager.SlotCount; i++)
        {
            SetSlotVariant(i, outfit[0]);
        }

        Refresh();
        EquipSound();
    }

    void SelectSet(int variantIndex)
    {
        var category = ActiveCategory;
        if (manager == null || category == null || category.IsComingSoon)
        {
            return;
        }

        RememberArrival();
        // Every slot the category lists gets the same design; with the defaults, Shoes sets slot
        // 5, then slot 4.
        foreach (var slot in category.slots)
        {
            SetSlotVariant(slot, variantIndex);
        }

        Refresh();
        EquipSound();
    }

    void SelectSkin(int index)
    {
        if (manager == null)
        {
            return;
        }

        RememberArrival();
        manager.SetSkin(index);
        Refresh();
        EquipSound();
    }

    static void EquipSound()
    {
        if (!Application.isBatchMode)
            TELVOVIO.Audio.AudioManager.Instance.PlaySfx("equip_pop");
    }

    /// <summary>
    /// The designs one slot offers the body on show - the body's own, else every design the slot has.
    /// </summary>
    List<int> AllowedVariants(int slotIndex)
    {
        var variants = new List<int>();
        var count = manager.GetVariantCount(slotIndex);
        // Only indices below the slot's variant count are considered, so body entries a slot lacks
        // are dropped. If none remain, the slot's whole range is offered: female [2] on a slot
        // with 2 variants yields [0, 1].
        var bodyVariants = _activeBody == 1 ? femaleVariants : maleVariants;

        for (var i = 0; i < count; i++)
        {
            if (System.Array.IndexOf(bodyVariants, i) >= 0)
            {
                variants.Add(i);
            }
        }

        if (variants.Count == 0)
        {
            for (var i = 0; i < count; i++)
            {
                variants.Add(i);
            }
        }

        return variants;
    }

    void SetSlotVariant(int slotIndex, int variantIndex)
    {
        var count = manager.GetVariantCount(slotIndex);
        // A slot with no variants is skipped, since clamping would otherwise give -1.
        if (count == 0)
        {
            return;
        }

        // Asking for variant 2 on a slot with 2 variants sets variant 1.
        manager.SetVariant(slotIndex, Mathf.Clamp(variantIndex, 0, count - 1));
    }

    void RememberArrival()
    {
        if (_arrivedVariants != null || manager == null)
        {
            return;
        }

        // Sized by the manager's slot count at the moment of the first change.
        _arrivedVariants = new int[manager.SlotCount];
        for (var i = 0; i < _arrivedVariants.Length; i++)
        {
            _arrivedVariants[i] = manager.GetVariantIndex(i);
        }

        _arrivedSkin = manager.SkinIndex;
    }

    void SaveLook()
    {
        if (manager != null)
        {
            manager.Save();
        }

        // Leaves even when there is no manager to save.
        Leave();
    }

    void Back()
    {
        if (manager != null && _arrivedVariants != null)
        {
            // Bounded by both the recorded length and the current slot count.
            for (var i = 0; i < _arrivedVariants.Length && i < manager.SlotCount; i++)
            {
                manager.SetVariant(i, _arrivedVariants[i]);
            }

            manager.SetSkin(_arrivedSkin);
        }

        Leave();
    }

    void Leave()
    {
        // No home scene: the customiser is a screen in the menu, so leaving is the router's job.
        if (string.IsNullOrEmpty(backSceneName))
        {
            // A true return from Back means the router went back, so there is nothing more to do;
            // a missing router also ends here.
            if (Router == null || Router.Back())
            {
                return;
            }

            // With no history there is nothing to go back to - land on the home screen rather than do nothing.
            var home = Router.ScreenByName(homeScreen);
            if (home != null)
            {
                Router.ShowTab(home);
            }

            return;
        }

        // This guard applies only to the scene-loading path; the router path above can run on
        // every press.
        if (_leaving)
        {
            return;
        }

        _leaving = true;
        LoadingOverlay.Instance?.LoadScene(backSceneName, LoadingOverlay.Reason.ReturnHome);
    }

    // --- Stage ----------------------------------------------------------

    void OnStageDown(PointerDownEvent evt)
    {
        // Only one pointer drives a turn at a time; another press is ignored until the first drag
        // ends.
        if (_dragPointer != -1)
        {
            return;
        }

        _dragPointer = evt.pointerId;
        // Capture keeps move and up events coming to the stage after the pointer leaves it.
        _stage.CapturePointer(evt.pointerId);

        if (turner != null)
        {
            turner.Grab();
        }
    }

    void OnStageMove(PointerMoveEvent evt)
    {
        if (evt.pointerId != _dragPointer)
        {
            return;
        }

        // Only while the customizer mode is active, when there is one.
        if (mode != null && !mode.IsActive)
        {
            return;
        }

        // deltaPosition.x is the horizontal move since the last event. With the default 0.4, a
        // 10-pixel move to the left gives +4 degrees.
        var degrees = -evt.deltaPosition.x * spinPerPixel;
        if (turner != null)
        {
            turner.DragBy(degrees);
            // With a turner present the mode's Spin is not called, so the runner is not turned
            // twice.
            return;
        }

        // No turner: the runner turns on its own, through the mode.
        if (mode != null)
        {
            mode.Spin(degrees);
        }
    }

    void OnStageUp(PointerUpEvent evt)
    {
        if (evt.pointerId != _dragPointer)
        {
            return;
        }

        // Releasing capture can also trigger the capture-out callback. EndTurn returns early once
        // _dragPointer is -1, so the turner is released only once.
        _stage.ReleasePointer(evt.pointerId);
        EndTurn();
    }

    void EndTurn()
    {
        if (_dragPointer == -1)
        {
            return;
        }

        // Cleared before Release, so a second EndTurn call from another path does nothing.
        _dragPointer = -1;
        if (turner != null)
        {
            turner.Release();
        }
    }
}
