using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The respawn PRESENTATION, the same for every respawn path.
///   1. SNAP   : a soft-light puff and drifting sparkles at the body plus the respawn cue,
///               AND the body vanishes so the snap can't be read as the body relocating.
///   2. HIDDEN : the body stays hidden for hiddenTime while the puff breathes.
///   3. ARRIVE : the body reappears with an expanding ring, a burst of slim light streaks,
///               a star shower and a core flare.
/// Input can be suspended for the whole sequence, so the player cannot steer through a
/// body that is still invisible.
/// Every player listens to the Respawned event; only the local owner plays it.
/// </summary>
[DisallowMultipleComponent]
public class RespawnPresentation : MonoBehaviour
{
    [SerializeField] float hiddenTime = 1.4f;
    [SerializeField] float totalTime = 2.0f;
    [SerializeField] Color lightColour = new Color(0.65f, 0.85f, 1f, 1f);

    [SerializeField] Material glowMat;
    [SerializeField] Material starMat;
    [SerializeField] Material ringMat;
    [SerializeField] Material streakMat;

    ParticleSystem _core, _motes, _ring, _streaks, _stars;
    Renderer[] _body;
    PlayerController _pc;
    BeaconCheckpoints _cp;
    bool _playing;
    readonly List<InputAction> _suspended = new List<InputAction>();

    /// True while a respawn sequence is running.
    public bool IsPlaying { get { return _playing; } }

    void Awake()
    {
        _pc = GetComponent<PlayerController>();
        // Missing layer returns -1, and then only skinned renderers count as body.
        int charLayer = LayerMask.NameToLayer("CharacterMesh");
        var found = new List<Renderer>();
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            if (r is SkinnedMeshRenderer || (charLayer >= 0 && r.gameObject.layer == charLayer))
                found.Add(r);
        _body = found.ToArray();
        Build();
    }

    void Start()
    {
        _cp = Object.FindAnyObjectByType<BeaconCheckpoints>();
        // Plays only for the local owner (checked at the respawn: ownership resolves in the first Update),
        // so remote players never lock this client's input.
        if (_cp != null && _pc != null) _cp.Respawned += OnRespawned;
    }

    void OnDestroy()
    {
        if (_cp != null) _cp.Respawned -= OnRespawned;
        // Restoring in OnDestroy covers the sequence being interrupted before it re-enables the
        // actions itself.
        RestoreInput();                  // never strand input if torn down mid-effect
    }

    void OnRespawned(int _) { if (_pc.IsLocalOwner) Play(gateInput: true); }

    /// Run the shared presentation. gateInput=true suspends player input for the whole
    /// sequence so the body can't be steered while still invisible.
    public void Play(bool gateInput)
    {
        // A respawn during a running sequence is ignored, not queued.
        if (_playing) return;
        StartCoroutine(Sequence(gateInput));
    }

    IEnumerator Sequence(bool gateInput)
    {
        _playing = true;

        // BEAT 1, SNAP: vanish + the puff = ONE event, perceived as a blink to elsewhere.
        SetBody(false);
        if (gateInput) SuspendInput();

        TELVOVIO.Audio.GameplayAudio.PlayFor(_pc, "respawn", transform.position + Vector3.up);   // the respawn SFX

        Vector3 center = transform.position + Vector3.up * 0.95f;
        _core.transform.position = center;
        _motes.transform.position = center;
        var coreEm = _core.emission; coreEm.enabled = true; _core.Play();
        var moteEm = _motes.emission; moteEm.enabled = true; _motes.Play();

        // The core puff grows gently from 0.6 to 1.6 over the hidden window and follows the
        // body's position, with the sparkle cloud around it.
        float t = 0f;
        while (t < hiddenTime)
        {
            float k = t / hiddenTime;
            var core = _core.main;
            // Example: halfway through hiddenTime SmoothStep gives 0.5, so the start size is 1.1.
            core.startSize = Mathf.Lerp(0.6f, 1.6f, Mathf.SmoothStep(0f, 1f, k));
            // The centre is re-read every frame because the body can be moved to the respawn point
            // during the hidden window.
            center = transform.position + Vector3.up * 0.95f;
            _core.transform.position = center;
            _motes.transform.position = center;
            t += Time.deltaTime;
            yield return null;
        }
        coreEm.enabled = false;
        moteEm.enabled = false;          // let the live puff/sparkles fade out on their own

        // BEAT 2, ARRIVE: body materialises + expanding ring + streak burst + stars.
        SetBody(true);
        _ring.transform.position = transform.position + Vector3.up * 0.06f;
        _ring.Emit(1);                   // the ring scales up and fades over its lifetime
        _streaks.transform.position = transform.position + Vector3.up * 0.10f;
        _streaks.Emit(22);               // light streak burst at the feet
        _stars.transform.position = center;
        _stars.Emit(14);                 // star shower
        _core.transform.position = center;
        var core2 = _core.main;          // small core flare on landing
        core2.startSize = 3.2f;
        _core.Emit(1);

        // With the defaults the arrival beat lasts 0.6 s; a total shorter than hiddenTime ends at
        // once.
        yield return new WaitForSeconds(Mathf.Max(0f, totalTime - hiddenTime));

        if (gateInput) RestoreInput();
        _playing = false;
    }

