/// <summary>
/// A UI Toolkit document that holds screens and popups (the home, the customizer,
/// the match overlay). Screens find it with GetComponentInParent to raise popups.
/// </summary>
public interface IUITKHost
{
    UITKPopupRouter Popups { get; }
}
