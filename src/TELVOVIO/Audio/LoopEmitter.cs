/*
 * Creates its own looping 3D AudioSource and, each frame, eases a 0..1 level toward a target. The
 * target comes from levelSource, or from the measured speed when fullSpeed is above zero, and is
 * fixed at 1 otherwise. The level sets the volume through an AudioChannelSource on the Sfx channel
 * and, when speed or levelSource drives it, raises the pitch. Playback starts at a random offset
 * and stops while the level is near zero or the listener is out of range. Attach builds one from
 * code, and Apply resets distances, motion baseline and level after fields change.
 */
using System;
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// A looping 3D source on a world object (a rotor, a pump, a conveyor). Its level follows the
    /// thing's own motion - linear velocity if it has one, otherwise how much its position or rotation
    /// changed - so a stationary rotor is quiet and a spinning one isn't.
    /// </summary>
    public class LoopEmitter : MonoBehaviour
    {
        public AudioClip clip;
        [Range(0, 1)] public float volume = 0.6f;
        public float pitch = 1f;
        public float minDistance = 3f;
        public float maxDistance = 35f;
        [Tooltip("0 = always at full level. Otherwise the speed (m/s, or deg/s with measureSpin) for full level.")]
        public float fullSpeed;
        public bool measureSpin;
        /// <summary>
        /// With idleLevel 0.2, fullSpeed 10 and a speed of 5, the target is 0.2 + 0.8 × 0.5 = 0.6.
        /// </summary>
        [Range(0, 1)] public float idleLevel;
        [Tooltip("Pitch at full speed relative to idle")]
        public float speedPitch = 0.15f;
        [Tooltip("Seconds to move between levels")]
        public float response = 0.35f;
        [Tooltip("What to measure; this object when empty")]
        public Transform motionSource;
        public Rigidbody body;
        [Tooltip("Set from code: the level (0..1) comes from here instead of from motion (a rotor's spin-up).")]
        public Func<float> levelSource;

        AudioSource _src;
        AudioChannelSource _tag;
        Vector3 _lastPos;
        Quaternion _lastRot;
        float _level;
        /// <summary>
        /// Shared by every emitter and searched for at most once a second of unscaled time until
        /// one is found.
        /// </summary>
        static Transform _listener;
        static float _nextListenerSearch;

        void Awake()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            _src = gameObject.AddComponent<AudioSource>();
            _src.clip = clip;
            _src.loop = true;
            _src.playOnAwake = false;
            _src.spatialBlend = 1f;
            _src.rolloffMode = AudioRolloffMode.Logarithmic;
            _src.minDistance = minDistance;
            _src.maxDistance = maxDistance;
            _src.dopplerLevel = 0f;
            _src.pitch = pitch;
            _tag = gameObject.AddComponent<AudioChannelSource>();
            _tag.channel = AudioChannel.Sfx;
            _tag.baseVolume = 0f;        // faded in
            Transform t = motionSource != null ? motionSource : transform;
            _lastPos = t.position;
            _lastRot = t.rotation;
            _level = fullSpeed > 0f ? idleLevel : 1f;
        }

        /// <summary>
        /// AddComponent runs Awake before these fields are set, so the source's clip and pitch
        /// catch up in Update and the distances in Apply. minDistance is capped at a fifth of
        /// maxDistance: a maxDistance of 35 gives a cap of 7, leaving 3, while 10 gives 2.
        /// </summary>
        public static LoopEmitter Attach(GameObject go, AudioClip clip, float volume, float maxDistance, float pitch = 1f)
        {
            var e = go.AddComponent<LoopEmitter>();
            e.clip = clip;
            e.volume = volume;
            e.maxDistance = maxDistance;
            e.pitch = pitch;
            e.minDistance = Mathf.Min(e.minDistance, maxDistance * 0.2f);
            e.Apply();
            return e;
        }

        public void Apply()
        {
            if (_src == null) return;
            _src.minDistance = minDistance;
            _src.maxDistance = maxDistance;
            Transform t = motionSource != null ? motionSource : transform;
            _lastPos = t.position;
            _lastRot = t.rotation;
            _level = fullSpeed > 0f ? idleLevel : 1f;
        }

        void OnDisable()
        {
            if (_src != null) _src.Stop();
        }

        void Update()
        {
            // With no clip, the source, level and volume stay as they were.
            if (clip == null) return;
            if (_src.clip != clip) _src.clip = clip;

            Transform t = motionSource != null ? motionSource : transform;
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            float target = 1f;
            if (levelSource != null)
            {
                target = Mathf.Lerp(idleLevel, 1f, Mathf.Clamp01(levelSource()));
            }
            else if (fullSpeed > 0f)
            {
                float speed;
                if (body != null) speed = body.linearVelocity.magnitude;
                else if (measureSpin) speed = Quaternion.Angle(_lastRot, t.rotation) / dt;
                else speed = (t.position - _lastPos).magnitude / dt;
                // Above 500 m/s a position jump counts as no motion; spin measured in deg/s is
                // exempt.
                if (speed > 500f && !measureSpin) speed = 0f;   // a teleport isn't motion
                target = Mathf.Lerp(idleLevel, 1f, Mathf.Clamp01(speed / fullSpeed));
            }
            // Baselines are refreshed even when levelSource drives the level, so switching to
            // measured motion later sees no stale jump.
            _lastPos = t.position;
            _lastRot = t.rotation;
            _level = Mathf.MoveTowards(_level, target, dt / Mathf.Max(0.01f, response));

            // nothing's listening for us beyond its range
            if (_listener == null && Time.unscaledTime >= _nextListenerSearch)
            {
                _nextListenerSearch = Time.unscaledTime + 1f;
                var l = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
                if (l != null) _listener = l.transform;
            }
            // With no listener found it stays audible; otherwise it plays within maxDistance + 5,
            // compared squared, so a maxDistance of 35 gives 40 m, compared as 1600.
            bool audible = _listener == null
                        || (transform.position - _listener.position).sqrMagnitude < (maxDistance + 5f) * (maxDistance + 5f);

            if (audible && _level > 0.001f)
            {
                if (!_src.isPlaying)
                {
                    _src.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);  // not every copy in phase
                    _src.Play();
                }
            }
            else if (_src.isPlaying) _src.Stop();

            _src.pitch = fullSpeed > 0f || levelSource != null ? pitch * (1f + speedPitch * (_level - idleLevel)) : pitch;
            _tag.baseVolume = volume * _level;
            _tag.Apply();
        }
    }
}
