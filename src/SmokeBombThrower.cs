using System;
using System.Collections;
using System.Collections.Generic;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The Smoke Bomb weapon: hold to aim a lob at the feet, release to throw it.
/// Self-contained on the player: it creates its own arc and ring and its own bomb and cloud,
/// so the rig holds no references to any of it.
/// The arc is rebuilt each frame from the lob equation, under the thrower's own gravity, with
/// the release point raised and already forward. The landing ring sits at the first surface
/// the arc meets, found by sweeping the bomb's sphere along each segment of the arc.
/// </summary>
public class SmokeBombThrower : MonoBehaviour
{
    [Header("Assets")]
    [Tooltip("The bomb in flight. Visual only: no collider, no light.")]
    [SerializeField] private GameObject bombPrefab;

    [Tooltip("One-shot effect where the bomb lands. Expected to clean itself up.")]
    [SerializeField] private GameObject burstPrefab;

    [SerializeField] private Material cloudMaterial;
    [SerializeField] private Material ringMaterial;
    [Tooltip("The arc: TELVOVIO/AimTrajectory, which draws its own anti-aliased dashes.")]
    [SerializeField] private Material arcMaterial;
    [Tooltip("The streak behind the bomb in flight. Solid, so not the arc's dashed material.")]
    [SerializeField] private Material trailMaterial;

    [Header("Aim")]
    [SerializeField] private float minRange = 4f;
    [SerializeField] private float maxRange = 18f;
    [Tooltip("Seconds for the landing point to travel from near to far. It then comes back.")]
    [SerializeField] private float sweepSeconds = 1.5f;
    [SerializeField, Range(15f, 70f)] private float launchAngle = 40f;
    [Tooltip("Its own gravity rather than the world's: a lob at 9.8 hangs long enough to feel slow.")]
    [SerializeField] private float gravity = 18f;
    [SerializeField] private float bombRadius = 0.15f;
    [Tooltip("What the bomb lands on. Player layers are removed in Awake.")]
    [SerializeField] private LayerMask collisionMask = ~0;
    [Tooltip("Width of the arc's geometry. The dashes take the middle of it; the rest is their soft edge.")]
    [SerializeField] private float arcWidth = 0.3f;
    [SerializeField] private Color arcColor = new Color(0.72f, 1f, 0.55f, 0.95f);
    [SerializeField] private float ringDiameter = 3.2f;

    [Header("Throw")]
    [Tooltip("Seconds between the release and the bomb leaving the hand. Throw01 lets go about 42% into its 0.67 s, measured off the hand bone.")]
    [SerializeField] private float releaseDelay = 0.28f;

    [Tooltip("Where the hand lets go, relative to the player's feet along the throw: up, forward, right.")]
    [SerializeField] private float releaseHeight = 1.65f;
    [SerializeField] private float releaseForward = 0.45f;
    [SerializeField] private float releaseSide = 0.2f;

    [Header("Cloud")]
    [Tooltip("Radius of the volume the puffs start in. Sized against the smallest sky-garden island in Map_2 (Green_Island004, about 10.5 m across and 6.5 m deep): emitter plus puffs is 16-19 m, so a bomb on that island buries it.")]
    [SerializeField] private float cloudRadius = 5.5f;

    [Tooltip("Puff size at birth, min and max metres. They grow by a quarter over their life.")]
    [SerializeField] private Vector2 cloudPuffSize = new Vector2(4.5f, 7.5f);

    [Tooltip("Puffs released the moment the bomb lands, so the cloud is there at once rather than building.")]
    [SerializeField] private int cloudBurst = 45;

    [Tooltip("Puffs per second while the cloud lasts, to keep it full as the first wave thins.")]
    [SerializeField] private float cloudRate = 9f;

    [Tooltip("How long each puff lives, min and max seconds. The thrower's outline stays on until the last of them has gone.")]
    [SerializeField] private Vector2 cloudLifetime = new Vector2(4.5f, 6.5f);

