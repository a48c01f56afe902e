using UnityEngine;

/// <summary>
/// Physics-based car rollback.
///
/// Put this on each car (or on the parent that holds the car mesh). The car stays frozen
/// (kinematic, exactly where the artist placed it, fully animatable) until the player can
/// actually see it on the parked road. Then the body goes dynamic, gravity, its collider and a
/// slippery physics material (friction ~0.06, ice-ish) pull it back downhill.
///
/// Mode: RollBackUpright = the body freezes its rotation so it slides but never flips onto
/// its side (recommended for parked cars). TumbleFreely = no constraints and angular drag, so it
/// can actually crash onto its roof.
///
/// Needs a Collider somewhere in the hierarchy for the car to rest on. If none exists a BoxCollider
/// is fitted to the combined render bounds automatically.
/// </summary>
[DisallowMultipleComponent]
public class CarRollback : MonoBehaviour
{
    public enum Mode { RollBackUpright, TumbleFreely }

    [Header("Behaviour")]
    [Tooltip("RollBackUpright = slides downhill staying on its wheels. TumbleFreely = can topple and crash.")]
    public Mode mode = Mode.RollBackUpright;

    [Tooltip("Optional speed cap while sliding, in m/s. 0 = unlimited.")]
    [Min(0f)]
    public float maxSlideSpeed = 18f;

    [Header("Sight Trigger")]
    [Tooltip("Frozen until the player can see the car (in view, in range, not behind a wall). OFF = physics is live from the start.")]
    public bool requirePlayerSight = true;

    [Tooltip("Only trigger within this distance from the camera. Also keeps far-away cars cheap.")]
    [Min(1f)]
    public float maxTriggerDistance = 80f;

    [Tooltip("Seconds between visibility checks (small = more responsive, large = cheaper).")]
    [Range(0.02f, 1f)]
    public float checkInterval = 0.15f;

    [Tooltip("ON = once seen it stays live forever. OFF = it re-freezes mid-motion whenever the player looks away (anomaly style).")]
    public bool triggerOnce = true;

    [Header("Physics")]
    [Tooltip("Car mass in kg.")]
    public float mass = 1200f;

    [Tooltip("Surface friction (0 = ice). Low values make even gentle inclines roll the car back.")]
    [Range(0f, 1f)]
    public float friction = 0.06f;

    [Tooltip("Bounciness on impact. Cars should barely bounce.")]
    [Range(0f, 1f)]
    public float bounciness = 0.05f;

    Rigidbody _rb;
    Renderer[] _renderers;
    float _nextCheck;
    bool _activated;

    // Reused raycast buffer for the occlusion test, so it allocates nothing.
    static readonly RaycastHit[] _hits = new RaycastHit[16];

    // Looping roll audio, created on release and driven by this body's own speed.
    TELVOVIO.Audio.LoopEmitter _rollAudio;

    void Awake()
    {
        _renderers = GetComponentsInChildren<Renderer>();

        // Collider so the car rests on the ground. Prefer one the artist already built.
        if (GetComponentInChildren<Collider>() == null)
        {
            FitBoxCollider();
        }

        // Slippery surface for every collider in the hierarchy.
        var mat = new PhysicsMaterial(name + "_Roll")
        {
            dynamicFriction = friction,
            staticFriction = friction,
            bounciness = bounciness,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine = PhysicsMaterialCombine.Minimum
        };
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            // Triggers are skipped because they take no part in contact friction.
            if (!c.isTrigger) c.sharedMaterial = mat;
        }

        _rb = GetComponent<Rigidbody>();
        if (_rb == null) _rb = gameObject.AddComponent<Rigidbody>();

        _rb.mass = mass;
        _rb.useGravity = true;
        _rb.linearDamping = 0f;
        _rb.angularDamping = 0.5f;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        // Freezing all rotation keeps the car upright while it still slides. Tumble mode relies on
        // angular damping instead.
        _rb.constraints = mode == Mode.RollBackUpright
            ? RigidbodyConstraints.FreezeRotation
            : RigidbodyConstraints.None;

        // Physics must be the only thing moving this transform, so switch off a floating animator.
        var anim = GetComponent("FloatingObjects") as Behaviour;
        if (anim != null && anim.enabled)
        {
            anim.enabled = false;
            Debug.Log("[CarRollback] Disabled FloatingObjects on '" + name + "' so physics can drive it.", this);
        }

