/*
 * Slides a RectTransform's anchored position between two inspector points with PrimeTween.
 * PositionIn goes from minPos to maxPos, and PositionOut goes back. Each tween begins at its fixed
 * start point, not the current position.
 */
using PrimeTween;
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class TweenAnchorPositioning : MonoBehaviour
{
    [SerializeField] private Vector3 maxPos;
    [SerializeField] private Vector3 minPos;
    [SerializeField] private float duration = 0.3f;
    [SerializeField] private Ease easeIn = Ease.OutBack;
    [SerializeField] private Ease easeOut = Ease.InBack;
    [SerializeField] private RectTransform rectTransform;

    private void Reset()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    public void PositionIn()
    {
        Tween.UIAnchoredPosition(rectTransform, minPos, maxPos, duration, easeIn);
    }

    public void PositionOut()
    {
        Tween.UIAnchoredPosition(rectTransform, maxPos, minPos, duration, easeOut);
    }
}
