/*
 * Tweens this transform's uniform scale between minScale and maxScale with PrimeTween. When
 * scaleUpOnEnable is set, every enable replays the scale-up from minScale. That starts from zero
 * by default.
 */
using PrimeTween;
using UnityEngine;

public class TweenScaling : MonoBehaviour
{
    [SerializeField] private float minScale;
    [SerializeField] private float maxScale = 1f;
    [SerializeField] private float duration = 0.3f;
    [SerializeField] private Ease easeUp = Ease.OutBack;
    [SerializeField] private Ease easeDown = Ease.InBack;
    [SerializeField] private bool scaleUpOnEnable;

    private void OnEnable()
    {
        if (scaleUpOnEnable)
        {
            ScaleUp();
        }
    }

    public void ScaleUp()
    {
        Tween.Scale(transform, minScale, maxScale, duration, easeUp);
    }

    public void ScaleDown()
    {
        Tween.Scale(transform, maxScale, minScale, duration, easeDown);
    }
}
