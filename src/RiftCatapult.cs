using System.Collections;
using System.Collections.Generic;
using TELVOVIO.Audio;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// A catapult that fires the runner through a rift. A soft pit with a ring around it that glows
/// when you are close enough to use; press LAUNCH and the runner sits in it, the bowl is drawn
/// down, then whips up its ropes. The runner flies a curved arc into the rift's throat, waits
/// out the tunnel trip parked high above it, and is thrown out of an exit tear onto the next
/// checkpoint that is higher than the catapult. The camera is taken over for the whole sequence
/// (deck -> launch -> chase -> tunnel -> exit) with depth of field switched off.
///
/// The bowl, its ropes and, when dressed, the crown and bridle ring are built procedurally.
/// </summary>
[ExecuteAlways]
[DefaultExecutionOrder(-50)]
[SelectionBase]
public class RiftCatapult : MonoBehaviour, IScriptedMotion
{
    [Header("Anchors")]
    [Tooltip("Where the ropes meet at the top of the beanstalk.")]
    public Transform ropeKnot;
    [Tooltip("The throw is aimed from the bowl through this point (just beside the tip, so the runner clears it).")]
    public Transform launchAim;
    public RiftPortal entrance;
    public RiftPortal exit;
    public RiftTunnel tunnel;
    [Tooltip("Optional: the checkpoint the exit opens at. Empty = the first beacon ahead of the runner that is higher than this catapult.")]
    public NavBeacon exitBeacon;

    [Header("Look")]
    public Material bowlMaterial;
    public Material ropeMaterial;
    public Material glowMaterial;

    [Header("Rig")]
    [Tooltip("The crown on the stalk's tip (mast, jib, pulley, lantern) and the bowl's wicker, rim and ropes. Set by Tools > VelvoDor > Dress Rift Catapult; without them the old vine look is used.")]
    public Material woodMaterial;
    public Material ironMaterial;
    public Material hempMaterial;
    public Material wickerMaterial;
    public Material lanternMaterial;
    [Tooltip("The crown's size: 1.7 reads from the deck 40 m below; at 1 it was a matchstick on the stalk.")]
    public float rigScale = 1.7f;
    [Tooltip("The wraps that hold the mast to the stalk's tip, measured from the stalk by the dress tool.")]
    public RiftCatapultRig.Lashing[] lashing;
    [Tooltip("Length of the four ropes from the bowl's lip up to the iron ring where the main rope starts (m).")]
    public float bridleLength = 5.5f;

    [Header("Offer")]
    [Tooltip("Flat distance from the bowl's centre (m) at which LAUNCH is offered.")]
    public float offerRadius = 2.3f;
    [Tooltip("UI string table key for the action button's label.")]
    public string actionKey = "hud.action.launch";

    [Header("Catapult")]
    public float settleTime = 0.45f;
    public float windUpTime = 1f;
    [Tooltip("How far the bowl is drawn down into the pit before it lets go (m).")]
    public float pullDepth = 1.5f;
    [Tooltip("How far up the ropes the bowl whips before it stops and the runner flies on (m).")]
    public float throwReach = 24f;
    [Tooltip("Seconds for the bowl to fall back from the top of its throw, and to ring down to rest after.")]
    public float bowlFallTime = 0.9f;
    public float bowlRingTime = 1.6f;
    public float bowlRadius = 2.45f;
    public float ropeThickness = 0.16f;
    [Tooltip("Seconds from release to the rift's throat.")]
    public float flightTime = 2.8f;

    [Header("Cinematic")]
    [Tooltip("Blend from the gameplay camera into the cinematic, and back out at the end (s).")]
    public float blendIn = 0.6f;
    public float blendOut = 1f;
    [Tooltip("Seconds the deck shot watches the throw before cutting to the chase.")]
    public float launchShotTime = 1.25f;
    [Tooltip("Seconds the exit shot holds after the runner lands, before control comes back.")]
    public float landingHold = 1.1f;
    public float mastHeight = 3f;

    [Header("Through the rift")]
    public float travelTime = 2.6f;
    [Tooltip("Inside the rift there are two shots: the hero shot, then (at this fraction of the trip) a cut to behind.")]
    [Range(0.2f, 0.8f)]
    public float tunnelCut = 0.5f;
    [Tooltip("Where the body waits while the camera is in the tunnel: straight above the entrance, out of everyone's sight.")]
    public float parkHeight = 3500f;

    [Header("Exit")]
    [Tooltip("How far back from the landing spot the exit tear opens (m), and how high above it.")]
    public float exitBack = 7f;
    public float exitHeight = 5.5f;
    [Tooltip("Sideways offset from the beacon (m), so the landing is not hidden behind its pillar.")]
    public float exitSideOffset = 3f;
    [Tooltip("Upward speed the runner leaves the tear with (m/s); the forward speed is solved so the arc lands on the spot.")]
    public float exitLift = 3f;

    Transform _bowl, _glow;
    GameObject _knotRing;
    RiftCatapultRig _rig;
    GameObject _crown;
    Transform _ring;
    float _mainRest;
    MeshFilter _ropes;
    Mesh _ropeMesh;
    float[] _ropeRest;
    MaterialPropertyBlock _glowBlock;
    static readonly int ColorId = Shader.PropertyToID("_Color");
    Vector3 _restPos;
    Vector3 _bowlOffset;

    bool _busy, _offered;
    float _cooldownUntil;
    float _nextViewAt;
    BeaconNavigator _nav;
    Volume _sharpView;

    // The cinematic camera.
    CinemachineCamera _cineCam;
    enum Shot { None, Deck, Launch, Chase, Tunnel, Exit }
    Shot _shot;
    float _shotStart;
    Vector3 _launchDir;
    Vector3 _side;
    Vector3 _exitDir;
    Vector3 _exitPortal, _landing;
    Vector3 _park;
    Vector3 _tunnelAxis;
    Vector3 _beaconPos;
    Behaviour[] _cameraInput;
    BuddyGuide _buddy;
    Animator _runnerAnimator;
    CinemachineBlendDefinition _savedBlend;
    PlayerController _flyer;
    Vector3 _flyTarget;
    Quaternion _flyRotation = Quaternion.identity;
    float _turnRate = 12f;

    // Parameters and states on the runner's Animator, hashed once.
    static readonly int JumpChargingId = Animator.StringToHash("JumpCharging");
    static readonly int OnJumpId = Animator.StringToHash("OnJump");
    static readonly int RiftFlyState = Animator.StringToHash("RiftFly");
    static readonly int JumpFallState = Animator.StringToHash("JumpFall");

    Vector3 Seat => _bowl.position + Vector3.up * 0.14f;
    Vector3 RestSeat => _restPos + Vector3.up * 0.14f;
    Vector3 KnotPos => ropeKnot != null ? ropeKnot.position : transform.position + Vector3.up * 30f;
    bool Dressed => ropeKnot != null && woodMaterial != null;
    Vector3 RopeTop => _rig != null ? _rig.SheaveCentre : KnotPos;
    Vector3 AimPos => launchAim != null ? launchAim.position : KnotPos + Vector3.up * 4f;
    Vector3 Throat => entrance != null ? entrance.Throat : RestSeat + _launchDir * 160f;

