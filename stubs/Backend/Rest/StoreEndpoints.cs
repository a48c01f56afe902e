// Stand-in for the Laravel store routes: the gear shop catalogue and purchase (charged from the
// wallet), currency packs (credited only while the grants flag is on; there is no payment path)
// and the dev wallet grant.
namespace Backend;

public static class StoreEndpoints
{
    public static readonly (string sku, string name, long diamonds, long? coins)[] Items =
    {
        ("GlueGloves", "Glue Gloves", 3, 150), ("DoubleJumpShoes", "Double Jump Shoes", 4, 200),
        ("InvisibleCloak", "Invisible Cloak", 6, null), ("Dash", "Dash", 2, 100), ("StaminaJuice", "Stamina Juice", 2, 80),
    };

    public static readonly (string sku, string name, string currency, int amount, string price)[] Packs =
    {
        ("coins_starter", "Starter", "coins", 1000, "AED 20"), ("coins_bronze", "Bronze", "coins", 2500, "AED 45"),
        ("coins_silver", "Silver", "coins", 5500, "AED 85"), ("coins_gold", "Gold", "coins", 12000, "AED 150"),
        ("coins_platinum", "Platinum", "coins", 27500, "AED 300"), ("coins_titan", "Titan", "coins", 57500, "AED 500"),
        ("diamonds_starter", "Starter", "diamonds", 10, "AED 20"), ("diamonds_bronze", "Bronze", "diamonds", 25, "AED 45"),
        ("diamonds_silver", "Silver", "diamonds", 50, "AED 85"), ("diamonds_gold", "Gold", "diamonds", 100, "AED 150"),
        ("diamonds_platinum", "Platinum", "diamonds", 265, "AED 300"), ("diamonds_titan", "Titan", "diamonds", 550, "AED 500"),
    };

    public static void Map(IEndpointRouteBuilder r, BackendState s)
    {
        r.Map(s, "GET", "/shop/items", c =>
        {
            _ = c.Me;
            return new { items = Items.Select(i => new { sku = i.sku, name = i.name, price_diamonds = i.diamonds, price_coins = i.coins, consumable = true }) };
        });

        // Body {currency: "coins"|"diamonds" (default: coins when the item has a coin price), idempotency_key?}.
        r.Map(s, "POST", "/shop/items/{sku}/purchase", c =>
        {
            Account me = c.Me;
            string sku = c.Route("sku");
            var item = Items.FirstOrDefault(i => i.sku == sku);
            if (item.sku == null) throw ApiError.NotFound("unknown_item", "That item is not in the shop.");
            string key = c.Str("idempotency_key");
            if (key != null && me.Replies.TryGetValue("shop:" + key, out object replay)) return replay;

            string currency = (c.Str("currency") ?? (item.coins.HasValue ? "coins" : "diamonds")).ToLowerInvariant();
            bool coins = currency == "coins";
            if (!coins && currency != "diamonds" && currency != "gems")
                throw ApiError.Invalid("currency", "The currency must be coins or diamonds.");
            if (coins && !item.coins.HasValue)
                throw ApiError.Invalid("currency", "This item cannot be bought with coins.", "currency_not_accepted");
            long price = coins ? item.coins.Value : item.diamonds;
            if ((coins ? me.Coins : me.Diamonds) < price)
                throw new ApiError(422, "insufficient_funds", $"Not enough {(coins ? "coins" : "jewels")} for {item.name}.",
                    extra: new { wallet = Views.Wallet(me) });
            if (coins) me.Coins -= price; else me.Diamonds -= price;
            object reply = new { sku, wallet = Views.Wallet(me) };
            if (key != null) me.Replies["shop:" + key] = reply;
            return reply;
        });

        r.Map(s, "GET", "/store/packs", c =>
        {
            _ = c.Me;
            return new
            {
                grants_enabled = s.Settings.GrantsEnabled,
                packs = Packs.Select(p => new { sku = p.sku, name = p.name, currency = p.currency, amount = p.amount, price_label = p.price }),
            };
        });

        r.Map(s, "POST", "/store/packs/{sku}/purchase", c =>
        {
            Account me = c.Me;
            var pack = Packs.FirstOrDefault(p => p.sku == c.Route("sku"));
            if (pack.sku == null) throw ApiError.NotFound("unknown_pack", "That pack does not exist.");
            if (!s.Settings.GrantsEnabled) throw new ApiError(403, "payments_unavailable", "Packs cannot be bought here yet.");
            string key = c.Required("idempotency_key", "idempotency key");
            if (me.Replies.TryGetValue("pack:" + key, out object replay)) return replay;
            object reply = Grant(me, pack.sku, pack.currency, pack.amount);
            me.Replies["pack:" + key] = reply;
            return reply;
        });

        r.Map(s, "POST", "/dev/wallet/grant", c =>
        {
            c.Dev();
            Account me = c.Me;
            if (!s.Settings.GrantsEnabled) throw new ApiError(403, "payments_unavailable", "Grants are turned off.");
            string currency = c.Required("currency").ToLowerInvariant();
            if (currency == "gems") currency = "diamonds";
            if (currency != "coins" && currency != "diamonds") throw ApiError.Invalid("currency", "The currency must be coins or diamonds.");
            int amount = c.Int("amount") ?? 0;
            if (amount < 1 || amount > 1_000_000) throw ApiError.Invalid("amount", "The amount must be between 1 and 1000000.");
            return Grant(me, null, currency, amount);
        });
    }

    static object Grant(Account me, string sku, string currency, int amount)
    {
        if (currency == "coins") me.Coins += amount; else me.Diamonds += amount;
        return new { sku, currency, amount, wallet = Views.Wallet(me) };
    }
}
