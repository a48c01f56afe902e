using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// World-space speech balloon for a standing NPC.
///
/// Behaviour: the balloon is hidden until the player comes within `showDistance`
/// of the NPC, then pops in (snappy ease, ~0.14s). It closes again once the player
/// walks away past `hideDistance`, and reopens on the next approach.
///
/// World-space Canvas so the player walking around the NPC sees the panel from
/// any angle. A LateUpdate billboard rotation keeps the text readable.
///
/// Hierarchy produced at runtime, under this GameObject:
///   SpeechBubble  (RectTransform + Canvas + CanvasGroup)
///     BG          (Image, the panel background)
///     Ring        (Image with gradient ring material - the animated outline)
///     Text        (TextMeshProUGUI with the message)
/// </summary>
public class NpcSpeechBubble : MonoBehaviour
{
    /// <summary>Fires each time the balloon opens - i.e. the moment the NPC speaks to the
    /// player.</summary>
    public static System.Action<NpcSpeechBubble> OnDialogueShown;

    [Header("What they say")]
    [Tooltip("English fallback when no Message Key is set. Keep it short and punchy - 1-2 lines reads best.")]
    [TextArea(2, 4)]
    public string message = "You can do it!";
    [Tooltip("Key of the balloon text in the UI string table (e.g. npc.bubble.halfway). " +
             "Leave empty to show Message as typed.")]
    public string messageKey;

    [Header("Trigger")]
    [Tooltip("Balloon opens when the player is closer than this (meters).")]
    public float showDistance = 8f;
    [Tooltip("Balloon closes when the player is farther than this. " +
             "Slightly larger than Show Distance so it doesn't flicker at the boundary.")]
    public float hideDistance = 10f;

    [Header("Look")]
    [Tooltip("Panel background sprite.")]
    public Sprite bubbleSprite;
    [Tooltip("Thin ring sprite for the animated gradient outline.")]
    public Sprite outlineSprite;
    [Tooltip("Material with the rotating-gradient ring shader.")]
    public Material outlineMaterial;
    [Tooltip("TMP font for the balloon text. Leave empty for the project default.")]
    public TMP_FontAsset font;
    public Color bubbleColor = Color.white;
    public Color textColor = Color.white;

    [Tooltip("Extra height above the NPC's head, in meters.")]
    public float headClearance = 0.55f;
    [Tooltip("Balloon width in meters.")]
    public float bubbleWidth = 2.6f;
    [Tooltip("Panel open time in seconds (snappy HUD style).")]
    public float popDuration = 0.14f;
    [Tooltip("Idle float amplitude in meters. Small = techy stillness, larger = cartoon bob.")]
    public float idleFloat = 0.015f;

    public string playerTag = "Player";

    /// <summary>Resolved balloon line: the localized string for the key when there is
    /// one, else the inspector text (English, or a typed override).</summary>
    private string ResolvedMessage =>
        !string.IsNullOrEmpty(messageKey) ? L10n.Get(messageKey) : L10n.GetOrSelf(message);

    private Transform _player;
    private Transform _bubble;
    private TextMeshProUGUI _label;
    private CanvasGroup _group;
    private float _shownT;     // 0 hidden, 1 fully open
    private bool _wantShown;
    private float _topY;

    void Awake()
    {
        // Place the balloon a touch above the highest point of the NPC's renderers'
        // world-space bounds, so it floats OVER the head rather than over the shoulders.
        float top = transform.position.y + 2f;   // generous guess if no renderer found
        foreach (var r in GetComponentsInChildren<Renderer>())
            top = Mathf.Max(top, r.bounds.max.y);
        // _topY is stored relative to the pivot, because the balloon is a child positioned in
        // local space.
        _topY = top - transform.position.y + headClearance;
        BuildBubble();
        // Starts at zero scale so the balloon stays invisible until LateUpdate first sizes it.
        _bubble.localScale = Vector3.zero;
    }

