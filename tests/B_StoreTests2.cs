// Jobs B4–B13: the legacy uGUI store, the coin/jewel pack stores and their service, the premium pass store and
// purchase restore, run from the Home scene on the in-process backend, signed in as a guest (BTest in B_Store.cs).
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Purchasing;
using UnityEngine.UIElements;
using Xunit;
using Button = UnityEngine.UIElements.Button;
using Toggle = UnityEngine.UI.Toggle;

/// <summary>
/// Each test builds the store it checks. Some use uGUI and some use UI Toolkit screens from the
/// Home scene, and the backend's State and Settings are read to confirm results.
/// </summary>
public class B_StoreTests2 : BTest2
{
    /// <summary>
    /// The product id that StoreStandIn is primed with and that PremiumPassStore buys.
    /// </summary>
    const string Pass = "jd_monthly_premium";

    // The pack catalogue and its grants flag are cached for the process; a test with grants on must not leave them.
    public override void Dispose()
    {
        // The B10 tests also call Invalidate before loading, so each one sees the grants setting
        // of its own backend.
        CurrencyPackService.Invalidate();
        base.Dispose();
    }

    /// <summary>
    /// A wrong path throws here, which fails the test.
    /// </summary>
    static string Tmp(Transform t, string path) => t.Find(path).GetComponent<TMP_Text>().text;

    [Fact]
    public void B4_StoreScreen_SwitchesTabsAndBindsCatalogueToCards()
    {
        // The store is built alone, without StartHome. One step lets it bind the catalogue before
        // any card is read.
        var store = Object.Instantiate(HomeScene.LegacyStorePrefab());
        EngineLoop.Step();
        var t = store.transform;
        // The visible tab has alpha 1 and takes raycasts. Hidden tabs have alpha 0 and are not
        // interactable.
        CanvasGroup Panel(string tab) => t.Find(tab + "Panel").GetComponent<CanvasGroup>();
        Assert.Equal(0, store.ActiveTab);
        Assert.Equal((1f, true), (Panel("Gear").alpha, Panel("Gear").blocksRaycasts));
        Assert.Equal((0f, false), (Panel("Hats").alpha, Panel("Hats").interactable));
        // Card 0 shows name, price and charges owned.
        Assert.Equal(("GlueGloves", "150", "x10"), (Tmp(t, "GearPanel/GearCard0/Name"), Tmp(t, "GearPanel/GearCard0/Price"), Tmp(t, "GearPanel/GearCard0/Owned")));
        Assert.Equal("StaminaJuice", Tmp(t, "GearPanel/GearCard3/Name"));
        Assert.False(t.Find("GearPanel/GearCard0/ComingSoon").gameObject.activeSelf);
        // The catalogue's placeholder, the shells past its end and a tab with no catalogue: coming soon, not pressable.
        foreach (var card in new[] { "GearPanel/GearCard4", "GearPanel/GearCard7", "HatsPanel/HatsCard0" })
        {
            Assert.True(t.Find(card + "/ComingSoon").gameObject.activeSelf);
            Assert.False(t.Find(card).GetComponent<UnityEngine.UI.Button>().interactable);
            Assert.Equal("", Tmp(t, card + "/Owned"));
        }

        // Turning on the Skins toggle makes tab 3 active and turns the Gear toggle off.
        t.Find("Tabs/TabSkins").GetComponent<Toggle>().isOn = true;
        Assert.Equal(3, store.ActiveTab);
        Assert.Equal((0f, 1f), (Panel("Gear").alpha, Panel("Skins").alpha));
        Assert.False(t.Find("Tabs/TabGear").GetComponent<Toggle>().isOn);
        // Reopened, the store comes back on the tab last picked.
        store.gameObject.SetActive(false);
        store.gameObject.SetActive(true);
        Assert.Equal(3, store.ActiveTab);
    }

