using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// The wormhole someone disappears into. A sci-fi tunnel — coloured:
//
//   * two counter-wound spirals spinning round the axis, twining from violet through
//     hot pink to cyan and back (a helix, not three stripes marching down)
//   * a starfield streaming past you — tame at the start, racing at the end
//   * the other side: a flat "window" facing the player, with a view of the destination
//     rendered onto it by a camera sitting there (zero fade, so at full rush it IS the
//     destination)
//   * the screen is dragged after: barrel lens warp, chromatic aberration, bloom
//
// `SetRush` runs 0 → 1 as the trip finishes; everything grows and speeds with it.
public class RiftTunnel : MonoBehaviour
{
    static readonly int FadeId = Shader.PropertyToID("_Fade");
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int FlowId = Shader.PropertyToID("_Flow");
    static readonly int WarpId = Shader.PropertyToID("_Warp");
    static readonly int AmountId = Shader.PropertyToID("_Amount");
    static readonly int ViewTexId = Shader.PropertyToID("_ViewTex");
    static readonly int HasViewId = Shader.PropertyToID("_HasView");

    public float radius = 9f;
    public float length = 200f;
    [Tooltip("How far behind the camera the tube starts (m).")]
    public float behindCamera = 12f;
    [Tooltip("Laid along a fixed line: the tube's radius (m), and how far behind the origin it starts. " +
             "Wider than the camera-wrapped tube, so a camera circling the runner never comes near the walls.")]
    public float fixedRadius = 14f;
    public float behindOrigin = 60f;

    [Tooltip("How the far end comes in as SetRush runs 0 to 1: its distance ahead is " +
             "(length - behind) / (1 + grow * rush^power). A steady slide only showed the window in the " +
             "last frames (perspective); this keeps it growing on screen.")]
    public float rushGrow = 16.5f;
    public float rushPower = 3.6f;
    [Tooltip("How fast the walls stream back (m/s), and how much faster at the end of the trip.")]
    public float speed = 70f;
    public float rushSpeedUp = 2.5f;

    [Header("Window onto the other side")]
    [Tooltip("The window's radius as a share of the tube's.")]
    [Range(0.3f, 0.95f)]
    public float windowSize = 0.78f;
    public float windowFov = 72f;

    [Header("Screen effects")]
    public float lensWarp = -0.32f;
    public float lensWarpRush = -0.6f;
    public float chromatic = 0.45f;
    public float bloom = 1.1f;
    public Color vignetteColor = new Color(0.22f, 0.02f, 0.4f);

    public Material tunnelMaterial;
    public Material flashMaterial;
    [Tooltip("The window at the far end onto the other side (TELVOVIO/RiftTunnelWindow).")]
    public Material windowMaterial;
    [Tooltip("Speed lines over the screen (TELVOVIO/RiftSpeedLines).")]
    public Material speedLinesMaterial;

    Transform _tube, _flash, _lines, _window;
    MeshRenderer _tubeRenderer, _flashRenderer, _linesRenderer, _windowRenderer;
    Material _tubeInstance, _flashInstance, _linesInstance, _windowInstance, _particleMat, _puffMat;
    ParticleSystem _stars, _puffs;

    Volume _volume;
    LensDistortion _lens;
    ChromaticAberration _chroma;
    Bloom _bloom;
    Vignette _vignette;

    Camera _viewCam;
    RenderTexture _viewRT;
    bool _hasView;

    float _rush;
    float _flashAlpha;
    float _flow;
    float _starDebt, _puffDebt;

    // Fixed-line mode (the race reward): the tunnel is laid along one line in space instead
    // of wrapping the camera. The camera keeps orbiting the runner; only the tunnel turns.
    bool _fixed;
    Vector3 _origin;
    Vector3 _axis;

    public bool Showing => _tubeRenderer != null && _tubeRenderer.enabled;
    bool Built => _tube != null;

