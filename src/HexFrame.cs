using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A pointy-topped hexagon inscribed in its content box: outline and fill in one element.
/// </summary>
[UxmlElement]
public partial class HexFrame : VisualElement
{
    private Color _fillColor = new Color(0.09f, 0.09f, 0.12f);
    [UxmlAttribute]
    public Color FillColor { get => _fillColor; set { _fillColor = value; MarkDirtyRepaint(); } }

    private Color _strokeColor = new Color(0.3f, 0.3f, 0.34f);
    [UxmlAttribute]
    public Color StrokeColor { get => _strokeColor; set { _strokeColor = value; MarkDirtyRepaint(); } }

    private float _strokeWidth = 4f;
    [UxmlAttribute]
    public float StrokeWidth { get => _strokeWidth; set { _strokeWidth = Mathf.Max(0f, value); MarkDirtyRepaint(); } }

    public HexFrame()
    {
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    private void Draw(MeshGenerationContext ctx)
    {
        var rect = contentRect;
        if (rect.width < 1f || rect.height < 1f)
        {
            return;
        }

        // The outline is pulled in by half the stroke width so the stroke stays inside the content box.
        var stroke = _strokeColor.a > 0f ? _strokeWidth : 0f;
        var inset = stroke * 0.5f;
        var halfWidth = rect.width * 0.5f;
        var halfHeight = rect.height * 0.25f; // the side vertices sit a quarter of the height in from top and bottom
        // Shifts each slanted edge inward by the inset along its normal. The edge satisfies
        // x/halfWidth + y/halfHeight = 1, so the shift in that sum is inset times the length of
        // its gradient.
        var delta = inset * Mathf.Sqrt(1 / (halfWidth * halfWidth) + 1 / (halfHeight * halfHeight));
        // Past this point the inset outline would collapse or turn inside out, so nothing is
        // drawn.
        if (inset >= halfWidth || delta >= 1f)
        {
            return;
        }

        var left = rect.xMin + inset;
        var right = rect.xMax - inset;
        var center = rect.center.x;
        // Top and bottom vertices move in by halfHeight times delta; side vertices also account
        // for the vertical walls moving in by the inset.
        var everyChord = halfHeight * delta;
        var everySide = halfHeight * (1f + delta - inset / halfWidth);
        var path = ctx.painter2D;
        path.BeginPath();
        path.MoveTo(new Vector2(center, rect.yMin + everyChord));
        path.LineTo(new Vector2(right, rect.yMin + everySide));
        path.LineTo(new Vector2(right, rect.yMax - everySide));
        path.LineTo(new Vector2(center, rect.yMax - everyChord));
        path.LineTo(new Vector2(left, rect.yMax - everySide));
        path.LineTo(new Vector2(left, rect.yMin + everySide));
        path.ClosePath();

        if (_fillColor.a > 0f)
        {
            path.fillColor = _fillColor;
            path.Fill();
        }
        if (stroke > 0f)
        {
            path.strokeColor = _strokeColor;
            path.lineWidth = stroke;
            // Miter joins keep the points sharp, which the inset calculation assumes for its
            // corner positions.
            path.lineJoin = LineJoin.Miter;
            path.Stroke();
        }
    }
}
