// Area F — audio: the library shipped in Assets/Resources/JD_AudioLibrary.json, AudioManager and the components
// that drive it, asserted on what the AudioSource stand-ins hold (what would be heard).
using System.Linq;
using TELVOVIO.Audio;
using TELVOVIO.Audio.Demo;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static LevelRig;
using ASettings = TELVOVIO.Audio.AudioSettings;

/// <summary>
/// Checks the audio stack end to end: the name-keyed library, the persistent AudioManager with its
/// music, ambience, SFX and UI sources, the static AudioSettings gains, and the components that
/// feed sounds into the manager. Every test drives time through EngineLoop and then reads back the
/// AudioSource objects that are playing, their clip names, volumes and positions, or the UI
/// source's one-shot record. The manager survives between tests while AudioSettings and the surface
/// zone hook are static, so the constructor resets both before each test. Volume assertions are
/// products of an entry's own level and the channel gain from AudioSettings.
/// </summary>
public class F_AudioTests : EngineTest
{
    /// <summary>
    /// Runs before every test because xUnit builds a fresh instance per test.
    /// </summary>
    public F_AudioTests()
    {
        // AudioSettings keeps its values in statics across a play session; each test starts from the defaults.
        ASettings.MasterVolume = 1f; ASettings.MusicVolume = 0.8f; ASettings.SfxVolume = 1f; ASettings.VoiceVolume = 0.8f;
        ASettings.MusicEnabled = true; ASettings.SfxEnabled = true; ASettings.MuteAll = false;
        // MapAudioZones and the surface tests install a zone hook; clearing it stops a surface
        // chosen in one test from changing footstep or Resolve results in the next.
        SurfaceResolver.ZoneOverride = null;
    }

    /// <summary>
    /// Every test reaches the one shared manager through Instance rather than holding a reference
    /// of its own.
    /// </summary>
    static AudioManager Audio => AudioManager.Instance;

