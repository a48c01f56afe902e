// Area F — avatar customization: the "AvatarCustomization" scene as Player/CustomizerScene builds it from the
// AvatarCatalog asset (Assets/Resources/AvatarCatalog.json), looks saved to prefs and worn by the runner.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VelvoDor.Customization;
using Xunit;

public class F_CustomizationTests : EngineTest
{
    /// <summary>
    /// Looked up on every access rather than cached, so after a scene reload it returns the new
    /// scene's manager. A local copy such as m in F31 still points at the previous scene's
    /// instance.
    /// </summary>
    AvatarCustomManager Manager => Object.FindAnyObjectByType<AvatarCustomManager>();
    /// <summary>
    /// Finds the runner object by name and then its direct child for the slot. This throws if
    /// either is missing, which fails the test at the lookup instead of at a later assertion.
    /// </summary>
    static SkinnedMeshRenderer Part(string runner, string slot) => GameObject.Find(runner).transform.Find(slot).GetComponent<SkinnedMeshRenderer>();
    /// <summary>
    /// First throws when no button has that name, so a renamed UI element fails here. Inactive
    /// buttons are not searched.
    /// </summary>
    static Button ButtonNamed(string name) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(b => b.name == name);
    static TMP_Text TextNamed(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).First(b => b.name == name);

    /// <summary>
    /// SceneManager.LoadScene only finishes on the next frame, so the single step is what lets the
    /// customizer scene exist before the test queries it.
    /// </summary>
    void OpenCustomizer()
    {
        Scenes.Install();
        SceneManager.LoadScene("AvatarCustomization");
        EngineLoop.Step();
    }

