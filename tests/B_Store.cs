// Jobs B1–B14: the gear shop, the legacy store, the coin/jewel pack stores, the premium pass and purchase restore,
// run from the Home scene on the in-process backend, signed in as a guest from the sign-in screen.
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

public abstract class BTest : HomeTest
{
    /// <summary>Clicks a shown element by name once presses count, and waits for the screen change to land.</summary>
    protected static void Open(string nav, string screen)
    {
        Until(() => Router.CanClick);
        Assert.True(UIText.Click(nav), nav);
        Until(() => Router.Current?.ScreenName == screen && !Router.IsSwitching);
    }

    protected static void Click(string name) => Until(() => UIText.Click(name));
}

public class B_StoreTests : BTest
{
    [Fact]
    public void B1_ShopService_FetchesCatalogueAndLooksUpPricesBySku()
    {
        // Asked for before sign-in, the catalogue is still fetched once the player is signed in.
        StartHome(signIn: false);
        Wait(ShopService.EnsureLoadedAsync());
        Assert.False(ShopService.IsLoaded);
        SignInAsGuest();
        int loaded = 0;
        ShopService.Loaded += () => loaded++;
        Wait(ShopService.EnsureLoadedAsync());
        Assert.True(ShopService.IsLoaded);
        Assert.Equal(1, loaded);
        Assert.Equal(150, ShopService.CoinPrice("GlueGloves"));
        Assert.Null(ShopService.CoinPrice("InvisibleCloak"));
        Assert.Equal(6, ShopService.DiamondPrice("InvisibleCloak"));
        Assert.Null(ShopService.Find("Nope"));
        Assert.Equal(5, ShopService.Items.Count());
        Assert.True(ShopService.EnsureLoadedAsync().IsCompleted);
        ShopService.Invalidate();
        Assert.Null(ShopService.Find("Dash"));
    }

    [Fact]
    public void B2_ShopScreen_ShowsGearGridWithServerPricesAndTabs()
    {
        StartHome();
        Open("NavShop", "Shop");
        var grid = Screen("Shop").Q("Grid");
        Until(() => grid.Q<Label>("Amount")?.text == "150");
        var cards = grid.Query<Button>("Card").ToList();
        Assert.Equal(8, cards.Count);
        Assert.Equal(new[] { "150", "200", "6", "100", "80" }, cards.Take(5).Select(c => c.Q<Label>("Amount").text));
        Assert.True(cards[2].Q("Currency").ClassListContains("st-card__currency--gem"));
        Assert.True(cards[0].Q("Currency").ClassListContains("st-card__currency--coin"));
        Assert.All(cards.Skip(5), c => Assert.True(c.ClassListContains("st-card--soon")));

        // The server's balance drops: the cards it no longer covers are marked short.
        Me.Coins = 90;
        Wait(WalletService.RefreshAsync());
        cards = grid.Query<Button>("Card").ToList();
        Assert.Equal(new[] { true, true, false, true, false }, cards.Take(5).Select(c => c.ClassListContains("st-card--short")));

        // Another tab: only placeholders, and the highlight moves.
        Click("TabHats");
        Assert.True(Screen("Shop").Q("TabHats").ClassListContains("is-selected"));
        Assert.False(Screen("Shop").Q("TabGear").ClassListContains("is-selected"));
        Assert.All(grid.Query<Button>("Card").ToList(), c => Assert.True(c.ClassListContains("st-card--soon")));
    }

    [Fact]
    public void B3_ShopScreen_BuysOneGearChargeForCoinsAndRefusesWhenShort()
    {
        StartHome();
        // The landing's late wallet refresh comes with the daily popup; the balance this test sets must follow it.
        Until(() => HomeUI.Instance.Popups.Current?.PopupName == "DailyRewards");
        Open("NavShop", "Shop");
        var grid = Screen("Shop").Q("Grid");
        Until(() => grid.Q<Label>("Amount")?.text == "150");
        long coins = Me.Coins;
        int charges = GearCharges.Get(PowerUp.Sticky);

        int totals = 0;
        WalletService.Refreshed += () => totals++;
        UIText.Click(grid.Query<Button>("Card").First());
        Until(() => Me.Coins == coins - 150 && totals > 0);    // the server's totals for it are back
        Assert.Equal(charges + 1, GearCharges.Get(PowerUp.Sticky));
        Assert.Equal((int)coins - 150, Wallet.Coins);
        Assert.Equal($"Bought 1 Glue Gloves. You have {charges + 1}.", Text(Screen("Shop"), "Status"));

        // Not enough coins: refused here, nothing sent, nothing granted.
        Me.Coins = 50;
        Wait(WalletService.RefreshAsync());
        UIText.Click(grid.Query<Button>("Card").First());
        EngineLoop.Run(0.3f);
        Assert.Equal(50, Me.Coins);
        Assert.Equal(charges + 1, GearCharges.Get(PowerUp.Sticky));
        Assert.Equal("Not enough coins for Glue Gloves.", Text(Screen("Shop"), "Status"));
    }

    [Fact]
    public void B7_CurrencyStoreScreen_BuysPackThroughWebsiteAndGoesBack()
    {
        StartHome(configure: c => c.GrantsEnabled = true);
        Open("NavCoinStore", "CoinStore");
        var store = Screen("CoinStore");
        Until(() => store.Q<Label>("Price")?.text == "FREE (DEV)");
        long coins = Me.Coins;
        UIText.Click(store.Query<Button>("Card").AtIndex(3)); // gold: 12,000 coins
        Until(() => Text(store, "Footer") == "Added 12,000 coins.");
        Assert.Equal(coins + 12000, Me.Coins);
        Assert.Equal((coins + 12000).ToString("N0"), Text(store, "CoinBalance"));
        Click("Back");
        Until(() => Router.Current.ScreenName != "CoinStore" && !Router.IsSwitching);
    }

    [Fact]
    public void B14_SeasonPassScreen_ShowsPassAndPurchaseIsRefusedUnpaid()
    {
        StartHome();
        Open("NavChallenges", "Challenges");
        Until(() => !Hidden(Screen("Challenges").Q("PremiumButton")));
        Click("PremiumButton");
        Until(() => Router.Current.ScreenName == "SeasonPass" && !Router.IsSwitching);
        var pass = Screen("SeasonPass");
        Until(() => Text(pass, "BuyPrice") == "AED 20" && pass.Q<Button>("BuyPremium").enabledSelf);
        Assert.False(Hidden(pass.Q("EndsPill")));
        Click("BuyPremium");
        Until(() => Text(pass, "Status") == "Purchase cancelled.");
        Assert.False(Backend.Server.State.Accounts[LaravelSession.UserId].Months.Values.Any(m => m.Premium));
        Assert.True(Hidden(pass.Q("Owned")));
    }
}
