using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Platform interaction effects, all built from pooled particle systems.
//
//  MUSHROOM BOUNCE: bouncing on a mushroom releases a burst of lily-green spores from its top,
//  with a soft ring under them.
//
//  NAV BEACON: when a beacon is reached, a golden ring pulses out at its base and a
//  shimmer of gold sparkle rises above it.
//
//  KING MUSHROOM: a column of streaks and sparkle while it charges, then a big burst on launch.
//
//  LIFTS: a dust puff when a moving lift comes to rest.
//
//  GUMMIES: a small looping pink glitter on each gummy, only emitting while it is near the camera.
public class PlatformVFX : MonoBehaviour
{
    [Header("Materials (auto-load if empty)")]
    [SerializeField] private Material smokeMat;
    [SerializeField] private Material starMat;
    [SerializeField] private Material ringMat;
    [SerializeField] private Material streakMat;

    [Header("Tuning")]
    [SerializeField] private float gummyGlitterRange = 60f;
    // A lift counts as stopped once its speed drops below this after it has been moving.
    [SerializeField] private float liftStopSpeed = 0.35f;
    [SerializeField] private float liftMovingSpeed = 1.5f;

    /// <summary>
    /// One pool per effect, shared by every burst of that kind, so Emit moves the pool to each
    /// burst point before emitting.
    /// </summary>
    private ParticleSystem _spores, _sporeRing, _glitter, _dust, _streaks, _flash;
    private readonly List<GummyGlitter> _gummies = new List<GummyGlitter>();
    private readonly List<MoverWatch> _movers = new List<MoverWatch>();

    private class MoverWatch
    {
        public KinematicCharacterController.PhysicsMover mover;
        public Collider col;
        public Vector3 lastPos;
        public bool wasMoving;
        public float peak;        // fastest speed since we last set off, for the puff size
    }

    public static PlatformVFX Instance { get; private set; }

    void Awake()
    {
        Instance = this;
        BuildPools();
    }

    void OnEnable()
    {
        NavBeacon.OnReached += OnBeaconReached;
        MushroomJumperBounce.OnBounced += OnMushroomBounce;
        MushroomKingLauncher.OnCharge += OnKingCharge;
        MushroomKingLauncher.OnLaunch += OnKingLaunch;
    }

    void OnDisable()
    {
        NavBeacon.OnReached -= OnBeaconReached;
        MushroomJumperBounce.OnBounced -= OnMushroomBounce;
        MushroomKingLauncher.OnCharge -= OnKingCharge;
        MushroomKingLauncher.OnLaunch -= OnKingLaunch;
        if (Instance == this) Instance = null;
    }

    // ---------- Setup and landing effects ----------

