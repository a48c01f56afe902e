using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using TELVOVIO.Audio;

// ——————————————————————————————————————————————————————————————
// A giant flower trap. Its petals stand wide with a soft glow; when a runner
// stands on its centre it lifts its petals, shakes and glows hotter (the
// warning)... and snaps shut far faster than anyone can react.
//
// Swallowed runners are hidden; the local one is held at the centre. After
// `trapTime` the flower pops them back out and blooms open again, then gives
// a short grace period before it can trigger again.
// ——————————————————————————————————————————————————————————————
public class SnapBloomTrap : MonoBehaviour, IScriptedMotion
{
    enum State { Open, Warning, Snapping, Holding, Opening, Grace }

    // Fired when the LOCAL runner is snapped shut.
    public static event Action OnLocalSnapped;

    [Header("Shape")]
    public Transform[] petals;

    [Header("Timing")]
    [Min(0.1f)] public float warningTime = 1.5f;   // long enough to SEE it and be annoyed
    [Min(0.1f)] public float trapTime = 5f;        // time to actually be in it
    [Min(0f)] public float graceTime = 2.5f;       // standing-near-it immunity after release
    [Min(0.05f)] public float snapTime = 0.16f;    // closing — far under human reaction time
    [Min(0.1f)] public float openTime = 0.55f;     // blooming back open — slow on purpose
    [Tooltip("How long an empty snap stays shut before reopening.")]
    [Min(0f)] public float whiffHold = 0.7f;

    [Tooltip("Petal hinge angle when open (degrees above flat).")]   public float openAngle = 8f;
    [Tooltip("Petal angle while warning (they lift towards this).")] public float warnAngle = 42f;
    [Tooltip("Petal angle when shut (past vertical so the tips meet).")] public float closedAngle = 101f;

    [Header("Detection")]
    [Tooltip("Players within this radius (metres, horizontal, before scale) of the centre are on the flower.")]
    public float triggerRadius = 1.45f;
    [Tooltip("A runner's feet within this height of the flower's base count as standing on it (and the local runner must be grounded).")]
    public float triggerHeight = 0.7f;

    [Header("Feel")]
    public Renderer glowRenderer;
    public Color glowIdle = new Color(1f, 0.75f, 0.15f);
    public Color glowAlarm = new Color(1f, 0.15f, 0.35f);
    public float glowIdleIntensity = 0.6f;
    public float glowAlarmIntensity = 4f;
    public ParticleSystem snapBurst;   // the SNAP — one quiet puff, not a firework
    public ParticleSystem releaseBurst;
    public bool playSounds = true;

    State _state;
    float _stateTime;
    float _angle;
    float _angleVel;

    readonly List<PlayerController> _inside = new List<PlayerController>();
    readonly List<PlayerController> _swallowed = new List<PlayerController>();
    readonly Dictionary<PlayerController, List<Renderer>> _hidden = new Dictionary<PlayerController, List<Renderer>>();
    PlayerController _frozen;
    float _seed;
    MaterialPropertyBlock _mpb;

    Quaternion _rootRot; // Start-captured so the shiver doesn't compound frame to frame

