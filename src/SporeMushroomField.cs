using System;
using System.Collections.Generic;
using System.Reflection;
using TELVOVIO.Audio;
using UnityEngine;

/// <summary>
/// Put this on one object (the map root, a Mushrooms empty, anything) and every
/// Mushroom_LP* found anywhere under it becomes a bouncy toadstool: the cap
/// squashes and springs back, and the player lifts off straight up or along
/// the arc of its SporeMushroomTarget.
///
/// Collision goes on a trigger CHILD built here, never on the mushroom itself.
///
/// Numbers that need tuning live up here as plain readable fields.
/// </summary>
[DisallowMultipleComponent]
public class SporeMushroomField : MonoBehaviour
{
    [Header("Which mushrooms")] [Tooltip("Searched recursively for mushrooms. Empty = this object.")]
    public Transform searchRoot;
    public string namePrefix = "Mushroom_LP";

    [Header("Bounce")]
    [Tooltip("Straight-up bounce height (mushrooms WITHOUT a target), as a multiple of the normal jump.")] [Range(1f, 5f)]
    public float heightMultiplier = 1.6f;
    [Tooltip("Seconds the cap squashes before releasing the player: a springy wind-up instead of a pop."), Range(0f, 0.3f)]
    public float launchDelay = 0.11f;
    [Tooltip("Seconds before the same mushroom can launch again."), Min(0f)]
    public float cooldown = 0.6f;
    [Tooltip("After a mushroom throw, other mushrooms ignore the player until they have stood on the new platform this long. Stops chain reactions."), Min(0f)]
    public float landingGrace = 0.35f;

    [Header("Squash and wobble (visual)")]
    [Range(0f, 0.6f)] public float squashAmount = 0.32f;
    public float wobbleFrequency = 2.4f;
    [Range(0.05f, 1f)] public float wobbleDamping = 0.2f;
    [Range(0f, 25f)] public float bendDegrees = 9f;

    [Header("Spores")]
    public Material sporeMaterial;
    public Material puffMaterial;
    public Color sporeColorA = new Color(1.0f, 0.86f, 0.35f, 1f);
    public Color sporeColorB = new Color(0.62f, 1.0f, 0.5f, 1f);
    public Color puffColor = new Color(1.0f, 0.95f, 0.8f, 0.35f);
    [Range(0, 80)] public int burstSpores = 8;
    [Range(0, 30)] public int burstPuffs = 3;
    public bool idleSpores = true;
    [Range(0f, 5f)] public float idleRate = 0.7f;

    [Header("Sound")]
    public bool playSound = true;
    public string soundId = "mushroom_bounce";

    Transform _fxRoot;

    void Awake()
    {
        // Runs before Collect and BuildFx, which both rely on the triggers and on the jump and
        // gravity values set here.
        ReadPlayerPhysics();
        BuildColliders();
        Collect();
        // One unparented root for every particle system, so effects never inherit a mushroom's
        // squash or bend.
        _fxRoot = new GameObject("Mushroom_FX (runtime)").transform;
        foreach (var m in _mush)
            BuildFx(m);
    }

    void OnDestroy()
    {
        if (_fxRoot != null)
            Destroy(_fxRoot.gameObject);
    }

