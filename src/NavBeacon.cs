using UnityEngine;

/// <summary>
/// A standing beacon that guides the player.
///
///   Dormant  - the parts above the base spin slowly at idle energy; no beam.
///   Active   - a tall golden beam rises from the emitter cap, with sparkles, a
///              glow light and an ambient hum.
///   Reached  - ShutdownReached fires OnReached and brings the beam down with a
///              short flare. DeactivateQuick drops it back to idle instantly.
///
/// The beam is a code-built cylinder primitive scaled along Y (so it grows upward
/// from the emitter cap) using the assigned beam material. A rising
/// ParticleSystem sprinkles sparkles up the column.
/// </summary>
[DisallowMultipleComponent]
public class NavBeacon : MonoBehaviour
{
    [Header("Beam")]
    [Tooltip("Beam height in meters.")]
    public float beamHeight = 45f;
    [Tooltip("Beam diameter in meters - sized to the beacon core by default.")]
    public float beamWidth = 0.55f;
    [Tooltip("Local height where the beam starts (the emitter cap).")]
    public float emitterHeight = 2.6f;
    [Tooltip("Material using the Map2/RayBeam shader (BeaconBeam.mat).")]
    public Material beamMaterial;

    [Header("Trigger")]
    [Tooltip("Player within this distance counts as having reached / crossed the beacon.")]
    public float triggerRadius = 10f;

    [Header("Checkpoint")]
    [Tooltip("Reaching this beacon asks the runner SAVE or RISK (SaveOrRisk). " +
             "Off, it banks as a plain checkpoint the moment it is reached - right for a start line, " +
             "where saving is never a question.")]
    public bool offersDecision = true;

    [Tooltip("Additive sparkle material for the particles (RaySparkle.mat).")]
    public Material sparkleMaterial;

    [Header("Mesh animation - spin in place")]
    [Tooltip("Parts with a local height BELOW this stay perfectly still (the base). Everything above spins.")]
    public float baseHeightThreshold = 0.6f;
    [Tooltip("Slowest per-part spin, degrees/second at full energy.")]
    public float spinSpeedMin = 25f;
    [Tooltip("Fastest per-part spin, degrees/second at full energy.")]
    public float spinSpeedMax = 70f;
    [Tooltip("Animation energy while inactive (0-1). Active is always 1.")]
    [Range(0f, 1f)] public float idleEnergy = 0.35f;

    /// <summary>Raised when a beacon is reached (from <see cref="ShutdownReached"/>).</summary>
    public static System.Action<NavBeacon> OnReached;

    // --- state ---
    public bool IsActive { get; private set; }

    private Transform _beam;            // the cylinder
    private Renderer _beamRend;
    private ParticleSystem _sparkles;
    private Light _glow;
    private Transform[] _parts;         // mesh parts above the base, with their own spin speed
    private float[] _spinRate;
    private float _energy;
    private bool _energyDriven;         // the energy curve owns _energy (during the shutdown)
    private float _beamOpen;            // live beam-open factor
    private float _beamFlare = 1f;      // live beam-flare factor
    private Coroutine _transition;
    private TELVOVIO.Audio.LoopEmitter _hum;

    void Awake()
    {
        CollectParts();
        BuildVisuals();
        _energy = idleEnergy;
        // Build the beam fully closed so a dormant beacon shows no beam until Activate.
        ApplyBeam(0f, 1f);
        SetFxOn(false);
    }

    /// <summary>Snapshot the mesh parts above the base, with a random per-part spin speed and a
    /// random sign each (so they rotate in different directions).</summary>
    void CollectParts()
    {
        var list = new System.Collections.Generic.List<Transform>();
        foreach (Transform t in transform)
        {
            if (t.GetComponent<Renderer>() == null) continue;   // children with no renderer
            // Parts below the threshold are left out of _parts, so Update never rotates them.
            if (t.localPosition.y < baseHeightThreshold) continue;   // keep the base still
            list.Add(t);
        }
        _parts = list.ToArray();
        _spinRate = new float[_parts.Length];
        for (int i = 0; i < _parts.Length; i++)
        {
            float speed = Random.Range(spinSpeedMin, spinSpeedMax);
            // Each part gets a speed between spinSpeedMin and spinSpeedMax and a random sign, so
            // neighbouring parts can turn opposite ways.
            _spinRate[i] = (Random.value < 0.5f ? -1f : 1f) * speed;
        }
    }