    [Tooltip("Hard cap. Every puff is a large transparent quad, and inside the cloud each covers the screen: this is the overdraw budget on a phone. Burst + rate x lifetime is about 100, so this leaves room for a previous cloud's last puffs.")]
    [SerializeField] private int cloudMaxPuffs = 120;

    [Tooltip("Each puff picks a colour between these two: white with a light grey.")]
    [SerializeField] private Color cloudColorA = new Color(1f, 1f, 1f, 0.9f);
    [SerializeField] private Color cloudColorB = new Color(0.8f, 0.82f, 0.85f, 0.85f);

    [Tooltip("The landing burst scaled up to suit a cloud this size.")]
    [SerializeField] private float burstScale = 3f;

    [Tooltip("Grid of puff shapes in the cloud material's texture (Cartoon FX 'smoke cloud x4' is 2x2); each puff holds one at random. 1x1 for a single-image texture.")]
    [SerializeField] private Vector2Int cloudSheetTiles = new Vector2Int(2, 2);

    /// <summary>The bomb is in hand and the arc is being aimed.</summary>
    public bool IsAiming { get; private set; }

    /// <summary>
    /// Direction of the aim, the throw and the cloud: the camera's forward with the height
    /// removed, taken from the main camera because that is what the player is looking along.
    /// </summary>
    public Vector3 AimDirection { get; private set; }

    // --- Latest solve, shared by the drawing, the release and the launch ---
    private int _pointCount;
    private readonly Vector3[] _points = new Vector3[MaxPoints];
    private LineRenderer _arc;
    private Transform _ring;
    private Mesh _ringMesh;

    // --- Airborne bomb, its cloud, and the envelope that outlives them ---
    private GameObject _bomb;
    private ParticleSystem _cloud;
    private Coroutine _flight;
    private float _cloudFadesAt = float.NegativeInfinity;

    // --- Throw: the UpperBody layer's weight follows the Throw state ---
    const float ThrowBlendSeconds = 0.1f;
    static readonly int ThrowStateHash = Animator.StringToHash("Throw");
    int _upperBodyLayer = -1;
    Animator _animator;
    float _upperBodyWeight;
    float _aimStartedAt;

    // --- The throw in flight, so the launch agrees with the drawn arc ---
    private Vector3 _origin;
    private Vector3 _velocity;
    private Vector3 _landing;
    private Vector3 _landingNormal;
    private float _flightTime;
    private bool _hasSurface;
    private const float StepSeconds = 0.06f;
    private const int MaxPoints = 52;

    static readonly int WidthId = Shader.PropertyToID("_Width");

    /// <summary>
    /// How far from the cloud's centre the smoke reaches: the emitter volume plus a margin for
    /// the puffs' rise and the size they grow to.
    /// </summary>
    private float CloudReach => cloudRadius + 1f + 0.35f * cloudPuffSize.y * 1.25f;

    /// <summary>Whether the smoke covers this point; used for the player's visibility outline.</summary>
    public bool CloudCovers(Vector3 point, float linger)
    {
        // Cover outlasts the end of emission by the longer of the caller's linger and the longest
        // puff life. Before any landing `_cloudFadesAt` is negative infinity, so this always
        // returns false.
        if (Time.time >= _cloudFadesAt + Mathf.Max(linger, cloudLifetime.y)) return false;
        // This compares squared distances. With the defaults the reach is 5.5 + 1 + 0.35 × 7.5 ×
        // 1.25 ≈ 9.78 m, so a point counts as covered when it is within about 9.78 m of the cloud
        // centre.
        return (point - _cloudCentre).sqrMagnitude < CloudReach * CloudReach;
    }
    Vector3 _cloudCentre;

