using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// A field of grass tufts baked into chunks; seeds thin out with distance.
//
// Each chunk is frustum-tested per camera, so each camera submits only the chunks its frustum sees.
//
// The URP Render Graph requires drawing in a render pass, so tufts are submitted from the
// RenderPipelineManager.beginCameraRendering callback (OnEnable subscribe / OnDisable unsubscribe,
// so no callback can outlive the component). Cameras whose culling mask excludes the field's layer
// draw no tufts.
[ExecuteAlways]
public class GrassField : MonoBehaviour
{
    public GrassFieldData data;
    public Mesh tuftMesh;
    [Tooltip("The same tuft with half its blades, drawn past meshLodDistance.")]
    public Mesh tuftMeshLow;
    public Material material;

    [Header("Density with distance")]
    public float fullDensityDistance = 10f;
    public float midDistance = 22f;
    [Range(0f, 1f)] public float midDensity = 0.3f;
    public float maxDistance = 40f;
    public float meshLodDistance = 10f;

    [Tooltip("Global quality knob: scales every distance band's density.")]
    [Range(0.1f, 1f)] public float densityScale = 1f;
    [Tooltip("Extra density scale on phones and tablets.")]
    [Range(0.1f, 1f)] public float mobileDensityScale = 0.75f;
    /// <summary>
    /// Example: densityScale 0.8 on a phone with mobileDensityScale 0.75 gives 0.6.
    /// </summary>
    private float Scale => densityScale * (Application.isMobilePlatform ? mobileDensityScale : 1f);

    // Fraction of seeds drawn at distance d: full up close, falling to midDensity, then to zero at maxDistance.
    public float Density(float d) => (d < midDistance
        ? Mathf.Lerp(1f, midDensity, Mathf.InverseLerp(fullDensityDistance, midDistance, d))
        : Mathf.Lerp(midDensity, 0f, Mathf.InverseLerp(midDistance, maxDistance, d))) * Scale;

    /// <summary>
    /// DrawMeshInstanced takes at most 1023 instances per call, so a carried chunk's transformed
    /// matrices fit only if the chunk holds no more than 1023 tufts.
    /// </summary>
    private readonly Matrix4x4[] _scratch = new Matrix4x4[1023];
    private readonly Plane[] _planes = new Plane[6];

    // Pre-split per chunk, so Draw issues DrawMeshInstanced with no allocation or filtering.
    private Matrix4x4[][] _matrices;
    private float[][] _ranks;
    private MaterialPropertyBlock[] _blocks;
    // Each tuft's linear colour (alpha = rank) and sun exposure.
    private Vector4[][] _colors;
    private float[][] _suns;
    private Bounds[] _bounds;

    // Per-chunk carriers (see Carry): tufts handed over to a moving transform.
    private Transform[] _carriers;
    private Matrix4x4[] _homes;            // the carrier's world-to-local matrix at the moment of handover

    // Stats of the most recent camera's draw.
    public int LastDrawnTufts { get; private set; }
    public int LastDrawnVertices { get; private set; }
    public int LastDrawCalls { get; private set; }

    void OnEnable()
    {
        // No rendering in batch mode.
        if (Application.isBatchMode) { enabled = false; return; }
        Build();
        RenderPipelineManager.beginCameraRendering += Draw;
    }

    void OnDisable() => RenderPipelineManager.beginCameraRendering -= Draw;

    void OnValidate()
    {
        if (isActiveAndEnabled) Build();
    }

