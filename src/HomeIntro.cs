using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Holds the home menu back while the opening film plays. The film starts when
/// the document is first bound (the loop alone once the intro has been seen this
/// session); until it ends the root carries the intro class, which keeps the menu
/// out of sight, and a tap skips it. When it ends the backdrop is handed the loop's
/// picture and the screen that waited underneath is drawn afresh.
/// </summary>
public class HomeIntro : MonoBehaviour
{
    private const string IntroClass = "home--intro";

    [Tooltip("The menu's films. Empty: nothing to hold the menu back for.")]
    [SerializeField] private HomeFilm film;

    private VisualElement _root;
    private UITKScreenRouter _router;
    private bool _started;

    /// <summary>True once the intro is over (or was never going to play).</summary>
    public bool IsSettled => film == null || (!film.IsIntroPlaying && !film.WantsIntro);

    public void Bind(VisualElement root, UITKScreenRouter router)
    {
        _root = root;
        _router = router;
        if (film == null) return;

        film.IntroFinished -= HandleIntroFinished;
        film.IntroFinished += HandleIntroFinished;

        if (!_started)
        {
            _started = true;
            if (film.WantsIntro) film.PlayIntro();
            else film.PlayLoopOnly();
        }

        root?.RegisterCallback<PointerDownEvent>(SkipOnTap, TrickleDown.TrickleDown);
        ShowFilm();
    }

    private void OnDestroy()
    {
        if (film != null) film.IntroFinished -= HandleIntroFinished;
    }

    private void SkipOnTap(PointerDownEvent evt)
    {
        if (film != null && film.IsIntroPlaying) film.Skip();
    }

    private void HandleIntroFinished()
    {
        ShowFilm();
        _router?.RefreshCurrent();
    }

    private void ShowFilm()
    {
        if (_root == null || film == null) return;
        _root.EnableInClassList(IntroClass, film.IsIntroPlaying);

        RenderTexture picture = film.Current;
        VisualElement video = _root.Q<VisualElement>("Video");
        if (video != null && picture != null)
            video.style.backgroundImage = Background.FromRenderTexture(picture);
    }
}
