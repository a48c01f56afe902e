/*
 * Reads and writes the signed-in account in PlayerPrefs. Save stores a whole auth response,
 * UpdateUser refreshes profile fields, and Clear removes every key. Each access resolves its key
 * through NakamaConnection.Instance, so that instance must exist first.
 */
using UnityEngine;

/// <summary>
/// Static holder for who is signed in through the REST API.
///
/// Kept in PlayerPrefs under keys scoped by <see cref="NakamaConnection"/>, and
/// cleared explicitly on sign-out.
/// </summary>
public static class LaravelSession
{
    private const string TokenPref = "laravel.token";
    private const string CustomIdPref = "laravel.customId";
    private const string UsernamePref = "laravel.username";
    private const string IsGuestPref = "laravel.isGuest";
    private const string UserIdPref = "laravel.userId";

    public static bool IsLoggedIn => !string.IsNullOrEmpty(Token);

    public static string Token => Get(TokenPref);
    public static string NakamaCustomId => Get(CustomIdPref);
    public static string Username => Get(UsernamePref);
    /// <summary>
    /// Only "1" counts as guest. A missing key reads as an empty string and so as false.
    /// </summary>
    public static bool IsGuest => Get(IsGuestPref) == "1";
    public static long UserId
    {
        // A missing or unparsable id reads as 0.
        get { return long.TryParse(Get(UserIdPref), out long id) ? id : 0L; }
    }

    public static void Save(AuthResponse auth)
    {
        if (auth == null) return;

        Set(TokenPref, auth.Token);
        Set(CustomIdPref, auth.NakamaCustomId);
        Set(UsernamePref, auth.User?.Username);
        Set(IsGuestPref, auth.User != null && auth.User.IsGuest ? "1" : "0");
        // Missing user data is written as empty strings, so UserId then reads 0.
        Set(UserIdPref, auth.User != null ? auth.User.Id.ToString() : null);

        PlayerPrefs.Save();
    }

    public static void UpdateUser(UserDto user)
    {
        if (user == null) return;
        Set(UsernamePref, user.Username);
        Set(IsGuestPref, user.IsGuest ? "1" : "0");
        // A 0 id keeps the stored one instead of overwriting it.
        if (user.Id != 0) Set(UserIdPref, user.Id.ToString());
        PlayerPrefs.Save();
    }

    public static void Clear()
    {
        PlayerPrefs.DeleteKey(Key(TokenPref));
        PlayerPrefs.DeleteKey(Key(CustomIdPref));
        PlayerPrefs.DeleteKey(Key(UsernamePref));
        PlayerPrefs.DeleteKey(Key(IsGuestPref));
        PlayerPrefs.DeleteKey(Key(UserIdPref));
        PlayerPrefs.Save();
        // Also drops the wallet cache and moderation state so neither carries over to the next
        // account.
        Wallet.ClearServerCache();
        ModerationService.Clear();
    }

    private static string Key(string pref) => NakamaConnection.Instance.Scoped(pref);
    private static string Get(string pref) => PlayerPrefs.GetString(Key(pref), string.Empty);
    private static void Set(string pref, string value) =>
        PlayerPrefs.SetString(Key(pref), value ?? string.Empty);
}
