using System;
using System.Collections.Generic;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Ambient loop and floor-sound choice by height band. Zones are listed ascending by their floor
    /// height; the listener (the local character, or the camera for spectators) uses the last one it
    /// has reached.
    ///
    /// The height axis is also the surface-probe fallback: the surface comes from the band a point's
    /// height falls in.
    /// </summary>
    public class MapAudioZones : MonoBehaviour
    {
        [Serializable]
        public class Zone
        {
            public string name;
            [Tooltip("Band starts at this height")]
            public float minY;
            public SurfaceType defaultSurface;
            public string ambience;
        }

        [Tooltip("Ascending by minY")]
        public List<Zone> zones = new List<Zone>();
        [Tooltip("Whose height drives ambience; found automatically (tag Player + CharacterFootsteps) when empty")]
        public Transform listener;
        public string musicOnStart = "";
        public float ambienceFade = 3f;
        public float pollInterval = 0.5f;

        Zone _current;
        float _nextPoll;

        public Zone Current => _current;

        void OnEnable()
        {
            // Sorting here lets ZoneAt stop at the first band above the height.
            zones.Sort((a, b) => a.minY.CompareTo(b.minY));
            SurfaceResolver.ZoneOverride = SurfaceAt;
        }

        void OnDisable()
        {
            // Clears the resolver hook only if it's still this instance's, so another zone set
            // that took it over keeps it.
            if (SurfaceResolver.ZoneOverride == (Func<Vector3, SurfaceType>)SurfaceAt)
                SurfaceResolver.ZoneOverride = null;
        }

        void Start()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            MapSoundscape.Install();
            // a cutscene that will start the match's music owns the opening silence between the theme
            // and the first track (else the menu theme runs on into it); any other level music plays
            // right away
            var intro = UnityEngine.Object.FindAnyObjectByType<Kart.Matches.MatchIntroCutscene>();
            if (!string.IsNullOrEmpty(musicOnStart) && (intro == null || !intro.isActiveAndEnabled))
                AudioManager.Instance.PlayMusic(musicOnStart);
        }

        /// <summary>The band a height falls in (null below the lowest). O(zones).</summary>
        public Zone ZoneAt(float y)
        {
            Zone found = null;
            foreach (var z in zones)
            {
                // Bands are sorted, so the first one above y ends the search.
                if (y < z.minY) break;
                found = z;
            }
            return found;
        }

        /// <summary>SurfaceResolver fallback: the band the point's height falls in.</summary>
        public SurfaceType SurfaceAt(Vector3 p)
        {
            var z = ZoneAt(p.y);
            return z != null ? z.defaultSurface : SurfaceType.Default;
        }

        void Update()
        {
            if (Time.time < _nextPoll) return;
            _nextPoll = Time.time + pollInterval;

            if (listener == null)
            {
                Transform l = FindLocalListener();
                if (l == null) return;
                listener = l;
            }

            Zone z = ZoneAt(listener.position.y);
            // Ambience changes only on a band change; entering a band with no ambience, or going
            // below all, keeps the current one playing.
            if (z == _current) return;
            _current = z;
            if (z != null && !string.IsNullOrEmpty(z.ambience))
                AudioManager.Instance.PlayAmbience(z.ambience, ambienceFade);
        }

        static Transform FindLocalListener()
        {
            var l = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            // An AudioListener counts only if it sits on a character with footsteps; otherwise the
            // main camera is used.
            if (l != null && l.GetComponentInParent<CharacterFootsteps>() != null) return l.transform;
            if (Camera.main != null) return Camera.main.transform;
            return null;
        }
    }
}