    [Fact]
    public void B5_StoreScreen_BuysOneChargeForCoinsAndRaisesPurchaseEvents()
    {
        // 200 starting coins. GlueGloves costs 150, which leaves 50.
        StartHomeSettled(c => c.StartingCoins = 200);
        var store = Object.Instantiate(HomeScene.LegacyStorePrefab());
        EngineLoop.Step();
        var t = store.transform;
        UnityEngine.UI.Button Card(int i) => t.Find("GearPanel/GearCard" + i).GetComponent<UnityEngine.UI.Button>();
        System.Collections.Generic.List<string> bought = new(), refused = new();
        // The events are static, so the handlers are removed in finally. Otherwise they would keep
        // collecting in later tests.
        System.Action<StoreCatalog.Entry> ok = e => bought.Add(e.itemId), no = e => refused.Add(e.itemId);
        StoreScreen.OnPurchased += ok;
        StoreScreen.OnPurchaseFailed += no;
        try
        {
            // Read first so the test checks a gain of exactly one charge.
            int charges = GearCharges.Get(PowerUp.Sticky);
            Card(0).onClick.Invoke();
            Assert.Equal(new[] { "GlueGloves" }, bought);
            Assert.Equal(charges + 1, GearCharges.Get(PowerUp.Sticky));
            Assert.Equal("x" + (charges + 1), Tmp(t, "GearPanel/GearCard0/Owned"));
            // The local wallet drops at once, while the server's balance catches up later, hence
            // the Until.
            Assert.Equal(50, Wallet.Coins);
            Until(() => Me.Coins == 50);

            // A placeholder does nothing; a price over the balance is refused and raises the failure.
            Card(4).onClick.Invoke();
            Card(0).onClick.Invoke();
            Assert.Equal("GlueGloves", Assert.Single(bought));
            Assert.Equal("GlueGloves", Assert.Single(refused));
            Assert.Equal((50, charges + 1), (Wallet.Coins, GearCharges.Get(PowerUp.Sticky)));
            // Gives any server update time to land, then checks the refused buy took nothing.
            EngineLoop.Run(0.2f);
            Assert.Equal(50, Me.Coins);
        }
        finally
        {
            StoreScreen.OnPurchased -= ok;
            StoreScreen.OnPurchaseFailed -= no;
        }
    }

    static string[] Labels(VisualElement store, string name) => store.Query<Label>(name).ToList().Select(l => l.text).ToArray();

    [Fact]
    public void B6_CurrencyStoreScreen_ShowsPacksBalancesAndDevGrants()
    {
        StartHomeSettled(c => c.GrantsEnabled = true);
        Open("NavJewelStore", "JewelStore");
        var store = Screen("JewelStore");
        // With grants on, every price reads FREE (DEV).
        Until(() => Text(store, "Price") == "FREE (DEV)");
        Assert.Equal("Dev server: packs are granted free.", Text(store, "Footer"));
        Assert.Equal(("20", "500"), (Text(store, "JewelBalance"), Text(store, "CoinBalance")));
        Assert.Equal(new[] { "STARTER", "BRONZE", "SILVER", "GOLD", "PLATINUM", "TITAN" }, Labels(store, "Tier"));
        // Only the third and fourth cards carry a ribbon.
        Assert.Equal(new[] { false, false, true, true, false, false }, store.Query<Label>("Ribbon").ToList().Select(r => !Hidden(r)));
        Assert.Equal(new[] { "+15 BONUS", "+50 BONUS" }, store.Query<Label>("Bonus").ToList().Where(b => !Hidden(b)).Select(b => b.text));
        Assert.True(store.Q<Button>("Card").ClassListContains("js-card--starter"));

        // The server balance is changed directly. RefreshAsync pulls it into the open store,
        // formatted "1,234".
        Me.Coins = 1234;
        Wait(WalletService.RefreshAsync());
        Assert.Equal("1,234", Text(store, "CoinBalance"));
    }

    [Fact]
    public void B8_CoinStoreScreen_LaddersCoinPacksAndBuysCoinsProductIds()
    {
        StartHome(configure: c => c.GrantsEnabled = true);
        Open("NavCoinStore", "CoinStore");
        var store = Screen("CoinStore");
        Assert.Equal(new[] { "1,000 COINS", "2,500 COINS", "5,500 COINS", "12,000 COINS", "25,000 COINS", "50,000 COINS" }, Labels(store, "Amount"));
        Assert.True(store.Query("PileArt").AtIndex(5).ClassListContains("cs-pile-art--titan"));
        Until(() => Text(store, "Price") == "FREE (DEV)");
        long coins = Me.Coins;
        // The sixth card is the titan pack.
        Press(store.Query<Button>("Card").AtIndex(5));
        // coins_titan on the server: 50,000 and its 7,500 bonus.
        Until(() => Text(store, "Footer") == "Added 57,500 coins.");
        Assert.Equal(coins + 57500, Me.Coins);
    }