    /// <summary>
    /// The mushroom reads the character's OWN jump and gravity instead of
    /// keeping a second copy: tune the character and the bounce stays in scale.
    /// If either is missing the numbers already on this component are used.
    /// </summary>
    void ReadPlayerPhysics()
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Prefers the local player; any other character is used only to read the shared tuning
        // numbers.
        var pc = PlayerController.Local != null ? PlayerController.Local : FindAnyObjectByType<PlayerController>();
        if (pc == null) return;
        var jumpField = typeof(PlayerController).GetField("jumpSpeed", flags);
        if (jumpField != null) _jumpSpeed = (float)jumpField.GetValue(pc);
        var gravityField = typeof(PlayerController).GetField("_gravity", flags);
        // Stored as a positive magnitude because the arc solve divides by it and takes square
        // roots with it.
        if (gravityField != null) _gravity = Mathf.Abs((float)gravityField.GetValue(pc));
    }

    public List<Transform> FindMushrooms()
    {
        var found = new List<Transform>();
        // Includes inactive objects. A prefix match without a mesh and renderer is skipped, so the
        // trigger copies are never collected.
        foreach (var t in Root.GetComponentsInChildren<Transform>(true))
            if (t.name.StartsWith(namePrefix) && t.GetComponent<MeshFilter>() && t.GetComponent<MeshRenderer>())
                found.Add(t);
        return found;
    }

    const string Holder = "Mushroom_Triggers";

    /// <summary>
    /// One trigger per mushroom, as a CHILD of a holder under this object whose
    /// scale cancels this object's own, so each copy matches its mushroom's
    /// world pose and scale. Re-run by the context menu after anything moves.
    /// Stale triggers, including those of renamed mushrooms, are swept.
    /// </summary>
    [ContextMenu("Build Triggers")]
    public void BuildColliders()
    {
        var holder = transform.Find(Holder);
        if (holder == null)
        {
            holder = new GameObject(Holder).transform;
            holder.SetParent(transform, false);
        }
        // Holder sits at the world origin with a scale that cancels this object's lossy scale, so
        // a child's local pose works out close to world pose.
        holder.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        // A zero axis in this object's scale gives an infinite holder scale here.
        holder.localScale = new Vector3(
            1f / transform.lossyScale.x, 1f / transform.lossyScale.y, 1f / transform.lossyScale.z);

        var keep = new HashSet<Transform>();
        foreach (var m in FindMushrooms())
        {
            var name = m.name + "_Trigger";
            var c = FindTrigger(holder, m);
            if (c == null)
            {
                c = new GameObject(name).transform;
                c.SetParent(holder, false);
            }
            keep.Add(c);
            c.SetPositionAndRotation(m.position, m.rotation);
            // Divides out whatever scale the holder ends up with, so the trigger matches the
            // mushroom's world size.
            var holderScale = holder.lossyScale;
            c.localScale = new Vector3(
                m.lossyScale.x / holderScale.x,
                m.lossyScale.y / holderScale.y,
                m.lossyScale.z / holderScale.z);
            // Same layer as the mushroom, so the trigger follows the same collision matrix.
            c.gameObject.layer = m.gameObject.layer;

            var col = c.GetComponent<MeshCollider>();
            if (col == null) col = c.gameObject.AddComponent<MeshCollider>();
            col.sharedMesh = m.GetComponent<MeshFilter>().sharedMesh;
            // Convex is required for a MeshCollider to act as a trigger.
            col.convex = true;
            col.isTrigger = true;
            var relay = c.GetComponent<SporeMushroomRelay>();
            if (relay == null) relay = c.gameObject.AddComponent<SporeMushroomRelay>();
            relay.field = this;
            relay.mushroom = m;
        }
        // Walks backwards because children are destroyed during the loop. Anything not rebuilt
        // above is stale.
        for (int i = holder.childCount - 1; i >= 0; i--)
        {
            var child = holder.GetChild(i);
            if (keep.Contains(child)) continue;
            // Destroy is deferred in play mode; in the editor the object must go at once.
            if (Application.isPlaying) Destroy(child.gameObject);
            else DestroyImmediate(child.gameObject);
        }
    }

    void Collect()
    {
        _mush.Clear();
        _byT.Clear();
        var holder = transform.Find(Holder);
        foreach (var t in FindMushrooms())
        {
            // Bounds are read at rest, before any squash, and stay fixed after that.
            var b = t.GetComponent<Renderer>().bounds;
            var m = new Mush
            {
                t = t,
                restScale = t.localScale,
                restWorldRot = t.rotation,
                target = t.GetComponent<SporeMushroomTarget>(),
                capTop = b.max.y,
                capCenter = new Vector3(b.center.x, b.max.y, b.center.z),
                capRadius = Mathf.Max(b.extents.x, b.extents.z),
            };
            // A mushroom without a built trigger is still collected, with col left null.
            var child = holder != null ? FindTrigger(holder, t) : null;
            if (child != null) m.col = child.GetComponent<Collider>();
            _mush.Add(m);
            _byT[t] = m;
        }
    }

    // Matches a trigger to its mushroom by the relay's reference, so equal names never share one.
    static Transform FindTrigger(Transform holder, Transform mushroom)
    {
        foreach (var r in holder.GetComponentsInChildren<SporeMushroomRelay>(true))
            if (r.mushroom == mushroom) return r.transform;
        return null;
    }

    class Mush
    {
        public Transform t;
        public Vector3 restScale;
        public Quaternion restWorldRot;
        public Collider col;

        // Top of the cap in Y, centre of the renderer bounds in X/Z.
        public Vector3 capCenter;
        public float capTop;
        public float capRadius;

        /// <summary>
        /// sq is the squash offset, where Y scale is 1 + sq. sqVel is its rate per second.
        /// </summary>
        public float sq, sqVel;
        public Vector2 bend, bendVel; // local X/Z tilt, degrees
        public bool active;
        /// <summary>
        /// Time.time after which this mushroom may launch the local player again.
        /// </summary>
        public float next;
        public SporeMushroomTarget target;

        public ParticleSystem burst, puff, idle;
    }

    readonly List<Mush> _mush = new List<Mush>();
    readonly Dictionary<Transform, Mush> _byT = new Dictionary<Transform, Mush>();
    /// <summary>
    /// Fallbacks used when no PlayerController or field is found.
    /// </summary>
    float _jumpSpeed = 12.5f;
    float _gravity = 25f;

    struct Pending
    {
        public Mush m;
        public PlayerController pc;
        /// <summary>
        /// at is the release time and start the squash start; from is the player's position at the
        /// touch, used to pull the player toward the launch point.
        /// </summary>
        public float at;
        public float start;
        public Vector3 from;
    }
    readonly List<Pending> _pending = new List<Pending>();
    readonly Dictionary<PlayerController, float> _visualNext = new Dictionary<PlayerController, float>();

    // Set by a throw of the local player: no mushroom launches again until the
    // player has stood on ground for landingGrace, so one throw cannot chain
    // into the next mushroom along its arc.
    bool _awaitingLanding;
    float _groundedSince = -1f;

    /// <summary>Raised on every bounce, for the local player and for others.</summary>
    public static event Action<SporeMushroomField, Transform, PlayerController> OnBounced;

    Transform Root => searchRoot != null ? searchRoot : transform;

    /// <summary>Local player only drives the launch. Everyone else watches the same squash.</summary>
    public void Touch(Transform mushroom, Collider other)
    {
        if (mushroom == null || !_byT.TryGetValue(mushroom, out var m)) return;
        if (!PlayerImpulse.TryGet(other, out var pc)) return;
        if (pc == PlayerController.Local)
        {
            // The cooldown blocks repeats from OnTriggerStay, which fires every physics step while
            // the player is inside.
            if (Time.time < m.next) return;
            // Waiting for the player to touch down again after the throw.
            if (_awaitingLanding) return;
            // Already winding up for a launch; wait for that one.
            if (_pending.Exists(x => x.pc == pc)) return;
            // The cooldown is set before the launch, so a later Stay during the wind-up is already
            // refused.
            m.next = Time.time + cooldown;
            Fx(m, pc);
            if (launchDelay <= 0f) { Launch(pc, m); return; }
            _pending.Add(new Pending { m = m, pc = pc, at = Time.time + launchDelay, start = Time.time, from = pc.transform.position });
            return;
        }
        // Another player's character: the same squash and fountain, with its own
        // per-player cooldown and no landing suppression.
        _visualNext.TryGetValue(pc, out var nextAt);
        if (Time.time < nextAt) return;
        _visualNext[pc] = Time.time + cooldown;
        Fx(m, pc);
    }

    void Update()
    {
        var pc = PlayerController.Local;
        if (pc != null && pc.Motor != null)
        {
            if (pc.IsGrounded)
            {
                // Starts the clock only on the first grounded frame; leaving the ground resets it
                // to -1.
                if (_groundedSince < 0f) _groundedSince = Time.time;
            }
            else _groundedSince = -1f;
            // Also waits for an empty queue, so a queued throw cannot be cut short by releasing
            // early.
            if (_awaitingLanding && _groundedSince >= 0f
                && Time.time - _groundedSince >= landingGrace && _pending.Count == 0)
                _awaitingLanding = false;
        }

        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            var t = _pending[i];
            // Only aimed throws pull the player toward the launch point during the wind-up;
            // straight-up bounces leave the player where they stand.
            if (t.pc != null && t.m.target != null && t.m.target.landing != null && Time.time < t.at)
            {
                var u = Mathf.Clamp01((Time.time - t.start) / Mathf.Max(0.01f, t.at - t.start));
                // Smoothstep. For example u = 0.5 stays 0.5, but the ends ease in and out.
                u = u * u * (3f - 2f * u);
                t.pc.Motor.SetPosition(Vector3.Lerp(t.from, LaunchPoint(t.m), u), true);
                // Cleared every frame so the player's own motion does not fight the pull.
                t.pc.Motor.BaseVelocity = Vector3.zero;
            }
            if (Time.time < t.at) continue;
            var due = _pending[i];
            _pending.RemoveAt(i);
            // A destroyed player is dropped without a launch.
            if (due.pc != null) Launch(due.pc, due.m);
        }
        Animate(Time.deltaTime);
    }

    void Launch(PlayerController pc, Mush m)
    {
        if (pc == PlayerController.Local)
        {
            _awaitingLanding = true;
            // Reset so ground contact before take-off cannot count toward landingGrace.
            _groundedSince = -1f;
        }
        if (m.target != null && m.target.landing != null)
        {
            var start = LaunchPoint(m);
            var land = m.target.landing.position;
            pc.Motor.SetPosition(start, true);
            // Rise to the cruise height, then fall onto the landing point; the
            // flight time of both halves sets the horizontal speed.
            var cruise = Mathf.Max(start.y, land.y) + m.target.arcHeight;
            // From v² = 2gh. For example g = 25 and a 1.8 m rise gives a speed of 3 m/s.
            var riseSpeed = Mathf.Sqrt(2f * _gravity * (cruise - start.y));
            // Rise time v/g plus the free-fall time from the cruise height to the landing,
            // √(2h/g).
            var airTime = riseSpeed / _gravity + Mathf.Sqrt(2f * (cruise - land.y) / _gravity);
            var flat = land - start; flat.y = 0f;
            // A constant horizontal speed covers the flat distance in exactly the air time.
            pc.LaunchAimed(flat / airTime + Vector3.up * riseSpeed);
        }
        else
        {
            var v = pc.CurrentVelocity;
            v.y = 0f;
            // Height scales with v², so √multiplier gives heightMultiplier times the normal jump
            // height.
            v.y = _jumpSpeed * Mathf.Sqrt(heightMultiplier);
            pc.LaunchWithVelocity(v);
        }
    }

    /// <summary>The take-off point: the mushroom's own base unless a launch point overrides it.</summary>
    Vector3 LaunchPoint(Mush m)
        => m.target != null && m.target.launchPoint != null
            ? m.target.launchPoint.position
            : m.t.position + Vector3.up * 0.08f;

    // ---------- Effects ----------
    void Fx(Mush m, PlayerController pc)
    {
        // Negative: the cap flattens first.
        m.sqVel -= squashAmount * 2f * Mathf.PI * wobbleFrequency * 1.25f;
        var side = pc.transform.position - m.capCenter; side.y = 0f;
        if (side.sqrMagnitude > 0.0001f)
        {
            // Goes from 0 at the centre to 1 at the rim radius or beyond.
            var weight = Mathf.Clamp01(side.magnitude / Mathf.Max(0.01f, m.capRadius));
            side.Normalize();
            // Foot pressing on one side tilts the cap that way, harder near the rim.
            m.bendVel += new Vector2(side.z, -side.x) * (bendDegrees * (0.4f + 0.6f * weight) * 2f * Mathf.PI * wobbleFrequency);
        }
        m.active = true;
        if (m.burst != null) m.burst.Play(true);
        if (m.puff != null) m.puff.Play(true);
        if (playSound && !string.IsNullOrEmpty(soundId))
            GameplayAudio.PlayFor(pc, soundId, m.capCenter, 1f, 1f);
        OnBounced?.Invoke(this, m.t, pc);
    }

    void BuildFx(Mush m)
    {
        var at = m.capCenter + Vector3.up * 0.05f;
        if (sporeMaterial != null && burstSpores > 0)
        {
            m.burst = NewSystem("Spores_" + m.t.name, at, sporeMaterial);
            var main = m.burst.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.3f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 3.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.17f);
            main.startColor = new ParticleSystem.MinMaxGradient(sporeColorA, sporeColorB);
            main.gravityModifier = -0.04f;
            main.maxParticles = 120;
            var emission = m.burst.emission;
            emission.rateOverTime = 0;
            // One burst per Play, and the count is cast to short; the Range attribute keeps it
            // small.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burstSpores) });
            var shape = m.burst.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 58f;
            shape.radius = m.capRadius * 0.55f;
            // Points the cone and circle shapes up along world Y.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var vel = m.burst.limitVelocityOverLifetime;
            vel.enabled = true;
            vel.limit = 0.45f;
            vel.dampen = 0.12f;
            var noise = m.burst.noise;
            noise.enabled = true;
            noise.strength = 0.55f;
            noise.frequency = 0.6f;
            noise.scrollSpeed = 0.3f;
            var color = m.burst.colorOverLifetime;
            color.enabled = true;
            // Alpha ramps in by the inAt fraction of a particle's life, holds to holdUntil, then
            // fades out by its end.
            color.color = Fade(0.08f, 0.6f);
            var size = m.burst.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.3f)));
        }

        if (puffMaterial != null && burstPuffs > 0)
        {
            m.puff = NewSystem("Puff_" + m.t.name, at, puffMaterial);
            var main = m.puff.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
            main.startColor = puffColor;
            main.maxParticles = 40;
            var emission = m.puff.emission;
            emission.rateOverTime = 0;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burstPuffs) });
            // Ring around the rim rather than a point in the middle of the cap:
            // the launch reads as a ground puff kicked out sideways.
            var shape = m.puff.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = m.capRadius * 0.85f;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            // Damps them so the puff hangs near the rim.
            var vel = m.puff.limitVelocityOverLifetime;
            vel.enabled = true;
            vel.limit = 0.2f;
            vel.dampen = 0.2f;
            var color = m.puff.colorOverLifetime;
            color.enabled = true;
            color.color = Fade(0.05f, 0.35f);
            var size = m.puff.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.4f)));
        }

        if (idleSpores && sporeMaterial != null && idleRate > 0f)
        {
            m.idle = NewSystem("IdleSpores_" + m.t.name, at, sporeMaterial);
            var main = m.idle.main;
            // Overrides the non-looping defaults set in NewSystem.
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(sporeColorA, sporeColorB);
            main.gravityModifier = -0.02f;
            main.maxParticles = 16;
            var emission = m.idle.emission;
            emission.rateOverTime = idleRate;
            var shape = m.idle.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = m.capRadius * 0.7f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var noise = m.idle.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.4f;
            var color = m.idle.colorOverLifetime;
            color.enabled = true;
            color.color = Fade(0.25f, 0.5f);
            m.idle.Play();
        }
    }

    ParticleSystem NewSystem(string name, Vector3 at, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_fxRoot, false);
        go.transform.position = at;
        var ps = go.AddComponent<ParticleSystem>();
        // Stop before configuring: the duration cannot change while it plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = 1f;
        main.loop = false;
        main.playOnAwake = false;
        // World space keeps spores that have already been emitted in place if anything moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return ps;
    }

    static Gradient Fade(float inAt, float holdUntil)
    {
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, inAt),
                new GradientAlphaKey(1f, holdUntil),
                new GradientAlphaKey(0f, 1f),
            });
        return g;
    }

    /// <summary>
    /// A damped spring per mushroom for squash and bend. Y scales by 1 + squash
    /// and X/Z by its inverse square root, so the volume is preserved.
    /// </summary>
    void Animate(float dt)
    {
        if (dt <= 0f) return;
        var omega = 2f * Mathf.PI * wobbleFrequency;
        foreach (var m in _mush)
        {
            if (!m.active || m.t == null) continue;
            // Damped harmonic oscillator with semi-implicit Euler: velocity first, then position.
            m.sqVel += (-omega * omega * m.sq - 2f * wobbleDamping * omega * m.sqVel) * dt;
            m.sq = Mathf.Clamp(m.sq + m.sqVel * dt, -0.6f, 0.6f);
            m.bendVel += (-omega * omega * m.bend - 2f * wobbleDamping * omega * m.bendVel) * dt;
            m.bend += m.bendVel * dt;
            var stretch = 1f + m.sq;
            // The floor of 0.2 keeps the widen factor at or below about 2.24 however far the cap
            // squashes.
            var widen = 1f / Mathf.Sqrt(Mathf.Max(0.2f, stretch));
            m.t.localScale = new Vector3(m.restScale.x * widen, m.restScale.y * stretch, m.restScale.z * widen);
            // The bend is applied in world axes ahead of the rest rotation.
            m.t.rotation = Quaternion.Euler(m.bend.x, 0f, m.bend.y) * m.restWorldRot;
            // Snaps to rest once the motion is negligible, then stops updating this mushroom until
            // the next touch.
            if (Mathf.Abs(m.sq) < 0.002f && Mathf.Abs(m.sqVel) < 0.02f && m.bend.sqrMagnitude < 0.01f && m.bendVel.sqrMagnitude < 0.05f)
            {
                m.sq = m.sqVel = 0f;
                m.bend = m.bendVel = Vector2.zero;
                m.t.localScale = m.restScale;
                m.t.rotation = m.restWorldRot;
                m.active = false;
            }
        }
    }

    void OnDisable()
    {
        // A toggled-off component gets no Update to finish a squash;
        // do not leave a mushroom visibly sprung.
        foreach (var m in _mush)
        {
            if (m.t == null) continue;
            m.t.localScale = m.restScale;
            m.t.rotation = m.restWorldRot;
        }
    }
}
