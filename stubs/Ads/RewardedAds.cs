// Stand-in for the rewarded-video ad service (no ad network here): an "ad" runs for
// DurationSeconds of real time and is reported completed unless Close() ends it early, as a
// player skipping it would. Each completed view gets its own view id, which the backend's claim
// receives with the provider name.
using System;
using System.Threading.Tasks;
using UnityEngine;

public static class RewardedAds
{
    public const string ProviderName = "standin";

    /// <summary>How long a stand-in ad plays, in real seconds.</summary>
    private const float DurationSeconds = 3f;

    /// <summary>An ad is on screen.</summary>
    public static bool IsShowing => _showing != null;

    private static TaskCompletionSource<RewardedAdResult> _showing;

    /// <summary>Shows an ad; completes when it ends, saying whether it was watched to the end.</summary>
    public static Task<RewardedAdResult> ShowAsync()
    {
        if (_showing != null) return _showing.Task;

        var tcs = new TaskCompletionSource<RewardedAdResult>();
        _showing = tcs;
        Debug.Log("RewardedAds: showing an ad.");
        _ = PlayAsync(tcs);
        return tcs.Task;
    }

    /// <summary>The player closes the ad before it ends: it counts as not watched.</summary>
    public static void Close()
    {
        Finish(_showing, completed: false);
    }

    private static async Task PlayAsync(TaskCompletionSource<RewardedAdResult> tcs)
    {
        float endAt = Time.realtimeSinceStartup + DurationSeconds;
        // Checked each frame on the main thread, as an SDK's callback would arrive.
        while (_showing == tcs && Time.realtimeSinceStartup < endAt) await Task.Yield();
        Finish(tcs, completed: true);
    }

    private static void Finish(TaskCompletionSource<RewardedAdResult> tcs, bool completed)
    {
        if (tcs == null || _showing != tcs) return;
        _showing = null;
        tcs.TrySetResult(new RewardedAdResult
        {
            Completed = completed,
            ViewId = completed ? Guid.NewGuid().ToString("N") : null,
            Provider = ProviderName,
        });
    }
}
