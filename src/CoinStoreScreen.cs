/// <summary>
/// Supplies the coin version of the currency store. It sets the class prefix for pile art, the
/// wallet key used in purchase product ids, the localised currency word and the text keys. It also
/// gives the six default packs used when no packs are set.
/// </summary>
public class CoinStoreScreen : CurrencyStoreScreen {
    protected override string PileArtClassPrefix { get { return "cs-pile-art--"; } }
    protected override string CurrencyKey { get { return "coins"; } }
    protected override string CurrencyWord { get { return L10n.Get("currency.coins"); } }
    protected override string FooterKey { get { return "coin_store.footer"; } }
    protected override string AmountKey { get { return "coin_store.card.amount"; } }

    /// <summary>
    /// Tier styles here form product ids such as coins_gold, and an amount like 12,000 COINS
    /// appears on its card as 12,000.
    /// </summary>
    protected override CurrencyStoreScreen.Pack[] DefaultPacks() {
        return new CurrencyStoreScreen.Pack[]
        {
            new CurrencyStoreScreen.Pack { tier = "STARTER", amount = "1,000 COINS",  price = "AED 20",  style = "starter" },
            new CurrencyStoreScreen.Pack { tier = "BRONZE",  amount = "2,500 COINS",  price = "AED 45",  style = "bronze" },
            new CurrencyStoreScreen.Pack { tier = "SILVER",  amount = "5,500 COINS",  price = "AED 85",  style = "silver",  popular = true },
            new CurrencyStoreScreen.Pack { tier = "GOLD",    amount = "12,000 COINS", price = "AED 150", style = "gold",    popular = true },
            new CurrencyStoreScreen.Pack { tier = "PLATINUM", amount = "25,000 COINS", price = "AED 300", style = "platinum", bonus = "+2,500 BONUS" },
            new CurrencyStoreScreen.Pack { tier = "TITAN",   amount = "50,000 COINS", price = "AED 500", style = "titan",   bonus = "+7,500 BONUS" }
        };
    }
}
