using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One screen of a UI Toolkit document (home, customizer, match overlay). The
/// document's host attaches it to its element - the one named after this
/// GameObject, or an instance of <see cref="Template"/> the router makes on the
/// first open - and the <see cref="UITKScreenRouter"/> shows and hides it.
///
/// NavButtons in the screen's markup are wired here, so a press moves the
/// router without the screen writing a callback for it.
/// </summary>
public abstract class UITKScreen : MonoBehaviour
{
    [Tooltip("Markup made into the Screens layer the first time the screen opens. Empty: the document already holds an element named after this GameObject.")]
    [SerializeField] private VisualTreeAsset template;

    [Tooltip("Whether the home top bar stays up over this screen.")]
    [SerializeField] private bool showsTopBar = true;

    /// <summary>The name routers and NavButtons know the screen by: its GameObject's name.</summary>
    public string ScreenName => name;

    public VisualTreeAsset Template => template;

    public bool ShowsTopBar => showsTopBar;

    /// <summary>The element the screen is bound to, or null while detached.</summary>
    public VisualElement Root { get; private set; }

    /// <summary>The router of the document the screen belongs to; set when the router is made.</summary>
    public UITKScreenRouter Router { get; internal set; }

    public bool IsShown { get; private set; }

    /// <summary>
    /// Binds the screen to <paramref name="root"/>. The element starts hidden; the router shows it.
    /// </summary>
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
    /// Lets go of the element. A screen that was up is told it is hidden first, so what it
    /// subscribed on show is released before a rebuild shows it again.
    /// </summary>
    public void Detach()
    {
        if (IsShown)
        {
            IsShown = false;
            OnHidden();
        }
        Root = null;
    }

    /// <summary>Resolves the screen's elements and wires them. Runs once per element attached.</summary>
    protected abstract void OnBind(VisualElement root);

    /// <summary>The screen has come up. Subscribe and redraw here.</summary>
    public virtual void OnShown() { }

    /// <summary>The screen has gone down. Undo what OnShown did.</summary>
    public virtual void OnHidden() { }

    // Router side: the element is displayed before OnShown runs, and is down when OnHidden runs.
    internal void ShowNow(float opacity)
    {
        if (Root == null) return;
        Root.style.opacity = opacity;
        UITKScreenRouter.SetDisplayed(Root, true);
        if (IsShown) return;
        IsShown = true;
        OnShown();
    }

    internal void HideNow()
    {
        if (Root != null)
        {
            UITKScreenRouter.SetDisplayed(Root, false);
            Root.style.opacity = 1f;
        }
        if (!IsShown) return;
        IsShown = false;
        OnHidden();
    }
}
