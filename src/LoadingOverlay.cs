using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The blank (the ScreenFade) that covers a scene change. One lives for the whole session (it is
/// kept across loads), so it is already up when the next scene's first frame
/// runs and comes down only once that scene is ready.
///
/// <see cref="LoadScene"/> loads a scene under it and takes it down itself. A scene
/// change Mirror drives is covered with <see cref="Show"/> and
/// <see cref="TrackMirrorSceneLoad"/>, and uncovered by <see cref="Complete"/>.
/// </summary>
public class LoadingOverlay : MonoBehaviour
{
    /// <summary>Why the cover is up.</summary>
    public enum Reason
    {
        Solo,
        Avatar,
        ReturnHome,
        MatchStarting,
    }

    [Tooltip("Real seconds the cover takes to fade once the new scene is ready.")]
    [SerializeField] private float fadeSeconds = 0.3f;

    [Tooltip("Real seconds a Mirror scene change may take before the cover comes down anyway.")]
    [SerializeField] private float mirrorLoadTimeout = 30f;

    public static LoadingOverlay Instance { get; private set; }

    public static bool Exists => Instance != null;

    private Reason _reason;
    private bool _held;
    private Coroutine _loading;
    private Coroutine _tracking;
    private bool _sceneChanged;

    /// <summary>True while the cover is up, including its fade out.</summary>
    public bool IsUp => _held || ScreenFade.CurrentAlpha > 0f;

    /// <summary>Makes the session's overlay if there is none yet.</summary>
    public static void EnsureExists()
    {
        if (Exists) return;
        new GameObject(nameof(LoadingOverlay)).AddComponent<LoadingOverlay>();
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnEnable() => SceneManager.activeSceneChanged += HandleActiveSceneChanged;

    private void OnDisable() => SceneManager.activeSceneChanged -= HandleActiveSceneChanged;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Puts the cover up at once, for <paramref name="reason"/>.</summary>
    public void Show(Reason reason)
    {
        _reason = reason;
        _held = true;
        ScreenFade.FadeTo(1f, 0f);
    }

    /// <summary>
    /// Covers the screen, loads <paramref name="sceneName"/> under the cover and uncovers it once the
    /// scene has run its first frame. A second call while a load runs is ignored.
    /// </summary>
    public void LoadScene(string sceneName, Reason reason)
    {
        if (string.IsNullOrEmpty(sceneName) || _loading != null) return;
        Show(reason);
        _loading = StartCoroutine(Load(sceneName));
    }

    /// <summary>
    /// Keeps the cover up over a scene change Mirror is making. Returning home, the offline scene
    /// brings no scene-changed call, so the cover comes down when that scene is in; otherwise it
    /// waits for <see cref="Complete"/>. Either way it never stays up past the timeout.
    /// </summary>
    public void TrackMirrorSceneLoad(bool returningHome)
    {
        if (_tracking != null) StopCoroutine(_tracking);
        _tracking = StartCoroutine(TrackMirror(returningHome));
    }

    /// <summary>The new scene is ready: the cover fades out.</summary>
    public void Complete()
    {
        _held = false;
        ScreenFade.FadeTo(0f, fadeSeconds);
    }

    private IEnumerator Load(string sceneName)
    {
        // One frame with the cover up before the load starts, so the old scene is never seen
        // half torn down.
        yield return null;

        AsyncOperation load = SceneManager.LoadSceneAsync(sceneName);
        if (load == null)
        {
            Debug.LogError($"LoadingOverlay: scene '{sceneName}' ({_reason}) could not be loaded.", this);
        }
        else
        {
            while (!load.isDone) yield return null;
            // The new scene's Awake and Start run under the cover.
            yield return null;
        }

        _loading = null;
        Complete();
    }

    private IEnumerator TrackMirror(bool returningHome)
    {
        _sceneChanged = false;
        float giveUpAt = Time.unscaledTime + mirrorLoadTimeout;

        while (_held && !_sceneChanged && Time.unscaledTime < giveUpAt) yield return null;

        if (returningHome && _held && _sceneChanged)
        {
            yield return null;
            Complete();
        }

        while (_held && Time.unscaledTime < giveUpAt) yield return null;

        _tracking = null;
        if (_held)
        {
            Debug.LogWarning($"LoadingOverlay: the scene change ({_reason}) did not finish in {mirrorLoadTimeout} s; uncovering.", this);
            Complete();
        }
    }

    private void HandleActiveSceneChanged(Scene from, Scene to) => _sceneChanged = true;
}
