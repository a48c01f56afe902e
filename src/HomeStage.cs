using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The 3D stage behind the home menu. It is the background only on the screens
/// that have their own shot (Customize, Leaderboard): on those its shot is
/// switched on and the home element carries <see cref="HomeUI.StageClass"/>, which
/// clears the film backdrop so the stage shows through. The film has the rest.
/// </summary>
public class HomeStage : MonoBehaviour
{
    [Serializable]
    public class Shot
    {
        [Tooltip("The screen, by name, this shot is the background of.")]
        public string screen;

        [Tooltip("What makes the shot: its camera, lights, props. On only while that screen is up.")]
        public GameObject view;
    }

    [SerializeField] private Shot[] shots =
    {
        new Shot { screen = "Customize" },
        new Shot { screen = "Leaderboard" },
    };

    private UITKScreenRouter _router;
    private VisualElement _home;

    public void Bind(UITKScreenRouter router, VisualElement home)
    {
        if (_router != null) _router.CurrentChanged -= Apply;
        _router = router;
        _home = home;
        if (_router != null) _router.CurrentChanged += Apply;
        Apply(_router?.Current);
    }

    private void OnDestroy()
    {
        if (_router != null) _router.CurrentChanged -= Apply;
    }

    private void Apply(UITKScreen current)
    {
        string screenName = current != null ? current.ScreenName : null;
        bool staged = false;

        foreach (Shot shot in shots ?? Array.Empty<Shot>())
        {
            if (shot == null) continue;
            bool on = screenName != null && shot.screen == screenName;
            staged |= on;
            if (shot.view != null && shot.view.activeSelf != on) shot.view.SetActive(on);
        }

        _home?.EnableInClassList(HomeUI.StageClass, staged);
    }
}
