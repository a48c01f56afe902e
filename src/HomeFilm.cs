using System;
using System.IO;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.Video;
using AudioSettings = TELVOVIO.Audio.AudioSettings;

// Drives the two films the menu plays as a backdrop.
//
// The menu never touches a VideoPlayer itself. While the intro runs, it renders
// this film's current texture; when the intro ends that texture becomes the
// loop's.
public class HomeFilm : MonoBehaviour
{
    [Tooltip("Plays Home_Start once. Its target texture is what the menu draws while the intro runs.")]
    [SerializeField] VideoPlayer introPlayer;

    [Tooltip("Plays Home_Loop forever. Prepared under the intro so the cut to it is instant.")]
    [SerializeField] VideoPlayer loopPlayer;

    [Tooltip("In StreamingAssets. Addressed by name at runtime - these are not Unity assets.")]
    [SerializeField] string introFile = "Home_Start.mp4";
    [SerializeField] string loopFile = "Home_Loop.mp4";

    [Tooltip("Play the films' own soundtrack. Off: the menu theme comes from the audio library "
           + "(MusicDirector), so the film is silent rather than a second piece of music under it.")]
    [SerializeField] bool useFilmAudio = false;

    // Kept across scene loads, so the intro plays only once per session.
    static bool _introSeen;

    /// <summary>Lets play mode start the intro again. </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOnPlay() => _introSeen = false;

    /// <summary>Fires once, when the intro reaches its end and the loop takes over.</summary>
    public event Action IntroFinished;

    public bool WantsIntro => !_introSeen;
    public bool IsIntroPlaying { get; private set; }

    /// <summary>The texture the menu should currently be drawing.</summary>
    public RenderTexture Current =>
        IsIntroPlaying && introPlayer != null ? introPlayer.targetTexture : loopPlayer?.targetTexture;

    void OnEnable()  => AudioSettings.Changed += ApplyVolume;
    void OnDisable()
    {
        AudioSettings.Changed -= ApplyVolume;
        if (introPlayer != null) introPlayer.loopPointReached -= HandleIntroEnded;
    }

    /// <summary>
    /// Starts the intro. Call once, when the title screen is shown.
    /// </summary>
    public void PlayIntro()
    {
        if (introPlayer == null || loopPlayer == null)
        {
            PlayLoopOnly();
            return;
        }

        introPlayer.url = PathTo(introFile);
        introPlayer.isLooping = false;
        // Removing the handler first makes sure that calling this again never adds the same
        // handler twice.
        introPlayer.loopPointReached -= HandleIntroEnded;
        introPlayer.loopPointReached += HandleIntroEnded;

        // Prepared now, under the intro, so the moment it ends has no stall in it.
        loopPlayer.url = PathTo(loopFile);
        loopPlayer.isLooping = true;
        loopPlayer.Prepare();

        // Set before Play so Current already returns the intro texture on the first frame.
        IsIntroPlaying = true;
        introPlayer.Play();
        ApplyVolume();
    }

    public void PlayLoopOnly()
    {
        // Marks the intro as seen, so a scene that checks WantsIntro later does not play it.
        _introSeen = true;
        IsIntroPlaying = false;

        if (loopPlayer == null) return;
        loopPlayer.url = PathTo(loopFile);
        loopPlayer.isLooping = true;
        loopPlayer.Play();
        ApplyVolume();
    }

    /// <summary>Abandon the intro and go straight to the loop.</summary>
    public void Skip()
    {
        // Does nothing once the loop owns the picture, so IntroFinished fires at most once per
        // intro.
        if (IsIntroPlaying) CutToLoop();
    }

    // Freeze whichever players are running.
    public void Pause()
    {
        if (introPlayer != null && introPlayer.isPlaying) introPlayer.Pause();
        if (loopPlayer  != null && loopPlayer.isPlaying)  loopPlayer.Pause();
    }

    // Resume whichever player currently owns the picture.
    public void Resume()
    {
        if (IsIntroPlaying)
        {
            if (introPlayer != null && !introPlayer.isPlaying) introPlayer.Play();
            return;
        }

        if (loopPlayer != null && !loopPlayer.isPlaying) loopPlayer.Play();
    }

    void HandleIntroEnded(VideoPlayer source) => CutToLoop();

    void CutToLoop()
    {
        // State is changed before the event fires, so a listener that reads Current gets the loop
        // texture.
        IsIntroPlaying = false;
        _introSeen     = true;

        if (introPlayer != null)
        {
            // Unsubscribed here, so that a skip followed by a natural end cannot cut to the loop
            // twice.
            introPlayer.loopPointReached -= HandleIntroEnded;
            introPlayer.Stop();
        }

        if (loopPlayer != null) loopPlayer.Play();
        ApplyVolume();

        IntroFinished?.Invoke();
    }

    static string PathTo(string file) => Path.Combine(Application.streamingAssetsPath, file);

    void ApplyVolume()
    {
        Apply(introPlayer);
        Apply(loopPlayer);
    }

    void Apply(VideoPlayer player)
    {
        // Only Direct output takes per-track volume; other modes are left alone.
        if (player == null || player.audioOutputMode != VideoAudioOutputMode.Direct) return;

        // Every controlled track gets the same gain, not just the first.
        float gain = useFilmAudio ? AudioSettings.Gain(AudioChannel.Music) : 0f;

        // Goes through at least one track even when the count reads 0, for example before the
        // player is prepared.
        int tracks = Mathf.Max(1, player.controlledAudioTrackCount);
        for (ushort i = 0; i < tracks; i++)
            player.SetDirectAudioVolume(i, gain);
    }
}
