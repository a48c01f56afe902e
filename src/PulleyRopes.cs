using UnityEngine;

/// <summary>
/// Draws the ropes that run from the pulley wheel down to the lift base, as one
/// generated tube mesh per anchor, rebuilt every frame so the ropes follow the
/// base as it moves and sways.
///
/// SOLVE: each rope's top end is pushed out horizontally from the pulley point
/// by spreadAtPulley, so the ropes arrive apart instead of meeting in one pixel.
///
/// CONFIG: each anchor is a Transform on the lift base visual so it follows its
/// sway. A pluck adds a decaying sideways wobble in play mode.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
[ExecuteAlways]
[DefaultExecutionOrder(1000)]   // after the sway drivers have moved the anchors
public class PulleyRopes : MonoBehaviour
{
    [Header("Shape")]
    [Min(0.005f)] public float radius = 0.035f;
    [Range(4, 16)] public int   sides    = 8;
    [Range(2, 40)] public int   segments = 16;
    [Tooltip("Metres of rope per texture repeat.")]
    [Min(0.05f)]   public float tileLength = 0.5f;

    [Tooltip("Ropes fan out this far around the pulley point so they don't all " +
             "meet in one pixel.")]
    public float spreadAtPulley = 0.07f;

    [Header("Twang")]
    public float wobbleAmplitude = 0.08f;
    public float wobbleFrequency = 5.5f;
    public float wobbleDecay     = 2.4f;

    [Tooltip("Where the ropes leave the pulley wheel.")]
    public Transform pulleyPoint;
    [Tooltip("Rope ends on the lift base (children of the base visual so they follow its sway).")]
    public Transform[] anchors;
    public Material ropeMaterial;

    Mesh mesh;
    /// <summary>
    /// -1 forces a rebuild on the first LateUpdate and after OnDisable.
    /// </summary>
    int builtRopes = -1, builtSides = -1, builtSegs = -1;

    // The wobble only animates in play mode; in edit mode the ropes are drawn straight.
    float pluckTime = -100f;
    float pluckStrength;

    /// Start a twang; strength scales the wobble amplitude.
    public void Pluck(float strength = 1f)
    {
        // Keep the louder of a fresh pluck and what is still ringing, so two
        // plucks in a row do not cut each other off.
        pluckStrength = Mathf.Max(strength, CurrentWobble() / Mathf.Max(0.0001f, wobbleAmplitude));
        // Restarting the clock with the carried-over strength keeps amplitude continuous at the
        // moment of the second pluck.
        pluckTime = Time.time;
    }

    float CurrentWobble()
    {
        float age = Time.time - pluckTime;
        // Guards the negative age before any pluck, while pluckTime is still -100 set against a
        // Time.time reset.
        if (age < 0f) return 0f;
        return wobbleAmplitude * pluckStrength * Mathf.Exp(-wobbleDecay * age);
    }

    void OnEnable()
    {
        var mr = GetComponent<MeshRenderer>();
        if (ropeMaterial != null) mr.sharedMaterial = ropeMaterial;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        mr.receiveShadows = true;
    }

    void OnDisable()
    {
        if (mesh != null)
        {
            // Destroy is deferred and is only valid in play mode; in edit mode the generated mesh
            // must go with DestroyImmediate or it leaks.
            if (Application.isPlaying) Destroy(mesh);
            else                       DestroyImmediate(mesh);
        }
        mesh = null;
        builtRopes = -1;
    }

    void Rebuild(int ropes)
    {
        if (mesh == null)
        {
            // DontSave keeps the generated mesh out of the scene file, since it is recreated from
            // the anchors anyway.
            mesh = new Mesh { name = "PulleyRopes (generated)", hideFlags = HideFlags.DontSave };
            mesh.MarkDynamic();                       // rewritten every LateUpdate
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }
        mesh.Clear();

        // Example: 8 sides and 16 segments give 9 x 17 = 153 vertices and 8 x 16 x 6 = 768 indices
        // per rope.
        int ringVerts = sides + 1;                    // seam duplicated for uv.x = 0 and 1
        int rings     = segments + 1;
        // Buffers are sized only here; LateUpdate writes by index into them, so any change to
        // ropes, sides or segments must come through Rebuild first.
        verts = new Vector3[ropes * rings * ringVerts];
        norms = new Vector3[verts.Length];
        uvs   = new Vector2[verts.Length];

        var tris = new int[ropes * segments * sides * 6];
        int t = 0;
        for (int r = 0; r < ropes; r++)
            for (int s = 0; s < segments; s++)
                for (int g = 0; g < sides; g++)
                {
                    int a0 = r * rings * ringVerts + s * ringVerts + g;
                    int b0 = a0 + ringVerts;
                    // Two triangles per quad between ring s and ring s+1; a0 + 1 never wraps,
                    // because the seam vertex is duplicated.
                    tris[t++] = a0;      tris[t++] = b0;      tris[t++] = a0 + 1;
                    tris[t++] = a0 + 1;  tris[t++] = b0;      tris[t++] = b0 + 1;
                }

        mesh.vertices  = verts;
        mesh.normals   = norms;
        mesh.uv        = uvs;
        mesh.triangles = tris;
        builtRopes = ropes; builtSides = sides; builtSegs = segments;
    }

