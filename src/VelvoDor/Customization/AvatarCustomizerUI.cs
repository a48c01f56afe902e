/*
 * Drives a customization panel that edits one selected slot at a time on an AvatarCustomManager,
 * tracked by currentSlot. Button clicks are wired once in Awake and call the manager, then redraw
 * the labels through Refresh. While enabled, the panel also listens to the manager's SlotChanged
 * event, so changes made elsewhere to the shown slot redraw it too. Refresh reads everything back
 * from the manager rather than caching it, so the labels always match the manager's state.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Panel UI for the customizer: pick a body slot, cycle its variants and
    /// skins, or randomize the whole outfit.
    /// </summary>
    public class AvatarCustomizerUI : MonoBehaviour
    {
        [Header("Manager")]
        [SerializeField] private AvatarCustomManager manager;

        [Header("Arrows")]
        [SerializeField] private Button previousButton;
        [SerializeField] private Button nextButton;

        [Header("Labels")]
        [SerializeField] private TextMeshProUGUI slotLabel;
        [SerializeField] private TextMeshProUGUI variantLabel;
        [SerializeField] private TextMeshProUGUI counterLabel;

        [Header("Skin")]
        [SerializeField] private Button skinButton;
        [SerializeField] private TextMeshProUGUI skinLabel;

        [Header("Extras")]
        [SerializeField] private Button randomizeButton;
        [SerializeField] private GameObject panelRoot;

        [Header("Slot Selector")]
        [SerializeField] private List<Button> slotButtons = new List<Button>();
        [SerializeField] private Color activeSlotColor = new Color(1f, 0.72f, 0.2f, 1f);
        [SerializeField] private Color inactiveSlotColor = new Color(1f, 1f, 1f, 0.28f);

        /// <summary>
        /// Starts at 0. It only changes through SelectSlot, which rejects indices outside 0 to
        /// SlotCount - 1.
        /// </summary>
        private int currentSlot;

        public int CurrentSlot => currentSlot;

        private void Awake()
        {
            // Awake runs before OnEnable, so the manager is looked up here before OnEnable
            // subscribes to it.
            if (manager == null)
                manager = FindAnyObjectByType<AvatarCustomManager>();

            if (previousButton != null) previousButton.onClick.AddListener(OnPrevious);
            if (nextButton != null) nextButton.onClick.AddListener(OnNext);
            if (randomizeButton != null) randomizeButton.onClick.AddListener(OnRandomize);
            if (skinButton != null) skinButton.onClick.AddListener(OnNextSkin);

            for (int i = 0; i < slotButtons.Count; i++)
            {
                // A C# for loop shares one i across all iterations, so each lambda needs its own
                // copy. Without it, every slot button would select slotButtons.Count.
                int captured = i;
                if (slotButtons[i] != null) slotButtons[i].onClick.AddListener(() => SelectSlot(captured));
            }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps the handler count balanced across
        /// repeated enable and disable cycles. The Refresh call shows current state after the panel
        /// was hidden.
        /// </summary>
        private void OnEnable()
        {
            if (manager != null)
                manager.SlotChanged += OnSlotChanged;

            Refresh();
        }

        private void OnDisable()
        {
            if (manager != null)
                manager.SlotChanged -= OnSlotChanged;
        }

        /// <summary>
        /// Events for other slots are ignored because only the current slot is on screen.
        /// </summary>
        private void OnSlotChanged(int slotIndex)
        {
            if (slotIndex == currentSlot) Refresh();
        }

        public void SelectSlot(int slotIndex)
        {
            if (manager == null) return;
            // Out-of-range indices leave the selection unchanged, as do clicks made while the
            // manager is missing.
            if (slotIndex < 0 || slotIndex >= manager.SlotCount) return;
            currentSlot = slotIndex;
            Refresh();
        }

        /// <summary>
        /// The UI redraws right after the manager call, so it does not need to wait for
        /// SlotChanged.
        /// </summary>
        public void OnNext()
        {
            if (manager == null) return;
            manager.Next(currentSlot);
            Refresh();
        }

        public void OnPrevious()
        {
            if (manager == null) return;
            manager.Previous(currentSlot);
            Refresh();
        }

        public void OnNextSkin()
        {
            if (manager == null) return;
            manager.NextSkin();
            Refresh();
        }

        public void OnRandomize()
        {
            if (manager == null) return;
            manager.Randomize();
            Refresh();
        }

        public void Show()
        {
            if (panelRoot != null) panelRoot.SetActive(true);
            Refresh();
        }

        public void Hide()
        {
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        public void Toggle()
        {
            if (panelRoot == null) return;
            panelRoot.SetActive(!panelRoot.activeSelf);
            // The panel redraws only when this toggle turns it on. Hiding it skips the work.
            if (panelRoot.activeSelf) Refresh();
        }

        public void Refresh()
        {
            if (manager == null) return;

            if (slotLabel != null) slotLabel.text = manager.GetSlotName(currentSlot).ToUpperInvariant();
            if (variantLabel != null) variantLabel.text = manager.GetVariantName(currentSlot);
            if (counterLabel != null)
            {
                int count = manager.GetVariantCount(currentSlot);
                int idx = manager.GetVariantIndex(currentSlot);
                // The index shown is one-based. For example, index 2 of 5 shows "3 / 5", and a
                // slot with no variants shows "-".
                counterLabel.text = count > 0 ? (idx + 1) + " / " + count : "-";
            }

            if (skinLabel != null) skinLabel.text = manager.CurrentSkinName;

            // Every slot button is retinted on each refresh, so the previously active one goes
            // back to inactiveSlotColor.
            for (int i = 0; i < slotButtons.Count; i++)
            {
                if (slotButtons[i] == null) continue;
                var image = slotButtons[i].GetComponent<Image>();
                if (image != null) image.color = i == currentSlot ? activeSlotColor : inactiveSlotColor;
            }
        }
    }
}