    void Awake()
    {
        // In edit mode nothing is built.
        if (!Application.isPlaying) return;
        // Batch mode builds nothing and the component turns itself off.
        if (Application.isBatchMode) { enabled = false; return; }
        BuildRig(true);
        BuildCineCam();
    }

    void BuildRig(bool collider)
    {
        _restPos = transform.position;
        // Dressed needs both the knot and wood material; otherwise the vine ropes and knot ring
        // are used.
        _rig = Dressed ? new RiftCatapultRig(KnotPos, _restPos, mastHeight, rigScale) : null;
        _mainRest = 0f;
        BuildBowl(collider);
        BuildGlow();

        var ropesGo = new GameObject("Ropes");
        ropesGo.transform.SetParent(transform, false);
        _ropes = ropesGo.AddComponent<MeshFilter>();
        var ropesR = ropesGo.AddComponent<MeshRenderer>();
        ropesR.sharedMaterial = Dressed && hempMaterial != null ? hempMaterial : ropeMaterial;
        ropesR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        _ropeMesh = new Mesh { name = "RiftCatapultRopes" };
        _ropeMesh.MarkDynamic();
        _ropes.sharedMesh = _ropeMesh;

        if (_rig != null)
        {
            _crown = _rig.BuildCrown(ropeKnot,
                new RiftCatapultRig.Materials { wood = woodMaterial, iron = Or(ironMaterial), hemp = Or(hempMaterial),
                    glow = Or(lanternMaterial) }, lashing);
            var ringGo = new GameObject("BridleRing");
            ringGo.transform.SetParent(transform, false);
            var b = new RiftCatapultRig.Batch();
            b.Torus(Vector3.zero, Vector3.forward, 0.2f, 0.055f, 18, 6, 0.6f);
            ringGo.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("RiftBridleRing");
            ringGo.AddComponent<MeshRenderer>().sharedMaterial = Or(ironMaterial);
            _ring = ringGo.transform;
        }
        else
        {
            BuildKnot();
        }
        RebuildRopes();
    }

    Material Or(Material m) => m != null ? m : woodMaterial;

    void OnEnable() => L10n.Changed += OnLocaleChanged;

    /// <summary>
    /// Disabling mid-sequence still hands the camera back and hides the tunnel.
    /// </summary>
    void OnDisable()
    {
        L10n.Changed -= OnLocaleChanged;
        HudScreen.WithdrawAction(this);
        _offered = false;
        if (_busy)
        {
            if (_flyer != null) { _flyer.EndScriptedMotion(this, Vector3.zero); _flyer = null; }
            EndCinematic();
            SetBowlOffset(Vector3.zero);
            _busy = false;
        }
    }

    void OnLocaleChanged(Locale locale)
    {
        // The label is reissued only while the offer is up.
        if (_offered) HudScreen.OfferAction(this, L10n.GetOrSelf(actionKey), Launch);
    }

    void Update()
    {
        if (entrance != null && Time.time >= _nextViewAt)
        {
            _nextViewAt = Time.time + 0.5f;
            AimRiftView();
        }

        var pc = PlayerController.Local;
        bool can = !_busy && Time.time >= _cooldownUntil && pc != null && pc.IsLocalOwner
                   && !pc.IsScripted && !pc.IsFrozen && pc.IsGrounded
                   && InBowl(pc.transform.position);
        if (can != _offered)
        {
            _offered = can;
            if (can) HudScreen.OfferAction(this, L10n.GetOrSelf(actionKey), Launch);
            else HudScreen.WithdrawAction(this);
        }
        // F too, as a keyboard shortcut for the offered action.
        if (can && UnityEngine.InputSystem.Keyboard.current != null
            && UnityEngine.InputSystem.Keyboard.current.fKey.wasPressedThisFrame)
            Launch();

        // Glow pulse: faint at rest, bright when the offer is live (and dark mid-launch).
        float pulse = _busy ? 0f : (can ? 0.45f + 0.2f * Mathf.Sin(Time.time * 4f) : 0.16f);
        SetGlow(pulse);
    }

    bool InBowl(Vector3 p)
    {
        Vector3 d = p - _bowl.position;
        // Only positions from 1 m below to 2.5 m above the bowl count as in it.
        if (d.y < -1f || d.y > 2.5f) return false;      // in the pit, not above or below it
        d.y = 0f;
        return d.magnitude <= offerRadius;
    }

    void Launch()
    {
        if (_busy) return;
        var pc = PlayerController.Local;
        // If the runner refuses scripted motion, nothing starts.
        if (pc == null || !pc.BeginScriptedMotion(this)) return;
        _busy = true;
        _offered = false;
        HudScreen.WithdrawAction(this);
        StartCoroutine(LaunchSequence(pc));
    }

