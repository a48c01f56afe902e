/*
 * Builds a grid of purchase cards from a pack list, shows wallet balances, and sends a purchase
 * request through CurrencyPackService when a card is clicked. OnBind finds the named elements and
 * clones one card per pack, keeping each price label. OnShown subscribes to wallet events and
 * starts an availability check that rewrites those labels and the footer. A purchase message stays
 * in the footer for statusSeconds before the availability text returns, and OnHidden removes
 * exactly the handlers OnShown adds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public abstract class CurrencyStoreScreen : UITKScreen {
    [SerializeField]
    private VisualTreeAsset cardTemplate;

    [Tooltip("Left to right, top to bottom. The ladder the piles illustrate.")]
    [SerializeField]
    private CurrencyStoreScreen.Pack[] packs;

    [Tooltip("How long a purchase message stays in the footer, in seconds.")]
    [SerializeField]
    private float statusSeconds = 4f;

    public event Action<CurrencyStoreScreen.Pack> PackChosen;

    private VisualElement _grid;
    private Label _jewelBalance;
    private Label _coinBalance;
    private Label _footer;
    /// <summary>
    /// One entry per built card, pairing the pack with its price label so the availability check
    /// can rewrite every price at once.
    /// </summary>
    private readonly List<(Pack pack, Label label)> _prices = new List<(CurrencyStoreScreen.Pack, Label)>();
    /// <summary>
    /// True while a purchase is in flight, and clicks made during that time are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Pending footer restore; while it is set, a purchase message is showing and the availability
    /// text must not replace it.
    /// </summary>
    private IVisualElementScheduledItem _restoreFooter;

    /// <summary>
    /// Checked after each await, because the screen may have been closed or detached while waiting.
    /// </summary>
    private bool Alive { get { return Root != null && Root.panel != null; } }

    protected abstract CurrencyStoreScreen.Pack[] DefaultPacks();
    protected abstract string PileArtClassPrefix { get; }
    protected abstract string CurrencyKey { get; }
    protected abstract string CurrencyWord { get; }
    protected abstract string FooterKey { get; }
    protected abstract string AmountKey { get; }

    /// <summary>
    /// Unity calls this when the component is added or reset in the Inspector, which fills the list
    /// with the subclass defaults.
    /// </summary>
    private void Reset() {
        this.packs = this.DefaultPacks();
    }

    protected override void OnBind(VisualElement root) {
        this._grid = root.Q<VisualElement>("Grid", null);
        this._jewelBalance = root.Q<Label>("JewelBalance", null);
        this._coinBalance = root.Q<Label>("CoinBalance", null);
        this._footer = root.Q<Label>("Footer", null);
        if (this._footer != null) {
            this._footer.text = L10n.Get(this.FooterKey);
        }

        Button back = root.Q<Button>("Back", null);
        if (back != null) {
            back.clicked += delegate {
                if (this.Router != null && this.Router.CanClick) {
                    this.Router.Back();
                }
            };
        }

        if (this._grid == null || this.cardTemplate == null) {
            return;
        }

        // Clearing both the grid and the price list stops a repeated bind from duplicating cards
        // or keeping labels of discarded cards.
        this._grid.Clear();
        this._prices.Clear();
        // A null list falls back to the defaults, while an empty array builds no cards.
        CurrencyStoreScreen.Pack[] list = this.packs ?? this.DefaultPacks();
        foreach (CurrencyStoreScreen.Pack pack in list) {
            this._grid.Add(this.BuildCard(pack));
        }
    }

    public override void OnShown() {
        Wallet.Changed += this.HandleBalanceChanged;
        WalletService.Refreshed += this.ShowBalances;
        this.ShowBalances();
        this.ShowAvailabilityAsync();
    }

    private async Task ShowAvailabilityAsync() {
        await CurrencyPackService.EnsureLoadedAsync();
        if (!this.Alive) {
            return;
        }

        bool grants = CurrencyPackService.GrantsEnabled;
        foreach ((Pack pack, Label label) in this._prices) {
            if (label != null) {
                label.text = grants ? L10n.Get("currency_store.price.dev") : pack.price;
            }
        }

        // Skipped while a purchase message is pending, and the restore task calls this again once
        // that message expires.
        if (this._footer != null && this._restoreFooter == null) {
            this._footer.text = L10n.Get(grants ? "currency_store.footer.dev" : this.FooterKey);
        }
    }

    private async void Buy(CurrencyStoreScreen.Pack pack) {
        if (this._busy) {
            return;
        }

        this._busy = true;
        try {
            await CurrencyPackService.EnsureLoadedAsync();
            if (!this.Alive) {
                return;
            }

            if (!CurrencyPackService.GrantsEnabled) {
                GameFeel.UiError();
                this.Say(L10n.Get("currency_store.status.unavailable"));
                return;
            }

            string productId = this.CurrencyKey + "_" + pack.style;
            ApiResult<CurrencyGrantResponse> result = await CurrencyPackService.PurchaseAsync(productId);
            if (!this.Alive) {
                return;
            }

            if (!result.Ok) {
                GameFeel.UiError();
            }

            this.Say(result.Ok
                ? L10n.Get("currency_store.status.added", result.Data.Amount.ToString("N0"), this.CurrencyWord)
                : result.Message);
        } finally {
            // Runs on every exit, including the early returns, so the next click can start a
            // purchase.
            this._busy = false;
        }
    }

    private void Say(string message) {
        if (this._footer == null) {
            return;
        }

        this._footer.text = message;
        // A new message cancels the older restore, so only the latest timer brings the footer
        // back; a value of 4 seconds becomes 4000 ms.
        this._restoreFooter?.Pause();
        this._restoreFooter = this._footer.schedule.Execute(delegate {
            this._restoreFooter = null;
            this.ShowAvailabilityAsync();
        }).StartingIn((long)(this.statusSeconds * 1000f));
    }

    public override void OnHidden() {
        Wallet.Changed -= this.HandleBalanceChanged;
        WalletService.Refreshed -= this.ShowBalances;
    }

    private void HandleBalanceChanged(CurrencyType currency, int balance) {
        this.ShowBalances();
    }

    private void ShowBalances() {
        if (this._jewelBalance != null) {
            this._jewelBalance.text = Wallet.Get(CurrencyType.Gems).ToString("N0");
        }
        if (this._coinBalance != null) {
            this._coinBalance.text = Wallet.Coins.ToString("N0");
        }
    }

    private VisualElement BuildCard(CurrencyStoreScreen.Pack pack) {
        VisualElement clone = this.cardTemplate.CloneTree();
        Button card = clone.Q<Button>("Card", null);
        card.AddToClassList("js-card--" + pack.style);

        VisualElement pileArt = card.Q<VisualElement>("PileArt", null);
        pileArt.AddToClassList(this.PileArtClassPrefix + pack.style);

        card.Q<Label>("Tier", null).text = L10n.Get("currency_store.tier." + pack.style);
        card.Q<Label>("Amount", null).text = L10n.Get(this.AmountKey, LeadingFigure(pack.amount));

        Label price = card.Q<Label>("Price", null);
        price.text = pack.price;
        this._prices.Add((pack, price));

        Label bonus = card.Q<Label>("Bonus", null);
        bool hasBonus = !string.IsNullOrEmpty(pack.bonus);
        bonus.text = hasBonus ? L10n.Get("currency_store.card.bonus", LeadingFigure(pack.bonus)) : string.Empty;
        bonus.EnableInClassList("is-hidden", !hasBonus);

        Label ribbon = card.Q<Label>("Ribbon", null);
        ribbon.EnableInClassList("is-hidden", !pack.popular);

        card.tooltip = "Buy " + pack.amount + " for " + pack.price;
        // PackChosen fires on every click, even while a purchase is already running and Buy
        // returns at once.
        card.clicked += delegate {
            if (this.PackChosen != null) {
                this.PackChosen(pack);
            }
            this.Buy(pack);
        };
        // The Card button itself goes into the grid, not the cloned container around it.
        return card;
    }

    /// <summary>
    /// Returns the text before the first space, so 12,000 COINS gives 12,000, +2,500 BONUS gives
    /// +2,500, and a line with no space comes back whole.
    /// </summary>
    private static string LeadingFigure(string line) {
        if (string.IsNullOrEmpty(line)) {
            return string.Empty;
        }

        int space = line.IndexOf(' ');
        return space >= 0 ? line.Substring(0, space) : line;
    }

    [Serializable]
    public class Pack {
        public string tier = "STARTER";
        public string amount = "10 JEWELS";
        public string price = "AED 20";
        [Tooltip("Empty hides the bonus pill.")]
        public string bonus = string.Empty;
        [Tooltip("Tier style: the card takes js-card--<style> (titan glows gold) and the pile takes the store's own pile class plus <style>.")]
        public string style = "starter";
        public bool popular;
    }
}
