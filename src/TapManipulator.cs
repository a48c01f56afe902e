/*
 * Turns a primary-button press and release into one callback: pointer down records the pointer id
 * and position, the matching pointer up invokes the action when the pointer moved no farther than
 * Slop, and a cancel forgets the pointer.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A tap, not a press.
///
/// This fires only for the primary button, and only when the pointer travels
/// less than <see cref="Slop"/> between down and up.
/// </summary>
public class TapManipulator : PointerManipulator
{
    /// <summary>
    /// Compared squared against 196, so a move of (10, 10) has a squared length of 200 and is not a
    /// tap.
    /// </summary>
    const float Slop = 14f;

    readonly System.Action _tapped;
    Vector3 _downAt;
    int _pointerId = PointerId.invalidPointerId;

    public TapManipulator(System.Action tapped)
    {
        _tapped = tapped;
        activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
    }

    protected override void RegisterCallbacksOnTarget()
    {
        target.RegisterCallback<PointerDownEvent>(OnPointerDown);
        target.RegisterCallback<PointerUpEvent>(OnPointerUp);
        target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
    }

    protected override void UnregisterCallbacksFromTarget()
    {
        target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
        target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
        target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
    }

    void OnPointerDown(PointerDownEvent evt)
    {
        if (!CanStartManipulation(evt)) return;
        // Only this pointer's up can fire, so a second finger cannot end the tap.
        _pointerId = evt.pointerId;
        _downAt = evt.position;
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        if (evt.pointerId != _pointerId) return;
        // Cleared before the distance test, so one down yields at most one tap.
        _pointerId = PointerId.invalidPointerId;

        if ((evt.position - _downAt).sqrMagnitude <= Slop * Slop)
            _tapped?.Invoke();
    }

    void OnPointerCancel(PointerCancelEvent evt)
    {
        if (evt.pointerId == _pointerId) _pointerId = PointerId.invalidPointerId;
    }
}
