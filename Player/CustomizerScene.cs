// Builds scene objects as the Unity player would load them; see Scenes.cs.
// "AvatarCustomization": the studio (camera, turntable, preview runner), the avatar model (AvatarCustomManager wired
// from the AvatarCatalog asset, AvatarCustomizerMode, AvatarEquipFX, BuddyShowcase) and the customizer Canvas
// (AvatarCustomizerBinder, AvatarInventoryPanel, AvatarCustomizerUI, AvatarPreviewRotator, AvatarSafeArea).
// The UI Toolkit customize document is added by AddCustomizeUI (Player/CustomizerScene.UI.cs).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VelvoDor.Customization;

public static partial class CustomizerScene
{
    /// <summary>
    /// The skeleton order BuildBody hands every renderer as its bones array; the hip comes first
    /// and is also each renderer's rootBone.
    /// </summary>
    public static readonly string[] BoneNames =
        { "CC_Base_Hip", "CC_Base_Spine02", "CC_Base_Head", "CC_Base_L_Calf", "CC_Base_R_Calf", "CC_Base_L_Foot", "CC_Base_R_Foot" };

    static partial void AddCustomizeUI(AvatarCustomManager manager, AvatarCustomizerMode mode, AvatarPreviewRotator turner);

    /// <summary>
    /// Loads the asset on every access; Build reads it once into a local, while BuildBody and
    /// AddAvatar load it again on each call.
    /// </summary>
    public static AvatarCatalog Catalog => Resources.Load<AvatarCatalog>("AvatarCatalog");

