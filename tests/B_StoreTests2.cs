// Jobs B4–B13: the legacy uGUI store, the coin/jewel pack stores and their service, the premium pass store and
// purchase restore, run from the Home scene on the in-process backend, signed in as a guest (BTest in B_Store.cs).
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UIElements;
using Xunit;

public class B_StoreTests2 : BTest2
{
    const string Pass = "jd_monthly_premium";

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
        int changed = 0;
        PremiumPassStore.Changed += () => changed++;
        OpenPass();
        Until(() => PremiumPassStore.IsReady);
        Assert.Equal("$1.99", PremiumPassStore.LocalizedPrice);
        Assert.True(changed > 0);
        Assert.True(Wait(PremiumPassStore.InitializeAsync(Pass)));
    }

    [Fact]
    public void B12_PremiumPassStore_BuysThePassAndRedeemsTheReceiptOnTheServer()
    {
        StartHome();
        var pass = OpenPass();
        Until(() => pass.Q<Button>("BuyPremium").enabledSelf && PremiumPassStore.IsReady);
        StoreStandIn.SucceedNextPurchase(Pass);
        Press("BuyPremium");
        Until(() => Text(pass, "Status") == "Premium unlocked!");
        Assert.True(Me.Months.Values.Single().Premium);
        Until(() => !Hidden(pass.Q("Owned")));
        Assert.True(Hidden(pass.Q("BuyPremium")));
        // Confirmed with the store: a further purchase is not held up by this one.
        Assert.Equal((false, "Purchase cancelled."), Wait(PremiumPassStore.BuyAsync()));
    }
}
