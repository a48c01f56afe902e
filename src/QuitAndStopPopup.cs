using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Confirmation before the app is quit. Confirming quits the application.
/// </summary>
public class QuitAndStopPopup : UITKPopup
{
    protected override void OnBind(VisualElement root)
    {
        var quit = root.Q<Button>("Quit");
        if (quit != null)
        {
            quit.clicked += Quit;
        }
    }

    /// <summary>
    /// Closes the whole app. Does nothing inside the editor, where Unity treats
    /// Application.Quit as a no-op; the build is what is being checked.
    /// </summary>
    private static void Quit()
    {
        // Application.Quit does nothing in the editor, so this only has an effect in a build.
        Application.Quit();
    }
}