    [Fact]
    public void F29_AvatarApplier_RunnerWearsTheLookSavedInTheCustomizer()
    {
        OpenCustomizer();
        // Select the torso slot, advance it one variant (0 to 1, Sport) and pick skin 2, then
        // save. The test expects that saving returns to the Home scene after one step.
        ButtonNamed("SlotButton_Torso").onClick.Invoke();
        ButtonNamed("NextPartButton").onClick.Invoke();
        Manager.SetSkin(2);
        ButtonNamed("SaveLookButton").onClick.Invoke();
        EngineLoop.Step();
        Assert.Equal("Home", SceneManager.GetActiveScene().name);

        // In the match the local runner is dressed from the saved look (PlayerAvatarSync → AvatarApplier).
        var runner = LevelRig.HostRunner(Vector3.zero).gameObject;
        // The true argument includes inactive children, so the applier is found even when its
        // object starts disabled.
        var applier = runner.GetComponentInChildren<AvatarApplier>(true);
        var torso = runner.transform.Find("Avatar/Torso").GetComponent<SkinnedMeshRenderer>();
        Assert.Equal("Torso_Sport", torso.sharedMesh.name);
        Assert.Equal("Torso_Sport_Forest", torso.sharedMaterials[0].name);
        // Slot index 1 is the torso, so this checks the applier's current loadout recorded the
        // Sport variant chosen in the customizer, not only the mesh swap.
        Assert.Equal(1, applier.Current.variants[1]);
        Assert.Equal(2, applier.Current.skin);

        // A packed outfit from the network dresses it the same way; a meshless variant hides its slot.
        applier.Apply(new AvatarLoadout { variants = new[] { 2, 2, 2, 2, 1, 2 }, skin = 1 }.Pack());
        Assert.Equal("Head_Asha", runner.transform.Find("Avatar/Head").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
        // The head renderer carries two materials, the skinned head and the face. Only the first
        // follows the skin name, while the face follows the variant.
        Assert.Equal(new[] { "Head_Asha_Ocean", "Face_Asha" }, runner.transform.Find("Avatar/Head").GetComponent<SkinnedMeshRenderer>().sharedMaterials.Select(m => m.name));
        Assert.False(runner.transform.Find("Avatar/Bandages").GetComponent<SkinnedMeshRenderer>().enabled);
        Assert.Equal(new Vector3(3.6f, 3.6f, 3.6f), torso.localBounds.size);
    }

    [Fact]
    public void F30_AvatarCatalog_PartsVariantsAndSkinsWithClamping()
    {
        // Reads the shared catalog directly, without loading any scene, so these checks cover only
        // the data and its clamping.
        var cat = CustomizerScene.Catalog;
        Assert.Equal(6, cat.SlotCount);
        Assert.Equal(4, cat.SkinCount);
        Assert.Equal("Torso", cat.GetSlot(1).rendererName);
        // Valid slot indices are 0 to 5, so index 6 is just past the end and yields null rather
        // than throwing.
        Assert.Null(cat.GetSlot(6));
        Assert.Equal(3, cat.VariantCount(0));
        Assert.Equal(0, cat.VariantCount(-1));
        // Out-of-range variant indices clamp to the nearest end rather than wrapping. Slot 0 has 3
        // variants, so 9 gives the last one (2, Asha Hood) and -3 gives the first (0, Street
        // Hood).
        Assert.Equal("Asha Hood", cat.GetVariant(0, 9).displayName);
        Assert.Equal("Street Hood", cat.GetVariant(0, -3).displayName);
        Assert.Equal("Rig_Kai", cat.GetVariant(1, 0).rig.name);
        var head = cat.GetVariant(0, 0);
        // Skin 7 is past the four skins, yet it still resolves to the Midnight materials, the same
        // skin F31 reaches by stepping back once from the default.
        Assert.Equal(new[] { "Head_Street_Midnight", "Face_Kai" }, head.GetMaterials(7).Select(m => m.name));
        // Slot 4 variant 1 is the meshless variant, so it has no materials to return for any skin;
        // this is what lets the applier hide that slot.
        Assert.Null(cat.GetVariant(4, 1).GetMaterials(0));
    }

    [Fact]
    public void F31_AvatarCustomManager_StepsRandomizesSavesAndLoads()
    {
        OpenCustomizer();
        var m = Manager;
        var torso = Part("Runner", "Torso");
        Assert.Equal("Torso_Street", torso.sharedMesh.name);
        // The event reports the slot index that changed. It starts at -1 so an unfired event
        // cannot pass the check below.
        int changed = -1; m.SlotChanged += s => changed = s;
        // Stepping back from variant 0 wraps to the last of slot 1's three variants, giving 2.
        // Unlike GetVariant in the catalog, Previous wraps. The change is also written to prefs
        // right away.
        m.Previous(1);
        Assert.Equal(2, m.GetVariantIndex(1));
        Assert.Equal(1, changed);
        Assert.Equal("Torso_Asha", torso.sharedMesh.name);
        Assert.Equal(2, PlayerPrefs.GetInt("VelvoDor.Avatar.Torso"));
        // Stepping by 2 from variant 2 wraps around three variants: (2 + 2) mod 3 = 1, the Sport
        // torso.
        m.Step(1, 2);
        Assert.Equal(1, m.GetVariantIndex(1));
        // SetVariant clamps instead of wrapping: slot 4 has two variants, so 9 becomes 1, the
        // meshless one, which disables the Bandages renderer.
        m.SetVariant(4, 9);
        Assert.Equal(1, m.GetVariantIndex(4));
        Assert.False(Part("Runner", "Bandages").enabled);
        // From the default skin 0, stepping back wraps to the last skin, Midnight. The torso is
        // still on Sport, so its material becomes Torso_Sport_Midnight.
        m.PreviousSkin();
        Assert.Equal("Midnight", m.CurrentSkinName);
        Assert.Equal("Torso_Sport_Midnight", torso.sharedMaterials[0].name);
        m.SetAllToVariant(2);
        // Slot 4 stays at 1 because 2 is past its last variant and is clamped.
        Assert.All(Enumerable.Range(0, 6), i => Assert.Equal(i == 4 ? 1 : 2, m.GetVariantIndex(i)));

        // Seeding Unity's random generator makes the roll repeatable. The test then only checks
        // that whatever was rolled was saved and that the saved skin is 3.
        Random.InitState(7);
        m.Randomize();
        var rolled = Enumerable.Range(0, 6).Select(m.GetVariantIndex).ToArray();
        var saved = AvatarLoadout.FromPrefs(CustomizerScene.Catalog);
        Assert.Equal(rolled, saved.variants);
        Assert.Equal(3, saved.skin);

        // A fresh customizer loads the saved look; cleared slots fall back to the scene's defaults.
        m.ClearSaved();
        Assert.False(PlayerPrefs.HasKey("VelvoDor.Avatar.Torso"));
        Assert.True(PlayerPrefs.HasKey("VelvoDor.Avatar.__skin"));
        // A stale out-of-range value for Legs (slot 3) is planted before the reload. It comes back
        // clamped to 2, while the cleared Torso slot falls back to 0 and the skin stays 3.
        PlayerPrefs.SetInt("VelvoDor.Avatar.Legs", 9);
        SceneManager.LoadScene("AvatarCustomization");
        EngineLoop.Step();
        // Manager is re-resolved here on purpose, since m still refers to the manager of the
        // unloaded scene.
        Assert.Equal(2, Manager.GetVariantIndex(3));
        Assert.Equal(0, Manager.GetVariantIndex(1));
        Assert.Equal(3, Manager.SkinIndex);
    }

    [Fact]
    public void F32_AvatarCustomizerBinder_TabsBodySetsSkinsAndBack()
    {
        OpenCustomizer();
        var binder = Object.FindAnyObjectByType<AvatarCustomizerBinder>();
        var m = Manager;
        Assert.Equal(0, binder.ActiveCategory);
        // Setting a toggle's isOn fires its onValueChanged right away, so the binder's
        // CategoryChanged fires synchronously with the Shoes tab's index, 3.
        int shown = -1; binder.CategoryChanged += i => shown = i;
        var tabShoes = Object.FindObjectsByType<Toggle>(FindObjectsSortMode.None).First(t => t.name == "Tab_Shoes");
        tabShoes.isOn = true;
        Assert.Equal(3, shown);
        Assert.True(GameObject.Find("SetRow").activeSelf);
        // This search includes inactive toggles because the set row's toggles can be hidden. The
        // same reference is later checked to be inactive.
        var set1 = Object.FindObjectsByType<Toggle>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(t => t.name == "Set_1");
        // Picking set 1 moves both slots 4 and 5 to variant 1 together. The test expects the set
        // tile to show the Set_Sport sprite.
        set1.isOn = true;
        Assert.Equal(1, m.GetVariantIndex(5));
        Assert.Equal(1, m.GetVariantIndex(4));
        Assert.Equal("Set_Sport", set1.transform.Find("Image").GetComponent<Image>().sprite.name);
        // The test expects NextVariant to bring slot 5 from 1 back to 0 under the default body.
        binder.NextVariant();
        Assert.Equal(0, m.GetVariantIndex(5));

        // The female body snaps every slot to her first set and offers only her sets.
        Object.FindObjectsByType<Toggle>(FindObjectsSortMode.None).First(t => t.name == "Body_Asha").isOn = true;
        Assert.Equal(1, binder.ActiveBody);
        // Asha's first set is variant 2. Slot 4 has only variants 0 and 1, so it lands on 1, as
        // the inline note says.
        Assert.Equal(2, m.GetVariantIndex(0));
        Assert.Equal(1, m.GetVariantIndex(4));                // one past its last: clamped
        Assert.False(set1.gameObject.activeSelf);
        // NextVariant leaves slot 5 on 2 here, which fits only one set being offered for this
        // body.
        binder.NextVariant();
        Assert.Equal(2, m.GetVariantIndex(5));
        Object.FindObjectsByType<Toggle>(FindObjectsSortMode.None).First(t => t.name == "Skin_Ocean").isOn = true;
        Assert.Equal(1, m.SkinIndex);

        // "Buddy" has no slots: its set row hides.
        binder.SelectCategory(4);
        // GameObject.Find does not return inactive objects, and a missing Unity object converts to
        // false, so this asserts the row is hidden.
        Assert.False(GameObject.Find("SetRow"));
        binder.SelectCategory(2);
        // Compared with == null so Unity's overloaded equality treats a destroyed or absent object
        // as null.
        Assert.True(GameObject.Find("ComingSoon") == null);

        ButtonNamed("BackButton").onClick.Invoke();
        EngineLoop.Step();
        Assert.Equal("Home", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void F33_AvatarCustomizerUI_ArrowsSkinRandomizeAndSlotLabels()
    {
        OpenCustomizer();
        // The slot label is upper case, and the head slot is selected on entry.
        Assert.Equal("HEAD", TextNamed("SlotLabel").text);
        ButtonNamed("SlotButton_Legs").onClick.Invoke();
        Assert.Equal("LEGS", TextNamed("SlotLabel").text);
        Assert.Equal("Street Pants", TextNamed("VariantLabel").text);
        // The counter is one-based: variant 0 of three shows "1 / 3". Stepping back from it wraps
        // to "3 / 3", Asha Pants.
        Assert.Equal("1 / 3", TextNamed("CounterLabel").text);
        ButtonNamed("PrevPartButton").onClick.Invoke();
        Assert.Equal("Asha Pants", TextNamed("VariantLabel").text);
        Assert.Equal("3 / 3", TextNamed("CounterLabel").text);
        ButtonNamed("SkinButton").onClick.Invoke();
        Assert.Equal("Ocean", TextNamed("SkinLabel").text);
        // The selected slot button is tinted with the highlight colour, and unselected ones are
        // white at reduced alpha.
        Assert.Equal(new Color(1f, 0.72f, 0.2f, 1f), ButtonNamed("SlotButton_Legs").GetComponent<Image>().color);
        Assert.Equal(new Color(1f, 1f, 1f, 0.28f), ButtonNamed("SlotButton_Head").GetComponent<Image>().color);
        ButtonNamed("RandomizeButton").onClick.Invoke();
        // Randomize may land on any legs variant, so the label is compared against the manager's
        // own name for slot 3 instead of a fixed string.
        Assert.Equal(Manager.GetVariantName(3), TextNamed("VariantLabel").text);
        // A change made elsewhere to the shown slot redraws it.
        Manager.SetVariant(3, 1);
        Assert.Equal("Sport Pants", TextNamed("VariantLabel").text);
        var ui = Object.FindAnyObjectByType<AvatarCustomizerUI>();
        // From the shown state, Toggle hides the slot panel, and GameObject.Find cannot see it
        // while inactive. Show brings it back.
        ui.Toggle();
        Assert.False(GameObject.Find("SlotPanel"));
        ui.Show();
        Assert.True(GameObject.Find("SlotPanel"));
    }

    [Fact]
    public void F34_AvatarEquipFX_BurstFlashAndPopAtTheChangedRegion()
    {
        OpenCustomizer();
        var runner = GameObject.Find("Runner").transform;
        // Collects the live instances of the poof effect by their clone name, so bursts are
        // counted by scene objects rather than through a reference to the effect component.
        System.Collections.Generic.List<ParticleSystem> Bursts() =>
            Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Where(p => p.name == "CFX_MagicPoof(Clone)").ToList();
        // The baseline count already includes the buddy's arrival burst, so later comparisons are
        // relative to it.
        int shown = Bursts().Count;                                    // the buddy's arrival pop
        Manager.Next(0);
        EngineLoop.Step();
        Assert.Equal(shown, Bursts().Count);                           // armed 0.6 s after Awake
        EngineLoop.Run(0.7f);
        var before = Bursts();
        // Two changes in the same frame yield a single new burst, which is why the test takes the
        // set difference against the earlier list.
        Manager.Next(0);
        Manager.Next(0);
        EngineLoop.Step();
        var bursts = Bursts().Except(before).ToList();
        Assert.Single(bursts);
        var head = runner.GetComponentsInChildren<Transform>().First(t => t.name == "CC_Base_Head");
        // The burst is placed 0.12 units above the head bone of the changed slot, within 0.05.
        Assert.True(Vector3.Distance(head.position + Vector3.up * 0.12f, bursts[0].transform.position) < 0.05f);
        EngineLoop.Run(0.15f);
        // Partway through the effect the floor light is above intensity 1 and the runner is scaled
        // up. A second later both are back to rest values.
        Assert.True(runner.Find("EquipFloorFlash").GetComponent<Light>().intensity > 1f);
        Assert.True(runner.localScale.x > 1f);
        EngineLoop.Run(1f);
        Assert.Equal(Vector3.one, runner.localScale);
        Assert.Equal(0f, runner.Find("EquipFloorFlash").GetComponent<Light>().intensity, 3);
    }

    /// <summary>
    /// Drives a tile's pointer handlers directly with null event data, in the order a real tap
    /// gives: hover, press, release on the same tile. Handlers must therefore not read the event
    /// argument.
    /// </summary>
    static void Tap(Transform tile)
    {
        foreach (var h in tile.GetComponents<MonoBehaviour>().OfType<IPointerEnterHandler>()) h.OnPointerEnter(null);
        foreach (var h in tile.GetComponents<MonoBehaviour>().OfType<IPointerDownHandler>()) h.OnPointerDown(null);
        foreach (var h in tile.GetComponents<MonoBehaviour>().OfType<IPointerUpHandler>()) h.OnPointerUp(null);
    }

    [Fact]
    public void F35_AvatarInventoryPanel_TilesPickASetAndAdoptABuddy()
    {
        OpenCustomizer();
        // Half a second of frames lets the inventory panel finish opening before its tiles and
        // labels are read.
        EngineLoop.Run(0.5f);
        var grid = GameObject.Find("Grid").transform;
        Assert.Equal("UPPER BODY", TextNamed("Title").text);
        Assert.Equal("3 ITEMS", TextNamed("Count").text);
        Assert.Equal(Vector3.one, grid.GetChild(0).Find("Content/Equipped").localScale);
        // Tile 2 in the upper-body category sets both slots 1 and 2 to variant 2. The equipped
        // badge then scales up on that tile and down to zero on tile 0.
        Tap(grid.GetChild(2));
        EngineLoop.Run(0.5f);
        Assert.Equal(2, Manager.GetVariantIndex(1));
        Assert.Equal(2, Manager.GetVariantIndex(2));
        Assert.Equal(Vector3.one, grid.GetChild(2).Find("Content/Equipped").localScale);
        Assert.Equal(Vector3.zero, grid.GetChild(0).Find("Content/Equipped").localScale);

        // The buddy tab: adopting saves the choice and shows the buddy beside the runner.
        Object.FindAnyObjectByType<AvatarCustomizerBinder>().SelectCategory(4);
        EngineLoop.Run(0.5f);
        Assert.Equal("2 ITEMS", TextNamed("Count").text);
        Assert.Equal("Pip", grid.GetChild(0).Find("Content/Band/Name").GetComponent<TMP_Text>().text);
        // Adopting writes the buddy index to prefs and swaps the showcase's spawned buddy
        // immediately.
        Tap(grid.GetChild(1));
        Assert.Equal(1, PlayerPrefs.GetInt("VelvoDor.Avatar.__buddy"));
        Assert.Equal("Buddy_Nova(Clone)", Object.FindAnyObjectByType<BuddyShowcase>().Current.name);
        // Released off the tile it was pressed on: no pick.
        var pip = grid.GetChild(0);
        // Press and release without the hover step counts as released off the tile, so the pref
        // stays at 1 and Pip is not picked.
        foreach (var h in pip.GetComponents<MonoBehaviour>().OfType<IPointerDownHandler>()) h.OnPointerDown(null);
        foreach (var h in pip.GetComponents<MonoBehaviour>().OfType<IPointerUpHandler>()) h.OnPointerUp(null);
        Assert.Equal(1, PlayerPrefs.GetInt("VelvoDor.Avatar.__buddy"));

        // The next visit restores the adopted buddy.
        SceneManager.LoadScene("AvatarCustomization");
        EngineLoop.Step();
        Assert.Equal("Buddy_Nova(Clone)", Object.FindAnyObjectByType<BuddyShowcase>().Current.name);
    }

    [Fact]
    public void F36_AvatarLoadout_PacksUnpacksAndReadsPrefs()
    {
        // Each slot is packed into 4 bits and the skin sits above bit 24. 3 stays 3, 20 is clamped
        // to 15, and -1 is clamped to 0. The set slots land at shift 16 (value 1) and shift 20
        // (value 2), and skin 5 sits at shift 24.
        var l = new AvatarLoadout { variants = new[] { 3, 20, -1, 0, 1, 2 }, skin = 5 };
        int packed = l.Pack();
        Assert.Equal(3 | (15 << 4) | (1 << 16) | (2 << 20) | (5 << 24), packed);
        var back = AvatarLoadout.Unpack(packed);
        // Unpacking returns the clamped values, so the round trip is lossy only for inputs outside
        // 0 to 15.
        Assert.Equal(new[] { 3, 15, 0, 0, 1, 2 }, back.variants);
        Assert.Equal(5, back.skin);
        Assert.Equal(0, new AvatarLoadout().Pack());

        // Head's 9 loads as 2, the last of its three variants. Arms fills variants[2], unset slots
        // read as 0, and skin 12 is clamped to 3, the last of four skins.
        PlayerPrefs.SetInt("VelvoDor.Avatar.Head", 9);
        PlayerPrefs.SetInt("VelvoDor.Avatar.Arms", 1);
        PlayerPrefs.SetInt("VelvoDor.Avatar.__skin", 12);
        var saved = AvatarLoadout.FromPrefs(CustomizerScene.Catalog);
        Assert.Equal(new[] { 2, 0, 1, 0, 0, 0 }, saved.variants);
        Assert.Equal(3, saved.skin);
        // Without a catalog, FromPrefs yields a loadout that packs to 0, like a default one.
        Assert.Equal(0, AvatarLoadout.FromPrefs(null).Pack());
    }

    [Fact]
    public void F37_AvatarPreviewRotator_DragTurnsAndFlickCoasts()
    {
        OpenCustomizer();
        var runner = GameObject.Find("Runner").transform;
        var studio = GameObject.Find("Studio").transform;
        var rot = Object.FindAnyObjectByType<AvatarPreviewRotator>();
        float studioBefore = studio.eulerAngles.y;
        rot.OnBeginDrag(null);
        Assert.True(rot.IsTurning);
        // Dragging left by 20 pixels for five frames turns the runner's yaw positive by more than
        // 30 degrees.
        for (int i = 0; i < 5; i++) { rot.OnDrag(new PointerEventData(EventSystem.current) { delta = new Vector2(-20f, 0) }); EngineLoop.Step(); }
        float afterDrag = runner.localEulerAngles.y;
        Assert.True(afterDrag > 30f);
        rot.OnEndDrag(null);
        // After release the turn keeps coasting, more than 5 degrees in 0.3 s, and within 3 s it
        // has stopped and holds its angle.
        EngineLoop.Run(0.3f);
        float coasted = Mathf.DeltaAngle(afterDrag, runner.localEulerAngles.y);
        Assert.True(coasted > 5f);
        EngineLoop.Run(3f);
        Assert.False(rot.IsTurning);
        float settled = runner.localEulerAngles.y;
        EngineLoop.Run(0.5f);
        Assert.Equal(settled, runner.localEulerAngles.y, 3);
        rot.DragBy(10f);
        // Stop ends a turn at once, even right after DragBy.
        rot.Stop();
        Assert.False(rot.IsTurning);
        // The studio platform has kept spinning on its own throughout, independent of the runner's
        // rotation.
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(studioBefore, studio.eulerAngles.y)) > 1f);
    }

    [Fact]
    public void F38_AvatarRigProfile_StampsBonePosesAndAvatar()
    {
        OpenCustomizer();
        var runner = GameObject.Find("Runner");
        var anim = runner.GetComponent<Animator>();
        Assert.Equal("KaiAvatar", anim.avatar.name);
        // Switching the torso to variant 2 swaps the Animator's avatar. The head bone is then
        // placed 1.52 units above the runner's origin in its local space.
        Manager.SetVariant(1, 2);
        Assert.Equal("AshaAvatar", anim.avatar.name);
        var head = runner.GetComponentsInChildren<Transform>().First(t => t.name == "CC_Base_Head");
        Assert.Equal(runner.transform.TransformPoint(new Vector3(0, 1.52f, 0)), head.position);
        // Bones the rig lacks are skipped; a null root does nothing.
        var bare = new GameObject("Bare").transform;
        // A bare transform with none of the rig's bones and no Animator must not throw. A null
        // root must leave the existing avatar untouched.
        Resources.Load<AvatarRigProfile>("Avatar/Rig_Kai").ApplyTo(bare, null);
        Resources.Load<AvatarRigProfile>("Avatar/Rig_Kai").ApplyTo(null, anim);
        Assert.Equal("AshaAvatar", anim.avatar.name);
    }

    [Fact]
    public void F39_AvatarSafeArea_FitsThePanelToTheSafeArea()
    {
        OpenCustomizer();
        var safe = (RectTransform)GameObject.Find("SafeArea").transform;
        Assert.Equal(Vector2.zero, safe.anchorMin);
        Assert.Equal(Vector2.one, safe.anchorMax);
        var before = (Screen.width, Screen.height, Screen.safeArea);
        try
        {
            // For a 2000x1000 screen with safe area (100, 50, 1800, 900), the anchor minimum is
            // (100/2000, 50/1000) = (0.05, 0.05). The maximum is ((100+1800)/2000, (50+900)/1000)
            // = (0.95, 0.95), with zero offsets.
            Screen.SetResolution(2000, 1000, true);
            Screen.safeArea = new Rect(100, 50, 1800, 900);
            EngineLoop.Step();
            Assert.Equal(new Vector2(0.05f, 0.05f), safe.anchorMin);
            Assert.Equal(new Vector2(0.95f, 0.95f), safe.anchorMax);
            Assert.Equal(Vector2.zero, safe.offsetMin);
        }
        finally { Screen.SetResolution(before.width, before.height, true); Screen.safeArea = before.safeArea; }
    }

    [Fact]
    public void F40_BuddyShowcase_FloatsAnimatesAndCelebratesTheBuddy()
    {
        // Forcing buddy 0 makes the showcase spawn Pip regardless of prefs left by earlier tests.
        PlayerPrefs.SetInt("VelvoDor.Avatar.__buddy", 0);
        OpenCustomizer();
        var showcase = Object.FindAnyObjectByType<BuddyShowcase>();
        var buddy = showcase.Current;
        Assert.Equal("Buddy_Pip(Clone)", buddy.name);
        // The showcase copy has no guide or audio component, and its emote is hidden. Its confetti
        // has already emitted 18 particles at spawn.
        Assert.Null(buddy.GetComponent<BuddyGuide>());
        Assert.Null(buddy.GetComponent<AudioSource>());
        Assert.False(buddy.transform.Find("Emote").gameObject.activeSelf);
        Assert.Equal(18, buddy.transform.Find("Confetti").GetComponent<ParticleSystem>().particleCount);
        EngineLoop.Run(1f);
        // After a second the buddy has settled at scale 0.55 and floats 1.5 to 1.9 units above the
        // runner.
        Assert.Equal(0.55f, buddy.transform.localScale.x, 2);
        var runner = GameObject.Find("Runner").transform;
        Assert.InRange(buddy.transform.position.y - runner.position.y, 1.5f, 1.9f);
        Assert.Equal(new Color(0.45f, 0.92f, 1f), buddy.transform.Find("Body/Glow").GetComponent<Light>().color);
        int burst = buddy.transform.Find("Burst").GetComponent<ParticleSystem>().particleCount;
        // Celebrate adds exactly 14 particles to the burst system on top of whatever it held.
        showcase.Celebrate();
        Assert.Equal(burst + 14, buddy.transform.Find("Burst").GetComponent<ParticleSystem>().particleCount);
        showcase.Show(null);
        Assert.Null(showcase.Current);
    }

    [Fact]
    public void F41_ModularSkeletonRig_ForeignPartsFollowTheCharactersSkeleton()
    {
        // Two bodies are built: the character whose skeleton should drive the parts, and a
        // disabled source whose bone names are mapped onto it.
        var character = CustomizerScene.BuildBody("Hero", true);
        var rig = character.AddComponent<ModularSkeletonRig>();
        var source = CustomizerScene.BuildBody("OtherCharacter", false);
        source.SetActive(false);
        var names = new[] { "CC_Base_Hip", "CC_Base_Head", "CC_Base_Missing" };
        // Each requested name maps to a bone under the character, not under the source. A name
        // missing from the character yields a null entry, keeping positions aligned with the input
        // array.
        var bones = rig.Bones(source, 1f, names, "root", out var root);
        Assert.Equal(3, bones.Length);
        Assert.Null(bones[2]);
        Assert.NotNull(root);
        Assert.True(bones[1].IsChildOf(character.transform));
        Assert.False(bones[1].IsChildOf(source.transform));
        // Cached per source rig.
        Assert.Same(bones[0], rig.Bones(source, 1f, names, "root", out _)[0]);
        var hip = character.transform.Find("CC_Base_Hip");
        rig.SyncNow();
        float before = bones[0].position.y;
        // SyncNow carries the character's hip movement onto the mapped bone: raising the hip 0.2
        // raises the bone by the same 0.2.
        hip.localPosition += new Vector3(0, 0.2f, 0);
        rig.SyncNow();
        Assert.Equal(before + 0.2f, bones[0].position.y, 3);

        var smr = character.transform.Find("Legs").GetComponent<SkinnedMeshRenderer>();
        var own = smr.bones;
        // Remember stores the renderer's own bones before they are replaced, and UseOriginalBones
        // puts that array back.
        rig.Remember(smr);
        smr.bones = bones;
        rig.UseOriginalBones(smr);
        Assert.Equal(own, smr.bones);
    }

    [Fact]
    public void F42_StudioSpin_TurnsThePlatformAndPulsesItsEmission()
    {
        OpenCustomizer();
        var studio = GameObject.Find("Studio");
        EngineLoop.Run(1f);
        // About 8 degrees in one second, consistent with a steady spin.
        Assert.InRange(studio.transform.eulerAngles.y, 7.5f, 8.5f);
        var block = new MaterialPropertyBlock();
        studio.GetComponent<MeshRenderer>().GetPropertyBlock(block);
        var c = block.GetColor("_EmissionColor");
        // Recomputes the expected pulse: the factor runs from 1.5 to 3 along a sine of time at 1.2
        // rad/s. For example, a sine of 0 gives 2.25. The red channel equals this factor, and the
        // base colour matches the emission colour.
        float k = Mathf.Lerp(1.5f, 3f, 0.5f + 0.5f * Mathf.Sin(Time.time * 1.2f));
        Assert.Equal(1f * k, c.r, 2);
        Assert.Equal(c, block.GetColor("_BaseColor"));
    }

    [Fact]
    public void F43_UiTween_EasingsAndUnscaledDriver()
    {
        // OutCubic(0.5) = 1 - 0.5³ = 0.875.
        Assert.Equal(0f, UiTween.OutCubic(0f)); Assert.Equal(1f, UiTween.OutCubic(1f)); Assert.Equal(0.875f, UiTween.OutCubic(0.5f), 4);
        // OutBack overshoots past 1 before settling, as checked at 0.7.
        Assert.True(UiTween.OutBack(0.7f) > 1f);
        Assert.Equal(0.5f, UiTween.InOutSine(0.5f), 4);
        var host = new GameObject("Host").AddComponent<TweenHost>();
        float last = -1f; bool done = false;
        // With time scale 0, scaled time stands still, so any progress comes from unscaled time.
        Time.timeScale = 0f;
        // A 0.5 s tween after a 0.2 s delay. At 0.15 s nothing has run yet. At 0.45 s it is
        // halfway, so the eased value falls between 0.3 and 0.7. By 0.75 s it reports 1 and calls
        // the completion callback.
        host.StartCoroutine(UiTween.Run(0.5f, t => last = t, 0.2f, () => done = true));
        EngineLoop.Run(0.15f);
        Assert.Equal(-1f, last);
        EngineLoop.Run(0.3f);
        Assert.InRange(last, 0.3f, 0.7f);
        EngineLoop.Run(0.3f);
        Assert.Equal(1f, last);
        Assert.True(done);
        Time.timeScale = 1f;
    }

    /// <summary>
    /// An empty MonoBehaviour that only hosts the coroutine, since StartCoroutine needs a
    /// component.
    /// </summary>
    public class TweenHost : MonoBehaviour { }
}
