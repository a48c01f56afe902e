using TELVOVIO.Audio;
using UnityEngine;

/// <summary>
/// The Unbound's Thunderclap, as the wearer sees themselves: crackling arcs
/// LEAPING around a figure's own body, flaring to arm's length off its flank
/// now and then, so the aura reads as ELECTRICITY rather than sparks drifting
/// off the model. Lives under the model root and moves with the runner: a
/// forward-walking runner dragged a world-space aura a stride behind them, so
/// now every bolt is drawn between points on the body.
///
/// BUILT, NOT AUTHORED: a GameObject holding this component comes up with the
/// whole look - two small particle emitters (glow + sparks) and a pool of
/// LineRenderer bolts - every bolt redrawn a few times a second with jagged
/// midpoints between random spots on the body, at random widths in the warm
/// electric palette. Drop it where the wearer stands.
/// </summary>
[DisallowMultipleComponent]
public class LightningAura : MonoBehaviour
{
    [Header("Body")]
    [SerializeField] private float bodyHeight = 1.9f;
    [SerializeField] private float bodyRadius = 0.42f;

    [Header("Bolts")]
    [SerializeField] private int boltCount = 14;
    [SerializeField] private int segments = 9;
    [SerializeField] private float jitter = 0.14f;
    [SerializeField] private float minLife = 0.05f;
    [SerializeField] private float maxLife = 0.12f;
    [SerializeField] private float widthMin = 0.025f;
    [SerializeField] private float widthMax = 0.07f;
    [SerializeField, Range(0f, 1f)] private float reachOutChance = 0.35f;
    [SerializeField] private float reachOut = 0.7f;

    [Header("Look")]
    [SerializeField] private Color coreColour = new Color(1f, 0.95f, 0.75f);
    [SerializeField] private Color edgeColour = new Color(1f, 0.5f, 0.08f);

    [SerializeField] private Material boltMaterial;
    [SerializeField] private Material glowMaterial;
    [SerializeField] private Material sparkMaterial;

    private class Bolt
    {
        public LineRenderer lr;
        public LineRenderer branch;
        public float dieAt;
    }

    private readonly System.Collections.Generic.List<Bolt> _bolts = new();
    private ParticleSystem _glow, _sparks;
    private Transform _root;
    private bool _on;
    private Vector3[] _buf;

    public bool IsOn => _on;

    private void Awake()
    {
        // One more point than segments, since a line of N segments needs N + 1 vertices.
        _buf = new Vector3[segments + 1];
        _root = new GameObject("~LightningAura").transform;
        _root.SetParent(transform, false);
        _root.localPosition = Vector3.zero;

        for (int i = 0; i < boltCount; i++)
            _bolts.Add(new Bolt { lr = MakeLine("Bolt" + i), branch = MakeLine("Branch" + i), dieAt = -1f });

        BuildGlow();
        BuildSparks();
        // The aura carries its own crackle loop, so it rides on the wearer.
        GameplayAudio.AttachLoop(_root.gameObject, "electric_crackle");
        // Built switched off, so the crackle loop and particles only run once SetActive(true) is
        // called.
        SetActive(false);
    }

    public void SetActive(bool on)
    {
        _on = on;
        _root.gameObject.SetActive(on);
        // Stopping with StopEmitting lets live glow and spark particles fade out rather than
        // vanish.
        if (_glow) { var em = _glow.emission; em.enabled = on; if (on) _glow.Play(); else _glow.Stop(false, ParticleSystemStopBehavior.StopEmitting); }
        if (_sparks) { var em = _sparks.emission; em.enabled = on; if (on) _sparks.Play(); else _sparks.Stop(false, ParticleSystemStopBehavior.StopEmitting); }
        // Clearing dieAt to -1 makes every bolt redraw on the first LateUpdate after switching
        // back on.
        if (!on) foreach (var b in _bolts) { b.lr.enabled = false; b.branch.enabled = false; b.dieAt = -1f; }
    }

