using UnityEngine;
using TMPro;

/// <summary>
/// Pond-island quest flags plus the scripted toast line.
/// This class only owns the ordered quest state (boat key, gem, gem placed)
/// and the beats in between; listeners hook the static events.
/// </summary>
public class PondQuest : MonoBehaviour
{
    /// <summary>
    /// A second instance destroys its whole GameObject in Awake, so keep nothing else on that
    /// object that must survive.
    /// </summary>
    public static PondQuest Instance { get; private set; }
    public bool HasBoatKey { get; private set; }
    public bool HasGem { get; private set; }
    public bool GemPlaced { get; private set; }

    public static System.Action OnBoatKey, OnGem, OnGemPlaced;

    [Header("Toast")]
    public float toastSeconds = 2.6f;
    public Color toastColor = new Color(1f, 0.95f, 0.7f, 1f);
    TextMeshProUGUI _toast;
    Coroutine _toastRoutine;

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    /// Scripted hand-outs. Idempotent: a replayed dialog on an already-collected
    /// item does nothing.
    public void GiveBoatKey()
    {
        // Each flag is set before its toast and event, so a listener that calls back in sees the
        // item as held and the guard returns.
        if (HasBoatKey) return;
        HasBoatKey = true;
        Toast("Boat key found. Find the boat.");
        OnBoatKey?.Invoke();
    }
    public void GiveGem()
    {
        if (HasGem) return;
        HasGem = true;
        Toast("Gem taken. Take it to the far tree.");
        OnGem?.Invoke();
    }

    /// Tree placement. Only counts once, and only when the gem is held.
    public void PlaceGem()
    {
        // Without the HasGem check the placement could complete the quest out of order; a call
        // before the gem is held is dropped, not queued.
        if (GemPlaced || !HasGem) return;
        GemPlaced = true;
        Toast("The gem awakens the vine.");
        OnGemPlaced?.Invoke();
    }

    /// Public so any system can say a line.
    public void Toast(string text)
    {
        // The toast is built lazily on first use and retried on every call until a canvas exists.
        if (_toast == null) BuildToast();
        // With no canvas the line falls back to the console and no coroutine starts.
        if (_toast == null) { Debug.Log("[PondQuest] " + text); return; } // no canvas in scene
        // A new line replaces the one showing: the old fade is stopped, and the new routine
        // restarts from zero alpha.
        if (_toastRoutine != null) StopCoroutine(_toastRoutine);
        _toastRoutine = StartCoroutine(ToastRoutine(text));
    }

    System.Collections.IEnumerator ToastRoutine(string text)
    {
        _toast.text = text;
        _toast.gameObject.SetActive(true);
        float t = 0f;
        Color c = toastColor; c.a = 0f;
        _toast.color = c;
        // Fade in over 0.25 s, hold for toastSeconds, fade out over 0.4 s; with the default 2.6 s
        // a line is on screen for about 3.25 s.
        while (t < 0.25f) { t += Time.deltaTime; c.a = Mathf.Clamp01(t / 0.25f); _toast.color = c; yield return null; }
        yield return new WaitForSeconds(toastSeconds);
        t = 0f;
        while (t < 0.4f) { t += Time.deltaTime; c.a = 1f - Mathf.Clamp01(t / 0.4f); _toast.color = c; yield return null; }
        _toast.gameObject.SetActive(false);
        // Cleared only after a full run; a stopped routine leaves the handle for the next Toast
        // call to overwrite.
        _toastRoutine = null;
    }

    /// Built at runtime onto the first canvas, so there is no prefab and no
    /// hand-wired scene reference.
    void BuildToast()
    {
        var canvas = FindFirstObjectByType<Canvas>();
        if (canvas == null) return;
        TMP_FontAsset font = null;
        // The font is borrowed from any existing TMP text under the canvas, inactive ones
        // included, so the toast matches the UI; otherwise TMP's default font stays.
        var any = canvas.GetComponentInChildren<TextMeshProUGUI>(true);
        if (any != null) font = any.font;
        var go = new GameObject("PondQuestToast", typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);
        var rt = (RectTransform)go.transform;
        // Top-centre anchor and pivot: the 900x60 box hangs 140 units below the top edge whatever
        // the screen size.
        rt.anchorMin = new Vector2(0.5f, 1f); rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -140f); rt.sizeDelta = new Vector2(900f, 60f);
        _toast = go.AddComponent<TextMeshProUGUI>();
        if (font != null) _toast.font = font;
        _toast.fontSize = 34f;
        _toast.alignment = TextAlignmentOptions.Center;
        _toast.fontStyle = FontStyles.Bold;
        _toast.color = toastColor;
        // Not a raycast target, so the toast never blocks clicks on UI underneath.
        _toast.raycastTarget = false;
        _toast.outlineWidth = 0.2f;
        _toast.outlineColor = new Color(0f, 0f, 0f, 0.8f);
        // Built hidden; ToastRoutine turns it on.
        go.SetActive(false);
    }
}
