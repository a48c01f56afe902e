using TELVOVIO.Audio;
using UnityEngine.UIElements;

/// <summary>
/// Plays a UI sound and a selection haptic when a UI Toolkit button, or an
/// element styled as one, is pressed.
/// </summary>
public static class UITKButtonFeedback
{
    private const string RegisteredClass = "button-feedback-registered";

    public static void Attach(VisualElement root)
    {
        // The class marks a registered root, so attaching twice does not play feedback twice.
        if (root == null || root.ClassListContains(RegisteredClass))
        {
            return;
        }
        root.AddToClassList(RegisteredClass);
        root.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
    }

    private static void OnPointerDown(PointerDownEvent evt)
    {
        if (evt.target is not VisualElement element)
        {
            return;
        }
        // A press on a button's child, such as its label, still counts as pressing that button.
        Button button = element as Button ?? element.GetFirstAncestorOfType<Button>();
        if (button == null && !element.ClassListContains("btn"))
        {
            return;
        }
        // Disabled buttons stay silent; elements styled "btn" without a Button have no enabled
        // check here.
        if (button != null && !button.enabledInHierarchy)
        {
            return;
        }
        bool back = (button ?? element).ClassListContains("btn--back");
        AudioManager.Instance.PlayUi(back ? UiSound.Back : UiSound.Click);
        Haptics.Play(HapticImpact.Selection);
    }
}
