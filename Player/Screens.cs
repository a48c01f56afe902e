// What the text-mode device shows and how it is touched: the visible UI as text, clicks and typing by
// element name, and input actions by name.
using System.Linq;
using System.Text;
using UnityEngine;

public static class Screens
{
    public static string Show()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"--- scene: {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
        return sb.ToString().TrimEnd();
    }

    public static bool Click(string name) => false;
    public static bool Type(string name, string text) => false;
    public static bool Input(string action, string[] values) => false;
}
