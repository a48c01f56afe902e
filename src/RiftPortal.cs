/*
 * Builds a runtime doorway effect out of generated child objects: a disk mesh, a rim quad, line
 * arcs, two backdrop quads and three particle systems. LateUpdate drives the effect each frame.
 * One Openness value in 0..1, set through SetOpenness, scales and shows the body, feeds the _Open
 * shader property, scales the backdrops and multiplies the per-second emission rates. Open and
 * Close run one easing coroutine at a time, and Pulse and the opening animation raise a flare
 * value that LateUpdate decays back to zero and pushes into the materials. Generated meshes and
 * material copies are kept in _owned and destroyed with the component, and Awake builds nothing
 * outside play mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// A blue rift hanging in the air: an open doorway with a burning rim, lightning over the
/// rim, sparks flung off it, sky fragments torn loose and pulled in, and energy motes
/// spiralling into the throat. Sealed or open (Open/Close), flared by Pulse. Editable in the editor.
///
/// Seen from behind (voidVisibleFromBehind off) only the burning rim shows, so a camera
/// following the runner out is not blinded by the back of the doorway. SetDestination
/// shows the place on the far side through the doorway.
/// </summary>
[ExecuteAlways]
[SelectionBase]
[DefaultExecutionOrder(32000)]
public class RiftPortal : MonoBehaviour
{
    [Header("Look")]
    public Material portalMaterial;
    public Material rimMaterial;
    [Tooltip("The lightning over the rim (a line material).")]
    public Material crackMaterial;
    public Material glowMaterial;
    public Material shardMaterial;
    public Material bruiseMaterial;

    [Header("Shape")]
    [Tooltip("Diameter of the doorway (m). The rim, waves, halo and particles all scale from it.")]
    public float height = 56f;
    /// <summary>
    /// Seeds the System.Random created in Awake, which only Rand draws from; arcs and particles use
    /// UnityEngine.Random instead, so they differ between runs.
    /// </summary>
    public int seed = 7;

    [Header("Energy")]
    [Range(0, 8)] public int arcCount = 4;
    [Tooltip("Sparks flung off the rim, per second.")] public float sparkRate = 70f;
    [Tooltip("Sky fragments torn loose and pulled in, per second.")] public float shardRate = 6f;
    [Tooltip("Energy motes spiralling into the throat, per second.")] public float moteRate = 18f;
    public Color arcColor = new Color(0.65f, 0.95f, 1f);
    public Color sparkColor = new Color(1f, 0.6f, 1f);
    /// <summary>
    /// The alpha is only a base: UpdateBackdrops scales it by openness, breathing, flare and the
    /// square of camera nearness before it reaches the halo.
    /// </summary>
    public Color haloColor = new Color(0.5f, 0.12f, 1f, 0.14f);
    /// <summary>
    /// The alpha is scaled by openness and by a 0.5 to 1 nearness factor in UpdateBackdrops.
    /// </summary>
    public Color bruiseColor = new Color(0.06f, 0f, 0.12f, 0.8f);
    public Color skyColor = new Color(0.72f, 0.86f, 1f);

    [Header("Behaviour")]
    public bool faceCamera = true;
    [Tooltip("Open from the start (the entrance). Off: sealed until Open() is called (the exit).")]
    public bool startOpen = true;
    [Tooltip("Off for an exit: seen from behind, only the burning rim shows, so a camera following the runner out is not blinded by the back of the doorway.")]
    public bool voidVisibleFromBehind = true;
    [Tooltip("Show the destination through the doorway (set it with SetDestination). Costs a second camera render of the doorway's patch of screen while it is in view.")]
    public bool showDestination = true;

    /// <summary>
    /// Registry of live play-mode portals: added at the end of Awake and removed in OnDestroy, so
    /// edit-mode and batch-mode instances never join it.
    /// </summary>
    internal static readonly List<RiftPortal> Live = new List<RiftPortal>();
    /// <summary>
    /// Property IDs are hashed once here and shared by every portal, instead of passing strings on
    /// each SetFloat.
    /// </summary>
    static readonly int OpenId   = Shader.PropertyToID("_Open");
    static readonly int FlareId  = Shader.PropertyToID("_Flare");
    static readonly int FadeId   = Shader.PropertyToID("_Fade");
    static readonly int ReachId  = Shader.PropertyToID("_Reach");
    static readonly int CullId   = Shader.PropertyToID("_Cull");
    static readonly int ColorId  = Shader.PropertyToID("_Color");

    /// <summary>
    /// Always clamped to 0..1, even while the opening ease overshoots and the body itself is scaled
    /// past 1.
    /// </summary>
    public float Openness { get; private set; }
    public Vector3 Throat => transform.position;
    float R => height * 0.5f;
    /// <summary>
    /// Falls back to this object's transform whenever _root is null.
    /// </summary>
    Transform Root => _root != null ? _root : transform;

    /// <summary>
    /// Meshes and material copies made by this instance; OnDestroy destroys them, but not the
    /// shared static quad and shard meshes.
    /// </summary>
    readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
    Transform _root, _body;
    MeshRenderer _surface, _rim;
    readonly List<LineRenderer> _arcs = new List<LineRenderer>();
    Material _surfaceMat, _rimMat;
    MeshRenderer _halo, _bruise;
    MaterialPropertyBlock _haloBlock, _bruiseBlock;
    /// <summary>
    /// Starts empty and is filled in Awake after Build, so it includes the generated children,
    /// inactive ones too.
    /// </summary>
    internal Renderer[] OwnRenderers = new Renderer[0];
    ParticleSystem _shards, _motes, _sparks;
    Vector3[] _ring;
    /// <summary>
    /// Fractional particle counts carried between frames so that low rates still emit; _nextArcAt
    /// is the Time.time of the next arc reshuffle.
    /// </summary>
    float _shardDebt, _moteDebt, _sparkDebt, _nextArcAt;
    /// <summary>
    /// Extra brightness, set by Pulse and by opening, that LateUpdate decays toward zero at 1.6 per
    /// second; from 1.4 it takes 0.875 s.
    /// </summary>
    float _flare;
    /// <summary>
    /// The running Open or Close coroutine, or null; Restart stops it before starting a new one.
    /// </summary>
    Coroutine _anim;
    System.Random _rng;
    RiftPortalView _view;

    bool _hasDestination;
    Vector3 _destPos;
    Quaternion _destRot = Quaternion.identity;

    void Awake()
    {
        // With ExecuteAlways, Awake also runs in the editor, but nothing is built there, so edit
        // mode shows only this object.
        if (!Application.isPlaying) return;
        // Disabling the component in batch mode also keeps LateUpdate from running.
        if (Application.isBatchMode) { enabled = false; return; }
        _rng = new System.Random(seed);
        Build(particles: true);
        // This must come after Build, because SetOpenness returns early while _body is still null.
        SetOpenness(startOpen ? 1f : 0f);
        OwnRenderers = GetComponentsInChildren<Renderer>(true);
        Live.Add(this);
        // The view is created only when there is a surface material copy to hand it, so a missing
        // portalMaterial means no destination view.
        if (showDestination && _surfaceMat != null) _view = new RiftPortalView(_surfaceMat);
    }

    void OnDestroy()
    {
        if (!Application.isPlaying) return;
        Live.Remove(this);
        _view?.Dispose();
        // The null check skips objects that have already been destroyed elsewhere.
        foreach (var o in _owned) if (o != null) Destroy(o);
    }

    void OnEnable() { }

    /// <summary>
    /// The view is released on disable but disposed only in OnDestroy, so re-enabling keeps the
    /// same instance.
    /// </summary>
    void OnDisable() => _view?.Release();

    // ---------- public API ----------

    /// <summary>
    /// The place this doorway leads to, facing along forward. Needs showDestination.
    /// </summary>
    public void SetDestination(Vector3 position, Vector3 forward)
    {
        // A near-zero forward would give LookRotation no direction, so it falls back to world
        // forward.
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        SetDestination(position, Quaternion.LookRotation(forward, Vector3.up));
    }

    /// <summary>
    /// The place this doorway leads to, with a given rotation.
    /// </summary>
    public void SetDestination(Vector3 position, Quaternion rotation)
    {
        // This only stores the pose; LateUpdate passes it to the view each frame while
        // _hasDestination is set.
        _destPos = position;
        _destRot = rotation;
        _hasDestination = true;
    }

    public void ClearDestination() => _hasDestination = false;

    /// <summary>Opening is eased with an overshoot: starts with a push, ends slightly settled.</summary>
    public void Open(float seconds = 0.45f)  => Restart(Animate(Openness, 1f, seconds, opening: true));
    /// <summary>
    /// Closing uses a plain a² ease with no overshoot: slow at first, fastest at the end.
    /// </summary>
    public void Close(float seconds = 0.6f)  => Restart(Animate(Openness, 0f, seconds, opening: false));

    public void Pulse(float strength = 1f) // the thing falls in: the doorway roars and sparks fly
    {
        // Max keeps a weaker pulse from cutting short a stronger flare that is still decaying.
        _flare = Mathf.Max(_flare, strength);
        EmitMotes(Mathf.RoundToInt(30 * strength), 1.8f);
        EmitSparks(Mathf.RoundToInt(60 * strength), 1.6f);
    }

    /// <summary>
    /// Stopping the old coroutine first keeps two animations from writing Openness in the same
    /// frame, and the new one starts from the current Openness.
    /// </summary>
    void Restart(IEnumerator routine) { if (_anim != null) StopCoroutine(_anim); _anim = StartCoroutine(routine); }

    IEnumerator Animate(float from, float to, float seconds, bool opening)
    {
        // The flare is raised at once; LateUpdate then fades it while the doorway grows.
        if (opening) _flare = 1.4f;
        // The first pass runs at t = 0, so the start value applies in the same frame; if seconds
        // is zero or less, the loop is skipped and the value jumps to the target.
        for (float t = 0; t < seconds; t += Time.deltaTime)
        {
            float a = t / seconds;
            // Opening eases by 1 - (1-a)³·cos(9a). At a = 0.1 this gives about 0.55, at a = 0.3
            // about 1.31 (the overshoot), and at a = 0.5 about 1.03, with the cosine term dying
            // out toward 1.
            float eased = opening ? 1f - (1f - a) * (1f - a) * (1f - a) * Mathf.Cos(a * 9f) : a * a;
            // LerpUnclamped lets the eased value above 1 reach SetOpenness as an overshoot instead
            // of being cut at the target.
            SetOpenness(Mathf.LerpUnclamped(from, to, eased));
            yield return null;
        }
        // Lands exactly on the target, since t stops short of seconds by up to one frame.
        SetOpenness(to);
        _anim = null;
    }

    void SetOpenness(float o)
    {
        // Openness is clamped, but the body scale below uses the raw value, so the overshoot shows
        // only as size.
        Openness = Mathf.Clamp01(o);
        if (_body == null) return;
        // The 0.01 floor keeps the scale from reaching zero.
        _body.localScale = Vector3.one * Mathf.Max(0.01f, o);
        // At zero the body is deactivated and the backdrops are switched off; particles live under
        // Root, not _body, so those already emitted play out.
        bool any = o > 0.001f;
        _body.gameObject.SetActive(any);
        if (_halo != null) _halo.enabled = any;
        if (_bruise != null) _bruise.enabled = any;
        // With the 1.3 gain, the shader's _Open reaches 1 once Openness reaches about 0.77; at 0.5
        // it gets 0.65.
        if (_surfaceMat != null) _surfaceMat.SetFloat(OpenId, Mathf.Clamp01(o * 1.3f));
        if (_rimMat != null) _rimMat.SetFloat(OpenId, Mathf.Clamp01(o * 1.3f));
    }

    // ---------- runtime per-frame ----------

    void LateUpdate()
    {
        if (!Application.isPlaying) return;

        // The portal faces whichever camera is tagged main; with none, it keeps its rotation and
        // uses a default distance below.
        var cam = Camera.main;
        if (faceCamera && cam != null)
        {
            var toCam = cam.transform.position - transform.position;
            // Inside a metre of the centre the direction is too unstable to look along, so the
            // last rotation is kept.
            if (toCam.sqrMagnitude > 1f) transform.rotation = Quaternion.LookRotation(toCam, Vector3.up);
        }
        _flare = Mathf.MoveTowards(_flare, 0f, Time.deltaTime * 1.6f);

        // Without a camera, 4 × height is past the far end of the nearness range, so near becomes
        // 1.
        float distance = cam != null ? Vector3.Distance(cam.transform.position, transform.position) : height * 4f;
        // Nearness runs from 0 at 0.3 × height to 1 at 1.4 × height. With height 56 that is 16.8 m
        // to 78.4 m, so 47.6 m gives 0.5.
        float near = Mathf.InverseLerp(height * 0.3f, height * 1.4f, distance);
        UpdateBackdrops(near);
        if (_surfaceMat != null) _surfaceMat.SetFloat(FlareId, _flare);
        if (_rimMat != null) { _rimMat.SetFloat(FlareId, _flare); _rimMat.SetFloat(FadeId, Mathf.Lerp(0.25f, 1f, near)); }

        // The view gets a radius 2 % wider than the current doorway and is told the doorway counts
        // as visible only above 5 % open.
        _view?.Update(cam, transform, R * Openness * 1.02f, Openness > 0.05f, _hasDestination, _destPos, _destRot);

        // Below 5 % open, no particles or arcs are made, and the debts stop growing.
        if (Openness < 0.05f) return;

        // Each debt gains rate × dt × Openness. For example, 6 shards/s at 60 fps fully open adds
        // 0.1 per frame, so one shard comes out every ten frames and the remainder carries over.
        _shardDebt += shardRate * Time.deltaTime * Openness;
        while (_shardDebt >= 1f) { _shardDebt--; EmitShard(); }

        _moteDebt += moteRate * Time.deltaTime * Openness;
        int motes = Mathf.FloorToInt(_moteDebt);
        if (motes > 0) { _moteDebt -= motes; EmitMotes(motes, 1f); }

        _sparkDebt += sparkRate * Time.deltaTime * Openness;
        int sparks = Mathf.FloorToInt(_sparkDebt);
        if (sparks > 0) { _sparkDebt -= sparks; EmitSparks(sparks, 1f); }

        // Arcs are reshuffled every 0.06 to 0.14 s rather than every frame, which gives a flicker
        // that does not depend on frame rate.
        if (Time.time >= _nextArcAt) { _nextArcAt = Time.time + UnityEngine.Random.Range(0.06f, 0.14f); RebuildArcs(); }
    }

    void UpdateBackdrops(float near)
    {
        if (_halo != null)
        {
            // A slow sine between 0.85 and 1.0 makes the halo breathe.
            float breath = 0.85f + 0.15f * Mathf.Sin(Time.time * 1.7f);
            // Alpha scales by near², so at nearness 0.5 a base alpha of 0.14 falls to 0.035 when
            // fully open with no flare.
            var col = haloColor; col.a = Mathf.Clamp01(col.a * Openness * (breath + 0.5f * _flare) * near * near);
            // The halo grows with flare, and its 0.3 floor keeps it from collapsing while the
            // doorway is nearly shut.
            _halo.transform.localScale = Vector3.one * height * (1.9f + 0.25f * _flare) * Mathf.Max(0.3f, Openness);
            SetTint(_halo, ref _haloBlock, col, 2f * (1f + 0.4f * _flare));
        }
        if (_bruise != null)
        {
            // Far away the bruise keeps half its alpha, unlike the halo, which fades with near².
            var col = bruiseColor; col.a *= Openness * Mathf.Lerp(0.5f, 1f, near);
            _bruise.transform.localScale = Vector3.one * height * 2.5f * Mathf.Max(0.2f, Openness);
            SetTint(_bruise, ref _bruiseBlock, col, 1f);
        }
    }

    // ---------- build ----------

    void Build(bool particles)
    {
        // Everything that should grow and vanish with Openness hangs under _body; backdrops and
        // particles go under Root and are sized by hand instead.
        _body = new GameObject("Body").transform;
        _body.SetParent(Root, false);

        // A 72-point circle of radius R in the local XY plane, 5° apart; the arcs pick their end
        // points from it.
        _ring = new Vector3[72];
        for (int i = 0; i < _ring.Length; i++)
        {
            float a = i / (float)_ring.Length * Mathf.PI * 2f;
            _ring[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * R;
        }

        BuildSurface();
        BuildRim();
        // The arc count is read only here, so changing arcCount after Awake has no effect.
        for (int i = 0; i < arcCount; i++) _arcs.Add(NewLine("Arc", _body, R * 0.012f, arcColor, 0.85f));
        // Negative local z puts both backdrops behind the doorway plane, the bruise farther back
        // than the halo.
        _bruise = BuildBackdrop("Bruise", -2.5f, bruiseMaterial);
        _halo = BuildBackdrop("Halo", -1.5f, glowMaterial);
        // Build is called only with particles set to true here; with it false, the Emit methods
        // find null systems and return.
        if (!particles) return;
        _shards = BuildParticles("Shards", shardMaterial, 50, ParticleSystemRenderMode.Mesh);
        _motes = BuildParticles("Motes", glowMaterial, 140, ParticleSystemRenderMode.Billboard);
        _sparks = BuildParticles("Sparks", glowMaterial, 260, ParticleSystemRenderMode.Stretch);
    }

    /// <summary>
    /// Uniform value from a to b, drawn from the seeded _rng.
    /// </summary>
    float Rand(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

    void BuildSurface()
    {
        var g = new GameObject("Doorway");
        g.transform.SetParent(_body, false);
        // A fan of 96 triangles around a centre vertex; UVs map the disk onto the unit square with
        // the centre at (0.5, 0.5).
        const int n = 96;
        var v = new Vector3[n + 1];
        var uv = new Vector2[n + 1];
        var tri = new int[n * 3];
        v[0] = Vector3.zero; uv[0] = new Vector2(0.5f, 0.5f);
        for (int i = 0; i < n; i++)
        {
            float a = i / (float)n * Mathf.PI * 2f;
            var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            v[1 + i] = dir * R; uv[1 + i] = dir * 0.5f + new Vector2(0.5f, 0.5f);
            // The modulo closes the fan: the last triangle wraps back to vertex 1.
            tri[i * 3] = 0; tri[i * 3 + 1] = 1 + i; tri[i * 3 + 2] = 1 + (i + 1) % n;
        }
        var mesh = new Mesh { name = "RiftDoorway", vertices = v, uv = uv, triangles = tri };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        _owned.Add(mesh);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        _surface = g.AddComponent<MeshRenderer>();
        _surface.shadowCastingMode = ShadowCastingMode.Off;
        _surface.receiveShadows = false;
        if (portalMaterial != null)
        {
            _surfaceMat = new Material(portalMaterial) { name = portalMaterial.name + " (rift)" };
            // In Unity's CullMode numbering, 0 is Off and 2 is Back; the value is set on the copy,
            // so the shared portalMaterial stays unchanged.
            _surfaceMat.SetFloat(CullId, voidVisibleFromBehind ? 0f : 2f);
            _owned.Add(_surfaceMat);
            _surface.sharedMaterial = _surfaceMat;
        }
    }

    void BuildRim()
    {
        if (rimMaterial == null) return;
        var g = new GameObject("Rim");
        g.transform.SetParent(_body, false);
        g.transform.localPosition = Vector3.forward * 0.1f; // just in front of the doorway surface
        _rimMat = new Material(rimMaterial) { name = rimMaterial.name + " (rift)" };
        _owned.Add(_rimMat);
        // The material's _Reach value sets how far the rim quad extends past the doorway, and 2.7
        // is used when the material has no such property.
        float reach = _rimMat.HasProperty(ReachId) ? _rimMat.GetFloat(ReachId) : 2.7f;
        // With the default reach of 2.7 and R = 28, the quad side is 2 × 28 × 2.7 = 151.2 m.
        g.transform.localScale = Vector3.one * R * reach * 2f; // quad is unit size
        g.AddComponent<MeshFilter>().sharedMesh = Quad();
        _rim = g.AddComponent<MeshRenderer>();
        _rim.shadowCastingMode = ShadowCastingMode.Off;
        _rim.receiveShadows = false;
        _rim.sharedMaterial = _rimMat;
    }

    void RebuildArcs()
    {
        foreach (var arc in _arcs)
        {
            bool on = UnityEngine.Random.value < 0.6f; // arcs blink in and out
            arc.enabled = on;
            if (!on) continue;
            // Int Random.Range excludes its maximum, so gap is 3 to 10 ring steps, an arc spanning
            // 15° to 50°.
            int a = UnityEngine.Random.Range(0, _ring.Length), gap = UnityEngine.Random.Range(3, 11);
            // The 1.02 factor starts the arc just outside the rim circle.
            var p0 = _ring[a] * 1.02f;
            var p1 = _ring[(a + gap) % _ring.Length] * 1.02f;
            var mid = (p0 + p1) * 0.5f;
            // The bulge points outward from the centre by 0.14 R and follows a sine over the arc,
            // so it is greatest at the midpoint.
            var out_ = mid.normalized * R * 0.14f;
            const int steps = 8;
            arc.positionCount = steps + 1;
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                var p = Vector3.Lerp(p0, p1, t) + out_ * Mathf.Sin(t * Mathf.PI);
                // Only inner points are jittered, so both ends stay on the ring.
                if (i > 0 && i < steps) p += (Vector3)UnityEngine.Random.insideUnitCircle * R * 0.045f;
                arc.SetPosition(i, p + Vector3.forward * 0.2f); // in front of the doorway surface
            }
        }
    }

    MeshRenderer BuildBackdrop(string name, float depth, Material mat)
    {
        if (mat == null) return null;
        var g = new GameObject(name);
        // Backdrops are not under _body, so their size and visibility come only from
        // UpdateBackdrops and SetOpenness.
        g.transform.SetParent(Root, false);
        g.transform.localPosition = new Vector3(0, 0, depth);
        g.AddComponent<MeshFilter>().sharedMesh = Quad();
        var r = g.AddComponent<MeshRenderer>();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.sharedMaterial = mat;
        return r;
    }

    // One shared quad and shard mesh for every rift, hidden and never saved.
    static Mesh _quad;
    static Mesh Quad()
    {
        // Built lazily the first time any rift needs it, then reused by all of them.
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "RiftQuad", hideFlags = HideFlags.HideAndDontSave };
        _quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
        _quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        _quad.RecalculateBounds();
        return _quad;
    }

    static void SetTint(MeshRenderer r, ref MaterialPropertyBlock block, Color c, float brightness)
    {
        // The block is created once per renderer and reused through ref. Tinting through it leaves
        // the shared material unchanged; glowMaterial is also used by the particles.
        if (block == null) block = new MaterialPropertyBlock();
        // Only RGB is scaled, so brightness above 1 over-drives the colour without changing
        // opacity.
        block.SetColor(ColorId, new Color(c.r * brightness, c.g * brightness, c.b * brightness, c.a));
        r.SetPropertyBlock(block);
    }

    /// <summary>A planar triangle, normal along Z: face-on it is a triangle, edge-on it is nothing. Not a sphere.</summary>
    static Mesh _shardMesh;
    static Mesh ShardMesh()
    {
        if (_shardMesh != null) return _shardMesh;
        var a = new Vector3(0f, 0.6f, 0f);
        var b = new Vector3(-0.38f, -0.4f, 0f);
        var c = new Vector3(0.45f, -0.25f, 0f);
        // The triangle is split into three triangles fanning from its centroid; the centroid gets
        // UV (0,0) and the corners (1,0), so UV.x runs from centre to edge.
        var centroid = (a + b + c) / 3f;
        _shardMesh = new Mesh { name = "RiftShard", hideFlags = HideFlags.HideAndDontSave };
        _shardMesh.vertices = new[] { centroid, a, b, c };
        _shardMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0) };
        _shardMesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 1 };
        _shardMesh.RecalculateNormals();
        _shardMesh.RecalculateBounds();
        return _shardMesh;
    }

    /// <summary>
    /// One per kind, because the kinds want three different things and a single shared system cannot give them: rotating planar triangles, glints that do not
    /// rotate, and lines that stretch along their velocity.
    /// </summary>
    ParticleSystem BuildParticles(string name, Material mat, int max, ParticleSystemRenderMode mode)
    {
        // The render mode picks the kind: Mesh means shards, Stretch means sparks, and Billboard
        // means motes.
        bool shard = mode == ParticleSystemRenderMode.Mesh, spark = mode == ParticleSystemRenderMode.Stretch;
        var g = new GameObject(name);
        g.transform.SetParent(Root, false);
        var ps = g.AddComponent<ParticleSystem>();
        // The system is stopped while its modules are set up and started again at the end.
        ps.Stop(true);
        var main = ps.main;
        main.playOnAwake = false; main.loop = true; main.maxParticles = max; main.simulationSpace = ParticleSystemSimulationSpace.Local;
        // With zero start speed and no gravity, a particle moves only by the velocity given in its
        // EmitParams.
        main.startSpeed = 0; main.gravityModifier = 0;
        // A per-axis start rotation lets the rotation3D from EmitShard take effect.
        main.startRotation3D = shard;
        // Automatic emission and the emission shape are off; LateUpdate and Pulse call Emit with
        // explicit parameters instead.
        var emission = ps.emission; emission.enabled = false;
        var shape = ps.shape; shape.enabled = false; // always EmitParams
        var size = ps.sizeOverLifetime; size.enabled = true;
        // Sparks shrink away from full size; the rest grow in over the first quarter of their life and then shrink away.
        size.size = new ParticleSystem.MinMaxCurve(1, spark
            ? new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0))
            : new AnimationCurve(new Keyframe(0, shard ? 0.6f : 0.2f), new Keyframe(0.25f, 1), new Keyframe(1, 0)));
        // The gradient is multiplied with each particle's start colour. Shards and sparks drift
        // toward violet, and all kinds except sparks fade in over the first 15 % of life; every
        // kind fades out after 70 %.
        var color = ps.colorOverLifetime; color.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(shard ? new Color(0.6f, 0.35f, 1f) : spark ? new Color(0.55f, 0.3f, 1f) : Color.white, 1f) },
            new[] { new GradientAlphaKey(spark ? 1 : 0, 0), new GradientAlphaKey(1, 0.15f), new GradientAlphaKey(1, 0.7f), new GradientAlphaKey(0, 1) });
        color.color = grad;
        if (shard)
        {
            // A random spin per axis: the shards tumble.
            var rot = ps.rotationOverLifetime; rot.enabled = true; rot.separateAxes = true;
            // Rotation rates here are in radians per second: up to ±2 on x and y and ±3 on z.
            rot.x = new ParticleSystem.MinMaxCurve(-2f, 2f); rot.y = new ParticleSystem.MinMaxCurve(-2f, 2f); rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
        }
        if (spark)
        {
            // Drag only slows the sparks; the limit itself is never reached, because no limit
            // value is set.
            var lim = ps.limitVelocityOverLifetime; lim.enabled = true; lim.drag = 1.6f; lim.multiplyDragByParticleSize = false; // sparks slow down as they fly
        }
        var r = g.GetComponent<ParticleSystemRenderer>();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.renderMode = mode;
        // Local alignment orients the shard meshes in the system's space, which turns with the
        // portal when it faces the camera.
        if (shard) { r.mesh = ShardMesh(); r.alignment = ParticleSystemRenderSpace.Local; }
        // The stretched length grows with speed: a spark at R = 28 m/s gains about 2.5 m from
        // velocityScale 0.09.
        if (spark) { r.velocityScale = 0.09f; r.lengthScale = 1.5f; }
        if (mat != null) r.sharedMaterial = mat;
        ps.Play();
        return ps;
    }

    /// <summary>A spark leaving the rim, mostly along it and partly outward. Stretch-rendered along its velocity, so it reads as a line.</summary>
    void EmitSparks(int count, float speedMul)
    {
        if (_sparks == null) return;
        // The emit radius follows Openness by hand because the spark system is not under the
        // scaled body, while speed uses the full R.
        float r = R * Openness;
        for (int i = 0; i < count; i++)
        {
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            var outward = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            var tangent = new Vector3(-outward.y, outward.x, 0);
            float speed = R * UnityEngine.Random.Range(0.6f, 1.4f) * speedMul;
            var p = new ParticleSystem.EmitParams
            {
                position = outward * r * UnityEngine.Random.Range(0.99f, 1.04f) + Vector3.forward * 0.3f, // in front of the doorway surface
                velocity = tangent * speed + outward * speed * UnityEngine.Random.Range(0.15f, 0.6f),
                startLifetime = UnityEngine.Random.Range(0.35f, 0.8f),
                startSize = R * UnityEngine.Random.Range(0.016f, 0.03f),
                startColor = Color.Lerp(sparkColor, Color.white, UnityEngine.Random.value * 0.6f),
            };
            // Emitting one particle per call lets each spark have its own position, speed and
            // colour.
            _sparks.Emit(p, 1);
        }
    }

    void EmitShard()
    {
        if (_shards == null) return;
        float a = UnityEngine.Random.value * Mathf.PI * 2f;
        // Shards start 1.3 to 2.3 radii out, with x from sine and y from cosine, and up to 2 m in
        // front of or behind the plane.
        float dist = UnityEngine.Random.Range(1.3f, 2.3f);
        var pos = new Vector3(Mathf.Sin(a) * R * dist, Mathf.Cos(a) * R * dist, UnityEngine.Random.Range(-2f, 2f));
        // The velocity is -pos / life, so with no drag on shards each one reaches the centre
        // exactly as its life ends.
        float life = UnityEngine.Random.Range(2.2f, 3.6f);
        var p = new ParticleSystem.EmitParams
        {
            position = pos,
            velocity = -pos / life,
            startLifetime = life,
            startSize = height * UnityEngine.Random.Range(0.04f, 0.12f),
            rotation3D = new Vector3(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f)),
            startColor = UnityEngine.Random.value < 0.75f
                ? Color.Lerp(skyColor, Color.white, UnityEngine.Random.value * 0.4f)
                : new Color(0.16f, 0.06f, 0.30f),
        };
        // Three quarters of shards are sky-coloured, and the rest get a fixed dark violet.
        _shards.Emit(p, 1);
    }

    void EmitMotes(int count, float speedMul)
    {
        if (_motes == null) return;
        for (int i = 0; i < count; i++)
        {
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            // Motes start 1.1 to 1.9 radii out and 1 m behind to 3 m in front of the plane.
            float dist = UnityEngine.Random.Range(1.1f, 1.9f);
            var pos = new Vector3(Mathf.Sin(a) * R * dist, Mathf.Cos(a) * R * dist, UnityEngine.Random.Range(-1f, 3f));
            // The speed multiplier shortens life: a Pulse with 1.8 gives 0.67 to 1.22 s instead of
            // 1.2 to 2.2 s.
            float life = UnityEngine.Random.Range(1.2f, 2.2f) / speedMul;
            // The inward part alone would bring a mote to the centre at the end of its life.
            var inward = -pos / life;
            // Crossing with forward gives a direction around the ring in the XY plane. Scaling it
            // by 0.6 × distance / life adds a swirl, so motes spiral rather than fall straight in.
            var tangent = Vector3.Cross(Vector3.forward, pos).normalized * pos.magnitude * 0.6f / life;
            var p = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = inward + tangent,
                startLifetime = life,
                startSize = height * UnityEngine.Random.Range(0.012f, 0.03f),
                startColor = UnityEngine.Random.value < 0.5f ? sparkColor : arcColor,
            };
            _motes.Emit(p, 1);
        }
    }

    LineRenderer NewLine(string name, Transform parent, float width, Color color, float alpha)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        var lr = g.AddComponent<LineRenderer>();
        // Points are in the parent's local space, so arcs move, turn and scale with _body.
        lr.useWorldSpace = false;
        // TransformZ makes the strip face along its own Z axis, so the arcs lie flat in the
        // doorway plane instead of turning toward the camera.
        lr.alignment = LineAlignment.TransformZ;
        lr.textureMode = LineTextureMode.Stretch;
        lr.numCornerVertices = 1;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        // Width swells to 1.4 times its base at the middle and tapers to 0.35 at the end.
        lr.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(0.5f, width * 1.4f), new Keyframe(1f, width * 0.35f));
        var c = color; c.a = alpha;
        lr.startColor = c; lr.endColor = c;
        // Without crackMaterial, the line keeps whatever material the LineRenderer starts with.
        if (crackMaterial != null) lr.sharedMaterial = crackMaterial;
        return lr;
    }
}
