using System.Collections.Generic;

/// <summary>
/// Registry for the identity providers the app offers on the login screen.
/// The login flow renders whatever this registry holds.
/// </summary>
public static class LoginProviders
{
    public static IReadOnlyList<ILoginProvider> All => Registered;

    /// <summary>
    /// Nothing in the shown code adds to this list, so All is empty unless providers are registered
    /// elsewhere.
    /// </summary>
    private static readonly List<ILoginProvider> Registered = new List<ILoginProvider>();
}