    Vector3[] verts, norms;
    Vector2[] uvs;

    void LateUpdate()
    {
        if (pulleyPoint == null || anchors == null || anchors.Length == 0) return;
        int ropes = anchors.Length;
        // Changing the inspector ranges or the anchor count at runtime triggers a full rebuild;
        // otherwise only positions are rewritten.
        if (mesh == null || ropes != builtRopes || sides != builtSides || segments != builtSegs)
            Rebuild(ropes);

        var mr = GetComponent<MeshRenderer>();
        if (ropeMaterial != null && mr.sharedMaterial != ropeMaterial)
            mr.sharedMaterial = ropeMaterial;

        float wobbleAmpNow = Application.isPlaying ? CurrentWobble() : 0f;
        // In edit mode amplitude and age are forced to zero so the ropes stay straight regardless
        // of any pluck.
        float wobbleAge    = Application.isPlaying ? Time.time - pluckTime : 0f;

        int ringVerts = sides + 1;
        int rings     = segments + 1;
        Vector3 pulley = pulleyPoint.position;

        for (int ri = 0; ri < ropes; ri++)
        {
            var anchor = anchors[ri];
            // A null anchor skips its rope, leaving its vertices as they were last written, or all
            // at the origin if never written.
            if (anchor == null) continue;

            Vector3 end = anchor.position;

            // Fan the top end out horizontally from the pulley point, away from the anchor side.
            Vector3 flat = end - pulley; flat.y = 0f;
            // If the anchor is straight below the pulley there is no horizontal direction, so that
            // rope starts exactly at the pulley point.
            Vector3 near = pulley + (flat.sqrMagnitude > 1e-6f ? flat.normalized * spreadAtPulley : Vector3.zero);
            Vector3 span = near - end;
            float   len  = span.magnitude;
            if (len < 1e-4f) continue;                // base right on top of the wheel
            span /= len;

            // Chord frame. Cross with the world up normally; when the rope IS
            // vertical that cross collapses, so fall back to world right.
            Vector3 side = Vector3.Cross(span, Vector3.up);
            // Both thresholds are on squared lengths; a span within about 0.06 degrees of vertical
            // takes the world-right fallback.
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(span, Vector3.right);
            side.Normalize();
            // span and side are unit and perpendicular, so up is unit too and need not be
            // normalised.
            Vector3 up = Vector3.Cross(span, side);

            float phase = ri * 1.7f;                  // out of step, not a mirrored pluck
            // Even ropes sway sideways and odd ropes in the other axis, so neighbouring ropes do
            // not move together.
            Vector3 sway = (ri % 2 == 0) ? side : up;

            for (int rg = 0; rg <= segments; rg++)
            {
                // u runs 0 at the anchor to 1 at the pulley; with 16 segments each ring is 1/16 of
                // the rope length apart.
                float u = rg / (float)segments;       // spine is straight
                Vector3 center = Vector3.LerpUnclamped(end, near, u);

                // Zero at both ends (they stay on the base and the wheel),
                // full in the middle where a pluck reads.
                if (wobbleAmpNow > 0f)
                    center += sway * (Mathf.Sin(Mathf.PI * u) * wobbleAmpNow
                                      * Mathf.Sin(2f * Mathf.PI * wobbleFrequency * wobbleAge + phase));

                // uv.y runs with rope length so the texture keeps its scale.
                float v = u * len / tileLength;

                // si runs to sides inclusive: the last vertex repeats the first position with uv.x
                // = 1 to close the texture seam.
                for (int si = 0; si <= sides; si++)
                {
                    float ang = si / (float)sides * Mathf.PI * 2f;
                    Vector3 n = side * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                    int i = ri * rings * ringVerts + rg * ringVerts + si;
                    // Positions are built in world space and stored in this object's local space,
                    // so the object can sit anywhere.
                    verts[i] = transform.InverseTransformPoint(center + n * radius);
                    norms[i] = transform.InverseTransformDirection(n);
                    uvs[i]   = new Vector2(si / (float)sides, v);
                }
            }
        }

        mesh.vertices = verts;
        mesh.normals  = norms;
        mesh.uv       = uvs;
        // Bounds must be recalculated each frame or the moving ropes get culled against stale
        // bounds.
        mesh.RecalculateBounds();
    }
}
