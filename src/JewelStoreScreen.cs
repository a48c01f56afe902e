/*
 * Gives the shared currency store screen what it needs for jewels: the class prefix for the pile
 * art, the currency key, the localized words and text keys, and a built-in list of packs. The base
 * store screen reads these members.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

// Jewel pack shop screen. Uses its own pile art class prefix (js-pile-art--) and shows a fixed set
// of default packs.
public class JewelStoreScreen : CurrencyStoreScreen
{
    protected override string PileArtClassPrefix => "js-pile-art--";
    protected override string CurrencyKey => "diamonds";
    /// <summary>
    /// This is an expression-bodied getter, so L10n is asked on every read and the word follows the
    /// current language.
    /// </summary>
    protected override string CurrencyWord => L10n.Get("currency.jewels");
    protected override string FooterKey => "jewel_store.footer";
    protected override string AmountKey => "jewel_store.card.amount";

    /// <summary>
    /// Each call builds a new array of six packs. SILVER and GOLD are marked popular, and only
    /// PLATINUM and TITAN carry bonus text.
    /// </summary>
    protected override Pack[] DefaultPacks() => new[]
    {
        new Pack { tier = "STARTER",  amount = "10 JEWELS",  price = "AED 20",  style = "starter" },
        new Pack { tier = "BRONZE",   amount = "25 JEWELS",  price = "AED 45",  style = "bronze" },
        new Pack { tier = "SILVER",   amount = "50 JEWELS",  price = "AED 85",  style = "silver",   popular = true },
        new Pack { tier = "GOLD",     amount = "100 JEWELS", price = "AED 150", style = "gold",     popular = true },
        new Pack { tier = "PLATINUM", amount = "250 JEWELS", price = "AED 300", style = "platinum", bonus = "+15 BONUS" },
        new Pack { tier = "TITAN",    amount = "500 JEWELS", price = "AED 500", style = "titan",    bonus = "+50 BONUS" },
    };
}
