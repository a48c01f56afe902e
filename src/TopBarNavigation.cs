using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Switches the screen shown beneath a row of top bar tabs.
///
/// Tabs that have real content point at their own screen. The rest fall back to a
/// shared placeholder panel, so nothing here can go blank once a tab is wired up.
/// Add screens by adding entries in the inspector, each with a sibling in the
/// hierarchy of its own and its toggle. Disabled screens stay disabled, so a screen
/// that builds its UI in OnEnable works.
/// </summary>
public class TopBarNavigation : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Toggle toggle;

        [Tooltip("Screen to show. Leave empty to fall back to the shared placeholder panel.")]
        public GameObject screen;

        public string label = "Tab";
    }

    [SerializeField] private Tab[] tabs;

    [Tooltip("Shown for any tab with no screen of its own.")]
    [SerializeField] private GameObject placeholderScreen;

    [Tooltip("Tab selected on start.")]
    [SerializeField] private int defaultTab;

    public int ActiveTab { get; private set; } = -1;

    private void Awake()
    {
        if (tabs == null)
        {
            return;
        }

        for (int i = 0; i < tabs.Length; i++)
        {
            if (tabs[i] == null || tabs[i].toggle == null)
            {
                continue;
            }

            // Copy the index so each closure selects its own tab.
            int index = i;
            tabs[i].toggle.onValueChanged.AddListener(on =>
            {
                if (on)
                {
                    Select(index);
                }
            });
        }
    }

    public void SelectDefault()
    {
        Select(defaultTab);
    }

    public void Select(int index)
    {
        // An out-of-range index leaves the current screen and ActiveTab untouched.
        if (tabs == null || index < 0 || index >= tabs.Length)
        {
            return;
        }

        ActiveTab = index;

        // Hide everything first. Deactivate rather than move so a screen that
        // comes back later is unchanged, and disabled children stay disabled.
        for (int i = 0; i < tabs.Length; i++)
        {
            if (tabs[i] != null && tabs[i].screen != null)
            {
                tabs[i].screen.SetActive(false);
            }
        }

        // Several tabs can share the placeholder, so it is hidden with the rest before one is
        // shown.
        if (placeholderScreen != null)
        {
            placeholderScreen.SetActive(false);
        }

        for (int i = 0; i < tabs.Length; i++)
        {
            Tab tab = tabs[i];

            if (tab == null)
            {
                continue;
            }

            bool active = i == index;

            if (active)
            {
                // The placeholder is shown for the active tab only when that tab has no screen of
                // its own.
                GameObject shown = tab.screen != null ? tab.screen : placeholderScreen;

                if (shown != null)
                {
                    shown.SetActive(true);
                }

                if (tab.toggle != null && !tab.toggle.isOn)
                {
                    // Without the notify half, setting this also fires onValueChanged,
                    // which lands back in Select and runs the whole thing again.
                    tab.toggle.SetIsOnWithoutNotify(true);
                }
            }
        }
    }
}
