using TMPro;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Keeps a <c>TMP_Text</c> in the selected language across switches, and shapes
/// Arabic before it reaches the label.
///
/// <para>
/// Text holding Arabic is passed through <see cref="ArabicShaper"/> and the
/// label's <c>isRightToLeftText</c> is turned on; any other text is written as
/// is with the flag off.
/// </para>
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public class TmpLocalizedText : MonoBehaviour
{
    /// <summary>Key in the UI string table. Leave empty for a label a script fills
    /// through <see cref="Set"/> (a count, a status message).</summary>
    [Tooltip("Key in the UI string table. Leave empty for a label a script fills through Set().")]
    [SerializeField] private string key;

    private TMP_Text _label;

    public string Key
    {
        get => key;
        // Assigning a key refreshes at once, even while disabled.
        set { key = value; Refresh(); }
    }

    void Awake() => _label = GetComponent<TMP_Text>();

    void OnEnable()
    {
        L10n.Changed += HandleLocaleChanged;
        Refresh();
    }

    void OnDisable() => L10n.Changed -= HandleLocaleChanged;

    private void HandleLocaleChanged(UnityEngine.Localization.Locale _) => Refresh();

    /// <summary>Re-resolves <see cref="key"/> in the active language. A no-op when
    /// the label has no key, which is the signal that another script owns its text.</summary>
    private void Refresh()
    {
        // An empty key leaves the label alone so script-written text survives a language switch.
        if (string.IsNullOrEmpty(key)) return;
        Set(L10n.Get(key));
    }

    /// <summary>
    /// Writes <paramref name="text"/> to the label, shaping first when it holds
    /// Arabic.
    /// </summary>
    public void Set(string text)
    {
        // Set can be called by another script before this component's Awake has run.
        if (_label == null) _label = GetComponent<TMP_Text>();
        Apply(_label, text);
    }

    /// <summary>
    /// The same shaping and direction handling against any <see cref="TMP_Text"/>,
    /// for text that carries no component of its own.
    /// </summary>
    public static void Apply(TMP_Text label, string text)
    {
        if (label == null) return;

        // Direction follows the text content, not the selected locale, so an Arabic name in
        // English UI still renders right-to-left.
        bool rtl = ArabicShaper.HasArabic(text);
        label.isRightToLeftText = rtl;
        // Only shaped when Arabic is present; other text, including null, is written unchanged.
        label.text = rtl ? ArabicShaper.Shape(text) : text;
    }
}
