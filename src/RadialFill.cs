using UnityEngine;
using UnityEngine.UIElements;

/// A ring gauge with visible gaps between segments so the stamina
/// countdown reads as discrete bites instead of a smooth drain.
[UxmlElement]
public partial class RadialFill : VisualElement
{
    /// How much of the gauge is shown, 0 to 1. The segments between '0' and
    /// this value fill up; the rest stay dark.
    [UxmlAttribute]
    public float Value { get => _value; set
    {
        value = UnityEngine.Mathf.Clamp01(value);
        if (UnityEngine.Mathf.Approximately(_value, value)) return;
        _value = value;
        MarkDirtyRepaint();
    } }

    /// Degrees, measured clockwise from the top of the circle.
    [UxmlAttribute]
    public float StartAngle { get => _startAngle; set { _startAngle = value; MarkDirtyRepaint(); } }

    /// How far round it goes. Negative sweeps counter-clockwise.
    [UxmlAttribute]
    public float Sweep { get => _sweep; set { _sweep = value; MarkDirtyRepaint(); } }

    [UxmlAttribute]
    public float Thickness { get => _thickness; set { _thickness = UnityEngine.Mathf.Max(0, value); MarkDirtyRepaint(); } }

    [UxmlAttribute]
    public int Segments { get => _segments; set { _segments = UnityEngine.Mathf.Max(1, value); MarkDirtyRepaint(); } }

    /// Blank angle between one segment and the next. Keeps them reading as
    /// separate bites rather than a solid band.
    [UxmlAttribute]
    public float GapDegrees { get => _gapDegrees; set { _gapDegrees = UnityEngine.Mathf.Max(0, value); MarkDirtyRepaint(); } }

    [UxmlAttribute]
    public Color FillColor { get => _fillColor; set { if (_fillColor == value) return; _fillColor = value; MarkDirtyRepaint(); } }

    [UxmlAttribute]
    public Color TrackColor { get => _trackColor; set { _trackColor = value; MarkDirtyRepaint(); } }

    private float _value = 1f;
    private float _startAngle = 90f;
    private float _sweep = -135f;
    private float _thickness = 12f;
    private int _segments = 7;
    private float _gapDegrees = 3f;
    private Color _fillColor = new(0.35f, 0.78f, 0.93f);
    private Color _trackColor = new(0.1f, 0.1f, 0.13f, 0.8f);

    public RadialFill()
    {
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    private void Draw(MeshGenerationContext ctx)
    {
        float w = contentRect.width;
        float h = contentRect.height;
        if (w < 1 || h < 1) return;

        // The stroke is centred on the radius, so half the thickness is taken off to keep the ring
        // inside the box: a 100 by 80 box with thickness 12 gives radius 34.
        float radius = UnityEngine.Mathf.Min(w, h) * 0.5f - _thickness * 0.5f;
        if (radius <= 0 || _thickness <= 0) return;

        Painter2D p = ctx.painter2D;
        Vector2 centre = new(w * 0.5f, h * 0.5f);

        p.lineWidth = _thickness;
        p.lineCap = LineCap.Butt;

        // Each segment spans an equal share of the sweep. With the defaults, -135 over 7 segments
        // gives about -19.3 degrees each.
        float stride = _sweep / _segments;
        // The gap is split between both ends of a segment and signed to follow the sweep, so gaps
        // shrink segments inward whichever way the ring runs. A single segment has no neighbour
        // and gets no gap.
        float gap = _segments > 1 ? UnityEngine.Mathf.Sign(_sweep) * _gapDegrees * 0.5f : 0f;
        // With the default start 90, sweep -135 and value 0.5, the fill ends at 22.5 degrees.
        float filledTo = _startAngle + _sweep * _value;
        // Comparisons below flip with the sweep direction, since a counter-clockwise ring has
        // angles decreasing toward its end.
        bool outward = _sweep >= 0;

        for (int i = 0; i < _segments; i++)
        {
            float a = _startAngle + stride * i + gap;
            float b = _startAngle + stride * (i + 1) - gap;

            // The track is drawn under every segment first, so the filled arc painted next covers
            // it only as far as the value reaches.
            Arc(p, centre, radius, a, b, _trackColor);

            // `value` lands partway through a segment whenever stamina drains
            // continuously rather than in whole bites, so this segment may be
            // filled from part of its span only.
            float filledEnd = outward ? UnityEngine.Mathf.Min(b, filledTo) : UnityEngine.Mathf.Max(b, filledTo);
            // A segment wholly beyond the filled point gets no fill arc at all.
            if (outward ? filledEnd > a : filledEnd < a)
                Arc(p, centre, radius, a, filledEnd, _fillColor);
        }
    }

    private static void Arc(Painter2D painter, Vector2 centre, float radius, float from, float to, Color color)
    {
        // Fully transparent or zero-length arcs are skipped rather than stroked.
        if (color.a <= 0 || UnityEngine.Mathf.Approximately(from, to)) return;

        painter.strokeColor = color;
        painter.BeginPath();
        painter.Arc(centre, radius,
            Angle.Degrees(from), Angle.Degrees(to),
            to > from ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
        painter.Stroke();
    }
}
