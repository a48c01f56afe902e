// What the text-mode device shows and how it is touched: the visible UI as text (UI Toolkit panels, then
// uGUI/TextMeshPro texts on active canvases), clicks and typing by element name, input actions by name.
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public static class Screens
{
    public static string Show()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"--- scene: {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
        sb.Append(UIText.Dump());
        foreach (var text in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.InstanceID))
            if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text)) sb.AppendLine($"[{text.name}] {text.text}");
        foreach (var button in Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.InstanceID))
            if (button.isActiveAndEnabled) sb.AppendLine($"({button.name})");
        return sb.ToString().TrimEnd();
    }

    public static bool Click(string name)
    {
        if (UIText.Click(name)) return true;
        var button = Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.InstanceID)
            .FirstOrDefault(b => b.name == name && b.isActiveAndEnabled && b.interactable);
        if (button == null) return false;
        button.onClick.Invoke();
        return true;
    }

    public static bool Type(string name, string text) => UIText.Type(name, text);

    public static bool Input(string action, string[] values)
    {
        if (string.IsNullOrEmpty(action)) return false;
        if (values.Length == 1 && values[0] == "release") { InputDriver.Release(action); return true; }
        InputDriver.Set(action, values.Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray());
        return true;
    }
}
