using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Ambient life: drifting pollen motes near the player and butterflies around any
// banana patch in the scene. All of it is PARTICLES, not objects you can touch,
// so it can be dense and still collide with nothing. The motes (off by default)
// are built in Awake, the butterflies in Start. Both reuse the shared glow and
// butterfly materials, and a butterfly patch only emits while the camera is in range.
public class AmbientLifeVFX : MonoBehaviour
{
    [Header("Materials (auto-load if empty)")]
    [SerializeField] private Material glowMat;
    [Header("Materials (auto-load if empty)")]
    [SerializeField] private Material butterflyMat;
    [Header("Materials (auto-load if empty)")]
    [SerializeField] private Material moteMat;

    [SerializeField] private float  moteRadius = 16f;
    [SerializeField] private int    moteCount  = 200;
    [SerializeField] private Color  moteColour = new Color(1f, 0.92f, 0.65f, 1f);
    [Header("Motes")]
    [Tooltip("Off by default: the motes follow the camera, so they read as particles hanging round the player.")]
    [SerializeField] private bool   enableMotes = false;

    [Header("Butterflies")]
    [SerializeField] private float butterflyRange = 55f;
    [SerializeField] private int   butterfliesPerGroup = 9;

    private ParticleSystem _motes;
    private readonly List<ParticleSystem> _butterflies = new List<ParticleSystem>();
    private readonly List<Transform>      _butterflyAnchors = new List<Transform>();

    private void Awake()
    {
        if (enableMotes) BuildMotes();
    }

