/*
 * Each frame it casts a ray down from the foot to learn whether the character is grounded and on
 * what surface, then adds the horizontal distance moved to a running total. It plays a footstep
 * through AudioManager each time that total passes a walk or run stride. Time spent airborne is
 * counted, so touching down plays a landing footstep plus, after longer falls, a landing or
 * heavy-landing sound.
 */
using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Reads whatever the character is standing on and times steps off travelled distance (not the
    /// animator) so the cadence is identical for everyone.
    /// </summary>
    public class CharacterFootsteps : MonoBehaviour
    {
        [Header("Stride")]
        [SerializeField] float walkStride = 1.5f;
        [SerializeField] float runStride = 2.3f;
        [Tooltip("Horizontal speed above which a step counts as running")]
        [SerializeField] float runSpeed = 6.5f;
        [Tooltip("Below this speed no steps play")]
        [SerializeField] float minSpeed = 0.6f;

        [Header("Ground probe")]
        [SerializeField] float probeHeight = 0.5f;
        [SerializeField] float probeDistance = 1.2f;
        [SerializeField] LayerMask groundMask = ~0;
        [Header("Options")]
        [SerializeField] Transform footOrigin;
        [SerializeField] bool foldSurfaceIntoSfx;

        [Header("Landing")]
        [SerializeField] bool playLanding = true;
        [SerializeField] string landSfx = "land";
        [Tooltip("Air time (s) past which a landing is a heavy one")]
        [SerializeField] float heavyLandAir = 1.1f;
        [SerializeField] string heavyLandSfx = "land_heavy";

        Vector3 _lastPos;
        float _travel;
        bool _wasGrounded;
        float _airTime;
        SurfaceType _surface;

        public SurfaceType CurrentSurface => _surface;
        public bool Grounded { get; private set; }
        public float HorizontalSpeed { get; private set; }

        void Awake()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            if (GetComponent<CharacterActionAudio>() == null) gameObject.AddComponent<CharacterActionAudio>();
        }

        void OnEnable() { _lastPos = transform.position; _travel = 0f; }

        void Update()
        {
            // The ray starts probeHeight above the foot and reaches probeDistance down, so with
            // the defaults ground up to 0.7 m below the foot still counts as grounded.
            Vector3 origin = (footOrigin != null ? footOrigin.position : transform.position) + Vector3.up * probeHeight;
            Grounded = Physics.Raycast(origin, Vector3.down, out RaycastHit hit, probeDistance, groundMask, QueryTriggerInteraction.Ignore);
            if (Grounded) _surface = SurfaceResolver.Resolve(hit);

            Vector3 delta = transform.position - _lastPos;
            _lastPos = transform.position;
            delta.y = 0f;

            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Metres per second over the ground: for example 0.05 m in a 1/60 s frame gives 3 m/s,
            // a walk under the default runSpeed of 6.5.
            HorizontalSpeed = delta.magnitude / dt;

            // teleports (respawn, checkpoints) aren't travel
            if (HorizontalSpeed > 60f) { _travel = 0f; _wasGrounded = Grounded; return; }

            if (Grounded)
            {
                // A landing needs more than 0.25 s of air: 0.4 s gives only the footstep, 0.8 s
                // adds landSfx, and 1.5 s adds heavyLandSfx, or landSfx when that name is empty.
                if (!_wasGrounded && _airTime > 0.25f && playLanding)
                {
                    AudioManager.Instance.PlayFootstep(_surface, transform.position, running: true, 1.2f);
                    string landing = _airTime > heavyLandAir && !string.IsNullOrEmpty(heavyLandSfx) ? heavyLandSfx
                                   : _airTime > 0.6f ? landSfx : null;
                    if (!string.IsNullOrEmpty(landing))
                        AudioManager.Instance.PlaySfx(landing, transform.position);
                }
                _airTime = 0f;

                if (HorizontalSpeed >= minSpeed)
                {
                    bool running = HorizontalSpeed >= runSpeed;
                    _travel += delta.magnitude;
                    float stride = running ? runStride : walkStride;
                    if (_travel >= stride)
                    {
                        // Subtracting rather than zeroing keeps the overshoot: 1.4 m plus 0.3 m
                        // against a 1.5 m stride plays a step and leaves 0.2 m; at most one step
                        // plays per frame.
                        _travel -= stride;
                        AudioManager.Instance.PlayFootstep(_surface, transform.position, running);
                    }
                }
                else
                {
                    // Standing or creeping keeps no more than half a walk stride banked, so with
                    // the defaults setting off again needs at least 0.75 m before the first step.
                    _travel = Mathf.Min(_travel, walkStride * 0.5f);
                }
            }
            else
            {
                _airTime += dt;
                _travel = 0f;
            }

            _wasGrounded = Grounded;
        }
    }
}
