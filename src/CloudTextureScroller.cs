using UnityEngine;

/// <summary>
/// Scrolls the texture offset of cloud materials through per-renderer property blocks, keeping each
/// material's own tiling. Because the texture repeats, wrapping the offset into 0..1 is seamless.
///
/// Cheap by design: per-frame cost is one property block update per plane, no physics, no mesh work.
///
/// Wind and per-plane jitter: all planes share a primary wind direction but each gets its own
/// slightly skewed direction and its own speed variation, so the layer reads as several uneven
/// masses drifting rather than one sheet sliding.
/// </summary>
[DisallowMultipleComponent]
public class CloudTextureScroller : MonoBehaviour
{
    /// <summary>
    /// Renderers are collected once in Start, so renderers added or re-enabled later are not
    /// scrolled until Build runs again.
    /// </summary>
    [Header("Scope")]
    [Tooltip("Scroll every child renderer under this object. Off = only this object's own renderer.")]
    public bool includeChildren = true;

    [Header("Drift (wind)")]
    [Tooltip("Primary wind direction in UV space. All clouds mostly drift this way.")]
    public Vector2 windDirection = new Vector2(1f, 0.12f);
    /// <summary>
    /// Speed is in UV units, so with a tiling of 1 a speed of 0.012 crosses one full texture repeat
    /// in about 83 seconds.
    /// </summary>
    [Tooltip("Base scroll speed in UV units per second. Clouds are slow — 0.005 to 0.02 looks gentle.")]
    public float scrollSpeed = 0.012f;

    [Header("Per-plane variation (realism)")]
    [Tooltip("Random +/- added to each plane's speed so they don't all move at the same rate.")]
    public float speedVariation = 0.006f;
    /// <summary>
    /// Each plane's direction is rotated by a random angle in this range, so 18 fans the planes
    /// across a 36 degree spread.
    /// </summary>
    [Tooltip("Random +/- angle (degrees) added to each plane's direction so they fan out slightly.")]
    [Range(0f, 90f)]
    public float directionJitter = 18f;
    [Tooltip("Randomize each plane's starting offset so they don't begin perfectly aligned.")]
    public bool randomizeStartOffset = true;

    // Built once so the per-frame loop only reads fields.
    private class CloudPlane
    {
        public Renderer renderer;
        public MaterialPropertyBlock mpb;
        /// <summary>
        /// Hashing the name once here keeps string lookups out of Update.
        /// </summary>
        public int stPropId;       // hashed once, not every frame
        /// <summary>
        /// The offset is written together with tiling in one ST vector, so the tiling must be
        /// stored to write it back unchanged.
        /// </summary>
        public Vector2 tiling;     // the material's own tiling, written back unchanged
        public Vector2 offset;
        public Vector2 velocity;   // per-plane wind, including its random direction/speed offset
    }

    private readonly System.Collections.Generic.List<CloudPlane> _planes
        = new System.Collections.Generic.List<CloudPlane>();

    private void Start()
    {
        Build();
    }

    private void Build()
    {
        _planes.Clear();
        // Passing true also collects renderers on inactive children, so they already scroll
        // correctly if they are enabled later.
        Renderer[] rs = includeChildren
            ? GetComponentsInChildren<Renderer>(true)
            : GetComponents<Renderer>();

        // Base wind direction, normalised. Guard against a zero vector.
        Vector2 baseDir = windDirection.sqrMagnitude < 1e-6f
            ? Vector2.right
            : windDirection.normalized;

        foreach (Renderer r in rs)
        {
            // sharedMaterial is only read, never written, so no material instance is created; each
            // renderer's change lives in its property block.
            Material m = r.sharedMaterial;
            if (m == null) continue;

            // URP lit shaders expose _BaseMap_ST; old built-in ones expose _MainTex_ST.
            bool urp = m.HasProperty("_BaseMap");
            string stName = urp ? "_BaseMap_ST" : "_MainTex_ST";
            // A material with neither texture property has no ST vector to drive, so it is skipped
            // rather than given a dead plane.
            if (!urp && !m.HasProperty("_MainTex")) continue;

            // The material's current ST is the starting point, so tiling and any authored offset
            // set in the material carry over.
            Vector4 st = m.GetVector(stName);
            var p = new CloudPlane
            {
                renderer = r,
                mpb = new MaterialPropertyBlock(),
                stPropId = Shader.PropertyToID(stName),
                tiling = new Vector2(st.x, st.y),
                offset = new Vector2(st.z, st.w),
            };

            // Per-plane direction: rotate the wind by a random angle within jitter range.
            float angleRad = Random.Range(-directionJitter, directionJitter) * Mathf.Deg2Rad;
            // This is a standard 2D rotation of baseDir; the length of dir stays 1, so planeSpeed
            // alone sets how fast the plane moves.
            float cos = Mathf.Cos(angleRad);
            float sin = Mathf.Sin(angleRad);
            Vector2 dir = new Vector2(
                baseDir.x * cos - baseDir.y * sin,
                baseDir.x * sin + baseDir.y * cos
            );

            // Per-plane speed: base ± variation, clamped so nothing drifts against the grain.
            float planeSpeed = scrollSpeed + Random.Range(-speedVariation, speedVariation);
            // With speedVariation larger than scrollSpeed, a negative draw clamps to 0, so that
            // plane stands still.
            planeSpeed = Mathf.Max(0f, planeSpeed);

            p.velocity = dir * planeSpeed;

            if (randomizeStartOffset)
            {
                // Random.value lies in 0..1, one full repeat, so any start phase is possible and
                // the wrap in Update brings it back into range.
                p.offset += new Vector2(Random.value, Random.value);
            }

            _planes.Add(p);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < _planes.Count; i++)
        {
            CloudPlane p = _planes[i];
            // A renderer destroyed after Build compares equal to null in Unity and is skipped,
            // though its entry stays in the list.
            if (p.renderer == null) continue;

            // Advance and wrap into 0..1; the texture repeats, so the wrap shows no seam.
            p.offset += p.velocity * dt;
            // Mathf.Repeat also wraps negative values, for example -0.1 becomes 0.9, so westward
            // or downward wind wraps correctly too.
            p.offset.x = Mathf.Repeat(p.offset.x, 1f);
            p.offset.y = Mathf.Repeat(p.offset.y, 1f);

            // Reading the existing block first keeps any other per-renderer properties that were
            // set on it.
            p.renderer.GetPropertyBlock(p.mpb);
            p.mpb.SetVector(p.stPropId, new Vector4(p.tiling.x, p.tiling.y, p.offset.x, p.offset.y));
            p.renderer.SetPropertyBlock(p.mpb);
        }
    }
}
