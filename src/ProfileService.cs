using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Edits the signed-in player's own profile: the username and the country flag.
///
/// Every profile that lands is routed through <see cref="ModerationService.Apply"/> before
/// it is published.
///
/// Only fields the player asked to change are sent (the backend's <c>PATCH /me</c>), so a
/// username save cannot wipe a flag and vice versa.
/// </summary>
public static class ProfileService
{
    [Serializable]
    class ProfileResponse
    {
        public UserDto User;
    }

    public const string CodeNotSignedIn = "not_signed_in";
    public const string CodeNotConfigured = "not_configured";

    /// <summary>
    /// The last profile the backend confirmed: read from <c>/me</c> or just saved.
    /// </summary>
    public static UserDto Last { get; private set; }

    /// <summary>
    /// Fired whenever a fresh profile lands: on every <see cref="RefreshAsync"/> of
    /// <c>/me</c> and after the player's own save is confirmed. Open UI that mirrors the
    /// profile repaints from it; a freshly opened panel reads <see cref="Last"/>.
    /// </summary>
    public static event Action<UserDto> Updated;

    /// <summary>A re-entered Play Mode starts without the last session's profile or listeners.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlayMode()
    {
        // Static state survives a Play Mode restart when domain reload is off; clearing it keeps
        // the old session's profile and handlers out.
        Last = null;
        Updated = null;
    }

    /// <summary>
    /// Re-reads <c>/me</c> and publishes the answer. Without a configured API or a login,
    /// or when the request fails, <see cref="Last"/> is returned as it stands.
    /// </summary>
    public static async Task<UserDto> RefreshAsync()
    {
        // No request is made without both; callers get whatever profile was last published, which
        // may be null.
        if (!LaravelApi.IsConfigured || !LaravelSession.IsLoggedIn)
        {
            return Last;
        }

        try
        {
            var me = await LaravelApi.GetAsync<MeResponse>("/me");
            var user = me?.User;
            if (user == null)
            {
                return Last;
            }

            // The stats and the progression arrive beside the profile, not inside it;
            // carry both across.
            user.Stats ??= me.Stats;
            user.Progression ??= me.Progression;

            // The wallet rides on the same response and is applied beside the profile, not
            // published with it.
            if (me.Wallet != null)
            {
                WalletService.Apply(me.Wallet);
            }

            Publish(user);
            return user;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"ProfileService: /me failed ({e.Message}).");
            return Last;
        }
    }

    /// <summary>
    /// Forgets the profile the backend confirmed, so a screen does not show the last
    /// player's profile after that session has ended.
    /// </summary>
    public static void Clear()
    {
        Last = null;
    }

    /// <summary>
    /// Makes <paramref name="user"/> the profile everything else reads, and raises
    /// <see cref="Updated"/> for whoever has already rendered the old one.
    /// </summary>
    public static void Publish(UserDto user)
    {
        if (user == null)
        {
            return;
        }

        // Last is set before moderation and listeners run, so a listener reading Last sees the new
        // profile.
        Last = user;

        ModerationService.Apply(user);

        Updated?.Invoke(user);
    }

    /// <summary>
    /// One <c>PATCH /me</c> carrying only the fields that are not <c>null</c>.
    ///
    /// A saved profile is stored in the session and published here, so callers do not
    /// publish it themselves.
    /// </summary>
    /// <returns>A success carrying the profile the backend now holds, or why not.</returns>
    public static async Task<ApiResult<UserDto>> UpdateAsync(string username = null, string country = null)
    {
        if (!LaravelApi.IsConfigured)
        {
            Debug.LogWarning($"{nameof(ProfileService)}: {nameof(LaravelApi)}.Configure has not been called, so the profile cannot be saved.");
            return ApiResult<UserDto>.Fail(CodeNotConfigured, L10n.Get("profile.unavailable"));
        }

        if (!LaravelSession.IsLoggedIn)
        {
            return ApiResult<UserDto>.Fail(CodeNotSignedIn, L10n.Get("profile.sign_in_to_edit"));
        }

        // Both null would send an empty PATCH, so the call stops here with "nothing_to_do".
        if (username == null && country == null)
        {
            return ApiResult<UserDto>.Fail("nothing_to_do", L10n.Get("profile.nothing_to_save"));
        }

        try
        {
            // Only the field the player asked to change is serialised, so the other one is
            // left as the backend holds it.
            var body = username != null && country != null
                ? new { username, country }
                : username != null
                    ? (object)new { username }
                    : new { country };

            var response = await LaravelApi.PatchAsync<object, ProfileResponse>("/me", body);
            var user = response?.User;
            // A success with a null user still returns Success(null), but neither the session nor
            // the published profile changes.
            if (user != null)
            {
                LaravelSession.UpdateUser(user);
                Publish(user);
            }

            return ApiResult<UserDto>.Success(user);
        }
        catch (LaravelApiException e)
        {
            // Only LaravelApiException is caught here; any other exception reaches the caller.
            return ApiResult<UserDto>.Fail(e.Code, MessageFor(e));
        }
    }

    /// <summary>Changes only the country flag; see <see cref="UpdateAsync"/>.</summary>
    public static Task<ApiResult<UserDto>> SetCountryAsync(string countryCode)
    {
        return UpdateAsync(country: countryCode);
    }

    /// <summary>Changes only the username; see <see cref="UpdateAsync"/>.</summary>
    public static Task<ApiResult<UserDto>> SetUsernameAsync(string username)
    {
        return UpdateAsync(username: username);
    }

    /// <summary>
    /// What to show the player. A Laravel 422 message is prose the player can act on
    /// ("Username must be at least 3 characters.") and is shown as it stands; a connection
    /// failure gets its own line; anything else is logged and shows the server's message,
    /// or the screen's own line when there is none.
    /// </summary>
    static string MessageFor(LaravelApiException e)
    {
        // A 422 with an empty message falls through to the generic handling below.
        if (e.StatusCode == 422 && !string.IsNullOrEmpty(e.Message))
        {
            return e.Message;
        }

        if (e.Code == "connection_failed")
        {
            return L10n.Get("common.server_unreachable");
        }

        Debug.LogWarning($"ProfileService: {e.Code} ({e.StatusCode}) - {e.Message}");
        return !string.IsNullOrEmpty(e.Message) ? e.Message : L10n.Get("profile.save_failed");
    }
}
