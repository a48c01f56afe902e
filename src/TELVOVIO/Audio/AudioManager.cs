/*
 * Plays every category of game sound through one persistent singleton that builds its own
 * AudioSource children: two alternating music voices, two alternating lists of ambience voices, a
 * fixed round-robin pool for one-shots and one UI voice. Music and ambience changes load the idle
 * side and run the shared Crossfade coroutine, which ramps AudioChannelSource.baseVolume rather
 * than AudioSource.volume. Every volume write goes through AudioChannelSource.Apply, which
 * multiplies that base by the channel gain from AudioSettings, so fades and settings changes
 * combine without overwriting each other. Coroutine handles are kept per job so a new request can
 * stop the one it replaces.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Scene-wide audio service. It is created on demand and loads the JD_AudioLibrary asset from
    /// Resources.
    ///
    /// Channels: Music (two sources, crossfades/ducks), Ambience (two source LISTS — stacked
    /// layers swap as a set), Sfx (one-shot pooled round-robin), Footsteps (through the pool),
    /// Ui, Voice.
    ///
    /// Global settings live in AudioSettings. Each source carries an AudioChannelSource tag so
    /// settings apply instantly.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set by EnsureExists or Awake and cleared in OnDestroy; reads of Instance go through
        /// EnsureExists, so the first access creates a manager if none exists.
        /// </summary>
        private static AudioManager _instance;
        public static AudioManager Instance { get { EnsureExists(); return _instance; } }

        [SerializeField] private AudioLibrary library;
        public AudioLibrary Library => library;

        public string CurrentMusic => _currentMusic;
        public string CurrentAmbience => _currentAmbience;

        /// <summary>
        /// Read only in Awake, so the pool never grows or shrinks after startup.
        /// </summary>
        [SerializeField] private int sfxPoolSize = 16;
        [SerializeField] private float defaultMusicFade = 1.5f;
        [SerializeField] private float defaultAmbienceFade = 2f;

        private AudioSource _musicA, _musicB;
        /// <summary>
        /// True when _musicA holds the current track; PlayMusic flips it so the other source
        /// becomes the incoming side.
        /// </summary>
        private bool _musicOnA = true;
        private string _currentMusic;
        /// <summary>
        /// Library volume of the current track; DuckMusic scales its level by this, so a duck level
        /// of 1 means the track's authored volume rather than full scale.
        /// </summary>
        private float _musicTrackVolume = 1f;
        /// <summary>
        /// Playback position per track name, written by RememberPosition whenever the current track
        /// is left and read by PlayMusic only when resume is true; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, float> _resumeAt = new Dictionary<string, float>();

        /// <summary>
        /// _ambOnA marks which list holds the current profile. The lists grow on demand in
        /// PlayAmbience and never shrink.
        /// </summary>
        private readonly List<AudioSource> _ambA = new List<AudioSource>();
        private readonly List<AudioSource> _ambB = new List<AudioSource>();
        private bool _ambOnA = true;
        private string _currentAmbience;

        private readonly List<AudioSource> _pool = new List<AudioSource>();
        /// <summary>
        /// Index where NextPooled starts looking for an idle voice.
        /// </summary>
        private int _poolNext;
        private AudioSource _ui;

        /// <summary>
        /// _musicThen is the intro-to-loop watcher and _musicDuck the level ramp; keeping the
        /// handles lets each new request stop the coroutine it supersedes.
        /// </summary>
        private Coroutine _musicFade, _ambFade, _musicThen, _musicDuck;

        // ---------------------------------------------------------------- boot
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() => EnsureExists();

        /// <summary>
        /// Bootstrap calls this after the first scene loads, so a manager exists even if nothing
        /// reads Instance.
        /// </summary>
        private static void EnsureExists()
        {
            if (_instance != null) return;
            // An AudioManager already placed in a scene is adopted instead of creating a second
            // one.
            _instance = FindAnyObjectByType<AudioManager>();
            if (_instance != null) return;
            var lib = Resources.Load<AudioLibrary>("JD_AudioLibrary");
            var go = new GameObject("[AudioManager]");
            _instance = go.AddComponent<AudioManager>();
            _instance.library = lib; // assign straight from Resources (works even before Awake ran)
        }

        private void Awake()
        {
            // A second manager destroys its own GameObject, so only the first survives scene
            // loads.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            if (library == null) library = Resources.Load<AudioLibrary>("JD_AudioLibrary");
            // With no library asset, later lookups go through library?. and either log a warning
            // or return quietly.
            library?.BuildIndex();

            _musicA = MakeSource("Music A", AudioChannel.Music, loop: true);
            _musicB = MakeSource("Music B", AudioChannel.Music, loop: true);
            _ui = MakeSource("UI", AudioChannel.Ui, loop: false);
            for (int i = 0; i < sfxPoolSize; i++) _pool.Add(MakeSource($"SFX {i}", AudioChannel.Sfx, loop: false));

            // Removed again in OnDestroy. Each tag also subscribes itself, so this handler's own
            // work is mainly pausing and resuming music.
            AudioSettings.Changed += ApplySettings;
        }

        private void OnDestroy()
        {
            AudioSettings.Changed -= ApplySettings;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Creates a 2D child voice tagged with its channel at base volume 1; Crossfade,
        /// DuckRoutine and PlayClip reach its volume through that tag.
        /// </summary>
        private AudioSource MakeSource(string name, AudioChannel ch, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = loop;
            s.spatialBlend = 0f;
            s.rolloffMode = AudioRolloffMode.Linear;
            var tag = go.AddComponent<AudioChannelSource>();
            tag.channel = ch;
            tag.baseVolume = 1f;
            return s;
        }

        private void ApplySettings()
        {
            // Includes inactive objects so their volume is already correct when they are enabled.
            foreach (var tag in FindObjectsByType<AudioChannelSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                tag.Apply();
            bool musicOn = AudioSettings.MusicEnabled;
            foreach (var m in new[] { _musicA, _musicB })
            {
                if (m.clip == null) continue;
                // Resuming needs a clip with time above 0, so a source that is not mid-clip is
                // left alone; turning music off pauses rather than stops, which keeps the
                // position.
                if (musicOn && !m.isPlaying && m.time > 0f) m.UnPause();
                else if (!musicOn && m.isPlaying) m.Pause();
            }
        }

        // ---------------------------------------------------------------- music
        /// <summary>Crossfade to a library track. Same-track calls just restore volume.
        /// Leaving a track remembers its position and resuming tracks rejoin there.</summary>
        public void PlayMusic(string trackName, float fade = -1f, bool resume = false)
        {
            var entry = library?.GetMusic(trackName);
            if (entry == null || entry.clip == null) { Debug.LogWarning($"[Audio] music '{trackName}' not in library"); return; }

            // Any pending intro-to-loop switch is cancelled by a new music request so it cannot
            // override this choice later.
            if (_musicThen != null) { StopCoroutine(_musicThen); _musicThen = null; }
            // Asking for the current track ramps it back to its track volume through DuckMusic
            // instead of restarting it.
            if (_currentMusic == trackName)
            {
                DuckMusic(1f, fade < 0f ? defaultMusicFade : fade);
                return;
            }

            // Must run before _currentMusic changes, because RememberPosition keys the saved time
            // by that name.
            RememberPosition();
            _currentMusic = trackName;
            _musicTrackVolume = entry.volume;

            var from = _musicOnA ? _musicA : _musicB;
            var to = _musicOnA ? _musicB : _musicA;
            _musicOnA = !_musicOnA;
            // A running duck would keep writing to the outgoing source's tag while Crossfade fades
            // it, so it is stopped first.
            if (_musicDuck != null) { StopCoroutine(_musicDuck); _musicDuck = null; }

            to.clip = entry.clip;
            to.loop = entry.loop;
            // Resumes only from a saved position more than one second before the clip end: on a
            // 120 s clip, 60 s rejoins at 60, while 119.5 s restarts at 0.
            to.time = resume && _resumeAt.TryGetValue(trackName, out float t) && t < entry.clip.length - 1f ? t : 0f;

            if (_musicFade != null) StopCoroutine(_musicFade);
            // Stopping the previous fade leaves its sources at whatever base volume they had
            // reached; the new Crossfade captures those levels and fades the outgoing side down
            // from there.
            _musicFade = StartCoroutine(Crossfade(new[] { from }, new[] { to }, new[] { entry.volume },
                fade < 0f ? defaultMusicFade : fade, AudioChannel.Music));
        }

        private void RememberPosition()
        {
            // The side under _musicOnA holds _currentMusic, so this is only correct before
            // PlayMusic flips the flag.
            var playing = _musicOnA ? _musicA : _musicB;
            if (_currentMusic != null && playing.clip != null)
                _resumeAt[_currentMusic] = playing.time;
        }

        /// <summary>Play <paramref name="then"/> once <paramref name="first"/> has nearly
        /// finished one play. Use for intro + loop pairs.</summary>
        public void PlayMusicThen(string first, string then, float fade = 0.4f)
        {
            PlayMusic(first, fade, resume: false);
            var entry = library?.GetMusic(first);
            if (entry == null || entry.clip == null || string.IsNullOrEmpty(then)) return;
            // PlayMusic has already cancelled any earlier watcher, so this handle is the only one
            // running.
            _musicThen = StartCoroutine(ThenRoutine(first, then, entry.clip.length));
        }

        /// <summary>
        /// Polls each frame on unscaled time, so a zero timeScale does not delay the switch, and
        /// fires one second before the clip ends: a 30 s intro hands over at about 29 s with a 2 s
        /// crossfade.
        /// </summary>
        private IEnumerator ThenRoutine(string first, string then, float length)
        {
            float t0 = Time.unscaledTime;
            // Give up if another track took over before the first one finished.
            while (Time.unscaledTime - t0 < length - 1f)
            {
                if (_currentMusic != first) { yield break; }
                yield return null;
            }
            // Cleared before calling PlayMusic, which would otherwise stop this very coroutine
            // through the _musicThen handle.
            _musicThen = null;
            if (_currentMusic == first) PlayMusic(then, 2f, resume: false);
        }

        /// <summary>A brief loud gesture WITH the music pushed back. If no music is playing
        /// the stinger still sounds, just unducked.</summary>
        public AudioSource PlayStinger(string sfxName, float duckTo = 0.25f)
        {
            var entry = library?.GetSfx(sfxName);
            if (entry == null || entry.clips == null || entry.clips.Length == 0)
            { Debug.LogWarning($"[Audio] sting '{sfxName}' not in library"); return null; }
            var clip = entry.clips[Random.Range(0, entry.clips.Length)];
            // Played on a pooled voice but tagged Music, so it follows the music volume and
            // switch; with no position PlayClip makes it 2D.
            var source = PlayClip(clip, AudioChannel.Music, entry.volume, entry.pitch, null, 1f, 40f);
            if (source != null && _currentMusic != null)
            {
                // Music keeps playing under the stinger at duckTo. Lift back just before the
                // tail ends.
                DuckMusic(duckTo, 0.3f);
                // The lift starts at 80% of the clip length, so a 2 s sting raises the music from
                // 1.6 s over 1.5 s.
                StartCoroutine(UnduckAfter(clip.length * 0.8f));
            }
            return source;
        }

        private IEnumerator UnduckAfter(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            DuckMusic(1f, 1.5f);
        }

        /// <summary>Duck/restore the CURRENT music level without restarting it (e.g. while a
        /// dialogue line plays, or a sting hits).</summary>
        public void DuckMusic(float level, float time = 1f)
        {
            // Acts only on the current side; with no clip loaded there is nothing to duck.
            var s = _musicOnA ? _musicA : _musicB;
            if (s.clip == null) return;
            if (_musicDuck != null) StopCoroutine(_musicDuck);
            // The level is relative to the track volume: with track volume 0.8, DuckMusic(0.25)
            // targets 0.2 and DuckMusic(1) returns to 0.8.
            _musicDuck = StartCoroutine(DuckRoutine(s, Mathf.Clamp01(level) * _musicTrackVolume, time));
        }

        private IEnumerator DuckRoutine(AudioSource src, float target, float time)
        {
            var tag = src.GetComponent<AudioChannelSource>();
            // Starting from the present base volume lets an interrupted duck continue smoothly
            // from where it stopped.
            float from = tag.baseVolume;
            float t0 = Time.unscaledTime;
            // The minimum keeps the division below defined; a time of 0 still reaches the target
            // on the next frame.
            time = Mathf.Max(0.01f, time);
            while (Time.unscaledTime - t0 < time)
            {
                tag.baseVolume = Mathf.Lerp(from, target, (Time.unscaledTime - t0) / time);
                tag.Apply();
                yield return null;
            }
            // The loop exits before the ratio reaches 1, so the exact target is written here.
            tag.baseVolume = target;
            tag.Apply();
        }

        public void StopMusic(float fade = -1f)
        {
            if (_musicThen != null) { StopCoroutine(_musicThen); _musicThen = null; }
            RememberPosition();
            // Clearing the name makes a later PlayMusic of the same track a fresh start and makes
            // stingers skip ducking.
            _currentMusic = null;
            var from = _musicOnA ? _musicA : _musicB;
            if (_musicFade != null) StopCoroutine(_musicFade);
            // An empty incoming set turns Crossfade into a plain fade-out that stops the current
            // side; the flag is not flipped, so the next PlayMusic fades in on the other source.
            _musicFade = StartCoroutine(Crossfade(new[] { from }, System.Array.Empty<AudioSource>(), System.Array.Empty<float>(),
                fade < 0f ? defaultMusicFade : fade, AudioChannel.Music));
        }

        // ------------------------------------------------------------- ambience
        /// <summary>Crossfade to a library ambience profile — its LAYERS swap as a set.</summary>
        public void PlayAmbience(string profileName, float fade = -1f)
        {
            var profile = library?.GetAmbience(profileName);
            if (profile == null) { Debug.LogWarning($"[Audio] ambience '{profileName}' not in library"); return; }
            // Requests for the profile already playing are ignored, unlike music, which re-ramps.
            if (_currentAmbience == profileName) return;
            _currentAmbience = profileName;

            var from = _ambOnA ? _ambA : _ambB;
            var to = _ambOnA ? _ambB : _ambA;
            _ambOnA = !_ambOnA;

            // Voices are created lazily until the incoming list has one per layer; switching from
            // a 2-layer to a 4-layer profile adds two sources to that list.
            while (to.Count < profile.layers.Count)
                to.Add(MakeSource($"Ambience {to.Count}", AudioChannel.Ambience, loop: true));

            var activeTo = new List<AudioSource>();
            var volumesTo = new List<float>();
            for (int i = 0; i < to.Count; i++)
            {
                // Layers without a clip and surplus voices from larger earlier profiles get their
                // clip cleared and stay out of the fade, so only activeTo and volumesTo, kept
                // index-aligned, reach Crossfade.
                if (i < profile.layers.Count && profile.layers[i].clip != null)
                {
                    to[i].clip = profile.layers[i].clip;
                    to[i].time = Random.Range(0f, profile.layers[i].clip.length * 0.9f); // decorrelate layers
                    activeTo.Add(to[i]);
                    volumesTo.Add(profile.layers[i].volume);
                }
                else to[i].clip = null;
            }

            if (_ambFade != null) StopCoroutine(_ambFade);
            // The whole outgoing list is passed, including voices whose clip is already null.
            _ambFade = StartCoroutine(Crossfade(from.ToArray(), activeTo.ToArray(), volumesTo.ToArray(),
                fade < 0f ? defaultAmbienceFade : fade, AudioChannel.Ambience));
        }

        public void StopAmbience(float fade = -1f)
        {
            // Clearing the name lets the same profile start again later; the side flag stays, as
            // in StopMusic.
            _currentAmbience = null;
            var from = _ambOnA ? _ambA : _ambB;
            if (_ambFade != null) StopCoroutine(_ambFade);
            _ambFade = StartCoroutine(Crossfade(from.ToArray(), System.Array.Empty<AudioSource>(), System.Array.Empty<float>(),
                fade < 0f ? defaultAmbienceFade : fade, AudioChannel.Ambience));
        }

        /// <summary>Crossfades both source SETS. The outgoing sources start from their real
        /// baseVolume (captured first) so they fade down from where they sit.</summary>
        private IEnumerator Crossfade(AudioSource[] from, AudioSource[] to, float[] toVol, float time, AudioChannel ch)
        {
            // Starting levels are read before anything is written, so an interrupted fade
            // continues from the current base volume instead of jumping back to full.
            var fromStart = new float[from.Length];
            for (int i = 0; i < from.Length; i++)
                fromStart[i] = from[i].GetComponent<AudioChannelSource>().baseVolume;
            for (int i = 0; i < to.Length; i++)
            {
                var tag = to[i].GetComponent<AudioChannelSource>();
                // Incoming voices are set to 0 before Play so they don't sound at full level for a
                // frame; voices already playing are not restarted.
                tag.baseVolume = 0f;
                tag.Apply();
                if (!to[i].isPlaying) to[i].Play();
            }

            float t0 = Time.unscaledTime;
            time = Mathf.Max(0.01f, time);
            while (Time.unscaledTime - t0 < time)
            {
                // SmoothStep eases both ends; at the midpoint k is 0.5, so outgoing voices sit at
                // half their start and incoming ones at half their target.
                float k = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - t0) / time);
                for (int i = 0; i < from.Length; i++)
                {
                    var tag = from[i].GetComponent<AudioChannelSource>();
                    tag.baseVolume = fromStart[i] * (1f - k);
                    tag.Apply();
                }
                for (int i = 0; i < to.Length; i++)
                {
                    var tag = to[i].GetComponent<AudioChannelSource>();
                    tag.baseVolume = toVol[i] * k;
                    tag.Apply();
                }
                yield return null;
            }

            // Outgoing voices end stopped at zero and incoming ones at their exact targets; a
            // coroutine stopped early never reaches this step.
            for (int i = 0; i < from.Length; i++)
            {
                from[i].Stop();
                var tag = from[i].GetComponent<AudioChannelSource>();
                tag.baseVolume = 0f;
                tag.Apply();
            }
            for (int i = 0; i < to.Length; i++)
            {
                var tag = to[i].GetComponent<AudioChannelSource>();
                tag.baseVolume = toVol[i];
                tag.Apply();
            }
        }

        /// <summary>Last play time per sfx entry, for cooldowns.</summary>
        private readonly Dictionary<AudioLibrary.SfxEntry, float> _lastPlayed = new Dictionary<AudioLibrary.SfxEntry, float>();

        public AudioSource PlaySfx(string name, Vector3? position = null, float volumeScale = 1f, float pitch = 1f)
        {
            var entry = library?.GetSfx(name);
            if (entry == null || entry.clips == null || entry.clips.Length == 0)
            { Debug.LogWarning($"[Audio] sfx '{name}' not in library"); return null; }
            // Culling applies only to positioned sounds that are mostly 3D, with blend above 0.5.
            if (position.HasValue && entry.spatialBlend > 0.5f && OutOfEarshot(position.Value, entry.maxDistance))
                return null; // too far from the listener to be heard
            if (entry.cooldown > 0f)
            {
                if (_lastPlayed.TryGetValue(entry, out float last) && Time.unscaledTime - last < entry.cooldown)
                    return null;
                // The time is stamped when the play is accepted here, even if PlayClip then
                // returns null because the channel gain is 0.
                _lastPlayed[entry] = Time.unscaledTime;
            }
            var clip = entry.clips[Random.Range(0, entry.clips.Length)];
            // Pitch multiplies entry pitch, caller pitch and a random spread: entry 1, caller 1.2
            // and variance 0.1 give 1.08 to 1.32.
            return PlayClip(clip, AudioChannel.Sfx, entry.volume * volumeScale,
                entry.pitch * pitch * (1f + Random.Range(-entry.pitchVariance, entry.pitchVariance)), position,
                position.HasValue ? entry.spatialBlend : 0f, entry.maxDistance);
        }

        /// <summary>Far world-emitters cost nothing. The listener is the scene's
        /// AudioListener — if none exists yet the send passes through.</summary>
        private Transform _listener;
        /// <summary>
        /// While no listener is cached, the scene search runs at most once per second of unscaled
        /// time.
        /// </summary>
        private float _nextListenerSearch;

        private bool OutOfEarshot(Vector3 at, float maxDistance)
        {
            if (_listener == null && Time.unscaledTime >= _nextListenerSearch)
            {
                _nextListenerSearch = Time.unscaledTime + 1f;
                var l = FindAnyObjectByType<AudioListener>();
                if (l != null) _listener = l.transform;
            }
            // Squared distances avoid a square root: with max distance 40, anything farther than
            // 1600 squared units is skipped; with no listener nothing is culled.
            return _listener != null && (at - _listener.position).sqrMagnitude > maxDistance * maxDistance;
        }

        /// <summary>Play an sfx as a looping bed for <paramref name="seconds"/> of game time,
        /// then fade out.</summary>
        public void PlaySfxLoop(string name, Vector3? position, float seconds, float fadeOut = 1f)
        {
            var entry = library?.GetSfx(name);
            if (entry == null || entry.clips == null || entry.clips.Length == 0)
            { Debug.LogWarning($"[Audio] sfx '{name}' not in library"); return; }
            // Always uses the first clip, with no cooldown or earshot check.
            var src = PlayClip(entry.clips[0], AudioChannel.Sfx, entry.volume, entry.pitch, position,
                position.HasValue ? entry.spatialBlend : 0f, entry.maxDistance);
            if (src == null) return;
            src.loop = true;
            // The loop flag is set after PlayClip, because PlayClip resets loop to false on the
            // voice it hands out.
            StartCoroutine(StopLoopLater(src, entry.clips[0], seconds, fadeOut));
        }

        private IEnumerator StopLoopLater(AudioSource s, AudioClip clip, float seconds, float fadeOut)
        {
            // Scaled game time, unlike the music routines, so a zero timeScale holds the loop.
            // Fading starts at seconds minus fadeOut: 5 s with a 1 s fade begins fading at 4 s.
            yield return new WaitForSeconds(Mathf.Max(0f, seconds - fadeOut));
            var tag = s.GetComponent<AudioChannelSource>();
            float from = tag.baseVolume;
            float t0 = Time.time;
            // Fading ends early if the pooled voice was given another clip or stopped, so a reused
            // voice is neither faded nor stopped here.
            while (Time.time - t0 < fadeOut && s.clip == clip && s.isPlaying)
            {
                tag.baseVolume = from * (1f - (Time.time - t0) / fadeOut);
                tag.Apply();
                yield return null;
            }
            if (s.clip == clip) { s.Stop(); s.loop = false; }
        }

        /// <summary>One-shot on a pooled voice. Tagged so settings apply instantly.</summary>
        public AudioSource PlayClip(AudioClip clip, AudioChannel channel, float volume,
            float pitch = 1f, Vector3? position = null, float spatialBlend = 1f, float maxDistance = 40f)
        {
            if (clip == null) return null;
            if (AudioSettings.Gain(channel) <= 0f) return null; // don't steal a pooled voice for silence
            // Checked first so a channel with gain 0 does not take a pooled voice.
            var s = NextPooled();
            s.loop = false;
            var tag = s.GetComponent<AudioChannelSource>();
            tag.channel = channel;
            tag.baseVolume = volume;
            tag.Apply();
            // Sounds without a position sit at the origin and are forced 2D, so the spatialBlend
            // argument only matters when a position is given.
            s.transform.position = position ?? Vector3.zero;
            s.spatialBlend = position.HasValue ? spatialBlend : 0f;
            s.maxDistance = maxDistance;
            // Min distance is 15% of max, capped at 3: max 40 gives 3, max 10 gives 1.5.
            s.minDistance = Mathf.Min(3f, maxDistance * 0.15f);
            s.pitch = pitch;
            s.clip = clip;
            s.Play();
            return s;
        }

        /// <summary>
        /// Scans from _poolNext for the first idle voice and moves _poolNext just past it, so reuse
        /// rotates. With 16 voices, _poolNext 14 and voices 14 and 15 busy, voice 0 is returned and
        /// _poolNext becomes 1.
        /// </summary>
        private AudioSource NextPooled()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                var s = _pool[(_poolNext + i) % _pool.Count];
                if (!s.isPlaying) { _poolNext = (_poolNext + i + 1) % _pool.Count; return s; }
            }
            // All busy: steal round-robin.
            var steal = _pool[_poolNext];
            _poolNext = (_poolNext + 1) % _pool.Count;
            steal.Stop();
            return steal;
        }

        public void PlayUi(UiSound sound)
        {
            var entry = library?.GetUi(sound);
            if (entry == null || entry.clip == null) return;
            if (AudioSettings.Gain(AudioChannel.Ui) <= 0f) return;
            // PlayOneShot on a single voice layers overlapping clicks instead of cutting them off;
            // the base volume set here also scales one-shots that are still playing.
            var tag = _ui.GetComponent<AudioChannelSource>();
            tag.baseVolume = entry.volume;
            tag.Apply();
            _ui.pitch = 1f;
            _ui.PlayOneShot(entry.clip);
        }

        // ---------------------------------------------------------- footsteps
        public void PlayFootstep(SurfaceType surface, Vector3 position, bool running = false, float volumeScale = 1f)
        {
            var set = library?.GetFootsteps(surface);
            if (set == null || set.clips == null || set.clips.Length == 0) return;
            var clip = set.clips[Random.Range(0, set.clips.Length)];
            // Running multiplies in the set's run volume; footsteps are always 3D with a 25-unit
            // range.
            PlayClip(clip, AudioChannel.Footsteps,
                set.volume * (running ? set.runVolume : 1f) * volumeScale,
                1f + Random.Range(-set.pitchVariance, set.pitchVariance),
                position, spatialBlend: 1f, maxDistance: 25f);
        }
    }

    /// <summary>Tags a source with its channel and base volume; applies gain live.
    /// Sources without this tag keep their authored volume.</summary>
    [RequireComponent(typeof(AudioSource))]
    public class AudioChannelSource : MonoBehaviour
    {
        public AudioChannel channel = AudioChannel.Sfx;
        [Range(0f, 1f)] public float baseVolume = 1f;
        private AudioSource _src;

        /// <summary>
        /// Each tag subscribes itself, so pooled and scene-placed sources follow settings changes
        /// without AudioManager.
        /// </summary>
        private void Awake() { _src = GetComponent<AudioSource>(); AudioSettings.Changed += Apply; }
        private void OnEnable() => Apply();
        private void OnDestroy() => AudioSettings.Changed -= Apply;

        public void Apply()
        {
            if (_src == null) _src = GetComponent<AudioSource>();
            // Volume is base times channel gain: base 0.5 with master 1 and music 0.8 gives 0.4 on
            // the Music channel.
            if (_src != null) _src.volume = baseVolume * AudioSettings.Gain(channel);
        }
    }
}
