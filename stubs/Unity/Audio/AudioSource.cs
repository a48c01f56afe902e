// Stand-in for UnityEngine.AudioSource / AudioListener / AudioRolloffMode: holds playback state (clip, time,
// volume, one-shots) and advances time each frame; sounds nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Custom; this stub has no custom rolloff curve.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic, Linear }

    public partial class AudioSource : Behaviour
    {
        public partial struct OneShot { public AudioClip clip; }

        static readonly LiveSet<AudioSource> s_live = new LiveSet<AudioSource>(s => s.Tick(Time.deltaTime));

        AudioClip _clip;
        float _time;
        bool _playing, _paused;
        readonly List<(AudioClip clip, float left)> _shots = new List<(AudioClip, float)>();

        /// <summary>Every PlayOneShot call on this source, in order (tests read what was played).</summary>
        public readonly List<OneShot> OneShots = new List<OneShot>();

        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float dopplerLevel = 1f;
        public bool ignoreListenerPause;

        public AudioClip clip { get => _clip; set { if (_clip != value) { _clip = value; _time = 0f; } } }

        public float time
        {
            get => _time;
            set => _time = Mathf.Max(0f, _clip != null ? Mathf.Min(value, _clip.length) : value);
        }

        public bool isPlaying => isActiveAndEnabled && ((_playing && !_paused) || _shots.Count > 0);

        public void Play()
        {
            // Unity logs a warning when a disabled source is asked to play; this stub returns
            // silently.
            if (_clip == null || !isActiveAndEnabled) return;
            // A stopped source starts at `time` (0 unless set); Play on a playing or paused source restarts it.
            if (_playing || _time >= _clip.length) _time = 0f;
            _playing = true; _paused = false;
            s_live.Add(this);
        }

        public void Stop() { _playing = false; _paused = false; _time = 0f; _shots.Clear(); }
        public void Pause() { if (_playing) _paused = true; }
        public void UnPause() { if (_playing) _paused = false; else if (_clip != null && _time > 0f) { _playing = true; _paused = false; s_live.Add(this); } }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// The volumeScale argument is ignored here, and the one-shot plays at no volume at all,
        /// since this stub makes no sound.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            OneShots.Add(new OneShot { clip = clip });
            _shots.Add((clip, clip.length));
            s_live.Add(this);
        }

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            if (playOnAwake && _clip != null) Play();
        }

        internal override void OnEngineDisable()
        {
            base.OnEngineDisable();
            Stop();
            s_live.Remove(this);
        }

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            Cloner.CopyAllFields(source, this, remap);
            _playing = false; _paused = false; _time = 0f;   // a copy starts silent (playOnAwake starts it)
        }

        void Tick(float dt)
        {
            if (AudioListener.pause && !ignoreListenerPause) return;
            float step = dt * Mathf.Abs(pitch);
            for (int i = _shots.Count - 1; i >= 0; i--)
            {
                float left = _shots[i].left - step;
                if (left <= 0f) _shots.RemoveAt(i); else _shots[i] = (_shots[i].clip, left);
            }
            if (_playing && !_paused && _clip != null)
            {
                float len = _clip.length;
                _time += step;
                if (_time >= len)
                {
                    if (loop && len > 0f) _time %= len;
                    else { _playing = false; _time = 0f; }
                }
            }
        }
    }

    public partial class AudioListener : Behaviour
    {
        public static bool pause;
    }
}