    IEnumerator LaunchSequence(PlayerController pc)
    {
        _flyer = pc;
        var anim = pc.GetComponent<Animator>();
        var sync = pc.GetComponent<PlayerAnimationSync>();
        _launchDir = (AimPos - RestSeat).normalized;
        Vector3 flat = new Vector3(_launchDir.x, 0f, _launchDir.z).normalized;
        _side = Vector3.Cross(Vector3.up, flat).normalized;
        _flyTarget = pc.transform.position;
        _flyRotation = Quaternion.LookRotation(flat, Vector3.up);
        _turnRate = 10f;

        // Deck shot: the runner settles into the seat.
        BeginCinematic();
        SetShot(Shot.Deck);
        Vector3 from = pc.transform.position;
        for (float t = 0f; t < settleTime; t += Time.deltaTime)
        {
            _flyTarget = Vector3.Lerp(from, Seat, Smooth(t / settleTime));
            yield return null;
        }

        if (anim != null) { anim.SetBool(OnJumpId, false); anim.SetBool(JumpChargingId, true); }

        // The wind-up: the bowl is pulled down into the pit (eased) with the runner in it.
        GameplayAudio.Play2D("catapult_stretch");
        Vector3 pull = Vector3.down * pullDepth - flat * (pullDepth * 0.3f);
        for (float t = 0f; t < windUpTime; t += Time.deltaTime)
        {
            float a = t / windUpTime;
            // Ease-out cubic: at a = 0.5 the bowl is already 87.5% of the way down, then it creeps
            // to the full pull.
            SetBowlOffset(pull * (1f - (1f - a) * (1f - a) * (1f - a)));
            _flyTarget = Seat;
            yield return null;
        }
        if (anim != null) anim.SetBool(JumpChargingId, false);

        // LAUNCH. The runner leaves the bowl in the fly state the whole way; the bowl
        // whips up the ropes over throwReach and falls back.
        CrossFade(anim, sync, RiftFlyState, 0.12f);
        SetShot(Shot.Launch);
        GameplayAudio.Play2D("catapult_release");

        Vector3 p0 = Seat;
        Vector3 p2 = Throat;
        // The control point lies halfway along the launch direction, so the curve leaves the seat
        // heading exactly at AimPos and then bends into the throat.
        Vector3 p1 = p0 + _launchDir * (Vector3.Distance(p0, p2) * 0.5f);

        Vector3 bowlFrom = _bowlOffset;
        bool bowlLet = false, pulsed = false;
        bool chased = false;
        _turnRate = 14f;                  // track the heading hard on release
        for (float t = 0f; t < flightTime; t += Time.deltaTime)
        {
            // Fast off the bowl, easing, then a final burst into the throat.
            float u = t / flightTime;
            // The two weights sum to 1, so f runs 0 to 1 as u does; the sine term is steep at the
            // start and the cubic term at the end. At u = 0.5, f = 0.509 + 0.035 = 0.544.
            float f = Mathf.Sin(u * Mathf.PI * 0.5f) * 0.72f + u * u * u * 0.28f;
            Vector3 posn = Bezier(p0, p1, p2, f);
            // The heading is the chord to a point 0.01 further on the curve; near f = 1 the
            // look-ahead is clamped and the chord can collapse, hence the fallback below.
            Vector3 vel = Bezier(p0, p1, p2, Mathf.Min(1f, f + 0.01f)) - posn;
            if (vel.sqrMagnitude < 1e-6f) vel = _launchDir;
            _flyTarget = posn;
            _flyRotation = Superman(vel.normalized);

            if (!bowlLet)
            {
                // Distance along the throw, not along the curve; once it reaches throwReach the
                // bowl stops following and falls back.
                float along = Vector3.Dot(posn - p0, _launchDir);   // how far she has travelled on the throw
                if (along < throwReach) SetBowlOffset(bowlFrom + _launchDir * along);
                else
                {
                    bowlLet = true;
                    StartCoroutine(BowlReturn(bowlFrom + _launchDir * throwReach));
                    GameplayAudio.PlayAt("plank_creak", RestSeat, 0.9f, 0.7f);
                }
            }
            if (!chased && t >= launchShotTime)
            {
                chased = true;
                SetShot(Shot.Chase);
            }
            if (!pulsed && u > 0.86f && entrance != null)
            {
                entrance.Pulse(1.6f);
                pulsed = true;
                GameplayAudio.Play2D("rift_enter");
            }
            yield return null;
        }
        // A flight that ends before the bowl reaches throwReach still sends the bowl home from
        // wherever it is.
        if (!bowlLet) StartCoroutine(BowlReturn(_bowlOffset));

        // Into the rift. The body waits out the trip high above the throat, and her heading
        // runs along the tunnel axis so the camera keeps it aimed down the tunnel.
        NavBeacon exitB = PickExit(out int exitIdx);
        _exitDir = ExitDirection(exitB, exitIdx);
        // Park is straight above the throat at parkHeight; the tunnel is shown there and the
        // camera frames the body in place.
        _park = Throat + Vector3.up * parkHeight;
        // The tunnel axis is the exit direction tipped 8 degrees about the horizontal side axis,
        // giving the tunnel shots a slight slope.
        Vector3 axis = Quaternion.AngleAxis(8f, Vector3.Cross(_exitDir, Vector3.up)) * _exitDir;
        _tunnelAxis = axis;
        _flyRotation = Superman(axis);
        // The body is moved far above the throat during the tunnel so it is never seen; Warp also
        // carries the follow cameras so they do not blend across the jump.
        Warp(pc, _park, _flyRotation);
        _flyTarget = _park;

        // Through the rift counts as reaching the exit checkpoint.
        if (_nav != null && exitIdx >= 0) _nav.SkipTo(exitIdx);

        SetShot(Shot.Tunnel);
        _beaconPos = exitB != null ? exitB.transform.position : _park;
        // With no beacon the landing and beacon fall back to the park point, so the exit still has
        // a defined target.
        _landing = exitB != null ? LandingSpot(_beaconPos, _exitDir) : _park;
        _exitPortal = ExitPortalPosition(_landing, _exitDir);

        if (tunnel != null)
        {
            if (exitB != null)
            {
                Vector3 mouth = _exitPortal + _exitDir * 0.5f;
                tunnel.ShowDestination(mouth, Quaternion.LookRotation(_landing + Vector3.up * 1.2f - mouth, Vector3.up));
            }
            tunnel.Show(_park, axis);
            tunnel.Flash(0.8f);
        }
        GameplayAudio.PlayLoop2D("rift_tunnel", travelTime + 0.3f, 0.4f);
        for (float t = 0f; t < travelTime; t += Time.deltaTime)
        {
            float u = t / travelTime;
            if (tunnel != null)
            {
                tunnel.Flash(Mathf.Max(0f, 0.8f - t * 3f));
                tunnel.SetRush(Mathf.InverseLerp(tunnelCut, 1f, u));
            }
            _flyTarget = _park;
            yield return null;
        }

        // The exit tear: it shows the way back to the throat and opens at the exit spot.
        if (exit != null)
        {
            exit.SetDestination(Throat, WayBackTurn());
            exit.transform.SetPositionAndRotation(_exitPortal, Quaternion.LookRotation(_exitDir));
            exit.Open(0.3f);
            exit.Pulse(1.4f);
        }
        GameplayAudio.Play2D("rift_exit");

        // OUT. She is thrown out of the tear on a ballistic arc onto the landing spot.
        Vector3 outPos = _exitPortal + _exitDir * 1f;
        float fallTime;
        // Gravity is read from the runner so the scripted arc and the motor agree on the fall.
        Vector3 v0 = ThrowOnto(outPos, _landing, pc.Gravity, out fallTime);
        _flyRotation = Superman(v0.normalized);
        Warp(pc, outPos, _flyRotation);
        _flyTarget = outPos;
        SetShot(Shot.Exit);
        if (tunnel != null) { tunnel.Hide(); tunnel.Flash(1f); }

        Vector3 gravityV = Vector3.up * pc.Gravity;
        bool upright = false;
        _turnRate = 9f;
        for (float t = 0f; t < fallTime; t += Time.deltaTime)
        {
            _flyTarget = outPos + v0 * t + 0.5f * gravityV * (t * t);
            if (tunnel != null) tunnel.Flash(1f - t / 0.5f);
            if (!upright && t > 0.22f)
            {
                // Turns upright mid-air into the fall pose.
                upright = true;
                CrossFade(anim, sync, JumpFallState, 0.2f);
                _flyRotation = Quaternion.LookRotation(_exitDir, Vector3.up);
            }
            yield return null;
        }
        if (tunnel != null) tunnel.Flash(0f);

        _flyTarget = _landing;
        _flyRotation = Quaternion.LookRotation(_exitDir, Vector3.up);
        // One frame is waited so the last pose is drawn before control goes back to the runner.
        yield return null;                      // the last pose is on screen
        pc.Motor.SetRotation(_flyRotation, true);
        // Control is handed back with no velocity; from here the exit shot keeps running without
        // _flyer.
        pc.EndScriptedMotion(this, Vector3.zero);
        _flyer = null;

        // The hold is split so the tear's 0.6 s close ends as the cinematic ends; with a hold
        // under 0.6 s the first wait is zero and the second is the whole hold.
        yield return new WaitForSeconds(Mathf.Max(0f, landingHold - 0.6f));
        if (exit != null) exit.Close(0.6f);
        yield return new WaitForSeconds(Mathf.Min(0.6f, landingHold));
        EndCinematic();

        _busy = false;
        // A one-second cooldown stops the offer from coming back on the very frame the runner
        // lands.
        _cooldownUntil = Time.time + 1f;
    }