    void SetBody(bool on)
    {
        foreach (var r in _body) if (r != null) r.enabled = on;
    }

    void SuspendInput()
    {
        if (_pc == null) return;
        // Reflection picks up every InputActionReference field on PlayerController, private ones
        // included, so a newly added action is gated with no change here.
        foreach (var f in typeof(PlayerController).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (f.FieldType != typeof(InputActionReference)) continue;
            var r = f.GetValue(_pc) as InputActionReference;
            // Only actions enabled now are disabled and recorded, so RestoreInput never enables
            // one that was already off.
            if (r == null || r.action == null || !r.action.enabled) continue;
            r.action.Disable();
            _suspended.Add(r.action);
        }
    }

    void RestoreInput()
    {
        foreach (var a in _suspended) if (a != null) a.Enable();
        _suspended.Clear();
    }

    void Build()
    {
        // Core puff: small and dense, no speed so it hangs at the body; its size breathes
        // over the hidden window.
        _core = Sys("~Respawn_Core", glowMat, 4, 0.9f, 0.9f, lightColour, 0, 0);
        var coreEm = _core.emission; coreEm.rateOverTime = 3f; coreEm.enabled = false;
        var coreSh = _core.shape; coreSh.shapeType = ParticleSystemShapeType.Sphere; coreSh.radius = 0.02f;
        var coreM = _core.main; coreM.startSize = 1f; coreM.startRotation = 0f;
        var coreSoL = _core.sizeOverLifetime; coreSoL.enabled = true;
        coreSoL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.7f, 1, 1.15f));

        // Drifting sparkles: a cloud around the body that drifts inward and twinkles,
        // so the glow does not read as one faint static disc.
        _motes = Sys("~Respawn_Motes", glowMat, 80, 0.9f, 1.3f, lightColour, -1.9f, -1.3f);
        var moteEm = _motes.emission; moteEm.rateOverTime = 44f; moteEm.enabled = false;
        var moteSh = _motes.shape; moteSh.shapeType = ParticleSystemShapeType.Sphere; moteSh.radius = 2.2f; moteSh.radiusThickness = 0.25f;
        var moteM = _motes.main; moteM.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
        var moteSoL = _motes.sizeOverLifetime; moteSoL.enabled = true;
        moteSoL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.3f, 1, 1f));
        var moteNo = _motes.noise; moteNo.enabled = true;
        moteNo.strength = 0.25f; moteNo.frequency = 0.6f;

        // Expanding ring: one flat billboarded ring that scales up and fades once it's
        // emitted on arrival.
        _ring = Sys("~Respawn_Ring", ringMat, 4, 0.45f, 0.45f, lightColour, 0, 0);
        _ring.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        var ringM = _ring.main; ringM.startSize = 1.2f;
        var ringSoL = _ring.sizeOverLifetime; ringSoL.enabled = true;
        ringSoL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.3f, 1, 3.2f));

        // Streaks: slim velocity-stretched particles flung out of a narrow cone on landing.
        _streaks = Sys("~Respawn_Streaks", streakMat, 30, 0.35f, 0.55f, new Color(0.85f, 0.95f, 1f, 0.9f), 5f, 8f);
        var stkSh = _streaks.shape; stkSh.shapeType = ParticleSystemShapeType.Cone; stkSh.angle = 10f; stkSh.radius = 0.25f;
        _streaks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);   // cone axis -> up
        var stkR = _streaks.GetComponent<ParticleSystemRenderer>();
        stkR.renderMode = ParticleSystemRenderMode.Stretch;
        stkR.velocityScale = 0.09f;
        stkR.lengthScale = 2.4f;
        var stkM = _streaks.main; stkM.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
        stkM.gravityModifier = -0.4f;
        var stkSoL = _streaks.sizeOverLifetime; stkSoL.enabled = true;
        stkSoL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 1f, 1, 0.1f));

        _stars = Sys("~Respawn_Stars", starMat, 30, 0.5f, 0.8f, new Color(0.9f, 0.97f, 1f, 1f), 2f, 3.5f);
        var starSh = _stars.shape; starSh.shapeType = ParticleSystemShapeType.Sphere; starSh.radius = 0.3f;
        var starM = _stars.main; starM.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
        starM.gravityModifier = 0.25f;
        var starSoL = _stars.sizeOverLifetime; starSoL.enabled = true;
        starSoL.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 1f, 1, 0.15f));
        var st = _stars.rotationOverLifetime; st.enabled = true;
        st.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

        // ring, streaks and stars run with no emission rate; they only fire on the arrival beat.
        foreach (var ps in new[] { _ring, _streaks, _stars }) ps.Play();
    }

    ParticleSystem Sys(string name, Material mat, int max, float lifeMin, float lifeMax, Color c, float spdMin, float spdMax)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        var m = ps.main;
        // Loop stays on so the core and motes keep emitting until their emission module is
        // switched off.
        m.loop = true; m.playOnAwake = false; m.maxParticles = max;
        m.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        m.startSpeed = new ParticleSystem.MinMaxCurve(spdMin, spdMax);
        m.startColor = c;
        // World space keeps released particles where they spawned when the player moves.
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        var e = ps.emission; e.rateOverTime = 0f;
        var col = ps.colorOverLifetime; col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.material = mat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return ps;
    }
}