    void Awake()
    {
        if (Application.isBatchMode) { enabled = false; return; }
        _tube = new GameObject("Tube").transform;
        _tube.SetParent(transform, false);
        _tube.gameObject.AddComponent<MeshFilter>().sharedMesh = BuildTube(56);
        _tubeRenderer = Quiet(_tube.gameObject.AddComponent<MeshRenderer>());
        if (tunnelMaterial != null)
        {
            _tubeRenderer.sharedMaterial = _tubeInstance = new Material(tunnelMaterial);
            _tubeInstance.SetFloat("_Length", length);
        }
        _tubeRenderer.enabled = false;

        // The far end, made visible as a window: a circle at the tube's end facing back down it
        // (offset in tube space, so `SetRush` and `_fixed` both keep it there).
        _window = new GameObject("Window").transform;
        _window.SetParent(_tube, false);
        // Sits 0.6 m short of the far cap so the cap does not cover it; it is parented to the
        // tube, so it follows the tube's push and scale.
        _window.localPosition = Vector3.forward * (length - 0.6f);
        _window.gameObject.AddComponent<MeshFilter>().sharedMesh = BuildDisc(radius * windowSize, 64);
        _windowRenderer = Quiet(_window.gameObject.AddComponent<MeshRenderer>());
        if (windowMaterial != null)
        {
            _windowRenderer.sharedMaterial = _windowInstance = new Material(windowMaterial);
        }
        _windowRenderer.enabled = false;

        _flash = MakeQuad("Flash", flashMaterial, out _flashRenderer, out _flashInstance);
        if (_flashInstance != null) { _flashInstance.SetFloat("_Falloff", 0.5f); _flashInstance.SetFloat("_Ragged", 0f); }
        _lines = MakeQuad("SpeedLines", speedLinesMaterial, out _linesRenderer, out _linesInstance);

        // Two particle layers. Stars: additive glitter, stretched into streaks in the motion
        // direction — a galaxy, not a snowstorm. Nebula puffs: big soft tinted blobs that
        // give the emptiness colour and depth.
        if (flashMaterial != null)
        {
            _particleMat = new Material(flashMaterial) { name = "RiftTunnel Stars" };
            _particleMat.SetFloat("_Falloff", 1.6f);
            _particleMat.SetFloat("_Ragged", 0f);
            _particleMat.SetColor(ColorId, new Color(2.2f, 2.2f, 2.6f, 1f));   // white, hot
            _puffMat = new Material(flashMaterial) { name = "RiftTunnel Nebula" };
            _puffMat.SetFloat("_Falloff", 2.6f);
            _puffMat.SetFloat("_Ragged", 0.6f);
            _puffMat.SetColor(ColorId, new Color(1.2f, 1.2f, 1.4f, 1f));
        }
        _stars = BuildParticles("Stars", _particleMat, 900, ParticleSystemRenderMode.Stretch);
        _puffs = BuildParticles("NebulaPuffs", _puffMat, 60, ParticleSystemRenderMode.Billboard);

        BuildVolume();
    }

    void OnEnable()
    {
        RenderPipelineManager.beginCameraRendering += Place;
        RenderPipelineManager.endCameraRendering += AfterRender;
    }

