using UnityEngine.UIElements;

// The language pick: English or Arabic. Choosing one selects it and closes the popup.
public class LanguagePopup : UITKPopup
{
    protected override void OnBind(VisualElement root)
    {
        // A missing button is skipped, so a template without one of them still binds.
        Wire(root.Q<Button>("English"), "en");
        Wire(root.Q<Button>("Arabic"), "ar");
    }

    private void Wire(Button button, string code)
    {
        if (button == null) return;
        button.clicked += () =>
        {
            L10n.Select(code);
            Hide();
        };
    }
}
