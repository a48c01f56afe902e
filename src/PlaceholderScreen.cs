using UnityEngine.UIElements;

/// <summary>
/// A finished-looking screen with nothing behind it yet. The markup already
/// carries everything the panel needs, so a section is reachable and reads as
/// intended before its logic exists.
///
/// One class covers every unbuilt section - the panel each one holds differs,
/// but the screen does not, so each gets its own asset rather than its own
/// copy of this.
/// </summary>
public class PlaceholderScreen : UITKScreen
{
    protected override void OnBind(VisualElement root)
    {
        // Nothing to resolve until the section has behaviour worth writing.
    }
}
