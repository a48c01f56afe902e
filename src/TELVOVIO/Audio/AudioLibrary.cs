/*
 * A ScriptableObject catalogue that holds inspector-edited lists of music, ambience, sound
 * effects, UI sounds and footstep sets, and answers lookups through five dictionaries. Any getter
 * whose dictionary is null calls BuildIndex, which rebuilds all five at once. Later list edits
 * stay invisible to lookups until BuildIndex is called again. Misses return null instead of
 * throwing, so callers must check the result.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// The content catalogue. Music tracks, ambience profiles and sound effects
    /// are looked up by name (case-insensitive), UI sounds by UiSound and
    /// footstep sets by surface, falling back to the default surface.
    /// Ambience layers are clip lists within ONE profile, each with its own volume.
    /// </summary>
    [CreateAssetMenu(menuName = "TELVOVIO/Audio Library", fileName = "JD_AudioLibrary")]
    public class AudioLibrary : ScriptableObject
    {
        /// <summary>
        /// Each track is keyed by its name field in _music, and the volume is limited to 0..1 in
        /// the inspector.
        /// </summary>
        [System.Serializable] public class MusicTrack { public string name; public AudioClip clip; [Range(0, 1)] public float volume = 1f; public bool loop = true; }
        [System.Serializable] public class AmbienceLayer { public AudioClip clip; [Range(0, 1)] public float volume = 1f; }
        /// <summary>
        /// Layers are not indexed; callers get the whole profile and walk its layer list.
        /// </summary>
        [System.Serializable] public class AmbienceProfile { public string name; public List<AmbienceLayer> layers = new List<AmbienceLayer>(); }
        [System.Serializable] public class SfxEntry {
            public string name;                 // "coin", "jump", "landing", "hurt", "magic", "heal"...
            public AudioClip[] clips;
            [Tooltip("Minimum seconds between two plays of this entry; a burst of coins or hits must not stack into noise")] public float cooldown;
            [Range(0, 1)] public float volume = 1f;
            [Tooltip("Random pitch spread around 1.0, e.g. 0.08 = 0.92..1.08")] [Range(0, 0.5f)] public float pitchVariance = 0.05f;
            [Tooltip("0 = 2D everywhere, 1 = fully positional")] [Range(0, 1)] public float spatialBlend = 1f;
            public float maxDistance = 40f;
            [Tooltip("Base pitch, so one clip can serve two entries (the double jump is the jump, pitched up)")] [Range(0.25f, 3f)] public float pitch = 1f;
        }
        [System.Serializable] public class UiEntry { public UiSound sound; public AudioClip clip; [Range(0, 1)] public float volume = 1f; }
        /// <summary>
        /// Keyed by surface in _steps, so each surface keeps at most one set.
        /// </summary>
        [System.Serializable] public class FootstepSet {
            public SurfaceType surface;
            public AudioClip[] clips;
            [Range(0, 1)] public float volume = 0.8f;
            [Range(0, 0.5f)] public float pitchVariance = 0.08f;
            [Tooltip("Volume multiplier when running")] public float runVolume = 1.15f;
        }

        /// <summary>
        /// These serialized lists are the source data. The dictionaries below are derived from them
        /// and are not serialized.
        /// </summary>
        [Header("Music")] public List<MusicTrack> music = new List<MusicTrack>();
        [Header("Ambience")] public List<AmbienceProfile> ambience = new List<AmbienceProfile>();
        [Header("Sound effects")] public List<SfxEntry> sfx = new List<SfxEntry>();
        [Header("UI")] public List<UiEntry> ui = new List<UiEntry>();
        [Header("Footsteps")] public List<FootstepSet> footsteps = new List<FootstepSet>();

        /// <summary>
        /// These stay null until the first lookup or an explicit BuildIndex, which is how the
        /// getters detect that the index is missing.
        /// </summary>
        Dictionary<string, MusicTrack> _music;
        Dictionary<string, AmbienceProfile> _amb;
        Dictionary<string, SfxEntry> _sfx;
        Dictionary<UiSound, UiEntry> _ui;
        Dictionary<SurfaceType, FootstepSet> _steps;

        /// <summary>
        /// Null entries and entries with null or empty names are skipped. When two entries share a
        /// key (ignoring case), the later one overwrites the earlier, so the second "coin" wins.
        /// </summary>
        public void BuildIndex()
        {
            _music = new Dictionary<string, MusicTrack>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var m in music) if (m != null && !string.IsNullOrEmpty(m.name)) _music[m.name] = m;
            _amb = new Dictionary<string, AmbienceProfile>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var a in ambience) if (a != null && !string.IsNullOrEmpty(a.name)) _amb[a.name] = a;
            _sfx = new Dictionary<string, SfxEntry>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var s in sfx) if (s != null && !string.IsNullOrEmpty(s.name)) _sfx[s.name] = s;
            _ui = new Dictionary<UiSound, UiEntry>();
            // UI entries are keyed by their enum value with no name check. Duplicates follow the
            // same rule, so the last entry wins.
            foreach (var u in ui) if (u != null) _ui[u.sound] = u;
            _steps = new Dictionary<SurfaceType, FootstepSet>();
            foreach (var f in footsteps) if (f != null) _steps[f.surface] = f;
        }

        /// <summary>
        /// A null name returns null up front, because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public MusicTrack GetMusic(string n) { if (_music == null) BuildIndex(); return n != null && _music.TryGetValue(n, out var m) ? m : null; }
        public AmbienceProfile GetAmbience(string n) { if (_amb == null) BuildIndex(); return n != null && _amb.TryGetValue(n, out var a) ? a : null; }
        public SfxEntry GetSfx(string n) { if (_sfx == null) BuildIndex(); return n != null && _sfx.TryGetValue(n, out var s) ? s : null; }
        /// <summary>
        /// No null guard is needed here, because the key is an enum value.
        /// </summary>
        public UiEntry GetUi(UiSound s) { if (_ui == null) BuildIndex(); return _ui.TryGetValue(s, out var u) ? u : null; }
        public FootstepSet GetFootsteps(SurfaceType s)
        {
            if (_steps == null) BuildIndex();
            if (_steps.TryGetValue(s, out var f)) return f;
            // When neither the requested surface nor SurfaceType.Default has a set, this returns
            // null.
            return _steps.TryGetValue(SurfaceType.Default, out var d) ? d : null;   // default fallback set
        }
    }
}
