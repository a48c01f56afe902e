/// <summary>
/// How a <see cref="NavButton"/> moves to its target: as a tab (the history is
/// dropped), pushed over the current screen (BACK returns to it), or back.
/// </summary>
public enum NavKind
{
    Tab,
    Push,
    Back,
}
