using System;
using UnityEngine.UIElements;

/// <summary>
/// Wires the NavButtons under an element to a handler. Each button is wired once:
/// whoever wires it first owns it, so a part of the tree reached twice does not
/// navigate twice.
/// </summary>
public static class UITKNav
{
    private const string WiredClass = "nav-wired";

    public static void Wire(VisualElement root, Action<NavButton> onNav)
    {
        if (root == null || onNav == null) return;

        root.Query<NavButton>().ForEach(nav =>
        {
            if (nav.ClassListContains(WiredClass)) return;
            nav.AddToClassList(WiredClass);
            nav.clicked += () => onNav(nav);
        });
    }
}
