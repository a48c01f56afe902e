using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Tab switcher for the store. Bind the toggles, the matching panel, and its
/// catalog in one list. Only the chosen panel shows; the rest hide, and each
/// panel gets populated from the catalog assigned to it.
///
/// Every panel stays in the layout, so the content is always there and only its
/// visibility changes.
///
/// If a tab is meant to be empty, assign no catalog to it and it shows blank.
/// Nothing is ever synthesized as a stand-in.
/// </summary>
public class StoreScreen : MonoBehaviour
{
    [Tooltip("Category toggles, in display order (Gear, Hats, Clothing, Skins, Emotes, Event).")]
    [SerializeField] private Toggle[] tabToggles;

    [Tooltip("Panel per toggle, SAME ORDER as tabToggles.")]
    [SerializeField] private CanvasGroup[] tabPanels;

    [Tooltip("Catalog per toggle, SAME ORDER. Leave an element empty for a coming-soon tab.")]
    [SerializeField] private StoreCatalog[] tabCatalogs;

    [Tooltip("Tab shown when the store opens.")]
    [SerializeField] private int defaultTab;

    public int ActiveTab { get; private set; } = -1;

    private void Awake()
    {
        if (tabToggles == null)
        {
            return;
        }

        for (int i = 0; i < tabToggles.Length; i++)
        {
            if (tabToggles[i] == null)
            {
                continue;
            }

            // Copy the loop index so each listener keeps its own tab rather than the loop's final
            // value.
            int index = i;
            tabToggles[i].onValueChanged.AddListener(on =>
            {
                // Only the toggle being switched on drives Show; the one switching off in the same
                // group is ignored.
                if (on)
                {
                    Show(index);
                }
            });
        }

        // Cards are bound once here, so a catalog changed after Awake needs PopulateAll or
        // Populate called again.
        PopulateAll();
    }

    private void OnEnable()
    {
        // An already-on toggle wins over defaultTab, so reopening the store returns to the last
        // tab picked.
        int tab = defaultTab;

        // This assumes tabToggles was assigned; Awake tolerates null but this loop does not.
        for (int i = 0; i < tabToggles.Length; i++)
        {
            if (tabToggles[i] != null && tabToggles[i].isOn)
            {
                tab = i;
                break;
            }
        }

        RefreshOwnedCounts();
        // Show does not range-check, so a defaultTab past the panel count hides every panel.
        Show(tab);

        if (tab < tabToggles.Length && tabToggles[tab] != null)
        {
            // Without notify, so the listener does not call Show a second time for the same tab.
            tabToggles[tab].SetIsOnWithoutNotify(true);
        }
    }

    public void PopulateAll()
    {
        if (tabPanels == null)
        {
            return;
        }

        for (int i = 0; i < tabPanels.Length; i++)
        {
            Populate(i);
        }
    }

    public void Populate(int index)
    {
        if (tabPanels == null || index < 0 || index >= tabPanels.Length)
        {
            return;
        }

        CanvasGroup panel = tabPanels[index];

        if (panel == null)
        {
            return;
        }

        StoreCatalog catalog = tabCatalogs != null && index < tabCatalogs.Length
            ? tabCatalogs[index]
            : null;

        // Cards are matched to entries by their order in the hierarchy, including inactive ones.
        StoreItemView[] items = panel.GetComponentsInChildren<StoreItemView>(includeInactive: true);

        for (int i = 0; i < items.Length; i++)
        {
            StoreCatalog.Entry entry = null;

            // Only what the catalog actually holds gets a card. A short catalog
            // leaves the remaining shells empty instead of inventing rows.
            if (catalog != null && catalog.entries != null && i < catalog.entries.Count)
            {
                entry = catalog.entries[i];
            }

            items[i].Bind(entry);

            // Remove before add keeps exactly one handler per card when Populate runs more than
            // once.
            items[i].Clicked -= HandleItemClicked;
            items[i].Clicked += HandleItemClicked;
        }
    }

    /// <summary>
    /// What a card does when clicked. Placeholder slots are inert.
    /// </summary>
    private void HandleItemClicked(StoreItemView view)
    {
        if (view == null || view.Entry == null || view.Entry.IsPlaceholder)
        {
            return;
        }

        TryPurchase(view);
    }

