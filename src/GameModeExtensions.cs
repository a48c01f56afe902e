/// <summary>
/// Keys, sizes and display names for each <see cref="GameMode"/>.
/// </summary>
public static class GameModeExtensions
{
    /// <summary>The server-side key of an online mode, or null for solo.</summary>
    public static string ToModeKey(this GameMode mode)
    {
        // Solo has no key and falls to the default, so it gets null. FromModeKey maps these four
        // strings back, so the two switches must change together: "2v2" round-trips to TwoVsTwo.
        switch (mode)
        {
            case GameMode.OneVsOne:
                return "1v1";
            case GameMode.TwoVsTwo:
                return "2v2";
            case GameMode.FiveVsFive:
                return "5v5";
            case GameMode.FreeForAll:
                return "FFA";
            default:
                return null;
        }
    }

    /// <summary>Players on one side.</summary>
    public static int TeamSize(this GameMode mode)
    {
        switch (mode)
        {
            case GameMode.OneVsOne:
                return 1;
            case GameMode.TwoVsTwo:
                return 2;
            case GameMode.FiveVsFive:
                return 5;
            // Each free-for-all player is a side of one. This makes HasTeammates false here even
            // though the match holds four players.
            case GameMode.FreeForAll:
                return 1;
            // Solo, and any value not listed, counts as a side of one.
            default:
                return 1;
        }
    }

    /// <summary>Players in the whole match.</summary>
    public static int PlayerCount(this GameMode mode)
    {
        switch (mode)
        {
            case GameMode.OneVsOne:
                return 2;
            case GameMode.TwoVsTwo:
                return 4;
            case GameMode.FiveVsFive:
                return 10;
            // Four individuals, not two teams, so this is not TeamSize times two.
            case GameMode.FreeForAll:
                return 4;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Every value except Solo counts as online, including any value not listed in the switches
    /// above.
    /// </summary>
    public static bool IsOnline(this GameMode mode)
    {
        return mode != GameMode.Solo;
    }

    /// <summary>
    /// FreeForAll is left out because it has no teams. OneVsOne is in, although HasTeammates is
    /// false for it.
    /// </summary>
    public static bool IsTeamMode(this GameMode mode)
    {
        return mode == GameMode.OneVsOne || mode == GameMode.TwoVsTwo || mode == GameMode.FiveVsFive;
    }

    public static bool HasTeammates(this GameMode mode)
    {
        // Only TwoVsTwo (2) and FiveVsFive (5) pass, given the sizes from TeamSize.
        return mode.TeamSize() > 1;
    }

    public static string DisplayName(this GameMode mode)
    {
        switch (mode)
        {
            case GameMode.Solo:
                return L10n.Get("mode.solo");
            case GameMode.OneVsOne:
                return L10n.Get("mode.1v1");
            case GameMode.TwoVsTwo:
                return L10n.Get("mode.2v2");
            case GameMode.FiveVsFive:
                return L10n.Get("mode.5v5");
            case GameMode.FreeForAll:
                return L10n.Get("mode.ffa");
            // An unlisted value shows its enum name, unlocalised.
            default:
                return mode.ToString();
        }
    }

    /// <summary>The mode for a server-side key; anything unknown is solo.</summary>
    public static GameMode FromModeKey(string key)
    {
        // Matching is exact and case-sensitive, so "ffa", an empty string or null all give Solo.
        switch (key)
        {
            case "1v1":
                return GameMode.OneVsOne;
            case "2v2":
                return GameMode.TwoVsTwo;
            case "5v5":
                return GameMode.FiveVsFive;
            case "FFA":
                return GameMode.FreeForAll;
            default:
                return GameMode.Solo;
        }
    }
}
