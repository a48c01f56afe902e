using System.Collections.Generic;
using UnityEngine.UIElements;

/// <summary>
/// Makes screen and popup elements from their templates, into a layer of the document.
/// </summary>
public static class UITKTemplates
{
    /// <summary>
    /// An instance of <paramref name="template"/> named <paramref name="name"/>, filling
    /// <paramref name="parent"/>. An earlier instance of the same name in that layer is replaced.
    /// Null when there is no template or no layer to put it in.
    /// </summary>
    public static VisualElement Instantiate(VisualTreeAsset template, VisualElement parent, string name)
    {
        if (template == null || parent == null) return null;

        var stale = new List<VisualElement>();
        foreach (VisualElement child in parent.Children())
        {
            if (child.name == name) stale.Add(child);
        }
        foreach (VisualElement child in stale) child.RemoveFromHierarchy();

        VisualElement element = template.Instantiate();
        element.name = name;
        element.style.position = Position.Absolute;
        element.style.left = 0f;
        element.style.top = 0f;
        element.style.right = 0f;
        element.style.bottom = 0f;
        parent.Add(element);
        return element;
    }

    /// <summary>
    /// The element of a templated <paramref name="screen"/> in <paramref name="layer"/>: the one it
    /// already has there, or a new instance of its template.
    /// </summary>
    public static VisualElement Materialise(UITKScreen screen, VisualElement layer)
    {
        if (screen == null || screen.Template == null || layer == null) return null;
        if (screen.Root != null && screen.Root.parent == layer) return screen.Root;
        return Instantiate(screen.Template, layer, screen.ScreenName);
    }
}