    /// <summary>
    /// Order matters here: the runner body must exist before SlotsFrom looks for its renderers, and
    /// the manager, mode and turner must exist before the binder, panels and AddCustomizeUI are
    /// wired to them.
    /// </summary>
    public static void Build()
    {
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        // Places the camera 4 m in front of the origin at 1.3 m. That is between the runner's hip
        // at 1 m and its head at 1.62 m (1 + 0.3 + 0.32).
        cam.transform.position = new Vector3(0f, 1.3f, -4f);
        new GameObject("Key Light").AddComponent<Light>().type = LightType.Directional;

        // Studio turntable, spinning slowly with a pulsing rim.
        var studio = new GameObject("Studio");
        var disc = studio.AddComponent<MeshRenderer>();
        studio.AddComponent<MeshFilter>();
        var spin = studio.AddComponent<StudioSpin>();
        // The pulse drives the Studio object's own MeshRenderer, the disc.
        spin.pulseRenderer = disc;

        // The preview runner on the turntable.
        var runner = BuildBody("Runner", true);
        // With worldPositionStays false, the runner sits at the turntable's local origin and moves
        // with it.
        runner.transform.SetParent(studio.transform, false);

        var catalog = Catalog;
        // Passing true also collects renderers on inactive children, so every slot renderer
        // BuildBody made is found.
        var renderers = runner.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        var model = new GameObject("AvatarModel");
        var manager = model.AddComponent<AvatarCustomManager>();
        Serialized.Set(manager, "slots", SlotsFrom(catalog, renderers));
        // Gives the manager its own List built from the catalog's skin names.
        Serialized.Set(manager, "skinNames", new List<string>(catalog.skinNames));

        var mode = model.AddComponent<AvatarCustomizerMode>();
        Serialized.Set(mode, "target", runner.transform);

        var fx = new GameObject("EquipFX").AddComponent<AvatarEquipFX>();
        Serialized.Set(fx, "manager", manager);
        Serialized.Set(fx, "character", runner.transform);
        Serialized.Set(fx, "burstPrefab", BurstPrefab());

        var showcase = new GameObject("BuddyShowcase").AddComponent<BuddyShowcase>();
        Serialized.Set(showcase, "character", runner.transform);
        Serialized.Set(showcase, "fx", fx);

        // ---- the customizer Canvas ----
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var canvasGo = new GameObject("CustomizerCanvas", typeof(RectTransform));
        canvasGo.AddComponent<Canvas>();
        canvasGo.AddComponent<GraphicRaycaster>();
        var safe = Rect("SafeArea", canvasGo.transform);
        safe.gameObject.AddComponent<AvatarSafeArea>();

        // Drag area over the stage: turns the runner and the turntable together.
        var drag = Rect("StageDrag", safe);
        // A fully transparent Image gives the GraphicRaycaster something to hit, so the drag area
        // takes input while drawing nothing.
        drag.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
        var turner = drag.gameObject.AddComponent<AvatarPreviewRotator>();
        Serialized.Set(turner, "target", runner.transform);
        Serialized.Set(turner, "alsoRotate", new[] { studio.transform });

        var binder = safe.gameObject.AddComponent<AvatarCustomizerBinder>();
        Serialized.Set(binder, "manager", manager);
        Serialized.Set(binder, "mode", mode);
        var setRow = Rect("SetRow", safe).gameObject;
        var soon = Rect("ComingSoon", safe).gameObject;
        Label("Text", soon.transform, "COMING SOON");
        var catNames = new[] { "Upper Body", "Lower Body", "Hood", "Shoes", "Buddy" };
        // Each entry lists indices into the manager's slot list, which follows the catalog's slot
        // order. Upper Body drives slots 1 and 2, Shoes drives 5 then 4, and Buddy drives none.
        var catSlots = new[] { new[] { 1, 2 }, new[] { 3 }, new[] { 0 }, new[] { 5, 4 }, new int[0] };
        var tabsGroup = safe.gameObject.AddComponent<ToggleGroup>();
        var categories = new AvatarCustomizerBinder.Category[catNames.Length];
        for (int i = 0; i < catNames.Length; i++)
            categories[i] = new AvatarCustomizerBinder.Category
            {
                label = catNames[i], toggle = Toggle("Tab_" + catNames[i].Replace(" ", ""), safe, tabsGroup),
                slots = catSlots[i], itemPanel = setRow, comingSoonPanel = catSlots[i].Length == 0 ? null : soon,
            };
        // Pins the Buddy category (index 4) to no coming-soon panel, whatever its slot list holds.
        categories[4].comingSoonPanel = null;
        Serialized.Set(binder, "categories", categories);
        var bodyGroup = safe.gameObject.AddComponent<ToggleGroup>();
        // Both body toggles share one ToggleGroup, so switching one on switches the other off.
        Serialized.Set(binder, "maleToggle", Toggle("Body_Kai", safe, bodyGroup));
        Serialized.Set(binder, "femaleToggle", Toggle("Body_Asha", safe, bodyGroup));
        var sets = new Toggle[3];
        for (int i = 0; i < sets.Length; i++)
        {
            // Set toggles get no group, and each carries an Image child for its icon.
            sets[i] = Toggle("Set_" + i, setRow.transform, null);
            Rect("Image", sets[i].transform).gameObject.AddComponent<Image>();
        }
        Serialized.Set(binder, "setToggles", sets);
        // The three icons line up by index with the three set toggles above.
        Serialized.Set(binder, "setIcons", new[] { Icon("Set_Street"), Icon("Set_Sport"), Icon("Set_Asha") });
        // Makes one toggle per catalog skin, named from skinNames. With skins "A" and "B" it gives
        // "Skin_A" and "Skin_B".
        var skins = new Toggle[catalog.SkinCount];
        for (int i = 0; i < skins.Length; i++) skins[i] = Toggle("Skin_" + catalog.skinNames[i], safe, null);
        Serialized.Set(binder, "skinToggles", skins);
        Serialized.Set(binder, "saveButton", Button("SaveLookButton", safe, "SAVE LOOK"));
        Serialized.Set(binder, "backButton", Button("BackButton", safe, "BACK"));

        // 2x2 inventory beside the stage: one tab per binder category; the last is the buddy list.
        var inv = Rect("Inventory", safe);
        var panel = inv.gameObject.AddComponent<AvatarInventoryPanel>();
        Serialized.Set(panel, "manager", manager);
        Serialized.Set(panel, "binder", binder);
        Serialized.Set(panel, "showcase", showcase);
        var tabs = new AvatarInventoryPanel.Tab[catNames.Length];
        // Each tab's lead slot is taken from its category's list: 1 from {1, 2}, 3, 0, 5 from {5,
        // 4}, and -1 for Buddy, which has no slot.
        int[] lead = { 1, 3, 0, 5, -1 };
        for (int i = 0; i < tabs.Length; i++)
            tabs[i] = new AvatarInventoryPanel.Tab { leadSlot = lead[i], title = catNames[i].ToUpperInvariant(), icons = new Sprite[0] };
        Serialized.Set(panel, "tabs", tabs);
        Serialized.Set(panel, "panel", inv);
        Serialized.Set(panel, "titleText", Label("Title", inv, ""));
        var underline = Rect("Underline", inv);
        // Sets the underline's size to 70 by 3 units.
        underline.sizeDelta = new Vector2(70f, 3f);
        Serialized.Set(panel, "underline", underline);
        Serialized.Set(panel, "countText", Label("Count", inv, ""));
        Serialized.Set(panel, "grid", Rect("Grid", inv));
        Serialized.Set(panel, "tileSprite", Icon("Tile"));
        Serialized.Set(panel, "frameSprite", Icon("Frame"));
        // Each buddy pairs a name with its icon sprite and a prefab built by BuddyPrefab.
        Serialized.Set(panel, "buddies", new List<AvatarInventoryPanel.Buddy>
        {
            new AvatarInventoryPanel.Buddy { name = "Pip", icon = Icon("Buddy_Pip"), prefab = BuddyPrefab("Pip") },
            new AvatarInventoryPanel.Buddy { name = "Nova", icon = Icon("Buddy_Nova"), prefab = BuddyPrefab("Nova") },
        });

        // Arrow panel: one slot at a time, its variants and the skin.
        var arrows = Rect("SlotPanel", safe);
        var ui = arrows.gameObject.AddComponent<AvatarCustomizerUI>();
        Serialized.Set(ui, "manager", manager);
        Serialized.Set(ui, "panelRoot", arrows.gameObject);
        Serialized.Set(ui, "previousButton", Button("PrevPartButton", arrows, "<"));
        Serialized.Set(ui, "nextButton", Button("NextPartButton", arrows, ">"));
        Serialized.Set(ui, "slotLabel", Label("SlotLabel", arrows, ""));
        Serialized.Set(ui, "variantLabel", Label("VariantLabel", arrows, ""));
        Serialized.Set(ui, "counterLabel", Label("CounterLabel", arrows, ""));
        Serialized.Set(ui, "skinButton", Button("SkinButton", arrows, "SKIN"));
        Serialized.Set(ui, "skinLabel", Label("SkinLabel", arrows, ""));
        Serialized.Set(ui, "randomizeButton", Button("RandomizeButton", arrows, "RANDOM"));
        var slotButtons = new List<Button>();
        // Makes one button per catalog slot, named and labelled by the slot's name: a slot called
        // X gives "SlotButton_X" showing "X".
        for (int i = 0; i < catalog.SlotCount; i++) slotButtons.Add(Button("SlotButton_" + catalog.GetSlot(i).slotName, arrows, catalog.GetSlot(i).slotName));
        Serialized.Set(ui, "slotButtons", slotButtons);

        // Runs last, after the uGUI canvas, and passes the same manager, mode and turner to the UI
        // Toolkit document.
        AddCustomizeUI(manager, mode, turner);
    }

