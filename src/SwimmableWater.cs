/*
 * Keeps a static registry of enabled water bodies and answers which one a world point is in and
 * how high its surface is there. Each instance caches its collider's bounds and box top when
 * enabled. TryGetSurface filters by those bounds and a depth limit, then raycasts against that one
 * collider for the true surface height. DepthAt measures down from that surface to the first solid
 * hit, and Splash plays the entry effect and sound.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A stretch a runner can swim. Put it on the thing you can see: the pond's own mesh,
/// or a water plane laid under a gap. The surface is that collider's own top.
/// </summary>
[DisallowMultipleComponent]
public class SwimmableWater : MonoBehaviour
{
    /// <summary>
    /// OnEnable adds an instance only if it has a collider, and OnDisable removes it.
    /// </summary>
    public static readonly List<SwimmableWater> All = new List<SwimmableWater>();

    [Tooltip("The surface. Leave empty to use this object's own collider.")]
    [SerializeField] private Collider surface;
    [Tooltip("How far under the surface still counts as in the water. Past it is the air " +
        "under a floating pond: the spawn yard lies 300 m straight below this one, and " +
        "without the limit a runner there was swum up to it. Keep it past " +
        "PlayerController.plungeMaxDepth (4 m) plus a frame of the fastest fall.")]
    [SerializeField] private float columnDepth = 6f;

    [Header("Splash")]
    [Tooltip("Spawned where a runner breaks the surface. Keep it soft: pickups and " +
        "landings here read as a blink, not a firework.")]
    [SerializeField] private GameObject splashEffect;
    [SerializeField] private float splashScaleMin = 0.45f;
    [SerializeField] private float splashScaleMax = 0.9f;
    [SerializeField] private float splashLifetime = 3f;
    [SerializeField] private string splashSfx = "water_splash";
    [SerializeField] private string strokeSfx = "water_paddle";

    private float _surfaceY;
    /// <summary>
    /// Read once in OnEnable, so the bounds and surface height describe the collider as it was
    /// then.
    /// </summary>
    private Bounds _bounds;
    /// <summary>
    /// Scratch buffer shared by every DepthAt call; it holds at most eight hits.
    /// </summary>
    private static readonly RaycastHit[] _hits = new RaycastHit[8];

    public Collider Surface => surface;
    public float SurfaceY => _surfaceY;
    public string StrokeSfx => strokeSfx;

    private void Awake()
    {
        if (surface == null)
        {
            surface = GetComponent<Collider>();
        }
    }

    private void OnEnable()
    {
        if (surface == null)
        {
            surface = GetComponent<Collider>();
        }
        // With no collider, the component never joins All, so queries never see it.
        if (surface == null)
        {
            return;
        }
        _bounds = surface.bounds;
        // The top of the box.
        _surfaceY = _bounds.max.y;
        if (!All.Contains(this))
        {
            All.Add(this);
        }
    }

    private void OnDisable()
    {
        All.Remove(this);
    }

    public static bool IsWater(Collider c)
    {
        for (int i = 0; i < All.Count; i++)
        {
            // Compares by reference, so only registered surface colliders of enabled instances
            // count.
            if (All[i].surface == c)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The water column under this point, with its surface height read from the collider
    /// straight above it.
    /// </summary>
    public static bool TryGetSurface(Vector3 at, out SwimmableWater water, out float surfaceY)
    {
        // Where ponds overlap, the first instance in list order that passes wins.
        for (int i = 0; i < All.Count; i++)
        {
            SwimmableWater w = All[i];
            Bounds b = w._bounds;
            if (at.x < b.min.x || at.x > b.max.x || at.z < b.min.z || at.z > b.max.z)
            {
                continue;
            }
            // Example: with the top at 10 and columnDepth 6, a point at y 3.9 is rejected before
            // any raycast.
            if (at.y < w._surfaceY - w.columnDepth)
            {
                continue;
            }
            // Starting 5 above the top and reaching 10 down finds the surface within 5 either side
            // of the box top. The hit height replaces the box top on a sloped mesh.
            var ray = new Ray(new Vector3(at.x, w._surfaceY + 5f, at.z), Vector3.down);
            if (w.surface.Raycast(ray, out RaycastHit hit, 10f) && at.y >= hit.point.y - w.columnDepth)
            {
                water = w;
                surfaceY = hit.point.y;
                return true;
            }
        }
        water = null;
        surfaceY = 0f;
        return false;
    }

    public static float DepthAt(Vector3 at, float surfaceY, int solidMask, float maxDepth, Transform ignore = null)
    {
        // Starts 0.05 above the surface so a floor lying right at the surface still registers.
        int n = Physics.RaycastNonAlloc(
            new Vector3(at.x, surfaceY + 0.05f, at.z),
            Vector3.down,
            _hits,
            maxDepth + 0.05f,
            solidMask,
            QueryTriggerInteraction.Ignore);
        float depth = maxDepth;
        for (int i = 0; i < n; i++)
        {
            Collider c = _hits[i].collider;
            // Another pond's floor, or the runner's own body: neither is this one's bottom.
            if (IsWater(c) || (ignore != null && c.transform.IsChildOf(ignore)))
            {
                continue;
            }
            // Example: with the surface at 10 and a floor at 7, the hit distance from 10.05 is
            // 3.05, so the depth is 3. With no solid hit, the depth stays maxDepth.
            depth = Mathf.Min(depth, _hits[i].distance - 0.05f);
        }
        return Mathf.Max(0f, depth);
    }

    public void Splash(Vector3 at, float strength, PlayerController who)
    {
        // Headless runs skip the effect and sound entirely.
        if (Application.isBatchMode)
        {
            return;
        }
        strength = Mathf.Clamp01(strength);
        if (splashEffect != null)
        {
            var fx = Instantiate(splashEffect, new Vector3(at.x, _surfaceY + 0.02f, at.z), Quaternion.identity);
            // Multiplies the prefab's own scale; with the defaults, strength 0.5 gives 0.675
            // times.
            fx.transform.localScale *= Mathf.Lerp(splashScaleMin, splashScaleMax, strength);
            Destroy(fx, splashLifetime);
        }
        if (!string.IsNullOrEmpty(splashSfx))
        {
            // Volume runs from 0.5 at zero strength to 1 at full strength.
            TELVOVIO.Audio.GameplayAudio.PlayFor(who, splashSfx, at, Mathf.Lerp(0.5f, 1f, strength), 1f);
        }
    }
}
