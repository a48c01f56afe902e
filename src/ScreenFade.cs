using UnityEngine;
using UnityEngine.UI;

// One full-screen fader (level transitions etc.) — spawns its own screen-space
// overlay canvas with a "Black" image child on first use, so nothing per-level
// has to exist.
public class ScreenFade : MonoBehaviour
{
    static ScreenFade _instance;
    Image _image;
    Coroutine _running;

    public static ScreenFade Instance
    {
        get
        {
            if (_instance == null) Build();
            return _instance;
        }
    }

    // Fades the overlay to alpha (0..1) over duration, optionally re-tinting it first.
    // Ease is SmoothStep so the curtain doesn't start/stop like a metronome.
    public static void FadeTo(float alpha, float duration, Color? color = null)
    {
        var s = Instance;
        if (s == null) return;
        if (color.HasValue)
        {
            var c = color.Value; var cur = s._image.color;
            s._image.color = new Color(c.r, c.g, c.b, cur.a);
        }
        // Stopping the running fade first means two coroutines never fight over alpha. The new
        // fade starts from whatever alpha the old one reached.
        if (s._running != null) s.StopCoroutine(s._running);
        s._running = s.StartCoroutine(s.Run(alpha, duration));
    }

    public static float CurrentAlpha => _instance == null ? 0f : _instance._image.color.a;

    static void Build()
    {
        var go = new GameObject("~ScreenFade", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        DontDestroyOnLoad(go);
        var canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sort order of 32000 keeps the fade above any canvas with a lower sorting order.
        canvas.sortingOrder = 32000;
        // The raycaster is disabled so the overlay never swallows UI clicks, even when fully
        // black.
        go.GetComponent<GraphicRaycaster>().enabled = false;
        var child = new GameObject("Black", typeof(RectTransform), typeof(Image));
        child.transform.SetParent(go.transform, false);
        var rt = (RectTransform)child.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        var img = child.GetComponent<Image>();
        img.color = new Color(0f, 0f, 0f, 0f);
        // The image is not a raycast target either, so input passes through at any alpha.
        img.raycastTarget = false;
        _instance = go.AddComponent<ScreenFade>();
        _instance._image = img;
        go.SetActive(true);
    }

    System.Collections.IEnumerator Run(float target, float duration)
    {
        float start = _image.color.a;
        float t = 0f;
        _image.enabled = true;
        // With a duration of zero or less, the loop body never runs and the alpha is set straight
        // to the target below.
        while (t < duration)
        {
            t += Time.unscaledDeltaTime; // keep fading even if the world is frozen during a scene load
            var nc = _image.color;
            nc.a = Mathf.Lerp(start, target, duration > 0f ? Mathf.SmoothStep(0f, 1f, t / duration) : 1f);
            _image.color = nc;
            yield return null;
        }
        var c2 = _image.color; c2.a = target; _image.color = c2;
        // Alpha at or below 0.001 counts as fully open, so the image is switched off rather than
        // drawn invisibly.
        if (target <= 0.001f) _image.enabled = false; // nothing to draw once fully open again
        _running = null;
    }
}
