using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// User-initiated restoration of earlier store purchases: asks the platform store to
/// replay its transaction history and reports back.
///
/// Restored transactions are delivered to the listeners that handle purchases; this only
/// reports the store's verdict.
/// </summary>
public static class PurchaseRestoreService
{
    // RestoreTransactions may call back asynchronously after UI closed.
    // TrySetResult below makes second/late callback delivery a no-op.
    const int TimeoutMilliseconds = 30000;

    /// <summary>
    /// Restores earlier purchases.
    /// </summary>
    /// <returns>The user-visible outcome line: whether the restore finished, failed or
    /// timed out, or that the store is unavailable.</returns>
    public static async Task<string> RestoreAsync()
    {
        // Everything, including connecting, sits inside the try, so any store failure reads as
        // unavailable instead of throwing to the UI.
        IStoreService store;
        try
        {
            store = UnityIAPServices.DefaultStore();
            if (store.GetConnectionState() != ConnectionState.Connected)
            {
                await store.Connect();
            }

            var restored = new TaskCompletionSource<(bool ok, string error)>();
            UnityIAPServices.DefaultPurchase().RestoreTransactions((ok, error) =>
                restored.TrySetResult((ok, error)));

            // The timeout does not cancel the restore; a later callback still completes
            // `restored`, which nobody awaits then.
            var outcome = await Task.WhenAny(restored.Task, Task.Delay(TimeoutMilliseconds));
            if (outcome != restored.Task)
            {
                return L10n.Get("restore.store_timeout");
            }

            // Result is safe here: WhenAny returned this task, so it has already completed.
            var (ok, error) = restored.Task.Result;
            if (ok)
            {
                return L10n.Get("restore.finished");
            }

            Debug.LogWarning($"{nameof(PurchaseRestoreService)}: restore failed ({error}).");
            return L10n.Get("restore.failed");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{nameof(PurchaseRestoreService)}: {e.Message}");
            return L10n.Get("store.unavailable");
        }
    }
}