    // The turn applied to the exit tear's view of the way back: the tear as seen from the exit
    // shot's camera, turned half round, lined up with the look from the throat back to the seat.
    Quaternion WayBackTurn()
    {
        // The tear's view is built in the exit frame, turned half round and aligned with the look
        // from the throat back to the seat, so the view through it lines up with the way back.
        var view = Quaternion.LookRotation(_exitDir, Vector3.up);
        Vector3 cam = ExitShotCamera();
        Vector3 local = Quaternion.Inverse(view) * (_exitPortal - cam);
        Vector3 twisted = Quaternion.Euler(0f, 180f, 0f) * local;
        return Quaternion.LookRotation(RestSeat + Vector3.up * 1.5f - Throat, Vector3.up)
               * Quaternion.Inverse(Quaternion.LookRotation(twisted, Vector3.up));
    }

    // The exit shot's camera: a high three-quarter view anchored where the landing will be
    // (used here and in LateUpdate's exit case).
    Vector3 ExitShotCamera()
    {
        Vector3 side = Flat(_landing - _beaconPos);
        // When the landing sits on the beacon (no side offset found), a side vector is taken from
        // the exit direction so the camera still gets a three-quarter angle.
        if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(Vector3.up, _exitDir).normalized;
        return _landing + _exitDir * 8f + side * 5f + Vector3.up * 2.4f;
    }