    /// <summary>The customizer's slot list, from the catalog asset: the same parts, names and skins the game's
    /// AvatarApplier reads, each slot bound to the runner's renderer of the catalog's rendererName.</summary>
    static List<AvatarSlot> SlotsFrom(AvatarCatalog catalog, SkinnedMeshRenderer[] renderers)
    {
        var slots = new List<AvatarSlot>();
        foreach (var s in catalog.slots)
        {
            // Copies each catalog slot into a new AvatarSlot with the same name and a fresh
            // variant list.
            var slot = new AvatarSlot { slotName = s.slotName, variants = new List<AvatarVariant>() };
            // Scans every renderer. If several share the rendererName the last one wins, and if
            // none matches, target stays null.
            foreach (var r in renderers) if (r.name == s.rendererName) slot.target = r;
            foreach (var v in s.variants)
                slot.variants.Add(new AvatarVariant
                {
                    displayName = v.displayName, mesh = v.mesh, rig = v.rig, skeleton = v.skeleton, skins = v.skins,
                    extraMaterials = v.extraMaterials, skeletonScale = v.skeletonScale, boneNames = v.boneNames,
                    rootBoneName = v.rootBoneName,
                });
            // Slots are added in catalog order, which the index lists in Build depend on.
            slots.Add(slot);
        }
        return slots;
    }

