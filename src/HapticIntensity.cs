/// <summary>
/// The player's haptics setting. The values are the cells of the settings
/// screen's "Haptics" segment, left to right.
/// </summary>
public enum HapticIntensity
{
    Off,
    Low,
    High,
}