    // Start, not Awake, so the banana patches are already in the scene.
    private void Start()
    {
        // A patch root is the parent of any object whose name contains "BananaLeaf",
        // case-insensitive; the set keeps a patch with many leaves from getting several emitters.
        var roots = new HashSet<Transform>();
        // Inactive objects are skipped, so a patch disabled at Start never gets butterflies.
        foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
        {
            if (t.name.IndexOf("BananaLeaf", System.StringComparison.OrdinalIgnoreCase) >= 0
                && t.parent != null) roots.Add(t.parent);
        }

        foreach (var root in roots)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) continue;
            // The box starts from the first renderer's bounds rather than a default Bounds, which
            // would drag the world origin into the box.
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);

            // The two lists stay index-aligned: entry i of each belongs to the same patch, and the
            // range loop relies on that.
            _butterflies.Add(BuildButterflies(root, b));
            _butterflyAnchors.Add(root);
        }

        // The loop runs for the life of this component; it checks every 0.6s rather than every
        // frame.
        StartCoroutine(RangeLoop());
    }

    // Keep the motes centred a little IN FRONT of the camera rather than around
    // it, so there is always some pollen in the player's eye line.
    private void LateUpdate()
    {
        var cam = Camera.main;
        if (cam == null || _motes == null) return;
        // Example: with moteRadius 16 the cloud's centre sits 7.2 units ahead of the camera, so
        // the 16-unit sphere still wraps the camera itself.
        _motes.transform.position = cam.transform.position
                                  + cam.transform.forward * (moteRadius * 0.45f);
    }

    // Switch a patch's butterflies on and off with the camera's distance. Turning
    // emission off only stops new butterflies from appearing; the ones already in
    // the air live out their lifetime instead of popping out of existence.
    private IEnumerator RangeLoop()
    {
        var wait = new WaitForSeconds(0.6f);
        while (true)
        {
            var cam = Camera.main;
            if (cam != null)
            {
                // Compared squared so no square root is taken per patch; 55 gives 3025.
                var rangeSq = butterflyRange * butterflyRange;
                for (int i = 0; i < _butterflies.Count; i++)
                {
                    var ps = _butterflies[i];
                    // A patch destroyed at runtime takes its child emitter with it, leaving a null
                    // entry that is skipped.
                    if (ps == null) continue;
                    bool near = (_butterflyAnchors[i].position - cam.transform.position).sqrMagnitude < rangeSq;

                    var em = ps.emission;
                    // Only writes on a change, so an emitter already in the right state is not
                    // touched every tick.
                    if (em.enabled != near)
                    {
                        em.enabled = near;
                        // The emitter is built stopped, so the first time it comes in range it
                        // must also be started, not just given emission.
                        if (near && !ps.isPlaying) ps.Play();
                    }
                }
            }
            yield return wait;
        }
    }

    // ---- 1. Motes: a cloud of tiny glows hanging in the light, drifting up --------
    private void BuildMotes()
    {
        var go = new GameObject("~Ambient_Motes");
        go.transform.SetParent(transform, false);
        _motes = go.AddComponent<ParticleSystem>();

        var main = _motes.main;
        main.loop = true;
        main.playOnAwake = true;
        main.maxParticles = moteCount;
        // Prewarm simulates a full loop up front, so the cloud does not grow in from empty.
        main.prewarm = true;                       // a full cloud from frame one
        main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 11f);
        main.startSpeed    = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize     = new ParticleSystem.MinMaxCurve(0.14f, 0.34f);
        main.startColor    = new ParticleSystem.MinMaxGradient(moteColour,
                              new Color(moteColour.r, moteColour.g, moteColour.b, moteColour.a * 0.6f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Negative gravity makes the motes rise; the value is tiny so the climb is slow.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.004f);  // a gentle rise

        var em = _motes.emission;
        // Rate times mean lifetime keeps the count near the cap: 200/7 is about 28.6 a second,
        // times about 8.5s average life is about 243, so maxParticles is what limits it.
        em.rateOverTime = new ParticleSystem.MinMaxCurve(moteCount / 7f);
        em.enabled = true;

        // Emitted through the whole volume of the sphere.
        var shape = _motes.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = moteRadius;
        // A thickness of 1 emits from the whole volume; 0 would emit only on the sphere's surface.
        shape.radiusThickness = 1f;

        // Noise is what makes them drift instead of floating in straight lines.
        var noise = _motes.noise;
        noise.enabled = true;
        noise.strength = 0.35f;
        noise.frequency = 0.15f;
        noise.scrollSpeed = 0.1f;
        noise.damping = true;

        // They fade in and out rather than popping, so the cloud is never "full"
        // or "empty" at any one moment, which is what keeps it airy.
        var col = _motes.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var size = _motes.sizeOverLifetime;
        size.enabled = true;
        // Two slow swells over their life, so the motes read as twinkling.
        var sizeCurve = new AnimationCurve(
            new Keyframe(0f, 0.6f), new Keyframe(0.25f, 1f),
            new Keyframe(0.5f, 0.55f), new Keyframe(0.75f, 1f), new Keyframe(1f, 0.6f));
        // The curve is a multiplier on the start size, so a mote swings between 55% and 100% of
        // it.
        size.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        var r = go.GetComponent<ParticleSystemRenderer>();
        // Falls back to the glow material when no mote material is set.
        r.material = moteMat != null ? moteMat : glowMat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Sorting fudge shifts the motes' sorting against other transparent objects.
        r.sortingFudge = 50f;
    }

    // ---- 2. Butterflies around one patch -------------------------------------------
    // Returns the new emitter, stopped and with emission off, so the range loop can
    // switch it on when the camera comes near.
    private ParticleSystem BuildButterflies(Transform group, Bounds b)
    {
        var go = new GameObject("~Ambient_Butterflies");
        // Parented to the patch, so the emitter is cleaned up with it.
        go.transform.SetParent(group, true);
        // Lifted 1.2 units above the patch's bounds centre so they fly above the leaves rather
        // than inside them.
        go.transform.position = b.center + Vector3.up * 1.2f;

        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // The cap is the flock size; emission only tops up what has died.
        main.maxParticles = butterfliesPerGroup;
        main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.22f, 0.34f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.55f, 0.75f, 1f), new Color(0.6f, 0.85f, 1f, 1f));
        // World, so butterflies already in the air do not move with the emitter.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0f;

        var em = ps.emission;
        // With 9 per group one butterfly a second spawns, well under the cap over a 9-14s life, so
        // the flock fills over several seconds.
        em.rateOverTime = new ParticleSystem.MinMaxCurve(butterfliesPerGroup / 9f);
        em.enabled = false;

        // Flutter over the patch: a box roughly a patch wide and head height,
        // wide and flat rather than a tall column.
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        // Never under 3 across, so a small patch still has room; otherwise 80% of its footprint.
        shape.scale = new Vector3(Mathf.Max(3f, b.size.x * 0.8f), 2.5f, Mathf.Max(3f, b.size.z * 0.8f));

        // Noise is what gives them their own erratic little paths.
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 1.6f;
        noise.frequency = 0.35f;
        noise.scrollSpeed = 0.4f;
        noise.damping = true;
        noise.octaveCount = 2;

        // No forward thrust: this is a flock hovering over the patch. Only a slow
        // vertical bob is added.
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        var flat = AnimationCurve.Constant(0f, 1f, 0f);  // fraction of max speed: 0
        // The constant-zero curve times 1 gives no added horizontal velocity; noise alone moves
        // them sideways.
        vel.x = new ParticleSystem.MinMaxCurve(1f, flat);
        vel.z = new ParticleSystem.MinMaxCurve(1f, flat);
        // A bob of plus and minus 0.05 units per second (0.25 times 0.2), up, down, up again over
        // one life.
        vel.y = new ParticleSystem.MinMaxCurve(0.25f,
            new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.5f, -0.2f), new Keyframe(1f, 0.2f)));

        // A hard speed cap keeps them fluttering close to the patch.
        var limit = ps.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.limit = 1.4f;
        // Dampen takes off 30% of any speed above the limit each step rather than clamping to it.
        limit.dampen = 0.3f;

        // The flap: the texture sheet loops between the two wing poses of the
        // butterfly material.
        var tsa = ps.textureSheetAnimation;
        tsa.enabled = true;
        tsa.numTilesX = 2;
        tsa.numTilesY = 1;
        tsa.animation = ParticleSystemAnimationType.WholeSheet;
        // 100 cycles of the two tiles over a 9-14s life gives about 7-11 flaps per second.
        tsa.cycleCount = 100;
        tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.material = butterflyMat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        // Aligned to their velocity, so each butterfly faces the way it flies.
        r.alignment = ParticleSystemRenderSpace.Velocity;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        // Fade in and out at the ends of their life, with a warm tint in the middle.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(1f, 0.95f, 0.6f), 0.5f),
                    new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(1f, 0.92f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        // Stopped here so nothing emits until the range loop starts it.
        ps.Stop();
        return ps;
    }
}
