/*
 * Builds a set of child visuals under this object (a scrolling band mesh, a glow disc under the
 * island, rim sparks, rising motes and rotating leaf-particle orbits) and drives them from a
 * challenge platform's static events. Awake sizes and builds everything once from the platform's
 * boundary radius and the island's renderer bounds, then hides it. Each event from the matching
 * platform starts a coroutine that replaces any running one. The coroutines tween two shared
 * alphas and a wind multiplier, then call ApplyRing and ApplyDisc each frame. Once the activate
 * sequence reaches Active, Update drives the ambient loop from the platform's remaining time and
 * keeps spinning orbit pivots and scrolling the band texture, scaled by _windMul.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Makes a ring-island challenge visibly start, celebrate and fail.
///
/// This is the presentation layer for TimedChallengePlatform: it listens to the
/// platform's Activated, Completed and Failed events and plays one-shot transitions,
/// then sustains a calm ambient state while the ring is live.
///
/// Entirely client-side. It owns its own child objects and never touches the island's
/// renderers or the trigger itself.
///
/// Disabled in batchmode.
/// </summary>
[DisallowMultipleComponent]
public class ChallengeVisualController : MonoBehaviour
{
    /// <summary>
    /// Presentation state, separate from the platform's own state. Activating, Completing and
    /// Failing are set while their coroutine runs. Active is what lets Update call DriveActive, and
    /// Failed is what Update watches to return to Inactive.
    /// </summary>
    public enum VisualState
    {
        Inactive,
        Activating,
        Active,
        Completing,
        Completed,
        Failing,
        Failed,
    }

    [Header("Source")]
    public TimedChallengePlatform platform;

    [Header("Ring")]
    public float ringHeight = 5f;
    [Tooltip("How far below the rim the band's base sits once locked.")]
    public float ringBaseDrop = 1.0f;
    /// <summary>
    /// Texture offset added to the band's base map per second, multiplied by _windMul in Update.
    /// </summary>
    public float  ringScroll  = 0.12f;
    /// <summary>
    /// Multiplier on white for the band's base colour before urgency blends it toward edgeColor.
    /// </summary>
    [Range(0f, 4f)] public float ringIntensity = 1.4f;

    [Header("Colours (HDR)")]
    [ColorUsage(true, true)] public Color coreColor   = new Color(0.10f, 1.10f, 0.95f, 1f);
    [ColorUsage(true, true)] public Color edgeColor   = new Color(0.35f, 1.80f, 2.20f, 1f);
    [ColorUsage(true, true)] public Color accentColor = new Color(0.85f, 2.00f, 0.75f, 1f);
    [ColorUsage(true, true)] public Color sparkColor  = new Color(1.60f, 0.90f, 2.60f, 1f);

    [Header("Leaf orbits")]
    [Range(0, 8)] public int   orbitCount     = 6;
    /// <summary>
    /// Fractions of the boundary radius. Build ping-pongs between them across orbits, so the first
    /// and last orbits get the minimum and the middle one the maximum.
    /// </summary>
    public float orbitRadiusMin = 0.72f;
    public float orbitRadiusMax = 1.02f;
    /// <summary>
    /// Heights of the orbit pivots above this transform, spread linearly from the first orbit to
    /// the last.
    /// </summary>
    public float orbitHeightMin = 0.6f;
    public float orbitHeightMax = 3.4f;
    /// <summary>
    /// Degrees per second of pivot rotation. Odd-indexed orbits turn the opposite way.
    /// </summary>
    public float orbitSpeedMin  = 14f;
    public float orbitSpeedMax  = 26f;
    [Tooltip("Leaves per second per orbit. Keep low: the point is readable streams.")]
    public float leavesPerSecond = 2.2f;
    public float leafSize = 0.55f;

    [Header("Timing")]
    public float activateDuration = 1.2f;
    public float completeDuration = 1.5f;
    public float failDuration     = 0.6f;
    [Tooltip("Seconds remaining at which the energy starts to stir.")]
    public float stirAt   = 2.0f;
    [Tooltip("Seconds remaining at which it gets urgent.")]
    public float urgentAt = 1.0f;

    // ------------------------------------------------------------- assets
    [Header("Assets (assigned by setup)")]
    public Mesh ringMesh, discMesh;
    /// <summary>
    /// Must be assigned before Awake, since Build reads them once. The band and disc then use
    /// per-renderer instances of ringMaterial and discMaterial.
    /// </summary>
    public Material ringMaterial, discMaterial, sparkMaterial, leafMaterial;
    public Mesh leafMesh;

    // -------------------------------------------------------------- nodes
    Transform _root;
    /// <summary>
    /// _ringMat and _discMat come from .material, so colour and offset writes affect only this
    /// controller's band and disc.
    /// </summary>
    Transform _ring;     Renderer _ringR; Material _ringMat;
    Transform _disc;     Renderer _discR; Material _discMat;
    /// <summary>
    /// Parallel lists filled in the same loop: pivot i rotates at speed i and carries leaf system
    /// i.
    /// </summary>
    readonly List<Transform> _orbitPivots = new List<Transform>();
    readonly List<ParticleSystem> _orbits = new List<ParticleSystem>();
    readonly List<float> _orbitSpeeds = new List<float>();
    ParticleSystem _sparks;
    ParticleSystem _motes;

    /// <summary>
    /// _R is the boundary radius (18 without a platform), _rimY the transform's height, and
    /// _bottomY the lowest point of the island's renderer bounds.
    /// </summary>
    float _R, _rimY, _bottomY;
    /// <summary>
    /// Shared tempo for pivot rotation and texture scroll. The sequences and DriveActive write it,
    /// and Update reads it.
    /// </summary>
    float _windMul = 1f;

    /// <summary>
    /// _ringAlpha and _discAlpha are read by ApplyRing and ApplyDisc as the alpha of the colours
    /// they write.
    /// </summary>
    float _stateT, _ringAlpha, _discAlpha;
    /// <summary>
    /// Handle of the running sequence, so Play can stop it before starting another.
    /// </summary>
    Coroutine _seq;

    public VisualState State { get; private set; }

    /// <summary>
    /// Cached IDs for the base colour and base texture properties of the assigned materials,
    /// avoiding string lookups every frame.
    /// </summary>
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int BaseMapId   = Shader.PropertyToID("_BaseMap");

    void Awake()
    {
        // Returns before Build, so nothing is created in batch mode.
        if (Application.isBatchMode) { enabled = false; return; }
        // Falls back to a platform component on the same object.
        if (platform == null) platform = GetComponent<TimedChallengePlatform>();
        // Build must run before SetAll, which dereferences _root. SetAll with zero alphas leaves
        // the root hidden.
        Build();
        SetAll(0f, 0f, 0f);
    }

    void OnEnable()
    {
        // The events are static, so every platform's events arrive here. The handlers filter by
        // reference.
        TimedChallengePlatform.Activated += OnActivated;
        TimedChallengePlatform.Completed += OnCompleted;
        TimedChallengePlatform.Failed    += OnFailed;
    }

    void OnDisable()
    {
        // Unsubscribes so a disabled or destroyed controller is no longer called by the static
        // events.
        TimedChallengePlatform.Activated -= OnActivated;
        TimedChallengePlatform.Completed -= OnCompleted;
        TimedChallengePlatform.Failed    -= OnFailed;
    }

    /// <summary>
    /// Only the assigned platform starts a sequence. Events from other platforms are ignored.
    /// </summary>
    void OnActivated(TimedChallengePlatform p) { if (p == platform) Play(ActivateSeq());  }
    void OnCompleted(TimedChallengePlatform p) { if (p == platform) Play(CompleteSeq()); }
    void OnFailed(TimedChallengePlatform p)    { if (p == platform) Play(FailSeq());     }

    void Play(IEnumerator seq)
    {
        // Stopping first keeps two sequences from writing the same alphas. A stopped sequence
        // skips the code after its loop, so module values it changed keep what it last wrote.
        if (_seq != null) StopCoroutine(_seq);
        _seq = StartCoroutine(seq);
    }

    // --------------------------------------------------------------- update

    void Update()
    {
        // Once the platform is back to idle after a failure, clear the failed visuals.
        if (State == VisualState.Failed && platform != null &&
            platform.State == TimedChallengePlatform.ChallengeState.Inactive)
        {
            // After the failure sequence, the platform returning to its idle state hides
            // everything through SetAll.
            State = VisualState.Inactive;
            SetAll(0f, 0f, 0f);
        }

        // Only reached in Active, which ActivateSeq sets at its end.
        if (State == VisualState.Active) DriveActive();

        // Leaf trains orbit; wind picks up with urgency.
        for (int i = 0; i < _orbitPivots.Count; i++)
            _orbitPivots[i].Rotate(0f, _orbitSpeeds[i] * _windMul * Time.deltaTime, 0f, Space.Self);

        // The offset keeps accumulating without wrapping.
        if (_ringMat != null)
        {
            // Read-modify-write keeps the y offset and changes only x.
            Vector2 o = _ringMat.GetTextureOffset(BaseMapId);
            o.x += ringScroll * _windMul * Time.deltaTime;
            _ringMat.SetTextureOffset(BaseMapId, o);
        }
    }

    // ---------------------------------------------------------------- build
    // Everything is created once and reused.

    void Build()
    {
        // With no platform, everything is sized to a radius of 18.
        _R = platform != null ? platform.boundaryRadius : 18f;
        _rimY = transform.position.y;
        // Default bottom used when there is no island root or it has no renderers.
        _bottomY = _rimY - 20f;
        if (platform != null && platform.islandRoot != null)
        {
            // Size everything to the bottom of the island's rendered bounds.
            var rs = platform.islandRoot.GetComponentsInChildren<Renderer>();
            if (rs.Length > 0)
            {
                // Seeding from the first renderer rather than an empty Bounds stops the world
                // origin from being pulled into the box.
                Bounds b = rs[0].bounds;
                foreach (var r in rs) b.Encapsulate(r.bounds);
                _bottomY = b.min.y;
            }
        }

        _root = new GameObject("~ChallengeVisuals").transform;
        // Passing false keeps the root at this transform's local origin.
        _root.SetParent(transform, false);

        // ---- future band -------------------------------------------
        {
            var go = new GameObject("Ring");
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = ringMesh;
            _ringR = go.AddComponent<MeshRenderer>();
            _ringR.sharedMaterial = ringMaterial;
            _ringR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ringR.receiveShadows = false;
            _ringMat = _ringR.material;            // instance, so per-ring tinting is safe
            _ring = go.transform;
        }

        // ---- under-glow ---------------------------------------------
        {
            var go = new GameObject("UnderGlow");
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = discMesh;
            _discR = go.AddComponent<MeshRenderer>();
            _discR.sharedMaterial = discMaterial;
            _discR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _discR.receiveShadows = false;
            _discMat = _discR.material;
            _disc = go.transform;
            // Placed in world space 0.6 below the island's bottom, centred on this transform.
            _disc.position = new Vector3(transform.position.x, _bottomY - 0.6f, transform.position.z);
        }

        // ---- edge sparks ---------------------------------------------
        _sparks = MakeParticles("EdgeSparks", _root);
        {
            var m = _sparks.main;
            m.startLifetime = 2.2f;
            m.startSpeed = 0f;                        // position comes from the modules below
            m.startSize = 0.22f;
            m.startColor = sparkColor;
            // Local simulation, so sparks move with the root.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.maxParticles = 160;
            var e = _sparks.emission; e.rateOverTime = 28f;
            var s = _sparks.shape;
            s.shapeType = ParticleSystemShapeType.Circle;
            // A circle of the boundary radius with thickness 0.02 emits only near the rim.
            s.radius = _R;
            s.radiusThickness = 0.02f;
            s.arc = 360f;
            var v = _sparks.velocityOverLifetime;
            v.enabled = true;
            v.orbitalY = 0.35f;                       // lazy drift around the rim
            v.space = ParticleSystemSimulationSpace.Local;
            var c = _sparks.colorOverLifetime;
            c.enabled = true;
            var grad = new Gradient();
            // Fades in over the first quarter of life, holds, and fades out from 70%.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                        new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            c.color = grad;
            var r = _sparks.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = sparkMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // Lifts the spark ring 0.9 above the rim.
            _sparks.transform.localPosition = new Vector3(0f, 0.9f, 0f);
        }

        // ---- lazy background motes (bottom of island -> upward) ----
        _motes = MakeParticles("RisingMotes", _root);
        {
            var m = _motes.main;
            m.startLifetime = 5.5f;
            m.startSpeed = 0f;
            m.startSize = 0.18f;
            // Each mote picks a random colour between the two.
            m.startColor = new ParticleSystem.MinMaxGradient(coreColor, accentColor);
            // World space, so motes stay where emitted and climb at 2.4 to 4.2 units per second.
            // Over 5.5 seconds that is about 13 to 23 units.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 200;
            var e = _motes.emission; e.rateOverTime = 22f;
            var s = _motes.shape;
            s.shapeType = ParticleSystemShapeType.Circle;
            // Emits 0.6 beyond the boundary radius, in a band 0.15 thick.
            s.radius = _R + 0.6f;
            s.radiusThickness = 0.15f;
            var v = _motes.velocityOverLifetime;
            v.enabled = true;
            v.y = new ParticleSystem.MinMaxCurve(2.4f, 4.2f);
            v.space = ParticleSystemSimulationSpace.World;
            var c = _motes.colorOverLifetime;
            c.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.3f), new GradientAlphaKey(0f, 1f) });
            c.color = grad;
            _motes.GetComponent<ParticleSystemRenderer>().sharedMaterial = sparkMaterial;
            // Set in world space one unit above the island's bottom.
            _motes.transform.position = new Vector3(transform.position.x, _bottomY + 1f, transform.position.z);
        }

        // ---- leaf trains ---------------------------------------------
        for (int i = 0; i < orbitCount; i++)
        {
            // f spreads the orbits over 0 to 1. With 6 orbits, i = 2 gives f = 0.4: radius factor
            // PingPong(0.8) = 0.8, so 0.96 of _R, height 1.72 and speed PingPong(1.2) = 0.8, so
            // 23.6 degrees per second, positive since i is even.
            float f = orbitCount > 1 ? (float)i / (orbitCount - 1) : 0f;
            float radius = _R * Mathf.Lerp(orbitRadiusMin, orbitRadiusMax, Mathf.PingPong(f * 2f, 1f));
            float height = Mathf.Lerp(orbitHeightMin, orbitHeightMax, f);
            float speed  = Mathf.Lerp(orbitSpeedMin, orbitSpeedMax, Mathf.PingPong(f * 3f, 1f))
                         * (i % 2 == 0 ? 1f : -1f);

            var pivot = new GameObject("Orbit_" + i).transform;
            pivot.SetParent(_root, false);
            pivot.localPosition = new Vector3(0f, height, 0f);
            // Pivots are spread evenly around the circle plus 23 degrees. With orbitCount zero the
            // loop never runs, so the division is never reached.
            pivot.localRotation = Quaternion.Euler(0f, i * (360f / orbitCount) + 23f, 0f);
            _orbitPivots.Add(pivot);
            _orbitSpeeds.Add(speed);

            var ps = MakeParticles("Leaves", pivot);
            var m = ps.main;
            m.startLifetime = 9f;
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(leafSize * 0.75f, leafSize * 1.2f);
            m.startRotation3D = true;
            // Each particle starts at its own attitude.
            m.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            m.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            m.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // Local space, so the leaves travel with the rotating orbit pivot.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            // At 2.2 leaves per second and a 9-second lifetime, about 20 are alive, under this cap
            // of 40.
            m.maxParticles = 40;
            // Mint-leaning white.
            m.startColor = new Color(0.92f, 1.0f, 0.88f, 1f);
            var e = ps.emission; e.rateOverTime = leavesPerSecond;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = radius;
            sh.radiusThickness = 0.06f;
            sh.arc = 360f;
            var n = ps.noise;
            n.enabled = true;
            n.strength = 0.35f;
            n.frequency = 0.25f;
            n.scrollSpeed = 0.3f;
            n.quality = ParticleSystemNoiseQuality.Low;
            var ro = ps.rotationOverLifetime;
            ro.enabled = true;
            ro.separateAxes = true;
            // Each leaf spins at a random rate per axis.
            ro.x = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            ro.y = new ParticleSystem.MinMaxCurve(-1.6f, 1.6f);
            ro.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            var c = ps.colorOverLifetime;
            c.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                        new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) });
            c.color = grad;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = leafMesh;
            r.sharedMaterial = leafMaterial;
            // Aligns leaf meshes to the particle system's local space.
            r.alignment = ParticleSystemRenderSpace.Local;
            _orbits.Add(ps);
        }

        // Built hidden. SetAll or ActivateSeq shows it.
        _root.gameObject.SetActive(false);
    }

    static ParticleSystem MakeParticles(string name, Transform parent)
    {
        // Returns a looping system that does not play on awake, with zero emission, stopped and
        // cleared. Callers set their own rate, and Toggle starts it.
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = true;
        var e = ps.emission; e.rateOverTime = 0f;
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return ps;
    }

    // ------------------------------------------------------------ apply

    void SetAll(float ringAlpha, float discAlpha, float ringGrow)
    {
        // Stores both alphas, then applies them with full radial and no urgency.
        _ringAlpha = ringAlpha;
        _discAlpha = discAlpha;
        ApplyRing(ringGrow, 1f, 0f);
        ApplyDisc(1f);
        // The root is active only while either alpha exceeds 0.001, so SetAll(0, 0, x) hides
        // everything.
        bool on = ringAlpha > 0.001f || discAlpha > 0.001f;
        if (_root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
    }

    /// grow 0..1 fills the band outward, then upward; radial scales its width.
    void ApplyRing(float grow, float radial, float urgency)
    {
        // Guard for calls before Build has created the band.
        if (_ring == null) return;
        // Out first, up second, so the band reads as filling up.
        float outPhase = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(grow / 0.7f));
        float upPhase  = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((grow - 0.7f) / 0.3f));
        float top    = Mathf.Lerp(_bottomY + 0.5f, _rimY + ringHeight - ringBaseDrop, outPhase);
        float bottom = Mathf.Lerp(_bottomY, _rimY - ringBaseDrop, upPhase);
        // A floor of 0.05 keeps the y scale above zero if top meets bottom.
        float height = Mathf.Max(top - bottom, 0.05f);
        float rPos   = Mathf.Lerp(0.25f, 1f, outPhase) * radial;
        // Set in world space at the band's bottom. The y scale is its height, and x and z are the
        // radius.
        _ring.position   = new Vector3(transform.position.x, bottom, transform.position.z);
        _ring.localScale = new Vector3(_R * rPos, height, _R * rPos);
        // The edge colour takes over with urgency.
        Color c = Color.white * ringIntensity;
        // At urgency 1 the colour is 60% of the way to the boosted edge colour.
        c = Color.Lerp(c, edgeColor * 1.15f, urgency * 0.6f);
        // Alpha comes from _ringAlpha, not from grow.
        c.a = _ringAlpha;
        _ringMat.SetColor(BaseColorId, c);
    }

    void ApplyDisc(float radial)
    {
        if (_disc == null) return;
        // With _R 18 and radial 1, the disc scales to 20.5.
        float s = (_R + 2.5f) * radial;
        _disc.localScale = new Vector3(s, 1f, s);
        Color c = coreColor; c.a = _discAlpha;
        _discMat.SetColor(BaseColorId, c);
    }

    void SetEmission(bool sparks, bool motes, bool leaves)
    {
        // Each Toggle only starts or stops when the system's emitting state differs, so repeated
        // calls are harmless.
        Toggle(_sparks, sparks);
        Toggle(_motes, motes);
        foreach (var o in _orbits) Toggle(o, leaves);
    }

    static void Toggle(ParticleSystem ps, bool on)
    {
        if (ps == null) return;
        // Stopping with StopEmitting lets live particles finish rather than clearing them.
        if (on && !ps.isEmitting) ps.Play(true);
        else if (!on && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    // ---------------------------------------------------------- ambient

    void DriveActive()
    {
        // Without a platform, 99 seconds keeps stir and urgent at 0.
        float remaining = platform != null ? platform.TimeRemaining : 99f;
        // With defaults stirAt 2 and urgentAt 1: remaining 1.5 gives stir 0.5 and urgent 0.
        // Remaining 0.5 gives stir 1 and urgent 0.5, so _windMul is 1 + 0.8 + 0.6 = 2.4.
        float stir   = stirAt > urgentAt ? 1f - Mathf.Clamp01((remaining - urgentAt) / (stirAt - urgentAt)) : 0f;
        float urgent = urgentAt > 0f     ? 1f - Mathf.Clamp01(remaining / urgentAt) : 0f;

        // Calm: slow breath. Mid: orbit tempo rises gently. Urgent: faster, brighter.
        float breath = 1f + 0.05f * Mathf.Sin(Time.time * 1.6f);
        // At full urgency, alpha swings up to 22% higher at a fast rate.
        float flicker = 1f + urgent * 0.22f * Mathf.Abs(Mathf.Sin(Time.time * 9f));
        _ringAlpha = 0.85f * breath * flicker;
        _windMul = 1f + stir * 0.8f + urgent * 1.2f;
        ApplyRing(1f, 1f, stir * 0.5f + urgent * 0.5f);
        ApplyDisc(1f);
        _discAlpha = 0.35f + urgent * 0.35f;

        // In the last quarter second, k runs from 0 to 1. At 0.1 seconds left, k = 0.6, pulling
        // alpha 60% toward 1.6 and widening the band by 1.8%.
        if (remaining > 0f && remaining < 0.25f)
        {
            // Final beat: brief flare before the end.
            float k = 1f - remaining / 0.25f;
            _ringAlpha = Mathf.Lerp(_ringAlpha, 1.6f, k);
            ApplyRing(1f, 1f + 0.03f * k, 1f);
        }
    }

    // -------------------------------------------------------- transitions

    IEnumerator ActivateSeq()
    {
        State = VisualState.Activating;
        _root.gameObject.SetActive(true);
        // Wind starts at 0.4 and eases to 1 in the last tenth.
        _windMul = 0.4f;
        SetEmission(false, true, false);    // motes only; the rest joins at the end

        float t = 0f;
        while (t < activateDuration)
        {
            // Timeline in u: disc alpha reaches 0.75 by 0.17, disc width grows from 0.15 to 1 over
            // 0.15 to 0.45, band alpha reaches 0.85 by 0.58, and growth spans 0.28 to 1.
            float u = t / activateDuration;
            // base pool first, then the band fills up and out around it
            _discAlpha = Mathf.SmoothStep(0f, 0.75f, Mathf.Clamp01(u / 0.17f));
            float disc = Mathf.SmoothStep(0.15f, 1f, Mathf.Clamp01((u - 0.15f) / 0.3f));
            ApplyDisc(disc);
            float grow = Mathf.Clamp01((u - 0.28f) / 0.72f);
            _ringAlpha = Mathf.SmoothStep(0f, 0.85f, Mathf.Clamp01((u - 0.28f) / 0.3f));
            ApplyRing(grow, 1f, 0f);
            // spark halo appears as the band nears the end of its growth
            if (u > 0.78f) Toggle(_sparks, true);
            // leaf trains near the end, so nothing pops
            if (u > 0.9f)
            {
                // Called every frame past 0.9, which Toggle's emitting check makes harmless.
                SetEmission(true, true, true);
                _windMul = Mathf.Lerp(0.4f, 1f, (u - 0.9f) / 0.1f);
            }
            // the pool settles down as the band takes over
            if (u > 0.7f) _discAlpha = Mathf.Lerp(0.75f, 0.35f, (u - 0.7f) / 0.3f);
            // u never reaches 1 inside the loop. The values after it give the end state.
            t += Time.deltaTime;
            yield return null;
        }
        // Setting Active hands control to DriveActive from the next Update.
        _windMul = 1f;
        SetEmission(true, true, true);
        State = VisualState.Active;
    }

    IEnumerator CompleteSeq()
    {
        State = VisualState.Completing;
        float t = 0f;
        // Settle: leaves stop being fed and fall away under growing gravity.
        foreach (var ps in _orbits)
        {
            // Zeroing the rate while the systems keep playing lets existing leaves live out their
            // lifetime.
            var e = ps.emission; e.rateOverTime = 0f;   // stop feeding, let them fall
        }
        Toggle(_motes, false);

        while (t < completeDuration)
        {
            float u = t / completeDuration;
            // A pulse that develops and dies, plus a lift of the band.
            float pulse = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u / 0.15f))
                        * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - 0.3f) / 0.4f)));
            _ringAlpha = 0.85f + pulse * 0.9f;
            // Wind starts at 3.5 times and eases to a stop.
            _windMul = Mathf.Lerp(3.5f, 0f, Mathf.SmoothStep(0f, 1f, u));
            var svv = _sparks.velocityOverLifetime;
            // Negative radial velocity pulls sparks inward, more strongly as u grows.
            svv.radial = -6f * u;
            // The band narrows in the second half.
            float rRadial = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - 0.45f) / 0.55f));
            ApplyRing(1f, Mathf.Max(rRadial, 0.02f), 0f);
            _ring.position += Vector3.up * (2.5f * Time.deltaTime * u);
            // The disc fades linearly from 0.35 to zero.
            _discAlpha = 0.35f * (1f - u);
            ApplyDisc(1f);
            if (u > 0.6f)
            {
                float fade = (u - 0.6f) / 0.4f;            // linger, then dissipate
                // The band's alpha reaches zero over the last 40%.
                _ringAlpha *= (1f - fade);
            }
            foreach (var ps in _orbits)
            {
                var m = ps.main;
                // Gravity on the leaves grows to 0.25 by the end.
                m.gravityModifier = new ParticleSystem.MinMaxCurve(0.25f * u);
            }
            t += Time.deltaTime;
            yield return null;
        }
        // Reset the modified modules before anything next uses the systems.
        var v = _sparks.velocityOverLifetime; v.radial = 0f;
        foreach (var ps in _orbits)
        {
            var m = ps.main; m.gravityModifier = 0f;
            // Restores the leaf rate zeroed at the start, so a later activation emits again.
            var e = ps.emission; e.rateOverTime = leavesPerSecond;
        }
        SetEmission(false, false, false);
        _windMul = 1f;
        State = VisualState.Completed;
        // Both alphas are zero, so SetAll hides the root.
        SetAll(0f, 0f, 1f);
    }

    IEnumerator FailSeq()
    {
        State = VisualState.Failing;
        float t = 0f;
        // Stop orbit/ambient emission immediately.
        foreach (var ps in _orbits)
        {
            var e = ps.emission; e.rateOverTime = 0f;
        }
        Toggle(_motes, false);
        // Sparks also stop here, unlike in the completion sequence.
        Toggle(_sparks, false);

        while (t < failDuration)
        {
            float u = t / failDuration;
            // A fast flash in, then a faint irregular flicker as the ring drains.
            float flash = u < 0.25f ? Mathf.SmoothStep(0f, 1f, u / 0.25f)
                                    : 1f - Mathf.SmoothStep(0f, 1f, (u - 0.25f) / 0.75f);
            // After 35%, Perlin noise sampled at a fast time rate switches alpha between full and
            // a quarter.
            float flick = u > 0.35f ? (Mathf.PerlinNoise(Time.time * 40f, 0f) > 0.45f ? 1f : 0.25f) : 1f;
            // The last factor fades everything to zero over the second half.
            _ringAlpha = (0.85f + flash * 1.1f) * flick * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - 0.5f) / 0.5f)));
            _windMul = Mathf.Lerp(3f, 0.2f, Mathf.SmoothStep(0f, 1f, u));
            // Full urgency gives the band its edge-coloured tint.
            ApplyRing(1f, 1f, 1f);
            _ring.position += Vector3.down * (6f * Time.deltaTime * u);
            _discAlpha = 0.7f * (1f - u);
            ApplyDisc(1f);
            foreach (var ps in _orbits)
            {
                // Leaf noise grows from 0.35 to 3.35 and gravity to 0.6, scattering the leaves.
                var n = ps.noise; n.strength = new ParticleSystem.MinMaxCurve(0.35f + u * 3f);
                var m = ps.main; m.gravityModifier = new ParticleSystem.MinMaxCurve(0.6f * u);
            }
            t += Time.deltaTime;
            yield return null;
        }
        foreach (var ps in _orbits)
        {
            // Puts back the noise, gravity and rate values Build set.
            var n = ps.noise; n.strength = new ParticleSystem.MinMaxCurve(0.35f);
            var m = ps.main; m.gravityModifier = 0f;
            var e = ps.emission; e.rateOverTime = leavesPerSecond;
        }
        SetEmission(false, false, false);
        _windMul = 1f;
        State = VisualState.Failed;
        _ringAlpha = 0f; _discAlpha = 0f;
        ApplyRing(1f, 1f, 0f);
        ApplyDisc(1f);
        // Hold the failed state briefly, then hide the visuals.
        yield return new WaitForSeconds(3f);
        if (State == VisualState.Failed) _root.gameObject.SetActive(false);
    }
}
