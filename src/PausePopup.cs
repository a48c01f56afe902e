/*
 * Shows the current match's altitude, time, coins and falls on the pause card, and wires its
 * buttons to resume, leave or open settings. OnBind builds a repeating Render schedule and pauses
 * it at once; OnShow renders and resumes it, and OnHidden pauses it, so stats refresh only while
 * shown.
 */
using UnityEngine.UIElements;

public class PausePopup : UITKPopup
{
    private const int RefreshMilliseconds = 250;

    private Label _altitude;
    private Label _time;
    private Label _coins;
    private Label _falls;
    private IVisualElementScheduledItem _refresh;

    protected override void OnBind(VisualElement root)
    {
        // Any label missing from the layout stays null, and Render skips it.
        _altitude = root.Q<Label>("Altitude");
        _time = root.Q<Label>("Time");
        _coins = root.Q<Label>("Coins");
        _falls = root.Q<Label>("Falls");

        Button resume = root.Q<Button>("Resume");
        if (resume != null) resume.clicked += () => Router?.HideCurrent();
        Button quit = root.Q<Button>("Quit");
        if (quit != null) quit.clicked += () => MatchUI.Instance?.ConfirmLeave(fromPause: true);
        Button settings = root.Q<Button>("Settings");
        if (settings != null) settings.clicked += () => MatchUI.Instance?.ShowSettings();

        _refresh = root.schedule.Execute(Render).Every(RefreshMilliseconds);
        _refresh.Pause();
    }

    public override void OnShow(UITKPopupData data)
    {
        // Renders immediately so the card isn't blank until the first 250 ms tick.
        Render();
        _refresh?.Resume();
    }

    public override void OnHidden() => _refresh?.Pause();

    private void Render()
    {
        // Rounded and clamped at zero, so -3.4 feet shows as 0.
        int feet = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.RoundToInt(MatchSession.AltitudeFeet));
        if (_altitude != null) _altitude.text = L10n.Get("pause.altitude_feet", feet.ToString("N0"));

        int seconds = UnityEngine.Mathf.FloorToInt(MatchSession.Elapsed);
        // Floored seconds as mm:ss, e.g. 125.7 gives 02:05; minutes aren't capped, so 6000 gives
        // 100:00.
        if (_time != null) _time.text = $"{seconds / 60:00}:{seconds % 60:00}";

        if (_coins != null) _coins.text = $"{MatchSession.CoinsCollected}/{MatchSession.CoinsOnRoute}";
        if (_falls != null) _falls.text = MatchSession.Falls.ToString();
    }
}
