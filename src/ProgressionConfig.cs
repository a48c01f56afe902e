using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The backend's progression settings — the tier ladder and the level-to-XP curve,
/// fetched from <c>GET /progression/config</c>.
///
/// Read this instead of a baked copy of either table: an operator can change them on the
/// backend, and a build that carried its own would keep showing the old numbers.
/// </summary>
public static class ProgressionConfig
{
    static ProgressionConfigDto _config;
    /// <summary>
    /// The shared fetch, so concurrent callers await one request instead of starting several.
    /// </summary>
    static Task _inFlight;

    /// <summary>
    /// Fired once the config has landed, so a screen that opened first can repaint with the
    /// real curve and ladder instead of its built-in fallbacks.
    /// </summary>
    public static event Action Loaded;

    /// <summary>True once the config has landed; see <see cref="Loaded"/>.</summary>
    public static bool IsLoaded => _config != null;

    /// <summary>The whole config, so a caller that already follows <see cref="Loaded"/> can read it in one place.</summary>
    public static ProgressionConfigDto Current => _config;

    /// <summary>The tier ladder. Null until the config lands.</summary>
    public static List<TierDto> Tiers => _config?.Tiers;

    /// <summary>
    /// Starts the fetch if nothing has and nothing is in flight, and completes once the
    /// config is available. Safe to call from every screen that could be the one a launch
    /// opens first — only the first caller pays for it.
    /// </summary>
    public static Task EnsureLoadedAsync()
    {
        if (_config != null)
        {
            return Task.CompletedTask;
        }

        // With _inFlight cleared or replaced once a fetch ends, a fetch that left _config null is
        // started again on the next call.
        if (_inFlight == null || _inFlight.IsCompleted)
        {
            _inFlight = FetchAsync();
        }

        return _inFlight;
    }

    /// <summary>The XP for a level, or 0 if the level is out of range or the config has not landed.</summary>
    public static long XpForLevel(int level)
    {
        var levels = _config?.Levels;
        // Levels are 1-based: level 1 reads levels[0]; with 10 entries, levels 0 and 11 both give
        // 0.
        return levels != null && level >= 1 && level <= levels.Count ? levels[level - 1] : 0;
    }

    /// <summary>The highest level the curve defines, or 0 before the config lands.</summary>
    public static int MaxLevel => _config?.MaxLevel ?? 0;

    static async Task FetchAsync()
    {
        try
        {
            if (!LaravelApi.IsConfigured)
            {
                Debug.LogWarning($"{nameof(ProgressionConfig)}: {nameof(LaravelApi)}.Configure has not been called, so tiers and the level curve fall back to their built-in defaults.");
                return;
            }

            if (!LaravelSession.IsLoggedIn)
            {
                // Guest or offline: the defaults stand, and there is nothing to fetch.
                return;
            }

            // A null response leaves _config null but still raises Loaded, and IsLoaded stays
            // false.
            _config = await LaravelApi.GetAsync<ProgressionConfigDto>("/progression/config");
            Loaded?.Invoke();
        }
        catch (Exception e)
        {
            // A failure here never blocks anyone; the fallbacks stay in use.
            Debug.LogWarning($"{nameof(ProgressionConfig)}: could not fetch progression config ({e.Message}).");
        }
        finally
        {
            // Cleared in every outcome, so a failed or skipped fetch does not block a later call
            // from trying again.
            _inFlight = null;
        }
    }
}