        if (requirePlayerSight)
        {
            // The body stays kinematic until it is seen, so physics cannot move it from where it
            // was placed.
            _rb.isKinematic = true;
            _nextCheck = Random.value * checkInterval; // stagger a level's worth of cars
        }
        // Otherwise the body stays dynamic with gravity on from the first frame.
    }

    void Update()
    {
        if (!requirePlayerSight) return;
        // A car that triggers once stops polling after release. Otherwise it keeps checking so it
        // can refreeze.
        if (_activated && triggerOnce) return;
        if (Time.time < _nextCheck) return;
        // Checks are spaced by the interval. The random first offset from Awake spreads cars
        // across frames.
        _nextCheck = Time.time + checkInterval;

        bool seen = PlayerCanSee();
        // Refreezing switches the body to kinematic, which stops it where it is. The next sighting
        // resumes from that spot, starting from rest.
        if (seen && !_activated) Activate();
        else if (!seen && _activated && !triggerOnce) Refreeze();
    }

    void Activate()
    {
        _activated = true;
        _rb.isKinematic = false;
        _rb.WakeUp();
        TELVOVIO.Audio.GameplayAudio.PlayAt("car_release", CurrentBoundsCenter(), 1f, 1f);

        // The loop is attached only once. Later activations after a refreeze reuse it.
        if (_rollAudio == null)
        {
            _rollAudio = TELVOVIO.Audio.GameplayAudio.AttachLoop(gameObject, "car_roll");
            if (_rollAudio != null)
            {
                _rollAudio.body = _rb;
                // Roll loudness and pitch follow the body's speed, reaching full at 9 m/s and
                // going silent at rest.
                _rollAudio.fullSpeed = 9f;
                _rollAudio.idleLevel = 0f;
                _rollAudio.speedPitch = 0.35f;
                _rollAudio.Apply();
            }
        }
    }

    // Thud when the car meets something (scaled by impact speed).
    void OnCollisionEnter(Collision c)
    {
        if (_rb == null || _rb.isKinematic) return;
        float rel = c.relativeVelocity.magnitude;
        // Only impacts at 3 m/s or more make a sound, and at most one every 0.3 s. Volume reaches
        // full at 14 m/s, so 7 m/s plays at 0.5.
        if (rel < 3f || Time.time - _lastImpactT < 0.3f) return;
        _lastImpactT = Time.time;
        TELVOVIO.Audio.GameplayAudio.PlayAt(
            "car_impact",
            c.GetContact(0).point,
            Mathf.Clamp01(rel / 14f),
            1f);
    }

    /// <summary>
    /// Starting at -1 lets an impact just after load pass the 0.3 s gap check.
    /// </summary>
    float _lastImpactT = -1f;

    void Refreeze()
    {
        _activated = false;
        _rb.isKinematic = true;
    }

    bool PlayerCanSee()
    {
        Camera cam = Camera.main;
        if (cam == null) return false;

        Vector3 target = CurrentBoundsCenter();
        Vector3 origin = cam.transform.position;

        Vector3 toTarget = target - origin;
        float distance = toTarget.magnitude;
        if (distance > maxTriggerDistance) return false;

        // Inside the view cone? (centre of the car's visible bounds)
        Vector3 vp = cam.WorldToViewportPoint(target);
        // vp.z <= 0 means the point is behind the camera, where x and y would still land inside
        // 0..1.
        if (vp.z <= 0f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f)
            return false;

        // Sight segment goes all the way from the eye to the car centre. Every solid surface it
        // crosses is reported (triggers are ignored), and the nearest hit decides: if the nearest
        // hit belongs to the car, nothing else stands in front of it, so the car counts as seen.
        // The player's own colliders never count as walls.
        int hitCount = Physics.RaycastNonAlloc(origin, toTarget / distance,
                                               _hits, distance, ~0,
                                               QueryTriggerInteraction.Ignore);
        // MaxValue means "no hit of this kind", which is the test in the two returns below.
        float nearestBlock = float.MaxValue;
        float nearestCar   = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit h = _hits[i];
            if (h.collider == null) continue;

            var ht = h.collider.transform;
            // Any collider under this object counts as the car, including the box fitted in Awake.
            if (ht.IsChildOf(transform))
            {
                if (h.distance < nearestCar) nearestCar = h.distance;
            }
            else if (h.collider.GetComponentInParent<PlayerController>() == null
                     && !ht.CompareTag("Player") && h.distance < nearestBlock)
            {
                nearestBlock = h.distance;
            }
        }

        // If any part of the car was hit, it counts as seen only when no other solid surface is
        // nearer; a tie still counts as seen.
        if (nearestCar < float.MaxValue) return nearestCar <= nearestBlock;
        // The ray missed the car entirely, for example at a gap between its colliders, so it
        // counts as seen only when nothing else was hit either.
        return nearestBlock == float.MaxValue; // unobstructed view
    }

    Vector3 CurrentBoundsCenter()
    {
        // The bounds are rebuilt each call so the centre follows the car while it moves.
        if (_renderers != null && _renderers.Length > 0)
        {
            Bounds b = _renderers[0].bounds;
            for (int i = 1; i < _renderers.Length; i++)
                if (_renderers[i] != null) b.Encapsulate(_renderers[i].bounds);
            return b.center;
        }
        return transform.position;
    }

    void FixedUpdate()
    {
        // The cap is skipped while frozen or when set to 0, which means unlimited.
        if (maxSlideSpeed <= 0f || _rb == null || _rb.isKinematic) return;
        Vector3 v = _rb.linearVelocity;
        float sp = v.magnitude;
        // Scales the velocity down while keeping its direction. For example, 24 m/s with a cap of
        // 18 becomes 18 along the same line. Angular velocity is left alone.
        if (sp > maxSlideSpeed) _rb.linearVelocity = v * (maxSlideSpeed / sp);
    }

    void FitBoxCollider()
    {
        Renderer[] rs = GetComponentsInChildren<Renderer>();
        if (rs.Length == 0)
        {
            // With no renderers there are no bounds to fit, so a default unit box is added.
            gameObject.AddComponent<BoxCollider>();
            return;
        }
        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);

        var box = gameObject.AddComponent<BoxCollider>();
        // BoxCollider center/size are in this object's local space; the bounds are world, so
        // convert. Assumes uniform-ish scale, which car meshes have.
        box.center = transform.InverseTransformPoint(b.center);
        Vector3 ls = transform.lossyScale;
        // Dividing by the absolute scale gives a positive local size. The floor of 0.0001 avoids
        // dividing by zero on a zero-scaled axis.
        box.size = new Vector3(
            b.size.x / Mathf.Max(0.0001f, Mathf.Abs(ls.x)),
            b.size.y / Mathf.Max(0.0001f, Mathf.Abs(ls.y)),
            b.size.z / Mathf.Max(0.0001f, Mathf.Abs(ls.z)));
    }
}