    void Awake()
    {
        // Without an Animator, or without an "UpperBody" layer, `_upperBodyLayer` stays -1 and
        // Update never drives the throw blend.
        _animator = GetComponent<Animator>();
        if (_animator != null) _upperBodyLayer = _animator.GetLayerIndex("UpperBody");

        // The bomb passes through players.
        collisionMask &= ~LayerMask.GetMask("Player", "CharacterMesh", "LocalCharacterMesh");
    }

    /// <summary>
    /// Disabling the thrower ends any aim, which hides the arc and the ring. These are separate
    /// scene objects and would otherwise stay visible.
    /// </summary>
    void OnDisable() => CancelAim();

    void OnDestroy()
    {
        // The arc, ring, bomb and cloud are not children of this object, so they are not destroyed
        // with it. The ring mesh is created in code and must be destroyed explicitly.
        if (_arc != null) Destroy(_arc.gameObject);
        if (_ring != null) Destroy(_ring.gameObject);
        if (_bomb != null) Destroy(_bomb);
        if (_cloud != null) Destroy(_cloud.gameObject);
        if (_ringMesh != null) Destroy(_ringMesh);
    }

    /// <summary>Starts the aim from the hold that precedes it. Idempotent.</summary>
    public void BeginAim()
    {
        // A repeated call keeps the running sweep. `_aimStartedAt` is only reset when a new aim
        // starts.
        if (IsAiming) return;
        IsAiming = true;
        _aimStartedAt = Time.time;
        EnsureAimVisuals();
        SolveArc();
        DrawAim();
    }

    /// <summary>Abandons the aim without throwing anything.</summary>
    public void CancelAim()
    {
        if (!IsAiming) return;
        IsAiming = false;
        if (_arc != null) _arc.enabled = false;
        if (_ring != null) _ring.gameObject.SetActive(false);
    }

    /// <summary>
    /// Ends the aim, handing over the latest solve. Returns false when there was no aim or the
    /// solve has no flight time; the aim is ended all the same.
    /// </summary>
    public bool TryRelease(out Vector3 origin, out Vector3 velocity, out float flightTime)
    {
        // The outputs are always filled with the last solve, even when this returns false. Callers
        // should rely on the return value, not on the outputs.
        origin = _origin;
        velocity = _velocity;
        flightTime = _flightTime;
        bool wasAiming = IsAiming;
        CancelAim();
        // The flight time is zero only before any solve. After a solve it is either a hit time or
        // MaxFlightSeconds.
        return wasAiming && _flightTime > 0f;
    }

    void Update()
    {
        if (_upperBodyLayer < 0) return;

        // The target weight is 1 while the layer is in Throw or transitioning into it, and 0
        // otherwise. This covers the blend-in before the state is current.
        float target = _animator.GetCurrentAnimatorStateInfo(_upperBodyLayer).shortNameHash == ThrowStateHash
            || (_animator.IsInTransition(_upperBodyLayer)
                && _animator.GetNextAnimatorStateInfo(_upperBodyLayer).shortNameHash == ThrowStateHash)
            ? 1f : 0f;
        // Once the weight reaches its target, the layer weight is left alone. This avoids calling
        // SetLayerWeight every frame.
        if (Mathf.Approximately(_upperBodyWeight, target)) return;

        // The rate is 1 / 0.1 per second, so a full fade in or out takes 0.1 s regardless of frame
        // rate.
        _upperBodyWeight = Mathf.MoveTowards(_upperBodyWeight, target, Time.deltaTime / ThrowBlendSeconds);
        _animator.SetLayerWeight(_upperBodyLayer, _upperBodyWeight);
    }

    void LateUpdate()
    {
        if (!IsAiming) return;

        // The solve runs in LateUpdate so it uses this frame's player and camera positions.
        SolveArc();
        DrawAim();
    }

    // ------------------------------------------------------------------
    // ------------------------- The aim ------------------------------

