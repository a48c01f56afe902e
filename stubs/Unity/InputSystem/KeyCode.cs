// Stand-in for UnityEngine.KeyCode (the legacy key codes, also used by UI Toolkit key events).
namespace UnityEngine
{
    public enum KeyCode
    {
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha9 = 57,
        A = 97, F = 102, W = 119, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad9 = 265,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }
}
