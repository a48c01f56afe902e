using System;

/// <summary>
/// What a popup is shown with. Popups read their own subclass of it; this base
/// carries only what every popup may have: something to run once it has closed.
/// </summary>
public class UITKPopupData
{
    private readonly Action _onClosed;

    public UITKPopupData()
    {
    }

    /// <param name="onClosed">Runs after the popup has closed, however it was closed.</param>
    public UITKPopupData(Action onClosed)
    {
        _onClosed = onClosed;
    }

    internal void Closed() => _onClosed?.Invoke();
}
