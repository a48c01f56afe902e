using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Keeps UI Toolkit content clear of the notch and the home-bar strip: measures
/// how far the device's safe area cuts into an element, and pads by it.
/// </summary>
public static class UITKSafeArea
{
    private const string TrackedClass = "safe-area-tracked";

    /// <summary>How far the unsafe margins reach into an element on each side, in panel units.</summary>
    public struct Edges
    {
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;
    }

    /// <summary>
    /// The unsafe margins inside <paramref name="element"/>'s box. Zero on every side while the
    /// element is off a panel or not laid out yet.
    /// </summary>
    public static Edges Measure(VisualElement element)
    {
        var edges = new Edges();
        if (element?.panel == null || Screen.width <= 0 || Screen.height <= 0) return edges;

        Rect panelRect = element.panel.visualTree.layout;
        Rect box = element.worldBound;
        if (!Valid(panelRect) || !Valid(box) || panelRect.width <= 0f || panelRect.height <= 0f) return edges;

        // Screen pixels run bottom-up, panel units top-down.
        float sx = panelRect.width / Screen.width;
        float sy = panelRect.height / Screen.height;
        Rect safe = Screen.safeArea;
        float safeLeft = safe.xMin * sx;
        float safeRight = safe.xMax * sx;
        float safeTop = (Screen.height - safe.yMax) * sy;
        float safeBottom = (Screen.height - safe.yMin) * sy;

        edges.Left = Mathf.Max(0f, safeLeft - box.xMin);
        edges.Right = Mathf.Max(0f, box.xMax - safeRight);
        edges.Top = Mathf.Max(0f, safeTop - box.yMin);
        edges.Bottom = Mathf.Max(0f, box.yMax - safeBottom);
        return edges;
    }

    /// <summary>
    /// Pads <paramref name="target"/> (or <paramref name="root"/> itself when null) by the unsafe
    /// margins inside <paramref name="root"/>.
    /// </summary>
    public static void Apply(VisualElement root, VisualElement target)
    {
        if (root == null) return;
        target ??= root;
        Edges edges = Measure(root);
        target.style.paddingLeft = edges.Left;
        target.style.paddingRight = edges.Right;
        target.style.paddingTop = edges.Top;
        target.style.paddingBottom = edges.Bottom;
    }

    /// <summary>Pads <paramref name="element"/> now and again whenever its geometry changes.</summary>
    public static void Track(VisualElement element)
    {
        if (element == null) return;
        Apply(element, null);
        if (element.ClassListContains(TrackedClass)) return;
        element.AddToClassList(TrackedClass);
        element.RegisterCallback<GeometryChangedEvent>(_ => Apply(element, null));
    }

    private static bool Valid(Rect rect) =>
        !float.IsNaN(rect.x) && !float.IsNaN(rect.y) && !float.IsNaN(rect.width) && !float.IsNaN(rect.height);
}