    private void LateUpdate()
    {
        if (!_on) return;
        float t = Time.time;
        foreach (var b in _bolts)
        {
            // Each bolt keeps its shape until its own random lifetime ends, so bolts flicker out
            // of step with each other.
            if (t < b.dieAt) continue;
            Redraw(b);
            b.dieAt = t + Random.Range(minLife, maxLife);
        }
    }

    /// <summary>A point on the body surface (vertices are in the root's local
    /// space, so they stay on the figure as it runs). The x/z pinch toward the
    /// top and bottom gives a rounded silhouette rather than a capsule.</summary>
    private Vector3 OnBody(float radiusMul)
    {
        float ang = Random.value * Mathf.PI * 2f;
        // Height starts 0.05 above the root so bolts never sit exactly on the ground plane.
        float h = Random.Range(0.05f, bodyHeight);
        // pinched at top and bottom, fullest mid-torso
        float mid = Mathf.Sin(Mathf.Clamp01(h / bodyHeight) * Mathf.PI) * 0.35f + 0.65f;
        float r = bodyRadius * mid * radiusMul;
        return new Vector3(Mathf.Cos(ang) * r, h, Mathf.Sin(ang) * r);
    }

    private void Redraw(Bolt b)
    {
        // Either a tight loop on the body, or a leap out to arm's length off
        // a flank - the leap is what breaks the silhouette into a silhouette
        // of lightning.
        Vector3 from = OnBody(1f);
        Vector3 to;
        if (Random.value < reachOutChance)
        {
            // If from lies on the vertical axis the flank has zero length, normalized returns
            // zero, and the bolt reaches only up or down.
            Vector3 flank = new Vector3(from.x, 0f, from.z).normalized;
            to = from + flank * reachOut + Vector3.up * Random.Range(-0.4f, 0.4f);
        }
        else to = OnBody(1f);

        Jagged(from, to, _buf, jitter);
        Apply(b.lr, _buf, Random.Range(widthMin, widthMax));

        // Second pass off the first: a short fork off a point partway along -
        // the classic branching look.
        int forkAt = Random.Range(2, segments - 2);
        Vector3 fork = _buf[forkAt];
        Vector3 forkTo = fork + Random.onUnitSphere * 0.28f + Vector3.up * Random.Range(-0.1f, 0.25f);
        // A new array per redraw; the branch always has 5 points, independent of segments.
        var branch = new Vector3[5];
        Jagged(fork, forkTo, branch, jitter * 0.6f);
        Apply(b.branch, branch, Random.Range(widthMin, widthMax) * 0.5f);
    }

    private static void Jagged(Vector3 a, Vector3 b, Vector3[] into, float jitter)
    {
        int last = into.Length - 1;
        // When a and b coincide dir is zero, every side vector is zero, and the bolt collapses to
        // one point.
        Vector3 dir = (b - a).normalized;
        Vector3 side = Vector3.Cross(dir, Random.onUnitSphere).normalized;
        Vector3 side2 = Vector3.Cross(dir, side);
        for (int i = 0; i <= last; i++)
        {
            // Needs at least two points, otherwise last is 0 and the division is by zero.
            float f = i / (float)last;
            Vector3 p = Vector3.Lerp(a, b, f);
            // Displace in the plane perpendicular to the arc, most in the middle.
            float mid = Mathf.Sin(f * Mathf.PI);
            p += (side * Random.Range(-1f, 1f) + side2 * Random.Range(-1f, 1f)) * jitter * mid;
            into[i] = p;
        }
    }

