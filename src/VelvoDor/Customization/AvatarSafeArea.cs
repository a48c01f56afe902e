using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Anchors a UI panel to the device safe area (notches, home-bar gesture strips) so
    /// portrait phones stop squeezing the menu column. Put it on the panel's own rect
    /// transform. Orientation and resolution changes re-fit automatically.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class AvatarSafeArea : MonoBehaviour
    {
        RectTransform rect;
        Rect lastSafeArea;
        ScreenOrientation lastOrientation;
        Vector2Int lastResolution;

        void Awake() { rect = GetComponent<RectTransform>(); Apply(); }

        void Update()
        {
            // Polled every frame, since these screen changes are detected here by comparison and
            // nothing else triggers a re-fit.
            if (Screen.safeArea != lastSafeArea
                || Screen.orientation != lastOrientation
                || Screen.width != lastResolution.x
                || Screen.height != lastResolution.y)
            {
                Apply();
            }
        }

        public void Apply()
        {
            if (rect == null) rect = GetComponent<RectTransform>();

            var safe = Screen.safeArea;
            // The last values are stored before the size check, so a zero-sized screen is not
            // retried every frame until something changes.
            lastSafeArea = safe;
            lastOrientation = Screen.orientation;
            lastResolution = new Vector2Int(Screen.width, Screen.height);

            if (Screen.width <= 0 || Screen.height <= 0) return;

            var min = safe.position;
            var max = safe.position + safe.size;
            // Safe area pixels become anchor fractions, e.g. a 2400-high screen with an 80-pixel
            // bottom inset gives anchorMin.y ≈ 0.033.
            min.x /= Screen.width;
            min.y /= Screen.height;
            max.x /= Screen.width;
            max.y /= Screen.height;

            rect.anchorMin = min;
            rect.anchorMax = max;
            // Zero offsets make the rect fill exactly the region between its anchors.
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
