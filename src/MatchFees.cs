/*
 * Entry fees are fetched once from /match/fees into a dictionary keyed by mode key.
 * EnsureLoadedAsync shares one pending fetch among callers, and For reads the cache, returning 0
 * for free or unknown modes. CheckAsync loads first, then blocks queueing for a ban or an
 * underfunded wallet and allows it otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// server-owned entry fee per queue mode, fetched and cached here.
/// </summary>
public static class MatchFees
{
    static Dictionary<string, long> _fees;
    static Task _inFlight;

    public static event Action Loaded;

    public static bool IsLoaded => _fees != null;

    /// <summary>the fee for a mode, or 0 for a free mode.</summary>
    public static long For(GameMode mode)
    {
        string key = mode.ToModeKey();
        // Before loading, and for modes with no key, every fee reads as 0.
        if (key == null || _fees == null) return 0L;
        return _fees.TryGetValue(key, out long fee) ? fee : 0L;
    }

    public static Task EnsureLoadedAsync()
    {
        if (_fees != null) return Task.CompletedTask;
        if (_inFlight != null) return _inFlight;
        Task fetch = FetchAsync();
        // Only a still-pending task is stored; one that finished synchronously has already run its
        // finally, so storing it would leave a stale entry.
        if (!fetch.IsCompleted) _inFlight = fetch;
        return fetch;
    }

    static async Task FetchAsync()
    {
        try
        {
            // Returning while logged out leaves _fees null, so a later call fetches again.
            if (!LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return;

            MatchFeesDto dto = await LaravelApi.GetAsync<MatchFeesDto>("/match/fees");
            // A null payload gives an empty table: loaded, with every fee 0.
            _fees = dto?.Fees ?? new Dictionary<string, long>();
            Loaded?.Invoke();
        }
        catch (Exception e)
        {
            // A failure also leaves _fees null, so the next EnsureLoadedAsync retries.
            Debug.LogWarning($"MatchFees: could not fetch entry fees ({e.Message}).");
        }
        finally
        {
            _inFlight = null;
        }
    }

    public struct EntryCheck
    {
        public long Fee;
        public bool CanQueue;
        public string Message;
    }

    public static async Task<EntryCheck> CheckAsync(GameMode mode)
    {
        await EnsureLoadedAsync();
        long fee = For(mode);

        //ban, like insufficient funds: it becomes an in-UI message and never starts queueing.
        if (ModerationService.IsBanned)
            return new EntryCheck { Fee = fee, CanQueue = false, Message = ModerationService.BanMessage(ModerationService.ActiveBan) };

        //no money, nothing to check: allow queueing either way.
        if (fee <= 0 || !LaravelSession.IsLoggedIn)
            return new EntryCheck { Fee = fee, CanQueue = true };

        // With a fee of 500 and 300 coins this is false, and the message is built from the fee,
        // the mode name and the balance.
        bool funded = Wallet.Coins >= fee;
        if (funded)
            return new EntryCheck { Fee = fee, CanQueue = true };

        string message = L10n.Get("matchmaking.entry_fee_short", fee.ToString("N0"), mode.DisplayName(),
            Wallet.Coins.ToString("N0"));
        return new EntryCheck { Fee = fee, CanQueue = false, Message = message };
    }
}