    [Fact]
    public void B9_JewelStoreScreen_LaddersJewelPacksAndBuysDiamondsProductIds()
    {
        StartHomeSettled(c => c.GrantsEnabled = true);
        Open("NavJewelStore", "JewelStore");
        var store = Screen("JewelStore");
        Assert.Equal(new[] { "10 JEWELS", "25 JEWELS", "50 JEWELS", "100 JEWELS", "250 JEWELS", "500 JEWELS" }, Labels(store, "Amount"));
        Assert.True(store.Query("PileArt").AtIndex(4).ClassListContains("js-pile-art--platinum"));
        Until(() => Text(store, "Price") == "FREE (DEV)");
        long jewels = Me.Diamonds;
        // The fifth card is the 250-jewel pack. The footer's 265 is its 250 plus the visible +15
        // bonus.
        Press(store.Query<Button>("Card").AtIndex(4));
        Until(() => Text(store, "Footer") == "Added 265 jewels.");
        Assert.Equal(jewels + 265, Me.Diamonds);
        Assert.Equal((jewels + 265).ToString("N0"), Text(store, "JewelBalance"));
    }

    [Fact]
    public void B10_CurrencyPackService_LoadsPacksBuysAndDevGrants()
    {
        StartHomeSettled(c => c.GrantsEnabled = true);
        // Dropping the cache makes this load count in loaded.
        CurrencyPackService.Invalidate();
        int loaded = 0;
        CurrencyPackService.Loaded += () => loaded++;
        Wait(CurrencyPackService.EnsureLoadedAsync());
        // 12 packs, six coin and six jewel, matching the two store ladders. Loaded fires exactly
        // once.
        Assert.Equal((12, 1, true), (CurrencyPackService.Packs.Count(), loaded, CurrencyPackService.GrantsEnabled));
        var gold = CurrencyPackService.Find("coins_gold");
        Assert.Equal(("coins", 12000, "AED 150"), (gold.Currency, gold.Amount, gold.PriceLabel));
        // Already loaded, so a second call completes at once.
        Assert.True(CurrencyPackService.EnsureLoadedAsync().IsCompleted);

        long jewels = Me.Diamonds, coins = Me.Coins;
        // Both the server balance and the local wallet rise by the pack's 50.
        var bought = Wait(CurrencyPackService.PurchaseAsync("diamonds_silver"));
        Assert.Equal((true, 50), (bought.Ok, bought.Data.Amount));
        Assert.Equal(jewels + 50, Me.Diamonds);
        Assert.Equal((int)jewels + 50, Wallet.Get(CurrencyType.Diamonds));
        // Grants add an arbitrary amount of one currency to server and wallet alike.
        var granted = Wait(CurrencyPackService.GrantAsync("coins", 777));
        Assert.True(granted.Ok);
        Assert.Equal((coins + 777, (int)coins + 777), (Me.Coins, Wallet.Coins));
    }

    [Fact]
    public void B10_CurrencyPacks_RefusedBeforeSignInWhenGrantsOffAndForUnknownPacks()
    {
        StartHome(signIn: false);
        CurrencyPackService.Invalidate();
        // Signed out, loading finishes without anything loaded.
        Wait(CurrencyPackService.EnsureLoadedAsync());
        Assert.False(CurrencyPackService.IsLoaded);
        Assert.Equal("Sign in first.", Wait(CurrencyPackService.PurchaseAsync("coins_gold")).Message);
        SignInAsGuest();

        // Grants off: the store shows prices and its own footer, and refuses every pack without asking the server.
        Open("NavCoinStore", "CoinStore");
        var store = Screen("CoinStore");
        Until(() => CurrencyPackService.IsLoaded);
        Assert.False(CurrencyPackService.GrantsEnabled);
        Assert.Equal("AED 20", Text(store, "Price"));
        Assert.Equal("Coins buy gear charges and match entry.", Text(store, "Footer"));
        // With grants off, pressing a card shows the refusal, then the footer returns to its
        // default within 6 seconds.
        Press(store.Query<Button>("Card").AtIndex(3));
        Until(() => Text(store, "Footer") == "Packs cannot be bought here yet.");
        Until(() => Text(store, "Footer") == "Coins buy gear charges and match entry.", 6f);

        // Each refusal comes back with its own wording, no grant is made and the balance stays at
        // 500.
        var refused = Wait(CurrencyPackService.PurchaseAsync("coins_gold"));
        Assert.Equal(("payments_unavailable", "Payments are not available yet."), (refused.Code, refused.Message));
        Assert.Equal("That pack is not on sale.", Wait(CurrencyPackService.PurchaseAsync("coins_mega")).Message);
        Assert.False(Wait(CurrencyPackService.GrantAsync("coins", 100)).Ok);
        Assert.Equal(500, Me.Coins);
    }

