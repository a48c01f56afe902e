/// <summary>
/// What the player is playing. Solo is the default: a practice run that never
/// touches the matchmaker. The online modes map to the server's keys through
/// <see cref="GameModeExtensions"/>.
/// </summary>
public enum GameMode
{
    Solo,
    SoloWorld,
    OneVsOne,
    TwoVsTwo,
    FiveVsFive,
    FreeForAll,
}
