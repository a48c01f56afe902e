using UnityEngine;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.UIElements;

/// <summary>
/// An on-screen stick, for the joysticks baked into the run and duel HUD.
///
/// The knob follows the thumb up to <c>movementRange</c> from the centre.
/// With <c>floating</c> on, the base moves to where the finger lands, kept
/// inside the touch zone; otherwise the centre is the base's resting place.
/// </summary>
public class UITKOnScreenStick : UITKOnScreenControl
{
    [InputControl(layout = "Vector2")]
    [SerializeField] private string m_ControlPath = "<Joystick>/stick";

    [Tooltip("The ring that moves to the thumb. A direct child of the touch zone.")]
    [SerializeField] private string baseName = "MoveBase";

    [Tooltip("The part that follows the thumb. A child of the base.")]
    [SerializeField] private string knobName = "MoveKnob";

    [Tooltip(
        "How far the knob travels from the centre for full deflection, in design pixels. " +
        "Map_2_BackUp's UGUI stick travels about a fifth of the screen's height; 240 matches it.")]
    [SerializeField] private float movementRange = 240f;

    [SerializeField] private bool floating = true;

    VisualElement _zone;
    VisualElement _base;
    VisualElement _knob;

    /// <summary>Zone-local position of the centre for drags that are still in flight.</summary>
    Vector2 _centre;

    protected override string controlPathInternal
    {
        get => m_ControlPath;
        set => m_ControlPath = value;
    }

    protected override void OnBound(VisualElement element)
    {
        _zone = element;
        _base = element.Q<VisualElement>(baseName);
        _knob = element.Q<VisualElement>(knobName);
    }

    protected override void Press(Vector2 local)
    {
        if (_base == null)
        {
            _centre = local;
        }
        else
        {
            // Zone-local. The base sits at its layout place until pushed, so
            // its layout centre is where a drag is measured from.
            var rest = _base.layout.center;

            if (floating)
            {
                // The base is centred on the finger but kept wholly inside
                // the zone.
                var radius = _base.layout.size * 0.5f;
                // The Max keeps the clamp range valid when the zone is smaller than the base; the
                // base is then pinned at its radius.
                var zone = _zone.layout.size;
                _centre = new Vector2(
                    Mathf.Clamp(local.x, radius.x, Mathf.Max(radius.x, zone.x - radius.x)),
                    Mathf.Clamp(local.y, radius.y, Mathf.Max(radius.y, zone.y - radius.y)));

                // Translate is relative to the layout place, so the offset is the new centre minus
                // the resting centre.
                _base.style.translate = new Translate(_centre.x - rest.x, _centre.y - rest.y);
            }
            else
            {
                _centre = rest;
            }
        }

        // The first value is sent at once, so a touch off-centre deflects immediately.
        Drag(local);
    }

    protected override void Drag(Vector2 local)
    {
        // With range 240, a thumb 480 units right reads as full deflection, (1, 0).
        var offset = Vector2.ClampMagnitude(local - _centre, movementRange);

        if (_knob != null) _knob.style.translate = new Translate(offset.x, offset.y);

        // -1..1 with y up: the style y axis points down, the control's up.
        SendValueToControl(new Vector2(offset.x, -offset.y) / movementRange);
    }

    protected override void Released()
    {
        // The elements may already have left their panel.
        if (_knob != null && _knob.panel != null)
            _knob.style.translate = new Translate(0, 0);

        if (_base != null && _base.panel != null)
            _base.style.translate = new Translate(0, 0);

        SendValueToControl(Vector2.zero);
    }
}