    /// <summary>
    /// Buy one. Takes the price off what the player actually has, grants the
    /// charge, and says so.
    /// </summary>
    public bool TryPurchase(StoreItemView view)
    {
        StoreCatalog.Entry entry = view.Entry;

        // The affordability check comes first so a refusal raises OnPurchaseFailed; an unmapped
        // item fails silently to listeners.
        if (!Wallet.CanAfford(entry.price))
        {
            Debug.Log($"Store: cannot afford '{entry.itemId}' ({entry.price} coins, have {Wallet.Coins}).");
            OnPurchaseFailed?.Invoke(entry);
            return false;
        }

        // Resolve the grant BEFORE taking the coins. Taking the coins first and
        // then finding nothing to grant would charge the player for nothing.
        if (!TryResolvePowerUp(entry.itemId, out PowerUp powerUp))
        {
            Debug.LogWarning($"Store: '{entry.itemId}' has no PowerUp mapping, so nothing would be granted.");
            return false;
        }

        // TrySpend can still refuse after CanAfford passed, and then nothing is granted or
        // confirmed.
        if (!Wallet.TrySpend(entry.price))
        {
            return false;
        }

        WalletService.ConfirmPurchase(entry.itemId, CurrencyType.Coins);

        // One purchase grants one charge regardless of price.
        GearCharges.Add(powerUp, 1);
        view.RefreshOwned();

        Debug.Log($"Store: bought 1x {entry.itemId} for {entry.price}. " +
                  $"Charges now {GearCharges.Get(powerUp)}, coins {Wallet.Coins}.");

        OnPurchased?.Invoke(entry);
        return true;
    }

    /// <summary>
    /// The catalog's item id mapped to the thing it grants. One place, so adding
    /// a purchasable power up is a line here.
    /// </summary>
    public static bool TryResolvePowerUp(string itemId, out PowerUp powerUp)
    {
        switch (itemId)
        {
            case "GlueGloves":
                powerUp = PowerUp.Sticky;
                return true;
            case "DoubleJumpShoes":
                powerUp = PowerUp.DoubleJump;
                return true;
            case "Dash":
                powerUp = PowerUp.Dash;
                return true;
            case "InvisibleCloak":
                powerUp = PowerUp.Cloak;
                return true;
            case "StaminaJuice":
                powerUp = PowerUp.Juice;
                return true;
            default:
                // The out value must be assigned on every path; Dash here means nothing, since
                // false is returned.
                powerUp = PowerUp.Dash;
                return false;
        }
    }

    /// <summary>Fires when a purchase resolves, with the entry bought. The store
    /// does not do the feedback itself, so the view, the sound, and the VFX stay
    /// in the scene where they can be tuned without recompiling.</summary>
    public static event System.Action<StoreCatalog.Entry> OnPurchased;

    /// <summary>Fires when a purchase was refused for lack of coins, so the
    /// screen can say no instead of doing nothing.</summary>
    public static event System.Action<StoreCatalog.Entry> OnPurchaseFailed;

    /// <summary>
    /// Recount every card. Called on open.
    /// </summary>
    public void RefreshOwnedCounts()
    {
        if (tabPanels == null)
        {
            return;
        }

        foreach (CanvasGroup panel in tabPanels)
        {
            if (panel == null)
            {
                continue;
            }

            foreach (StoreItemView item in panel.GetComponentsInChildren<StoreItemView>(includeInactive: true))
            {
                item.RefreshOwned();
            }
        }
    }

    public void Show(int index)
    {
        if (tabPanels == null)
        {
            return;
        }

        // ActiveTab is set even when no panel matches the index.
        ActiveTab = index;

        for (int i = 0; i < tabPanels.Length; i++)
        {
            CanvasGroup panel = tabPanels[i];

            if (panel == null)
            {
                continue;
            }

            bool active = i == index;
            // Hidden panels stay active at zero alpha with raycasts off, so their cards keep their
            // bindings.
            panel.alpha = active ? 1f : 0f;
            panel.interactable = active;
            panel.blocksRaycasts = active;
        }
    }
}
