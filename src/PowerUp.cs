/// <summary>
/// The gear a runner can use. The values are indexes - timers, the replicated
/// bit mask and the charge keys are all laid out by them - so they run 0..7
/// without gaps: the bag first, in the tray's order, then the world-found gear.
/// </summary>
public enum PowerUp
{
    Dash,
    DoubleJump,
    Sticky,
    Cloak,
    Juice,
    Smoke,
    Freeze,
    Swap,
}