    /// <summary>
    /// Fires the solve from the release point along the throw, and reads where it lands.
    /// </summary>
    private void SolveArc()
    {
        Camera cam = Camera.main;
        Vector3 aim = cam != null ? cam.transform.forward : transform.forward;
        aim.y = 0f;
        // When the camera looks straight down, its forward has no horizontal part. The camera's up
        // vector then points where the screen's top faces.
        if (aim.sqrMagnitude < 0.0001f && cam != null)
        {
            aim = cam.transform.up;
            aim.y = 0f;
        }
        // If there is still no usable direction, for example with no camera, the player's forward
        // is used.
        aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : transform.forward;

        // The landing point sweeps near -> far -> near.
        float t = Mathf.PingPong((Time.time - _aimStartedAt) / Mathf.Max(0.05f, sweepSeconds), 1f);
        float range = Mathf.Lerp(minRange, maxRange, t);

        // Projectile-launch equation for the range, with the thrower's gravity.
        float angle = launchAngle * Mathf.Deg2Rad;
        // This is the speed that lands the lob at `range` on level ground from the launch height.
        // For example, R = 4, g = 18 and θ = 40° give √(72 / sin 80°) ≈ 8.55 m/s. Because the
        // origin is raised and the ground varies, the actual landing comes from the sweep below.
        float speed = Mathf.Sqrt(range * gravity / Mathf.Sin(2f * angle));

        AimDirection = aim;
        _origin = transform.position + Vector3.up * releaseHeight + aim * releaseForward
                  + Vector3.Cross(Vector3.up, aim) * releaseSide;
        _velocity = (aim * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)) * speed;