    void BuildVisuals()
    {
        // ---- the beam cylinder ---- local up == the beacon's up, so scaling it about Y
        // raises it. Grown from the emitter cap rather than the origin.
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = "NavBeam";
        // The beam is visual only; removing the primitive's collider keeps it from blocking the
        // player.
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(transform, false);
        _beam = go.transform;
        _beamRend = go.GetComponent<Renderer>();
        if (beamMaterial != null) _beamRend.sharedMaterial = beamMaterial;
        _beamRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // ---- the rising column of light particles ----
        var sparkleGO = new GameObject("NavSparkles");
        sparkleGO.transform.SetParent(transform, false);
        // Centred 5 m above the cap; the box shape below is 10 tall, so sparkles fill the first 10
        // m of the column.
        sparkleGO.transform.localPosition = new Vector3(0f, emitterHeight + 5f, 0f);
        _sparkles = sparkleGO.AddComponent<ParticleSystem>();

        var main = _sparkles.main;
        // World space lets emitted sparkles stay where they were born instead of following the
        // beacon.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
        main.startColor = new Color(1f, 0.96f, 0.8f, 1f);
        main.maxParticles = 120;
        main.gravityModifier = 0.05f;
        main.playOnAwake = false;

        var emission = _sparkles.emission;
        emission.rateOverTime = 14f;

        var shape = _sparkles.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(beamWidth + 0.35f, 10f, beamWidth + 0.35f);
        shape.boxThickness = new Vector3(0.2f, 0f, 0.2f);

        var vel = _sparkles.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.World;
        vel.radial = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);     // drift out from the beam

