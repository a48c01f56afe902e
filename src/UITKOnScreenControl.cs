using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.OnScreen;
using UnityEngine.UIElements;

/// <summary>
/// The UIToolkit counterpart of Unity's OnScreenControl.
///
///   - PointerDown claims the pointer's capture and reports the touch.
///   - The capture keeps the moves coming while the finger drags off
///     the element, which is what lets a joystick steer past its own edge.
///   - Finger up, a cancel, or losing the capture releases the control.
/// </summary>
public abstract class UITKOnScreenControl : OnScreenControl
{
    [Tooltip("Name of the element in the HUD that takes the touches.")]
    [SerializeField] private string elementName;

    /// <summary>The class a pressed element carries.</summary>
    public const string PressedClass = "is-pressed";

    const int NoPointer = -1;

    int _pointerId = NoPointer;

    /// <summary>The element the touches are taken on, while bound.</summary>
    protected VisualElement Element { get; private set; }

    protected bool IsHeld => _pointerId != NoPointer;

    /// <summary>Finds the element in the HUD and takes the touches.</summary>
    public void Bind(VisualElement root)
    {
        // Rebinding first drops any hold and the callbacks on the old element, so a control is
        // never wired to two elements.
        Unbind();

        Element = root != null ? root.Q<VisualElement>(elementName) : null;
        if (Element == null)
        {
            Debug.LogWarning(GetType().Name + ": no element called '" + elementName + "' in the HUD.", this);
            return;
        }

        Element.RegisterCallback<PointerDownEvent>(OnPointerDown);
        Element.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        Element.RegisterCallback<PointerUpEvent>(OnPointerUp);
        Element.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
        Element.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);

        OnBound(Element);
    }

    /// <summary>Stops taking the touches. Idempotent.</summary>
    public void Unbind()
    {
        Release();
        if (Element == null) return;

        Element.UnregisterCallback<PointerDownEvent>(OnPointerDown);
        Element.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
        Element.UnregisterCallback<PointerUpEvent>(OnPointerUp);
        Element.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
        Element.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        Element = null;
    }

    protected override void OnDisable()
    {
        // A control disabled mid-touch returns to its default value instead of staying pressed.
        Release();
        base.OnDisable();
    }

    /// <summary>Where the custom state of a control goes once the element is known.</summary>
    protected virtual void OnBound(VisualElement element)
    {
    }

    /// <summary>The finger has gone down; report the initial state. Should report a value.</summary>
    protected abstract void Press(Vector2 local);

    /// <summary>The finger has moved. Report a new value.</summary>
    protected virtual void Drag(Vector2 local)
    {
    }

    /// <summary>The finger has gone up, or the capture was lost; return to the default state.</summary>
    protected abstract void Released();

    void OnPointerDown(PointerDownEvent evt)
    {
        if (!isActiveAndEnabled) return;
        // One finger per control: a second touch while held is ignored.
        if (IsHeld) return;

        _pointerId = evt.pointerId;

        // Takes every later move and the release even if the finger leaves
        // the element's bounds, so that a joystick keeps steering past its
        // edge.
        Element.CapturePointer(evt.pointerId);
        Element.AddToClassList(PressedClass);
        Press(Element.WorldToLocal(evt.position));

        // A touch on a control is not also a click on the UI underneath it.
        evt.StopPropagation();
    }

    void OnPointerMove(PointerMoveEvent evt)
    {
        if (evt.pointerId != _pointerId) return;
        Drag(Element.WorldToLocal(evt.position));
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        if (evt.pointerId == _pointerId) Release();
    }

    void OnPointerCancel(PointerCancelEvent evt)
    {
        if (evt.pointerId == _pointerId) Release();
    }

    void OnCaptureOut(PointerCaptureOutEvent evt)
    {
        // Any lost capture ends the hold, whichever pointer it was for.
        Release();
    }

    void Release()
    {
        if (!IsHeld) return;

        int id = _pointerId;
        // Cleared before Released runs, so the capture-out raised by ReleasePointer finds nothing
        // held and does not release twice.
        _pointerId = NoPointer;

        // An element already off its panel gets no class or capture calls; the control value is
        // still reset.
        if (Element != null && Element.panel != null)
        {
            Element.RemoveFromClassList(PressedClass);
            if (Element.HasPointerCapture(id)) Element.ReleasePointer(id);
        }

        Released();
    }
}
