using System.Collections.Generic;

/// <summary>
/// Registry for the identity providers the app offers on the login screen.
/// The login flow renders whatever this registry holds.
/// </summary>
public static class LoginProviders
{
    public static IReadOnlyList<ILoginProvider> All => Registered;

    /// <summary>
    /// Filled by the platform's sign-in integrations through <see cref="Register"/>, one provider per key.
    /// </summary>
    private static readonly List<ILoginProvider> Registered = new List<ILoginProvider>();

    /// <summary>Offers a provider; one registered earlier under the same key is replaced.</summary>
    public static void Register(ILoginProvider provider)
    {
        Registered.RemoveAll(p => p.ProviderKey == provider.ProviderKey);
        Registered.Add(provider);
    }
}
