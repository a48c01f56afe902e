/*
 * Makes a platform appear and vanish on a repeating schedule of visibleTime then hiddenTime
 * seconds, shifted by phaseOffset. Each Update folds a running timer into that cycle. When the
 * phase flips it toggles the child colliders and plays a sound. It also derives one alpha for
 * fade-in, warning blink and fade-out. That alpha tints every child renderer, hides nearly
 * transparent ones and can drive a uniform scale.
 */
using UnityEngine;

public class TimedPlatform : MonoBehaviour
{
    [Header("Timing")]
    [SerializeField] private float visibleTime = 2.5f;
    [SerializeField] private float hiddenTime = 2.0f;
    [SerializeField] private float phaseOffset;
    [SerializeField] private float fadeTime = 0.4f;

    [Header("Visual")]
    [SerializeField] private float warningFlashTime = 0.8f;
    [SerializeField] private Color warningColor = new Color(1f, 0.5f, 0.2f, 0.7f);
    [SerializeField] private bool useScaleAnimation = true;

    private Collider[] _colliders;
    private Renderer[] _renderers;
    private Color[] _originalColors;
    private float _timer;
    private bool _warned;
    private bool _visible = true;
    private float _alpha = 1f;

    void Awake()
    {
        _colliders = GetComponentsInChildren<Collider>();
        _renderers = GetComponentsInChildren<Renderer>();
        _originalColors = new Color[_renderers.Length];
        for (int i = 0; i < _renderers.Length; i++)
        {
            // _BaseColor is checked before _Color; materials with neither start from white and are
            // never written to later.
            if (_renderers[i].material.HasProperty("_BaseColor"))
                _originalColors[i] = _renderers[i].material.GetColor("_BaseColor");
            else if (_renderers[i].material.HasProperty("_Color"))
                _originalColors[i] = _renderers[i].material.GetColor("_Color");
            else
                _originalColors[i] = Color.white;
        }
        _timer = phaseOffset;
    }

    void Update()
    {
        float cycle = visibleTime + hiddenTime;
        _timer += Time.deltaTime;
        // Example: 2.5 s visible plus 2.0 s hidden is a 4.5 s cycle, so a timer of 6.0 gives t =
        // 1.5, still in the visible part.
        float t = _timer % cycle;

        bool shouldBeVisible = t < visibleTime;
        // _visible starts true, so an offset that lands in the hidden part flips it on the first
        // frame; resetting _warned arms one rattle per visible phase.
        if (shouldBeVisible != _visible)
        {
            _visible = shouldBeVisible;
            foreach (var col in _colliders)
                col.enabled = _visible;
            TELVOVIO.Audio.GameplayAudio.PlayAt(_visible ? "platform_appear" : "platform_vanish",
                transform.position);
            _warned = false;
        }

        if (_visible && !_warned && visibleTime - t < warningFlashTime)
        {
            _warned = true;
            TELVOVIO.Audio.GameplayAudio.PlayAt("platform_rattle", transform.position, 0.6f);
        }

        if (_visible)
        {
            float remaining = visibleTime - t;
            if (t < fadeTime)
            {
                _alpha = Mathf.Clamp01(t / fadeTime);
            }
            else if (remaining < warningFlashTime)
            {
                // This gives one dim-bright cycle every 0.25 s, starting at alpha 0.4 the moment
                // the warning window opens.
                float blink = Mathf.PingPong((warningFlashTime - remaining) * 8f, 1f);
                _alpha = Mathf.Lerp(0.4f, 1f, blink);
            }
            else
            {
                _alpha = 1f;
            }
        }
        else
        {
            float elapsed = t - visibleTime;
            if (elapsed < fadeTime)
                _alpha = 1f - Mathf.Clamp01(elapsed / fadeTime);
            else
                _alpha = 0f;
        }

        for (int i = 0; i < _renderers.Length; i++)
        {
            if (_renderers[i] == null) continue;
            Color c = _originalColors[i];
            // With t < visibleTime also required, t % visibleTime is just t, so this tints over
            // the same window as the blink.
            if (_visible && (visibleTime - t % visibleTime) < warningFlashTime && t < visibleTime)
                c = Color.Lerp(_originalColors[i], warningColor, 0.5f);
            c.a = _alpha;
            if (_renderers[i].material.HasProperty("_BaseColor"))
                _renderers[i].material.SetColor("_BaseColor", c);
            else if (_renderers[i].material.HasProperty("_Color"))
                _renderers[i].material.SetColor("_Color", c);
            _renderers[i].enabled = _alpha > 0.01f;
        }

        // A fully faded platform gets scale 0.1, and any authored scale is replaced by a uniform
        // one.
        if (useScaleAnimation)
        {
            float s = Mathf.Lerp(0.1f, 1f, _alpha);
            transform.localScale = Vector3.one * s;
        }
    }
}
