/*
 * Watches the player's frozen state each LateUpdate and acts only when it changes. When a freeze
 * starts, it bakes the current skinned pose into crust meshes and scatters one generated mesh of
 * crystal prisms over the body, plus a ring on the ground. When the freeze ends, it hides them and
 * throws prism-shaped particles out from the shard roots. While the ice is up, per-frame values
 * are written to copied materials: growth, a crack amount that rises near the end, a glaze melt
 * while the runner struggles, and a world height range for the crust. A separate tint factor fades
 * in and out and is written through material property blocks onto each source renderer's
 * materials. Objects, materials and the shatter system are created on first need, reused
 * afterwards and freed in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ice a runner is trapped in while frozen (IsFrozen). One per player, on the
/// player's own object:
///
///   ~VFX_Ice              parented to the player
///     Crust      Each skinned mesh, baked once when the freeze lands (BakeMesh) and drawn
///                with TELVOVIO/IceCrystal. Drawn as the thick shell only with showCrust;
///                otherwise, with frostGlaze, as a thin, pale glaze over the held pose
///                that melts away as the runner struggles free.
///     Shards     One mesh of tapered, faceted prisms - TELVOVIO/IceCrystal grows them from
///                their roots, so each crystal pushes up through the ice. Always drawn.
///   ~VFX_IceShatter a ParticleSystem that bursts the ice into pieces when the freeze ends.
///
/// The ice renderers use no light or reflection probes: with light probes the body's own
/// lighting carried to the shell, which washed out the cold blue and made it grey.
/// While frozen, the body's own materials are tinted cold as well (UpdateTint).
/// </summary>
public class FrozenIceVisual : MonoBehaviour
{
    /// <summary>
    /// LateUpdate returns before doing anything, freeze detection and tint included, while either
    /// of these is unassigned.
    /// </summary>
    [Header("Assets")]
    [Tooltip("TELVOVIO/IceCrystal with Crust on.")]
    [SerializeField] private Material crustMaterial;
    [Tooltip("TELVOVIO/IceCrystal with Crust off. Also used for the shatter pieces.")]
    [SerializeField] private Material shardMaterial;
    [Tooltip("One-shot burst when the freeze lands.")]
    [SerializeField] private GameObject freezeBurstPrefab;

    /// <summary>
    /// Read in EnsureObjects and BakeCrust: with this off and frostGlaze off as well, the crust
    /// renderers are still built but disabled.
    /// </summary>
    [Tooltip("Draw the thick ice shell over the whole body. Off: at its 3.5 cm it read as a bubble hiding the character. The crust is still baked either way: the shards are placed on it and the frost glaze below is drawn with it.")]
    [SerializeField] private bool showCrust = false;

    [Header("Frozen body")]
    [Tooltip("Instead of the shell, the crust is drawn as a thin frost glaze that hugs the body: pale, patchy and brightest at the silhouette, so the body itself looks frozen and the shards grow out of it.")]
    [SerializeField] private bool frostGlaze = true;
    /// <summary>
    /// glazeColour, glazeThickness and glazeOpacity are copied into the crust material only when it
    /// is first created, so changes after this player's first freeze have no effect.
    /// </summary>
    [SerializeField] private Color glazeColour = new Color(0.72f, 0.88f, 1f, 1f);
    [Tooltip("Seconds the glaze takes to fall away once the runner starts struggling. The glaze is baked from the held pose and cannot follow a moving body, so it goes before the body moves much.")]
    [SerializeField] private float glazeMeltSeconds = 0.25f;
    [SerializeField, Range(0f, 0.02f)] private float glazeThickness = 0.006f;
    [SerializeField, Range(0f, 1f)] private float glazeOpacity = 0.3f;
    [Tooltip("Multiplied into the body's own colour while frozen. Between two rejected values: (0.45, 0.72, 1) read as a recolour, (0.82, 0.9, 1) as barely cold.")]
    [SerializeField] private Color frozenTint = new Color(0.5f, 0.72f, 1f, 1f);
    [Tooltip("Multiplied into the body's emission while frozen. The avatars emit their own albedo (20-46%), warm and untinted, which washed the cold cast out. Keep every channel at or under 1: pushed past it, the body blooms into a glowing ball - the bubble this replaced.")]
    [SerializeField] private Color frozenEmissionTint = new Color(0.3f, 0.6f, 1f, 1f);
    [Tooltip("Smoothness the body is pushed to while frozen, for an icy sheen.")]
    [SerializeField, Range(0f, 1f)] private float frozenSmoothness = 0.8f;
    /// <summary>
    /// Seconds the body tint takes to fade out after the ice goes; it fades in over growSeconds
    /// instead.
    /// </summary>
    [SerializeField] private float thawSeconds = 0.25f;

    [Header("Growth")]
    [SerializeField] private float growSeconds = 0.4f;
    /// <summary>
    /// A budget shared out among the baked meshes by vertex count, so the number actually placed
    /// can differ from it through rounding or rejected samples.
    /// </summary>
    [SerializeField] private int bodyShards = 80;
    /// <summary>
    /// Placed only when ground is found below the pivot, spread evenly round the ring: 30 degrees
    /// apart at the default of 12.
    /// </summary>
    [SerializeField] private int groundShards = 12;
    /// <summary>
    /// Min and max body shard length; shards at the top of the body are cut to as little as 75% of
    /// the drawn length.
    /// </summary>
    [SerializeField] private Vector2 shardLength = new Vector2(0.18f, 0.55f);
    [SerializeField] private Vector2 groundShardLength = new Vector2(0.35f, 0.8f);
    [Tooltip("Base radius as a fraction of the shard's length.")]
    [SerializeField] private Vector2 shardGirth = new Vector2(0.16f, 0.26f);
    [Tooltip("Where the ground ring of shards stands, from the player's pivot.")]
    [SerializeField] private Vector2 groundRingRadius = new Vector2(0.3f, 0.55f);
    [Tooltip("What the ground shards stand on. Player layers are removed in Awake.")]
    [SerializeField] private LayerMask groundMask = ~0;

    [Header("Shatter")]
    [Tooltip("Seconds before the end that the ice starts to crack and tremble. Never less than the runner's struggle (PlayerController.freezeStruggleSeconds): the ice cracks as they fight it.")]
    [SerializeField] private float crackLeadSeconds = 0.5f;
    /// <summary>
    /// Particles emitted per shatter; the particle system holds twice this many, and at least 8.
    /// </summary>
    [SerializeField] private int shatterPieces = 28;
    [SerializeField] private Vector2 shatterSpeed = new Vector2(2.5f, 6f);
    [SerializeField] private Vector2 shatterSize = new Vector2(0.1f, 0.22f);

    /// <summary>
    /// Property IDs are looked up once and shared by all instances. The glaze overrides in
    /// EnsureObjects set their properties by name instead.
    /// </summary>
    private static readonly int ProgressId = Shader.PropertyToID("_Progress");
    private static readonly int CrackId = Shader.PropertyToID("_Crack");
    private static readonly int HeightRangeId = Shader.PropertyToID("_HeightRange");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// _crust, _baked and _sources are index-aligned: crust renderer i draws baked mesh i, taken
    /// from source i. The first two lists only grow, so entries past _sources.Count are spare and
    /// kept inactive.
    /// </summary>
    private readonly List<MeshRenderer> _crust = new List<MeshRenderer>();
    private readonly List<Mesh> _baked = new List<Mesh>();
    private readonly List<SkinnedMeshRenderer> _sources = new List<SkinnedMeshRenderer>();
    /// <summary>
    /// Scratch buffers reused for reading baked vertices and normals, so a freeze creates no new
    /// lists.
    /// </summary>
    private readonly List<Vector3> _v = new List<Vector3>();
    private readonly List<Vector3> _n = new List<Vector3>();
    /// <summary>
    /// Shard mesh build buffers, one entry per vertex: position, normal, UV0, the shard's root
    /// (UV1) and its delay/random pair (UV2). A triangle index list goes with them.
    /// </summary>
    private readonly List<Vector3> _sv = new List<Vector3>();
    private readonly List<Vector3> _sn = new List<Vector3>();
    private readonly List<Vector3> _sRoot = new List<Vector3>();
    private readonly List<Vector2> _sUv = new List<Vector2>();
    private readonly List<Vector2> _sGrow = new List<Vector2>();
    private readonly List<int> _sTri = new List<int>();
    /// <summary>
    /// World positions of the shard roots at build time, used as launch points for the shatter
    /// pieces.
    /// </summary>
    private readonly List<Vector3> _rootsWorld = new List<Vector3>();

    private MaterialPropertyBlock _mpb;
    /// <summary>
    /// Tint blend from 0 (the body's own look) to 1 (fully frozen). _tinted records whether
    /// property blocks have been written since the last clear.
    /// </summary>
    private float _tint;
    private bool _tinted;
    private PlayerController _pc;
    private Transform _chest;
    /// <summary>
    /// _frozen is the last frozen state seen; comparing it each frame detects a freeze starting and
    /// ending. _shown is true only while built ice is up.
    /// </summary>
    private bool _frozen;
    private bool _shown;
    /// <summary>
    /// Both _grow and _melt lie in 0..1 and are reset to 0 on each freeze.
    /// </summary>
    private float _grow;
    private float _melt;

    private Transform _iceRoot;

    private MeshRenderer _shards;

    private Mesh _shardMesh;
    private Mesh _pieceMesh;
    /// <summary>
    /// Vertical span of the baked body in the player's local space, measured from the pivot and
    /// trimmed inward in BakeCrust.
    /// </summary>
    private float _bodyMinY;
    private float _bodyMaxY;

    /// <summary>
    /// Per-instance copies of the assigned materials, so per-frame values set on them leave the
    /// shared assets and other players untouched.
    /// </summary>
    private Material _crustMat;
    private Material _shardMat;
    private Material _pieceMat;

    private ParticleSystem _shatter;

    private void Awake()
    {
        // Starts disabled; the ice is built on the first freeze.
        _pc = GetComponent<PlayerController>();
        // While disabled, LateUpdate does not run, so nothing here happens until the component is
        // enabled.
        enabled = false;
    }

    /// <summary>
    /// Drops straight back to the unfrozen look with no thaw fade. Resetting _frozen means a freeze
    /// still active when the component is re-enabled is handled as a new one.
    /// </summary>
    private void OnDisable()
    {
        Hide();
        _frozen = false;
        _tint = 0f;
        ClearTint();
    }

    /// <summary>
    /// Removes every generated object, mesh and material. The shatter system has no parent, so it
    /// would outlive the player without this. Meshes and materials made at runtime are not freed
    /// along with the objects that use them.
    /// </summary>
    private void OnDestroy()
    {
        if (_iceRoot != null) Destroy(_iceRoot.gameObject);
        if (_shatter != null) Destroy(_shatter.gameObject);
        foreach (Mesh m in _baked) Destroy(m);
        Destroy(_shardMesh);
        Destroy(_pieceMesh);
        Destroy(_crustMat);
        Destroy(_shardMat);
        Destroy(_pieceMat);
    }

    private void LateUpdate()
    {
        if (_pc == null || crustMaterial == null || shardMaterial == null) return;

        bool frozen = _pc.IsFrozen;
        // Only a change of state acts: entering a freeze builds and shows the ice, and leaving it
        // breaks the ice apart.
        if (frozen != _frozen)
        {
            _frozen = frozen;
            if (frozen) Freeze(); else Shatter();
        }

        // Runs every frame even with no ice shown, so the tint can fade out over thawSeconds after
        // a shatter.
        UpdateTint();

        if (!_shown) return;

        _grow = Mathf.Min(1f, _grow + Time.deltaTime / Mathf.Max(0.01f, growSeconds));
        float lead = Mathf.Max(crackLeadSeconds, _pc.FreezeStruggleSeconds);
        // Crack rises from 0 to 1 over the last lead seconds. With lead 0.5 and 0.25 s remaining,
        // 1 - 0.25 / 0.5 gives 0.5; with more than lead left it clamps to 0.
        float crack = Mathf.Clamp01(1f - _pc.FrozenRemaining / Mathf.Max(0.01f, lead));
        // The glaze melts while the runner struggles: the baked pose cannot follow a moving body.
        _melt = Mathf.MoveTowards(_melt, _pc.IsStrugglingFree ? 1f : 0f, Time.deltaTime / Mathf.Max(0.01f, glazeMeltSeconds));
        // The crust follows growth but shrinks back as the glaze melts, while the shards ignore
        // the melt. With _grow 1 and _melt 0.4, crust progress is 0.6.
        float crustProgress = _grow * (1f - _melt);
        _crustMat.SetFloat(ProgressId, crustProgress);
        _shardMat.SetFloat(ProgressId, _grow);
        _crustMat.SetFloat(CrackId, crack);
        _shardMat.SetFloat(CrackId, crack);
        // Recomputed each frame because the range is in world height and the player may move while
        // frozen.
        SetHeightRange();

        // Hide the ice while none of its source meshes is drawn.
        bool anySourceDrawn = false;
        foreach (SkinnedMeshRenderer r in _sources)
            if (r != null && r.enabled) { anySourceDrawn = true; break; }
        // Switches the whole ice root off while every source is disabled or destroyed, and back on
        // once any is drawn.
        _iceRoot.gameObject.SetActive(anySourceDrawn);
    }

    /// <summary>
    /// Moves _tint toward 1 while ice is shown and the player has no Cloak power-up, otherwise
    /// toward 0. It then writes scaled values into a property block for each material slot of each
    /// source.
    /// </summary>
    private void UpdateTint()
    {
        bool target = _shown && !_pc.HasPowerUp(PowerUp.Cloak);
        // Rises over growSeconds and falls over thawSeconds: at 0.25 s, a full tint is gone in a
        // quarter second.
        float seconds = target ? growSeconds : thawSeconds;
        _tint = Mathf.MoveTowards(_tint, target ? 1f : 0f, Time.deltaTime / Mathf.Max(0.01f, seconds));

        // At zero the blocks are removed rather than written with neutral values.
        if (_tint <= 0f)
        {
            ClearTint();
            return;
        }

        if (_mpb == null) _mpb = new MaterialPropertyBlock();

        // The tint multiplies each material's own colour, so the outfit's colours are kept.
        Color body = Color.Lerp(Color.white, frozenTint, _tint);
        foreach (SkinnedMeshRenderer r in _sources)
        {
            if (r == null) continue;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null || !mats[i].HasProperty(BaseColorId)) continue;
                // Colours are read from the shared material every frame, so the tint never
                // compounds. With _tint 0.5 and frozenTint (0.5, 0.72, 1) the multiplier is (0.75,
                // 0.86, 1), turning a base of (0.8, 0.4, 0.2) into (0.6, 0.344, 0.2); alpha is
                // kept.
                Color c = mats[i].GetColor(BaseColorId);
                // The slot's current block is read first, so values already in it survive the
                // write-back.
                r.GetPropertyBlock(_mpb, i);
                _mpb.SetColor(BaseColorId, new Color(c.r * body.r, c.g * body.g, c.b * body.b, c.a));
                if (mats[i].HasProperty(EmissionColorId))
                {
                    Color e = mats[i].GetColor(EmissionColorId);
                    Color te = Color.Lerp(Color.white, frozenEmissionTint, _tint);
                    _mpb.SetColor(EmissionColorId, new Color(e.r * te.r, e.g * te.g, e.b * te.b, e.a));
                }
                if (mats[i].HasProperty(SmoothnessId))
                {
                    // Slides from the material's own smoothness to frozenSmoothness, reaching it
                    // at full tint.
                    _mpb.SetFloat(SmoothnessId, Mathf.Lerp(mats[i].GetFloat(SmoothnessId), frozenSmoothness, _tint));
                }
                r.SetPropertyBlock(_mpb, i);
            }
        }
        _tinted = true;
    }

    /// <summary>
    /// Removes the property block from every material slot of each source. It does nothing unless a
    /// tint has been written since the last clear.
    /// </summary>
    private void ClearTint()
    {
        if (!_tinted) return;
        _tinted = false;
        foreach (SkinnedMeshRenderer r in _sources)
        {
            if (r == null) continue;
            int count = r.sharedMaterials.Length;
            for (int i = 0; i < count; i++) r.SetPropertyBlock(null, i);
        }
    }

    /// <summary>
    /// Gives the crust shader a world height range: the pivot's world height plus the body's local
    /// span. A pivot at y 2 with a span of 0.1 to 1.6 gives (2.1, 3.6).
    /// </summary>
    private void SetHeightRange()
    {
        // Body-relative so the leading edge matches the person however tall or small they are.
        float feet = transform.position.y;
        _crustMat.SetVector(HeightRangeId, new Vector4(feet + _bodyMinY, feet + _bodyMaxY, 0f, 0f));
    }

    /// <summary>
    /// Gathers the skinned meshes being drawn, bakes the crust, builds the shards, resets the
    /// per-freeze values and shows the ice. It then plays the landing burst and sound.
    /// </summary>
    private void Freeze()
    {
        // Drop any leftover tint before the sources are gathered again.
        ClearTint();

        _sources.Clear();
        // Only active, enabled renderers with a mesh are taken. _sources is rebuilt on every
        // freeze, so a changed outfit is picked up the next time.
        foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (!r.enabled || r.sharedMesh == null) continue;
            _sources.Add(r);
        }
        // With nothing to bake, nothing is shown. _shown stays false, so the later shatter does
        // nothing and the tint stays off.
        if (_sources.Count == 0) return;

        EnsureObjects();

        BakeCrust();
        BuildShards();

        _grow = 0f;
        _melt = 0f;
        _crustMat.SetFloat(ProgressId, 0f);
        _shardMat.SetFloat(ProgressId, 0f);
        _crustMat.SetFloat(CrackId, 0f);
        _shardMat.SetFloat(CrackId, 0f);
        SetHeightRange();

        // The root was created inactive; this is what first makes the ice draw.
        _iceRoot.gameObject.SetActive(true);
        _shown = true;

        // Shatter computes this same point as the centre its pieces fly out from.
        Vector3 pos = _chest != null ? _chest.position : transform.position + Vector3.up;
        if (freezeBurstPrefab != null)
        {
            GameObject fx = Instantiate(freezeBurstPrefab, pos, Quaternion.identity);
            // The freeze sound is owned by GameplayAudio: the prefab's own
            // AudioSource used to play it here as a local effect, once, for everyone.
            foreach (AudioSource src in fx.GetComponentsInChildren<AudioSource>(true)) src.enabled = false;
            // The burst object is removed after 3 seconds, whatever it contains.
            Destroy(fx, 3f);
        }
        TELVOVIO.Audio.GameplayAudio.PlayFor(_pc, "freeze_hit", pos, 1f, 1f);
    }

    private void Shatter()
    {
        // Does nothing unless ice is up. The root's active state is read before Hide turns it off,
        // so ice hidden because no source was drawn vanishes with no pieces and no sound.
        if (!_shown) return;
        bool visible = _iceRoot.gameObject.activeSelf;
        Hide();
        if (!visible) return;

        EnsureShatter();
        Vector3 pos = _chest != null ? _chest.position : transform.position + Vector3.up;
        ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
        for (int i = 0; i < shatterPieces; i++)
        {
            // Each piece starts at a random shard root, and roots may repeat. With no roots, it
            // starts within half a metre of the centre.
            Vector3 root = _rootsWorld.Count > 0
                ? _rootsWorld[Random.Range(0, _rootsWorld.Count)]
                : pos + Random.insideUnitSphere * 0.5f;
            Vector3 dir = root - pos;
            // The upward part is floored at zero and then raised by 0.6, so every piece is thrown
            // upward. A root 0.3 below and 0.4 beside the centre gives (0.4, 0.6) before
            // normalising.
            dir.y = Mathf.Max(dir.y, 0f) + 0.6f;
            ep.position = root;
            // Direction plus up to 0.35 of jitter, times a speed from shatterSpeed. The system's
            // own start speed is 0, so this and gravity are the only motion.
            ep.velocity = (dir.normalized + Random.insideUnitSphere * 0.35f) * Random.Range(shatterSpeed.x, shatterSpeed.y);
            ep.startSize = Random.Range(shatterSize.x, shatterSize.y);
            ep.rotation3D = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f));
            _shatter.Emit(ep, 1);
        }
        TELVOVIO.Audio.GameplayAudio.PlayFor(_pc, "ice_shatter", pos, 1f, 1f);
    }

    /// <summary>
    /// Called by both Shatter and OnDisable. It leaves baked meshes and materials in place for the
    /// next freeze.
    /// </summary>
    private void Hide()
    {
        _shown = false;
        if (_iceRoot != null) _iceRoot.gameObject.SetActive(false);
    }

    // --- building ------------------------------------------------------------

    private void EnsureObjects()
    {
        // Builds the ice root, the material copies and the shard renderer once; later freezes only
        // refill the meshes.
        if (_iceRoot != null) return;

        _iceRoot = new GameObject("~VFX_Ice").transform;
        _iceRoot.SetParent(transform, false);
        _iceRoot.gameObject.SetActive(false);

        _crustMat = new Material(crustMaterial);
        // The glaze values replace the shell's only when the shell is off and the glaze is on.
        // With showCrust on, the asset's own values stay.
        if (!showCrust && frostGlaze)
        {
            _crustMat.SetFloat("_Thickness", glazeThickness);
            _crustMat.SetFloat("_Alpha", glazeOpacity);
            _crustMat.SetColor("_BaseColor", glazeColour);
            _crustMat.SetFloat("_RimPower", 1.6f);
            // The shell's cold emission is too heavy for a glaze that is only half a
            // centimetre thick: the tint and the rim together already cover it.
            _crustMat.SetColor("_Emission", new Color(0.04f, 0.08f, 0.12f, 1f));
        }
        _shardMat = new Material(shardMaterial);
        // No shadows: the ice is a thin layer over a skinned mesh that already casts one.

        _shardMesh = new Mesh { name = "IceShards" };
        _shards = MakeRenderer("Shards", _iceRoot, _shardMesh, _shardMat);
    }

    /// <summary>
    /// Creates a child object with its own filter and renderer for the given mesh and material,
    /// neither casting nor receiving shadows.
    /// </summary>
    private static MeshRenderer MakeRenderer(string name, Transform parent, Mesh mesh, Material mat)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // No probes, so the body's lighting does not wash out the cold blue.
        r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return r;
    }

    /// <summary>
    /// Bakes each source's current pose into its own mesh and places a crust renderer at the
    /// source. It also measures the vertical span of all baked meshes in the player's local space.
    /// </summary>
    private void BakeCrust()
    {
        while (_baked.Count < _sources.Count)
            _baked.Add(new Mesh { name = "IceCrust", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 });

        while (_crust.Count < _sources.Count)
            _crust.Add(MakeRenderer("Crust", _iceRoot, null, _crustMat));

        _bodyMinY = float.MaxValue;
        _bodyMaxY = float.MinValue;

        for (int i = 0; i < _crust.Count; i++)
        {
            bool used = i < _sources.Count;
            _crust[i].gameObject.SetActive(used);
            if (!used) continue;

            SkinnedMeshRenderer src = _sources[i];
            // Baked with the source's scale applied; the crust renderer then copies only the
            // source's position and rotation.
            src.BakeMesh(_baked[i], true);

            // Padded so the culling keeps the ice that grows past the body.
            Bounds b = _baked[i].bounds;
            // Expand adds 0.2 to the box's size, which is 0.1 on each side.
            b.Expand(0.2f);
            _baked[i].bounds = b;

            Transform t = _crust[i].transform;
            t.SetPositionAndRotation(src.transform.position, src.transform.rotation);
            _crust[i].GetComponent<MeshFilter>().sharedMesh = _baked[i];
            _crust[i].enabled = showCrust || frostGlaze;

            Matrix4x4 toLocal = transform.worldToLocalMatrix * t.localToWorldMatrix;
            // All eight corners of the padded box are moved into the player's local space and only
            // their heights kept. Bits 0, 1 and 2 of c choose the sign of x, y and z, so c = 5 is
            // (+x, -y, +z).
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                float y = toLocal.MultiplyPoint3x4(corner).y;
                _bodyMinY = Mathf.Min(_bodyMinY, y);
                _bodyMaxY = Mathf.Max(_bodyMaxY, y);
            }
        }
        // Trims the span inward by 0.2 at each end: the 0.1 of padding plus a further 0.1.
        _bodyMinY += 0.2f;
        _bodyMaxY -= 0.2f;
    }

    /// <summary>
    /// Refills the shard mesh from scratch, all in the player's local space. The shard object sits
    /// at the ice root's origin, so that is also its own space.
    /// </summary>
    private void BuildShards()
    {
        _sv.Clear(); _sn.Clear(); _sRoot.Clear(); _sUv.Clear(); _sGrow.Clear(); _sTri.Clear();
        _rootsWorld.Clear();

        float minY = _bodyMinY + 0.1f;
        // Floored at 0.5, so a short or inverted span never leads to dividing by zero or a
        // negative.
        float height = Mathf.Max(0.5f, _bodyMaxY - _bodyMinY - 0.2f);

        // Shards spread over each mesh in proportion to its share of the vertices, and
        // fewer of them toward the top.
        int total = 0;
        foreach (Mesh m in _baked) total += m.vertexCount;

        for (int i = 0; i < _sources.Count && total > 0; i++)
        {
            // For example, 80 shards over meshes of 6000 and 2000 vertices gives 60 and 20.
            int count = Mathf.RoundToInt((float)bodyShards * _baked[i].vertexCount / total);
            if (count == 0) continue;
            _baked[i].GetVertices(_v);
            _baked[i].GetNormals(_n);
            Matrix4x4 toLocal = transform.worldToLocalMatrix * _crust[i].transform.localToWorldMatrix;

            // At most eight tries per wanted shard, so a mesh whose samples are mostly rejected
            // ends up with fewer shards instead of looping on.
            for (int n = 0, tries = 0; n < count && tries < count * 8; tries++)
            {
                int index = Random.Range(0, _v.Count);
                Vector3 p = toLocal.MultiplyPoint3x4(_v[index]);
                Vector3 normal = toLocal.MultiplyVector(_n[index]).normalized;

                float h = Mathf.Clamp01((p.y - minY) / height);
                // Accepts a sample with a probability that falls from 1 at the bottom (h 0) to
                // 0.35 at the top (h 1).
                if (Random.value > Mathf.Lerp(1f, 0.35f, h)) continue;

                // Points out of the surface, tilted up and jittered. The root is sunk 2 cm inside,
                // and a delay of h * 0.6 plus up to 0.1 lets low shards start growing first.
                Vector3 dir = (normal + Vector3.up * 0.6f + Random.insideUnitSphere * 0.35f).normalized;
                float length = Random.Range(shardLength.x, shardLength.y) * Mathf.Lerp(1f, 0.75f, h);
                AddShard(p - normal * 0.02f, dir, length, h * 0.6f + Random.Range(0f, 0.1f));
                n++;
            }
        }

        Vector3 up = transform.up;
        // Casts from 0.3 above the pivot down 0.9, so ground up to 0.6 below the pivot is found.
        // With no hit there is no ground ring.
        if (Physics.Raycast(transform.position + up * 0.3f, -up, out RaycastHit hit, 0.9f,
            groundMask, QueryTriggerInteraction.Ignore))
        {
            Vector3 feet = transform.InverseTransformPoint(hit.point);
            float start = Random.Range(0f, 360f);
            for (int i = 0; i < groundShards; i++)
            {
                // Even spacing from a random start, with up to 12 degrees of jitter per shard.
                float angle = (start + i * 360f / groundShards + Random.Range(-12f, 12f)) * Mathf.Deg2Rad;
                Vector3 side = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 root = feet + side * Random.Range(groundRingRadius.x, groundRingRadius.y);
                // Mostly upright, leaning outward by up to 0.6 or inward by up to 0.35 before
                // normalising.
                Vector3 dir = (Vector3.up + side * Random.Range(-0.35f, 0.6f)).normalized;
                AddShard(root, dir, Random.Range(groundShardLength.x, groundShardLength.y), Random.Range(0f, 0.15f));
            }
        }

        _shardMesh.Clear();
        // The UV channels carry shard data for the shader: 0 the facet coordinates, 1 each
        // vertex's shard root, 2 the shard's delay and random value.
        _shardMesh.SetVertices(_sv);
        _shardMesh.SetNormals(_sn);
        _shardMesh.SetUVs(0, _sUv);
        _shardMesh.SetUVs(1, _sRoot);
        _shardMesh.SetUVs(2, _sGrow);
        _shardMesh.SetTriangles(_sTri, 0);
        _shardMesh.RecalculateBounds();
        Bounds b = _shardMesh.bounds;
        // Widened by 0.2 in size, as with the crust bounds.
        b.Expand(0.2f);
        _shardMesh.bounds = b;
    }

    private void AddShard(Vector3 root, Vector3 dir, float length, float delay)
    {
        // Appends one prism with its base 3 cm behind the root along its direction. The base
        // radius is length times a girth from shardGirth, with a random roll.
        _rootsWorld.Add(transform.TransformPoint(root));
        AppendPrism(_sv, _sn, _sUv, _sTri, root - dir * 0.03f, dir,
            length, length * Random.Range(shardGirth.x, shardGirth.y), Random.Range(0f, 360f));
        Vector2 id = new Vector2(delay, Random.value);
        // Pads the per-vertex lists up to the vertex count, so all 13 vertices of this prism share
        // the same root and id.
        while (_sRoot.Count < _sv.Count) { _sRoot.Add(root); _sGrow.Add(id); }
    }

    /// <summary>
    /// A hexagonal prism, tapering to a point: faceted, with defined corners. Normals
    /// are the facet normals, so each crystal lights on its own planes.
    /// </summary>
    private static void AppendPrism(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri,
        Vector3 basePos, Vector3 dir, float length, float radius, float roll)
    {
        // Adds 13 vertices (two rings of six and a tip) and 18 triangles. Indices start at the
        // lists' current counts, so prisms can be appended one after another.
        const int sides = 6;
        // A cross with up fails for a near-vertical direction, so the right axis is used once
        // |dir.y| reaches 0.95.
        Vector3 right = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
        right = Quaternion.AngleAxis(roll, dir) * right;
        Vector3 fwd = Vector3.Cross(dir, right);

        int start = v.Count;
        for (int ring = 0; ring < 2; ring++)
        {
            // The second ring sits 65% of the way along at 85% of the base radius, and the tip
            // ends the length.
            float r = ring == 0 ? radius : radius * 0.85f;
            Vector3 at = basePos + dir * (ring == 0 ? 0f : length * 0.65f);
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                Vector3 facet = right * Mathf.Cos(a) + fwd * Mathf.Sin(a);
                v.Add(at + facet * r);
                n.Add(facet);
                // u steps by a sixth around the ring, and v is the fraction of length: 0, 0.65, or
                // 1 at the tip.
                uv.Add(new Vector2((float)i / sides, ring == 0 ? 0f : 0.65f));
            }
        }
        v.Add(basePos + dir * length); n.Add(dir); uv.Add(new Vector2(0.5f, 1f));
        int tip = v.Count - 1;

        for (int i = 0; i < sides; i++)
        {
            int j = (i + 1) % sides;
            // For each side, two triangles form the wall between the rings and one joins the upper
            // ring to the tip.
            int a0 = start + i, b0 = start + j, a1 = start + sides + i, b1 = start + sides + j;
            tri.Add(a0); tri.Add(a1); tri.Add(b0);
            tri.Add(b0); tri.Add(a1); tri.Add(b1);
            tri.Add(a1); tri.Add(tip); tri.Add(b1);
        }
    }

    // --- shatter -------------------------------------------------------------

    private void EnsureShatter()
    {
        // Builds the piece mesh, the material and the particle system once, on the first shatter
        // that shows pieces.
        if (_shatter != null) return;

        // The pieces are prisms of the same shape as the shards.
        List<Vector3> pv = new List<Vector3>(), pn = new List<Vector3>();
        List<Vector2> pu = new List<Vector2>();
        List<int> pt = new List<int>();
        // A unit-length prism centred on its origin, spanning -0.5 to 0.5 along y, so particle
        // size sets its length.
        AppendPrism(pv, pn, pu, pt, Vector3.down * 0.5f, Vector3.up, 1f, 0.45f, 0f);
        _pieceMesh = new Mesh { name = "IcePiece" };
        _pieceMesh.SetVertices(pv);
        _pieceMesh.SetNormals(pn);
        _pieceMesh.SetUVs(0, pu);
        _pieceMesh.SetTriangles(pt, 0);
        _pieceMesh.RecalculateBounds();

        _pieceMat = new Material(shardMaterial);
        _pieceMat.SetFloat("_Grow", 0f);
        // Full progress and no cracks, so the pieces are drawn as whole crystals.
        _pieceMat.SetFloat(ProgressId, 1f);
        _pieceMat.SetFloat(CrackId, 0f);

        // Has no parent and simulates in world space, so the pieces fly on regardless of how the
        // player moves.
        GameObject go = new GameObject("~VFX_IceShatter");
        _shatter = go.AddComponent<ParticleSystem>();
        // Stopped and cleared at once. With emission and shape off, particles appear only through
        // Emit in Shatter.
        _shatter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = _shatter.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.1f);
        main.startSpeed = 0f;
        main.startRotation3D = true;
        main.gravityModifier = 1.5f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Room for two full bursts in flight at the same time.
        main.maxParticles = Mathf.Max(8, shatterPieces * 2);
        var emission = _shatter.emission;
        emission.enabled = false;
        var shape = _shatter.shape;
        shape.enabled = false;
        var rol = _shatter.rotationOverLifetime;
        rol.enabled = true;
        rol.separateAxes = true;
        rol.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
        rol.y = new ParticleSystem.MinMaxCurve(-6f, 6f);
        rol.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
        var sol = _shatter.sizeOverLifetime;
        sol.enabled = true;
        // Size holds at full for the first 60% of the lifetime, then shrinks to nothing by the
        // end.
        sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.6f, 1f), new Keyframe(1f, 0f)));
        ParticleSystemRenderer pr = _shatter.GetComponent<ParticleSystemRenderer>();
        pr.renderMode = ParticleSystemRenderMode.Mesh;
        pr.mesh = _pieceMesh;
        pr.sharedMaterial = _pieceMat;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;
        pr.alignment = ParticleSystemRenderSpace.World;
    }
}
