/*
 * Sells single charges of power-up gear on the first tab; every other tab shows only placeholder
 * cards. OnShown subscribes to wallet events, reselects the remembered tab and starts a catalogue
 * fetch. Each tab switch, wallet change, wallet refresh or finished fetch rebuilds the whole grid
 * from the cached catalogue and the current balance. A purchase first spends locally through
 * Wallet, then confirms with WalletService, then adds the charge and shows a status line that
 * hides itself after a delay. OnHidden removes the wallet subscriptions, and LoadAsync redraws
 * only while the screen is still shown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The shop: charges of each stage gear, sold for coins or jewels. Only the
/// gear tab sells anything; the other tabs show placeholder slots.
/// </summary>
public class ShopScreen : UITKScreen
{
    /// <summary>
    /// Cloned once per card, and each clone must contain a Button named "Card"; while this is
    /// unassigned, Rebuild leaves the grid untouched.
    /// </summary>
    [SerializeField] private VisualTreeAsset cardTemplate;

    /// <summary>
    /// The gear tab holds five gear cards plus three placeholders, and every other tab holds eight
    /// placeholders; with more than eight gears the padding loop adds nothing and the grid grows
    /// past eight.
    /// </summary>
    private const int SlotsPerTab = 8;
    /// <summary>
    /// How long, in milliseconds, a status message stays visible before the scheduled hide runs.
    /// </summary>
    private const long StatusMillis = 3500;
    private const string SelectedClass = "is-selected";
    private const string SoonClass = "st-card--soon";
    private const string UnpricedClass = "st-card--unpriced";
    private const string ShortClass = "st-card--short";
    private const string CoinClass = "st-card__currency--coin";
    private const string GemClass = "st-card__currency--gem";

    // Prices come from the server's catalogue, looked up by SKU.
    private static readonly Gear[] Gears =
    {
        new Gear("GlueGloves", "powerup.sticky_gloves", "st-card--sticky", PowerUp.Sticky),
        new Gear("DoubleJumpShoes", "powerup.double_jump", "st-card--double-jump", PowerUp.DoubleJump),
        new Gear("InvisibleCloak", "powerup.invisibility_cloak", "st-card--cloak", PowerUp.Cloak),
        new Gear("Dash", "powerup.dash", "st-card--dash", PowerUp.Dash),
        new Gear("StaminaJuice", "powerup.stamina_juice", "st-card--juice", PowerUp.Juice),
    };

    /// <summary>
    /// The order sets the tab indices: index 0 is the gear tab that Rebuild tests for, and _tabs is
    /// filled in this same order.
    /// </summary>
    private static readonly string[] TabNames =
    {
        "TabGear", "TabHats", "TabClothing", "TabSkins", "TabEmotes", "TabEvent",
    };

    /// <summary>
    /// Holds one entry per tab name, null where the button is missing, so that index i always
    /// matches TabNames[i] in Select's highlight loop.
    /// </summary>
    private readonly List<Button> _tabs = new List<Button>();
    private VisualElement _grid;
    private Label _status;
    private IVisualElementScheduledItem _clearStatus;
    /// <summary>
    /// Kept across hide and show, so OnShown reopens the last tab.
    /// </summary>
    private int _tab;
    /// <summary>
    /// True only while LoadAsync is awaiting the catalogue; during that time an unpriced card shows
    /// "..." instead of the unavailable text.
    /// </summary>
    private bool _fetching;

    protected override void OnBind(VisualElement root)
    {
        _grid = root.Q<VisualElement>("Grid");
        _status = root.Q<Label>("Status");
        // Clearing keeps the list's length equal to TabNames if OnBind runs again.
        _tabs.Clear();
        for (int i = 0; i < TabNames.Length; i++)
        {
            Button tab = root.Q<Button>(TabNames[i]);
            _tabs.Add(tab);
            if (tab == null)
            {
                continue;
            }
            // Each handler gets its own copy of the index; a handler capturing the shared loop
            // variable i would see its final value, 6, which Select would clamp to 5.
            int index = i;
            tab.clicked += () => Select(index);
        }
    }

    public override void OnShown()
    {
        // These subscriptions are paired with the removals in OnHidden, so a hidden shop never
        // redraws on wallet events.
        WalletService.Refreshed += Rebuild;
        Wallet.Changed += HandleWalletChanged;
        // Draws at once with whatever catalogue is already cached; LoadAsync redraws again once
        // the fetch ends.
        Select(_tab);
        LoadAsync();
    }

    public override void OnHidden()
    {
        WalletService.Refreshed -= Rebuild;
        Wallet.Changed -= HandleWalletChanged;
    }

    /// <summary>
    /// Fetches the catalogue, then redraws so a card left unpriced can take its
    /// price. Skipped if the screen was destroyed or hidden in the meantime.
    /// </summary>
    private async Task LoadAsync()
    {
        // Set before the await so that any rebuild during the fetch shows the loading text.
        _fetching = true;
        await ShopService.EnsureLoadedAsync();
        _fetching = false;
        // Unity's == reports true for a destroyed component, which ends the method before it
        // touches freed UI.
        if (this == null || !IsShown)
        {
            return;
        }
        Rebuild();
    }

    private void HandleWalletChanged(CurrencyType currency, int balance)
    {
        Rebuild();
    }

    private void Select(int index)
    {
        // Out-of-range indices are pinned to a real tab: 9 becomes 5, and -1 becomes 0.
        _tab = Mathf.Clamp(index, 0, TabNames.Length - 1);
        for (int i = 0; i < _tabs.Count; i++)
        {
            _tabs[i]?.EnableInClassList(SelectedClass, i == _tab);
        }
        Rebuild();
    }

    /// <summary>Refills the grid with the open tab's slots.</summary>
    private void Rebuild()
    {
        if (_grid == null || cardTemplate == null)
        {
            return;
        }
        // Old cards and their click handlers are dropped, so every card is repriced from the
        // current catalogue and balance.
        _grid.Clear();

        int placed = 0;
        if (_tab == 0)
        {
            foreach (Gear gear in Gears)
            {
                _grid.Add(BuildGearCard(gear));
                placed++;
            }
        }
        while (placed < SlotsPerTab)
        {
            _grid.Add(BuildSoonCard());
            placed++;
        }
    }

    /// <summary>One charge of a gear, priced from and bought on the server.</summary>
    private VisualElement BuildGearCard(Gear gear)
    {
        // Only the Card button is kept; adding it to the grid moves it out of the cloned
        // container.
        Button card = cardTemplate.CloneTree().Q<Button>("Card");
        card.AddToClassList(gear.ArtClass);

        Label amount = card.Q<Label>("Amount");
        VisualElement currency = card.Q<VisualElement>("Currency");
        ShopItemDto item = ShopService.Find(gear.Sku);
        if (item == null)
        {
            // Not in the catalogue (yet): shown, but not clickable.
            card.AddToClassList(UnpricedClass);
            if (amount != null)
            {
                amount.text = _fetching ? "..." : L10n.Get("shop.card.unavailable");
            }
            // With picking ignored, the card takes no pointer input, so an unpriced gear cannot be
            // bought.
            card.pickingMode = PickingMode.Ignore;
            return card;
        }

        // A coin price wins whenever one is set. For example, PriceCoins 250 gives 250 coins, and
        // PriceCoins null with PriceDiamonds 12 gives 12 jewels.
        bool coins = item.PriceCoins.HasValue;
        CurrencyType currencyType = coins ? CurrencyType.Coins : CurrencyType.Diamonds;
        int price = (int)(coins ? item.PriceCoins.Value : item.PriceDiamonds);

        currency?.EnableInClassList(CoinClass, coins);
        currency?.EnableInClassList(GemClass, !coins);
        if (amount != null)
        {
            // N0 groups thousands and drops decimals in the current culture, so 1500 shows as
            // "1,500" under en-US.
            amount.text = price.ToString("N0");
        }
        // Marks the card when the balance is below the price; because wallet changes rebuild the
        // grid, this mark follows the balance.
        card.EnableInClassList(ShortClass, !Wallet.CanAfford(currencyType, price));
        card.tooltip = $"Buy 1 {gear.Name} charge for {price:N0} {(coins ? "coins" : "jewels")}";
        // The price is captured when the card is built, and Buy checks affordability again at
        // click time.
        card.clicked += () => Buy(gear, currencyType, price);
        return card;
    }

    /// <summary>A slot kept empty until its feature ships.</summary>
    private VisualElement BuildSoonCard()
    {
        VisualElement card = cardTemplate.CloneTree().Q<Button>("Card");
        card.AddToClassList(SoonClass);
        card.pickingMode = PickingMode.Ignore;
        return card;
    }

    private void Buy(Gear gear, CurrencyType currency, int price)
    {
        string purse = L10n.Get(currency == CurrencyType.Coins ? "currency.coins" : "currency.jewels");
        // Checking first gives the error feedback and message here, before anything is spent.
        if (!Wallet.CanAfford(currency, price))
        {
            GameFeel.UiError();
            ShowStatus(L10n.Get("shop.status.not_enough", purse, gear.Name));
            return;
        }
        // Wallet.Changed redraws the grid.
        if (!Wallet.TrySpend(currency, price))
        {
            // When the spend fails, the server, the charges and the status line are all left
            // unchanged.
            return;
        }
        // The order is local spend, then server confirmation, then the local charge.
        WalletService.ConfirmPurchase(gear.Sku, currency);
        GearCharges.Add(gear.PowerUp, 1);
        // The message shows the new total of charges for this power-up.
        ShowStatus(L10n.Get("shop.status.bought", gear.Name, GearCharges.Get(gear.PowerUp)));
    }

    private void ShowStatus(string message)
    {
        if (_status == null)
        {
            return;
        }
        _status.text = message ?? string.Empty;
        _status.RemoveFromClassList("is-hidden");
        // Pausing the previous hide keeps it from cutting a newer message short: after two buys 2
        // s apart, the second message still stays 3.5 s.
        _clearStatus?.Pause();
        _clearStatus = _status.schedule.Execute(() => _status.AddToClassList("is-hidden"))
            .StartingIn(StatusMillis);
    }

    /// <summary>One row in the shelf: the server's SKU, its name key, its card
    /// style class and the power-up it charges.</summary>
    private sealed class Gear
    {
        /// <summary>
        /// Used both to find the catalogue price and to confirm the purchase with the server.
        /// </summary>
        public readonly string Sku;
        public readonly string NameKey;
        public readonly string ArtClass;
        public readonly PowerUp PowerUp;

        /// <summary>The localized name.</summary>
        public string Name => L10n.Get(NameKey);

        public Gear(string sku, string nameKey, string artClass, PowerUp powerUp)
        {
            Sku = sku;
            NameKey = nameKey;
            ArtClass = artClass;
            PowerUp = powerUp;
        }
    }
}
