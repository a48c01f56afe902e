using UnityEngine.UIElements;

/// <summary>
/// A button whose press also moves the router to another screen, declared in UXML
/// so a screen's behaviour reads from its markup instead of being scattered
/// across C# callbacks.
///
/// The declaration alone does nothing - the screen reads these properties and
/// wires the click.
/// </summary>
[UxmlElement]
public class NavButton : Button
{
    /// <summary>The screen the press should go to, as its GameObject name.</summary>
    [UxmlAttribute]
    public string target { get; set; } = string.Empty;

    /// <summary>
    /// How the move to the target is made.
    /// </summary>
    [UxmlAttribute]
    public NavKind kind { get; set; }

    public NavButton()
    {
        // The "btn" class is added in the constructor, so each NavButton carries it however it is
        // created.
        AddToClassList("btn");
    }
}