    /// <summary>A runner body as the character model has it: a CC skeleton and one skinned renderer per catalog
    /// slot (named as the catalog's rendererName), with an Animator on the root when asked.</summary>
    public static GameObject BuildBody(string name, bool animator)
    {
        var root = new GameObject(name);
        if (animator) root.AddComponent<Animator>();
        var bones = new Dictionary<string, Transform>();
        // Creates a named child bone at a local offset and records it by name. Reusing a name
        // overwrites the earlier entry.
        Transform Bone(string n, Transform parent, Vector3 local)
        {
            var t = new GameObject(n).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return bones[n] = t;
        }
        // World heights follow from the offsets: hip 1 m, spine 1.3 m, head 1.62 m, calves 0.5 m,
        // feet 0.08 m.
        var hip = Bone("CC_Base_Hip", root.transform, new Vector3(0f, 1f, 0f));
        var spine = Bone("CC_Base_Spine02", hip, new Vector3(0f, 0.3f, 0f));
        Bone("CC_Base_Head", spine, new Vector3(0f, 0.32f, 0f));
        var lc = Bone("CC_Base_L_Calf", hip, new Vector3(-0.1f, -0.5f, 0f));
        var rc = Bone("CC_Base_R_Calf", hip, new Vector3(0.1f, -0.5f, 0f));
        Bone("CC_Base_L_Foot", lc, new Vector3(0f, -0.42f, 0f));
        Bone("CC_Base_R_Foot", rc, new Vector3(0f, -0.42f, 0f));
        var skeleton = new Transform[BoneNames.Length];
        // Looks up each of the seven BoneNames among the bones just made; a name not created above
        // would throw KeyNotFoundException.
        for (int i = 0; i < skeleton.Length; i++) skeleton[i] = bones[BoneNames[i]];
        foreach (var slot in Catalog.slots)
        {
            // Makes one renderer per catalog slot, named so SlotsFrom can match it. All of them
            // share the same bones array and the hip as root, and none gets a mesh here.
            var r = new GameObject(slot.rendererName).AddComponent<SkinnedMeshRenderer>();
            r.transform.SetParent(root.transform, false);
            r.bones = skeleton;
            r.rootBone = hip;
        }
        return root;
    }

    /// <summary>Puts a dressable body under a networked runner: the body plus its AvatarApplier on the catalog,
    /// with apply-from-prefs off (PlayerAvatarSync drives it there).</summary>
    public static AvatarApplier AddAvatar(Transform runner, bool applyPrefsOnStart = false)
    {
        var body = BuildBody("Avatar", false);
        body.transform.SetParent(runner, false);
        // Puts the applier on the body root itself, not on the runner it hangs from.
        var applier = body.AddComponent<AvatarApplier>();
        // Defaults to false; callers pass true to have the body dress itself from prefs when it
        // starts.
        Serialized.Set(applier, "applyPrefsOnStart", applyPrefsOnStart);
        Serialized.Set(applier, "catalog", Catalog);
        return applier;
    }

