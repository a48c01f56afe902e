using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// This month's challenge as the client knows it: the last snapshot <c>GET /challenges</c>
/// returned (<see cref="Current"/>), the finishes a match queued and not yet reported, whether
/// the month's news was seen, and the developer month override (time travel) the requests carry.
///
/// <para><see cref="RefreshAsync"/> first sends any queued finish, then re-reads the month.
/// Queued finishes are kept in PlayerPrefs until the server takes or refuses them, so a finish
/// made just before the game closes is still sent next time. A failed refresh keeps the last
/// good snapshot.</para>
/// </summary>
public static class MonthlyChallengeStatus
{
    private const string QueuePref = "challenge.queue";
    private const string NewsSeenPref = "challenge.newsSeen";
    /// <summary>An "unknown match" refusal is retried this often: the server may not have the match yet.</summary>
    private const int UnknownMatchRetries = 3;

    /// <summary>A new snapshot was taken.</summary>
    public static event Action Updated;

    /// <summary>The last snapshot, or null before the first answer.</summary>
    public static ChallengesResponse Current { get; private set; }

    /// <summary>The month the developer time travel points at ("yyyy-MM"), or null for the real month.</summary>
    public static string DevMonth { get; private set; }

    /// <summary>"?month=…" for the dev month, else empty: appended to every challenge request.</summary>
    public static string MonthQuery => string.IsNullOrEmpty(DevMonth) ? string.Empty : "?month=" + Uri.EscapeDataString(DevMonth);

    /// <summary>The server has this month's finish.</summary>
    public static bool CompletedThisMonth => Current?.Completion != null && Current.Completion.IsVerified;

    /// <summary>A reward is waiting to be picked.</summary>
    public static bool RewardReady => Current?.Reward != null && Current.Reward.IsReady;

    /// <summary>This month's challenge has not been announced to the player yet.</summary>
    public static bool IsNewsUnseen
    {
        get
        {
            string month = Current?.Month?.Key;
            if (string.IsNullOrEmpty(month) || Current.Challenge == null) return false;
            return PlayerPrefs.GetString(Key(NewsSeenPref), string.Empty) != month + "/" + Current.Challenge.Key;
        }
    }

    private static Task _refreshing;
    private static bool _refreshAgain;
    private static bool _hooked;
    private static bool _sending;

    // Statics survive entering play mode when domain reload is off: a new session starts with no
    // snapshot, no dev month and no refresh left on the wire from the last one.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ClearStatics()
    {
        Updated = null;
        Current = null;
        DevMonth = null;
        _refreshing = null;
        _refreshAgain = false;
        _sending = false;
    }

    public static void MarkNewsSeen()
    {
        string month = Current?.Month?.Key;
        if (string.IsNullOrEmpty(month) || Current.Challenge == null) return;
        PlayerPrefs.SetString(Key(NewsSeenPref), month + "/" + Current.Challenge.Key);
        PlayerPrefs.Save();
    }

    /// <summary>Sends queued finishes, then re-reads the month. Callers at once share one refresh.</summary>
    public static Task RefreshAsync()
    {
        Hook();
        if (_refreshing != null && !_refreshing.IsCompleted)
        {
            // Something changed while a read was on the wire: read once more after it.
            _refreshAgain = true;
            return _refreshing;
        }
        return _refreshing = RefreshLoopAsync();
    }

    private static async Task RefreshLoopAsync()
    {
        do
        {
            _refreshAgain = false;
            _sending = true;
            try { await SendQueuedAsync(); }
            finally { _sending = false; }
            string month = DevMonth;
            ApiResult<ChallengesResponse> result = await MonthlyChallengeService.FetchAsync(month);
            // A reply for a month no longer asked for (the dev month moved meanwhile) is dropped.
            if (result.Ok && result.Data != null && month == DevMonth)
            {
                Current = result.Data;
                Updated?.Invoke();
            }
        }
        while (_refreshAgain);
    }

    // ----- Developer time travel -------------------------------------------------

