// Stand-in for UnityEngine.Video (VideoPlayer, VideoClip, VideoSource, VideoAudioOutputMode): a player with its own clock that
// prepares, plays, loops and raises loopPointReached each frame; the length of a URL file is read from its MP4
// header ('mvhd'). A URL whose file is missing or unreadable does not play. Draws nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    /// <summary>
    /// A clip source always fails to prepare in this stub, so it never plays or raises
    /// loopPointReached; Unity plays the assigned clip.
    /// </summary>
    public enum VideoSource { VideoClip, Url }
    public enum VideoAudioOutputMode { Direct = 2 }

    public partial class VideoClip : Object
    {
        public double length;
    }

    public partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler loopPointReached;

        static readonly LiveSet<VideoPlayer> s_live = new LiveSet<VideoPlayer>(p => p.Tick(Time.deltaTime));

        string _url;
        bool _preparing, _prepared, _wantPlay, _paused, _startedRaised;
        double _time, _length;
        readonly Dictionary<ushort, float> _volumes = new Dictionary<ushort, float>();

        public VideoSource source = VideoSource.VideoClip;
        public bool isLooping;
        public bool playOnAwake = true;
        public float playbackSpeed = 1f;
        public RenderTexture targetTexture;
        public VideoAudioOutputMode audioOutputMode = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount = 1;

        public string url { get => _url; set { if (_url != value) { _url = value; source = VideoSource.Url; Unload(); } } }

        public bool isPlaying => _wantPlay && !_paused && isActiveAndEnabled;

        public void Prepare()
        {
            if (_prepared || _preparing) return;
            _preparing = true;
            s_live.Add(this);
        }

        public void Play()
        {
            if (!isActiveAndEnabled) return;
            _wantPlay = true;
            _paused = false;
            if (!_prepared) Prepare();
            s_live.Add(this);
        }

        public void Pause()
        {
            if (!_wantPlay) { _wantPlay = true; if (!_prepared) Prepare(); s_live.Add(this); }
            _paused = true;
        }

        public void Stop()
        {
            _wantPlay = false; _paused = false; _startedRaised = false;
            _time = 0; _prepared = false; _preparing = false;
        }

        public void SetDirectAudioVolume(ushort trackIndex, float volume) => _volumes[trackIndex] = Mathf.Clamp01(volume);
        public float GetDirectAudioVolume(ushort trackIndex) => _volumes.TryGetValue(trackIndex, out var v) ? v : 1f;

        void Unload() { bool play = _wantPlay; Stop(); if (play) Play(); }

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            // Enabling starts playback only for a non-empty URL source here; in Unity, playOnAwake
            // also starts a clip source.
            if (playOnAwake && source == VideoSource.Url && !string.IsNullOrEmpty(_url)) Play();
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
            Stop();
        }

        void Tick(float dt)
        {
            if (_preparing)
            {
                _preparing = false;
                string error = ResolveLength(out _length);
                if (error != null)
                {
                    _wantPlay = false;
                    return;
                }
                _prepared = true;
                return;   // playback starts on the frame after preparation
            }
            if (!_prepared || !_wantPlay || _paused) return;
            if (!_startedRaised) { _startedRaised = true; return; }
            _time += dt * playbackSpeed;
            if (_time >= _length)
            {
                if (isLooping && _length > 0) _time %= _length;
                else { _time = _length; _wantPlay = false; _startedRaised = false; }
                loopPointReached?.Invoke(this);
            }
        }

        string ResolveLength(out double seconds)
        {
            seconds = 0;
            if (source == VideoSource.VideoClip) return "VideoPlayer has no clip";
            if (string.IsNullOrEmpty(_url)) return "VideoPlayer has no URL";
            string path = _url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(_url).LocalPath : _url;
            if (!File.Exists(path)) return "Cannot read file " + _url;
            return Mp4Duration(path, out seconds) ? null : "Cannot read video " + _url;
        }

        // Reads the movie header box (moov/mvhd) of an ISO-BMFF (MP4/MOV) file: duration / timescale.
        static bool Mp4Duration(string path, out double seconds)
        {
            seconds = 0;
            try
            {
                byte[] b = File.ReadAllBytes(path);
                return FindMvhd(b, 0, b.Length, out seconds);
            }
            catch (IOException) { return false; }
        }

        static bool FindMvhd(byte[] b, long start, long end, out double seconds)
        {
            seconds = 0;
            long pos = start;
            while (pos + 8 <= end)
            {
                long size = ReadU32(b, pos);
                string type = System.Text.Encoding.ASCII.GetString(b, (int)pos + 4, 4);
                long header = 8;
                if (size == 1 && pos + 16 <= end) { size = (long)ReadU64(b, pos + 8); header = 16; }
                else if (size == 0) size = end - pos;
                if (size < header || pos + size > end) return false;
                if (type == "moov") return FindMvhd(b, pos + header, pos + size, out seconds);
                if (type == "mvhd")
                {
                    long p = pos + header;
                    int version = b[p];
                    ulong timescale, duration;
                    if (version == 1) { timescale = ReadU32(b, p + 20); duration = ReadU64(b, p + 24); }
                    else { timescale = ReadU32(b, p + 12); duration = ReadU32(b, p + 16); }
                    if (timescale == 0) return false;
                    seconds = duration / (double)timescale;
                    return true;
                }
                pos += size;
            }
            return false;
        }

        static uint ReadU32(byte[] b, long p) => (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]);
        static ulong ReadU64(byte[] b, long p) => (ulong)ReadU32(b, p) << 32 | ReadU32(b, p + 4);
    }
}