    void Start()
    {
        // Watch the lift platforms so a ride that ends leaves a dust puff behind.
        foreach (var lift in Object.FindObjectsByType<LiftController>(FindObjectsInactive.Exclude))
        {
            var mover = lift.GetComponent<KinematicCharacterController.PhysicsMover>();
            if (mover == null) continue;
            _movers.Add(new MoverWatch
            {
                mover = mover,
                col = lift.GetComponentInChildren<Collider>(),
                lastPos = mover.transform.position
            });
        }

        foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude))
        {
            // These names are skipped so one gummy does not get several glitter loops from its
            // other renderers.
            if (r.name == "LOD1" || r.name == "LOD2" || r.name == "~EdgeGlow") continue;
            if (!r.name.ToLower().Contains("gummy")) continue;
            _gummies.Add(new GummyGlitter { t = r.transform, ps = MakeGlitterLoop(r) });
        }
        StartCoroutine(GlitterRangeLoop());
    }

    public void OnPlayerLanded(Collider ground, Vector3 point, float strength)
    {
        if (ground == null) return;
        // Only gummies get a landing glitter; mushrooms get nothing here.
        string path = ground.transform.name;
        // The whole parent path is matched, so a collider nested under a gummy or mushroom object
        // is counted as one.
        for (var p = ground.transform.parent; p != null; p = p.parent) path = p.name + "/" + path;
        string nm = path.ToLower();
        if (nm.Contains("gummy"))
        {
            // Strength is used as a Lerp factor, so it is clamped to 0..1: 0 gives 3 motes and 1
            // gives 7.
            Emit(_glitter, point + Vector3.up * 0.1f, Mathf.RoundToInt(Mathf.Lerp(3, 7, strength)),
                1.8f, 0.8f, new Color(1f, 0.7f, 0.95f, 0.7f));
            Emit(_sporeRing, point, 1, 0f, Mathf.Lerp(0.5f, 0.8f, strength), new Color(1f, 0.55f, 0.9f, 0.3f));
            return;
        }
        // Mushrooms have their own bounce effect, so a landing on one adds nothing more.
        if (nm.Contains("mushroom") || nm.Contains("shroom")) return;
        // Only lifts get the dust puff
        if (ground.GetComponentInParent<KinematicCharacterController.PhysicsMover>() != null)
            Emit(_dust, point, Mathf.RoundToInt(Mathf.Lerp(6, 16, strength)),
                Mathf.Lerp(1.2f, 2.6f, strength), Mathf.Lerp(0.5f, 1.1f, strength));
    }

    // ---------- Nav beacons: a pulse when one is reached ----------

    private void OnBeaconReached(NavBeacon b) { StartCoroutine(BeaconPulse(b.transform.position)); }

    IEnumerator BeaconPulse(Vector3 basePos)
    {
        Vector3 at = basePos + Vector3.up * 0.15f;
        Emit(_sporeRing, at, 1, 0f, 4f, new Color(1f, 0.85f, 0.4f, 0.4f));
        Emit(_glitter, basePos + Vector3.up * 1.2f, 10, 2.5f, 0.8f, new Color(1f, 0.85f, 0.4f, 0.7f));
        yield break;
    }

    // Measures the real top and width from the collider instead of guessing, so a big mushroom
    // gets a bigger effect. Without a collider it falls back to the object's position and a width of 2.
    static Vector3 Top(Component c, out float width)
    {
        var col = c.GetComponentInChildren<Collider>();
        // Bounds are in world space, so a scaled mushroom gives the true width; the wider of x and
        // z is used.
        width = col != null ? Mathf.Max(col.bounds.size.x, col.bounds.size.z) : 2f;
        return col != null ? new Vector3(col.bounds.center.x, col.bounds.max.y, col.bounds.center.z)
                           : c.transform.position;
    }

    void OnMushroomBounce(MushroomJumperBounce m, Collider player)
    {
        float w;
        Vector3 top = Top(m, out w);
        // The spore size follows the cap width but stays within 0.4 to 1.1; a cap 2 wide gives
        // 0.5.
        Emit(_spores, top, 7, 1.6f, Mathf.Clamp(w * 0.25f, 0.4f, 1.1f), new Color(0.85f, 0.97f, 0.65f, 0.55f));
        // A soft green ring under the spores, sized to the cap
        Emit(_sporeRing, top + Vector3.up * 0.05f, 1, 0f, Mathf.Clamp(w * 0.6f, 0.8f, 2.5f), new Color(0.8f, 1f, 0.6f, 0.3f));
    }

    // ---------- King Mushroom: a charge build-up, then the launch ----------

    void OnKingCharge(MushroomKingLauncher k, PlayerController p)
    {
        float w;
        StartCoroutine(KingChargeRoutine(Top(k, out w), k));
    }

    // A rising column of streaks plus gold sparkle for the charge. Paced to the launcher's delay,
    // so it ends about when the launch fires.
    IEnumerator KingChargeRoutine(Vector3 top, MushroomKingLauncher k)
    {
        float t = 0f;
        // With delay 0 or less the charge lasts 0.6 s, and it never runs shorter than 0.25 s; a
        // delay of 1 s gives about 13 ticks of 0.08 s.
        float dur = Mathf.Max(0.25f, k.delay > 0f ? k.delay : 0.6f);
        var wait = new WaitForSeconds(0.08f);
        while (t < dur)
        {
            Emit(_streaks, top + Vector3.up * 0.2f, 3, 4f, 0.7f);
            Emit(_glitter, top + Random.insideUnitSphere * 1.5f + Vector3.up * 0.6f, 2, 1.5f, 0.8f,
                new Color(1f, 0.85f, 0.4f, 1f));
            // The time is counted in fixed steps rather than measured, so a slow frame stretches
            // the charge past the launch.
            t += 0.08f;
            yield return wait;
        }
    }

    // The launch itself. A big puff of spores, a ring off the cap, warm streaks shooting up,
    // a flash and a gold sparkle.
    void OnKingLaunch(MushroomKingLauncher k, PlayerController p)
    {
        float w;
        Vector3 top = Top(k, out w);
        Emit(_spores, top, 70, 6.5f, 2.4f);
        Emit(_sporeRing, top + Vector3.up * 0.1f, 1, 0f, 6f);
        Emit(_streaks, top + Vector3.up * 0.5f, 40, 14f, 1.4f);
        Emit(_flash, top + Vector3.up * 1.5f, 1, 0f, 5f);
        Emit(_glitter, top + Vector3.up * 1f, 30, 5f, 1f, new Color(1f, 0.85f, 0.4f, 1f));
    }

    // ---------- Lifts: dust when one that was moving comes to rest ----------

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (dt <= 0f) return;
        foreach (var w in _movers)
        {
            if (w.mover == null) continue;
            Vector3 p = w.mover.transform.position;
            // Speed comes from the distance moved over one physics step, so a lift that teleports
            // reads as a very fast move.
            float spd = (p - w.lastPos).magnitude / dt;
            w.lastPos = p;

            // Speeds between the two thresholds change nothing, which keeps a lift that is slowing
            // down from puffing more than once.
            if (spd > liftMovingSpeed) { w.wasMoving = true; w.peak = Mathf.Max(w.peak, spd); }
            else if (w.wasMoving && spd < liftStopSpeed)
            {
                // It has just come to rest after a ride, so kick up dust where it stopped
                w.wasMoving = false;
                Vector3 at = w.col != null
                    ? new Vector3(w.col.bounds.center.x, w.col.bounds.min.y, w.col.bounds.center.z)
                    : p;
                // A peak of 5 or less gives the smallest puff and 35 or more the largest; a peak
                // of 20 gives 0.5, so 17 particles.
                float punch = Mathf.InverseLerp(5f, 35f, w.peak);     // faster arrival, bigger puff
                w.peak = 0f;
                Emit(_dust, at, Mathf.RoundToInt(Mathf.Lerp(10, 24, punch)), Mathf.Lerp(1.5f, 3f, punch), Mathf.Lerp(0.8f, 1.6f, punch));
                Emit(_sporeRing, at + Vector3.up * 0.05f, 1, 0f, Mathf.Lerp(2f, 4f, punch), new Color(1f, 0.95f, 0.8f, 0.6f));
            }
        }
    }

    // ---------- Gummies: looping glitter near the camera ----------

    // Only gummies near the camera keep emitting, since there are a lot of them.
    IEnumerator GlitterRangeLoop()
    {
        var wait = new WaitForSeconds(0.5f);
        while (true)
        {
            var cam = Camera.main;
            if (cam != null)
            {
                var camPos = cam.transform.position;
                // Squared distances are compared to avoid a square root per gummy; a range of 60
                // gives 3600.
                float rsq = gummyGlitterRange * gummyGlitterRange;
                foreach (var g in _gummies)
                {
                    if (g.t == null || g.ps == null) continue;
                    bool on = (g.t.position - camPos).sqrMagnitude < rsq;
                    // Only emission is switched, so live particles finish their fade instead of
                    // vanishing.
                    var em = g.ps.emission;            // emission only, so live particles
                    if (em.enabled != on)              // fade out instead of vanishing
                    {
                        em.enabled = on;
                        // A loop is built stopped, so it has to be started the first time the
                        // camera comes near.
                        if (on && !g.ps.isPlaying) g.ps.Play();
                    }
                }
            }
            yield return wait;
        }
    }

    private class GummyGlitter { public Transform t; public ParticleSystem ps; }

    // A small looping pink glitter spread over the renderer's bounds.
    ParticleSystem MakeGlitterLoop(MeshRenderer r)
    {
        var go = new GameObject("~GummyGlitter");
        go.transform.SetParent(r.transform, false);
        var ps = go.AddComponent<ParticleSystem>();

        var main = ps.main;
        main.loop = true; main.playOnAwake = false;
        main.maxParticles = 8;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.9f, 1f), new Color(0.6f, 1f, 1f, 1f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = -0.02f;

        var em = ps.emission;
        em.rateOverTime = 3f;
        em.enabled = false;           // asleep until the camera gets close

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = r.bounds.size * 0.9f;
        // The bounds centre is turned into the renderer's local space because the glitter object
        // is parented there.
        shape.position = r.transform.InverseTransformPoint(r.bounds.center);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = g;

        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.material = starMat;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;

        ps.Stop();
        return ps;
    }

    // ---------- helpers ----------

    void Emit(ParticleSystem ps, Vector3 at, int count, float speed, float size = 1f, Color? tint = null)
    {
        if (ps == null || count <= 0) return;
        // Moving the pool does not shift particles already out, since every pool simulates in
        // world space.
        ps.transform.position = at;
        var main = ps.main;
        // Each call overwrites the pool's start settings, so a burst with no tint keeps the tint
        // of the one before.
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.3f);
        if (tint.HasValue) main.startColor = tint.Value;
        ps.Emit(count);
    }

    void BuildPools()
    {
        // One looping pool per effect that only emits on demand, built in code so the scene needs no prefabs.

        // Spores: a soft lily-green cloud that rises and fans out
        _spores = Pool("~Pool_Spores", smokeMat, 200, 0.8f, 1.5f,
            new Color(0.8f, 0.95f, 0.55f, 0.85f), new Color(0.95f, 1f, 0.75f, 0.7f),
            gravity: +0.25f, grow: true);
        var shape = _spores.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere; shape.radius = 0.4f;
        Damp(_spores, 0.6f);
        Spin(_spores, 60f);

        // Sparkle ring: so the burst reads even when spores render small
        _sporeRing = Pool("~Pool_Ring", ringMat, 16, 0.4f, 0.4f,
            new Color(0.8f, 1f, 0.6f, 0.8f), new Color(0.8f, 1f, 0.6f, 0.8f), gravity: 0f, grow: false);
        _sporeRing.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        Grow(_sporeRing, 0.3f, 3f);

        // Glitter motes: pink and cyan by default, tinted per burst
        _glitter = Pool("~Pool_Glitter", starMat, 200, 0.5f, 1f,
            new Color(1f, 0.6f, 0.9f, 1f), new Color(0.6f, 1f, 1f, 1f), gravity: 0.3f, grow: false);
        var gs = _glitter.shape; gs.shapeType = ParticleSystemShapeType.Sphere; gs.radius = 0.25f;
        Grow(_glitter, 1f, 0.1f);
        Spin(_glitter, 260f);
        Damp(_glitter, 0.5f);

        // Dust: a pale kick-up for lifts
        _dust = Pool("~Pool_Dust", smokeMat, 200, 0.7f, 1.3f,
            new Color(0.85f, 0.78f, 0.68f, 0.85f), new Color(0.98f, 0.94f, 0.88f, 0.7f), gravity: -0.08f, grow: true);
        var ds = _dust.shape; ds.shapeType = ParticleSystemShapeType.Hemisphere; ds.radius = 0.35f;
        Damp(_dust, 0.55f);
        Spin(_dust, 40f);

        // King streaks: thin warm lines that shoot up from the cap, stretched along their velocity.
        _streaks = Pool("~Pool_Streaks", streakMat, 120, 0.3f, 0.5f,
            new Color(1f, 0.95f, 0.75f, 0.95f), new Color(0.9f, 1f, 0.85f, 0.95f), gravity: -0.5f, grow: false);
        var ks = _streaks.shape;
        ks.shapeType = ParticleSystemShapeType.Cone; ks.angle = 14f; ks.radius = 0.4f;
        // The cone points along local z, so this turn sends the streaks straight up.
        _streaks.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        var km = _streaks.GetComponent<ParticleSystemRenderer>();
        km.renderMode = ParticleSystemRenderMode.Stretch;
        km.velocityScale = 0.1f;
        km.lengthScale = 2.6f;
        Grow(_streaks, 1f, 0.1f);

        // Big flash: one warm glint at the cap on the launch
        _flash = Pool("~Pool_Flash", starMat, 8, 0.35f, 0.35f,
            new Color(1f, 0.95f, 0.8f, 1f), new Color(1f, 0.95f, 0.8f, 1f), gravity: 0f, grow: false);
        Grow(_flash, 0.4f, 1.6f);

        // Each pool plays with a rate of zero, so it stays alive and spawns only what Emit asks
        // for.
        foreach (var p in new[] { _spores, _sporeRing, _glitter, _dust, _streaks, _flash }) p.Play();
    }

    ParticleSystem Pool(string name, Material mat, int max, float lifeMin, float lifeMax,
        Color a, Color b, float gravity, bool grow)
    {
        var go = new GameObject(name);
        go.transform.SetParent(this.transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true; main.playOnAwake = true;
        main.maxParticles = max;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        main.startSpeed = 1f;
        main.startSize = 1f;
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        // 6.2831855 radians is a full turn, so each particle starts at a random angle.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
        main.gravityModifier = gravity;
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        // Nothing spawns on its own; only Emit adds particles
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.rateOverDistance = 0f;

        // Fade out over life, so motes dissolve instead of popping out.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.35f), new GradientAlphaKey(0f, 1f) });
        col.color = g;

        if (grow) Grow(ps, 0.45f, 1.7f);

        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.material = mat;
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;
        return ps;
    }

    static void Grow(ParticleSystem ps, float a, float b)
    {
        var sz = ps.sizeOverLifetime;
        sz.enabled = true;
        // The curve is a multiplier over each particle's life, going from a to b; the grow pools
        // start at 0.45 of size and end at 1.7.
        sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, a, 1f, b));
    }

    static void Damp(ParticleSystem ps, float d)
    {
        var lv = ps.limitVelocityOverLifetime;
        lv.enabled = true; lv.dampen = d;
    }

    static void Spin(ParticleSystem ps, float deg)
    {
        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        // Rotation is set in radians, so the degree value is converted first.
        rot.z = new ParticleSystem.MinMaxCurve(-deg * Mathf.Deg2Rad, deg * Mathf.Deg2Rad);
    }
}
