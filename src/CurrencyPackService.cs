using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

// The coin-pack store and the dev pack buttons. The catalogue lives on the
// website; this client fetches it and renders it as sent.
//
// PurchaseAsync asks the website to buy a pack; when the website refuses
// (e.g. payments unavailable) the refusal is returned for the UI to show.
public static class CurrencyPackService
{
    private static List<CurrencyPackDto> _packs;
    private static Task _inFlight;

    public static event Action Loaded;
    public static bool IsLoaded => _packs != null;
    /// <summary>
    /// Returns an empty sequence before loading, so callers can enumerate without a null check.
    /// </summary>
    public static IEnumerable<CurrencyPackDto> Packs => _packs ?? new List<CurrencyPackDto>();
    // Mirrors the website's grants flag - null/missing means off.
    public static bool GrantsEnabled { get; private set; }
    public static string LastError { get; private set; }

    public static Task EnsureLoadedAsync()
    {
        // A loaded catalogue, even an empty one, is never fetched again until Invalidate.
        if (_packs != null)
            return Task.CompletedTask;
        if (_inFlight != null)
            return _inFlight;

        Task fetch = FetchAsync();
        // Only an unfinished fetch is stored; if FetchAsync finished synchronously, its finally
        // already ran and storing it would leave a stale task that later calls would keep
        // returning.
        if (!fetch.IsCompleted)
            _inFlight = fetch;
        return fetch;
    }

    // Drops the cached catalogue so the next load fetches it again.
    public static void Invalidate()
    {
        _packs = null;
        GrantsEnabled = false;
    }

    private static async Task FetchAsync()
    {
        LastError = null;
        try
        {
            // When not signed in, _packs stays null, so a later call tries again instead of
            // caching an empty store.
            if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured)
            {
                LastError = "Not signed in.";
                return;
            }
            CurrencyPacksResponse response = await LaravelApi.GetAsync<CurrencyPacksResponse>("/store/packs");
            // A null response or pack list is cached as empty, so IsLoaded becomes true and the
            // website is not fetched again.
            _packs = response != null && response.Packs != null ? response.Packs : new List<CurrencyPackDto>();
            GrantsEnabled = response != null && response.GrantsEnabled;
            if (Loaded != null)
                Loaded();
        }
        catch (Exception e)
        {
            // On failure _packs stays null, so the next EnsureLoadedAsync fetches again.
            LastError = e.Message;
            Debug.LogWarning("CurrencyPackService: could not load packs (" + e.Message + ").");
        }
        finally
        {
            // Cleared in finally so a failed fetch does not block later attempts.
            _inFlight = null;
        }
    }

    // SKU match only - a display-name lookup would mis-credit a pack if two were
    // ever named alike.
    public static CurrencyPackDto Find(string sku)
    {
        if (_packs == null || string.IsNullOrEmpty(sku))
            return null;
        foreach (CurrencyPackDto pack in _packs)
        {
            if (pack != null && pack.Sku == sku)
                return pack;
        }
        return null;
    }

    // Purchases a pack on the website and applies the returned wallet.
    public static async Task<ApiResult<CurrencyGrantResponse>> PurchaseAsync(string sku)
    {
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured)
            return ApiResult<CurrencyGrantResponse>.Fail("not_signed_in", L10n.Get("auth.sign_in_first"));

        // Idempotency key embeds the sku plus a fresh Guid.
        string key = "pack:" + sku + ":" + Guid.NewGuid().ToString("N");
        try
        {
            CurrencyGrantResponse result = await LaravelApi.PostAsync<object, CurrencyGrantResponse>(
                "/store/packs/" + sku + "/purchase", new { idempotency_key = key });
            // The wallet is only applied when the response includes one; success is reported
            // either way.
            if (result != null && result.Wallet != null)
                WalletService.Apply(result.Wallet);
            return ApiResult<CurrencyGrantResponse>.Success(result);
        }
        catch (LaravelApiException apiEx)
        {
            return ApiResult<CurrencyGrantResponse>.Fail(apiEx.Code, MessageFor(apiEx));
        }
    }

    // Non-charging coin grant for the dev pack buttons.
    public static async Task<ApiResult<CurrencyGrantResponse>> GrantAsync(string currency, int amount)
    {
        if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured)
            return ApiResult<CurrencyGrantResponse>.Fail("not_signed_in", L10n.Get("auth.sign_in_first"));

        try
        {
            CurrencyGrantResponse result = await LaravelApi.PostAsync<object, CurrencyGrantResponse>(
                "/dev/wallet/grant", new { currency, amount });
            if (result != null && result.Wallet != null)
                WalletService.Apply(result.Wallet);
            return ApiResult<CurrencyGrantResponse>.Success(result);
        }
        catch (LaravelApiException apiEx)
        {
            return ApiResult<CurrencyGrantResponse>.Fail(apiEx.Code, MessageFor(apiEx));
        }
    }

    private static string MessageFor(LaravelApiException e)
    {
        // The website's own reason codes get dedicated copy; anything else falls
        // back to the exception message or generic retry text.
        switch (e.Code)
        {
            case "payments_unavailable":
                return L10n.Get("store.packs.payments_unavailable");
            case "unknown_pack":
                return L10n.Get("store.packs.unknown_pack");
            case "not_found":
                return L10n.Get("store.packs.not_found");
        }
        // Reason codes are checked before the status, so a coded error sent with 429 still gets
        // its own text.
        if (e.StatusCode == 429)
        {
            return L10n.Get("store.packs.too_many_attempts");
        }

        Debug.LogWarning("CurrencyPackService: " + e.Code + " (" + e.StatusCode + ") - " + e.Message);
        // Unknown errors are logged for diagnosis, and the player sees the server message or the
        // generic text when it is empty.
        return !string.IsNullOrEmpty(e.Message) ? e.Message : L10n.Get("common.something_wrong");
    }
}
