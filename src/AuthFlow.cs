using System;
using System.Linq;
using System.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// Signs a player in, end to end: provider credential, then Laravel, then the
/// game server, then it loads what they own. Each auth screen calls into this
/// instead of driving those services itself, so the sequence lives in one place.
///
/// It owns whether a sign-in is in flight, because every auth screen needs to
/// grey its buttons while that is true and none of them should have their own
/// idea of it.
/// </summary>
public static class AuthFlow
{
    public static bool IsBusy { get; private set; }

    public static event Action<string> StatusChanged;
    public static event Action<bool> BusyChanged;

    /// <summary>A session is established and the game server is connected.</summary>
    public static event Action Completed;

    /// <summary>
    /// The connection config. The scene's MatchmakingService holds the one asset
    /// reference, and the game server URL for RPCs lives there too rather than in
    /// a second setting you could forget to match.
    /// </summary>
    public static OnlineConfig Config
    {
        get
        {
            // Null when no NetworkManager exists yet or it has no MatchmakingService, and that
            // null is what reaches the API and connection.
            MatchmakingService service =
                NetworkManager.singleton != null ? NetworkManager.singleton.GetComponent<MatchmakingService>() : null;

            return service != null ? service.Config : null;
        }
    }

    public static void ConfigureApi()
    {
        LaravelApi.Configure(Config);
    }

    /// <summary>
    /// Runs a sign-in attempt and reports its outcome as the status line. Error
    /// handling lives here so every screen does not carry its own copy.
    /// </summary>
    public static async Task RunAsync(Func<Task> flow)
    {
        // A second call while one runs returns at once without running its flow or reporting
        // anything.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        BusyChanged?.Invoke(true);
        // Clears the last error so a new attempt does not show an old failure.
        SetStatus(string.Empty);

        try
        {
            await flow();
        }
        catch (LaravelApiException exception)
        {
            // Laravel errors carry a message meant for the player; anything else gets a generic
            // line and is logged.
            GameFeel.UiError();
            SetStatus(exception.Message);
        }
        catch (Exception exception)
        {
            GameFeel.UiError();
            SetStatus(L10n.Get("auth.error.try_again"));
            Debug.LogError($"AuthFlow: {exception}");
        }
        finally
        {
            // Always cleared, so a failing flow cannot leave every auth screen greyed out.
            IsBusy = false;
            BusyChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Sign in with no account at all, keyed to this device's id.
    /// </summary>
    public static async Task GuestAsync()
    {
        SetStatus(L10n.Get("auth.status.signing_in"));
        ConfigureApi();

        string deviceId = NakamaConnection.Instance.GetOrCreateDeviceId();

        AuthResponse auth = await LaravelApi.PostAsync<object, AuthResponse>("/auth/guest", new { device_id = deviceId });
        await CompleteSignInAsync(auth);
    }

    public static async Task SocialAsync(string providerKey)
    {
        ILoginProvider provider = LoginProviders.All.FirstOrDefault(p => p.ProviderKey == providerKey);

        // An unknown provider key ends the attempt with no status and no error.
        if (provider == null)
        {
            return;
        }

        // The provider step runs before the status line changes, so any provider UI appears first.
        SocialCredential credential = await provider.SignInAsync();

        SetStatus(L10n.Get("auth.status.signing_in"));
        ConfigureApi();

        AuthResponse auth = await LaravelApi.PostAsync<object, AuthResponse>("/auth/social",
            new { provider = credential.Provider, token = credential.Token });

        await CompleteSignInAsync(auth);
    }

    public static bool IsProviderAvailable(string providerKey)
    {
        ILoginProvider provider = LoginProviders.All.FirstOrDefault(p => p.ProviderKey == providerKey);
        return provider != null && provider.IsAvailable;
    }

    /// <summary>
    /// The label for a provider, short form.
    /// </summary>
    public static string DisplayNameFor(string providerKey)
    {
        switch (providerKey)
        {
            case "google_play":
                return "Google";
            case "apple":
                return "Apple";
            case "facebook":
                return "Facebook";
            default:
                return providerKey;
        }
    }

    /// <summary>
    /// Stores the session, then authenticates to Nakama and loads the player's
    /// wallet before the home screen is shown.
    ///
    /// Connecting here is a hard requirement, not a nicety. The game server
    /// holds everything that has value, and every action after this point
    /// calls into it, so a failed connection fails the sign-in.
    /// </summary>
    public static async Task CompleteSignInAsync(AuthResponse auth)
    {
        // The session is saved before the connection is tried, so a failed connection still leaves
        // it stored.
        LaravelSession.Save(auth);

        // Before anything else that can fail, because this is what decides
        // whether the failure below is "check your connection" or the truth
        // about the account. A banned account is still signed in, so it still
        // reaches here, and still connects, so the player can read why.
        ModerationService.Apply(auth?.User);

        SetStatus(L10n.Get("auth.status.connecting"));

        // Drop any session from an earlier sign-in, so the game server is
        // authenticated as the account that just signed in.
        NakamaConnection.Instance.ClearSession();

        bool connected = await NakamaConnection.Instance.ConnectAsync(Config);

        if (!connected)
        {
            // Thrown so RunAsync reports it, but as a generic exception its text is logged and a
            // localized retry line is shown.
            throw new Exception("Signed in, but could not reach the game server. Check your connection and try again.");
        }

        SetStatus(L10n.Get("auth.status.loading_profile"));
        // Completed fires only after the wallet loads, so the home screen opens with balances in
        // place.
        await WalletService.RefreshAsync();

        Completed?.Invoke();
    }

    public static void SetStatus(string message)
    {
        StatusChanged?.Invoke(message);
    }
}
