using System.Threading.Tasks;

/// <summary>
/// One identity provider the sign-in screens can offer (Google Play, Apple, ...).
/// Registered in <see cref="LoginProviders"/>; AuthFlow finds it by key.
/// </summary>
public interface ILoginProvider
{
    /// <summary>The key the server knows the provider by, e.g. "google_play".</summary>
    string ProviderKey { get; }

    /// <summary>Whether the provider can sign in on this device right now.</summary>
    bool IsAvailable { get; }

    /// <summary>Runs the provider's own sign-in and hands back what the server checks.</summary>
    Task<SocialCredential> SignInAsync();
}
