using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A microphone drawn with the vector painter rather than an image: a capsule, a cradle under it,
/// a stand, and a red slash when muted.
///
/// Its painted size is its element's, so whoever places it sets width and height; nothing here does.
/// </summary>
[UxmlElement]
public partial class VoiceIcon : VisualElement
{
    [UxmlAttribute]
    public bool Muted
    {
        get => _muted;
        // Setting the same value returns early, so toggling to the current state asks for no
        // repaint.
        set { if (_muted == value) return; _muted = value; MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public Color IconColor
    {
        get => _iconColor;
        // Colours repaint on every set, even an equal one; only Muted checks for a change.
        set { _iconColor = value; MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public Color MutedColor
    {
        get => _mutedColor;
        set { _mutedColor = value; MarkDirtyRepaint(); }
    }

    // Muted until told otherwise.
    bool _muted = true;
    Color _iconColor = new Color(0.90f, 0.92f, 0.95f);
    Color _mutedColor = new Color(0.95f, 0.33f, 0.30f);

    public VoiceIcon()
    {
        // The icon takes no presses, so the button it sits in keeps every one.
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    void Draw(MeshGenerationContext ctx)
    {
        float w = contentRect.width;
        float h = contentRect.height;
        // An element not yet laid out, or collapsed, has no size to draw into; the painter would
        // get degenerate arcs.
        if (w < 1f || h < 1f) return;

        float side = Mathf.Min(w, h);
        float cx = w * 0.5f;
        // The drawing is a square of the shorter side, centred across and vertically; a 100x60
        // element draws in a 60x60 square starting 20 from its top.
        float top = (h - side) * 0.5f;

        Painter2D p = ctx.painter2D;
        p.fillColor = _iconColor;
        p.strokeColor = _iconColor;
        p.lineWidth = side * 0.09f;
        p.lineCap = LineCap.Round;

        // Capsule: straight sides, round at the top and the bottom.
        float bodyW = side * 0.36f;
        float bodyH = side * 0.54f;
        // The capsule's ends are half-circles of its own half-width, so bodyH must stay at least
        // bodyW or the two arcs overlap.
        float r = bodyW * 0.5f;
        float bodyTop = top + side * 0.02f;

        p.BeginPath();
        p.MoveTo(new Vector2(cx - r, bodyTop + r));
        p.Arc(new Vector2(cx, bodyTop + r), r, Angle.Degrees(180f), Angle.Degrees(360f));
        p.LineTo(new Vector2(cx + r, bodyTop + bodyH - r));
        p.Arc(new Vector2(cx, bodyTop + bodyH - r), r, Angle.Degrees(0f), Angle.Degrees(180f));
        p.ClosePath();
        p.Fill();

        // Cradle: the lower half of a circle around the capsule. Y runs down here, so 0 to 180
        // degrees sweeps through the bottom.
        p.BeginPath();
        p.Arc(new Vector2(cx, top + side * 0.42f), side * 0.30f, Angle.Degrees(0f), Angle.Degrees(180f));
        p.Stroke();

        // Stand and base.
        p.BeginPath();
        p.MoveTo(new Vector2(cx, top + side * 0.72f));
        p.LineTo(new Vector2(cx, top + side * 0.90f));
        p.MoveTo(new Vector2(cx - side * 0.18f, top + side * 0.92f));
        p.LineTo(new Vector2(cx + side * 0.18f, top + side * 0.92f));
        p.Stroke();

        // Everything above is drawn in both states; the slash is the only difference.
        if (!_muted) return;

        p.strokeColor = _mutedColor;
        // Slightly thicker than the icon's lines so the slash reads over the capsule.
        p.lineWidth = side * 0.10f;
        p.BeginPath();
        p.MoveTo(new Vector2(cx - side * 0.40f, top + side * 0.06f));
        p.LineTo(new Vector2(cx + side * 0.40f, top + side * 0.94f));
        p.Stroke();
    }
}