    /// <summary>
    /// Reaches the pass through Challenges and waits until the router has finished switching, so
    /// Screen returns the settled SeasonPass.
    /// </summary>
    VisualElement OpenPass()
    {
        Open("NavChallenges", "Challenges");
        Until(() => !Hidden(Screen("Challenges").Q("PremiumButton")));
        Press("PremiumButton");
        Until(() => Router.Current.ScreenName == "SeasonPass" && !Router.IsSwitching);
        return Screen("SeasonPass");
    }

    [Fact]
    public void B11_PremiumPassStore_ConnectsAndFetchesThePassWithItsPrice()
    {
        StartHome();
        // The price is set before the pass screen starts the store, so the store picks it up.
        StoreStandIn.SetPrice(Pass, "$4.99");
        OpenPass();
        Until(() => PremiumPassStore.IsReady);
        Assert.Equal("$4.99", PremiumPassStore.LocalizedPrice);
        // Once ready, initializing again still returns true.
        Assert.True(Wait(PremiumPassStore.InitializeAsync(Pass)));
    }

    [Fact]
    public void B12_PremiumPassStore_BuysThePassAndRedeemsTheReceiptOnTheServer()
    {
        StartHome();
        var pass = OpenPass();
        Until(() => pass.Q<Button>("BuyPremium").enabledSelf && PremiumPassStore.IsReady);
        // Only the next purchase of Pass succeeds.
        StoreStandIn.SucceedNextPurchase(Pass);
        Press("BuyPremium");
        Until(() => Text(pass, "Status") == "Premium unlocked!");
        // Redeeming the receipt marks Me's single month as premium.
        Assert.True(Me.Months.Values.Single().Premium);
        Until(() => !Hidden(pass.Q("Owned")));
        Assert.True(Hidden(pass.Q("BuyPremium")));
        // Confirmed with the store: a further purchase is not held up by this one.
        Assert.Equal((false, "Purchase cancelled."), Wait(PremiumPassStore.BuyAsync()));
    }

    [Fact]
    public void B12_PremiumPassStore_KeepsARefusedReceiptPendingAndRedeemsItOnReturn()
    {
        StartHome();
        var pass = OpenPass();
        Until(() => pass.Q<Button>("BuyPremium").enabledSelf && PremiumPassStore.IsReady);
        // The server does not know the session for a moment: the paid order is refused and stays unconfirmed.
        var state = Backend.Server.State;
        string token;
        // Removing Me's token under state.Sync, the lock the backend state is shared under, makes
        // the server refuse the session. The token is kept so it can be restored.
        lock (state.Sync) { token = state.Tokens.First(t => t.Value == Me.Id).Key; state.Tokens.Remove(token); }
        StoreStandIn.SucceedNextPurchase(Pass);
        Press("BuyPremium");
        // The status joins the paid message with the server's refusal in parentheses.
        Until(() => Text(pass, "Status") == "Paid. Premium will unlock shortly (Premium could not be unlocked.).");
        Until(() => pass.Q<Button>("BuyPremium").enabledSelf);
        Press("BuyPremium");
        // While the first receipt is unconfirmed, a new purchase is refused.
        Until(() => Text(pass, "Status") == "An earlier purchase is still pending.");
        // Restoring the token lets the pending receipt be redeemed.
        lock (state.Sync) state.Tokens[token] = Me.Id;
        Assert.False(Me.Months.Values.Any(m => m.Premium));

        // Back on the pass screen, the pending receipt is redeemed and then confirmed.
        Open("NavShop", "Shop");
        pass = OpenPass();
        Until(() => !Hidden(pass.Q("Owned")));
        Assert.True(Me.Months.Values.Single().Premium);
        Assert.Equal((false, "Purchase cancelled."), Wait(PremiumPassStore.BuyAsync()));
    }

    [Fact]
    public void B13_PurchaseRestoreService_RestoresFromSettingsAndReportsTheOutcome()
    {
        StartHome();
        Open("NavSetting", "Setting");
        Press("RestorePurchases");
        Assert.False(Screen("Setting").Q("RestorePurchases").enabledSelf);   // one restore at a time
        // Waits for the message popup that reports a successful restore.
        Until(() => Home.Popups.Current?.PopupName == "Message" && Text(Home.Popups.Current.Root, "Body") == "Purchases restored.");
        Assert.True(Screen("Setting").Q("RestorePurchases").enabledSelf);
        Assert.Equal("RESTORE PURCHASES", Text(Home.Popups.Current.Root, "Title"));
    }
}
