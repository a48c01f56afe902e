using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Marks a document root with the device's tier, so the style sheets can drop the
/// costly effects (blurs, soft shadows, animated glows) on modest hardware.
/// </summary>
public static class UITKQuality
{
    private const string LowClass = "quality--low";
    private const string HighClass = "quality--high";

    // Below either of these a device counts as modest.
    private const int MinMemoryMb = 3072;
    private const int MinProcessors = 4;

    private static bool IsLow =>
        SystemInfo.systemMemorySize < MinMemoryMb || SystemInfo.processorCount < MinProcessors;

    public static void Apply(VisualElement root)
    {
        if (root == null) return;
        bool low = IsLow;
        root.EnableInClassList(LowClass, low);
        root.EnableInClassList(HighClass, !low);
    }
}
