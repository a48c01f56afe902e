using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Wires the pre-designed Canvas to the modular avatar.
    ///
    /// The Canvas is layout only - this component supplies ALL behaviour, so the UI stays swappable by
    /// design. Every toggle is optional: slots a design doesn't expose are simply skipped, which lets
    /// a redesign drop entries in the middle without renumbering anything.
    ///
    /// Set-based model: one COMPLETE outfit per variant of the chosen body. There is no mix and match -
    /// picking a body snaps every slot to that body's first set.
    ///
    /// Categories without slots are empty "coming soon" entries, so the Canvas can already list them
    /// and nothing needs rewiring when their parts arrive.
    /// </summary>
    public class AvatarCustomizerBinder : MonoBehaviour
    {
        /// <summary>
        /// Variant indices of the male group, in catalog order.
        /// </summary>
        [Tooltip("Variant indices that belong to the male body, in catalog order.")]
        [SerializeField] private int[] maleVariants = { 0, 1 };
        [Tooltip("Variant indices that belong to the female body.")]
        [SerializeField] private int[] femaleVariants = { 2 };

        [Header("Model")]
        [SerializeField] private AvatarCustomManager manager;
        [SerializeField] private AvatarCustomizerMode mode;

        [Serializable]
        public class Category
        {
            public string label = "Category";

            public Toggle toggle; // the category tab (Canvas-side)

            [Tooltip("Catalog slot indices this category changes together. Empty = coming soon.")]
            public int[] slots;

            [Tooltip("Shown while this category is selected - a tile row, arrows, whatever the layout offers.")]
            public GameObject itemPanel;
            [Tooltip("Shown instead when the category has no content yet.")]
            public GameObject comingSoonPanel;

            public bool IsComingSoon { get { return slots == null || slots.Length == 0; } }
        }

        [Header("Categories")]
        [SerializeField] private Category[] categories;
        public int ActiveCategory { get; private set; } = -1;
        public event Action<int> CategoryChanged;

        [Header("Gender")]
        [SerializeField] private Toggle maleToggle;
        [SerializeField] private Toggle femaleToggle;
        public int ActiveBody { get; private set; }

        [Header("Sets")]
        [Tooltip("One toggle per SET (variant), in variant order. Its 'Image' child is swapped to the set icon.")]
        [SerializeField] private Toggle[] setToggles;
        [Tooltip("Icon per variant index, same order as setToggles.")]
        [SerializeField] private Sprite[] setIcons;

        [Tooltip("Child of a set toggle whose Image shows the icon.")]
        [SerializeField] private string setIconChildName = "Image";

        [Header("Skins")]
        [Tooltip("One toggle per skin, in skin order.")]
        [SerializeField] private Toggle[] skinToggles;

        [Header("Actions")]
        [SerializeField] private Button saveButton;
        [SerializeField] private Button backButton;

        [Tooltip("Scene loaded by Back. Leave empty to just exit customizer mode.")]
        [SerializeField] private string backSceneName = "Home";

        private void Reset()
        {
            manager = AvatarCustomManager.FindAnyObjectByType<AvatarCustomManager>();
            mode = AvatarCustomizerMode.FindAnyObjectByType<AvatarCustomizerMode>();
        }

        private void Awake()
        {
            if (manager == null) manager = AvatarCustomManager.FindAnyObjectByType<AvatarCustomManager>();
            if (mode == null) mode = AvatarCustomizerMode.FindAnyObjectByType<AvatarCustomizerMode>();

            if (categories != null)
            {
                for (int i = 0; i < categories.Length; i++)
                {
                    if (categories[i] == null || categories[i].toggle == null) continue;
                    int index = i;
                    // The index is copied into a local so each listener keeps its own value; the
                    // loop variable would be shared by every closure.
                    categories[i].toggle.onValueChanged.AddListener(on => { if (on) SelectCategory(index); });
                }
            }

            // Only a toggle turning ON reacts, so the partner toggle in a group switching OFF
            // doesn't fire a second selection.
            if (maleToggle != null) maleToggle.onValueChanged.AddListener(on => { if (on) SelectBody(0); });
            if (femaleToggle != null) femaleToggle.onValueChanged.AddListener(on => { if (on) SelectBody(1); });

            if (skinToggles != null)
            {
                for (int i = 0; i < skinToggles.Length; i++)
                {
                    if (skinToggles[i] == null) continue;
                    int skin = i;
                    skinToggles[i].onValueChanged.AddListener(on => { if (on) SelectSkin(skin); });
                }
            }

            if (setToggles != null)
            {
                for (int i = 0; i < setToggles.Length; i++)
                {
                    if (setToggles[i] == null) continue;
                    int variant = i;
                    // The toggle's position is the variant index, so setToggles must follow
                    // catalog variant order.
                    setToggles[i].onValueChanged.AddListener(on => { if (on) SelectSet(variant); });
                }
            }

            if (saveButton != null) saveButton.onClick.AddListener(SaveLook);
            if (backButton != null) backButton.onClick.AddListener(Back);
        }

        private void Start()
        {
            SyncFromModel();
        }

        /// <summary>Mirror the model into the widgets - the first slot's variant decides the body.</summary>
        public void SyncFromModel()
        {
            if (manager == null) return;

            int variant = manager.GetVariantIndex(0);
            // Slot 0's variant decides the body: if it is in femaleVariants the body is female,
            // otherwise male.
            ActiveBody = System.Array.IndexOf(femaleVariants, variant) >= 0 ? 1 : 0;

            if (maleToggle != null) maleToggle.SetIsOnWithoutNotify(ActiveBody == 0);
            if (femaleToggle != null) femaleToggle.SetIsOnWithoutNotify(ActiveBody == 1);

            if (skinToggles != null)
            {
                for (int i = 0; i < skinToggles.Length; i++)
                {
                    // SetIsOnWithoutNotify keeps syncing from calling SelectSkin and saving again.
                    if (skinToggles[i] != null) skinToggles[i].SetIsOnWithoutNotify(i == manager.SkinIndex);
                }
            }

            // Show whichever category's tab is ON (scene wiring decides; default the first).
            int showing = 0;
            if (categories != null)
            {
                for (int i = 0; i < categories.Length; i++)
                {
                    if (categories[i] != null && categories[i].toggle != null && categories[i].toggle.isOn)
                    {
                        showing = i;
                        break;
                    }
                }
            }
            // With no tab ON the first category is shown, and SelectCategory then turns its tab
            // on.
            SelectCategory(showing);
        }

        /// <summary>Show only the chosen category's panel; empty ones show a coming-soon note instead.</summary>
        public void SelectCategory(int index)
        {
            if (categories == null || index < 0 || index >= categories.Length) return;
            ActiveCategory = index;

            for (int i = 0; i < categories.Length; i++)
            {
                Category c = categories[i];
                if (c == null) continue;
                if (c.itemPanel != null) c.itemPanel.SetActive(false);
                if (c.comingSoonPanel != null) c.comingSoonPanel.SetActive(false);
            }

            Category active = categories[index];
            if (active != null)
            {
                // Only the active category's panel is shown, after all of them were hidden above:
                // its items, or the coming-soon note when it has no slots.
                if (active.itemPanel != null) active.itemPanel.SetActive(!active.IsComingSoon);
                if (active.comingSoonPanel != null) active.comingSoonPanel.SetActive(active.IsComingSoon);
                // Turns the tab on silently so the toggle's listener doesn't call SelectCategory
                // again.
                if (active.toggle != null && !active.toggle.isOn) active.toggle.SetIsOnWithoutNotify(true);
            }

            RefreshSetToggles();

            if (CategoryChanged != null) CategoryChanged(index);
        }

        /// <summary>Step the ACTIVE category to the next/previous set of its own slots - slots never travel alone.</summary>
        public void NextVariant() { StepVariant(1); }
        public void PreviousVariant() { StepVariant(-1); }

        public void StepVariant(int direction)
        {
            if (manager == null || ActiveCategory < 0) return;
            Category category = categories[ActiveCategory];
            if (category == null || category.IsComingSoon) return;

            // The category's first slot stands for the whole category when finding the current set
            // and the allowed ones.
            int first = category.slots[0];
            System.Collections.Generic.List<int> allowed = AllowedVariants(first);
            if (allowed.Count == 0) return;

            int current = manager.GetVariantIndex(first);
            int at = allowed.IndexOf(current);
            // A variant outside the body's group counts as position 0, so the step starts from the
            // group's first entry.
            if (at < 0) at = 0;
            // Wraps within the allowed list, both ways: with allowed {0, 1}, stepping -1 from 0
            // gives 1.
            int next = allowed[((at + direction) % allowed.Count + allowed.Count) % allowed.Count];

            // Drive EVERY slot of the category together.
            for (int i = 0; i < category.slots.Length; i++)
            {
                SetSlotVariant(category.slots[i], next);
            }
        }

        /// <summary>
        /// The variants a slot may show for the active body. A slot whose own pool has no indices from the
        /// body's group (a single-variant slot such as the belt) keeps all of its variants.
        /// </summary>
        private System.Collections.Generic.List<int> AllowedVariants(int slotIndex)
        {
            var allowed = new System.Collections.Generic.List<int>();
            int count = manager.GetVariantCount(slotIndex);
            int[] group = ActiveBody == 1 ? femaleVariants : maleVariants;
            for (int i = 0; i < count; i++)
            {
                // Only indices that exist in this slot are kept: with maleVariants {0, 1} and a
                // slot of one variant, just 0 is allowed.
                if (System.Array.IndexOf(group, i) >= 0) allowed.Add(i);
            }
            if (allowed.Count == 0)
            {
                // No overlap means the slot keeps every variant rather than showing none.
                for (int i = 0; i < count; i++) allowed.Add(i);
            }
            return allowed;
        }

        private void SetSlotVariant(int slotIndex, int variantIndex)
        {
            int count = manager.GetVariantCount(slotIndex);
            if (count == 0) return;
            // Clamped per slot, so a one-variant slot such as a belt stays on 0 whatever set is
            // chosen.
            manager.SetVariant(slotIndex, Mathf.Clamp(variantIndex, 0, count - 1));
        }

        public void SelectBody(int body)
        {
            if (manager == null) return;
            // Anything other than 0 or 1 is clamped to the nearest body.
            ActiveBody = Mathf.Clamp(body, 0, 1);

            // Every slot snaps to the new body's FIRST set, so nothing of the old body survives.
            int[] variants = ActiveBody == 1 ? femaleVariants : maleVariants;
            if (variants == null || variants.Length == 0) return;
            for (int slotIndex = 0; slotIndex < manager.SlotCount; slotIndex++)
            {
                // The body's first group entry goes to every slot, clamped per slot; each call
                // also saves when persistence is on.
                SetSlotVariant(slotIndex, variants[0]);
            }

            RefreshSetToggles();
        }

        public void SelectSkin(int index)
        {
            if (manager == null) return;
            manager.SetSkin(index);
        }

        /// <summary>
        /// Drive the chosen SET: one variant drives every slot of the ACTIVE category together, so a
        /// set can never mix pieces. Categories persist independently - switching tabs keeps what the
        /// user already chose.
        /// </summary>
        public void SelectSet(int variantIndex)
        {
            if (manager == null || ActiveCategory < 0) return;
            Category category = categories[ActiveCategory];
            if (category == null || category.IsComingSoon) return;

            for (int i = 0; i < category.slots.Length; i++)
            {
                // The same variant index goes to every slot of the category and is clamped per
                // slot.
                SetSlotVariant(category.slots[i], variantIndex);
            }

            RefreshSetToggles();
        }

        /// <summary>Offer only the ACTIVE body's sets, with the active category's current set lit.</summary>
        public void RefreshSetToggles()
        {
            if (setToggles == null || manager == null) return;

            bool noCategory = ActiveCategory < 0 || categories[ActiveCategory] == null
                              || categories[ActiveCategory].IsComingSoon;
            // Toggles follow the category's first slot, the same slot StepVariant reads.
            int activeSlot = noCategory ? -1 : categories[ActiveCategory].slots[0];
            var allowed = noCategory ? new System.Collections.Generic.List<int>()
                                     : AllowedVariants(activeSlot);
            int activeVariant = activeSlot >= 0 ? manager.GetVariantIndex(activeSlot) : -1;

            for (int i = 0; i < setToggles.Length; i++)
            {
                Toggle toggle = setToggles[i];
                if (toggle == null) continue;

                // A toggle is shown only when its variant is allowed for the active body, so with
                // no category or a coming-soon one every set toggle is hidden.
                bool visible = allowed.Contains(i);
                toggle.gameObject.SetActive(visible);
                if (!visible) continue;

                if (setIcons != null && i < setIcons.Length && setIcons[i] != null)
                {
                    // The toggle carries an Image child - its sprite IS the tile, so changing it changes
                    // the set's picture without touching the toggle's own logic.
                    Transform child = toggle.transform.Find(setIconChildName);
                    if (child != null)
                    {
                        Image image = child.GetComponent<Image>();
                        if (image != null) image.sprite = setIcons[i];
                    }
                }

                // Silent, so lighting the current set doesn't call SelectSet.
                toggle.SetIsOnWithoutNotify(i == activeVariant);
            }
        }

        /// <summary>Keep the customized look, then leave.</summary>
        public void SaveLook()
        {
            if (manager != null) manager.Save();
            ExitToBackScene();
        }

        /// <summary>
        /// Discard unsaved experimentation by reloading the last SAVED look into the model, then leave.
        /// </summary>
        public void Back()
        {
            // Reloading reverts the in-memory selection before leaving, but the renderers aren't
            // reapplied here.
            if (manager != null) manager.Load();
            ExitToBackScene();
        }

        private void ExitToBackScene()
        {
            // A scene name takes priority; the customizer mode is exited only when the name is
            // empty.
            if (!string.IsNullOrEmpty(backSceneName))
            {
                SceneManager.LoadScene(backSceneName);
            }
            else if (mode != null)
            {
                mode.Exit();
            }
        }
    }
}