        // Each straight segment of the arc is swept with the bomb's sphere.
        _hasSurface = false;
        _pointCount = 0;
        _points[_pointCount++] = _origin;
        Vector3 runStart = _origin;
        // The loop stops at 52 points or at MaxFlightSeconds. 3 / 0.06 gives 50 steps, so the
        // point array never overflows.
        for (float time = StepSeconds; _pointCount < MaxPoints; time += StepSeconds)
        {
            Vector3 end = PositionAt(_origin, _velocity, time);
            Vector3 chord = end - runStart;
            float step = chord.magnitude;
            // Very short chords are skipped because a zero direction would be invalid for
            // SphereCast.
            if (step > 0.0001f && Physics.SphereCast(
                    runStart, bombRadius, chord / step, out RaycastHit hit, step,
                    collisionMask, QueryTriggerInteraction.Ignore))
            {
                // The arc ends where the sphere stopped along the segment.
                _points[_pointCount++] = runStart + chord * (hit.distance / step);
                // This interpolates linearly along the chord, which approximates the time on the
                // curve. The launch lands where this time puts it, so it agrees with the drawn end
                // point.
                _flightTime = (time - StepSeconds) + StepSeconds * (hit.distance / step);
                _landing = hit.point;
                _landingNormal = hit.normal;
                _hasSurface = true;
                break;
            }
            _points[_pointCount++] = end;
            runStart = end;
            // Without this cap, a lob over open space would only stop at the point limit.
            if (time >= MaxFlightSeconds) break;
        }
        // When nothing is hit, the flight ends at the last sampled point after 3 s, and the ring
        // stays hidden.
        if (!_hasSurface)
        {
            _flightTime = MaxFlightSeconds;
            _landing = runStart;
            _landingNormal = Vector3.up;
        }
    }

    // ------------------------------------------------------------------
    // ------------------------- Drawing ------------------------------

    /// <summary>Lays out the lob under the equation the launch applies.</summary>
    private Vector3 PositionAt(Vector3 origin, Vector3 velocity, float t)
        => origin + velocity * t + Vector3.down * (0.5f * gravity * t * t);

    /// <summary>Draws the arc and, when it meets a surface, the landing ring.</summary>
    private void DrawAim()
    {
        if (_arc != null)
        {
            _arc.enabled = true;
            _arc.positionCount = _pointCount;
            // The whole buffer is passed in, but only the first `positionCount` entries are used.
            _arc.SetPositions(_points);
        }
        if (_ring == null) return;

        _ring.gameObject.SetActive(_hasSurface);
        if (!_hasSurface) return;
        // The ring is lifted 0.06 m off the surface along its normal and tilted to lie flat on
        // slopes.
        _ring.SetPositionAndRotation(_landing + _landingNormal * StepSeconds,
            Quaternion.FromToRotation(Vector3.up, _landingNormal));
        // The mesh is a unit quad, so this scale equals the ring's diameter in metres.
        _ring.localScale = Vector3.one * ringDiameter;
    }

    /// <summary>
    /// The arc and the ring, built once and shown while aiming. Both are plain scene objects
    /// rather than children of the thrower.
    /// </summary>
    private void EnsureAimVisuals()
    {
        // Both visuals are built at most once and are only shown or hidden after that.
        if (_arc == null)
        {
            var go = new GameObject("~SmokeBomb_Arc");
            _arc = go.AddComponent<LineRenderer>();
            _arc.useWorldSpace = true;
            _arc.alignment = LineAlignment.View;
            _arc.textureMode = LineTextureMode.Tile;
            _arc.textureScale = Vector2.one;
            _arc.widthMultiplier = arcWidth;
            _arc.numCornerVertices = 2;
            _arc.startColor = _arc.endColor = Color.white;

            _arc.shadowCastingMode = ShadowCastingMode.Off;
            _arc.receiveShadows = false;

            // The arc's width is handed to the shader as well.
            _arc.sharedMaterial = arcMaterial;
            // A property block passes the width to this renderer alone, without changing the
            // shared material.
            var block = new MaterialPropertyBlock();
            block.SetFloat(WidthId, arcWidth);
            _arc.SetPropertyBlock(block);
            _arc.enabled = false;
        }
        if (_ring == null)
        {
            var go = new GameObject("~SmokeBomb_Ring");
            _ring = go.transform;
            _ringMesh = BuildRingMesh();
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = _ringMesh;

            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = ringMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.SetActive(false);
        }
    }

    // ------------------------------------------------------------------
    // ------------------------- The throw ----------------------------

    /// <summary>Built in code rather than asset-authored.</summary>
    private static Mesh BuildRingMesh()
    {
        // A unit quad on the ground, wound both ways so it shows from either side.
        var mesh = new Mesh { name = "SmokeBombRing", hideFlags = HideFlags.HideAndDontSave };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f),
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f),
        };
        mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        // Each triangle appears in both windings, so back-face culling never hides the ring from
        // below.
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2};
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Throws the bomb: visual only, so the arc's origin and velocity are simply played back
    /// on a renderer-only GameObject, locally. When it lands, the burst and the smoke cloud
    /// are spawned and <paramref name="landed"/> is invoked. The cloud emits for
    /// <paramref name="cloudSeconds"/>; <see cref="CloudCovers"/> keeps reporting cover past
    /// that by the linger time and the last puff's life.
    /// </summary>
    public void Launch(Vector3 origin, Vector3 velocity, float flightTime, float cloudSeconds,
        Action landed = null)
    {
        // Coroutines cannot run on an inactive object, so a launch from a disabled thrower is
        // dropped.
        if (!isActiveAndEnabled) return;

        // Cover is cleared during the new flight until this bomb lands. The old cloud stops
        // emitting, but its existing puffs play out.
        _cloudFadesAt = float.NegativeInfinity;
        if (_cloud != null) _cloud.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        // Only one flight runs at a time. A new launch replaces a flight that is still in the air
        // or whose cloud is still emitting.
        if (_flight != null) StopCoroutine(_flight);
        // Clamping keeps a bad caller value within 0–3 s. A negative value would otherwise skip
        // the flight.
        _flight = StartCoroutine(Fly(origin, velocity, Mathf.Clamp(flightTime, 0f, MaxFlightSeconds), cloudSeconds, landed));
    }

    public const float MaxFlightSeconds = 3f;

    private IEnumerator Fly(Vector3 origin, Vector3 velocity, float flightTime, float cloudSeconds,
        Action landed)
    {
        // Held until the throw's release beat: the arm only lets go partway through the
        // animation.
        if (releaseDelay > 0f) yield return new WaitForSeconds(releaseDelay);

        // The bomb instance is kept and reused across throws. It is only hidden on landing.
        if (_bomb == null && bombPrefab != null) _bomb = Instantiate(bombPrefab);
        if (_bomb != null)
        {
            _bomb.transform.position = origin;
            _bomb.SetActive(true);
            // A streak behind it in flight, added to the bomb itself.
            TrailRenderer trail = EnsureTrail();
            if (trail != null) trail.Clear(); // a reused instance does not carry the last flight's tail
        }
        GameplayAudio.PlayAt("smoke_throw", origin, 1f, 1f);

        Vector3 p = origin;
        // This steps frame by frame. The exact landing point is recomputed after the loop so it
        // does not depend on frame timing.
        for (float t = 0f; t < flightTime; t += Time.deltaTime)
        {
            p = PositionAt(origin, velocity, t);
            if (_bomb != null)
            {
                _bomb.transform.position = p;
                _bomb.transform.Rotate(540f * Time.deltaTime, 220f * Time.deltaTime, 0f, Space.Self);
            }
            yield return null;
        }
        p = PositionAt(origin, velocity, flightTime);
        if (_bomb != null) _bomb.SetActive(false);
        GameFeel.SmokeDetonation(p);

        if (burstPrefab != null)
        {
            var fx = Instantiate(burstPrefab, p, Quaternion.identity);
            fx.transform.localScale = Vector3.one * burstScale;
            // The burst's star flash is turned off; the cloud takes over.
            var stars = fx.transform.Find("Stars");
            if (stars != null) stars.gameObject.SetActive(false);
            // This is only a fallback if the burst does not destroy itself.
            Destroy(fx, 5f);
        }

        EnsureCloud();
        // The cloud centre sits a quarter of the radius above the landing point, 1.375 m with the
        // defaults. Cover is measured from here.
        _cloud.transform.position = p + Vector3.up * (cloudRadius * 0.25f);
        _cloudCentre = _cloud.transform.position;
        GameplayAudio.PlayAt("smoke_burst", p, 1f, 1f);
        // The hiss belongs to the cloud and lasts as long as it emits.
        GameplayAudio.PlayLoopAt("smoke_hiss", _cloudCentre, cloudSeconds, 1.5f);

        // This is set at the landing, so cover starts then, not when the bomb is thrown.
        _cloudFadesAt = Time.time + cloudSeconds;
        var emission = _cloud.emission;
        emission.enabled = true;
        _cloud.Play();
        // The burst comes on top of the steady rate, so the cloud is full in the first frame.
        _cloud.Emit(cloudBurst);
        landed?.Invoke();

        // After cloudSeconds the emission stops, and the puffs already in the air fade out over
        // their remaining life.
        yield return new WaitForSeconds(cloudSeconds);
        emission.enabled = false;
        _cloud.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        _flight = null;
    }

    // ------------------------------------------------------------------
    // ------------------------- The cloud ----------------------------

    /// <summary>
    /// Adds the streak to the bomb once and reuses it after that.
    /// Null when no material is assigned: the bomb then flies without its streak.
    /// </summary>
    private TrailRenderer EnsureTrail()
    {
        // A bomb that already has a trail reuses it unchanged, even if the inspector values have
        // changed since.
        if (_bomb.TryGetComponent(out TrailRenderer trail)) return trail;
        if (trailMaterial == null) return null;

        trail = _bomb.AddComponent<TrailRenderer>();
        trail.sharedMaterial = trailMaterial;
        trail.time = 0.3f;                     // how long each point of the streak lives
        trail.minVertexDistance = 0.15f;
        trail.widthMultiplier = 0.22f;         // narrows over its life, below
        trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        trail.colorGradient = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(arcColor, 0f), new GradientColorKey(arcColor, 1f) },
            alphaKeys = new[] { new GradientAlphaKey(arcColor.a, 0f), new GradientAlphaKey(0f, 1f) },
        };
        trail.shadowCastingMode = ShadowCastingMode.Off;
        trail.receiveShadows = false;
        return trail;
    }

    private void EnsureCloud()
    {
        if (_cloud != null) return;

        var go = new GameObject("~VFX_SmokeBomb");
        _cloud = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before configuration. With playOnAwake off below,
        // nothing emits until a bomb lands.
        _cloud.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = _cloud.main;
        main.loop = true;                    // sustained by the emission rate, not the duration
        main.playOnAwake = false;
        // The cap discards new puffs, not old ones. Once it is reached, burst puffs can be lost.
        main.maxParticles = cloudMaxPuffs;
        main.startLifetime = new ParticleSystem.MinMaxCurve(cloudLifetime.x, cloudLifetime.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(cloudPuffSize.x, cloudPuffSize.y);
        main.startColor = new ParticleSystem.MinMaxGradient(cloudColorA, cloudColorB);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier = -0.01f;       // barely negative: the cloud lifts, it does not fly
        // In world space, moving the system for the next cloud leaves the previous cloud's puffs
        // where they are.
        main.simulationSpace = ParticleSystemSimulationSpace.World;  // the puffs stay where they were born

        var emission = _cloud.emission;
        emission.rateOverTime = cloudRate;
        emission.rateOverDistance = 0f;

        var shape = _cloud.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = cloudRadius;
        shape.radiusThickness = 1f;          // the whole volume, not just its shell

        // Each puff fades in quickly and out over the last 40% of its life.
        var color = _cloud.colorOverLifetime;
        color.enabled = true;
        color.color = new Gradient
        {
            colorKeys = new[] {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            alphaKeys = new[] {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) },
        };

        // Every puff grows by a quarter over its life, and slows so the growth reads as
        // spreading rather than drifting.
        var size = _cloud.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 0.85f, 1f, 1.25f));

        var dampen = _cloud.limitVelocityOverLifetime;
        dampen.enabled = true;
        dampen.dampen = 0.5f;

        var spin = _cloud.rotationOverLifetime;
        spin.enabled = true;
        spin.z = new ParticleSystem.MinMaxCurve(-12f * Mathf.Deg2Rad, 12f * Mathf.Deg2Rad);

        if (cloudSheetTiles.x * cloudSheetTiles.y > 1)
        {
            var sheet = _cloud.textureSheetAnimation;
            sheet.enabled = true;
            sheet.mode = ParticleSystemAnimationMode.Grid;
            sheet.numTilesX = cloudSheetTiles.x;
            sheet.numTilesY = cloudSheetTiles.y;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            // A random constant between 0 and just under 1 picks one tile per puff. Reaching 1.0
            // would run past the last tile; with 2×2 tiles the value maps to tile 0–3.
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.9999f);  // one variant per puff
        }

        // Custom1.x carries a fade from 1 to 0 over the last 40% of each puff's life.
        var custom = _cloud.customData;
        custom.enabled = true;
        custom.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
        custom.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 1);
        // The fade curve matches the alpha gradient: fully opaque until 60% of life, then down to
        // zero.
        custom.SetVector(ParticleSystemCustomData.Custom1, 0, new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.6f, 1f), new Keyframe(1f, 0f))));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = cloudMaterial;
        // The custom data only reaches the shader if this vertex stream list includes Custom1.
        renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal,
            ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV,
            ParticleSystemVertexStream.UV2,
            ParticleSystemVertexStream.Custom1XYZW,  // the fade from the custom data
        });
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.sortingFudge = -CloudReach;
        // Puffs are limited to one screen's size, which bounds overdraw when the camera is inside
        // the cloud.
        renderer.maxParticleSize = 1f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }
}
