using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// Sells the monthly premium pass through the platform store.
///
/// The pass is granted only by the server, from a verified receipt. No reward runs when the
/// store reports a pending order. The transaction is confirmed only after the server has
/// granted it. A transaction the server refused is neither confirmed nor forgotten.
/// <see cref="RetryPending"/> redeems again the orders still waiting on the server.
/// </summary>
public static class PremiumPassStore
{
    const string DefaultProductId = "jd_monthly_premium";

    /// <summary>Raised when the products arrive or a purchase finishes.</summary>
    public static event Action Changed;

    static string _productId = DefaultProductId;
    static StoreController _store;
    static Task<bool> _connecting;
    static TaskCompletionSource<(bool ok, string message)> _buying;
    /// <summary>
    /// Orders the store has reported as pending but the server has not granted, keyed by
    /// transaction id or receipt; an entry leaves only on a grant.
    /// </summary>
    static readonly Dictionary<string, PendingOrder> _pending = new Dictionary<string, PendingOrder>();
    /// <summary>
    /// Keys with a redeem request in flight, so a retry during one does not send a second for the
    /// same order.
    /// </summary>
    static readonly HashSet<string> _redeeming = new HashSet<string>();

    /// <summary>The product as the store prices it, e.g. "$1.99" — localised, never ours to compute.</summary>
    public static string LocalizedPrice => Product?.metadata?.localizedPriceString is string s
        && !string.IsNullOrEmpty(s) ? s : null;

    public static bool IsReady => Product != null;

    public static bool IsBuying => _buying != null && !_buying.Task.IsCompleted;

    static Product Product => _store?.GetProductById(_productId);

    /// <summary>
    /// Connects and fetches the product. Idempotent, and safe to call again with the
    /// server's product id, which is then fetched in place of the default one.
    /// </summary>
    public static Task<bool> InitializeAsync(string productId = null)
    {
        if (!string.IsNullOrEmpty(productId) && productId != _productId)
        {
            _productId = productId;

            // Connected already: ConnectAsync will not run again, so the new id has to be fetched
            // here or the store keeps pricing the old one.
            if (_connecting is { IsCompleted: true, Result: true })
            {
                FetchProduct();
            }
        }

        // A failed connection is retried on the next call; a pending or successful one is shared
        // by every caller.
        if (_connecting == null || (_connecting.IsCompleted && !_connecting.Result))
        {
            _connecting = ConnectAsync();
        }

        return _connecting;
    }

    static async Task<bool> ConnectAsync()
    {
        try
        {
            // The handlers are attached once, with the controller; a reconnect after a failure
            // reuses both and subscribes nothing twice.
            if (_store == null)
            {
                _store = UnityIAPServices.StoreController();
                _store.OnPurchasePending += OnPurchasePending;
                _store.OnPurchaseConfirmed += OnPurchaseConfirmed;
                _store.OnPurchaseFailed += OnPurchaseFailed;
                _store.OnPurchaseDeferred += OnPurchaseDeferred;
                _store.OnStoreDisconnected += failure =>
                    Debug.LogWarning($"PremiumPassStore: store disconnected - {failure.Message}");
                _store.OnProductsFetched += _ => Raise();
                _store.OnProductsFetchFailed += failure =>
                    Debug.LogWarning($"PremiumPassStore: product fetch failed - {failure.FailureReason}");
                _store.OnPurchasesFetched += _ => { };
                _store.OnPurchasesFetchFailed += failure =>
                    Debug.LogWarning($"PremiumPassStore: purchase fetch failed - {failure.Message}");
            }

            if (_store.GetConnectionState() != ConnectionState.Connected)
            {
                await _store.Connect();
            }

            FetchProduct();
            // Fetching purchases makes the store report transactions left unconfirmed earlier,
            // which come back through OnPurchasePending and are redeemed again.
            _store.FetchPurchases();
            return true;
        }
        catch (Exception e)
        {
            // No store: the pass simply cannot be bought, and nothing is confirmed.
            Debug.LogWarning($"PremiumPassStore: the store is unavailable ({e.Message}).");
            return false;
        }
    }

    static void FetchProduct()
    {
        _store.FetchProducts(new List<ProductDefinition>
        {
            new ProductDefinition(_productId, ProductType.Consumable),
        });
    }

