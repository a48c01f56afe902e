using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The step before finding a match. The mode picked here is recorded in
/// GlobalScript, so playing from this screen queues the mode it shows rather
/// than whatever was queried last.
///
/// Picking a mode records it and moves straight on; there is nothing to
/// commit in between.
/// </summary>
public class ModeSelectionScreen : UITKScreen
{
    [Tooltip("Screen shown once a mode is chosen. Falls back to the coming-soon "
           + "screen while the searching screen does not exist yet.")]
    [SerializeField] private string queueScreen = "Searching";

    [SerializeField] private string fallbackScreen = "ComingSoon";

    protected override void OnBind(VisualElement root)
    {
        Wire(root, "OneVsOne", GameMode.OneVsOne);
        Wire(root, "TwoVsTwo", GameMode.TwoVsTwo);
        Wire(root, "FiveVsFive", GameMode.FiveVsFive);
    }

    private void Wire(VisualElement root, string elementName, GameMode mode)
    {
        var button = root.Q<Button>(elementName);
        if (button == null)
        {
            return;
        }

        button.clicked += () => Choose(mode);
    }

    private void Choose(GameMode mode)
    {
        // Clicks that arrive while the router refuses input are dropped.
        if (Router == null || !Router.CanClick)
        {
            return;
        }

        // First, because the next screen reads the mode from here rather
        // than taking it as a parameter.
        GlobalScript.CurrentGameMode = mode;

        // The fallback screen is used only when the queue screen cannot be found.
        var queue = Router.ScreenByName(queueScreen) ?? Router.ScreenByName(fallbackScreen);
        if (queue == null)
        {
            Debug.LogWarning($"ModeSelectionScreen: no screen called '{queueScreen}', so {mode.DisplayName()} has nowhere to go.", this);
            return;
        }

        // Whatever true means here is decided by the router, not by this screen.
        Router.ChangeScreen(queue, true);
    }
}