    // Player roster shared by all traps, rescanned at most every half second
    // (or straight away if the clock has jumped back).
    static PlayerController[] s_players = new PlayerController[0];
    static float s_scanAt = -1f;
    static PlayerController[] Players
    {
        get
        {
            // The roster is rescanned when the half-second is up. It is also rescanned when the
            // next scan time lies more than a second ahead, meaning Time.time has gone backwards.
            if (Time.time >= s_scanAt || s_scanAt - Time.time > 1f)
            {
                s_scanAt = Time.time + 0.5f;
                s_players = UnityEngine.Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None);
            }
            return s_players;
        }
    }

    void Awake()
    {
        _angle = openAngle;
        // A random phase keeps neighbouring flowers from swaying and flickering in lockstep.
        _seed = UnityEngine.Random.value * 10f;
        _rootRot = transform.localRotation;
        _mpb = new MaterialPropertyBlock();
        // Posing the petals now avoids a frame drawn in the authored pose.
        ApplyPetals(0f);
    }

    void OnDisable()
    {
        // Disabling the trap releases and reveals everyone without the pop, so nobody stays hidden
        // or held.
        ReleaseAll(false);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        _stateTime += dt;
        Sense();
        RevealEscaped();

        float target = openAngle;
        float shiver = 0f;   // sideways jitter when short, in degrees
        float alarm = 0f;    // 0..1 for the glow

        switch (_state)
        {
            case State.Open:
                if (_inside.Count > 0)
                {
                    Enter(State.Warning);
                    if (playSounds) Sfx("trap_warn", 0.7f, 1f);
                }
                break;

            case State.Warning:
            {
                // The tease: they swell up and shake, glowing hotter, getting faster
                // to the end — long enough to read the danger and be appalled by it.
                float k = Mathf.Clamp01(_stateTime / warningTime);
                target = Mathf.Lerp(openAngle, warnAngle, k * k);
                shiver = Mathf.Lerp(2f, 7f, k);
                alarm = k;
                if (_stateTime >= warningTime) Snap();
                break;
            }

            case State.Snapping:
                target = closedAngle;
                alarm = 1f;
                // An empty snap stays shut an extra whiffHold before reopening. One that caught
                // someone moves on to Holding right after snapTime.
                if (_stateTime >= snapTime + (_swallowed.Count > 0 ? 0f : whiffHold))
                    Enter(_swallowed.Count > 0 ? State.Holding : State.Opening);
                break;

            case State.Holding:
                target = closedAngle;
                alarm = 0.6f;
                if (_stateTime >= trapTime)
                {
                    ReleaseAll(true);
                    Enter(State.Opening);
                }
                break;

            case State.Opening:
                target = openAngle;
                if (_stateTime >= openTime) Enter(State.Grace);
                break;

            case State.Grace:
                // Wait out the grace period and for the pad to clear — but not forever.
                if (_stateTime >= graceTime && _inside.Count == 0) Enter(State.Open);
                else if (_stateTime >= graceTime + 1.5f) Enter(State.Open);
                break;
        }

        // Sprung hinge integrated in fixed 120 Hz substeps: the snap is FAST (the
        // whole point), the bloom slower and a touch springy.
        float freq = _state == State.Snapping ? 9f : (_state == State.Opening ? 3.2f : 6f);
        float damp = _state == State.Opening ? 0.35f : 0.6f;
        float w = 2f * Mathf.PI * freq;
        // Frame time is capped at 0.25 s, so a hitch costs at most 30 substeps. A 0.02 s frame
        // runs two 1/120 s steps plus a ~0.0033 s remainder.
        for (float dtR = Mathf.Min(dt, 0.25f); dtR > 0f; dtR -= 1f / 120f)
        {
            float h = Mathf.Min(dtR, 1f / 120f);
            // Damped spring toward the target: w² pulls by the angle error, and 2·damp·w resists
            // the current velocity.
            _angleVel += (w * w * (target - _angle) - 2f * damp * w * _angleVel) * h;
            _angle += _angleVel * h;
        }
        // A blown-up integration snaps back to the target instead of leaving the petals at NaN.
        if (float.IsNaN(_angle) || float.IsInfinity(_angle)) { _angle = target; _angleVel = 0f; }

        ApplyPetals(shiver);

        // The whole flower trembles while it holds someone.
        if (_state == State.Holding)
        {
            float t = Time.time * 7f;
            transform.localRotation = _rootRot
                * Quaternion.Euler(Mathf.Sin(t) * 4f, 0f, Mathf.Cos(t * 1.3f) * 4f);
        }
        else
        {
            transform.localRotation = _rootRot;
        }

        if (glowRenderer != null)
        {
            // The flicker runs fast (18) whenever alarm is above zero and lazily (2.2) when idle.
            float flicker = 0.5f + 0.5f * Mathf.Sin(Time.time * (alarm > 0f ? 18f : 2.2f) + _seed);
            var col = Color.Lerp(glowIdle, glowAlarm, alarm);
            float intensity = Mathf.Lerp(glowIdleIntensity, glowAlarmIntensity, alarm) * (0.75f + 0.25f * flicker);
            glowRenderer.GetPropertyBlock(_mpb);
            _mpb.SetColor("_EmissionColor", col * intensity);
            glowRenderer.SetPropertyBlock(_mpb);
        }
    }

    void Enter(State s)
    {
        _state = s;
        _stateTime = 0f;
    }

    /// <summary>
    /// Only the x scale is used, so the flower is assumed to be scaled uniformly in the horizontal
    /// plane.
    /// </summary>
    float Radius => triggerRadius * transform.lossyScale.x;

    // A player is "on" the flower if they're inside the footprint, between a
    // little below the base and `triggerHeight` above it. The LOCAL runner must
    // also be grounded and not already under scripted motion.
    void Sense()
    {
        _inside.Clear();
        Vector3 c = transform.position;
        float r = Radius;
        foreach (var p in Players)
        {
            // The held runner is skipped so they cannot re-trigger the flower while inside it.
            if (p == null || !p.isActiveAndEnabled || p == _frozen) continue;
            Vector3 d = p.transform.position - c;
            // Feet up to 0.6 m below the base still count, to allow for a sunken pivot.
            if (d.y < -0.6f || d.y > triggerHeight) continue;
            d.y = 0f;
            if (d.sqrMagnitude > r * r) continue;
            // Only the local runner is checked for grounding and scripted motion; remote runners
            // count by position alone.
            if (p == PlayerController.Local && (p.IsScripted || p.Motor == null || !p.Motor.GroundingStatus.IsStableOnGround)) continue;
            _inside.Add(p);
        }
    }

    void Snap()
    {
        Enter(State.Snapping);
        _swallowed.Clear();
        // Everyone on it goes in. Only the local runner is actually held in
        // place; the others are just hidden.
        foreach (var p in _inside)
        {
            // If the local runner's motion can't be taken over, they are not swallowed at all.
            if (p == PlayerController.Local && !p.BeginScriptedMotion(this)) continue;
            if (p == PlayerController.Local)
            {
                _frozen = p;
                p.Motor.SetPosition(HoldPoint, bypassInterpolation: true);
                p.Motor.BaseVelocity = Vector3.zero;
                p.ResetAirState(false);
                OnLocalSnapped?.Invoke();
            }
            _swallowed.Add(p);

            // Vanish just the runner's visible renderers.
            var rs = new List<Renderer>();
            foreach (var r in p.GetComponentsInChildren<Renderer>())
            {
                // Only renderers that were on are recorded, so revealing later never turns on one
                // that was already off.
                if (!r.enabled) continue;
                r.enabled = false;
                rs.Add(r);
            }
            _hidden[p] = rs;
        }
        if (snapBurst != null) snapBurst.Play(true);
        if (playSounds) Sfx("trap_snap", 1f, 1f);
    }

    // Un-hides any swallowed runner (other than the held local one) who has
    // moved clear of the flower, a little beyond the trigger radius.
    void RevealEscaped()
    {
        if (_hidden.Count == 0) return;
        float r = Radius + 0.6f;
        List<PlayerController> gone = null;
        foreach (var kv in _hidden)
        {
            var p = kv.Key;
            if (p == null || p == _frozen) continue;
            Vector3 d = p.transform.position - transform.position;
            d.y = 0f;
            // Escapees are gathered first because the dictionary cannot be changed while it is
            // being iterated.
            if (d.sqrMagnitude > r * r) (gone ??= new List<PlayerController>()).Add(p);
        }
        if (gone == null) return;
        foreach (var p in gone)
        {
            Show(p);
            _swallowed.Remove(p);
        }
    }

    // Un-hides one entry and forgets it.
    void Show(PlayerController p)
    {
        if (p == null || !_hidden.TryGetValue(p, out var rs)) return;
        foreach (var r in rs) if (r != null) r.enabled = true;
        _hidden.Remove(p);
    }

    // Where a swallowed runner sits while the jaw's shut: a few centimetres
    // above the flower's base.
    Vector3 HoldPoint => transform.position + Vector3.up * 0.05f;

    Vector3 ReleasePoint => transform.position + Vector3.up * (0.45f * transform.lossyScale.y);

    // IScriptedMotion — while held, drive the local runner straight to the hold point.
    public void ScriptedVelocity(ref Vector3 velocity, float deltaTime)
    {
        if (_frozen == null || _frozen.Motor == null || deltaTime <= 0f)
        {
            velocity = Vector3.zero;
            return;
        }
        // Dividing the offset by deltaTime lands the runner exactly on the hold point in one step.
        velocity = (HoldPoint - _frozen.Motor.TransientPosition) / deltaTime;
    }

    public void ScriptedRotation(ref Quaternion rotation, float deltaTime) { }

    void ReleaseAll(bool popOut)
    {
        // Everyone hidden is revealed here, including remote runners still inside.
        foreach (var kv in _hidden)
            foreach (var r in kv.Value) if (r != null) r.enabled = true;
        _hidden.Clear();
        if (_frozen != null)
        {
            if (_frozen.Motor != null) _frozen.Motor.SetPosition(ReleasePoint, true);
            _frozen.ResetAirState(false);
            // Released runners pop up and out.
            _frozen.EndScriptedMotion(this, popOut ? Vector3.up * 6.5f : Vector3.zero);
            _frozen = null;
        }
        // The burst and sound play only when someone was actually caught, so reopening after an
        // empty snap stays quiet.
        if (popOut && _swallowed.Count > 0)
        {
            if (releaseBurst != null) releaseBurst.Play(true);
            if (playSounds) Sfx("trap_pop", 0.8f, 1f);
        }
        _swallowed.Clear();
    }


    void Sfx(string name, float vol, float pitch)
    {
        GameplayAudio.PlayAt(name, transform.position, vol, pitch);
    }

    void ApplyPetals(float shiver)
    {
        if (petals == null) return;
        for (int i = 0; i < petals.Length; i++)
        {
            var t = petals[i];
            if (t == null) continue;
            // Petals are spread evenly around the centre; five petals sit 72° apart.
            float yaw = (360f / petals.Length) * i;
            float wave = _state == State.Open || _state == State.Grace
                ? Mathf.Sin(Time.time * 1.6f + i * 0.9f + _seed) * 2.5f   // a lazy living sway while wide open
                : 0f;
            float jitter = shiver > 0f
                ? (Mathf.PerlinNoise(Time.time * 22f, i * 3.1f + _seed) - 0.5f) * 2f * shiver
                : 0f;
            // Yaw first places the petal around the ring, then the negative pitch lifts it by the
            // hinge angle plus sway and jitter.
            t.localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-(_angle + wave + jitter), 0f, 0f);
        }
    }

    // ---- state queries ----

    public bool IsHoldingSomeone => _state == State.Holding;
    public string StateName => _state.ToString();

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.3f, 0.5f, 0.8f);
        float r = triggerRadius * transform.lossyScale.x;
        Vector3 c = transform.position;
        Vector3 prev = c + Vector3.right * r;
        for (int i = 1; i <= 32; i++)
        {
            float a = i * Mathf.PI * 2f / 32;
            Vector3 next = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            Gizmos.DrawLine(prev, next);
            prev = next;
        }
    }
}
