using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The shop catalogue: every product and the coin/diamond prices <c>GET /shop/items</c>
/// currently lists.
///
/// The backend is what the player is actually charged, so this is the place to read a
/// price from rather than a copy baked into the client. It is no gate on purchases: the
/// backend charges its own price.
///
/// Shape mirrors <see cref="ProgressionConfig"/>: start once on demand, raise
/// <see cref="Loaded"/>, leave callers on their own fallback until it lands. The map is kept
/// by <c>sku</c>, the backend's key for a shop item.
/// </summary>
public static class ShopService
{
    static Dictionary<string, ShopItemDto> _items;
    static Task _inFlight;

    /// <summary>
    /// Fired once the catalogue has landed, so a surface that opened first can repaint with
    /// the real price instead of the cached copy or nothing.
    /// </summary>
    public static event Action Loaded;

    /// <summary>True once the catalogue has landed this session.</summary>
    public static bool IsLoaded => _items != null;

    /// <summary>Every item the backend listed, for the store panel's own widgets.</summary>
    public static IEnumerable<ShopItemDto> Items => _items?.Values ?? Enumerable.Empty<ShopItemDto>();

    /// <summary>
    /// One item by its SKU, or null if the catalogue has not landed or does not know it.
    /// </summary>
    public static ShopItemDto Find(string sku)
    {
        if (_items == null || string.IsNullOrEmpty(sku))
        {
            return null;
        }

        return _items.TryGetValue(sku, out var item) ? item : null;
    }

    /// <summary>
    /// The coin price for <paramref name="sku"/>, or null while the catalogue is still in
    /// flight or does not know the sku. Callers keep their own fallback for that case.
    /// </summary>
    public static long? CoinPrice(string sku) => Find(sku)?.PriceCoins;

    /// <summary>The diamond price, 0 while unknown.</summary>
    public static long DiamondPrice(string sku) => Find(sku)?.PriceDiamonds ?? 0;

    /// <summary>
    /// Starts the fetch if nothing has and nothing is in flight, and completes once the
    /// catalogue is available. Safe to call from every surface that could be the one a
    /// launch opens first — only the first caller pays for the round trip.
    /// </summary>
    public static Task EnsureLoadedAsync()
    {
        if (_items != null)
        {
            return Task.CompletedTask;
        }

        // _inFlight is cleared or replaced once a fetch ends, so a fetch that left the catalogue
        // empty is tried again on the next call.
        if (_inFlight == null || _inFlight.IsCompleted)
        {
            _inFlight = FetchAsync();
        }

        return _inFlight;
    }

    /// <summary>
    /// Forgets a fetched catalogue so the next <see cref="EnsureLoadedAsync"/> asks
    /// <c>GET /shop/items</c> again. Prices move when an operator edits them, so a surface
    /// re-shown after a purchase should not lean on a copy from before it.
    /// </summary>
    public static void Invalidate()
    {
        // _inFlight is left alone: a fetch already running will still fill the catalogue with what
        // it returns.
        _items = null;
    }

    /// <summary>One play session fetches once; a re-entered Play Mode re-fetches under its own login.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlayMode()
    {
        _items = null;
        _inFlight = null;
        Loaded = null;
    }

    static async Task FetchAsync()
    {
        try
        {
            if (!LaravelApi.IsConfigured)
            {
                Debug.LogWarning($"{nameof(ShopService)}: {nameof(LaravelApi)}.Configure has not been called, so the shop catalogue cannot be fetched and prices stay unknown.");
                return;
            }

            if (!LaravelSession.IsLoggedIn)
            {
                // Guest or offline: nothing to fetch, which is how ProgressionConfig behaves.
                return;
            }

            var response = await LaravelApi.GetAsync<ShopItemsResponse>("/shop/items");

            var items = new Dictionary<string, ShopItemDto>();
            // Items with no sku are dropped, and a repeated sku keeps the last item listed.
            foreach (var item in response?.Items ?? new List<ShopItemDto>())
            {
                if (item != null && !string.IsNullOrEmpty(item.Sku))
                {
                    items[item.Sku] = item;
                }
            }

            if (items.Count == 0)
            {
                // An empty answer is not a loaded state; the next open asks again.
                Debug.LogWarning($"{nameof(ShopService)}: /shop/items returned no items; the store will ask again next time it opens.");
                return;
            }

            // Stored only when at least one item made it through, so IsLoaded never stands for an
            // empty catalogue.
            _items = items;
            Loaded?.Invoke();
        }
        catch (Exception e)
        {
            // Nothing here blocks anyone: an unknown price only leaves callers on their
            // fallback, and the next open retries.
            Debug.LogWarning($"{nameof(ShopService)}: could not fetch the shop catalogue ({e.Message}).");
        }
        finally
        {
            _inFlight = null;
        }
    }
}
