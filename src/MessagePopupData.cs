using System;

/// <summary>
/// What MessagePopup shows, and what its buttons do when pressed.
/// </summary>
public class MessagePopupData : UITKPopupData
{
    /// <summary>
    /// The default text is resolved once, when the data object is created, in the language active
    /// at that moment.
    /// </summary>
    public string Title = L10n.Get("common.something_wrong");
    public string Body = string.Empty;

    /// <summary>Primary button label.</summary>
    public string Primary = L10n.Get("common.ok");

    /// <summary>Secondary button label, empty to hide that button.</summary>
    public string Secondary = string.Empty;

    /// <summary>
    /// Styling modifier applied to the root, for tinting one prompt apart
    /// from the rest without another asset.
    /// </summary>
    public string Style = "error";

    /// <summary>Ran after the popup has closed from the primary button.</summary>
    public Action OnPrimary;

    /// <summary>Ran after the popup has closed from the secondary button.</summary>
    public Action OnSecondary;
}
