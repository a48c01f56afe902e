using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Moves a document between its screens, one up at a time. A change fades the
/// screen that is up out and the next one in, with the Blocker up so nothing is
/// pressed mid-way; presses are also held off for a moment after each change.
///
/// Screens reached with <c>retainCurrent</c> remember where they came from, and
/// <see cref="Back"/> returns there; a tab drops that history. A screen with a
/// template is materialised the first time it opens.
///
/// Time is the loop's unscaled time, so a paused match (time scale 0) still
/// moves between its screens.
/// </summary>
public class UITKScreenRouter
{
    private readonly UITKScreen[] _screens;
    private readonly VisualElement _blocker;
    private readonly UITKPopupRouter _popups;
    private readonly float _fade;
    private readonly float _debounce;
    private readonly Func<UITKScreen, VisualElement> _materialise;
    private readonly List<UITKScreen> _history = new List<UITKScreen>();

    private float _lastChange = float.NegativeInfinity;
    private UITKScreen _leaving;
    private IVisualElementScheduledItem _fading;

    /// <summary>The screen that is up, or on its way up. Null until the first screen is shown.</summary>
    public UITKScreen Current { get; private set; }

    /// <summary>Raised with the new screen the moment a change begins.</summary>
    public event Action<UITKScreen> CurrentChanged;

    /// <summary>True while a fade between two screens is running.</summary>
    public bool IsSwitching { get; private set; }

    /// <summary>False mid-change and for the debounce time after one: presses should wait.</summary>
    public bool CanClick => !IsSwitching && Time.unscaledTime - _lastChange >= _debounce;

    /// <param name="screens">The document's screens; those without a template already attached.</param>
    /// <param name="blocker">Shown over everything while a change runs. May be null.</param>
    /// <param name="popups">The document's popups; whatever popup is up closes when the screen changes.</param>
    /// <param name="fade">Seconds a change takes: half out, half in.</param>
    /// <param name="debounce">Seconds after a change before presses count again.</param>
    /// <param name="materialise">Makes a templated screen's element; the router attaches the screen to it.</param>
    public UITKScreenRouter(UITKScreen[] screens, VisualElement blocker, UITKPopupRouter popups,
                            float fade, float debounce, Func<UITKScreen, VisualElement> materialise)
    {
        _screens = screens ?? Array.Empty<UITKScreen>();
        _blocker = blocker;
        _popups = popups;
        _fade = Mathf.Max(0f, fade);
        _debounce = Mathf.Max(0f, debounce);
        _materialise = materialise;

        foreach (UITKScreen screen in _screens)
        {
            if (screen == null) continue;
            screen.Router = this;
            if (screen.Root != null && !screen.IsShown) SetDisplayed(screen.Root, false);
        }
        SetBlocking(false);
    }

    public UITKScreen ScreenByName(string screenName)
    {
        if (string.IsNullOrEmpty(screenName)) return null;
        foreach (UITKScreen screen in _screens)
        {
            if (screen != null && screen.ScreenName == screenName) return screen;
        }
        return null;
    }

    /// <summary>
    /// Fades to <paramref name="screen"/>. With <paramref name="retainCurrent"/> the screen that
    /// was up is remembered, so <see cref="Back"/> returns to it.
    /// </summary>
    public void ChangeScreen(UITKScreen screen, bool retainCurrent = false)
    {
        if (screen == null || screen == Current) return;
        UITKScreen from = Current;
        bool retain = retainCurrent && from != null;
        if (retain) _history.Add(from);
        if (!Switch(screen, true) && retain) _history.RemoveAt(_history.LastIndexOf(from));
    }

    /// <summary>Fades to <paramref name="screen"/> as a top-level section: the history is dropped.</summary>
    public void ShowTab(UITKScreen screen)
    {
        if (screen == null) return;
        _history.Clear();
        if (screen != Current) Switch(screen, true);
    }

    /// <summary>Puts <paramref name="screen"/> up at once, ending any change under way; the history is dropped.</summary>
    public void ShowImmediate(UITKScreen screen)
    {
        if (screen == null) return;
        _history.Clear();
        if (screen == Current)
        {
            FinishSwitch();
            return;
        }
        Switch(screen, false);
    }

    /// <summary>Returns to the screen the current one was reached from. False when there is none.</summary>
    public bool Back()
    {
        while (_history.Count > 0)
        {
            UITKScreen previous = _history[_history.Count - 1];
            _history.RemoveAt(_history.Count - 1);
            if (previous == null || previous == Current) continue;
            if (Switch(previous, true)) return true;
        }
        return false;
    }

