/*
 * Draws a vignette overlay that is transparent in the middle and shades each edge with GlowColor,
 * fading to nothing over a clamped depth. Setting either property asks for a repaint, which runs
 * Draw. Draw writes four gradient strips into one mesh, using Quad to add each strip's vertices
 * and triangles.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Edge vignette: transparent through the whole center, fading to GlowColor along each of the four edges (inward Depth).
/// </summary>
[UxmlElement]
public partial class EdgeGlow : VisualElement
{
    private Color _glowColor = new Color(0.95f, 0.38f, 0.16f, 0.7f);
    [UxmlAttribute]
    public Color GlowColor { get => _glowColor; set { _glowColor = value; MarkDirtyRepaint(); } }

    private float _depth = 120f;
    /// <summary>How far from each edge the glow extends, in pixels (clamped to half the element's shortest side).</summary>
    [UxmlAttribute]
    public float Depth { get => _depth; set { _depth = Mathf.Max(0f, value); MarkDirtyRepaint(); } }

    public EdgeGlow()
    {
        // Pointer events pass through this overlay to the elements beneath it.
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    private void Draw(MeshGenerationContext ctx)
    {
        var rect = contentRect;
        // With a sub-pixel size or zero depth, nothing is allocated or drawn.
        if (rect.width < 1f || rect.height < 1f || _depth <= 0f)
        {
            return;
        }

        // Depth is capped so strips on opposite sides never cross: a 300×200 element with Depth
        // 120 gets d = min(120, 100) = 100.
        var d = Mathf.Min(_depth, Mathf.Min(rect.width, rect.height) * 0.5f);
        Color32 solid = _glowColor;
        // Keeping the RGB and zeroing only alpha means the gradient fades in opacity rather than
        // toward black.
        Color32 clear = new Color(_glowColor.r, _glowColor.g, _glowColor.b, 0f);

        // Four quads need 4 vertices and 6 indices each, so 16 and 24.
        var mesh = ctx.Allocate(16, 24);
        // Running base index, which Quad advances by 4 per strip so each strip's indices point at
        // its own vertices.
        ushort next = 0;
        Quad(mesh, ref next,
             new Vector2(0, 0), new Vector2(rect.width, 0), new Vector2(rect.width, d), new Vector2(0, d),
             solid, solid, clear, clear); // top
        Quad(mesh, ref next,
             new Vector2(0, rect.height - d), new Vector2(rect.width, rect.height - d), new Vector2(rect.width, rect.height), new Vector2(0, rect.height),
             clear, clear, solid, solid); // bottom
        // The side strips span the full height and overlap the top and bottom strips, so both
        // gradients layer in the corners.
        Quad(mesh, ref next,
             new Vector2(0, 0), new Vector2(d, 0), new Vector2(d, rect.height), new Vector2(0, rect.height),
             solid, clear, clear, solid); // left
        Quad(mesh, ref next,
             new Vector2(rect.width - d, 0), new Vector2(rect.width, 0), new Vector2(rect.width, rect.height), new Vector2(rect.width - d, rect.height),
             clear, solid, solid, clear); // right
    }

    private static void Quad(MeshWriteData mesh, ref ushort next,
                             Vector2 topLeft, Vector2 topRight, Vector2 bottomRight, Vector2 bottomLeft,
                             Color32 topLeftColor, Color32 topRightColor, Color32 bottomRightColor, Color32 bottomLeftColor)
    {
        mesh.SetNextVertex(new Vertex { position = new Vector3(topLeft.x, topLeft.y, Vertex.nearZ), tint = topLeftColor });
        mesh.SetNextVertex(new Vertex { position = new Vector3(topRight.x, topRight.y, Vertex.nearZ), tint = topRightColor });
        mesh.SetNextVertex(new Vertex { position = new Vector3(bottomRight.x, bottomRight.y, Vertex.nearZ), tint = bottomRightColor });
        mesh.SetNextVertex(new Vertex { position = new Vector3(bottomLeft.x, bottomLeft.y, Vertex.nearZ), tint = bottomLeftColor });
        // Two triangles, (TL, TR, BR) and (TL, BR, BL), cover the quad.
        mesh.SetNextIndex(next);
        mesh.SetNextIndex((ushort)(next + 1));
        mesh.SetNextIndex((ushort)(next + 2));
        mesh.SetNextIndex(next);
        mesh.SetNextIndex((ushort)(next + 2));
        mesh.SetNextIndex((ushort)(next + 3));
        next += 4;
    }
}
