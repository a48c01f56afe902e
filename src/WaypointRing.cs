using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The HUD's waypoint ring: a band of three colours blended around a fixed centre, masked by a
/// texture, and turned about that centre.
///
/// The mesh is only built when the element repaints; Spin turns the whole element with a style
/// rotation, so turning needs no new mesh. The speed is in turns a second, so the motion follows
/// real time rather than frames.
///
/// The mask, the colours and the speed come from the style sheet as custom properties.
/// </summary>
public class WaypointRing : VisualElement
{
    const int Segments = 64;
    const float InnerRadius = 0.8f;

    static readonly CustomStyleProperty<Texture2D> MaskProperty =
        new CustomStyleProperty<Texture2D>("--ring-mask");
    /// <summary>
    /// Same property name as the texture one: the style sheet may give the mask as a texture or as
    /// a sprite, and the texture form wins.
    /// </summary>
    static readonly CustomStyleProperty<Sprite> MaskSpriteProperty =
        new CustomStyleProperty<Sprite>("--ring-mask");
    static readonly CustomStyleProperty<Color> ColorAProperty =
        new CustomStyleProperty<Color>("--ring-color-a");
    static readonly CustomStyleProperty<Color> ColorBProperty =
        new CustomStyleProperty<Color>("--ring-color-b");
    static readonly CustomStyleProperty<Color> ColorCProperty =
        new CustomStyleProperty<Color>("--ring-color-c");
    static readonly CustomStyleProperty<float> SpeedProperty =
        new CustomStyleProperty<float>("--ring-speed");

    Texture2D _mask;
    /// <summary>
    /// Kept wrapped so the float never grows large enough to lose precision over a long session.
    /// </summary>
    float _turn; // Rotations about the centre, in [0, 1), changed by Spin.
    Color _colorA = new Color(1f, 0.4862745f, 0.15294118f);
    Color _colorB = new Color(1f, 0.77254903f, 0.14901961f);
    Color _colorC = new Color(0f, 0.81568635f, 0.77647066f);
    float _speed = 0.5f; // Rotations a second; --ring-speed overrides it.

    public WaypointRing()
    {
        // Decoration only: presses go through to what lies beneath.
        this.pickingMode = PickingMode.Ignore;
        RegisterCallback<CustomStyleResolvedEvent>(OnStylesResolved);
        generateVisualContent += Draw;
    }

    /// <summary>
    /// Advances the turn. The caller passes real seconds; this is the one place the animation
    /// meets time, and _speed converts it to turns.
    /// </summary>
    public void Spin(float seconds)
    {
        // Repeat keeps the turn in [0, 1) even for a negative speed or seconds, so a reversed ring
        // still wraps.
        _turn = Mathf.Repeat(_turn + seconds * _speed, 1f);
        style.rotate = new Rotate(Angle.Degrees(_turn * 360f));
    }

    void OnStylesResolved(CustomStyleResolvedEvent evt)
    {
        var cs = evt.customStyle;
        if (cs.TryGetValue(MaskProperty, out Texture2D tex))
            _mask = tex;
        else if (cs.TryGetValue(MaskSpriteProperty, out Sprite spr) && spr != null)
            _mask = spr.texture;
        if (cs.TryGetValue(ColorAProperty, out Color a)) _colorA = a;
        if (cs.TryGetValue(ColorBProperty, out Color b)) _colorB = b;
        if (cs.TryGetValue(ColorCProperty, out Color c)) _colorC = c;
        if (cs.TryGetValue(SpeedProperty, out float s)) _speed = s;
        // A property absent from the sheet leaves the earlier value, so defaults above stay until
        // overridden.
        MarkDirtyRepaint();
    }

    void Draw(MeshGenerationContext context)
    {
        Vector2 size = contentRect.size;
        if (size.x < 1f || size.y < 1f)
            return;

        // (Segments + 1) * 2 vertices, 6 * Segments indices.
        MeshWriteData mwd = context.Allocate(
            (Segments + 1) * 2,
            Segments * 6,
            _mask
        );
        // Allocation can come back empty; writing vertices then would overrun it.
        if (mwd.vertexCount == 0)
            return;

        Vector2 half = size * 0.5f;

        // Each step round the ring has an inner and an outer vertex; the mask's UVs map the outer
        // circle onto the whole texture, so the mask keeps its shape at any ring size.
        for (int s = 0; s <= Segments; s++)
        {
            // The loop runs to Segments inclusive, so the last pair repeats the first position and
            // the strip closes on itself; with 64 segments that is 130 vertices.
            float angle = s * Mathf.PI * 2f / Segments;
            var unit = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Color colour = ColourAt(angle);
            mwd.SetNextVertex(Point(unit * InnerRadius, half, colour));
            mwd.SetNextVertex(Point(unit, half, colour));
        }

        for (int s = 0; s < Segments; s++)
        {
            // Vertex pairs are interleaved: even indices inner, odd outer, so pair s starts at 2s.
            // The highest index, 129, fits easily in a ushort.
            ushort inner0 = (ushort)(s * 2);
            ushort outer0 = (ushort)(s * 2 + 1);
            ushort inner1 = (ushort)(s * 2 + 2);
            ushort outer1 = (ushort)(s * 2 + 3);
            mwd.SetNextIndex(inner0);
            mwd.SetNextIndex(outer0);
            mwd.SetNextIndex(outer1);
            mwd.SetNextIndex(inner0);
            mwd.SetNextIndex(outer1);
            mwd.SetNextIndex(inner1);
        }
    }

    static Vertex Point(Vector2 unit, Vector2 half, Color32 tint)
    {
        return new Vertex
        {
            position = new Vector3(half.x + unit.x * half.x, half.y + unit.y * half.y, Vertex.nearZ),
            uv = new Vector2(0.5f + unit.x * 0.5f, 0.5f - unit.y * 0.5f),
            tint = tint
        };
    }

    /// <summary>
    /// The three colours in thirds around the ring: A blending into B, B into C, and C back into
    /// A, starting half a turn round and running against the angle.
    /// </summary>
    Color ColourAt(float angle)
    {
        // Angle 0 maps to 1.5, so the start of the ring sits halfway between B and C; the minus
        // sign runs the colours against the angle.
        float pos = Mathf.Repeat(-angle / (Mathf.PI * 2f) + 0.5f, 1f) * 3f;
        // Each later blend only acts once pos passes its third, so within any third only one lerp
        // changes the colour.
        Color colour = Color.Lerp(_colorA, _colorB, Mathf.Clamp01(pos));
        colour = Color.Lerp(colour, _colorC, Mathf.Clamp01(pos - 1f));
        colour = Color.Lerp(colour, _colorA, Mathf.Clamp01(pos - 2f));
        // Alpha is forced opaque so style colours with transparency cannot fade the ring; the mask
        // alone shapes it.
        colour.a = 1f;
        return colour;
    }
}
