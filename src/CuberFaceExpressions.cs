using UnityEngine;

/// <summary>
/// Shows a different mouth/eyebrow expression with blinking on the Cuber's
/// face, WITHOUT a model swap. Two face quads (self-lit, children of the Cuber)
/// stand in for a bitmappy face: the sunglasses sprite over the eyes, the
/// skin-plate sprite as the mouth. Only their textures change per expression,
/// so lighting/material never shifts.
///
/// Reusable for any pose. To restyle: change the sprites and tweak the
/// local position/size of the two quads — nothing else.
///
/// To add a new expression (e.g. "yeah"): add it to the enum and add an Entry
/// in the Inspector.
///
/// Works in Play mode AND in the editor (ExecuteAlways), so you can tune how
/// each mouth fits the face live while the Cuber model is open.
/// </summary>
[ExecuteAlways]
public class CuberFaceExpressions : MonoBehaviour
{
    public enum Expression
    {
        Neutral,
        Happy,
        Smirk,
        Surprised,
        Angry,
        Sad,
        Wink,
        Determined,
        Scared,
        Dizzy
    }

    [System.Serializable]
    public class Entry
    {
        public Expression expression;
        public Sprite eyes;
        public Sprite mouth;
        [Tooltip("Closed eyes under THIS expression's brows. Empty = the shared Blink Eyes (neutral brows).")]
        public Sprite blink;
    }

    [Header("Face planes")]
    public Renderer eyesRenderer;   // the sunglasses plane
    public Renderer mouthRenderer;  // the skin-plate plane
    public Entry[] expressions;
    public Sprite blinkEyes;        // closed-eye lashes, drawn through the current brows

    [Header("Expressions")]
    public Expression expression = Expression.Smirk;

    [Header("Blinking")]
    public bool autoBlink = true;
    public Vector2 blinkInterval = new Vector2(2f, 5f);
    [Range(0.05f, 0.3f)] public float blinkDuration = 0.12f;
    [Range(0f, 1f)] public float doubleBlinkChance = 0.2f;

    [Header("Preview")]
    [Tooltip("In Play mode, step through every expression (handy for reviewing them).")]
    public bool cycleAll = false;
    public float cycleSeconds = 1.6f;

    MaterialPropertyBlock _mpb;
    float _nextBlink;
    float _blinkUntil = -1f;
    float _cycleAt;
    /// <summary>
    /// Uses -1 as "none" so a flash of zero or more seconds is still tracked.
    /// </summary>
    float _flashUntil = -1f;  // >= 0 while a temporary flash is showing
    Expression _base;

    /// <summary>Current expression.</summary>
    public Expression Current => expression;

    /// <summary>Set a PERMANENT expression (replaces the base).</summary>
    public void SetExpression(Expression e)
    {
        expression = e;
        _base = e;
        _flashUntil = -1f;
        Apply(true);
    }

    /// <summary>Show an expression TEMPORARILY over the current one, then revert.</summary>
    public void Flash(Expression e, float seconds)
    {
        // Only captures the base when no flash is showing; otherwise a flash over a flash would
        // record the first flash as the base.
        if (_flashUntil < 0f) _base = expression;   // remember the underlying base
        expression = e;
        _flashUntil = Time.time + seconds;
        Apply(true);
    }

    void OnEnable()
    {
        _base = expression;
        _nextBlink = Time.time + Random.Range(blinkInterval.x, blinkInterval.y);
        Apply(true);
    }

    void OnValidate()
    {
        // Repaint immediately when the Inspector changes (edit mode too).
        if (!Application.isPlaying) { _base = expression; Apply(true); }
    }

    void Update()
    {
        // EDIT MODE: just keep the chosen expression applied (no cycling/blinking).
        if (!Application.isPlaying)
        {
            // Edit mode reapplies only when the value changed, avoiding a property block write
            // every frame.
            if (_shown != expression) Apply(true);
            return;
        }

        float now = Time.time;

        // Revert a timed flash back to the base expression.
        if (_flashUntil > 0f && now >= _flashUntil)
        {
            _flashUntil = -1f;
            expression = _base;
        }

        // Dev preview: cycle through every expression in turn.
        if (cycleAll && now >= _cycleAt)
        {
            _cycleAt = now + cycleSeconds;
            int count = System.Enum.GetValues(typeof(Expression)).Length;
            // Cycling also overwrites the base, so flashes during preview revert to the cycled
            // expression. Assumes enum values are consecutive from 0.
            expression = _base = (Expression)(((int)expression + 1) % count);
        }

        // Automatic blink: brief eyes-only swap.
        if (autoBlink && now >= _nextBlink && _blinkUntil < 0f)
            _blinkUntil = now + blinkDuration;

        if (_blinkUntil > 0f && now >= _blinkUntil)
        {
            _blinkUntil = -1f;
            // A double blink waits 0.12 s after the first closes, then blinks again.
            _nextBlink = Random.value < doubleBlinkChance
                ? now + 0.12f   // tiny double-blink flutter
                : now + Random.Range(blinkInterval.x, blinkInterval.y);
        }

        // Unforced: only repaints when the expression or blink state changed.
        Apply(false);
    }

    Entry Find(Expression e)
    {
        if (expressions != null)
            foreach (var x in expressions)
                if (x != null && x.expression == e) return x;
        return null;
    }

    /// <summary>
    /// An out-of-range value so the first Apply always differs from anything shown.
    /// </summary>
    Expression _shown = (Expression)(-1);
    bool _shownBlink;

    void Apply(bool force)
    {
        // Wink keeps its own closed-eye sprite; everything else uses lashes while blinking.
        bool blinking = Application.isPlaying && _blinkUntil > 0f && expression != Expression.Wink && expression != Expression.Dizzy;
        if (!force && _shown == expression && _shownBlink == blinking) return;
        var entry = Find(expression);
        // An expression with no Entry leaves the previous sprites in place.
        if (entry == null) return;

        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        // Prefer the expression's own closed-eye art (so eyebrows/expression hold
        // through the blink); fall back to the shared neutral lashes.
        Sprite blinkSprite = entry.blink != null ? entry.blink : blinkEyes;
        Set(eyesRenderer, blinking && blinkSprite != null ? blinkSprite : entry.eyes);
        Set(mouthRenderer, entry.mouth);
        _shown = expression;
        _shownBlink = blinking;
    }

    void Set(Renderer r, Sprite s)
    {
        if (r == null || s == null) return;
        // Reads the existing block first so other per-renderer overrides are kept.
        r.GetPropertyBlock(_mpb);
        _mpb.SetTexture("_BaseMap", s.texture);   // URP/Lit self-lit face plane
        _mpb.SetTexture("_MainTex", s.texture);   // plain Unlit fallback
        r.SetPropertyBlock(_mpb);
    }
}