    private void Apply(LineRenderer lr, Vector3[] pts, float width)
    {
        lr.enabled = true;
        lr.positionCount = pts.Length;
        lr.SetPositions(pts);
        lr.widthMultiplier = width;
        // Each bolt picks its own electric shade, so a crackling ring is not
        // one uniform stroke.
        float shade = Random.Range(0.75f, 1.1f);
        var grad = new Gradient();
        grad.SetKeys(
            new[]
            {
                new GradientColorKey(edgeColour * shade, 0f),
                new GradientColorKey(coreColour * shade, 0.5f),
                new GradientColorKey(edgeColour * shade, 1f),
            },
            new[]
            {
                new GradientAlphaKey(0.2f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(1f, 0.85f),
                new GradientAlphaKey(0.2f, 1f),
            });
        lr.colorGradient = grad;
    }

    // ---- construction ----

    private LineRenderer MakeLine(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.material = boltMaterial;
        // Local-space points stay attached to the root, so the bolts move with the runner.
        lr.useWorldSpace = false; // bolts follow the runner as they run
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
        lr.numCapVertices = 2;
        lr.numCornerVertices = 2;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.enabled = false;
        return lr;
    }

    private void BuildGlow()
    {
        var go = new GameObject("~AuraGlow");
        go.transform.SetParent(_root, false);
        go.transform.localPosition = new Vector3(0, bodyHeight * 0.5f, 0);
        _glow = go.AddComponent<ParticleSystem>();
        var m = _glow.main;
        m.loop = true; m.playOnAwake = false; m.maxParticles = 24;
        m.startLifetime = 0.5f; m.startSpeed = 0f;
        m.startSize3D = true;
        m.startSizeX = new ParticleSystem.MinMaxCurve(bodyRadius * 3.2f, bodyRadius * 4.2f);
        m.startSizeY = new ParticleSystem.MinMaxCurve(bodyHeight * 1.15f, bodyHeight * 1.35f);
        m.startSizeZ = 1f;
        m.startColor = new ParticleSystem.MinMaxGradient(
            new Color(edgeColour.r, edgeColour.g, edgeColour.b, 0.28f),
            new Color(coreColour.r, coreColour.g, coreColour.b, 0.18f));
        // Local simulation keeps glow and sparks moving with the wearer instead of trailing
        // behind.
        m.simulationSpace = ParticleSystemSimulationSpace.Local;
        m.startRotation = 0f;
        // Emission is left off here; SetActive turns it on.
        var em = _glow.emission; em.rateOverTime = 8f; em.enabled = false;
        var shape = _glow.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.06f;
        var col = _glow.colorOverLifetime;
        col.enabled = true;
        var gg = new Gradient();
        gg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = gg;
        var size = _glow.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 0.9f, 1, 1.08f));
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.material = glowMaterial; pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.sortingFudge = 5f; pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; pr.receiveShadows = false;
    }

    private void BuildSparks()
    {
        var go = new GameObject("~AuraSparks");
        go.transform.SetParent(_root, false);
        go.transform.localPosition = new Vector3(0, bodyHeight * 0.5f, 0);
        _sparks = go.AddComponent<ParticleSystem>();
        var m = _sparks.main;
        m.loop = true; m.playOnAwake = false; m.maxParticles = 120;
        m.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
        m.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
        m.startColor = new ParticleSystem.MinMaxGradient(coreColour, edgeColour);
        m.simulationSpace = ParticleSystemSimulationSpace.Local;
        // A negative gravity modifier pushes particles upward.
        m.gravityModifier = -0.3f; // sparks rise a little
        m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        var em = _sparks.emission; em.rateOverTime = 70f; em.enabled = false;
        var shape = _sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(bodyRadius * 2.2f, bodyHeight, bodyRadius * 2.2f);
        var col = _sparks.colorOverLifetime;
        col.enabled = true;
        var gg = new Gradient();
        gg.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
        col.color = gg;
        var size = _sparks.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 1f, 1, 0.1f));
        var rot = _sparks.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
        var noise = _sparks.noise;
        noise.enabled = true;
        noise.strength = 0.6f; noise.frequency = 1.5f; noise.scrollSpeed = 1.5f;
        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.material = sparkMaterial; pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; pr.receiveShadows = false;
    }
}
