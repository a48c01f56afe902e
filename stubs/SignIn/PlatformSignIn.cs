// Stand-in for the platform sign-in SDKs (Google Play Games, Sign in with Apple, Facebook Login):
// each provider "signs in" at once as this device's platform account and hands back the token the
// backend stand-in accepts, "standin.<provider>.<player id>". Compile it beside Assembly-CSharp
// (the player, the tests) and call PlatformSignIn.Install() to register the three providers.
using System.Threading.Tasks;
using UnityEngine;

public static class PlatformSignIn
{
    public static readonly string[] ProviderKeys = { "google_play", "apple", "facebook" };

    /// <summary>Registers every stand-in provider with LoginProviders; safe to call again.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Install()
    {
        foreach (string key in ProviderKeys) LoginProviders.Register(new Provider(key));
    }

    /// <summary>
    /// What the next sign-in with a provider does: null signs in as this device's account;
    /// anything else is the player id to sign in as. Lets a run act as another platform account.
    /// </summary>
    public static string NextPlayerId;

    /// <summary>False makes every provider report itself unavailable (a device without them).</summary>
    public static bool Available = true;

    private sealed class Provider : ILoginProvider
    {
        public Provider(string key) { ProviderKey = key; }

        public string ProviderKey { get; }

        public bool IsAvailable => Available;

        public Task<SocialCredential> SignInAsync()
        {
            string player = NextPlayerId;
            NextPlayerId = null;
            if (string.IsNullOrEmpty(player)) player = NakamaConnection.Instance.GetOrCreateDeviceId();
            Debug.Log($"PlatformSignIn: signed in to {ProviderKey} as {player}.");
            return Task.FromResult(new SocialCredential { Provider = ProviderKey, Token = $"standin.{ProviderKey}.{player}" });
        }
    }
}
