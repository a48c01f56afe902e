/// <summary>
/// Picks a player's placeholder avatar from a list by their user id, so the same player shows
/// the same icon on every board and every refresh, and neighbouring ids get different icons.
/// </summary>
public static class AvatarIconLookup
{
    /// <summary>An index in 0..count-1 for this user (0 when the list is empty).</summary>
    public static int IndexFor(long userId, int count)
    {
        if (count <= 1) return 0;
        // A 64-bit mix (splitmix64's finaliser) so ids 1, 2, 3 do not walk the list in order.
        ulong x = unchecked((ulong)userId);
        x ^= x >> 30; x = unchecked(x * 0xbf58476d1ce4e5b9UL);
        x ^= x >> 27; x = unchecked(x * 0x94d049bb133111ebUL);
        x ^= x >> 31;
        return (int)(x % (ulong)count);
    }
}
