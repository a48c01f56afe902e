using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Hides the sky's straight bottom edge with a haze skirt. This builds a latitude/longitude sphere of
/// vertices, from the nadir up to just above the horizon, vertex-coloured by angle (opaque haze below
/// the horizon, fading to clear by a few degrees above it). The mesh follows each camera and scales to
/// just inside the far clip plane, and its colour is set to the fog colour (or a fixed colour).
/// </summary>
[ExecuteAlways]
public class HorizonHazeSkirt : MonoBehaviour
{
    [Tooltip("Fully hazy below this angle (degrees, negative = below the horizon).")]
    public float solidBelow = -1.5f;
    [Tooltip("Fully clear above this angle.")]
    public float clearAbove = 2.5f;
    [Tooltip("Distance of the skirt from the camera (kept inside the far clip).")]
    public float distance = 9000f;
    public bool useFogColour = true;
    public Color colour = new Color(0.73f, 0.83f, 0.93f, 1f);

    Mesh _mesh;
    MeshFilter _mf;
    MeshRenderer _mr;
    MaterialPropertyBlock _mpb;
    float _builtSolid;
    float _builtClear;

    void OnEnable()
    {
        _mf = GetComponent<MeshFilter>();
        if (_mf == null)
        {
            _mf = gameObject.AddComponent<MeshFilter>();
        }
        _mr = GetComponent<MeshRenderer>();
        if (_mr == null)
        {
            _mr = gameObject.AddComponent<MeshRenderer>();
        }
        _mr.shadowCastingMode = ShadowCastingMode.Off;
        _mr.receiveShadows = false;
        _mr.lightProbeUsage = LightProbeUsage.Off;
        _mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
        Build();
        RenderPipelineManager.beginCameraRendering += Follow;
    }

    void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= Follow;
    }

    void Build()
    {
        if (_mesh == null)
        {
            _mesh = new Mesh { name = "HorizonHazeSkirt", hideFlags = HideFlags.DontSave };
        }
        const int segs = 64;
        // Elevation stops (degrees): nadir, below-horizon core, then the blend zone across the line.
        float[] rings = { -90f, -60f, -35f, -18f, -9f, -4f, solidBelow, (solidBelow + clearAbove) * 0.5f, clearAbove, clearAbove + 3f };
        var verts = new Vector3[(segs + 1) * rings.Length];
        var cols = new Color[verts.Length];
        for (int r = 0; r < rings.Length; r++)
        {
            float e = rings[r] * Mathf.Deg2Rad;
            // 1 well below the horizon, 0 once clear; smooth only across the seam band.
            float t = Mathf.Clamp01(Mathf.InverseLerp(clearAbove, solidBelow, rings[r]));
            t = t * t * (3f - 2f * t);
            for (int i = 0; i <= segs; i++)
            {
                float a = i * Mathf.PI * 2f / segs;
                // Unit-radius sphere points; Follow scales the object by distance, so the mesh
                // stays a unit sphere.
                verts[r * (segs + 1) + i] = new Vector3(Mathf.Cos(e) * Mathf.Cos(a), Mathf.Sin(e), Mathf.Cos(e) * Mathf.Sin(a));
                cols[r * (segs + 1) + i] = new Color(1f, 1f, 1f, t);
            }
        }
        var tris = new System.Collections.Generic.List<int>();
        for (int r = 0; r < rings.Length - 1; r++)
        {
            for (int i = 0; i < segs; i++)
            {
                int a0 = r * (segs + 1) + i;
                int a1 = a0 + 1;
                int b0 = a0 + segs + 1;
                int b1 = b0 + 1;
                tris.AddRange(new[] { a0, b0, a1, a1, b0, b1 });
            }
        }
        _mesh.Clear();
        _mesh.vertices = verts;
        _mesh.colors = cols;
        _mesh.SetTriangles(tris, 0);
        // Explicit bounds cover the whole unit sphere so the scaled skirt is not culled.
        _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        _mf.sharedMesh = _mesh; // shared instance (NOT .mesh), so no per-edit instance leak
        _builtSolid = solidBelow;
        _builtClear = clearAbove;
    }

    void Follow(ScriptableRenderContext ctx, Camera cam)
    {
        // The delegate is static, so it can fire after this object has been destroyed; Unity's
        // overloaded null check catches that.
        if (this == null || !isActiveAndEnabled)
        {
            return;
        }
        // Rebuilds when the angles are edited, since the vertex alphas are baked from them.
        if (_builtSolid != solidBelow || _builtClear != clearAbove || _mesh == null)
        {
            Build();
        }
        // Capped at 92% of the far clip so the skirt is never clipped away; for example far 5000
        // gives 4600.
        float d = Mathf.Min(distance, cam.farClipPlane * 0.92f);
        // Re-centred on each camera right before it renders, so every camera sees the skirt around
        // itself with world-up orientation.
        transform.SetPositionAndRotation(cam.transform.position, Quaternion.identity);
        transform.localScale = Vector3.one * d;
        if (_mpb == null)
        {
            _mpb = new MaterialPropertyBlock();
        }
        Color c = useFogColour ? RenderSettings.fogColor : colour;
        // Opacity comes only from vertex alpha, so the colour's own alpha is forced to 1.
        c.a = 1f;
        _mr.GetPropertyBlock(_mpb);
        _mpb.SetColor("_BaseColor", c);
        _mr.SetPropertyBlock(_mpb);
    }
}
