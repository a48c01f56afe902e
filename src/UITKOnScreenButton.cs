using UnityEngine;
using UnityEngine.InputSystem.Layouts;

/// <summary>
/// An on-screen Button, for the buttons baked into the run and duel HUD.
/// </summary>
public class UITKOnScreenButton : UITKOnScreenControl
{
    [InputControl(layout = "Button")]
    [SerializeField] private string m_ControlPath;

    protected override string controlPathInternal
    {
        get => m_ControlPath;
        set => m_ControlPath = value;
    }

    protected override void Press(Vector2 local)
    {
        // Held down reads as 1, released as 0.
        SendValueToControl(1.0f);
    }

    protected override void Released()
    {
        SendValueToControl(0.0f);
    }
}