    // Every source the manager plays through, playing now, by clip name.
    static AudioSource Playing(string clip) =>
        Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).FirstOrDefault(s => s.isPlaying && s.clip != null && s.clip.name == clip);

    /// <summary>
    /// Music clips follow the "mus_" + track naming, so "MainMenu" is found as the playing clip
    /// "mus_MainMenu".
    /// </summary>
    static AudioSource Music(string track) => Playing("mus_" + track);
    /// <summary>
    /// The UI channel is the child named "UI" under the manager root, found by path each time it is
    /// read.
    /// </summary>
    static AudioSource UiSource => GameObject.Find("[AudioManager]").transform.Find("UI").GetComponent<AudioSource>();
    /// <summary>
    /// Reads the clip of the newest one-shot sent to the UI source, or null before any; tests
    /// compare it before and after a call to see whether a sound was added.
    /// </summary>
    static string LastUi => UiSource.OneShots.Count > 0 ? UiSource.OneShots[^1].clip.name : null;

    [Fact]
    public void F1_AmbienceZone_PlayerEnteringSwitchesAmbienceAndMusic()
    {
        // The zone is built three units from the origin and given a 4×4×4 trigger, so objects
        // placed at (0, 0, 10) start inside it.
        var zone = Build<AmbienceZone>("WindyRoof", new Vector3(0, 0, 10), z =>
        {
            z.ambienceProfile = "Wind"; z.musicTrack = "TunnelSprint"; z.fade = 0.2f;
        }, typeof(BoxCollider));
        var box = zone.GetComponent<BoxCollider>(); box.isTrigger = true; box.size = new Vector3(4, 4, 4);
        // A collider with a kinematic Rigidbody inside the trigger raises trigger events in Unity,
        // but it is not tagged Player, so the ambience must stay unset.
        var stranger = new GameObject("Crate"); stranger.AddComponent<BoxCollider>(); stranger.AddComponent<Rigidbody>().isKinematic = true;
        stranger.transform.position = new Vector3(0, 0, 10);
        EngineLoop.Run(0.1f);
        Assert.Null(Audio.CurrentAmbience);

        // Only the Player tag makes the zone switch; the runner also gets a kinematic body so the
        // trigger fires.
        var player = new GameObject("Runner") { tag = "Player" };
        player.AddComponent<CapsuleCollider>(); player.AddComponent<Rigidbody>().isKinematic = true;
        player.transform.position = new Vector3(0, 0, 10);
        // Half a second covers the 0.2 s fade set on the zone.
        EngineLoop.Run(0.5f);
        Assert.Equal("Wind", Audio.CurrentAmbience);
        Assert.Equal("TunnelSprint", Audio.CurrentMusic);
        // The Wind profile is heard through its layer clips, one of which is amb_wind_low.
        Assert.NotNull(Playing("amb_wind_low"));
        Assert.NotNull(Music("TunnelSprint"));
    }

    [Fact]
    public void F2_AudioLibrary_LooksUpByNameUiSoundAndSurface()
    {
        var lib = Audio.Library;
        // Lookups ignore case: "mainmenu" and "LAND_HEAVY" find entries stored under other casing,
        // while an unknown name or a null name gives null rather than throwing.
        Assert.Equal("mus_MainMenu", lib.GetMusic("mainmenu").clip.name);
        Assert.Equal(2, lib.GetAmbience("City").layers.Count);
        Assert.Equal("sfx_land_heavy", lib.GetSfx("LAND_HEAVY").clips[0].name);
        Assert.Equal("ui_back", lib.GetUi(UiSound.Back).clip.name);
        Assert.Equal(SurfaceType.Sand, lib.GetFootsteps(SurfaceType.Sand).surface);
        Assert.Null(lib.GetSfx("no_such_sound"));
        Assert.Null(lib.GetMusic(null));

        // A surface without its own set falls back to Default; with no Default either, nothing.
        var small = ScriptableObject.CreateInstance<AudioLibrary>();
        // A lone Default set is enough for any surface to fall back on it.
        small.footsteps.Add(new AudioLibrary.FootstepSet { surface = SurfaceType.Default, clips = new AudioClip[0] });
        Assert.Equal(SurfaceType.Default, small.GetFootsteps(SurfaceType.Metal).surface);
        // The lookup works through an index, so after the list is cleared it is rebuilt; without
        // BuildIndex the old Default entry could still answer.
        small.footsteps.Clear(); small.BuildIndex();
        Assert.Null(small.GetFootsteps(SurfaceType.Metal));
    }

    [Fact]
    public void F3_AudioManager_CreatedOnceWithPooledVoicesAndKeptAcrossScenes()
    {
        var root = Audio.gameObject;
        Assert.Equal("[AudioManager]", root.name);
        // Inactive children are included, so pooled voices count even when idle.
        var names = root.GetComponentsInChildren<AudioSource>(true).Select(s => s.name).ToList();
        Assert.Contains("Music A", names); Assert.Contains("Music B", names); Assert.Contains("UI", names);
        // The SFX pool is a fixed 16 voices named with the "SFX " prefix; the round-robin test
        // below relies on that size.
        Assert.Equal(16, names.Count(n => n.StartsWith("SFX ")));
        Assert.NotNull(Audio.Library);

        EngineLoop.SceneBuilder = n => true;
        SceneManager.LoadScene("Home");
        EngineLoop.Step();
        // Unity's overloaded bool on Object is false once destroyed, so this checks the root
        // outlived the scene load.
        Assert.True(root);
        // A second manager (a scene copy) removes itself.
        var copy = new GameObject("SceneAudio").AddComponent<AudioManager>();
        // One step lets the second manager's startup run, where it finds the existing instance and
        // destroys itself.
        EngineLoop.Step();
        Assert.False(copy);
        Assert.Same(root, Audio.gameObject);
    }

    [Fact]
    public void F4_AudioManager_CrossfadesAndResumesMusic()
    {
        Audio.PlayMusic("MainMenu", 0.5f);
        // Ten seconds lets the 0.5 s fade finish and leaves the track about ten seconds in, which
        // the resume check below depends on.
        EngineLoop.Run(10f);
        var menu = Music("MainMenu");
        // At full fade the volume is 0.8 × 0.8 = 0.64: the track's own level times the MusicVolume
        // default of 0.8, with master at 1.
        Assert.Equal(0.8f * 0.8f, menu.volume, 3);
        Audio.PlayMusic("Customize", 0.5f);
        // Halfway through the 0.5 s crossfade both tracks are audible on the two music sources.
        EngineLoop.Run(0.25f);
        Assert.True(Music("Customize").volume > 0f && Music("MainMenu").volume > 0f);
        EngineLoop.Run(0.5f);
        Assert.Null(Music("MainMenu"));
        Assert.Equal("Customize", Audio.CurrentMusic);

        // Resume picks MainMenu up at the time it reached, about 10 s, instead of from the start.
        Audio.PlayMusic("MainMenu", 0.5f, resume: true);
        EngineLoop.Step();
        Assert.InRange(Music("MainMenu").time, 9.9f, 10.5f);
        EngineLoop.Run(0.6f);
        // StopMusic fades out over 0.3 s; the 0.5 s run leaves it fully stopped and CurrentMusic
        // cleared.
        Audio.StopMusic(0.3f);
        EngineLoop.Run(0.5f);
        Assert.Null(Audio.CurrentMusic);
        Assert.Null(Music("MainMenu"));
        Assert.Null(Music("Customize"));
    }

    [Fact]
    public void F4_AudioManager_IntroHandsOffToLoopAndStingerDucksMusic()
    {
        // The intro plays first and the loop track takes over when it ends.
        Audio.PlayMusicThen("Victory", "Results", 0.2f);
        EngineLoop.Run(4f);
        // Still on the intro at 4 s; by 5.5 s the hand-off has happened.
        Assert.Equal("Victory", Audio.CurrentMusic);
        EngineLoop.Run(1.5f);
        Assert.Equal("Results", Audio.CurrentMusic);
        EngineLoop.Run(2.5f);
        // Measured after the fade so later ducking can be compared against the settled level.
        float full = Music("Results").volume;

        // The stinger ducks music to 0.25 of its level while it plays and returns the source it
        // plays on.
        var sting = Audio.PlayStinger("risk_paid", 0.25f);
        Assert.Equal("sfx_risk_paid", sting.clip.name);
        EngineLoop.Run(0.5f);
        // Half a second in, music sits at exactly full × 0.25.
        Assert.Equal(full * 0.25f, Music("Results").volume, 3);
        EngineLoop.Run(3f);
        // Three more seconds let the stinger end and the duck release back to the measured level.
        Assert.Equal(full, Music("Results").volume, 3);

        // A newer request cancels a pending intro hand-off.
        Audio.PlayMusicThen("Defeat", "Results", 0.2f);
        // This request comes before the Defeat intro could end; the seven-second run is long
        // enough for the old hand-off to have fired if it were still pending.
        Audio.PlayMusic("MainMenu", 0.2f);
        EngineLoop.Run(7f);
        Assert.Equal("MainMenu", Audio.CurrentMusic);
        // A track the library lacks changes nothing.
        Audio.PlayMusic("NoSuchTrack");
        Assert.Equal("MainMenu", Audio.CurrentMusic);
    }

    [Fact]
    public void F5_AudioManager_AmbienceLayersSwapAsASetAndStop()
    {
        // An ambience profile plays all its layers together; Wind has the low bed and the gusts.
        Audio.PlayAmbience("Wind", 0.3f);
        EngineLoop.Run(0.5f);
        Assert.NotNull(Playing("amb_wind_low")); Assert.NotNull(Playing("amb_wind_gusts"));
        // With master and the ambience gain at 1, 0.7 is the layer's own level.
        Assert.Equal(0.7f, Playing("amb_wind_low").volume, 3);
        Audio.PlayAmbience("City", 0.3f);
        EngineLoop.Run(0.5f);
        // Switching profiles removes the old layers as a set rather than mixing them.
        Assert.Null(Playing("amb_wind_low"));
        Assert.NotNull(Playing("amb_city_traffic")); Assert.NotNull(Playing("amb_city_birds"));
        Audio.StopAmbience(0.3f);
        EngineLoop.Run(0.5f);
        Assert.Null(Audio.CurrentAmbience);
        Assert.Null(Playing("amb_city_traffic"));
    }

    [Fact]
    public void F6_AudioManager_PooledOneShotsCulledThrottledAndTimedLoops()
    {
        // The listener sits at the origin, so distances for culling are measured from there.
        var listener = new GameObject("Ears").AddComponent<AudioListener>();
        var near = Audio.PlaySfx("gear_grind", new Vector3(5, 0, 0));
        // Positional sounds are fully 3D and placed at the requested point.
        Assert.Equal(1f, near.spatialBlend);
        Assert.Equal(new Vector3(5, 0, 0), near.transform.position);
        // At 100 units from the listener a 3D entry past its range is not started and returns
        // null.
        Assert.Null(Audio.PlaySfx("gear_grind", new Vector3(100, 0, 0)));        // beyond maxDistance 40
        Assert.NotNull(Audio.PlaySfx("life_gained", new Vector3(100, 0, 0)));    // 2D entries ignore range

        Assert.NotNull(Audio.PlaySfx("coin"));
        // A second call inside the cooldown returns null; after 0.1 s the cooldown has passed.
        Assert.Null(Audio.PlaySfx("coin"));                                       // within its 0.05 s cooldown
        EngineLoop.Run(0.1f);
        Assert.NotNull(Audio.PlaySfx("coin"));

        // Loops for 6 s and fades over 1 s; at 4.5 s it is still looping, by 6.5 s it is gone.
        Audio.PlaySfxLoop("smoke_hiss", Vector3.zero, 6f, 1f);
        EngineLoop.Run(4.5f);
        var hiss = Playing("sfx_smoke_hiss");
        Assert.True(hiss.loop);
        EngineLoop.Run(2f);
        Assert.Null(Playing("sfx_smoke_hiss"));

        var clip = Audio.Library.GetSfx("lift_clank").clips[0];
        // PlayClip takes the raw clip with explicit level, pitch, position, blend and max
        // distance; with maxDistance 30 the source gets a minDistance of 3.
        var raw = Audio.PlayClip(clip, AudioChannel.Sfx, 0.5f, 1f, Vector3.one, 1f, 30f);
        Assert.Equal(30f, raw.maxDistance); Assert.Equal(3f, raw.minDistance); Assert.Equal(0.5f, raw.volume, 3);
        ASettings.SfxEnabled = false;
        // With the SFX channel disabled the call returns null instead of a source.
        Assert.Null(Audio.PlayClip(clip, AudioChannel.Sfx, 0.5f));
    }

    [Fact]
    public void F6_AudioManager_AllVoicesBusyStealsRoundRobin()
    {
        // The 4 s clip keeps every voice busy for the whole loop below.
        var clip = Audio.Library.GetSfx("gear_grind").clips[0];   // 4 s long
        // Seventeen plays against the 16-voice pool: the first 16 take distinct voices, and the
        // 17th takes back the oldest, voices[0].
        var voices = Enumerable.Range(0, 17).Select(_ => Audio.PlayClip(clip, AudioChannel.Sfx, 1f)).ToList();
        Assert.Equal(16, voices.Distinct().Count());
        Assert.Same(voices[0], voices[16]);
    }

    [Fact]
    public void F7_AudioManager_UiSoundsAndSurfaceFootsteps()
    {
        Audio.PlayUi(UiSound.Click);
        // UI sounds go out as one-shots on the dedicated UI source.
        Assert.Equal("ui_click", LastUi);
        // Grass footsteps resolve to a clip starting with step_grass and play on a pooled 3D
        // voice.
        Audio.PlayFootstep(SurfaceType.Grass, new Vector3(1, 0, 1), running: true);
        var step = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("step_grass"));
        Assert.Equal(25f, step.maxDistance);
        // The asserted 0.92 is 0.8 × 1.15, with the 1.15 coming from running: true; SFX and master
        // gains are both 1.
        Assert.Equal(0.8f * 1.15f, step.volume, 3);
        // The voice is tagged with the Footsteps channel so later setting changes reach it.
        Assert.Equal(AudioChannel.Footsteps, step.GetComponent<AudioChannelSource>().channel);

        // With everything muted the Error sound is never added, so the last UI one-shot is still
        // the earlier click.
        ASettings.MuteAll = true;
        Audio.PlayUi(UiSound.Error);
        Assert.Equal("ui_click", LastUi);
    }

    [Fact]
    public void F8_AudioChannelSource_VolumeSettingsApplyLiveToPlayingMusic()
    {
        Audio.PlayMusic("MainMenu", 0.1f);
        EngineLoop.Run(0.3f);
        var music = Music("MainMenu");
        // Settings changes apply at once without a step: 0.8 × 0.5 = 0.4, then master 0.5 gives
        // 0.8 × 0.25 = 0.2.
        ASettings.MusicVolume = 0.5f;
        Assert.Equal(0.8f * 0.5f, music.volume, 3);
        ASettings.MasterVolume = 0.5f;
        Assert.Equal(0.8f * 0.25f, music.volume, 3);
        // Disabling the channel stops the source and zeroes it, and enabling it restarts the same
        // source.
        ASettings.MusicEnabled = false;
        Assert.False(music.isPlaying);
        Assert.Equal(0f, music.volume);
        EngineLoop.Run(1f);
        ASettings.MusicEnabled = true;
        Assert.True(music.isPlaying);

        // A source of the scene carrying the tag follows its channel too.
        var src = new GameObject("Radio").AddComponent<AudioSource>();
        var tag = src.gameObject.AddComponent<AudioChannelSource>();
        tag.channel = AudioChannel.Voice; tag.baseVolume = 0.5f;
        // A step lets the newly added tag register with the settings before the voice gain
        // changes.
        EngineLoop.Step();
        ASettings.VoiceVolume = 0.4f;
        Assert.Equal(0.5f * 0.5f * 0.4f, src.volume, 3);
    }

    [Fact]
    public void F9_AudioSettings_StoredClampedAndGainPerChannel()
    {
        int changed = 0;
        // Counts Changed events; only real changes raise one.
        ASettings.Changed += () => changed++;
        ASettings.MasterVolume = 0.5f;
        ASettings.SfxVolume = 0.6f;
        ASettings.SfxVolume = 1.7f;
        ASettings.MusicVolume = 0.5f;
        ASettings.MusicVolume = 0.5f;           // unchanged: no event
        // Four events: master 1→0.5, sfx 1→0.6, sfx 0.6→1.7 clamped to 1, music 0.8→0.5; the
        // repeated 0.5 raises none.
        Assert.Equal(4, changed);
        Assert.Equal(0.5f, PlayerPrefs.GetFloat("audio.master"));
        // The 1.7 request is stored as its clamped value 1.
        Assert.Equal(1f, PlayerPrefs.GetFloat("audio.sfx"));
        // Gain multiplies master by the channel volume: music 0.5 × 0.5 = 0.25, voice 0.5 × 0.8 =
        // 0.4; ambience reads 0.5 with master at 0.5.
        Assert.Equal(0.25f, ASettings.Gain(AudioChannel.Music), 3);
        Assert.Equal(0.5f, ASettings.Gain(AudioChannel.Ambience), 3);
        Assert.Equal(0.4f, ASettings.Gain(AudioChannel.Voice), 3);
        // Turning SFX off zeroes footsteps but leaves voice at 0.4; MuteAll then zeroes voice as
        // well.
        ASettings.SfxEnabled = false;
        Assert.Equal(0, PlayerPrefs.GetInt("audio.sfxOn"));
        Assert.Equal(0f, ASettings.Gain(AudioChannel.Footsteps));
        Assert.Equal(0.4f, ASettings.Gain(AudioChannel.Voice), 3);
        ASettings.MuteAll = true;
        Assert.Equal(0f, ASettings.Gain(AudioChannel.Voice));
        // Flush writes the stored preferences to disk under the persistent data path.
        ASettings.Flush();
        Assert.True(System.IO.Directory.EnumerateFiles(Application.persistentDataPath, "*", System.IO.SearchOption.AllDirectories).Any());
    }

    /// <summary>
    /// Builds an object carrying CharacterActionAudio with an Animator using the runner's
    /// controller, steps once so its startup runs, and returns both.
    /// </summary>
    static Animator ActionAnimator(out CharacterActionAudio actions)
    {
        Animator anim = null;
        actions = Build<CharacterActionAudio>("Runner", Vector3.zero, a =>
        {
            anim = a.gameObject.AddComponent<Animator>();
            anim.runtimeAnimatorController = RuntimeAnimatorController.Load("PlayerAnimator");   // the runner's
        });
        EngineLoop.Step();
        return anim;
    }

    [Fact]
    public void F10_CharacterActionAudio_StateEntriesAndWallJumpPlaySounds()
    {
        var anim = ActionAnimator(out _);
        // Entering the Dive state plays sfx_dive once.
        anim.Play("Dive");
        EngineLoop.Step(); EngineLoop.Step();
        Assert.NotNull(Playing("sfx_dive"));
        // Leaving a climb with OnJump set reaches the wall-jump state, which plays sfx_wall_jump.
        anim.SetBool("IsClimbing", true);
        EngineLoop.Step();
        anim.SetBool("OnJump", true);
        anim.SetBool("IsClimbing", false);
        EngineLoop.Step();
        Assert.NotNull(Playing("sfx_wall_jump"));
        // After a second the dive sound has ended and, the state having been entered only once, it
        // is not heard again.
        EngineLoop.Run(1f);
        // Staying in a state does not replay it.
        Assert.Null(Playing("sfx_dive"));
    }

    [Fact]
    public void F11_CharacterFootsteps_StridesOnTheSurfaceAndLandings()
    {
        var floor = Ground(Vector3.zero, "Floor");
        // The tag on the floor collider gives every step the Wood surface.
        floor.gameObject.AddComponent<SurfaceTag>().surface = SurfaceType.Wood;
        // CharacterFootsteps brings a CharacterActionAudio along with it, as the next assertion
        // shows.
        var feet = Build<CharacterFootsteps>("Walker", new Vector3(0, 0.05f, 0));
        Assert.NotNull(feet.GetComponent<CharacterActionAudio>());
        // 3/60 units per step at 60 steps a second is 3 units/s, matching the 2.9–3.1 speed window
        // and giving strides that play step_wood clips.
        for (int i = 0; i < 40; i++) { feet.transform.position += new Vector3(3f / 60f, 0, 0); EngineLoop.Step(); }
        Assert.True(feet.Grounded);
        Assert.Equal(SurfaceType.Wood, feet.CurrentSurface);
        Assert.InRange(feet.HorizontalSpeed, 2.9f, 3.1f);
        Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("step_wood"));

        // Over 1.1 s in the air: the heavy landing.
        feet.transform.position = new Vector3(0, 10, 0);
        // Ten units up and 1.3 s off the ground exceeds 1.1 s, so touching down again picks the
        // heavy landing.
        EngineLoop.Run(1.3f);
        Assert.False(feet.Grounded);
        feet.transform.position = new Vector3(0, 0.05f, 0);
        EngineLoop.Step();
        Assert.NotNull(Playing("sfx_land_heavy"));
    }

    [Fact]
    public void F12_AudioDemoActions_AuditionEveryKind()
    {
        var cam = new GameObject("Cam") { tag = "MainCamera" }; cam.AddComponent<Camera>();
        var demo = new GameObject("Demo").AddComponent<AudioDemoActions>();
        // Each demo button triggers one kind of sound; Step plays a footstep on the named surface.
        demo.MusicA(); demo.AmbienceWind(); demo.SfxPowerUp(); demo.UiSuccess(); demo.Step("Metal");
        // 2.5 s covers the demo's music and ambience fades.
        EngineLoop.Run(2.5f);
        Assert.Equal("TunnelSprint", Audio.CurrentMusic);
        Assert.Equal("Wind", Audio.CurrentAmbience);
        Assert.Equal("ui_success", LastUi);
        demo.MusicB(); demo.AmbienceCity(); demo.UiError(); demo.Step("Metal");
        // With the camera at the origin, the demo footstep is heard at (0, 0, 3).
        Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.isPlaying && s.clip != null && s.clip.name.StartsWith("step_metal") && s.transform.position == new Vector3(0, 0, 3));
        EngineLoop.Run(2.5f);
        Assert.Equal("DemoLoop", Audio.CurrentMusic);
        Assert.Equal("City", Audio.CurrentAmbience);
        demo.MusicStop(); demo.AmbienceStop();
        EngineLoop.Run(2.5f);
        Assert.Null(Audio.CurrentMusic); Assert.Null(Playing("amb_city_traffic"));
    }

    [Fact]
    public void F13_AudioDemoWalker_KeyboardMovesAndStatusReadsOut()
    {
        Ground(Vector3.zero);
        TMP_Text status = null;
        var walker = Build<AudioDemoWalker>("DemoWalker", new Vector3(0, 1f, 0), w =>
        {
            status = new GameObject("Status").AddComponent<TextMeshProUGUI>();
            w.statusText = status;
            // The controller's center is raised one unit so the capsule rests on the ground plane.
            w.GetComponent<CharacterController>().center = new Vector3(0, 1f, 0);
        }, typeof(CharacterController), typeof(CharacterFootsteps));
        // Half a second lets the walker settle onto the ground before input is sent.
        EngineLoop.Run(0.5f);
        // Holding W for one second moves the walker forward along z past 1 unit.
        UnityEngine.InputSystem.InputDriver.SetKey(KeyCode.W, true);
        EngineLoop.Run(1f);
        UnityEngine.InputSystem.InputDriver.SetKey(KeyCode.W, false);
        Assert.True(walker.transform.position.z > 1f);
        // The status text reads out the surface and the grounded state from the footsteps
        // component.
        Assert.Contains("Surface:", status.text);
        Assert.Contains("grounded", status.text);
    }

    [Fact]
    public void F14_GameplayAudio_FacadeRoutesSoundsLoopsAndMusic()
    {
        // PlayFor with a null owner still plays at the given point as a 3D sound; Play2D yields a
        // flat source.
        var remote = GameplayAudio.PlayFor(null, "freeze_hit", new Vector3(2, 0, 0));
        Assert.Equal(1f, remote.spatialBlend);
        var flat = GameplayAudio.Play2D("life_lost");
        Assert.Equal(0f, flat.spatialBlend);
        // The 2D loop lasts 2 s: playing at 1 s, gone by 2.5 s.
        GameplayAudio.PlayLoop2D("rift_tunnel", 2f, 0.5f);
        GameplayAudio.PlayLoopAt("smoke_hiss", Vector3.zero, 2f);
        EngineLoop.Run(1f);
        Assert.True(Playing("sfx_rift_tunnel").loop);
        Assert.NotNull(Playing("sfx_smoke_hiss"));
        EngineLoop.Run(1.5f);
        Assert.Null(Playing("sfx_rift_tunnel"));

        // Same intro-then-loop hand-off as PlayMusicThen, reached through the facade.
        GameplayAudio.Music("Victory", "Results", 0.2f);
        EngineLoop.Run(5.5f);
        Assert.Equal("Results", Audio.CurrentMusic);

        Assert.Equal("sfx_lift_motor", GameplayAudio.Clip("lift_motor").name);
        Assert.Null(GameplayAudio.Clip("nope"));
        var go = new GameObject("Beacon");
        // AttachLoop adds a looping source to the given object, and returns null when the name has
        // no entry.
        var loop = GameplayAudio.AttachLoop(go, "beacon_hum");
        Assert.Equal("sfx_beacon_hum", loop.clip.name);
        Assert.Null(GameplayAudio.AttachLoop(go, "nope"));
        // An empty name returns null rather than playing.
        Assert.Null(GameplayAudio.PlayAt("", Vector3.zero));
    }

    [Fact]
    public void F14_GameplayAudio_MushroomBounceHookPlaysBounceAndWhoosh()
    {
        // The player spawns inside the 3×3×3 trigger, so it bounces on the first steps and both
        // sounds play.
        PlayerPrefab.SpawnOffline(new Vector3(0, 0.5f, 0));
        var pad = Build<MushroomJumperBounce>("GummyMushroom", new Vector3(0, 0.5f, 0), null, typeof(BoxCollider));
        var box = pad.GetComponent<BoxCollider>(); box.isTrigger = true; box.size = new Vector3(3, 3, 3);
        EngineLoop.Run(0.2f);
        Assert.NotNull(Playing("sfx_gummy_bounce"));
        Assert.NotNull(Playing("sfx_launch_whoosh"));
    }

    [Fact]
    public void F15_LoopEmitter_LevelFollowsMotionAndRange()
    {
        var listener = new GameObject("Ears").AddComponent<AudioListener>();
        var clip = Audio.Library.GetSfx("roll_rumble").clips[0];
        // Attach sets the full level 0.8 and range 30 on a new emitter.
        var emitter = LoopEmitter.Attach(new GameObject("Roller"), clip, 0.8f, 30f);
        // idleLevel 0 keeps a still emitter silent, and fullSpeed 10 means 10 units/s reaches the
        // full level; Apply pushes the fields to the source.
        emitter.fullSpeed = 10f; emitter.idleLevel = 0f; emitter.Apply();
        var src = emitter.GetComponent<AudioSource>();
        EngineLoop.Run(0.5f);
        Assert.False(src.isPlaying);                          // still: silent
        // 10/60 units per step for 60 steps is 10 units/s, which gives volume 0.8 and raises pitch
        // above 1.
        for (int i = 0; i < 60; i++) { emitter.transform.position += new Vector3(10f / 60f, 0, 0); EngineLoop.Step(); }
        Assert.True(src.isPlaying);
        Assert.Equal(0.8f, src.volume, 2);
        Assert.True(src.pitch > 1f);

        // A level source overrides motion: 0.5 × 0.8 = 0.4.
        emitter.levelSource = () => 0.5f;
        EngineLoop.Run(1f);
        Assert.Equal(0.4f, src.volume, 2);
        // At 100 units the emitter is past its 30 + 5 cutoff and stops playing.
        emitter.transform.position = new Vector3(100, 0, 0);  // beyond maxDistance + 5
        EngineLoop.Step();
        Assert.False(src.isPlaying);
    }

    [Fact]
    public void F16_MapAudioZones_MusicAtStartAmbienceAndSurfaceByHeight()
    {
        var cam = new GameObject("Main Camera") { tag = "MainCamera" }; cam.AddComponent<Camera>();
        var zones = Build<MapAudioZones>("Audio", Vector3.zero, z =>
        {
            z.musicOnStart = "ConstructionDistrict"; z.ambienceFade = 0.2f;
            // Zones are picked by height from the camera: at y 0 only Street's minY of -10 is met,
            // giving City; at y 25 Roofs applies.
            z.zones.Add(new MapAudioZones.Zone { name = "Roofs", minY = 20f, ambience = "Wind", defaultSurface = SurfaceType.Metal });
            z.zones.Add(new MapAudioZones.Zone { name = "Street", minY = -10f, ambience = "City", defaultSurface = SurfaceType.Asphalt });
        });
        EngineLoop.Run(1f);
        Assert.Equal("ConstructionDistrict", Audio.CurrentMusic);
        Assert.Equal("City", Audio.CurrentAmbience);
        cam.transform.position = new Vector3(0, 25, 0);
        EngineLoop.Run(1f);
        Assert.Equal("Wind", Audio.CurrentAmbience);
        // While enabled the component installs its SurfaceAt as the resolver's zone hook; y 30
        // falls in Roofs, giving Metal.
        Assert.Equal(SurfaceType.Metal, SurfaceResolver.ZoneOverride(new Vector3(0, 30, 0)));
        // Below every zone's minY there is no default surface, so Default comes back.
        Assert.Equal(SurfaceType.Default, zones.SurfaceAt(new Vector3(0, -50, 0)));
        // Disabling the component removes its hook.
        zones.enabled = false;
        Assert.Null(SurfaceResolver.ZoneOverride);
    }

    [Fact]
    public void F16_MapAudioZones_ActiveIntroCutsceneHoldsTheLevelMusic()
    {
        // With an intro cutscene present the level track is held back, so CurrentMusic is not the
        // start track after half a second.
        new GameObject("Intro").AddComponent<Kart.Matches.MatchIntroCutscene>();
        Build<MapAudioZones>("Audio", Vector3.zero, z => z.musicOnStart = "ConstructionDistrict");
        EngineLoop.Run(0.5f);
        Assert.NotEqual("ConstructionDistrict", Audio.CurrentMusic);
    }

    [Fact]
    public void F17_MapSoundscape_AttachesLoopsAndMoversToTheLevelsMachines()
    {
        var lift = Build<PlatformUpDown>("Lift", new Vector3(0, 0, 5));
        var crane = Build<CraneRotator>("Crane", new Vector3(10, 0, 0));
        Build<MapAudioZones>("Audio", Vector3.zero);         // the level's audio object installs the soundscape at Start
        EngineLoop.Step();
        // Lifts get a looping hum emitter, cranes a MoverAudio with the motor loop and clank start
        // clip.
        Assert.Equal("sfx_lift_hum", lift.GetComponent<LoopEmitter>().clip.name);
        var mover = crane.GetComponent<MoverAudio>();
        Assert.Equal("sfx_lift_motor", mover.loop.name);
        Assert.Equal("sfx_lift_clank", mover.startClip.name);
    }

    [Fact]
    public void F18_MoverAudio_ClankOnStartAndStopAndMotorLoopWhileMoving()
    {
        var lib = Audio.Library;
        var mover = Build<MoverAudio>("Door", Vector3.zero, m =>
        {
            m.loop = lib.GetSfx("lift_motor").clips[0]; m.startClip = lib.GetSfx("lift_clank").clips[0];
            m.stopClip = lib.GetSfx("door_slide").clips[0]; m.fadeIn = 0.2f; m.fadeOut = 0.2f;
        });
        EngineLoop.Run(0.2f);
        // 0.05 units per step over 30 steps counts as moving: the clank plays once and the motor
        // loop fades in to 0.7.
        for (int i = 0; i < 30; i++) { mover.transform.position += Vector3.up * 0.05f; EngineLoop.Step(); }
        var own = mover.GetComponent<AudioSource>();
        Assert.True(own.isPlaying);
        Assert.Equal(0.7f, own.volume, 2);
        Assert.NotNull(Playing("sfx_lift_clank"));
        // Half a second still exceeds the 0.2 s fade-out, so the stop clip plays and the loop is
        // off.
        EngineLoop.Run(0.5f);
        Assert.NotNull(Playing("sfx_door_slide"));
        Assert.False(own.isPlaying);
    }

    [Fact]
    public void F19_MusicDirector_HomePlaysMenuMusicOtherScenesDropIt()
    {
        // Splash has no music; Home starts MainMenu; a map scene drops both music and ambience.
        EngineLoop.SceneBuilder = n => true;
        SceneManager.LoadScene("Splash");
        EngineLoop.Run(0.5f);
        Assert.Null(Audio.CurrentMusic);
        SceneManager.LoadScene("Home");
        EngineLoop.Run(2f);
        Assert.Equal("MainMenu", Audio.CurrentMusic);
        Assert.NotNull(Music("MainMenu"));
        Audio.PlayAmbience("City", 0.1f);
        SceneManager.LoadScene("Map_2");
        EngineLoop.Run(1.5f);
        Assert.Null(Audio.CurrentMusic);
        Assert.Null(Music("MainMenu"));
        Assert.Null(Audio.CurrentAmbience);
        // Back home the menu track picks up where it was left.
        SceneManager.LoadScene("Home");
        // Returning to Home resumes MainMenu from past the 1.5 s it had played, instead of
        // restarting at 0.
        EngineLoop.Step(); EngineLoop.Step();
        Assert.True(Music("MainMenu").time > 1.5f);
    }

    /// <summary>
    /// Casts 5 units straight down and fails the test unless it hits, returning the hit for
    /// Resolve.
    /// </summary>
    static RaycastHit Down(Vector3 from)
    {
        Assert.True(Physics.Raycast(from, Vector3.down, out var hit, 5f));
        return hit;
    }

    [Fact]
    public void F20_SurfaceResolver_TagZoneMaterialRendererAndName()
    {
        var byMat = Ground(new Vector3(0, 0, 0), "Floor A");
        // The physics material name "SteelGrate" maps to Metal.
        byMat.sharedMaterial = new PhysicsMaterial("SteelGrate");
        var byRenderer = Ground(new Vector3(300, 0, 0), "Floor B");
        // With no telling physics material, the renderer's material name "M_Planks_Oak" gives
        // Wood.
        byRenderer.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "M_Planks_Oak" };
        // A collider object named SandPit gives Sand from its name alone, while "Thing" matches
        // nothing and gives Default.
        Ground(new Vector3(600, 0, 0), "SandPit");
        Ground(new Vector3(900, 0, 0), "Thing");

        Assert.Equal(SurfaceType.Metal, SurfaceResolver.Resolve(Down(new Vector3(0, 2, 0))));
        Assert.Equal(SurfaceType.Wood, SurfaceResolver.Resolve(Down(new Vector3(300, 2, 0))));
        Assert.Equal(SurfaceType.Sand, SurfaceResolver.Resolve(Down(new Vector3(600, 2, 0))));
        Assert.Equal(SurfaceType.Default, SurfaceResolver.Resolve(Down(new Vector3(900, 2, 0))));
        // A zone's surface comes before the material; Default from the zone lets the rest decide.
        SurfaceResolver.ZoneOverride = p => p.x > 800 ? SurfaceType.Candy : SurfaceType.Default;
        Assert.Equal(SurfaceType.Candy, SurfaceResolver.Resolve(Down(new Vector3(900, 2, 0))));
        Assert.Equal(SurfaceType.Metal, SurfaceResolver.Resolve(Down(new Vector3(0, 2, 0))));
        Assert.Equal(SurfaceType.Water, SurfaceResolver.FromName("Puddle_01"));
        // A null name gives Default rather than throwing.
        Assert.Equal(SurfaceType.Default, SurfaceResolver.FromName(null));
    }

    [Fact]
    public void F21_SurfaceTag_MarksAColliderOverEveryOtherRule()
    {
        var parent = new GameObject("Bridge");
        // A SurfaceTag on the parent wins over the zone's Grass, the Metal material and the
        // wood-like name.
        parent.AddComponent<SurfaceTag>().surface = SurfaceType.Stone;
        var floor = Ground(Vector3.zero, "WoodenBridgeDeck");
        floor.sharedMaterial = new PhysicsMaterial("Metal");
        floor.transform.SetParent(parent.transform, true);
        SurfaceResolver.ZoneOverride = _ => SurfaceType.Grass;
        Assert.Equal(SurfaceType.Stone, SurfaceResolver.Resolve(Down(new Vector3(0, 2, 0))));
    }

    /// <summary>
    /// Makes a UI control on a new RectTransform object, parented without keeping world position so
    /// it takes the parent's layout.
    /// </summary>
    static T Control<T>(string name, Transform parent = null) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    [Fact]
    public void F22_UIButtonSound_ClickToggleSliderAndHover()
    {
        Button button = null; Toggle toggle = null; Slider slider = null;
        using (EngineLoop.Batch())
        {
            button = Control<Button>("Play"); var buttonSound = button.gameObject.AddComponent<UIButtonSound>(); buttonSound.playHover = true;
            toggle = Control<Toggle>("Vibrate"); toggle.gameObject.AddComponent<UIButtonSound>();
            slider = Control<Slider>("Volume"); slider.gameObject.AddComponent<UIButtonSound>();
        }
        // Click, toggle and slider changes each send their own UI sound.
        button.onClick.Invoke();
        Assert.Equal("ui_click", LastUi);
        toggle.isOn = !toggle.isOn;
        Assert.Equal("ui_toggle", LastUi);
        slider.value = 0.5f;
        Assert.Equal("ui_slider", LastUi);
        int before = UiSource.OneShots.Count;
        // A change of 0.02 is under the 0.05 step, so no slider tick is added.
        slider.value = 0.52f;                                  // under 0.05: no tick
        Assert.Equal(before, UiSource.OneShots.Count);
        // Hover sounds play only because playHover was set on this button.
        button.GetComponent<UIButtonSound>().OnPointerEnter(null);
        Assert.Equal("ui_hover", LastUi);
    }

    [Fact]
    public void F23_UIAudioAutoHook_AddsSoundsToEveryControlUnderTheMenu()
    {
        Button play, hidden; Toggle sound;
        using (EngineLoop.Batch())
        {
            var menu = new GameObject("Menu", typeof(RectTransform));
            play = Control<Button>("Play", menu.transform);
            hidden = Control<Button>("Secret", menu.transform); hidden.gameObject.SetActive(false);
            sound = Control<Toggle>("Sound", menu.transform);
            // A control that already has its own sound keeps it: the hook adds none, and the click
            // plays Success.
            var own = play.gameObject.AddComponent<UIButtonSound>(); own.clickSound = UiSound.Success;
            // The hook also reaches inactive children such as the hidden button.
            menu.AddComponent<UIAudioAutoHook>();
        }
        Assert.Single(play.GetComponents<UIButtonSound>());
        Assert.NotNull(hidden.GetComponent<UIButtonSound>());
        play.onClick.Invoke();
        Assert.Equal("ui_success", LastUi);
        sound.isOn = !sound.isOn;
        Assert.Equal("ui_toggle", LastUi);
    }

    [Fact]
    public void F24_AudioSettingsPanel_SlidersAndTogglesDriveAudioSettings()
    {
        // The panel reads current settings when it binds, so the music slider starts at 0.3.
        ASettings.MusicVolume = 0.3f;
        AudioSettingsPanel panel = null;
        using (EngineLoop.Batch())
        {
            panel = new GameObject("AudioPanel", typeof(RectTransform)).AddComponent<AudioSettingsPanel>();
            panel.master = Control<Slider>("Master", panel.transform);
            panel.music = Control<Slider>("Music", panel.transform);
            panel.sfx = Control<Slider>("Sfx", panel.transform);
            panel.musicOn = Control<Toggle>("MusicOn", panel.transform);
            panel.sfxOn = Control<Toggle>("SfxOn", panel.transform);
        }
        Assert.Equal(0.3f, panel.music.value, 3);
        Assert.True(panel.musicOn.isOn);
        Audio.PlayMusic("MainMenu", 0.1f);
        EngineLoop.Run(0.3f);
        // Slider moves write straight into AudioSettings and the playing music follows: 0.8 × 0.6
        // = 0.48.
        panel.music.value = 0.6f;
        Assert.Equal(0.6f, ASettings.MusicVolume, 3);
        Assert.Equal(0.8f * 0.6f, Music("MainMenu").volume, 3);
        panel.sfx.value = 0.2f; panel.master.value = 0.9f;
        Assert.Equal(0.2f, ASettings.SfxVolume, 3); Assert.Equal(0.9f, ASettings.MasterVolume, 3);
        panel.sfxOn.isOn = false;
        Assert.False(ASettings.SfxEnabled);
        panel.musicOn.isOn = false;
        Assert.False(ASettings.MusicEnabled);
        // Music may already be missing or stopped; either counts as not playing.
        Assert.False(Music("MainMenu")?.isPlaying ?? false);

        // Closing the panel unbinds it.
        panel.gameObject.SetActive(false);
        panel.music.value = 0.1f;
        Assert.Equal(0.6f, ASettings.MusicVolume, 3);
    }
}