    void BuildBubble()
    {
        // ---- Root + Canvas (WorldSpace) ----
        var root = new GameObject("SpeechBubble", typeof(RectTransform), typeof(Canvas));
        root.transform.SetParent(transform, false);
        var canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        var rt = root.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(650f, 300f);                 // scaled down to bubbleWidth meters
        // 650 canvas units map to bubbleWidth metres: 2.6 / 650 = 0.004 m per unit, making the
        // 300-unit height 1.2 m.
        float s = bubbleWidth / 650f;
        rt.localScale = new Vector3(s, s, s);
        // Raised by half the canvas height so the panel's bottom edge, not its centre, sits at
        // _topY.
        rt.localPosition = new Vector3(0f, _topY + 300f * s * 0.5f, 0f);

        // ---- BG ---- fills the canvas
        var bg = new GameObject("BG", typeof(RectTransform), typeof(Image));
        bg.transform.SetParent(root.transform, false);
        var bgRt = bg.GetComponent<RectTransform>();
        bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
        bgRt.offsetMin = Vector2.zero; bgRt.offsetMax = Vector2.zero;
        var bgImg = bg.GetComponent<Image>();
        bgImg.sprite = bubbleSprite; bgImg.type = Image.Type.Simple;
        bgImg.color = bubbleColor;

        // ---- Ring ---- gradient outline, filling the canvas
        if (outlineSprite != null)
        {
            var ring = new GameObject("Ring", typeof(RectTransform), typeof(Image));
            ring.transform.SetParent(root.transform, false);
            var ringRt = ring.GetComponent<RectTransform>();
            ringRt.anchorMin = Vector2.zero; ringRt.anchorMax = Vector2.one;
            ringRt.offsetMin = Vector2.zero; ringRt.offsetMax = Vector2.zero;
            var ringImg = ring.GetComponent<Image>();
            ringImg.sprite = outlineSprite; ringImg.type = Image.Type.Simple;
            if (outlineMaterial != null) ringImg.material = outlineMaterial;
            ringImg.raycastTarget = false;
        }

        // ---- Text (TMP world-space child) ----
        var textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(root.transform, false);
        var textRt = textGo.GetComponent<RectTransform>();
        textRt.anchorMin = Vector2.zero; textRt.anchorMax = Vector2.one;
        // The padding keeps the text inside the panel: 48 units on each side, 40 top and bottom.
        const float pad = 48f;
        textRt.offsetMin = new Vector2(pad, 40f);
        textRt.offsetMax = new Vector2(-pad, -40f);
        _label = textGo.AddComponent<TextMeshProUGUI>();
        TmpLocalizedText.Apply(_label, ResolvedMessage);
        _label.color = textColor;
        if (font != null) _label.font = font;
        _label.fontStyle = FontStyles.Normal;
        _label.alignment = TextAlignmentOptions.Center;
        _label.enableAutoSizing = true;
        _label.fontSizeMin = 44f; _label.fontSizeMax = 92f;

        // ---- CanvasGroup for fade ----
        _group = root.AddComponent<CanvasGroup>();
        _group.alpha = 0f;

        _bubble = root.transform;
    }

    void LateUpdate()
    {
        // Stand by until the runner exists.
        if (_player == null)
        {
            var go = GameObject.FindGameObjectWithTag(playerTag);
            // Until a tagged player exists the balloon does nothing and stays hidden.
            if (go != null) _player = go.transform; else return;
        }

        float dist = Vector3.Distance(_player.position, transform.position);

        // Hysteresis: open within showDistance, close beyond hideDistance
        if (!_wantShown && dist < showDistance)
        {
            _wantShown = true;
            // The text is resolved again on each opening, so a language change is picked up at the
            // next show.
            TmpLocalizedText.Apply(_label, ResolvedMessage);   // resolve again at show time
            OnDialogueShown?.Invoke(this);
            TELVOVIO.Audio.GameplayAudio.PlayAt("npc_greet", transform.position);   // greeting tone as they speak
        }
        else if (_wantShown && dist > hideDistance)
        {
            _wantShown = false;
        }

        float target = _wantShown ? 1f : 0f;
        // Advancing by deltaTime / popDuration makes a full open take popDuration seconds; the
        // 0.01 floor prevents dividing by zero.
        _shownT = Mathf.MoveTowards(_shownT, target, Time.deltaTime / Mathf.Max(0.01f, popDuration));

        // Snappy ease: open is a cubic ease-out, close a quadratic ease-in.
        float t = _shownT;
        float eased = 1f - Mathf.Pow(1f - t, 3f);    // open path
        // Closing uses t squared, so the fade speeds up towards the end instead of easing out.
        if (!_wantShown) eased = t * t;                // close: accelerating fade + shrink

        if (_group != null) _group.alpha = eased;
        float sc = bubbleWidth / 650f;
        // The scale is rebuilt from bubbleWidth every frame, grown from 94% to full size as it
        // opens.
        _bubble.localScale = new Vector3(sc, sc, sc) * Mathf.Lerp(0.94f, 1f, eased);

        // Idle bob + billboard while shown
        if (_shownT > 0.001f)
        {
            float bob = Mathf.Sin(Time.time * 0.8f) * idleFloat;
            Vector3 lp = _bubble.localPosition;
            // Recomputed from _topY each frame, so the bob never accumulates drift.
            lp.y = _topY + 300f * sc * 0.5f + bob;
            _bubble.localPosition = lp;

            Camera cam = Camera.main;
            // The look direction runs from the camera to the balloon, so its front faces away and
            // the text reads the right way round.
            if (cam != null) _bubble.rotation = Quaternion.LookRotation(_bubble.position - cam.transform.position);
        }
    }
}
