/*
 * Wires the end-of-match Requeue, Lobby and Share buttons to MatchExit and the clipboard. It keeps
 * one label showing either a short "copied" notice or the return countdown read from
 * MatchUI.Instance. Tick changes nothing until Bind has found that label.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;

public class MatchEndButtons
{
    const float CopiedSeconds = 2.5f; // how long the copy label reads "Copied"

    const string HiddenClass = "is-hidden";

    /// <summary>
    /// Negative infinity keeps the copied notice inactive until Share is first pressed.
    /// </summary>
    float _copiedUntil = float.NegativeInfinity;
    Label _returnLine;

    public void Bind(VisualElement root)
    {
        Button requeue = root.Q<Button>("Requeue");
        if (requeue != null) requeue.clicked += MatchExit.Requeue;

        Button lobby = root.Q<Button>("Lobby");
        if (lobby != null) lobby.clicked += () => MatchExit.Leave();

        Button share = root.Q<Button>("Share");
        if (share != null) share.clicked += Share;

        _returnLine = root.Q<Label>("ReturnLine");
    }

    // Reads the return countdown from MatchUI rather than keeping its own.
    public void Tick()
    {
        if (_returnLine == null) return;

        if (Time.unscaledTime < _copiedUntil)
        {
            _returnLine.RemoveFromClassList(HiddenClass);
            _returnLine.text = L10n.Get("results.copied");
            return;
        }

        MatchUI ui = MatchUI.Instance;
        float remaining = ui != null ? ui.ReturnSecondsLeft : -1f;

        // A negative value, including the case where there is no MatchUI, hides the line.
        _returnLine.EnableInClassList(HiddenClass, remaining < 0f);
        if (remaining < 0f) return;

        // Rounds up, so 75.2 seconds left reads "1:16".
        int seconds = Mathf.CeilToInt(remaining);
        _returnLine.text = L10n.Get("results.return_in", $"{seconds / 60}:{seconds % 60:00}");
    }

    void Share()
    {
        // Copies the share text to the clipboard.
        GUIUtility.systemCopyBuffer = MatchResult.ShareText;
        // Unscaled time keeps the notice's length independent of the time scale.
        _copiedUntil = Time.unscaledTime + CopiedSeconds;
        // Updates the label at once rather than waiting for the next Tick.
        Tick();
    }
}
