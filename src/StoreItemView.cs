using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One card in the legacy store: what the bound catalog entry is, what it costs,
/// and how many charges of it the player holds. A card with no entry, or a
/// placeholder entry, shows as coming soon and cannot be pressed.
/// </summary>
public class StoreItemView : MonoBehaviour
{
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text priceText;
    [SerializeField] private TMP_Text ownedText;
    [SerializeField] private Button button;

    [Tooltip("Shown instead of the item on an empty or placeholder card.")]
    [SerializeField] private GameObject comingSoon;

    /// <summary>The bound entry, or null on an empty card.</summary>
    public StoreCatalog.Entry Entry { get; private set; }

    /// <summary>Raised with this card when it is pressed.</summary>
    public event Action<StoreItemView> Clicked;

    private bool IsReal => Entry != null && !Entry.IsPlaceholder;

    private void Awake()
    {
        if (button == null) button = GetComponent<Button>();
        if (button != null) button.onClick.AddListener(() => Clicked?.Invoke(this));
    }

    public void Bind(StoreCatalog.Entry entry)
    {
        Entry = entry;
        bool real = IsReal;

        if (nameText != null) nameText.text = real ? entry.itemId : string.Empty;
        if (priceText != null) priceText.text = real ? entry.price.ToString("N0") : string.Empty;
        if (comingSoon != null) comingSoon.SetActive(!real);
        if (button != null) button.interactable = real;

        RefreshOwned();
    }

    /// <summary>Recounts the charges held of this card's gear.</summary>
    public void RefreshOwned()
    {
        if (ownedText == null) return;
        ownedText.text = IsReal && StoreScreen.TryResolvePowerUp(Entry.itemId, out PowerUp gear) ? "x" + GearCharges.Get(gear) : string.Empty;
    }
}
