using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drives the customize document: builds its screens and popups from the live tree each time the panel hands over a
/// new version of it, and keeps the router's place across rebuilds.
/// </summary>
[RequireComponent(typeof(PanelRenderer))]
public class CustomizeUI : MonoBehaviour, IUITKHost
{
    [SerializeField] string entryScreen = "Customize";
    [SerializeField] float fadeDuration = 0.35f;
    [SerializeField] float clickDebounce = 0.3f;

    PanelRenderer _ui;
    PanelRenderer.VersionedUIReloadCallback _onUIReload;
    int _builtVersion = -1;
    VisualElement _screensLayer;
    UITKScreen[] _screens = Array.Empty<UITKScreen>();
    UITKPopup[] _popups = Array.Empty<UITKPopup>();

    public static CustomizeUI Instance { get; private set; }
    public UITKScreenRouter Router { get; private set; }
    public UITKPopupRouter Popups { get; private set; }

    void Awake()
    {
        _ui = GetComponent<PanelRenderer>();
        Instance = this;

        LoadingOverlay.EnsureExists();
    }

    void OnEnable()
    {
        // The delegate is made once and reused so unregister gets the same instance that was
        // registered.
        _onUIReload ??= OnUIReload;
        _ui.RegisterUIReloadCallback(_onUIReload);
    }

    void OnDisable()
    {
        if (_ui != null && _onUIReload != null)
        {
            _ui.UnregisterUIReloadCallback(_onUIReload);
        }

        // Reset so the next enable rebuilds even if the panel hands over the same version.
        _builtVersion = -1;

        // Without this an instance switched inactive keeps the old tree's references.
        foreach (var screen in _screens)
        {
            if (screen != null) screen.Detach();
        }
        foreach (var popup in _popups)
        {
            if (popup != null) popup.Detach();
        }
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    void OnUIReload(PanelRenderer ui, VisualElement root, int version)
    {
        // The panel may report a version already built; rebuilding it would detach and reattach
        // every screen for nothing.
        if (root == null || version == _builtVersion)
        {
            return;
        }

        _builtVersion = version;
        Build(root);
    }

    /// <summary>Attaches every screen and popup under this object to its element in <paramref name="root"/>.</summary>
    void Build(VisualElement root)
    {
        _screensLayer = root.Q<VisualElement>("Screens");

        UITKQuality.Apply(root);
        UITKButtonFeedback.Attach(root);

        _screens = GetComponentsInChildren<UITKScreen>(true);
        _popups = GetComponentsInChildren<UITKPopup>(true);

        // The router's current screen, not the entry screen - a document rebuild keeps wherever the player was.
        var current = Router?.Current?.ScreenName;

        // Everything is detached first so no screen or popup keeps an element from the previous
        // tree while the new one is attached.
        foreach (var screen in _screens)
        {
            screen.Detach();
        }

        foreach (var popup in _popups)
        {
            popup.Detach();
        }

        foreach (var screen in _screens)
        {
            // Screens with a template are not looked up here; the router materialises them into
            // the screens layer when needed.
            if (screen.Template != null)
            {
                continue;
            }

            var panel = root.Q<VisualElement>(screen.ScreenName);
            if (panel == null)
            {
                Debug.LogWarning($"CustomizeUI: no element called '{screen.ScreenName}' in the document.", screen);
                continue;
            }

            screen.Attach(panel);
        }

        // Popups after screens: a templated popup is instantiated into the popups layer.
        var popupsLayer = root.Q<VisualElement>("Popups");
        foreach (var popup in _popups)
        {
            var panel = popup.Template != null
                ? UITKTemplates.Instantiate(popup.Template, popupsLayer, popup.PopupName)
                : root.Q<VisualElement>(popup.PopupName);
            if (panel == null)
            {
                Debug.LogWarning($"CustomizeUI: no element called '{popup.PopupName}' in the document.", popup);
                continue;
            }

            popup.Attach(panel);
        }

        Popups = new UITKPopupRouter(_popups, 1f);
        Router = new UITKScreenRouter(_screens, root.Q<VisualElement>("Blocker"), Popups,
            fadeDuration, clickDebounce, screen => UITKTemplates.Materialise(screen, _screensLayer));
        Popups.Bind(Router);

        // A remembered screen that no longer exists falls back to the entry screen.
        var screenNow = (current != null ? Router.ScreenByName(current) : null) ?? Router.ScreenByName(entryScreen);
        if (screenNow == null)
        {
            Debug.LogError($"CustomizeUI: no screen called '{entryScreen}' under this object, so there is nothing to show.", this);
            return;
        }

        // Shown without a fade, since a rebuild should put the player straight back where they
        // were.
        Router.ShowImmediate(screenNow);
    }
}
