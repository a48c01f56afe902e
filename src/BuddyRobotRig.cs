using UnityEngine;

/// <summary>
/// The body language a slug buddy's robot half speaks in: eyes that glance, an
/// antenna that leans, a mood-lit band, and a thruster that surges when it
/// travels.
///
/// Reads the core's _EmissionColor from its property block and fans the mood
/// out to the lamps, the thruster particles and the jet glow.
/// </summary>
public class BuddyRobotRig : MonoBehaviour
{
    [Tooltip("The mood-lit band. BuddyGuide / BuddyShowcase write its _EmissionColor every frame.")]
    public Renderer core;
    [Tooltip("Lamps that copy the core's mood colour (Lit + emission).")]
    public Renderer[] moodLights;
    [Range(0.5f, 2.5f)] public float lightBoost = 1.3f;

    [Header("Antenna")]
    public Transform antenna;
    [Tooltip("Degrees of lean per m/s of travel.")]
    public float antennaSway = 5f;
    public float antennaMaxLean = 28f;

    [Header("Eyes")]
    [Tooltip("Parent of both eyes; turned about Y for a glance.")]
    public Transform eyeRig;
    [Tooltip("Degrees.")]
    public float glance = 9f;

    [Header("Thruster")]
    public ParticleSystem thruster;
    public Vector2 thrusterRate = new Vector2(18f, 60f);
    [Tooltip("Additive billboard under the nozzle.")]
    public Renderer jetGlow;

    MaterialPropertyBlock _mpb;
    Quaternion _antennaRest;
    Vector2 _lean, _leanVel;
    Quaternion _eyeRest;
    Vector3 _lastPos;
    Quaternion _lastRot;
    float _glanceAt, _glanceX, _glanceNow;
    float _speed;
    float _seed;
    float _jetBase;
    Color _mood = new Color(0.4f, 0.9f, 1f);

    void OnEnable()
    {
        _mpb ??= new MaterialPropertyBlock();
        if (antenna) _antennaRest = antenna.localRotation;
        if (eyeRig) _eyeRest = eyeRig.localRotation;
        if (jetGlow) _jetBase = jetGlow.transform.localScale.x;
        _lastPos = transform.position;
        // Measured on the antenna's parent because its rotation drives the turn term below;
        // without a parent the turn term is unused.
        _lastRot = antenna && antenna.parent ? antenna.parent.rotation : transform.rotation;
        _seed = Random.value * 10f;
        _glanceAt = Time.time + Random.Range(1.5f, 3f);
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // A paused or zero-length frame is skipped, since the velocity below divides by dt.
        if (dt <= 0f) return;
        float now = Time.time;
        Camera cam = Camera.main;

        // Travel speed, smoothed.
        Vector3 velocity = (transform.position - _lastPos) / dt;
        _lastPos = transform.position;
        // Frame-rate independent smoothing with a time constant of about 1/6 s.
        _speed = Mathf.Lerp(_speed, velocity.magnitude, 1f - Mathf.Exp(-6f * dt));

        // The mood the flight script last set on the core's property block.
        if (core && core.HasPropertyBlock())
        {
            core.GetPropertyBlock(_mpb);
            Color c = _mpb.GetColor("_EmissionColor");
            // Near-black emission is ignored so the last real mood colour is kept when the core is
            // dimmed or unset.
            if (c.maxColorComponent > 0.01f) _mood = c;
        }
        Color lit = _mood * lightBoost;
        if (moodLights != null)
            foreach (Renderer r in moodLights)
                if (r)
                {
                    r.GetPropertyBlock(_mpb);
                    _mpb.SetColor("_EmissionColor", lit);
                    _mpb.SetColor("_BaseColor", _mood * 0.45f);
                    r.SetPropertyBlock(_mpb);
                }

        // Antenna: springs toward a lean from the motion and turning of its post,
        // plus a slow wander.
        if (antenna && antenna.parent)
        {
            Transform post = antenna.parent;
            Vector3 localVel = post.InverseTransformDirection(velocity);
            // Frame-to-frame turn of the post; the angle is folded into -180..180 so a small turn
            // never reads as nearly a full spin.
            Quaternion rot = post.rotation * Quaternion.Inverse(_lastRot);
            _lastRot = post.rotation;
            rot.ToAngleAxis(out float deg, out Vector3 axis);
            if (deg > 180f) deg -= 360f;
            Vector3 spin = post.InverseTransformDirection(axis) * (deg / dt) * 0.04f;
            // Lean about horizontal axes only.
            Vector2 target = Vector2.ClampMagnitude(
                new Vector2(-localVel.z * antennaSway + spin.x, localVel.x * antennaSway - spin.z),
                antennaMaxLean);
            // Damped spring with stiffness 160 and damping 14, a little under critical (about
            // 25.3), so the antenna overshoots slightly before settling.
            Vector2 accel = (target - _lean) * 160f - _leanVel * 14f;
            _leanVel += accel * dt;
            _lean += _leanVel * dt;
            // The lean may overshoot the target limit by up to 30 percent so the spring's swing
            // stays visible.
            _lean = Vector2.ClampMagnitude(_lean, antennaMaxLean * 1.3f);
            float wander = Mathf.Sin(now * 2.3f + _seed) * 3f;
            antenna.localRotation = _antennaRest * Quaternion.Euler(_lean.x, 0f, _lean.y + wander);
        }

        // Eyes: mostly forward, an occasional glance off to one side and back.
        if (eyeRig)
        {
            if (now >= _glanceAt)
            {
                // Alternates between a random side glance and back to centre; side glances hold
                // 0.5 to 1.1 s, forward looks 2 to 4.5 s.
                _glanceX = _glanceX != 0f ? 0f : (Random.value < 0.5f ? -1f : 1f) * glance;
                _glanceAt = now + (_glanceX != 0f ? Random.Range(0.5f, 1.1f) : Random.Range(2f, 4.5f));
            }
            _glanceNow = Mathf.Lerp(_glanceNow, _glanceX, 1f - Mathf.Exp(-18f * dt));
            eyeRig.localRotation = _eyeRest * Quaternion.Euler(0f, _glanceNow, 0f);
        }

        // Travel reaches full effect at 10 m/s; for example 5 m/s gives 0.5, halfway between the
        // two thruster rates.
        float travel = Mathf.Clamp01(_speed / 10f);

        if (thruster)
        {
            var e = thruster.emission;
            e.rateOverTime = Mathf.Lerp(thrusterRate.x, thrusterRate.y, travel);
            var main = thruster.main;
            main.startColor = Color.Lerp(Color.white, _mood, 0.65f);
        }

        // The nozzle glow faces the camera, flickering as a flame does.
        if (jetGlow)
        {
            // The look direction is from the camera to the glow so the billboard faces the camera
            // rather than away from it.
            if (cam) jetGlow.transform.rotation = Quaternion.LookRotation(
                jetGlow.transform.position - cam.transform.position, cam.transform.up);
            float flick = 1f + Mathf.Sin(now * 31f) * 0.06f + Mathf.Sin(now * 47f + 1.3f) * 0.05f;
            // Scale combines the base scale, a flicker of about ±11 percent and up to 50 percent
            // growth at full travel.
            jetGlow.transform.localScale = Vector3.one * _jetBase * flick * (1f + travel * 0.5f);
            jetGlow.GetPropertyBlock(_mpb);
            Color c = Color.Lerp(Color.white, _mood, 0.6f);
            c.a = 0.75f;
            _mpb.SetColor("_BaseColor", c);
            jetGlow.SetPropertyBlock(_mpb);
        }
    }
}