    /// <summary>What a NavButton asks for, once presses count again.</summary>
    public void Follow(NavButton nav)
    {
        if (nav == null || !CanClick) return;

        if (nav.kind == NavKind.Back)
        {
            Back();
            return;
        }

        UITKScreen target = ScreenByName(nav.target);
        if (target == null)
        {
            Debug.LogWarning($"UITKScreenRouter: '{nav.name}' goes to '{nav.target}', and there is no screen by that name.");
            return;
        }

        if (nav.kind == NavKind.Push) ChangeScreen(target, true);
        else ShowTab(target);
    }

    /// <summary>Has the current screen draw itself again, as on a fresh show (after a language change).</summary>
    public void RefreshCurrent()
    {
        if (Current == null || !Current.IsShown) return;
        Current.OnHidden();
        Current.OnShown();
    }

    private bool Switch(UITKScreen target, bool animate)
    {
        FinishSwitch();
        if (!Prepare(target)) return false;

        UITKScreen from = Current;
        _popups?.HideCurrent();
        Current = target;
        _lastChange = Time.unscaledTime;
        CurrentChanged?.Invoke(target);

        // A handler may already have moved on to another screen.
        if (Current != target) return true;

        if (!animate || _fade <= 0f)
        {
            if (from != null && from != target) from.HideNow();
            target.ShowNow(1f);
            return true;
        }

        IsSwitching = true;
        SetBlocking(true);
        if (from != null && from.IsShown && from.Root != null)
        {
            _leaving = from;
            _fading = Fade(from.Root, 1f, 0f, _fade * 0.5f, () =>
            {
                _leaving = null;
                from.HideNow();
                FadeIn(target);
            });
        }
        else
        {
            from?.HideNow();
            FadeIn(target);
        }
        return true;
    }

    private void FadeIn(UITKScreen target)
    {
        target.ShowNow(0f);
        _fading = Fade(target.Root, 0f, 1f, _fade * 0.5f, EndSwitch);
    }

    private void EndSwitch()
    {
        _fading = null;
        IsSwitching = false;
        SetBlocking(false);
    }

    /// <summary>Lands a change under way at once: the leaving screen down, the current one fully up.</summary>
    private void FinishSwitch()
    {
        if (!IsSwitching) return;

        _fading?.Pause();
        _fading = null;
        if (_leaving != null)
        {
            _leaving.HideNow();
            _leaving = null;
        }
        Current?.ShowNow(1f);
        EndSwitch();
    }

    /// <summary>Makes sure <paramref name="screen"/> has an element, materialising its template if it needs one.</summary>
    private bool Prepare(UITKScreen screen)
    {
        if (screen == null) return false;

        if (screen.Root == null && screen.Template != null && _materialise != null)
        {
            VisualElement element = _materialise(screen);
            if (element != null) screen.Attach(element);
        }

        if (screen.Root != null) return true;
        Debug.LogWarning($"UITKScreenRouter: screen '{screen.ScreenName}' has no element to show.", screen);
        return false;
    }

    private void SetBlocking(bool on)
    {
        if (_blocker == null) return;
        SetDisplayed(_blocker, on);
        _blocker.pickingMode = on ? PickingMode.Position : PickingMode.Ignore;
    }

    internal static void SetDisplayed(VisualElement element, bool displayed)
    {
        element.style.display = displayed ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Fades <paramref name="element"/>'s opacity on the element's own schedule, in unscaled time,
    /// then runs <paramref name="done"/>. With no time to take, or no panel to tick it, it lands at
    /// once. The returned item (null when it landed) pauses it.
    /// </summary>
    internal static IVisualElementScheduledItem Fade(VisualElement element, float from, float to, float seconds, Action done)
    {
        if (element == null || seconds <= 0f || element.panel == null)
        {
            if (element != null) element.style.opacity = to;
            done?.Invoke();
            return null;
        }

        element.style.opacity = from;
        float start = Time.unscaledTime;
        IVisualElementScheduledItem item = null;
        item = element.schedule.Execute(() =>
        {
            float t = Mathf.Clamp01((Time.unscaledTime - start) / seconds);
            element.style.opacity = Mathf.Lerp(from, to, t);
            if (t < 1f) return;
            item?.Pause();
            done?.Invoke();
        }).Every(16);
        return item;
    }
}
