/*
 * Holds the player's volume and on/off choices as static fields read lazily from PlayerPrefs on
 * first access. Every getter and setter calls Load first; setters clamp floats to 0–1, skip
 * unchanged values, stage the key and raise Changed, which AudioManager and each
 * AudioChannelSource use to reapply gain. Gain folds the stored values into one multiplier per
 * channel.
 */
using System;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>Player-facing volume/enable settings over the audio channels, persisted in
    /// PlayerPrefs.</summary>
    public static class AudioSettings
    {
        public static event Action Changed;
        private const string KMaster = "audio.master";
        private const string KMusic = "audio.music";
        private const string KSfx = "audio.sfx";
        private const string KVoice = "audio.voice";
        private const string KMusicOn = "audio.musicOn";
        private const string KSfxOn = "audio.sfxOn";
        private const string KMuteAll = "audio.muteAll";

        /// <summary>
        /// _master's -1 lasts only until Load replaces it; _loaded ensures PlayerPrefs is read
        /// once.
        /// </summary>
        private static float _master = -1f, _music, _sfx, _voice;
        private static bool _musicOn, _sfxOn, _muteAll, _loaded;

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _master = PlayerPrefs.GetFloat(KMaster, 1f);
            _music = PlayerPrefs.GetFloat(KMusic, 0.8f);
            _sfx = PlayerPrefs.GetFloat(KSfx, 1f);
            _voice = PlayerPrefs.GetFloat(KVoice, 0.8f);
            _musicOn = PlayerPrefs.GetInt(KMusicOn, 1) == 1;
            _sfxOn = PlayerPrefs.GetInt(KSfxOn, 1) == 1;
            _muteAll = PlayerPrefs.GetInt(KMuteAll, 0) == 1;
            // The hooks are added once per process; the setters' PlayerPrefs writes are only
            // staged until Flush calls Save.
            if (_flushHooked) return;
            // Writes are saved to disk on focus loss and on quit rather than on every change.
            _flushHooked = true;
            Application.focusChanged += focused => { if (!focused) Flush(); };
            Application.quitting += Flush;
        }

        private static bool _flushHooked;

        public static float MasterVolume { get { Load(); return _master; } set { Load(); SetFloat(ref _master, KMaster, value); } }
        public static float MusicVolume { get { Load(); return _music; } set { Load(); SetFloat(ref _music, KMusic, value); } }
        public static float SfxVolume { get { Load(); return _sfx; } set { Load(); SetFloat(ref _sfx, KSfx, value); } }
        public static float VoiceVolume { get { Load(); return _voice; } set { Load(); SetFloat(ref _voice, KVoice, value); } }
        public static bool MusicEnabled { get { Load(); return _musicOn; } set { Load(); SetBool(ref _musicOn, KMusicOn, value); } }
        public static bool SfxEnabled { get { Load(); return _sfxOn; } set { Load(); SetBool(ref _sfxOn, KSfxOn, value); } }
        public static bool MuteAll { get { Load(); return _muteAll; } set { Load(); SetBool(ref _muteAll, KMuteAll, value); } }

        /// <summary>The gain a source on this channel carries right now.</summary>
        public static float Gain(AudioChannel channel)
        {
            Load();
            // MuteAll overrides every channel, including voice, which has no switch of its own.
            if (_muteAll) return 0f;
            switch (channel)
            {
                case AudioChannel.Music:
                    return _musicOn ? _master * _music : 0f;
                case AudioChannel.Ambience:
                    // Ambience shares the SFX volume and switch: master 0.5 with sfx 0.8 gives 0.4
                    // for ambience, SFX, UI and footsteps alike.
                    return _sfxOn ? _master * _sfx : 0f;
                case AudioChannel.Sfx:
                case AudioChannel.Ui:
                case AudioChannel.Footsteps:
                    return _sfxOn ? _master * _sfx : 0f;
                case AudioChannel.Voice:
                    return _master * _voice;
            }
            // Any channel not listed gets the master volume alone.
            return _master;
        }

        public static void Flush() => PlayerPrefs.Save();

        private static void SetFloat(ref float field, string key, float value)
        {
            value = Mathf.Clamp01(value);
            // Approximately keeps float noise from a slider from raising Changed when nothing
            // really moved.
            if (Mathf.Approximately(field, value)) return;
            field = value;
            PlayerPrefs.SetFloat(key, value);
            Changed?.Invoke();
        }

        private static void SetBool(ref bool field, string key, bool value)
        {
            if (field == value) return;
            field = value;
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            Changed?.Invoke();
        }
    }
}