        var noise = _sparkles.noise;
        noise.enabled = true;
        noise.strength = new ParticleSystem.MinMaxCurve(0.2f);
        noise.frequency = 0.35f;
        noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.25f);

        var col = _sparkles.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 1f, 0.95f), 0f),
                    new GradientColorKey(new Color(1f, 0.8f, 0.4f), 0.6f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var szl = _sparkles.sizeOverLifetime;
        szl.enabled = true;
        szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));

        var psr = sparkleGO.GetComponent<ParticleSystemRenderer>();
        if (sparkleMaterial != null) psr.material = sparkleMaterial;
        psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // ---- a low light at the base so the beacon's own stone catches the switch-on ----
        var glowGO = new GameObject("NavGlow");
        glowGO.transform.SetParent(transform, false);
        glowGO.transform.localPosition = new Vector3(0f, 3.2f, 0f);
        _glow = glowGO.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(1f, 0.88f, 0.55f);
        _glow.range = 14f;
        _glow.intensity = 0f;
        _glow.shadows = LightShadows.None;
    }

    // ---- the ambient hum: on while the beacon is active, off the instant it is
    //      reached or deactivated ----

    void SetHum(bool on)
    {
        // The loop is attached on first activation and then only toggled, so repeat activations
        // reuse one emitter.
        if (on && _hum == null)
            _hum = TELVOVIO.Audio.GameplayAudio.AttachLoop(gameObject, "beacon_hum");
        if (_hum != null) _hum.enabled = on;
    }

    // ---- public API ----

    public void Activate()
    {
        IsActive = true;
        SetHum(true);
        TELVOVIO.Audio.GameplayAudio.PlayAt("beacon_rise", transform.position);
        // Only one transition runs at a time; a new call stops the previous rise or shutdown
        // first.
        if (_transition != null) StopCoroutine(_transition);
        _transition = StartCoroutine(CoActivate());
    }

    /// <summary>Bring the beam down AND announce that the player has reached / crossed the
    /// beacon.</summary>
    public void ShutdownReached()
    {
        IsActive = false;
        SetHum(false);
        // Listeners hear of the reach before the shutdown animation starts, not when it ends.
        OnReached?.Invoke(this);
        if (_transition != null) StopCoroutine(_transition);
        _transition = StartCoroutine(CoShutdown());
    }

    /// <summary>Instantly drop the beacon back to idle, with no shutdown animation.</summary>
    public void DeactivateQuick()
    {
        IsActive = false;
        SetHum(false);
        if (_transition != null) StopCoroutine(_transition);
        // Hands _energy back to Update in case a shutdown was stopped midway with the curve still
        // driving it.
        _energyDriven = false;
        _beamOpen = 0f;
        _beamFlare = 1f;
        SetFxOn(false);
        ApplyBeam(0f, 1f);
    }

    // ---- transitions: the beam rises over a short ease rather than popping in, and
    //      on shutdown it flares briefly then drains away while the spin winds down ----

    System.Collections.IEnumerator CoActivate()
    {
        _energyDriven = false;
        SetFxOn(true);
        _sparkles.Emit(8);                                                       // a brief flare at the foot
        float dur = 0.7f, t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime / dur;
            // Ease-out cubic: at t 0.5 the beam is already 0.875 open, then it settles into full
            // height.
            _beamOpen = 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);               // ease-out cubic
            _glow.intensity = 2.6f * _beamOpen;                                  // light comes with the beam
            ApplyBeam(_beamOpen, 1f);
            yield return null;
        }
        _beamOpen = 1f;
        ApplyBeam(1f, 1f);
    }

    System.Collections.IEnumerator CoShutdown()
    {
        // While true, Update stops easing _energy, so the curve below isn't pulled back toward the
        // target.
        _energyDriven = true;
        _sparkles.Emit(12);                                                      // flare as it lets go
        float startEnergy = _energy;
        float dur = 0.9f, t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime / dur;
            // The first 20% of the 0.9 s (about 0.18 s) is the flare; the remaining 80% drains the
            // beam.
            if (t < 0.2f)
            {
                // gather + flare: the parts spin faster, the beam swells a touch, the light flares
                float k = t / 0.2f;
                _beamFlare = Mathf.Lerp(1f, 1.9f, k);
                _glow.intensity = Mathf.Lerp(2.6f, 6.0f, k);
                // Energy is pushed to 1.35, above the active value of 1, so the parts spin faster
                // during the flare.
                _energy = Mathf.Lerp(startEnergy, 1.35f, k);
            }
            else
            {
                // let go: the beam drains away along with the light
                float k = (t - 0.2f) / 0.8f;                                    // 0->1
                // An exponent of 0.6 closes fast early: at k 0.25 open is already near 0.56 of the
                // way gone.
                _beamOpen = 1f - Mathf.Pow(Mathf.Clamp01(k), 0.6f);             // quick at first, then a long tail
                _beamFlare = Mathf.Lerp(1.9f, 0.05f, k);
                _glow.intensity = Mathf.Lerp(6.0f, 0f, k);
                _energy = Mathf.Lerp(1.35f, 0.02f, k);                          // spin winds down
            }
            ApplyBeam(_beamOpen, _beamFlare);
            yield return null;
        }
        _beamOpen = 0f;
        _beamFlare = 1f;
        SetFxOn(false);
        ApplyBeam(0f, 1f);
        // Control of _energy returns to Update, which then eases it from 0.02 back up to
        // idleEnergy.
        _energyDriven = false;
    }

    void SetFxOn(bool on)
    {
        // Awake calls this before the beam has opened, so with on false the beam renderer starts
        // hidden.
        _beamRend.enabled = on || _beamOpen > 0.001f;
        if (on) { if (!_sparkles.isPlaying) _sparkles.Play(); }
        else _sparkles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        _glow.enabled = on;
        if (!on) _glow.intensity = 0f;
    }

    /// <summary>Grow (open, 0..1) and thicken (flare, a width multiplier) the beam from its
    /// emitter cap, so the same fit serves the ignition and the shutdown.</summary>
    void ApplyBeam(float open, float flare)
    {
        // The cylinder mesh is 2 units tall, so Y scale is half the height: open 1 with beamHeight
        // 45 gives scale 22.5. The 0.0001 floor keeps the scale from reaching zero.
        float h = beamHeight * Mathf.Max(0.0001f, open) * 0.5f;       // scale Y is half the height
        // Width reaches full size once open hits 0.25 (0.25 * 4 = 1) and falls to zero as open
        // closes, so the shrinking tail of a shutdown also thins out.
        float r = beamWidth * flare * Mathf.Clamp01(open * 4f);       // gone entirely once fully closed
        _beam.localScale = new Vector3(r, h, r);                      // cylinder mesh is 2 tall, 1 dia
        // Centre sits at emitterHeight + h, so the bottom stays on the emitter cap and the beam
        // only grows upward: 2.6 + 22.5 puts the centre at 25.1 and the top at 47.6.
        _beam.localPosition = new Vector3(0f, emitterHeight + h, 0f);
        // This overrides the renderer state SetFxOn set, so after ApplyBeam the beam shows only
        // while open is above 0.001.
        _beamRend.enabled = open > 0.001f;
    }

    void Update()
    {
        // ---- animation energy ---- inactive settles to idleEnergy, active holds 1; the
        //      shutdown curve drives it while it plays, so it can't be fought back to 1.
        if (!_energyDriven)
        {
            float target = IsActive ? 1f : idleEnergy;
            // At 0.9 per second, a change from idle 0.35 to 1 takes about 0.72 s.
            _energy = Mathf.MoveTowards(_energy, target, Time.deltaTime * 0.9f);
        }

        float spin = _energy * Time.deltaTime;
        for (int i = 0; i < _parts.Length; i++)
        {
            // A destroyed part compares equal to null, so it is skipped rather than rotated.
            if (_parts[i] == null) continue;          // a part destroyed mid-play
            // Rotation is about the local Z axis, scaled by energy so dormant parts turn at
            // idleEnergy of their speed.
            _parts[i].Rotate(0f, 0f, _spinRate[i] * spin, Space.Self);
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
        Gizmos.DrawWireSphere(transform.position, triggerRadius);
    }
}