    // Facing along dir with up kept as close to world up as the heading allows.
    static Quaternion Superman(Vector3 dir)
    {
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, dir);
        // Looking straight up or down leaves no part of world up off the heading; world forward is
        // used instead.
        if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(Vector3.forward, dir);
        return Quaternion.LookRotation(dir, up.normalized);
    }

    // The runner's body centre: the Animator's Hips bone, or body + up on a rigless one.
    Vector3 BodyCentre(PlayerController runner)
    {
        // The Animator is cached per runner and fetched again only when the runner changes.
        if (_runnerAnimator == null || _runnerAnimator.gameObject != runner.gameObject)
            _runnerAnimator = runner.GetComponent<Animator>();
        Transform hips = _runnerAnimator != null && _runnerAnimator.isHuman
            ? _runnerAnimator.GetBoneTransform(HumanBodyBones.Hips) : null;
        // 0.9 m above the feet stands in for the hips on a non-human rig.
        return hips != null ? hips.position : runner.transform.position + runner.transform.up * 0.9f;
    }

    // Through the animation sync when the runner has one; the raw Animator otherwise.
    static void CrossFade(Animator anim, PlayerAnimationSync sync, int state, float blend)
    {
        if (sync != null) sync.CrossFadeState(state, blend);
        else if (anim != null) anim.CrossFadeInFixedTime(state, blend, 0);
    }

    IEnumerator BowlReturn(Vector3 top)
    {
        for (float t = 0f; t < bowlFallTime; t += Time.deltaTime)
        {
            float a = t / bowlFallTime;
            // Squared ease: the bowl falls slowly from the top, then faster, as a drop would.
            SetBowlOffset(Vector3.Lerp(top, Vector3.zero, a * a));
            yield return null;
        }
        // The ring-down, swinging along the line from the bowl to the rope top.
        Vector3 axis = (_rig != null ? _rig.SheaveCentre - _restPos : KnotPos - _restPos).normalized;
        for (float t = 0f; t < bowlRingTime; t += Time.deltaTime)
        {
            float a = t / bowlRingTime;
            // Five half-swings damped by (1 - a)^2, so the swing dies out to zero at the end of
            // the ring-down.
            float swing = Mathf.Sin(a * Mathf.PI * 5f) * Mathf.Pow(1f - a, 2f);
            SetBowlOffset(-axis * (1.1f * swing));
            yield return null;
        }
        SetBowlOffset(Vector3.zero);
    }

    // ---- IScriptedMotion ----
    public void ScriptedVelocity(ref Vector3 velocity, float deltaTime)
    {
        if (_flyer == null) { velocity = Vector3.zero; return; }
        // Velocity, not a setter: the motor integrates it as it would any other move.
        velocity = (_flyTarget - _flyer.Motor.TransientPosition) / deltaTime;
    }

    public void ScriptedRotation(ref Quaternion rotation, float deltaTime)
    {
        // Frame-rate independent easing: 1 - exp(-rate*dt) is the fraction closed this step, so at
        // rate 12 and 60 fps about 18% of the remaining turn is taken each frame.
        rotation = Quaternion.Slerp(rotation, _flyRotation,
            1f - Mathf.Exp(-_turnRate * deltaTime));
    }

    // ---- The cinematic ----

    void BeginCinematic()
    {
        HudScreen.Cinematic = true;
        SetSharpView(true);

        // Our camera only: the follow rigs and the look are switched off, not driven against.
        var cameras = new List<Behaviour>();
        var input = FindAnyObjectByType<CinemachineInputAxisController>();
        // Only behaviours that were enabled are recorded, so EndCinematic turns back on just what
        // was switched off here.
        if (input != null && input.enabled) { input.enabled = false; cameras.Add(input); }
        var orbit = FindAnyObjectByType<ThirdPersonCameraController>();
        if (orbit != null && orbit.enabled) { orbit.enabled = false; cameras.Add(orbit); }
        _cameraInput = cameras.ToArray();
        var brain = FindAnyObjectByType<CinemachineBrain>();
        if (brain != null)
        {
            // The brain's blend is saved once here and restored after the blend-out; a second
            // BeginCinematic before the restore would save the cinematic blend instead.
            _savedBlend = brain.DefaultBlend;
            brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, blendIn);
        }
        if (_cineCam != null)
        {
            _cineCam.gameObject.SetActive(true);
            // Priority 600 puts this camera above the gameplay cameras for the whole sequence; -10
            // drops it back.
            _cineCam.Priority.Value = 600;
        }
    }

    void EndCinematic()
    {
        // The orbit is turned to look along the exit direction before the blend-out, so control
        // resumes facing the way ahead.
        if (_exitDir.sqrMagnitude > 0.01f) AimCameraAlong(_exitDir, 0f, 12f);
        var brain = FindAnyObjectByType<CinemachineBrain>();
        if (brain != null)
            brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, blendOut);
        if (_cineCam != null) _cineCam.Priority.Value = -10;
        _shot = Shot.None;
        if (tunnel != null && tunnel.Showing) tunnel.Hide();

        if (_cameraInput != null)
            foreach (var b in _cameraInput) if (b != null) b.enabled = true;
        _cameraInput = null;

        HudScreen.Cinematic = false;
        SetSharpView(false);
        // The blend definition must stay in place until the blend-out is done; a disabled object
        // cannot run the coroutine, so it is restored at once then.
        if (isActiveAndEnabled) StartCoroutine(RestoreBlend(brain));
        else if (brain != null) brain.DefaultBlend = _savedBlend;
    }

    IEnumerator RestoreBlend(CinemachineBrain brain)
    {
        yield return new WaitForSeconds(blendOut + 0.1f);
        if (brain != null) brain.DefaultBlend = _savedBlend;
        // The camera is hidden only if no new sequence started in the meantime.
        if (_cineCam != null && _shot == Shot.None) _cineCam.gameObject.SetActive(false);
    }

    void SetShot(Shot shot)
    {
        _shot = shot;
        _shotStart = Time.time;
    }

    // Last in the frame, shot by shot; the shots are framed against the runner's body.
    void LateUpdate()
    {
        if (!Application.isPlaying || _shot == Shot.None || _cineCam == null) return;
        // Once the runner has been handed back only the exit shot keeps framing.
        if (_flyer == null && _shot != Shot.Exit) return;   // exit final hold: _flyer handed off
        var runner = PlayerController.Local;
        if (runner == null) return;
        float t = Time.time - _shotStart;
        Vector3 body = BodyCentre(runner);
        Vector3 pos, look;
        float fov;
        switch (_shot)
        {
            case Shot.Deck:
            {
                // Beside the bowl and a little behind it, dollying slowly toward the rim.
                float u = Smooth(t / (settleTime + windUpTime));
                Vector3 anchor = _restPos;
                anchor += Vector3.up * 0.6f;
                Vector3 near = anchor + _side * 10f - Flat(_launchDir) * 7f + Vector3.up * 5f;
                Vector3 far = anchor + _side * 7f - Flat(_launchDir) * 5f + Vector3.up * 3.6f;
                // Lerping from near to far dollies the camera in over the settle and wind-up time.
                pos = anchor + Vector3.Lerp(near - anchor, far - anchor, u);
                look = anchor + Vector3.up * 1.6f + Flat(_launchDir) * 1.5f;
                fov = 50f;
                break;
            }
            case Shot.Launch:
            {
                // Wide and to the side, the look sliding from her toward the throat.
                pos = _restPos + _side * 26f
                    - Flat(_launchDir) * 2f + Vector3.up * 9f;
                look = Vector3.Lerp(body, Throat, 0.03f + 0.22f * Smooth(t / launchShotTime));
                fov = 55f;
                break;
            }
            case Shot.Chase:
            {
                Vector3 dir = (Throat - body).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
                pos = body - dir * 5.5f + side * 1.4f + Vector3.up * 1.3f;
                look = Vector3.Lerp(body, Throat, 0.4f);
                fov = 60f;
                break;
            }
            case Shot.Tunnel:
            {
                // Two shots: ahead of her looking back along the tunnel axis, then, from
                // tunnelCut on, a cut to behind her looking down the tunnel.
                float f = Mathf.Clamp01(t / travelTime);
                Vector3 ax = _tunnelAxis;
                Vector3 up = Vector3.ProjectOnPlane(Vector3.up, ax).normalized;
                Vector3 side = Vector3.Cross(up, ax).normalized;
                if (_buddy == null) _buddy = FindAnyObjectByType<BuddyGuide>();
                var buddyBody = _buddy != null ? (_buddy.body != null ? _buddy.body : _buddy.transform) : null;
                // The camera is flipped to the side away from the buddy so the buddy does not
                // block the shot.
                if (buddyBody != null && Vector3.Dot(buddyBody.position - body, side) > 0f)
                    side = -side;     // keep the camera on the side away from the buddy
                // A small Perlin drift of up to 3 cm gives the tunnel shots a handheld feel.
                Vector3 drift = (side * (Mathf.PerlinNoise(t * 3.1f, 0.3f) - 0.5f)
                                 + up * (Mathf.PerlinNoise(0.7f, t * 2.7f) - 0.5f)) * 0.06f;
                if (f < tunnelCut)
                {
                    float s = Smooth(f / tunnelCut);
                    pos = body + ax * Mathf.Lerp(3.6f, 4.4f, s) + side * Mathf.Lerp(2f, 2.3f, s)
                          - up * 0.45f + drift;
                    look = body + ax * 0.4f;
                    fov = 52f;
                }
                else
                {
                    float s = Smooth((f - tunnelCut) / (1f - tunnelCut));
                    pos = body - ax * Mathf.Lerp(4.2f, 3.6f, s) + side * 1.6f - up * 0.55f + drift;
                    look = body + ax * 30f + side * 0.6f;
                    fov = Mathf.Lerp(60f, 66f, s);
                }
                // The tunnel shot uses its own up (the axis-relative one) and returns early,
                // unlike the shots below that use world up.
                _cineCam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos, up));
                _cineCam.Lens.FieldOfView = fov;
                return;
            }
            default:   // Exit: anchored where the landing WILL be, not where the runner is now,
                       // or the framing chases the throw for the whole flight.
            {
                pos = ExitShotCamera();
                // The look starts 20% from the tear toward the runner and slides to 80% over 1.2
                // s.
                look = Vector3.Lerp(_exitPortal, body, Smooth(t / 1.2f) * 0.6f + 0.2f);
                fov = 55f;
                break;
            }
        }
        _cineCam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos, Vector3.up));
        _cineCam.Lens.FieldOfView = fov;
    }

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v.normalized; }

    void BuildCineCam()
    {
        var go = new GameObject("RiftCineCam");
        go.transform.SetParent(transform, false);
        _cineCam = go.AddComponent<CinemachineCamera>();
        _cineCam.Priority.Value = -10;
        _cineCam.Lens.FieldOfView = 55f;
        _cineCam.Lens.NearClipPlane = 0.1f;
        // The far plane is 10 km so the park height of 3.5 km and distant tears stay in view.
        _cineCam.Lens.FarClipPlane = 10000f;
        go.SetActive(false);
    }

    // ---- The view through the rift ----

    // The entrance shows where the runner would come out now: the exit tear's position,
    // looking along the exit direction.
    void AimRiftView()
    {
        // Refreshed every half second from Update; each call raycasts for the landing spot.
        if (!entrance.showDestination) return;
        NavBeacon b = PickExit(out int index);
        if (b == null) { entrance.ClearDestination(); return; }
        Vector3 dir = ExitDirection(b, index);
        entrance.SetDestination(ExitPortalPosition(LandingSpot(b.transform.position, dir), dir), dir);
    }

    // The destination the runner will land on: the set exit beacon, else the first beacon in
    // the chain from the active one that is well above the catapult.
    NavBeacon PickExit(out int index)
    {
        index = -1;
        if (_nav == null) _nav = FindAnyObjectByType<BeaconNavigator>();
        var chain = _nav != null ? _nav.chain : null;
        if (chain != null)
        {
            if (exitBeacon != null)
            {
                // An exit beacon that is not in the chain gives index -1: no navigator skip and
                // the fallback exit direction.
                index = System.Array.IndexOf(chain, exitBeacon);
                return exitBeacon;
            }
            // The search starts at the active beacon, so beacons already passed are never chosen.
            for (int i = Mathf.Max(0, _nav.ActiveIndex); i < chain.Length; i++)
            {
                if (chain[i] == null) continue;
                // Only beacons more than 30 m above the catapult count.
                if (chain[i].transform.position.y <= _restPos.y + 30f) continue;
                index = i;
                return chain[i];
            }
        }
        // Without a navigator or chain, the set exit beacon (possibly null) is used with no index.
        return exitBeacon;
    }

    // The flat direction out of the exit: toward the next beacon in the chain, or away from
    // the catapult when there is none.
    Vector3 ExitDirection(NavBeacon beacon, int index)
    {
        Vector3 dir = Vector3.zero;
        if (beacon != null && _nav != null && _nav.chain != null
            && index >= 0 && index + 1 < _nav.chain.Length && _nav.chain[index + 1] != null)
            dir = _nav.chain[index + 1].transform.position - beacon.transform.position;
        else if (beacon != null) dir = beacon.transform.position - _restPos;
        dir.y = 0f;
        // A beacon straight above the catapult or its next one gives no flat direction; world
        // forward is used.
        return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
    }

    // The landing spot: on level ground beside the beacon (so its pillar does not hide the
    // landing), trying a few spots around it; the beacon itself if none has floor.
    Vector3 LandingSpot(Vector3 beaconPos, Vector3 dir)
    {
        Vector3 side = Vector3.Cross(Vector3.up, dir).normalized * exitSideOffset;
        // Both sides first, then in front and behind; the first hit on ground flatter than about
        // 45 degrees wins.
        Vector3[] tries = { beaconPos + side + dir * 1.5f, beaconPos - side + dir * 1.5f,
                            beaconPos + dir * 2.5f, beaconPos - dir * 2.5f };
        foreach (var t in tries)
            if (Physics.Raycast(t + Vector3.up * 3f, Vector3.down, out var hit, 6f, ~0,
                                QueryTriggerInteraction.Ignore) && hit.normal.y > 0.7f)
                return hit.point;
        return beaconPos;
    }

    // The tear opens above and behind the landing spot; pulled in when something is in the
    // way behind, but never closer than 1.5 m.
    Vector3 ExitPortalPosition(Vector3 landing, Vector3 dir)
    {
        float back = exitBack;
        Vector3 centre = landing + Vector3.up * exitHeight;
        // The cast reaches 1.5 m past exitBack, so anything within that keeps 1.5 m between the
        // tear and it.
        if (Physics.SphereCast(centre, 0.5f, -dir, out var hit, exitBack + 1.5f, ~0,
                               QueryTriggerInteraction.Ignore))
            back = Mathf.Max(1.5f, hit.distance - 1.5f);
        return centre - dir * back;
    }

    // Ballistic throw onto a point with a fixed upward speed; the flight time is at least 0.2 s.
    Vector3 ThrowOnto(Vector3 from, Vector3 to, float gravity, out float time)
    {
        // Gravity is taken as a negative up value; floored at 1 m/s^2 so a zero or upward gravity
        // cannot divide by zero or flip the arc.
        float g = Mathf.Max(1f, -gravity);                       // m/s^2 down
        float dy = from.y - to.y;
        float vOut = exitLift;
        // Time for the arc to fall dy with upward speed vOut: the positive root of 0.5*g*T^2 -
        // vOut*T - dy = 0. With vOut 3, g 20, dy 5: (3 + sqrt(9 + 200)) / 20 = 0.87 s. When the
        // landing is above the exit (dy < 0) the square root is floored at 0, so T is vOut/g and
        // the arc does not reach the landing's height.
        float fallTime = (vOut + Mathf.Sqrt(Mathf.Max(0f, vOut * vOut + 2f * g * dy))) / g;   // y(T) = dy
        // The 0.2 s floor keeps the divide below from blowing up when gravity is strong and the
        // drop is small.
        time = Mathf.Max(0.2f, fallTime);
        Vector3 flat = to - from;
        flat.y = 0f;
        return flat / time + Vector3.up * vOut;
    }

    static void Warp(PlayerController pc, Vector3 pos, Quaternion rot)
    {
        Vector3 from = pc.Motor.TransientPosition;
        pc.Motor.SetPositionAndRotation(pos, rot, true);
        pc.Motor.BaseVelocity = Vector3.zero;
        Vector3 delta = pos - from;
        // The cameras following the runner teleport too, matched by the follow/look transform.
        var cams = FindObjectsByType<CinemachineCamera>(FindObjectsInactive.Include);
        for (int i = 0; i < cams.Length; i++)
        {
            Transform tracked = cams[i].Follow != null ? cams[i].Follow : cams[i].LookAt;
            // Only cameras following or looking at the runner (or a child of it) are told of the
            // warp.
            if (tracked != null && (tracked == pc.transform || tracked.IsChildOf(pc.transform)))
                cams[i].OnTargetObjectWarped(tracked, delta);
        }
    }

    static void AimCameraAlong(Vector3 dir, float yawOffset, float pitch)
    {
        var orbital = FindAnyObjectByType<CinemachineOrbitalFollow>();
        if (orbital == null) return;
        // Angles are wrapped into -180..180 for the axis value.
        orbital.HorizontalAxis.Value = WrapAngle(OrbitYaw(orbital, dir) + yawOffset);
        orbital.VerticalAxis.Value = orbital.VerticalAxis.ClampValue(pitch);
    }

    // Yaw that puts the camera looking along dir, for the binding modes whose yaw is in world space.
    static float OrbitYaw(CinemachineOrbitalFollow orbital, Vector3 dir)
    {
        var mode = orbital.TrackerSettings.BindingMode;
        if (mode != Unity.Cinemachine.TargetTracking.BindingMode.WorldSpace
            && mode != Unity.Cinemachine.TargetTracking.BindingMode.LazyFollow)
            return 0f;
        // Yaw 0 looks along +Z; atan2(x, z) gives the compass angle of dir.
        return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
    }

    static float WrapAngle(float a)
    {
        return Mathf.Repeat(a + 180f, 360f) - 180f;
    }

    // A global volume with depth of field switched off for the cinematic, so everything
    // stays sharp.
    void SetSharpView(bool on)
    {
        if (on && _sharpView == null)
        {
            var go = new GameObject("RiftSharpView");
            go.transform.SetParent(transform, false);
            _sharpView = go.AddComponent<Volume>();
            _sharpView.isGlobal = true;
            // Priority 100 puts this volume over the scene's own depth-of-field settings while it
            // is enabled.
            _sharpView.priority = 100f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "RiftSharpView";
            var dof = profile.Add<DepthOfField>(true);
            dof.mode.Override(DepthOfFieldMode.Off);
            _sharpView.sharedProfile = profile;
        }
        if (_sharpView != null) _sharpView.enabled = on;
    }

    // ---- Small maths ----

    static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

    static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
    {
        float u = 1f - t;
        return u * u * a + 2f * u * t * b + t * t * c;
    }

    void SetBowlOffset(Vector3 offset)
    {
        _bowlOffset = offset;
        _bowl.position = _restPos + offset;
        // The glow stays centred over the rest spot at its own height while the bowl moves.
        if (_glow != null) _glow.position = new Vector3(_restPos.x, _glow.position.y, _restPos.z);
        RebuildRopes();
    }

    void SetGlow(float alpha)
    {
        if (_glow == null) return;
        var r = _glow.GetComponent<Renderer>();
        if (_glowBlock == null) _glowBlock = new MaterialPropertyBlock();
        // Colour channels above 1 make the glow read brighter than white; alpha is halved, so the
        // live pulse peaks near 0.33.
        _glowBlock.SetColor(ColorId, new Color(1.2f, 0.45f, 2.2f, Mathf.Clamp01(alpha) * 0.5f));
        r.SetPropertyBlock(_glowBlock);
    }

    // ---------------- procedural geometry ----------------

    void BuildBowl(bool collider)
    {
        var g = new GameObject("Bowl");
        g.transform.SetParent(transform, false);
        _bowl = g.transform;
        float R = bowlRadius, rim = 0.78f;
        var profile = new[]
        {
            new Vector2(0f, 0.12f),
            new Vector2(R * 0.37f, 0.14f),
            new Vector2(R * 0.65f, 0.26f),
            new Vector2(R * 0.84f, 0.45f),
            new Vector2(R * 0.94f, 0.66f),
            new Vector2(R * 1.00f, rim),
            new Vector2(R * 1.05f, 0.7f),
            new Vector2(R * 1.00f, 0.4f),
            new Vector2(R * 0.82f, 0.08f),
            new Vector2(R * 0.40f, -0.02f),
            new Vector2(0f, -0.04f),
        };
        // Weave texel size held constant whatever the bowl's radius.
        float circ = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * R / 1.05f));
        // vPerMetre is matched to the repeat width so texels stay square down the profile.
        var mesh = Lathe(profile, 36, "RiftCatapultBowl", circ, circ / (2f * Mathf.PI * R));
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = Dressed && wickerMaterial != null ? wickerMaterial : bowlMaterial;
        if (collider) g.AddComponent<MeshCollider>().sharedMesh = mesh;

        // The dressed bowl gets its wood and iron rim instead of the rope rim.
        if (Dressed) { BuildBowlRim(); return; }

        var rimGo = new GameObject("Rim");
        rimGo.transform.SetParent(_bowl, false);
        rimGo.transform.localPosition = Vector3.up * rim;
        rimGo.AddComponent<MeshFilter>().sharedMesh = Torus(R * 1.01f, 0.13f, 40, 8, "RiftCatapultRim");
        rimGo.AddComponent<MeshRenderer>().sharedMaterial = ropeMaterial;
    }

    // The dressed bowl's rim: a wooden ring round the lip, with iron fittings and a
    // carabiner ring where each of the four ropes ties on.
    void BuildBowlRim()
    {
        float R = bowlRadius, rim = 0.8f;
        var wood = new RiftCatapultRig.Batch();
        var iron = new RiftCatapultRig.Batch();
        int n = 48;
        var path = new List<Vector3>();
        for (int i = 0; i < n; i++)
        {
            float a = i / (float)n * Mathf.PI * 2f;
            path.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (R + 0.05f) + Vector3.up * rim);
        }
        wood.Sweep(path, true, RiftCatapultRig.RectSection(0.16f, 0.22f),
            RiftCatapultRig.RectNormals(), 1f, 250f / 300f, true);
        foreach (var dir in TieDirections())
        {
            Vector3 knot = dir * (R + 0.05f) + Vector3.up * rim;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // An iron band across the rim where the rope ties on.
            var ear = new List<Vector3>();
            for (int k = 0; k < 4; k++) ear.Add(knot + side * (0.16f * (k / 3f - 0.5f)));
            iron.Sweep(ear, false, RiftCatapultRig.RectSection(0.2f, 0.26f),
                RiftCatapultRig.RectNormals(), 1f, 1f, false);
            // The carabiner ring above it.
            iron.Torus(knot + Vector3.up * 0.2f, side, 0.1f, 0.03f, 12, 5, 0.5f);
        }
        void Part(string name, RiftCatapultRig.Batch p, Material r)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_bowl, false);
            go.AddComponent<MeshFilter>().sharedMesh = p.ToMesh("RiftBowl" + name);
            go.AddComponent<MeshRenderer>().sharedMaterial = r;
        }
        Part("Rim", wood, woodMaterial);
        Part("Fittings", iron, Or(ironMaterial));
    }

    // The four rope-tie directions, set at +-40 and +-140 degrees from the direction of the
    // rope top.
    Vector3[] TieDirections()
    {
        Vector3 toTop = RopeTop - _restPos;
        toTop.y = 0f;
        float offset = Mathf.Atan2(toTop.x, toTop.z) * Mathf.Rad2Deg;
        // These four angles match the vine ropes so both looks tie at the same points.
        var dirs = new[] { 40f, -40f, 140f, -140f };
        var result = new Vector3[dirs.Length];
        for (int i = 0; i < dirs.Length; i++)
            result[i] = Quaternion.Euler(0f, offset + dirs[i], 0f) * Vector3.forward;
        return result;
    }

    void BuildKnot()
    {
        // Without a knot transform there is nothing to hang the ring on.
        if (ropeKnot == null) return;
        var g = new GameObject("KnotRing");
        _knotRing = g;
        g.transform.SetParent(ropeKnot, false);
        g.AddComponent<MeshFilter>().sharedMesh = Torus(0.75f, 0.20f, 24, 8, "RiftCatapultKnot");
        g.AddComponent<MeshRenderer>().sharedMaterial = ropeMaterial;
    }

    void BuildGlow()
    {
        if (glowMaterial == null) return;
        var g = new GameObject("PadGlow");
        g.transform.SetParent(transform, false);
        g.transform.localPosition = Vector3.up * 0.12f;
        g.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        float d = bowlRadius * 2.2f * 2f;
        g.transform.localScale = Vector3.one * d;
        // A quad in XY, laid flat by the X rotation.
        var mesh = new Mesh { name = "RiftPadGlow" };
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = g.AddComponent<MeshRenderer>();
        r.sharedMaterial = glowMaterial;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        _glow = g.transform;
    }

    // The four sagging vine ropes from the knot ring to the bowl's rim, rebuilt as the bowl moves.
    void RebuildRopes()
    {
        if (_ropeMesh == null || _bowl == null) return;
        // The dressed rig draws its own ropes into the same mesh.
        if (_rig != null) { RebuildRigging(); return; }
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        int segs = 16, sides = 6;
        Vector3 knotLocal = transform.InverseTransformPoint(KnotPos);
        Vector3 fromCentre = KnotPos - _restPos;
        fromCentre.y = 0f;
        float offset = Mathf.Atan2(fromCentre.x, fromCentre.z) * Mathf.Rad2Deg;
        float[] deg = { 40f, -40f, 140f, -140f };
        foreach (float d in deg)
        {
            Vector3 c = Quaternion.Euler(0f, offset + d, 0f) * Vector3.forward;
            Vector3 rim = transform.InverseTransformPoint(_bowl.position + c * bowlRadius + Vector3.up * 0.78f);
            float between = Vector3.Distance(rim, knotLocal);
            // Each rope's rest length is taken the first time it is built; the sag follows
            // from how much shorter the current span is.
            int ri = System.Array.IndexOf(deg, d);
            if (_ropeRest == null) _ropeRest = new float[deg.Length];
            // The rest length is taken once, 0.4% longer than the first span, so the ropes hang
            // slightly slack at rest.
            if (_ropeRest[ri] <= 0f) _ropeRest[ri] = between * 1.004f;
            // Sag from a rope of rest length L spanning d: half of sqrt(L^2 - d^2). It grows as
            // the bowl is drawn towards the knot and is held to 0.12..6 m.
            float sag = Mathf.Clamp(0.5f * Mathf.Sqrt(Mathf.Max(0f, _ropeRest[ri] * _ropeRest[ri] - between * between)), 0.12f, 6f);
            int start = verts.Count;
            for (int i = 0; i <= segs; i++)
            {
                float tt = i / (float)segs;
                // Parabolic sag, 4*t*(1-t) peaks at 1 mid-rope, so the middle drops by exactly
                // sag.
                Vector3 p = Vector3.Lerp(rim, knotLocal, tt) + Vector3.down * sag * 4f * tt * (1f - tt);
                Vector3 tangent = (Vector3.Lerp(rim, knotLocal, Mathf.Min(1f, tt + 0.01f))
                                   - Vector3.Lerp(rim, knotLocal, Mathf.Max(0f, tt - 0.01f))).normalized;
                Vector3 side = Vector3.Cross(tangent, Vector3.up).normalized;
                if (side.sqrMagnitude < 0.01f) side = Vector3.right;
                Vector3 other = Vector3.Cross(side, tangent);
                for (int s = 0; s <= sides; s++)
                {
                    float ang = s / (float)sides * Mathf.PI * 2f;
                    Vector3 n = side * Mathf.Cos(ang) + other * Mathf.Sin(ang);
                    verts.Add(p + n * ropeThickness);
                    norms.Add(n);
                    // V runs at 0.5 repeats per metre of span.
                    uvs.Add(new Vector2(s / (float)sides, tt * between * 0.5f));
                }
            }
            for (int i = 0; i < segs; i++)
                for (int s = 0; s < sides; s++)
                {
                    // Each ring holds sides + 1 vertices so the seam gets its own UV; cc and dd
                    // are the same corners on the next ring.
                    int a = start + i * (sides + 1) + s, b = a + 1, cc = a + sides + 1, dd = cc + 1;
                    tris.Add(a); tris.Add(cc); tris.Add(b);
                    tris.Add(b); tris.Add(cc); tris.Add(dd);
                }
        }
        _ropeMesh.Clear();
        _ropeMesh.SetVertices(verts);
        _ropeMesh.SetNormals(norms);
        _ropeMesh.SetUVs(0, uvs);
        _ropeMesh.SetTriangles(tris, 0);
        _ropeMesh.RecalculateBounds();
    }

    // The crown version: four bridle ropes from the bowl's rim up to the ring, then the main
    // rope from the ring to the sheaves.
    void RebuildRigging()
    {
        Vector3 local(Vector3 w) => transform.InverseTransformPoint(w);
        var batch = new RiftCatapultRig.Batch();
        Vector3 bowlTop = _bowl.position + Vector3.up * 0.8f;
        Vector3 sheave = RopeTop;
        // The bridle ring sits bridleLength from the bowl's top toward the sheave and moves with
        // the bowl.
        Vector3 ring = bowlTop + (sheave - bowlTop).normalized * bridleLength;
        // One texture repeat per rope circumference keeps texels square on the 0.075 m bridles.
        const float bridleVPerMetre = 1f / (2f * Mathf.PI * RiftCatapultRig.BridleRopeRadius);
        foreach (var dir in TieDirections())
        {
            Vector3 knot = _bowl.position + dir * (bowlRadius + 0.05f) + Vector3.up * 1.0f;
            var pts = new List<Vector3>();
            for (int i = 0; i <= 10; i++)
            {
                float u = i / 10f;
                pts.Add(local(Vector3.Lerp(knot, ring, u) + Vector3.down * (0.25f * 4f * u * (1f - u))));
            }
            batch.Sweep(pts, false, RiftCatapultRig.Circle(RiftCatapultRig.BridleRopeRadius, 6), null, 1f, bridleVPerMetre, false);
        }
        var ropePts = _rig.MainRope(ring, 0f);
        // Points 0 and 18 are taken as the ends of the main rope's span; its rest length is set
        // once, like the vine ropes.
        float between = Vector3.Distance(ropePts[0], ropePts[18]);
        if (_mainRest <= 0f) _mainRest = between * 1.004f;
        float sag = Mathf.Clamp(0.5f * Mathf.Sqrt(Mathf.Max(0f, _mainRest * _mainRest - between * between)), 0.15f, 8f);
        var mainRope = _rig.MainRope(ring, sag);
        for (int i = 0; i < mainRope.Count; i++) mainRope[i] = local(mainRope[i]);
        batch.Sweep(mainRope, false, RiftCatapultRig.Circle(_rig.mainRopeRadius, 8), null, 1f,
            1f / (2f * Mathf.PI * _rig.mainRopeRadius), false);
        batch.ToMesh(null, _ropeMesh);
        if (_ring != null)
            _ring.SetPositionAndRotation(ring, Quaternion.LookRotation((ropePts[18] - ring).normalized, Vector3.up));
    }

    static Mesh Lathe(Vector2[] profile, int sides, string name, float uRepeats = 6f, float vPerMetre = 0.6f)
    {
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        float acc = 0f;
        var lengthAlong = new float[profile.Length];
        // lengthAlong holds the running length along the profile, so V follows the surface and does not
        // stretch on steep parts.
        for (int i = 1; i < profile.Length; i++) { acc += Vector2.Distance(profile[i], profile[i - 1]); lengthAlong[i] = acc; }
        for (int p = 0; p < profile.Length; p++)
        {
            for (int s = 0; s <= sides; s++)
            {
                float ang = s / (float)sides * Mathf.PI * 2f;
                verts.Add(new Vector3(Mathf.Cos(ang) * profile[p].x, profile[p].y, Mathf.Sin(ang) * profile[p].x));
                uvs.Add(new Vector2(s / (float)sides * uRepeats, lengthAlong[p] * vPerMetre));
            }
        }
        for (int p = 0; p < profile.Length - 1; p++)
            for (int s = 0; s < sides; s++)
            {
                // Rings of sides + 1 vertices, the seam doubled so U reaches uRepeats without
                // wrapping.
                int a = p * (sides + 1) + s, b = a + 1, c = a + (sides + 1), d = c + 1;
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(b); tris.Add(d); tris.Add(c);
            }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Tangents are built after the normals they depend on.
        mesh.RecalculateTangents();
        return mesh;
    }

    static Mesh Torus(float radius, float tube, int seg, int sides, string name)
    {
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        for (int i = 0; i <= seg; i++)
        {
            float u = i / (float)seg * Mathf.PI * 2f;
            Vector3 ring = new Vector3(Mathf.Cos(u), 0f, Mathf.Sin(u)) * radius;
            for (int s = 0; s <= sides; s++)
            {
                float v = s / (float)sides * Mathf.PI * 2f;
                Vector3 n = new Vector3(Mathf.Cos(u) * Mathf.Cos(v), Mathf.Sin(v), Mathf.Sin(u) * Mathf.Cos(v));
                verts.Add(ring + n * tube);
                // Eight texture repeats round the ring, one around the tube.
                uvs.Add(new Vector2(i / (float)seg * 8f, s / (float)sides));
            }
        }
        for (int i = 0; i < seg; i++)
            for (int s = 0; s < sides; s++)
            {
                int a = i * (sides + 1) + s, b = a + 1, c = a + sides + 1, d = c + 1;
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(b); tris.Add(d); tris.Add(c);
            }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