    /// <summary>Moves the dev month by whole months from the month now shown.</summary>
    public static void ShiftMonth(int delta)
    {
        string from = !string.IsNullOrEmpty(DevMonth) ? DevMonth
            : !string.IsNullOrEmpty(Current?.Month?.Key) ? Current.Month.Key
            : !string.IsNullOrEmpty(Current?.TimeTravel?.RealMonth) ? Current.TimeTravel.RealMonth
            : DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        if (!DateTime.TryParseExact(from, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start))
            start = DateTime.UtcNow;
        DevMonth = start.AddMonths(delta).ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    /// <summary>Back to the real month.</summary>
    public static void ResetMonth()
    {
        DevMonth = null;
    }

    // ----- Queued finishes ----------------------------------------------------------

    /// <summary>Keeps a finish from this match to report with the next refresh.</summary>
    public static void QueueCompletion(string matchId, string month, string challengeKey)
    {
        if (string.IsNullOrEmpty(matchId) || string.IsNullOrEmpty(month) || string.IsNullOrEmpty(challengeKey)) return;
        Queue queue = LoadQueue();
        foreach (var item in queue.items)
            if (item.matchId == matchId && item.month == month && item.challengeKey == challengeKey) return;
        queue.items.Add(new QueuedCompletion { matchId = matchId, month = month, challengeKey = challengeKey });
        SaveQueue(queue);
    }

    /// <summary>A finish for this month is waiting to be sent.</summary>
    public static bool HasQueuedCompletion(string month)
    {
        foreach (var item in LoadQueue().items)
            if (item.month == month) return true;
        return false;
    }

    private static async Task SendQueuedAsync()
    {
        Queue queue = LoadQueue();
        if (queue.items.Count == 0 || !LaravelSession.IsLoggedIn || !LaravelApi.IsConfigured) return;

        foreach (var item in queue.items.ToArray())
        {
            var (result, status) = await MonthlyChallengeService.PostCompletionAsync(item.matchId, item.month, item.challengeKey);
            bool keep;
            if (result.Ok) keep = false;
            else if (status == MonthlyChallengeService.StatusNotSent || status == 0 || status == 429 || status >= 500) keep = true;
            else if (result.Code == MonthlyChallengeService.CodeUnknownMatch) keep = ++item.attempts < UnknownMatchRetries;
            else keep = false;

            if (!keep)
            {
                if (!result.Ok) Debug.LogWarning($"MonthlyChallengeStatus: finish of match {item.matchId} refused ({result.Code}); dropped.");
                // Re-read: the queue may have changed while the request was out.
                Queue now = LoadQueue();
                now.items.RemoveAll(i => i.matchId == item.matchId && i.month == item.month && i.challengeKey == item.challengeKey);
                SaveQueue(now);
            }
            else
            {
                Queue now = LoadQueue();
                foreach (var i in now.items)
                    if (i.matchId == item.matchId && i.month == item.month && i.challengeKey == item.challengeKey) i.attempts = item.attempts;
                SaveQueue(now);
                // Nothing else will get through now either.
                if (status == MonthlyChallengeService.StatusNotSent || status == 0) return;
            }
        }
    }

    private static Queue LoadQueue()
    {
        string json = PlayerPrefs.GetString(Key(QueuePref), string.Empty);
        Queue queue = null;
        if (!string.IsNullOrEmpty(json))
        {
            try { queue = JsonUtility.FromJson<Queue>(json); }
            catch (Exception e) { Debug.LogWarning($"MonthlyChallengeStatus: unreadable queue dropped ({e.Message})."); }
        }
        queue ??= new Queue();
        queue.items ??= new List<QueuedCompletion>();
        return queue;
    }

    private static void SaveQueue(Queue queue)
    {
        if (queue.items.Count == 0) PlayerPrefs.DeleteKey(Key(QueuePref));
        else PlayerPrefs.SetString(Key(QueuePref), JsonUtility.ToJson(queue));
        PlayerPrefs.Save();
    }

    // The service's own changes (a reward picked, a pass redeemed) mean the snapshot is stale.
    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        // The finishes sent by a refresh are read back by that same refresh.
        MonthlyChallengeService.Changed += () => { if (!_sending) _ = RefreshAsync(); };
    }

    private static string Key(string pref) =>
        NakamaConnection.Instance != null ? NakamaConnection.Instance.Scoped(pref) : pref;

    [Serializable]
    private class Queue
    {
        public List<QueuedCompletion> items = new List<QueuedCompletion>();
    }

    [Serializable]
    private class QueuedCompletion
    {
        public string matchId;
        public string month;
        public string challengeKey;
        public int attempts;
    }
}
