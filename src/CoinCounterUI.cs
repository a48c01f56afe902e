using TMPro;
using UnityEngine;

/// <summary>
/// Shows the coin total and gives it a small punch whenever it changes.
///
/// The count comes from CoinTracker, which raises Changed with the new total.
///
/// The punch is a timed ease, not a tween. Unscaled time keeps it running while Time.timeScale
/// is zero.
/// </summary>
public class CoinCounterUI : MonoBehaviour
{
    [SerializeField] private TMP_Text countText;
    [SerializeField] private RectTransform punchTarget;
    [SerializeField] private float punchScale = 1.25f;
    [SerializeField] private float punchTime = 0.18f;

    private float _punchT = 1f;

    private void OnEnable()
    {
        // Pairs with the removal in OnDisable, so a disabled HUD never receives totals and is
        // never subscribed twice.
        CoinTracker.Changed += OnChanged;
        // Show the current total at once, so the HUD is right on the frame it appears.
        Render(CoinTracker.Count);
        // A total shown on enable is not a change, so no punch plays.
        _punchT = 1f;
    }

    private void OnDisable()
    {
        CoinTracker.Changed -= OnChanged;
    }

    private void OnChanged(int count)
    {
        Render(count);
        // Restarting from 0 means several changes in quick succession each restart the punch from
        // full size.
        _punchT = 0f;
    }

    private void Render(int count)
    {
        if (countText != null) countText.text = count.ToString();
    }

    private void Update()
    {
        if (punchTarget == null || _punchT >= 1f) return;

        // With punchTime 0.18 the punch takes 0.18 seconds of real time; a punchTime of 0 makes
        // the step infinite and ends it at once.
        _punchT = Mathf.Min(1f, _punchT + Time.unscaledDeltaTime / punchTime);
        // SmoothStep eases both ends, so the scale starts at punchScale, for example 1.25, and
        // settles at exactly 1.
        float eased = Mathf.Lerp(punchScale, 1f, Mathf.SmoothStep(0f, 1f, _punchT));
        punchTarget.localScale = Vector3.one * eased;
    }
}
