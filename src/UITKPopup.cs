using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One popup of a UI Toolkit document. The host attaches it to its element - an
/// instance of <see cref="Template"/> in the Popups layer, or the element named
/// after this GameObject - and the <see cref="UITKPopupRouter"/> shows it over
/// whatever screen is up, one popup at a time.
///
/// A NavButton in the popup's markup closes it and then moves the screens to its
/// target; one with no target, or of kind Back, just closes it.
/// </summary>
public abstract class UITKPopup : MonoBehaviour
{
    [Tooltip("Markup instantiated into the Popups layer when the document is built. Empty: the document already holds an element named after this GameObject.")]
    [SerializeField] private VisualTreeAsset template;

    /// <summary>The name the router knows the popup by: its GameObject's name.</summary>
    public string PopupName => name;

    public VisualTreeAsset Template => template;

    /// <summary>The element the popup is bound to, or null while detached.</summary>
    public VisualElement Root { get; private set; }

    public UITKPopupRouter Router { get; internal set; }

    /// <summary>True from the moment the popup comes up until it starts to close.</summary>
    public bool IsShown { get; internal set; }

    /// <summary>What the popup was last shown with; null when it was shown without any.</summary>
    public UITKPopupData CurrentData { get; internal set; }

    // Router state: closing in progress, its fade, and what runs once it is closed.
    internal bool Hiding;
    internal IVisualElementScheduledItem Fading;
    internal Action AfterHidden;

    public void Attach(VisualElement root)
    {
        if (root == null || root == Root) return;

        Detach();
        Root = root;
        UITKScreenRouter.SetDisplayed(root, false);
        OnBind(root);
        UITKNav.Wire(root, nav => Router?.Follow(nav));
    }

    /// <summary>
    /// Lets go of the element. A popup that was up is closed on the spot; what was waiting on
    /// its close is dropped with the document it belonged to.
    /// </summary>
    public void Detach()
    {
        if (Router != null) Router.CloseNow(this, false);
        else if (IsShown)
        {
            IsShown = false;
            OnHidden();
        }
        Root = null;
    }

    /// <summary>Resolves the popup's elements and wires them. Runs once per element attached.</summary>
    protected abstract void OnBind(VisualElement root);

    /// <summary>The popup is coming up with <paramref name="data"/> (may be null). Fill it here.</summary>
    public virtual void OnShow(UITKPopupData data) { }

    /// <summary>The popup has closed. Undo what OnShow started.</summary>
    public virtual void OnHidden() { }

    public void Hide() => Hide(null);

    /// <summary>Closes the popup; <paramref name="onHidden"/> runs once it is down.</summary>
    public void Hide(Action onHidden)
    {
        if (Router != null)
        {
            Router.Hide(this, onHidden);
            return;
        }

        // Not routed (yet): there is no fade to wait for.
        if (IsShown)
        {
            IsShown = false;
            if (Root != null) UITKScreenRouter.SetDisplayed(Root, false);
            OnHidden();
        }
        onHidden?.Invoke();
    }
}