    void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= Place;
        RenderPipelineManager.endCameraRendering -= AfterRender;
    }

    public void Show()
    {
        if (!Built) return;
        _fixed = false;
        _tube.localScale = Vector3.one;
        Begin();
    }

    // Lay it along a line in space and let go of it. The walls stay where they are while the
    // trip runs; the camera goes on orbiting, so the wrap-around-the-camera "tube" never showed.
    public void Show(Vector3 origin, Vector3 axis)
    {
        if (!Built) return;
        _fixed = true;
        _origin = origin;
        _axis = axis.normalized;
        // Scale the tube's cross-section out to the fixed-line radius.
        // Length doesn't scale — it's there to be flown along.
        float s = fixedRadius / Mathf.Max(0.1f, radius);
        _tube.localScale = new Vector3(s, s, 1f);
        Begin();
    }

    void Begin()
    {
        // Every trip starts from a clean state; a leftover debt or rush from the last trip would
        // jolt the first frame.
        _rush = 0f; _flow = 0f; _starDebt = 0f; _puffDebt = 0f;
        SetFade(1f);
        _tubeRenderer.enabled = true;
        _windowRenderer.enabled = _windowInstance != null;
        // The window shader is told whether a destination view exists; ShowDestination sets it to
        // 1 later if it comes after Show.
        if (_windowInstance != null) _windowInstance.SetFloat(HasViewId, _hasView ? 1f : 0f);
        _linesRenderer.enabled = _linesInstance != null;
        // The view camera only renders while the tunnel shows and a destination has been given.
        if (_viewCam != null) _viewCam.enabled = _hasView;
        HideOverdraw();
        // The whole tube already exists at the start — a tunnel has no empty stage. So the
        // particles are brought with it: stars laid along it at random ages, and the nebula
        // puffs already out there, not switched on and born at once.
        for (int i = 0; i < 160; i++) EmitStar(Random.Range(0f, 1f));
        for (int i = 0; i < 10; i++) EmitPuff(Random.Range(0f, 1f));
    }

    public void Hide()
    {
        if (!Built) return;
        _tubeRenderer.enabled = false;
        _windowRenderer.enabled = false;
        _linesRenderer.enabled = false;
        if (_stars != null) _stars.Clear();
        if (_puffs != null) _puffs.Clear();
        if (_viewCam != null) _viewCam.enabled = false;
        // Forgets the destination, so the next trip shows no view until ShowDestination is called
        // again.
        _hasView = false;
        if (_volume != null) _volume.weight = 0f;
        // Every renderer hidden for the trip is restored, and the list cleared so it is not
        // restored twice.
        foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
        _hidden.Clear();
    }

    // The destination, as the camera at the other end actually sees it.
    public void ShowDestination(Vector3 position, Quaternion rotation)
    {
        if (!Built || _windowInstance == null) return;
        if (_viewCam == null)
        {
            GameObject go = new GameObject("RiftTunnelView") { hideFlags = HideFlags.HideAndDontSave };
            _viewCam = go.AddComponent<Camera>();
            var data = go.AddComponent<UniversalAdditionalCameraData>();
            data.renderShadows = false;
            data.renderPostProcessing = false;     // its own colour grade would read as a flaw
            data.antialiasing = AntialiasingMode.None;
            data.requiresColorOption = CameraOverrideOption.Off;

            // Square, since the window is round; half size on mobile platforms.
            int res = Application.isMobilePlatform ? 512 : 1024;
            _viewRT = new RenderTexture(res, res, 24, RenderTextureFormat.ARGBHalf)
                      { name = "RiftTunnelView", hideFlags = HideFlags.HideAndDontSave };
            _viewRT.Create();
            _windowInstance.SetTexture(ViewTexId, _viewRT);
        }

        Camera main = Camera.main;
        // CopyFrom overwrites the target texture, field of view and the rest, so those are set
        // again after it.
        if (main != null) _viewCam.CopyFrom(main);          // same skybox and settings as the main camera
        _viewCam.targetTexture = _viewRT;
        _viewCam.fieldOfView = windowFov;
        _viewCam.aspect = 1f;                               // the window is round
        _viewCam.nearClipPlane = 0.3f;
        _viewCam.allowMSAA = false;
        _viewCam.useOcclusionCulling = false;
        // Renders before the main camera, so its texture is ready when the window is drawn in the
        // same frame.
        _viewCam.depth = (main != null ? main.depth : 0f) - 2f;

        // The destination camera's own transform — the position and rotation are the same
        // lookup the caller uses to aim, so the view always matches the destination.
        _viewCam.transform.SetPositionAndRotation(position, rotation);
        // When called before Show, the camera stays off until Begin turns it on.
        _viewCam.enabled = Showing;
        _hasView = true;
        _windowInstance.SetFloat(HasViewId, 1f);
    }

    void OnDestroy()
    {
        foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
        if (_viewCam != null) Destroy(_viewCam.gameObject);
        if (_viewRT != null) { _viewRT.Release(); Destroy(_viewRT); }
        foreach (Material m in new[] { _tubeInstance, _flashInstance, _linesInstance,
                                       _windowInstance, _particleMat, _puffMat })
            if (m != null) Destroy(m);
        // The profile was made in code, so it is destroyed here with the other instances.
        if (_volume != null && _volume.sharedProfile != null) Destroy(_volume.sharedProfile);
    }

    // Renderers using the volumetric-cloud shader would seal the tube from inside, so they
    // are hidden outright while the tunnel runs and brought back after.
    readonly List<Renderer> _hidden = new List<Renderer>();

    void HideOverdraw()
    {
        // Only enabled renderers are taken, so renderers that were already off are not switched on
        // by Hide.
        foreach (MeshRenderer r in FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude))
        {
            Material m = r.sharedMaterial;
            if (!r.enabled || m == null || m.shader == null || m.shader.name != "Map2/VolumetricCloud") continue;
            r.enabled = false;
            _hidden.Add(r);
        }
    }

    // 0 = at rest (random particles, no screen warp), 1 = the trip's end. Drives the
    // flow speed, the warp and particle spawn velocity together.
    public void SetRush(float rush) { _rush = Mathf.Clamp01(rush); }

    public void SetFade(float fade)
    {
        if (_tubeInstance != null) _tubeInstance.SetFloat(FadeId, fade);
    }

    public void Flash(float alpha)
    {
        if (!Built) return;
        _flashAlpha = Mathf.Clamp01(alpha);
        // Tiny alphas switch the renderer off instead of drawing an invisible full-screen quad.
        _flashRenderer.enabled = _flashAlpha > 0.001f;
        if (_flashInstance != null)
            _flashInstance.SetColor(ColorId, new Color(3f, 2.8f, 3.2f, _flashAlpha));
    }

    void Update()
    {
        if (!Showing)
        {
            // The screen effects drop at once when the tunnel is hidden; while it shows, they
            // blend in over a third of a second.
            if (_volume != null && _volume.weight > 0f) _volume.weight = 0f;
            return;
        }

        float dt = Time.deltaTime;
        // Squared so the effects barely move in the first half: rush 0.5 gives 0.25, rush 0.9
        // gives 0.81.
        float rush = _rush * _rush;          // ease-in: it starts shoving, then rips

        float travelSpeed = speed * (1f + rushSpeedUp * rush);
        _flow += dt * travelSpeed;
        if (_tubeInstance != null)
        {
            _tubeInstance.SetFloat(FlowId, _flow);
            _tubeInstance.SetFloat(WarpId, rush);
        }
        if (_linesInstance != null)
            _linesInstance.SetFloat(AmountId, 0.35f + 0.65f * _rush);

        if (_volume != null)
        {
            _volume.weight = Mathf.MoveTowards(_volume.weight, 1f, dt * 3f);
            _lens.intensity.value = Mathf.Lerp(lensWarp, lensWarpRush, rush);
            _lens.scale.value = Mathf.Lerp(1f, 1.08f, rush);     // slight zoom: less black edge
            _chroma.intensity.value = Mathf.Lerp(chromatic, 1f, rush);
            _bloom.intensity.value = Mathf.Lerp(bloom, bloom * 1.2f, rush);
            _vignette.intensity.value = Mathf.Lerp(0.36f, 0.5f, rush);
        }

        // Fractional emission is carried over between frames, so low frame rates still emit the
        // right count: 260 per second at rest, 520 at full rush.
        _starDebt += dt * Mathf.Lerp(260f, 520f, rush);
        while (_starDebt >= 1f) { _starDebt -= 1f; EmitStar(0f); }
        _puffDebt += dt * 5f;
        while (_puffDebt >= 1f) { _puffDebt -= 1f; EmitPuff(0f); }
    }

    // Emit with a jump into the future: `age` high means the particle is partway close to
    // the camera already.
    void EmitStar(float age)
    {
        if (_stars == null) return;
        Frame(out Vector3 axis, out Vector3 centre);
        // A side vector crossed with the axis; when the axis is within about 11 degrees of
        // straight up or down, forward is used instead of up so the cross product never collapses
        // to zero.
        Vector3 up = Vector3.Cross(axis, Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.98f
                                            ? Vector3.forward : Vector3.up).normalized;
        Vector3 side = Vector3.Cross(up, axis);
        float angle = Random.value * Mathf.PI * 2f;
        // Within 85% of the fixed-line radius, denser toward the centre it's passing through.
        float r = Mathf.Lerp(1.6f, fixedRadius * 0.85f, Mathf.Sqrt(Random.value));
        // Spawn speed grows with the same squared rush, at 60% of the wall speed-up: with
        // rushSpeedUp 2.5, up to 2.5 times at rush 1.
        float v = Mathf.Lerp(90f, 170f, Random.value) * (1f + rushSpeedUp * _rush * _rush * 0.6f);
        float life = Random.Range(0.6f, 1f);

        ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
        {
            position = centre + axis * (v * life * (0.75f - age))              // ahead of the camera,
                       + (up * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * r,               // nearer in as time runs out
            velocity = -axis * v,
            startLifetime = life,
            startSize = Random.Range(0.05f, 0.16f),
            startColor = Color.Lerp(new Color(0.75f, 0.85f, 1f),               // white-blue
                                    Random.value < 0.5f ? new Color(1f, 0.55f, 1f)   // magenta
                                                        : new Color(0.5f, 0.95f, 1f), // cyan
                                    Random.value * 0.7f),
        };
        _stars.Emit(p, 1);
    }

    // A nebula puff: big, soft, violet or blue at low opacity, drifting slower than the
    // stars so it reads as "deep space with stuff in it".
    void EmitPuff(float age)
    {
        if (_puffs == null) return;
        Frame(out Vector3 axis, out Vector3 centre);
        Vector3 up = Vector3.Cross(axis, Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.98f
                                            ? Vector3.forward : Vector3.up).normalized;
        Vector3 side = Vector3.Cross(up, axis);
        float angle = Random.value * Mathf.PI * 2f;
        float r = Random.Range(4f, fixedRadius * 0.8f);   // wide off the axis: it's SEEN, that's the point
        float v = Random.Range(45f, 70f);                  // slower than stars: parallax
        float life = Random.Range(1.6f, 2.4f);             // enough to cross the tube end to end
        Color tint = Random.value < 0.5f ? new Color(0.7f, 0.15f, 1f, 0.16f)
                                         : new Color(0.15f, 0.6f, 1f, 0.14f);

        ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
        {
            position = centre + axis * (v * life * (0.8f - age))
                       + (up * Mathf.Cos(angle) + side * Mathf.Sin(angle)) * r,
            velocity = -axis * v,
            startLifetime = life,
            startSize = Random.Range(7f, 15f),
            startColor = tint,
            rotation = Random.Range(0f, 360f),
        };
        _puffs.Emit(p, 1);
    }

    void Frame(out Vector3 axis, out Vector3 centre)
    {
        Camera cam = Camera.main;
        if (_fixed)
        {
            axis = _axis;
            // In fixed-line mode the particles follow the tunnel's axis but are spawned around the
            // camera, so the camera stays inside the stream while it orbits.
            centre = cam != null ? cam.transform.position : _origin;   // the puff is *about* the camera
            return;
        }
        axis = cam != null ? cam.transform.forward : Vector3.forward;
        centre = cam != null ? cam.transform.position : transform.position;
    }

    // -------------------------------------------------------------- placement

    void Place(ScriptableRenderContext context, Camera cam)
    {
        // The destination view sees the world whole: the hidden renderers come back while
        // it renders.
        if (_viewCam != null && cam == _viewCam)
        {
            foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
            return;
        }
        // Only the main camera moves the tube and the overlays; other cameras see them where the
        // main camera left them.
        if (!Built || cam != Camera.main) return;
        Transform t = cam.transform;
        // The tube is pushed back as the rush grows, so its far end (and the window on it)
        // comes in toward the camera and keeps growing on screen.
        if (_tubeRenderer.enabled)
        {
            float from = length - (_fixed ? behindOrigin : behindCamera);
            // The far end's distance ahead is from / (1 + rushGrow * rush^rushPower), so push is
            // what it has moved in. With from = 188, rushGrow 16.5 and rushPower 3.6: at rush 0.5
            // it is 188 / (1 + 16.5 * 0.082) ≈ 80 m ahead, at rush 1 it is 188 / 17.5 ≈ 10.7 m.
            float push = from - from / (1f + rushGrow * Mathf.Pow(_rush, rushPower));
            if (_fixed)
            {
                // Same near-vertical guard as the particles: LookRotation needs an up that is not
                // parallel to the axis.
                Vector3 up = Mathf.Abs(Vector3.Dot(_axis, Vector3.up)) > 0.98f
                    ? Vector3.forward : Vector3.up;
                _tube.SetPositionAndRotation(_origin - _axis * (behindOrigin + push),
                                             Quaternion.LookRotation(_axis, up));
            }
            else
            {
                _tube.SetPositionAndRotation(t.position - t.forward * (behindCamera + push),
                                             Quaternion.LookRotation(t.forward, t.up));
            }
        }

        // Just past the near clip plane, so the overlays are never clipped; h is the view height
        // at that distance.
        float dist = cam.nearClipPlane + 0.1f;
        float h = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        if (_flashRenderer.enabled)
        {
            _flash.SetPositionAndRotation(t.position + t.forward * dist, Quaternion.LookRotation(t.forward, t.up));
            // Scaled to the wider side and tripled, so the flash covers the screen at any aspect.
            _flash.localScale = Vector3.one * h * Mathf.Max(1f, cam.aspect) * 3.2f;
        }
        if (_linesRenderer.enabled)
        {
            // Slightly further than the flash, so the two quads never fight in depth.
            float d = dist + 0.02f;
            float lh = 2f * d * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _lines.SetPositionAndRotation(t.position + t.forward * d, Quaternion.LookRotation(t.forward, t.up));
            // 5% oversize hides the quad's edges at the screen border.
            _lines.localScale = new Vector3(lh * cam.aspect * 1.05f, lh * 1.05f, 1f);
        }
    }

    // Once the destination view has rendered, the renderers it needed are hidden again
    // while the tunnel shows.
    void AfterRender(ScriptableRenderContext context, Camera cam)
    {
        // Only re-hides while the tunnel shows; after Hide the list is empty and the renderers
        // stay enabled.
        if (_viewCam != null && cam == _viewCam && Showing)
            foreach (Renderer r in _hidden) if (r != null) r.enabled = false;
    }

    // -------------------------------------------------------------- construction

    static MeshRenderer Quiet(MeshRenderer r)
    {
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        r.allowOcclusionWhenDynamic = false;
        return r;
    }

    Transform MakeQuad(string name, Material mat, out MeshRenderer renderer, out Material instance)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(transform, false);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = BuildQuad();
        renderer = Quiet(t.gameObject.AddComponent<MeshRenderer>());
        instance = mat != null ? new Material(mat) : null;
        renderer.sharedMaterial = instance;
        renderer.enabled = false;
        return t;
    }

    ParticleSystem BuildParticles(string name, Material mat, int max, ParticleSystemRenderMode mode)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared first; emission is switched off below, so every particle
        // comes from script.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.playOnAwake = false;
        main.loop = true;
        main.maxParticles = max;
        // World space: emitted particles keep their world position when the object moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;

        var emission = ps.emission;
        emission.enabled = false;        // all particles are emitted by script, straight down the tube
        var shape = ps.shape;
        shape.enabled = false;

        // Fade in instead of popping: particles ease in over 12% of their life, hold,
        // then ease out.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                  new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                          new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);

        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.renderMode = mode;
        r.allowOcclusionWhenDynamic = false;
        // Streak length is taken from velocity: a star at 170 m/s stretches about 6 units.
        if (mode == ParticleSystemRenderMode.Stretch) { r.velocityScale = 0.035f; r.lengthScale = 2f; }
        if (mat != null) r.sharedMaterial = mat;
        ps.Play();
        return ps;
    }

    void BuildVolume()
    {
        GameObject go = new GameObject("TunnelScreenFX");
        go.transform.SetParent(transform, false);
        _volume = go.AddComponent<Volume>();
        _volume.isGlobal = true;
        // High priority so this profile wins over the scene's own volumes while its weight is up.
        _volume.priority = 150f;
        _volume.weight = 0f;

        VolumeProfile p = ScriptableObject.CreateInstance<VolumeProfile>();
        p.name = "RiftTunnelFX";

        _lens = p.Add<LensDistortion>(true);
        _lens.intensity.Override(lensWarp);
        _lens.scale.Override(1f);

        _chroma = p.Add<ChromaticAberration>(true);
        _chroma.intensity.Override(chromatic);

        _bloom = p.Add<Bloom>(true);
        _bloom.intensity.Override(bloom);
        _bloom.threshold.Override(0.85f);
        _bloom.tint.Override(new Color(0.85f, 0.75f, 1f));

        _vignette = p.Add<Vignette>(true);
        _vignette.intensity.Override(0.36f);
        _vignette.smoothness.Override(0.5f);
        _vignette.color.Override(vignetteColor);

        ColorAdjustments ca = p.Add<ColorAdjustments>(true);
        ca.saturation.Override(18f);
        ca.contrast.Override(12f);

        _volume.sharedProfile = p;
    }

    // --------------------------------------------------------------- meshes

    Mesh BuildTube(int sides)
    {
        Mesh m = new Mesh { name = "RiftTunnel" };
        int rings = sides + 1;
        // Two rings of sides + 1 vertices, the last repeating the first so the u coordinate runs
        // 0..1 without a seam, plus one centre vertex for each end cap.
        var verts = new Vector3[rings * 2 + 2];
        var uvs = new Vector2[verts.Length];
        for (int i = 0; i < rings; i++)
        {
            float a = i / (float)sides * Mathf.PI * 2f;
            Vector3 p = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f);
            verts[i] = p; uvs[i] = new Vector2(i / (float)sides, 0f);
            verts[rings + i] = p + Vector3.forward * length; uvs[rings + i] = new Vector2(i / (float)sides, 1f);
        }
        verts[rings * 2] = Vector3.forward * length; uvs[rings * 2] = new Vector2(0.5f, 1f);      // far end
        verts[rings * 2 + 1] = Vector3.zero; uvs[rings * 2 + 1] = new Vector2(0.5f, 0f);          // near end

        var tris = new List<int>();
        for (int i = 0; i < sides; i++)
        {
            tris.Add(i); tris.Add(rings + i); tris.Add(i + 1);
            tris.Add(i + 1); tris.Add(rings + i); tris.Add(rings + i + 1);
            tris.Add(rings + i); tris.Add(rings * 2); tris.Add(rings + i + 1);                     // seal the far end
            tris.Add(i); tris.Add(i + 1); tris.Add(rings * 2 + 1);                                 // seal the near end
        }
        m.vertices = verts; m.uv = uvs; m.SetTriangles(tris, 0);
        m.RecalculateNormals();
        // Set by hand so the bounds cover the whole length the vertices span.
        m.bounds = new Bounds(Vector3.forward * length * 0.5f, new Vector3(radius * 2f, radius * 2f, length));
        return m;
    }

    static Mesh BuildDisc(float r, int n)
    {
        Vector3[] verts = new Vector3[n + 1];
        Vector2[] uvs = new Vector2[n + 1];
        int[] tris = new int[n * 3];
        verts[0] = Vector3.zero; uvs[0] = new Vector2(0.5f, 0.5f);
        for (int i = 0; i < n; i++)
        {
            float a = i / (float)n * Mathf.PI * 2f;
            Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            verts[1 + i] = d * r;
            uvs[1 + i] = d * 0.5f + new Vector2(0.5f, 0.5f);
            // The last wedge wraps back to vertex 1 through the modulo.
            tris[i * 3] = 0; tris[i * 3 + 1] = 1 + i; tris[i * 3 + 2] = 1 + (i + 1) % n;
        }
        var m = new Mesh { name = "RiftTunnelWindow", vertices = verts, uv = uvs, triangles = tris };
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    static Mesh BuildQuad()
    {
        Mesh m = new Mesh { name = "RiftFlash" };
        m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                             new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
        m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        m.RecalculateBounds();
        return m;
    }
}
