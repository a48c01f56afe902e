/*
 * Each frame it measures how fast the object moved and turned since the last frame and decides
 * whether it is moving. Only when that switches between moving and still does it play the start or
 * stop clip as a spatial one-shot through AudioManager and start the loop. The loop's volume then
 * fades toward full or silence through an AudioChannelSource, and the source stops once fully
 * faded.
 */
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// A moving platform/lift: a clank when it starts and stops and a loop while it's moving, judged by
    /// how much its transform changed.
    /// </summary>
    public class MoverAudio : MonoBehaviour
    {
        public AudioClip loop;
        [Range(0, 1)] public float loopVolume = 0.7f;
        public AudioClip startClip;
        public AudioClip stopClip;
        [Range(0, 1)] public float clankVolume = 0.8f;
        public float movingSpeed = 0.15f;
        [Tooltip("Turning counts as moving above this many degrees a second (a crane slewing in place); 0 = ignore turning")]
        public float turningSpeed;
        public float fadeIn = 0.6f;
        public float fadeOut = 0.8f;
        public float maxDistance = 45f;
        public float pitch = 1f;

        AudioSource _src;
        AudioChannelSource _tag;
        Vector3 _last;
        Quaternion _lastRot;
        bool _moving;
        float _level;

        void Awake()
        {
            // AddComponent runs this before callers set the fields, so Update re-applies clip,
            // pitch and maxDistance every frame; minDistance stays at 4 m.
            _src = gameObject.AddComponent<AudioSource>();
            _src.clip = loop;
            _src.loop = true;
            _src.playOnAwake = false;
            _src.spatialBlend = 1f;
            _src.rolloffMode = AudioRolloffMode.Logarithmic;
            _src.minDistance = 4f;
            _src.maxDistance = maxDistance;
            _src.dopplerLevel = 0f;
            _tag = gameObject.AddComponent<AudioChannelSource>();
            _tag.channel = AudioChannel.Sfx;
            _tag.baseVolume = 0f;
            _last = transform.position;
            _lastRot = transform.rotation;
            if (Application.isBatchMode) enabled = false;
        }

        void Update()
        {
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float travel = (transform.position - _last).magnitude / dt;
            _last = transform.position;

            float turn = Quaternion.Angle(_lastRot, transform.rotation) / dt;
            _lastRot = transform.rotation;
            // For example 0.01 m in a 1/60 s frame is 0.6 m/s, above the default 0.15; travel of
            // 200 m/s or more is ignored as a jump.
            bool moving = (travel > movingSpeed && travel < 200f) || (turningSpeed > 0f && turn > turningSpeed);   // teleport isn't motion

            if (_src.clip != loop) _src.clip = loop;
            _src.pitch = pitch;
            _src.maxDistance = maxDistance;

            if (moving != _moving)
            {
                _moving = moving;
                // the clanks are spatial one-shots
                AudioClip clank = moving ? startClip : stopClip;
                if (clank != null)
                    AudioManager.Instance.PlayClip(clank, AudioChannel.Sfx, clankVolume, spatialBlend: 1f,
                        position: transform.position, maxDistance: maxDistance);
                // A loop still fading out when motion resumes keeps playing rather than
                // restarting.
                if (moving && loop != null && !_src.isPlaying) _src.Play();
            }
            // fadeIn and fadeOut are the seconds for a full swing between 0 and 1.
            _level = Mathf.MoveTowards(_level, moving ? 1f : 0f, Time.deltaTime / (moving ? fadeIn : fadeOut));
            _tag.baseVolume = loopVolume * _level;
            _tag.Apply();
            if (!moving && _level <= 0f && _src.isPlaying) _src.Stop();
        }
    }
}
