using System;
using UnityEngine;

/// <summary>
/// The player's coin and jewel balances on this device: the last totals the server reported
/// (kept in PlayerPrefs under keys scoped by <see cref="NakamaConnection"/>, so a launch shows
/// them before <c>GET /me</c> lands), less what was spent here since. Spending is optimistic;
/// <see cref="WalletService"/> confirms it with the server and puts the server's totals back.
/// </summary>
public static class Wallet
{
    private const string CoinsPref = "wallet.coins";
    private const string DiamondsPref = "wallet.diamonds";

    private static int _coins;
    private static int _diamonds;
    private static bool _loaded;

    /// <summary>A balance moved: which currency and its new total.</summary>
    public static event Action<CurrencyType, int> Changed;

    public static int Coins => Get(CurrencyType.Coins);

    public static int Get(CurrencyType currency)
    {
        EnsureLoaded();
        return currency == CurrencyType.Coins ? _coins : _diamonds;
    }

    public static bool CanAfford(int coins) => CanAfford(CurrencyType.Coins, coins);

    public static bool CanAfford(CurrencyType currency, int price) => price <= 0 || Get(currency) >= price;

    public static bool TrySpend(int coins) => TrySpend(CurrencyType.Coins, coins);

    /// <summary>Takes the price off the balance if it covers it; a price of 0 or less costs nothing.</summary>
    public static bool TrySpend(CurrencyType currency, int price)
    {
        if (!CanAfford(currency, price)) return false;
        if (price <= 0) return true;
        Set(currency, Get(currency) - price);
        return true;
    }

    /// <summary>The server's totals replace whatever is held here.</summary>
    internal static void SetFromServer(long coins, long diamonds)
    {
        EnsureLoaded();
        Set(CurrencyType.Coins, Clamp(coins));
        Set(CurrencyType.Diamonds, Clamp(diamonds));
    }

    /// <summary>Forgets the cached balances (sign-out), so the next account starts from nothing.</summary>
    public static void ClearServerCache()
    {
        EnsureLoaded();
        PlayerPrefs.DeleteKey(Key(CoinsPref));
        PlayerPrefs.DeleteKey(Key(DiamondsPref));
        PlayerPrefs.Save();
        bool coins = _coins != 0, diamonds = _diamonds != 0;
        _coins = _diamonds = 0;
        if (coins) Changed?.Invoke(CurrencyType.Coins, 0);
        if (diamonds) Changed?.Invoke(CurrencyType.Diamonds, 0);
    }

    private static void Set(CurrencyType currency, int value)
    {
        value = Mathf.Max(0, value);
        bool coins = currency == CurrencyType.Coins;
        if ((coins ? _coins : _diamonds) == value) return;
        if (coins) _coins = value; else _diamonds = value;
        PlayerPrefs.SetInt(Key(coins ? CoinsPref : DiamondsPref), value);
        PlayerPrefs.Save();
        Changed?.Invoke(coins ? CurrencyType.Coins : CurrencyType.Diamonds, value);
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        _coins = Mathf.Max(0, PlayerPrefs.GetInt(Key(CoinsPref), 0));
        _diamonds = Mathf.Max(0, PlayerPrefs.GetInt(Key(DiamondsPref), 0));
    }

    private static int Clamp(long v) => (int)Math.Max(0L, Math.Min(int.MaxValue, v));

    private static string Key(string pref) =>
        NakamaConnection.Instance != null ? NakamaConnection.Instance.Scoped(pref) : pref;
}
