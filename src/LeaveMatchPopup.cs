using UnityEngine.UIElements;

/// <summary>
/// Leaving a match: confirm, then go home. When opened from the pause panel, staying returns to it.
/// </summary>
public class LeaveMatchPopup : UITKPopup
{
    private bool _leaving;
    private bool _fromPause;

    protected override void OnBind(VisualElement root)
    {
        Button stay = root.Q<Button>("Stay");
        if (stay != null) stay.clicked += Stay;
        Button leave = root.Q<Button>("Leave");
        if (leave != null) leave.clicked += Leave;
    }

    public override void OnShow(UITKPopupData data)
    {
        // OnShow resets the guard, so a reused popup can leave again.
        _leaving = false;
        _fromPause = data is LeaveMatchPopupData d && d.FromPause;
    }

    private void Stay()
    {
        // Opened from pause: go back to it.
        if (_fromPause)
        {
            // Back to pause without hiding through the router; ShowPause is expected to replace
            // this popup.
            MatchUI.Instance?.ShowPause();
            return;
        }
        Router?.HideCurrent(null);
    }

    private void Leave()
    {
        // Stops a double click from calling MatchExit.Leave twice.
        if (_leaving) return;
        _leaving = true;
        MatchExit.Leave("Home");
    }
}

/// <summary>Whether the popup was opened from the pause panel.</summary>
public class LeaveMatchPopupData : UITKPopupData
{
    /// <summary>
    /// Data of any other type, or no data, counts as not from pause.
    /// </summary>
    public bool FromPause;
}