    static GameObject BurstPrefab()
    {
        GameObject root;
        // The particle system is added inside the BuildPrefab scope, before that scope is disposed
        // and the root returned.
        using (EngineLoop.BuildPrefab(out root, "CFX_MagicPoof"))
            root.AddComponent<ParticleSystem>();
        return root;
    }

    /// <summary>A buddy as its prefab carries it: BuddyGuide with the parts BuddyShowcase reads.</summary>
    static GameObject BuddyPrefab(string name)
    {
        GameObject prefab;
        using (EngineLoop.BuildPrefab(out prefab, "Buddy_" + name))
        {
            var guide = prefab.AddComponent<BuddyGuide>();
            // Creates a named child transform under the given parent, keeping local placement.
            Transform Part(string n, Transform parent) { var t = new GameObject(n).transform; t.SetParent(parent, false); return t; }
            // Body hangs from the prefab root; wings, eyes, core, halo and glow hang from Body, so
            // they move with it.
            guide.body = Part("Body", prefab.transform);
            guide.wings = new[] { Part("WingL", guide.body), Part("WingR", guide.body) };
            guide.eyes = new[] { Part("EyeL", guide.body), Part("EyeR", guide.body) };
            guide.core = Part("Core", guide.body).gameObject.AddComponent<MeshRenderer>();
            guide.halo = Part("Halo", guide.body).gameObject.AddComponent<MeshRenderer>();
            guide.glow = Part("Glow", guide.body).gameObject.AddComponent<Light>();
            // The particle and emote parts sit directly under the prefab root, not under Body.
            guide.sparkles = Part("Sparkles", prefab.transform).gameObject.AddComponent<ParticleSystem>();
            guide.burst = Part("Burst", prefab.transform).gameObject.AddComponent<ParticleSystem>();
            guide.confetti = Part("Confetti", prefab.transform).gameObject.AddComponent<ParticleSystem>();
            guide.floorRing = Part("FloorRing", prefab.transform).gameObject.AddComponent<ParticleSystem>();
            guide.ring = Part("Ring", prefab.transform).gameObject.AddComponent<ParticleSystem>();
            guide.emote = Part("Emote", prefab.transform).gameObject.AddComponent<MeshRenderer>();
            prefab.AddComponent<AudioSource>();
        }
        return prefab;
    }

    /// <summary>
    /// Builds a sprite that carries only a name and no texture.
    /// </summary>
    static Sprite Icon(string name) => new Sprite { name = name };

    static RectTransform Rect(string name, Transform parent)
    {
        // Creating the GameObject with a RectTransform gives it that in place of a plain
        // Transform, so the cast succeeds.
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        // worldPositionStays false keeps the new element's local layout under its parent.
        rt.SetParent(parent, false);
        return rt;
    }

    static TextMeshProUGUI Label(string name, Transform parent, string text)
    {
        var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    static Toggle Toggle(string name, Transform parent, ToggleGroup group)
    {
        var t = Rect(name, parent).gameObject.AddComponent<Toggle>();
        // Starts the toggle off without firing onValueChanged.
        t.SetIsOnWithoutNotify(false);
        // A null group leaves the toggle independent, as the set and skin toggles are.
        if (group != null) t.group = group;
        return t;
    }

    static Button Button(string name, Transform parent, string text)
    {
        var b = Rect(name, parent).gameObject.AddComponent<Button>();
        // Adds an Image as the button's graphic, with a "Text" label child that shows the caption.
        b.gameObject.AddComponent<Image>();
        Label("Text", b.transform, text);
        return b;
    }
}