    /// <summary>
    /// Buys the pass. Completes once the server has granted it, or with the line that says
    /// why not.
    /// </summary>
    public static async Task<(bool ok, string message)> BuyAsync()
    {
        // Only one purchase at a time: _buying holds the single completion that Finish resolves.
        if (IsBuying)
        {
            return (false, L10n.Get("premium.purchase_in_progress"));
        }

        if (!await InitializeAsync() || Product == null)
        {
            return (false, L10n.Get("store.unavailable"));
        }

        // Set before PurchaseProduct, because the store's callbacks can resolve it.
        _buying = new TaskCompletionSource<(bool ok, string message)>();
        _store.PurchaseProduct(Product);
        return await _buying.Task;
    }

    /// <summary>Asks the server again for every order it has not granted yet.</summary>
    public static void RetryPending()
    {
        // A copy, because a successful Redeem removes entries from _pending.
        foreach (var order in _pending.Values.ToList())
        {
            Redeem(order);
        }
    }

    static void OnPurchasePending(PendingOrder order)
    {
        // A transaction for some other product is not this store's to confirm.
        if (order.CartOrdered?.Items()?.FirstOrDefault()?.Product?.definition?.id != _productId)
        {
            Debug.LogWarning(
                $"PremiumPassStore: pending order for unknown product '{order.CartOrdered?.Items()?.FirstOrDefault()?.Product?.definition?.id}' left alone."
            );
            return;
        }

        // Kept before redeeming, so a refusal or failed request leaves the order for RetryPending.
        _pending[Key(order)] = order;
        Redeem(order);
    }

    /// <summary>
    /// Async void: nothing awaits this, so it ends by resolving _buying through Finish rather than
    /// by returning a result.
    /// </summary>
    static async void Redeem(PendingOrder order)
    {
        var key = Key(order);

        // A retry can arrive while the request for the same order is still in flight;
        // one request per order is enough.
        if (!_redeeming.Add(key))
        {
            return;
        }

        try
        {
            // If this call throws, nothing is finished or logged, and the order stays in _pending
            // unconfirmed.
            var result = await MonthlyChallengeService.RedeemPremiumAsync(order.Info.Receipt);
            if (result.Ok)
            {
                _pending.Remove(key);
                // Confirmed only after the server granted the receipt; confirming earlier would
                // let the store drop a paid order the server never saw.
                _store.ConfirmPurchase(order);
                // Replayed means the server had granted this receipt before, so the player sees
                // that the pass was already unlocked.
                Finish(true, L10n.Get(result.Data.Replayed ? "premium.already_unlocked" : "premium.unlocked"));
                return;
            }

            // The server refused. The transaction stays unconfirmed so it can be redeemed later.
            Debug.LogWarning($"PremiumPassStore: the server did not grant order {key} ({result.Code}); left pending.");
            Finish(
                false,
                result.Code == ProfileService.CodeNotSignedIn
                    ? L10n.Get("premium.paid_sign_in")
                    : L10n.Get("premium.paid_pending", result.Message));
        }
        finally
        {
            _redeeming.Remove(key);
        }
    }

    static void OnPurchaseConfirmed(Order order)
    {
        if (order is FailedOrder failed)
        {
            Debug.LogWarning($"PremiumPassStore: confirmation failed - {failed.FailureReason}: {failed.Details}");
        }
    }

    static void OnPurchaseFailed(FailedOrder failed)
    {
        Debug.LogWarning($"PremiumPassStore: purchase failed - {failed.FailureReason}: {failed.Details}");
        Finish(
            false,
            failed.FailureReason switch
            {
                PurchaseFailureReason.UserCancelled => L10n.Get("premium.purchase_cancelled"),
                PurchaseFailureReason.PaymentDeclined => L10n.Get("premium.payment_declined"),
                PurchaseFailureReason.ExistingPurchasePending => L10n.Get("premium.purchase_pending"),
                _ => L10n.Get("premium.purchase_failed"),
            }
        );
    }

    static void OnPurchaseDeferred(DeferredOrder deferred)
    {
        Finish(false, L10n.Get("premium.purchase_deferred"));
    }

    static void Finish(bool ok, string message)
    {
        // TrySetResult, because a late or repeated callback can land after _buying completed, or
        // with no purchase under way.
        _buying?.TrySetResult((ok, message));
        Raise();
    }

    static void Raise()
    {
        // A listener that throws is logged and does not break the purchase flow that raised the
        // event.
        try { Changed?.Invoke(); } catch (Exception e) { Debug.LogError($"PremiumPassStore: a listener threw - {e}"); }
    }

    static string Key(PendingOrder order)
    {
        // The transaction id is the store's own identifier; the receipt is the fallback for
        // a store that does not report one.
        return !string.IsNullOrEmpty(order.Info?.TransactionID) ? order.Info.TransactionID : order.Info?.Receipt ?? string.Empty;
    }
}
