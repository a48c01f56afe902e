using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Keeps <see cref="Wallet"/> in step with the server. Every response that carries a wallet
/// goes through <see cref="Apply"/>; <see cref="RefreshAsync"/> asks <c>GET /me</c>; a purchase
/// spent locally is confirmed with <c>POST /shop/items/{sku}/purchase</c>, whose
/// <see cref="PurchaseResponse"/> carries the charged totals (a refusal puts the server's totals
/// back).
/// </summary>
public static class WalletService
{
    /// <summary>The server's balances have just been applied.</summary>
    public static event Action Refreshed;

    public static void Apply(WalletDto wallet)
    {
        if (wallet == null) return;
        Wallet.SetFromServer(wallet.Coins, wallet.Diamonds);
        Refreshed?.Invoke();
    }

    /// <summary>Fetches the balances; false when signed out, offline or the call failed.</summary>
    public static async Task<bool> RefreshAsync()
    {
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return false;
        try
        {
            MeResponse me = await LaravelApi.GetAsync<MeResponse>("/me");
            if (me?.Wallet == null) return false;
            Apply(me.Wallet);
            return true;
        }
        catch (LaravelApiException e)
        {
            Debug.LogWarning($"WalletService: refresh failed ({e.StatusCode} {e.Code}).");
            return false;
        }
    }

    /// <summary>
    /// Tells the server about a purchase already taken off the local balance. The server charges
    /// its own price; its totals replace the local ones either way.
    /// </summary>
    public static async Task<bool> ConfirmPurchase(string sku, CurrencyType currency)
    {
        if (string.IsNullOrEmpty(sku) || !LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return false;

        string key = "item:" + sku + ":" + Guid.NewGuid().ToString("N");
        try
        {
            PurchaseResponse response = await LaravelApi.PostAsync<object, PurchaseResponse>(
                "/shop/items/" + Uri.EscapeDataString(sku) + "/purchase",
                new { currency = currency == CurrencyType.Coins ? "coins" : "diamonds", idempotency_key = key });
            if (response?.Wallet != null) Apply(response.Wallet);
            return true;
        }
        catch (LaravelApiException e)
        {
            Debug.LogWarning($"WalletService: purchase of '{sku}' refused ({e.StatusCode} {e.Code}); restoring the server balance.");
            await RefreshAsync();
            return false;
        }
    }
}