    public void Build()
    {
        // Cleared first so a failed check below leaves Draw and Carry with nothing to work on
        // instead of stale chunks.
        _matrices = null;
        if (data == null || data.chunks == null || tuftMesh == null || material == null) return;
        // DrawMeshInstanced needs instancing enabled on the material.
        material.enableInstancing = true;

        int n = data.chunks.Length;
        _matrices = new Matrix4x4[n][];
        _ranks = new float[n][];
        _blocks = new MaterialPropertyBlock[n];
        _colors = new Vector4[n][];
        _suns = new float[n][];
        _bounds = new Bounds[n];
        _carriers = new Transform[n];
        _homes = new Matrix4x4[n];

        for (int c = 0; c < n; c++)
        {
            var chunk = data.chunks[c];
            var matrices = new Matrix4x4[chunk.count];
            var colors = new Vector4[chunk.count];
            var ranks = new float[chunk.count];
            var suns = new float[chunk.count];
            for (int i = 0; i < chunk.count; i++)
            {
                data.Read(chunk.start + i, out var p, out var yaw, out var scale, out var col, out suns[i]);
                // Yaw is stored in radians, while Euler takes degrees.
                matrices[i] = Matrix4x4.TRS(p, Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f),
                    Vector3.one * scale);
                var l = col.linear;
                colors[i] = new Vector4(l.r, l.g, l.b, col.a);
                // Alpha carries the rank; it also goes to the shader through the colour array.
                ranks[i] = col.a;
            }
            _bounds[c] = chunk.bounds;
            SetChunk(c, matrices, ranks, colors, suns);
        }
    }

    static readonly int ColorId = Shader.PropertyToID("_GrassColor");
    static readonly int SunId = Shader.PropertyToID("_GrassSun");

    void SetChunk(int c, Matrix4x4[] m, float[] ranks, Vector4[] col, float[] sun)
    {
        _matrices[c] = m;
        _ranks[c] = ranks;
        _colors[c] = col;
        _suns[c] = sun;
        _blocks[c] = new MaterialPropertyBlock();
        // An empty chunk gets a block but no arrays; Draw skips empty chunks anyway.
        if (m.Length == 0) return;
        _blocks[c].SetVectorArray(ColorId, col);
        _blocks[c].SetFloatArray(SunId, sun);
    }

    // Hand the tufts inside a region over to a new chunk that moves with the carrier.
    public int Carry(Transform carrier, Bounds region, Func<Vector3, bool> belongs)
    {
        if (_matrices == null || carrier == null) return 0;
        var toLocal = carrier.worldToLocalMatrix;

        // Only chunks that existed before this call are visited; chunks appended inside the loop
        // are not scanned again.
        int home = _matrices.Length, taken = 0;
        for (int c = 0; c < home; c++)
        {
            // Carried chunks sit past the original count and are skipped, so a tuft belongs to one
            // carrier for good.
            if (_carriers[c] != null) continue;                     // carried tufts are never handed over again
            if (_matrices[c].Length == 0 || !_bounds[c].Intersects(region)) continue;

            var m = _matrices[c];
            var keep = new List<int>(m.Length);
            var take = new List<int>();
            for (int i = 0; i < m.Length; i++)
            {
                var p = (Vector3)m[i].GetColumn(3);
                if (region.Contains(p) && belongs(p)) take.Add(i); else keep.Add(i);
            }
            if (take.Count == 0) continue;

            var ranks = _ranks[c]; var colors = _colors[c]; var suns = _suns[c];
            // The kept tufts stay in their original order, so the rank array remains ascending and
            // CountBelow still holds; the same holds for the taken chunk.
            SetChunk(c, Pick(m, keep), Pick(ranks, keep), Pick(colors, keep), Pick(suns, keep));

            int r = _matrices.Length;
            Array.Resize(ref _matrices, r + 1);
            Array.Resize(ref _ranks, r + 1);
            Array.Resize(ref _blocks, r + 1);
            Array.Resize(ref _colors, r + 1);
            Array.Resize(ref _suns, r + 1);
            Array.Resize(ref _bounds, r + 1);
            Array.Resize(ref _carriers, r + 1);
            Array.Resize(ref _homes, r + 1);
            SetChunk(r, Pick(m, take), Pick(ranks, take), Pick(colors, take), Pick(suns, take));
            // The new chunk starts with the source chunk's bound, which encloses the taken tufts
            // at handover.
            _bounds[r] = _bounds[c];
            _carriers[r] = carrier;
            _homes[r] = toLocal;
            taken += take.Count;
        }
        return taken;
    }

    static T[] Pick<T>(T[] source, List<int> indices)
    {
        var result = new T[indices.Count];
        for (int i = 0; i < result.Length; i++) result[i] = source[indices[i]];
        return result;
    }

    static bool IsIdentity(Matrix4x4 m) =>
        Mathf.Abs(m.m00 - 1f) < 1e-5f && Mathf.Abs(m.m11 - 1f) < 1e-5f && Mathf.Abs(m.m22 - 1f) < 1e-5f &&
        Mathf.Abs(m.m01) < 1e-5f && Mathf.Abs(m.m02) < 1e-5f && Mathf.Abs(m.m10) < 1e-5f &&
        Mathf.Abs(m.m12) < 1e-5f && Mathf.Abs(m.m20) < 1e-5f && Mathf.Abs(m.m21) < 1e-5f &&
        Mathf.Abs(m.m03) < 1e-5f && Mathf.Abs(m.m13) < 1e-5f && Mathf.Abs(m.m23) < 1e-5f;

    static readonly int PlayerId = Shader.PropertyToID("_GrassPlayerPos");
    static readonly int LodId = Shader.PropertyToID("_GrassLod");
    static readonly int DensityId = Shader.PropertyToID("_GrassDensityScale");
    static readonly int MeshLodId = Shader.PropertyToID("_GrassMeshLod");

    void Draw(ScriptableRenderContext context, Camera cam)
    {
        if (_matrices == null) return;
        // Scene + Game cameras only, and only those that see the field's layer.
        if (cam.cameraType != CameraType.Game && cam.cameraType != CameraType.SceneView) return;
        // Passing cam to DrawMeshInstanced limits each submission to the camera being rendered, so
        // every camera culls and draws its own set.
        if ((cam.cullingMask & (1 << gameObject.layer)) == 0) return;

        var player = Application.isPlaying ? PlayerController.Local : null;
        Shader.SetGlobalVector(PlayerId,
            player != null ? (Vector4)player.transform.position + new Vector4(0f, 0f, 0f, 1f) : Vector4.zero);
        Shader.SetGlobalVector(LodId, new Vector4(fullDensityDistance, midDistance, midDensity, maxDistance));
        Shader.SetGlobalFloat(DensityId, Scale);
        // .x = 3 m before the mesh switch, .y = the mesh switch distance.
        Shader.SetGlobalVector(MeshLodId, new Vector4(meshLodDistance - 3f, meshLodDistance, 0f, 0f));

        GeometryUtility.CalculateFrustumPlanes(cam, _planes);
        var eye = cam.transform.position;

        int drawn = 0, vertices = 0, calls = 0;
        for (int c = 0; c < _matrices.Length; c++)
        {
            if (_matrices[c] == null || _matrices[c].Length == 0) continue;
            var matrices = _matrices[c];
            var bounds = _bounds[c];
            var carrier = _carriers[c];

            // A carried chunk follows its carrier: shift its world bound and render matrices.
            var toWorld = Matrix4x4.identity;
            if (carrier != null)
            {
                // Undoes the carrier's pose at handover, then applies its current pose, so tufts
                // keep their offset from the carrier.
                toWorld = carrier.localToWorldMatrix * _homes[c];
                // The stored matrices are already world-space at handover, so an identity product
                // means the carrier has not moved since then and no per-frame copy is needed.
                if (IsIdentity(toWorld)) carrier = null;            // not moved: draw the stored matrices as they are
                else
                {
                    float radius = bounds.extents.magnitude;        // rotation turns the corners: keep the sphere
                    // An axis-aligned box rotated by the carrier no longer encloses its corners; a
                    // cube around the bounding sphere does for any rotation, at the cost of a
                    // looser cull.
                    bounds = new Bounds(toWorld.MultiplyPoint3x4(bounds.center), Vector3.one * (2f * radius));
                }
            }
            var dist = Mathf.Sqrt(bounds.SqrDistance(eye));
            // Density reaches zero at maxDistance, so a farther chunk would draw nothing.
            if (dist > maxDistance) continue;                       // past the last band: nothing survives
            if (!GeometryUtility.TestPlanesAABB(_planes, bounds)) continue;

            // Seeds are stored in ascending rank, so only the head of the array whose rank
            // falls below the density at this distance draws.
            var n = CountBelow(_ranks[c], Density(dist) + 0.06f);
            if (n == 0) continue;

            if (carrier != null)
                for (int i = 0; i < n; i++) _scratch[i] = toWorld * matrices[i];
            var batch = carrier != null ? _scratch : matrices;

            // One mesh per batch: the low mesh is used past meshLodDistance.
            var mesh = dist > meshLodDistance && tuftMeshLow != null ? tuftMeshLow : tuftMesh;
            Graphics.DrawMeshInstanced(mesh, 0, material, batch, n, _blocks[c],
                ShadowCastingMode.Off, receiveShadows: true, gameObject.layer, cam, LightProbeUsage.Off);
            drawn += n;
            vertices += n * mesh.vertexCount;
            calls++;
        }
        // With several cameras these hold only whichever camera rendered last.
        LastDrawnTufts = drawn;                                     // of the current camera's last frame
        LastDrawnVertices = vertices;
        LastDrawCalls = calls;
    }

    // How many entries of an ascending rank array fall below `limit`.
    static int CountBelow(float[] ranks, float limit)
    {
        // Binary search for the first rank not below limit; an empty array or a limit at or below
        // the lowest rank gives 0.
        int lo = 0, hi = ranks.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (ranks[mid] < limit) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}
