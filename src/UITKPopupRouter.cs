using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shows a document's popups over its screens, one at a time. Showing a popup
/// while another is up replaces it; a popup fades in and out, and what waits on
/// its close (<see cref="HideCurrent(Action)"/>, <see cref="UITKPopup.Hide(Action)"/>,
/// the data's close callback) runs once it is down.
/// </summary>
public class UITKPopupRouter
{
    // The fade at speed 1.
    private const float BaseFadeSeconds = 0.25f;

    private readonly UITKPopup[] _popups;
    private readonly float _fadeSeconds;
    private UITKScreenRouter _screens;

    /// <summary>The popup that is up, or still closing; null when the layer is clear.</summary>
    public UITKPopup Current { get; private set; }

    /// <param name="popups">The document's popups, already attached.</param>
    /// <param name="fadeSpeed">How fast popups fade: 1 takes a quarter second, 2 half that; 0 or less cuts.</param>
    public UITKPopupRouter(UITKPopup[] popups, float fadeSpeed)
    {
        _popups = popups ?? Array.Empty<UITKPopup>();
        _fadeSeconds = fadeSpeed > 0f ? BaseFadeSeconds / fadeSpeed : 0f;

        foreach (UITKPopup popup in _popups)
        {
            if (popup == null) continue;
            popup.Router = this;
            if (popup.Root != null && !popup.IsShown) UITKScreenRouter.SetDisplayed(popup.Root, false);
        }
    }

    /// <summary>The screens a NavButton in a popup moves, once the popup has closed.</summary>
    public void Bind(UITKScreenRouter screens) => _screens = screens;

    public UITKPopup PopupByName(string popupName)
    {
        if (string.IsNullOrEmpty(popupName)) return null;
        foreach (UITKPopup popup in _popups)
        {
            if (popup != null && popup.PopupName == popupName) return popup;
        }
        return null;
    }

    public void Show(string popupName) => Show(popupName, null);

    public void Show(string popupName, UITKPopupData data)
    {
        UITKPopup popup = PopupByName(popupName);
        if (popup == null)
        {
            Debug.LogWarning($"UITKPopupRouter: no popup called '{popupName}'.");
            return;
        }
        Open(popup, data);
    }

    public void Show(UITKPopup popup) => Open(popup, null);

    public void HideCurrent() => HideCurrent(null);

    /// <summary>Closes whatever popup is up; <paramref name="onHidden"/> runs once it is down, or at once when none is.</summary>
    public void HideCurrent(Action onHidden)
    {
        if (Current == null)
        {
            onHidden?.Invoke();
            return;
        }
        Hide(Current, onHidden);
    }

    private void Open(UITKPopup popup, UITKPopupData data)
    {
        if (popup == null) return;
        if (popup.Root == null)
        {
            Debug.LogWarning($"UITKPopupRouter: popup '{popup.PopupName}' has no element to show.", popup);
            return;
        }

        // Already up: shown again, in place, with the new data.
        if (Current == popup && popup.IsShown)
        {
            popup.CurrentData = data;
            popup.OnShow(data);
            return;
        }

        // One popup at a time: whatever is up, or still closing, goes at once. Its close may open
        // another, so this repeats a few times; after that the rest is closed without callbacks.
        for (int i = 0; i < 4 && Current != null; i++) CloseNow(Current, true);
        if (Current != null) CloseNow(Current, false);

        Current = popup;
        popup.CurrentData = data;
        popup.IsShown = true;
        popup.Root.SetEnabled(true);
        UITKScreenRouter.SetDisplayed(popup.Root, true);
        popup.OnShow(data);

        // OnShow may already have closed it or put another up.
        if (Current != popup || !popup.IsShown) return;
        popup.Fading = UITKScreenRouter.Fade(popup.Root, 0f, 1f, _fadeSeconds, () => popup.Fading = null);
    }

    internal void Hide(UITKPopup popup, Action onHidden)
    {
        if (popup == null)
        {
            onHidden?.Invoke();
            return;
        }

        // Already closing: this waits for the same close.
        if (popup.Hiding)
        {
            popup.AfterHidden += onHidden;
            return;
        }

        if (!popup.IsShown)
        {
            onHidden?.Invoke();
            return;
        }

        popup.IsShown = false;
        popup.Hiding = true;
        popup.AfterHidden += onHidden;
        // Nothing in it can be pressed again while it fades.
        popup.Root?.SetEnabled(false);
        popup.Fading?.Pause();
        popup.Fading = UITKScreenRouter.Fade(popup.Root, 1f, 0f, _fadeSeconds, () => Finish(popup, true));
    }

    /// <summary>Takes <paramref name="popup"/> down without a fade.</summary>
    internal void CloseNow(UITKPopup popup, bool runCallbacks)
    {
        if (popup == null) return;
        if (!popup.IsShown && !popup.Hiding)
        {
            if (Current == popup) Current = null;
            return;
        }

        popup.IsShown = false;
        popup.Hiding = true;
        Finish(popup, runCallbacks);
    }

    /// <summary>A NavButton in a popup: close the popup, then move the screens if it names a target.</summary>
    internal void Follow(NavButton nav)
    {
        if (nav == null) return;
        bool moves = nav.kind != NavKind.Back && !string.IsNullOrEmpty(nav.target);
        HideCurrent(() =>
        {
            if (moves) _screens?.Follow(nav);
        });
    }

    private void Finish(UITKPopup popup, bool runCallbacks)
    {
        if (!popup.Hiding) return;

        popup.Fading?.Pause();
        popup.Fading = null;
        popup.Hiding = false;
        if (popup.Root != null)
        {
            UITKScreenRouter.SetDisplayed(popup.Root, false);
            popup.Root.style.opacity = 1f;
            popup.Root.SetEnabled(true);
        }
        if (Current == popup) Current = null;

        UITKPopupData data = popup.CurrentData;
        Action after = popup.AfterHidden;
        popup.AfterHidden = null;

        popup.OnHidden();
        if (!runCallbacks) return;
        data?.Closed();
        after?.Invoke();
    }
}
