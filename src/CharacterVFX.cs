using System.Collections;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Character VFX - tasteful, layered particle feedback for a player character.
///
/// What's here:
///   - LAND: scaled to the fall speed so a hard land feels heavier than a hop
///           (surface-tinted smoke puff + ring flash, star spray on hard lands).
///   - JUMP / DOUBLE-JUMP: dust puff, ring flash or pack poof, ground streaks, stars.
///   - DASH: ring flash + star burst; a boost also drives the lightning aura and,
///           for the local player, a screen rush overlay, FOV push and rumble.
///   - WALK/RUN: footstep dust that thickens and speeds up past walk speed.
///   - POWER-UPS: looping auras while active and a flash when one starts.
///
/// Landings and jumps are discovered from motion (position deltas each LateUpdate),
/// so nothing else has to raise an event for them.
/// </summary>
[DisallowMultipleComponent]
public class CharacterVFX : MonoBehaviour
{
    [Header("Pack prefabs")]
    [SerializeField] GameObject jumpPoof;
    [Tooltip("Size of the pack's jump poof. 0 = off: its HDR flash, rings, stars "
           + "and point light read as a glow on every jump, not a soft blink.")]
    [SerializeField, Range(0f, 1f)] float jumpPoofScale = 0f;
    [SerializeField] GameObject doubleJumpBurst;
    [SerializeField] GameObject dashTrail;

    [Header("Built-in materials (auto-load if empty)")]
    [SerializeField] Material smokeMat;
    [SerializeField] Material ringMat;
    [SerializeField] Material starMat;
    [SerializeField] Material streakMat;

    [Header("Tuning")]
    [SerializeField] float minLandSpeed = 3f;      // falls soft enough: no FX
    [SerializeField] float bigLandSpeed = 13f;     // falls hard enough: maximum FX
    [SerializeField] float jumpUpSpeed = 2.5f;     // upward speed that counts as a jump
    [SerializeField] float dashSpeedJump = 7f;     // speed gain that counts as a dash
    [SerializeField] float walkSpeed = 3f, runSpeed = 6.5f;
    [SerializeField, Range(0f,1f)] float walkDustAmount = 0.18f, runDustAmountFull = 0.8f;
    [SerializeField] float walkStride = 1.5f, runStride = 0.75f;
    [Tooltip("Footstep dust only - landings and jumps have their own levels. Scales how opaque each step's puff is.")]
    [SerializeField, Range(0f, 1f)] float footDustOpacity = 0.55f;
    [Tooltip("Footstep dust only. Scales the size of each step's puff and how far it spreads.")]
    [SerializeField, Range(0.2f, 1.5f)] float footDustSize = 0.75f;
    [Tooltip("Footstep dust only. Scales how many particles each step releases (never fewer than one).")]
    [SerializeField, Range(0f, 1f)] float footDustDensity = 0.6f;
    [SerializeField, Range(0.2f, 3f)] float prefabScale = 0.8f;
    [SerializeField, Range(0.5f, 2.5f)] float dustScale = 1f;
    [SerializeField] float dashTrailTime = 0.45f;
    [Tooltip("Any single-frame move faster than this is a network snap or respawn, not motion: "
           + "no effects, history reset.")]
    [SerializeField] float teleportSpeed = 300f;
    [SerializeField] LayerMask groundProbeMask = ~0;    // Player's own layer ignored by default
    [SerializeField] float remoteBoostSpeed = 10.5f;    // above normal run + margin; motion only

    [Header("Boost feel (local player)")]
    [SerializeField] float boostTrailWidth = 1.5f;
    [SerializeField] float boostTrailLength = 1f;
    [SerializeField] float boostFovPush = 14f;          // FOV degrees added at full boost
    [SerializeField] float boostSpeedLinesPerSec = 130f;// radial rush overlay strength
    [SerializeField] float zapsPerSecond = 45f;         // bolt burst rate (count-based)
    [SerializeField] float auraScale = 1f;              // pack's own scale, ~3 = too big
    [SerializeField] Vector3 auraOffset = new Vector3(0f, 0.95f, 0f);
    [Tooltip("Zap colour. Set alpha to 0 to keep the pack's own.")]
    [SerializeField] Color auraTint = new Color(1f, 0.55f, 0.1f, 1f);

    float _baseFov = -1f;

    Animator _anim;
    Transform _lFoot, _rFoot, _lHand, _rHand, _chest;
    ParticleSystem _juiceAura, _juiceStreaks, _stickyL, _stickyR, _stickyGlowL, _stickyGlowR;
    ParticleSystem _smokeCloud, _frost;
    LightningAura _lightning;       // owned by this GameObject, drives the pack zap look
    bool _juiceOn, _stickyOn, _dashOn, _cloakOn, _djOn, _boostVfxOn;
    bool _smokeOn, _freezeOn, _swapOn, _frozenOn;

    [Header("Boost electricity (Easy Impact pack)")]
    [SerializeField] GameObject auraPrefab;
    [SerializeField] GameObject activationImpact;   // one-shot, destroyed after
    [SerializeField] GameObject activationStrike;   // one-shot, destroyed after
    GameObject _auraInst;
    bool _auraForced;               // set on activation, cleared once the boost pickup is gone
    bool _remotePowerUpAnim;        // rising edge detection for the PowerUp clip
    Material _overlayInst;
    float _overlayLevel;

    [SerializeField] Material speedOverlayMat;
    Renderer _overlay;

    [SerializeField] Material flameMat;
    CinemachineCamera _cam;
    float _rumbleAt;
    ParticleSystem _smoke, _ring, _stars, _streaks, _converge;
    GameObject _trailInst;
    float _trailReleaseAt;
    PlayerController _pc;

    bool _wasGrounded, _init, _wentUp, _riftArrivalPending;
    Vector3 _lastPos, _vel, _lastVel;
    float _sinceDust;
    Collider _lastGround;       // what the character last stood on, for surface-aware dust

    void Awake()
    {
        _pc = GetComponent<PlayerController>();
        _anim = GetComponentInChildren<Animator>();
        _lightning = GetComponent<LightningAura>();
        if (_lightning == null) _lightning = gameObject.AddComponent<LightningAura>();
        _lFoot = Find("CC_Base_L_Foot"); _rFoot = Find("CC_Base_R_Foot");
        _lHand = Find("CC_Base_L_Hand"); _rHand = Find("CC_Base_R_Hand");
        _chest = Find("CC_Base_Spine02") ?? Find("CC_Base_Spine01");

        int characterMeshLayer = LayerMask.NameToLayer("CharacterMesh");
        int playerLayer = LayerMask.NameToLayer("Player");
        if (characterMeshLayer >= 0) groundProbeMask &= ~(1 << characterMeshLayer);
        // The authoritative root/collider also lives on the Player layer; never let
        // that own-root collider make VFX think its character is grounded.
        if (playerLayer >= 0) groundProbeMask &= ~(1 << playerLayer);
        groundProbeMask &= ~LayerMask.GetMask("LocalCharacterMesh");
        Build();
        _lastPos = transform.position;

        // Exact-frame notification for triggered boosts. Speed-threshold edge
        // detection remains as fallback for legacy/remote motion patterns.
        if (_pc != null)
            _pc.OnBoostActivation += OnBoostActivation;
    }

    void OnDestroy()
    {
        if (_pc != null)
            _pc.OnBoostActivation -= OnBoostActivation;
        if (_overlay != null) Destroy(_overlay.gameObject);
        if (_overlayInst != null) Destroy(_overlayInst);
    }

    void OnBoostActivation(float length)
    {
        _auraForced = true;
        Sfx("dash_boost");          // mock order: Step FX's Boost cue

        // One-shot electric burst ON the player, every activation.
        if (activationImpact != null)
            Destroy(Instantiate(activationImpact, transform.position + Vector3.up * 1f, Quaternion.identity), 2.5f);
        if (activationStrike != null)
        {
            var st = Instantiate(activationStrike, transform.position + Vector3.up * 0.05f, Quaternion.identity);
            // Strip its baked audio: sound goes through Sfx() instead.
            foreach (var a in st.GetComponentsInChildren<AudioSource>(true))
                a.enabled = false;
            // The "Distortion" field is dropped; the Zap families (bar LUT/Floor)
            // are switched on, and all but Black take the tint.
            foreach (var ps in st.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.name.Contains("Distortion")) { ps.gameObject.SetActive(false); continue; }
                if (ps.name.StartsWith("Zap") && !ps.name.Contains("LUT") && !ps.name.Contains("Floor"))
                { ps.gameObject.SetActive(true); var im = ps.main; im.playOnAwake = true; }
                var m = ps.main;
                if (auraTint.a > 0 && ps.name.StartsWith("Zap") && !ps.name.Contains("Black"))
                    m.startColor = auraTint;    // recolour zap families
            }
            // Activate children BEFORE Play (pack instantiation guidance).
            foreach (var ps in st.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.gameObject.activeInHierarchy && !ps.isPlaying) ps.Play();
            Destroy(st, 4.5f);
        }
    }

    void Sfx(string name)
    {
        TELVOVIO.Audio.GameplayAudio.PlayFor(_pc, name, transform.position + Vector3.up, 1f, 1f);
    }

    Transform Find(string n)
    { foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name == n) return t; return null; }

    /// <summary>True for the locally owned character, or when there is no controller.</summary>
    bool IsLocal => _pc == null || _pc.IsLocalOwner;

    bool Grounded()
    {
        // Authority-owned character: ask the motor directly. A sphere-cast here
        // can disagree with Kinematic Character Controller's closest-hit choice
        // and manufacture a first-frame landing puff even when the body was
        // already resting on the floor.
        if (_pc != null && _pc.IsLocalOwner && _pc.Motor != null)
        {
            _lastGround = _pc.Motor.GroundingStatus.GroundCollider;
            return _pc.Motor.GroundingStatus.FoundAnyGround;
        }

        Vector3 feet = transform.position + Vector3.up * 0.35f;
        bool hit = Physics.SphereCast(feet, 0.18f, Vector3.down, out var rh, 0.5f,
            groundProbeMask, QueryTriggerInteraction.Ignore);
        _lastGround = hit ? rh.collider : null;
        return hit;
    }

    void LateUpdate()    // after physics + animator, so positions are final
    {
        float dt = Time.deltaTime;
        if (dt <= 0) return;
        // Velocity is finite-differenced from the transform, so it covers network-driven remote
        // players too; dt <= 0 (paused) is skipped above to avoid a divide by zero.
        Vector3 v = (transform.position - _lastPos) / dt;
        _lastPos = transform.position;

        // A respawn snap, a server correction, or a checkpoint reset is not movement:
        // it would otherwise read as a huge fall and a dash in one frame.
        if (v.magnitude > teleportSpeed)
        {
            // Both velocity samples are cleared so the next frame's landing and dash checks
            // compare against zero, not the snap speed.
            _vel = _lastVel = Vector3.zero;
            // Clearing _init makes the next frame re-seed _wasGrounded from the new position, so
            // arriving on the floor never reads as a landing.
            _init = false;
            _sinceDust = 0;
            // An unscripted snap plays the respawn presentation. A scripted move on
            // a remote player that drops away gets the arrival burst next frame.
            if (Time.timeSinceLevelLoad > 1f && (_pc == null || !_pc.IsScripted))
            {
                var respawn = GetComponent<RespawnPresentation>();
                if (respawn != null) respawn.Play(false);
                else Materialise();            // safety net if the component was removed
            }
            else if (Time.timeSinceLevelLoad > 1f && !_pc.IsLocalOwner && v.y < 0f)
            {
                _riftArrivalPending = true;
            }
            return;
        }

        // Consumed one frame after the snap, so the burst plays at the arrival position rather
        // than where the body left.
        if (_riftArrivalPending) { _riftArrivalPending = false; Materialise(); }

        _lastVel = _vel; _vel = v;
        bool grounded = Grounded();
        // First frame after init or a snap copies the current ground state, so neither a landing
        // nor a jump can fire on it.
        if (!_init) { _wasGrounded = grounded; _init = true; }

        // ---- landing: downward speed just before touchdown ---------------
        if (!_wasGrounded && grounded)
        {
            // Uses the previous frame's velocity: on the touchdown frame the body has already
            // stopped, so _vel.y would be near zero.
            float fall = Mathf.Max(0f, -_lastVel.y);
            // InverseLerp maps fall speed to 0..1; with defaults 3 and 13, a fall of 8 gives k =
            // 0.5, and anything past 13 clamps to 1.
            if (fall >= minLandSpeed) Land(Mathf.InverseLerp(minLandSpeed, bigLandSpeed, fall));
            _wentUp = false;
        }
        // ---- jump: left the ground with a real upward velocity -----------
        if (_wasGrounded && !grounded && _vel.y > jumpUpSpeed) { Jump(); _wentUp = true; }
        // ---- double jump: second upward kick while already in the air ----
        if (!_wasGrounded && !grounded && _wentUp && _lastVel.y < jumpUpSpeed * 0.5f && _vel.y > jumpUpSpeed)
            DoubleJump();

        // ---- dash / boost: burst on the rising edge ------------------------
        // Animator truth for remote players: boost runs the state machine's
        // "PowerUp" state. Speed threshold stays as a fallback for remote motion.
        Vector3 hv = _vel; hv.y = 0f;
        Vector3 hl = _lastVel; hl.y = 0f;
        // Local players use the controller's boost flag, gated on moving faster than 2 so standing
        // in place shows no boost; remote players only have speed to go on.
        bool boosting = (_pc != null && _pc.IsLocalOwner) ? _pc.IsBoosting && hv.magnitude > 2f
                                                          : hv.magnitude > remoteBoostSpeed;
        // Only non-local characters read the animator state; the local player gets the exact-frame
        // OnBoostActivation event instead.
        bool powerUpAnim = _anim != null && (_pc == null || !_pc.IsLocalOwner)
            && _anim.GetCurrentAnimatorStateInfo(0).IsName("PowerUp");
        if (powerUpAnim) _auraForced = true;
        // Edge-triggered against last frame's state, so the cue plays once per PowerUp clip, not
        // every frame it runs.
        if (powerUpAnim && !_remotePowerUpAnim)
            Sfx("dash_boost");          // mock: Step FX Boost cue on the animator's rising edge
        _remotePowerUpAnim = powerUpAnim;
        if (boosting && !_boostVfxOn) Dash();   // burst when a boost starts
        // ---- boost electricity ----
        // The aura starts on a boost activation (or the remote PowerUp clip) and
        // stays on for as long as the Dash power-up is held.
        bool hasBoostPickup = _pc != null && _pc.HasPowerUp(PowerUp.Dash);
        // Losing the Dash pickup clears the forced flag, so the aura cannot linger into a later
        // pickup without a fresh activation.
        if (!hasBoostPickup) _auraForced = false;
        bool wantAura = _auraForced && hasBoostPickup;
        if (_lightning != null)
        {
            // Only toggled on change, so SetActive is not called every frame.
            if (wantAura != _lightning.IsOn) _lightning.SetActive(wantAura);
        }
        else if (wantAura != (_auraInst != null)) SetAura(wantAura);    // legacy fallback

        // Stored after Dash() was considered above, so the burst fires only on the rising edge.
        _boostVfxOn = boosting;
        BoostFeel(boosting, hv.magnitude, dt);

        // A sudden horizontal speed gain (over 7 per second with defaults) outside a boost still
        // gets the dash burst.
        if (!boosting && hv.magnitude - hl.magnitude > dashSpeedJump) Dash();

        float sp = hv.magnitude;
        // Dust starts at 60% of walk speed; below that, or when airborne, the stride accumulator
        // resets so the first step after stopping waits a full stride.
        if (grounded && sp > walkSpeed * 0.6f)
        {
            // Sprinting locally forces full run dust regardless of measured speed.
            float k = (_pc != null && _pc.IsLocalOwner && _pc.IsSprinting) ? 1f
                      : Mathf.InverseLerp(walkSpeed, runSpeed, sp);
            // Accumulates distance travelled; a puff fires each stride length, which shrinks from
            // walkStride to runStride as k rises (1.5 to 0.75 by default).
            _sinceDust += sp * dt;
            if (_sinceDust >= Mathf.Lerp(walkStride, runStride, k))
            {
                _sinceDust = 0;
                RunDust(Mathf.Lerp(walkDustAmount, runDustAmountFull, k));
            }
        }
        else _sinceDust = 0;

        UpdatePowerUpLoops();
        // Must be last: every check above compares this frame's ground state with the previous
        // one.
        _wasGrounded = grounded;
    }

    // =========================== events ==================================

    /// <summary>Foot position, for footprints and land puffs.</summary>
    Vector3 Feet() => transform.position + Vector3.up * 0.05f;

    void Land(float k)
    {
        Vector3 feet = Feet();

        // Dust matching the surface - PROTOTYPE, set SurfaceDust.Mode=Off in the
        // Inspector to get the plain grey puff back.
        if (PlatformVFX.Instance != null)
            PlatformVFX.Instance.OnPlayerLanded(_lastGround, feet, k);

        // Count, size, speed and opacity all scale with k; a hard land (k = 1) emits 10 particles
        // at size 1.0 versus 4 at 0.45 for the softest.
        Puff(feet, Mathf.RoundToInt(Mathf.Lerp(4, 10, k)), Mathf.Lerp(0.45f, 1.0f, k), Mathf.Lerp(1.0f, 2.4f, k),
             Mathf.Lerp(0.35f, 0.6f, k), SurfaceDust.ColorFor(_lastGround, feet));   // ground puff
        RingFlash(feet, Mathf.Lerp(0.8f, 1.6f, k), Mathf.Lerp(0.12f, 0.30f, k));

        // Stars only on the top quarter of landing force; k = 0.75 maps to a fall of 10.5 with
        // default thresholds.
        if (k > 0.75f) Stars(feet + Vector3.up * 0.2f, Mathf.RoundToInt(Mathf.Lerp(2, 5, k)), 2.5f);
    }

    void Jump()
    {
        Vector3 feet = Feet();
        Puff(feet, 4, 0.45f, 1.4f, 0.4f);
        if (jumpPoofScale > 0f)
            Spawn(jumpPoof, feet + Vector3.up * 0.1f, Quaternion.identity, jumpPoofScale, 1.5f);
        else
            RingFlash(feet, 0.9f, 0.18f);     // soft ground flash, no pack glow
        Streaks(feet, 3, 4f);                 // mock: jump = small ground ribbons
        Sfx("jump");
    }

    // Mock order: DoubleJump burst PLUS a larger, shorter ground dust ring.
    void DoubleJump()
    {
        Vector3 chest = transform.position + Vector3.up * 0.25f;
        // Size is multiplied again by prefabScale inside Spawn, so with defaults the burst ends at
        // 0.6.
        Spawn(doubleJumpBurst, chest, Quaternion.identity, 0.75f, 2f);   // ~half previous size
        RingFlash(Feet(), 2.8f, 1.0f);   // on-ground ring
        Stars(chest + Vector3.up * 0.3f, 14, 4.5f);
        Streaks(Feet(), 12, 8f);         // the mock's radial groundStreaks burst
        Sfx("double_jump");
    }

    void Dash()
    {
        RingFlash(Feet(), 1.3f, 0.6f);
        Stars(transform.position + Vector3.up * 0.9f, 6, 5f);
    }

    // ---------------------- boost feel (local player) ---------------------
    void BoostFeel(bool boosting, float speed, float dt)
    {
        // Remote instances return here, so the overlay, FOV and rumble only ever touch the local
        // camera.
        if (!IsLocal) return;    // others do not know we are boosting

        EnsureOverlay();
        // Overlay reaches full strength at horizontal speed 12; MoveTowards with dt / 0.35 takes
        // 0.35 seconds to go from 0 to 1.
        float target = boosting ? Mathf.Clamp01(speed / 12f) : 0f;
        _overlayLevel = Mathf.MoveTowards(_overlayLevel, target, dt / 0.35f);
        if (_overlay != null)
        {
            _overlay.enabled = _overlayLevel > 0.01f;
            if (_overlay.enabled) FitOverlay(_overlay.transform, Camera.main);  // keep it screen-filling
            // The shader receives up to 1.35 at full level.
            if (_overlayInst != null) _overlayInst.SetFloat("_Intensity", _overlayLevel * 1.35f);
        }

        // Searched once by name; the lens FOV at that moment becomes the base every push returns
        // to.
        if (_cam == null)
            foreach (var c in FindObjectsByType<CinemachineCamera>(FindObjectsInactive.Exclude))
                if (c.name == "ThirdPersonCam") { _cam = c; _baseFov = c.Lens.FieldOfView; }
        // _baseFov starts at -1, so nothing is touched until the camera has been found.
        if (_cam != null && _baseFov > 0f)
        {
            var lens = _cam.Lens;
            float targetFov = boosting ? _baseFov + boostFovPush : _baseFov;
            lens.FieldOfView = Mathf.MoveTowards(lens.FieldOfView, targetFov,
                boostFovPush / 0.45f * dt);          // same curve in and out
            _cam.Lens = lens;
        }

        if (boosting && Time.time >= _rumbleAt)
        {
            // Rumble is throttled to one call per 0.1 seconds while boosting.
            _rumbleAt = Time.time + 0.1f;
            GameFeel.BoostRumble(1f);
        }
    }

    // Fallback when there is no LightningAura: the Easy Impact field around the
    // player, stopped and faded out when switched off.
    void SetAura(bool on)
    {
        if (on)
        {
            // Guards against a missing prefab and against spawning a second aura over a live one.
            if (auraPrefab == null || _auraInst != null) return;
            _auraInst = Instantiate(auraPrefab, transform);     // local: follows the body
            _auraInst.transform.localPosition = auraOffset;
            _auraInst.transform.localRotation = Quaternion.identity;
            _auraInst.transform.localScale = Vector3.one * auraScale;
            foreach (var a in _auraInst.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
            var rootPs = _auraInst.GetComponent<ParticleSystem>();
            if (rootPs != null) { var m = rootPs.main; m.loop = true; }
            // Only the Zap families stay (bar Floor/Black/LUT); each loops around
            // the body with the tint, rate and box shape set here.
            foreach (var ps in _auraInst.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ps.name.StartsWith("Zap") || ps.name.Contains("Floor") || ps.name.Contains("Black") || ps.name.Contains("LUT"))
                    { ps.gameObject.SetActive(false); continue; }
                ps.gameObject.SetActive(true);
                var m = ps.main;
                m.loop = true;
                m.simulationSpace = ParticleSystemSimulationSpace.Local;    // bolts follow the body
                // playOnAwake off: the explicit Play() below is the only start,
                // so no child plays twice.
                m.playOnAwake = false;
                if (auraTint.a > 0f) m.startColor = auraTint;
                var em = ps.emission;
                // The main "Zap" system runs at the full rate; other Zap variants at 60%, so 27
                // per second with defaults.
                em.rateOverTime = zapsPerSecond * (ps.name == "Zap" ? 1f : 0.6f);
                // Clearing bursts leaves the steady rate as the only emission, so bolts do not
                // come in clumps.
                em.SetBursts(new ParticleSystem.Burst[0]);
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(0.9f, 1.9f, 0.9f);
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
                // Start from an explicit empty cloud, then play this instance.
                ps.Clear();
                ps.Play();
            }
        }
        else if (_auraInst != null)
        {
            foreach (var p in _auraInst.GetComponentsInChildren<ParticleSystem>(true))
                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(_auraInst, 0.7f);
            // Nulled at once, so a new aura can be created before the old one is destroyed.
            _auraInst = null;
        }
    }

    void EnsureOverlay()
    {
        // Built lazily and once; needs both the material and a main camera, otherwise it retries
        // next frame.
        if (_overlay != null || speedOverlayMat == null) return;
        var cam = Camera.main;
        if (cam == null) return;
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "~ScreenRush";
        // The collider is removed so the screen quad never takes part in physics or raycasts.
        Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(cam.transform, false);
        quad.transform.localRotation = Quaternion.identity;
        FitOverlay(quad.transform, cam);
        _overlay = quad.GetComponent<Renderer>();
        // A private copy so driving _Intensity never changes the shared asset or other users of
        // it.
        _overlayInst = new Material(speedOverlayMat);       // own instance, we drive _Intensity
        _overlay.sharedMaterial = _overlayInst;
        _overlay.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _overlay.receiveShadows = false;
        _overlay.enabled = false;
    }

    // Quad that exactly covers the camera's near plane frustum, a little overscanned.
    static void FitOverlay(Transform quad, Camera cam)
    {
        if (cam == null) return;
        float z = cam.nearClipPlane + 0.05f;
        // Height of the view frustum at distance z, enlarged 20% so the edges never show; width
        // follows from the aspect ratio.
        float h = 2f * z * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.2f;
        quad.localPosition = new Vector3(0, 0, z);
        quad.localScale = new Vector3(h * cam.aspect, h, 1f);
    }

    void ReleaseTrail()
    {
        // Let the ribbon fade out behind the jet instead of cutting it off.
        float linger = 0.4f;
        // _trailInst must be non-null when this is called.
        foreach (var t in _trailInst.GetComponentsInChildren<TrailRenderer>(true))
        {
            t.emitting = false;
            // Waits at least as long as the longest trail lifetime so no ribbon is cut off
            // mid-fade.
            linger = Mathf.Max(linger, t.time);
        }
        // Unparenting keeps the ribbon in the world while the character moves away.
        _trailInst.transform.SetParent(null, true);
        Destroy(_trailInst, linger + 0.1f);
        _trailInst = null;
    }

    // =========================== shared bits =============================

    /// <summary>One step's worth of ground dust, thicker going faster. The puff
    /// sits at one foot bone, alternating feet frame by frame; if the bones are
    /// not resolved it falls back to Feet().</summary>
    void RunDust(float amount)
    {
        // Frame parity picks the foot, so which foot puffs depends on frame count, not gait.
        Vector3 at = (_lFoot != null && _rFoot != null)
            ? ((Time.frameCount & 1) == 0 ? _lFoot.position : _rFoot.position)   // alternate feet
            : Feet();
        // With full amount and default density, 5 * 1 * 0.6 rounds to 3 particles.
        Puff(at, Mathf.Max(1, Mathf.RoundToInt(5 * amount * footDustDensity)),   // never zero: foot dust = at least one puff per step
             Mathf.Lerp(0.22f, 0.55f, amount) * footDustSize, Mathf.Lerp(0.8f, 1.6f, amount) * footDustSize,
             Mathf.Lerp(0.3f, 0.95f, amount) * footDustOpacity, SurfaceDust.ColorFor(_lastGround, at));
    }

    void Spawn(GameObject prefab, Vector3 at, Quaternion rot, float sizeMul, float life)
    {
        if (prefab == null) return;
        var g = Instantiate(prefab, at, rot);
        g.transform.localScale = Vector3.one * (sizeMul * prefabScale);
        Destroy(g, life);
    }

    // ----------------------- materialise on respawn -----------------------
    void Materialise()
    {
        Vector3 c = transform.position + Vector3.up * 0.95f;
        if (_converge != null)
        {
            // Converge particles use negative start speed, so they fly inward toward this point.
            _converge.transform.position = c;    // stands in for reversed gravity
            _converge.Emit(36);
        }
        StartCoroutine(MaterialiseTail(c));
    }

    IEnumerator MaterialiseTail(Vector3 c)
    {
        // The ring, streaks and stars follow the inward pull after a short delay, so they read as
        // arrival.
        yield return new WaitForSeconds(0.32f);
        RingFlash(Feet(), 3.2f, 1f);
        Streaks(Feet(), 16, 7f);
        Stars(c, 12, 3.5f);
    }

    // One billboarded smoke poof that grows and fades.
    void Puff(Vector3 at, int count, float size, float speed, float alpha, Color? tint = null)
    {
        if (_smoke == null) return;
        _smoke.transform.position = at;
        var main = _smoke.main;
        // Each shared system is reconfigured before every Emit; the next caller overwrites these
        // settings, so every caller sets what it needs.
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f * dustScale, size * 1.4f * dustScale);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        Color c = tint ?? new Color(0.85f, 0.78f, 0.68f);
        // Brighter top end (1.25x, capped at 1) so the highlight stays visible on
        // dark surfaces.
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(c.r, c.g, c.b, 0.85f * alpha),
            new Color(Mathf.Min(1f, c.r * 1.25f), Mathf.Min(1f, c.g * 1.25f), Mathf.Min(1f, c.b * 1.25f), 0.7f * alpha));
        _smoke.Emit(count);
    }

    void RingFlash(Vector3 at, float size, float alpha)
    {
        if (_ring == null) return;
        _ring.transform.position = at;
        var main = _ring.main;
        // Grow ends the ring at 3.2 times start size, so 0.35 * 3.2 is about 1.1 times the
        // requested size.
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.35f);   // quad diameter ends up ~ `size`
        main.startColor = new Color(1f, 0.92f, 0.65f, alpha);
        _ring.Emit(1);
    }

    void Stars(Vector3 at, int count, float speed)
    {
        if (_stars == null) return;
        _stars.transform.position = at;
        var main = _stars.main;
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        _stars.Emit(count);
    }

    void Streaks(Vector3 at, int count, float speed)
    {
        if (_streaks == null) return;
        _streaks.transform.position = at;
        var main = _streaks.main;
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
        _streaks.Emit(count);
    }

    // ----------------------------- built-ins ----------------------------
    // Built once as always-running systems with zero emission: every effect is
    // an Emit() burst on an event, and a burst into a stopped emitter never
    // shows. Playing emitters guarantee the next Emit() lands in a live simulation.
    void Build()
    {
        _smoke = Sys("~VFX_Smoke", smokeMat, 80, 0.7f, 1.3f,
                     new Color(0.85f, 0.78f, 0.68f, 0.85f), 0.1f, 2f, -0.08f);
        var shSmoke = _smoke.shape;          // hemisphere on the ground -> flat ballooning cloud
        shSmoke.shapeType = ParticleSystemShapeType.Hemisphere;
        shSmoke.radius = 0.35f;
        Grow(_smoke, 0.45f, 1.7f);
        Damp(_smoke, 0.55f);
        // Rotation range is symmetric, so puffs spin either way at up to 40 degrees per second.
        Spin(_smoke, 40f);

        _ring = Sys("~VFX_Ring", ringMat, 8, 0.32f, 0.32f,
                    new Color(1f, 0.92f, 0.65f, 1f), 0f, 0f, 0f);
        _ring.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        Grow(_ring, 0.3f, 3.2f);

        _stars = Sys("~VFX_Stars", starMat, 40, 0.45f, 0.8f,
                     new Color(1f, 0.95f, 0.75f, 1f), 2f, 5f, 0.35f);
        var shS = _stars.shape;
        shS.shapeType = ParticleSystemShapeType.Sphere;
        shS.radius = 0.2f;
        var mainS = _stars.main;
        mainS.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
        Grow(_stars, 1f, 0.15f);
        Spin(_stars, 260f);
        Damp(_stars, 0.5f);

        _streaks = Sys("~VFX_Streaks", streakMat, 30, 0.25f, 0.4f,
                       new Color(1f, 0.96f, 0.82f, 0.9f), 5f, 8f, -0.4f);
        var shK = _streaks.shape;            // cone pointing down: ribbons skid outward on the ground
        shK.shapeType = ParticleSystemShapeType.Cone;
        shK.angle = 12f;
        shK.radius = 0.2f;
        // Rotated so the cone's axis, and so the streak emission, points down into the ground.
        _streaks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var rdS = _streaks.GetComponent<ParticleSystemRenderer>();
        rdS.renderMode = ParticleSystemRenderMode.Stretch;
        rdS.velocityScale = 0.1f;
        rdS.lengthScale = 2.5f;
        var mainK = _streaks.main;
        mainK.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.24f);
        Grow(_streaks, 1f, 0.1f);

        BuildPowerUpLoops();

        _converge = Sys("~VFX_Converge", starMat, 60, 0.36f, 0.36f,
                        new Color(0.7f, 0.9f, 1f, 1f), -5.2f, -4.4f, 0f);   // sucked inward
        var shV = _converge.shape;           // thin sphere shell -> particles spawn far out
        shV.shapeType = ParticleSystemShapeType.Sphere;
        shV.radius = 1.7f;
        shV.radiusThickness = 0.15f;
        var mainV = _converge.main;
        mainV.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.3f);
        Grow(_converge, 0.5f, 1.4f);
        Spin(_converge, 200f);
        var rdV = _converge.GetComponent<ParticleSystemRenderer>();
        rdV.renderMode = ParticleSystemRenderMode.Stretch;
        rdV.velocityScale = 0.06f;
        rdV.lengthScale = 1.8f;

        // Started with zero rate so later Emit() calls land in a running simulation.
        foreach (var ps in new[] { _smoke, _ring, _stars, _streaks, _converge }) ps.Play();
    }

    // ---------------------- power-up visual loops --------------------------
    // Follows the controller's power-ups each frame: loops on/off on change,
    // an activation flash when one starts, a closing cue when it ends.
    void UpdatePowerUpLoops()
    {
        if (_pc == null) return;

        bool juice = _pc.HasPowerUp(PowerUp.Juice);
        bool sticky = _pc.HasPowerUp(PowerUp.Sticky);
        if (juice != _juiceOn)
        {
            _juiceOn = juice;
            SetLoop(_juiceAura, juice);
            SetLoop(_juiceStreaks, juice);
            if (juice) ActivationFlash(new Color(0.4f, 1f, 0.45f), "powerup_juice");
            else Sfx("powerup_end");
        }

        bool dash = _pc.HasPowerUp(PowerUp.Dash);
        bool cloak = _pc.HasPowerUp(PowerUp.Cloak);
        bool doubleJump = _pc.HasPowerUp(PowerUp.DoubleJump);
        if (dash != _dashOn)
        {
            _dashOn = dash;
            if (dash) ActivationFlash(new Color(1f, 0.55f, 0.2f), "powerup_dash");
            else Sfx("boost_end");
        }
        if (cloak != _cloakOn)
        {
            _cloakOn = cloak;
            if (cloak) ActivationFlash(new Color(0.7f, 0.45f, 1f), "powerup_cloak");
            else Sfx("cloak_off");
        }
        if (doubleJump != _djOn)
        {
            _djOn = doubleJump;
            if (doubleJump) ActivationFlash(new Color(0.35f, 0.9f, 1f), "powerup_doublejump");
            else Sfx("powerup_end");
        }

        bool smoke = _pc.HasPowerUp(PowerUp.Smoke);
        bool freeze = _pc.HasPowerUp(PowerUp.Freeze);
        bool swap = _pc.HasPowerUp(PowerUp.Swap);
        bool frozen = _pc.IsFrozen;
        if (smoke != _smokeOn)
        {
            _smokeOn = smoke;
            // When the controller throws a smoke bomb the body cloud is skipped; the flash and
            // state tracking still run.
            if (!_pc.ThrowsSmokeBomb) SetLoop(_smokeCloud, smoke);   // a thrown bomb makes its own cloud
            if (smoke) ActivationFlash(new Color(0.55f, 0.85f, 0.35f), null);
        }
        if (freeze != _freezeOn)
        {
            _freezeOn = freeze;
            if (freeze) ActivationFlash(new Color(0.6f, 0.9f, 1f), "freeze_cast");
        }
        if (swap != _swapOn)
        {
            _swapOn = swap;
            if (swap) ActivationFlash(new Color(1f, 0.5f, 0.85f), "swap_cast");
        }
        if (frozen != _frozenOn)
        {
            _frozenOn = frozen;
            SetLoop(_frost, frozen);
        }

        if (sticky != _stickyOn)
        {
            _stickyOn = sticky;
            SetLoop(_stickyL, sticky);
            SetLoop(_stickyR, sticky);
            SetLoop(_stickyGlowL, sticky);
            SetLoop(_stickyGlowR, sticky);
            if (sticky) ActivationFlash(new Color(0.35f, 0.65f, 1f), "powerup_sticky");
            else Sfx("powerup_end");
        }
        // Sticky drips run heavier while climbing a wall.
        if (_stickyOn && _stickyL != null)
        {
            bool climbing = _pc.CurrentState == PlayerController.CharacterState.WallClimbing;
            var emL = _stickyL.emission;
            var emR = _stickyR.emission;
            // Drip rate is set every frame while sticky is active: 14 per second while wall
            // climbing, 5 otherwise.
            float rate = climbing ? 14f : 5f;
            emL.rateOverTime = rate;
            emR.rateOverTime = rate;
        }
    }

    // Small tinted ring, star and streak burst when a power-up starts.
    void ActivationFlash(Color tint, string gearSfx)
    {
        Vector3 chest = transform.position + Vector3.up * 1f;
        if (gearSfx != null) Sfx(gearSfx);
        // The equip sound plays only for the local player; the per-type cue above plays for
        // everyone.
        if (IsLocal) Sfx("powerup_equip");

        if (_ring != null)
        {
            _ring.transform.position = Feet();
            var main = _ring.main;
            // Fixed size about 0.6, so with Grow the ring ends around 1.9 across.
            main.startSize = new ParticleSystem.MinMaxCurve(0.595f);
            main.startColor = new Color(tint.r, tint.g, tint.b, 0.4f);
            _ring.Emit(1);
        }
        if (_stars != null)
        {
            _stars.transform.position = chest;
            var main = _stars.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(tint, Color.Lerp(tint, Color.white, 0.5f));
            _stars.Emit(6);
            // The stars system is shared with the built-in bursts, so its colour is restored
            // straight after emitting.
            main.startColor = new Color(1f, 0.95f, 0.75f, 1f);     // back to the built-in colour
        }
        if (_streaks != null)
        {
            _streaks.transform.position = Feet();
            var main = _streaks.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startColor = new Color(tint.r, tint.g, tint.b, 0.55f);
            _streaks.Emit(4);
            main.startColor = new Color(1f, 0.96f, 0.82f, 0.9f);   // back to the built-in colour
        }
    }

    Vector3 HandMid()
    {
        if (_lHand == null || _rHand == null) return transform.position + Vector3.up;
        return (_lHand.position + _rHand.position) * 0.5f;
    }

    static void SetLoop(ParticleSystem ps, bool on)
    {
        if (ps == null) return;
        var em = ps.emission;
        // Emission is toggled together with play state; StopEmitting lets particles in flight fade
        // instead of vanishing.
        em.enabled = on;
        if (on)
        {
            if (!ps.isPlaying) ps.Play();
        }
        else ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }

    // Juice: sparks + energy streaks around the chest while active.
    // Sticky: blue drips from each hand and a soft glow at the palms.
    // Smoke: a low cloud around the body. Frost: crystals while frozen.
    void BuildPowerUpLoops()
    {
        // Falls back to the root transform when no spine bone was found.
        Transform home = _chest != null ? _chest : transform;     // auras ride the chest

        // ---- Juice: sparks + energy streaks (warrior aura) ----
        _juiceAura = Loop("~VFX_JuiceAura", home, starMat, 60, 0.7f, 1.2f,
                          new Color(0.35f, 1f, 0.4f, 1f), new Color(0.75f, 1f, 0.6f, 1f),
                          0.8f, 1.6f, -0.35f, 22f);
        var shAu = _juiceAura.shape;
        shAu.shapeType = ParticleSystemShapeType.Sphere;
        shAu.radius = 0.55f;
        shAu.radiusThickness = 0.35f;
        var mainAu = _juiceAura.main;
        mainAu.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.26f);
        // World space lets sparks trail behind a moving body instead of riding rigidly with it.
        mainAu.simulationSpace = ParticleSystemSimulationSpace.World;   // sparks trail behind the body
        Grow(_juiceAura, 0.6f, 0.1f);
        Spin(_juiceAura, 200f);
        var noiseAu = _juiceAura.noise;     // gentle turbulence: lively, not jittery
        noiseAu.enabled = true;
        noiseAu.strength = 0.35f;
        noiseAu.frequency = 0.8f;

        _juiceStreaks = Loop("~VFX_JuiceStreaks", home, streakMat, 30, 0.35f, 0.55f,
                             new Color(0.45f, 1f, 0.5f, 0.9f), new Color(0.8f, 1f, 0.7f, 0.9f),
                             2.5f, 4f, -0.5f, 9f);
        var shJs = _juiceStreaks.shape;     // circumference: streaks all around the body
        shJs.shapeType = ParticleSystemShapeType.Circle;
        shJs.radius = 0.45f;
        shJs.radiusThickness = 0.2f;
        _juiceStreaks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var rdJs = _juiceStreaks.GetComponent<ParticleSystemRenderer>();
        rdJs.renderMode = ParticleSystemRenderMode.Stretch;
        rdJs.velocityScale = 0.08f;
        rdJs.lengthScale = 2.2f;
        var mainJs = _juiceStreaks.main;
        mainJs.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.14f);
        mainJs.simulationSpace = ParticleSystemSimulationSpace.World;
        Grow(_juiceStreaks, 1f, 0.1f);

        // ---- Sticky: drips from the palms, glow at the palms ----
        _stickyL = Drips("~VFX_StickyL", _lHand);
        _stickyR = Drips("~VFX_StickyR", _rHand);
        _stickyGlowL = PalmGlow("~VFX_StickyGlowL", _lHand);
        _stickyGlowR = PalmGlow("~VFX_StickyGlowR", _rHand);

        // ---- Smoke: a low cloud around the body while the power lasts ----
        _smokeCloud = Loop("~VFX_SmokeBomb", transform, smokeMat, 220, 2.2f, 3.4f,
                           new Color(0.5f, 0.56f, 0.46f, 0.95f), new Color(0.72f, 0.78f, 0.64f, 0.9f),
                           0.3f, 1.1f, -0.03f, 55f);
        _smokeCloud.transform.localPosition = Vector3.up * 1f;      // chest height, not the feet void
        var shC = _smokeCloud.shape;
        shC.shapeType = ParticleSystemShapeType.Sphere;
        shC.radius = 1.1f;
        var mainC = _smokeCloud.main;
        mainC.startSize = new ParticleSystem.MinMaxCurve(1.6f, 3f);
        Grow(_smokeCloud, 0.5f, 1.6f);
        Damp(_smokeCloud, 0.4f);
        Spin(_smokeCloud, 30f);

        // ---- Frost: pale crystals around the body while frozen ----
        _frost = Loop("~VFX_Frost", home, starMat, 50, 0.6f, 1f,
                      new Color(0.6f, 0.9f, 1f, 1f), new Color(0.95f, 1f, 1f, 1f),
                      0.05f, 0.3f, 0f, 10f);
        var shF = _frost.shape;
        shF.shapeType = ParticleSystemShapeType.Sphere;
        shF.radius = 0.3f;
        // Thickness 1 spawns throughout the sphere volume rather than only on its surface.
        shF.radiusThickness = 1f;                 // inside the body, sprayed outward
        var mainF = _frost.main;
        mainF.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.26f);
        mainF.simulationSpace = ParticleSystemSimulationSpace.Local;
        Grow(_frost, 0.4f, 1f);
        Spin(_frost, 90f);

        // Emission off until the look is on - these must idle at zero cost.
        foreach (var ps in new[] { _juiceAura, _juiceStreaks, _stickyL, _stickyR, _stickyGlowL, _stickyGlowR,
                                   _smokeCloud, _frost })
        {
            // Sticky systems are null when a hand bone was missing.
            if (ps == null) continue;
            var emission = ps.emission;
            emission.enabled = false;
            // Sys creates each system with playOnAwake on, so they are stopped here until SetLoop
            // turns them on.
            ps.Stop();
        }
    }

    ParticleSystem Drips(string name, Transform hand)
    {
        // No hand bone means no drip system; callers must allow null.
        if (hand == null) return null;
        var ps = Loop(name, hand, smokeMat, 30, 0.45f, 0.8f,
                      new Color(0.3f, 0.6f, 1f, 0.95f), new Color(0.55f, 0.8f, 1f, 0.95f),
                      0.05f, 0.25f, 0.9f, 5f);
        var shD = ps.shape;
        shD.shapeType = ParticleSystemShapeType.Sphere;
        shD.radius = 0.07f;
        var mainD = ps.main;
        mainD.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
        mainD.simulationSpace = ParticleSystemSimulationSpace.World;    // drips stay where spawned
        var rdD = ps.GetComponent<ParticleSystemRenderer>();
        rdD.renderMode = ParticleSystemRenderMode.Stretch;              // falling streak
        rdD.velocityScale = 0.12f;
        rdD.lengthScale = 1.6f;
        Grow(ps, 1f, 0.4f);
        return ps;
    }

    ParticleSystem PalmGlow(string name, Transform hand)
    {
        if (hand == null) return null;
        var ps = Loop(name, hand, starMat, 6, 0.5f, 0.5f,
                      new Color(0.45f, 0.7f, 1f, 0.55f), new Color(0.45f, 0.7f, 1f, 0.55f),
                      0f, 0f, 0f, 3f);
        var mainG = ps.main;
        mainG.startSize = new ParticleSystem.MinMaxCurve(0.28f, 0.34f);
        mainG.simulationSpace = ParticleSystemSimulationSpace.Local;
        var shG = ps.shape;
        shG.shapeType = ParticleSystemShapeType.Sphere;
        shG.radius = 0.02f;
        Grow(ps, 0.6f, 1.1f);
        return ps;
    }

    /// <summary>A loop system parented to a bone, with its own colour range and rate.</summary>
    ParticleSystem Loop(string name, Transform parent, Material mat, int max, float lifeMin, float lifeMax,
                        Color a, Color b, float spdMin, float spdMax, float gravity, float rate)
    {
        var ps = Sys(name, mat, max, lifeMin, lifeMax, a, spdMin, spdMax, gravity);
        // Parented without keeping world position, then zeroed, so the system sits exactly on the
        // bone.
        ps.transform.SetParent(parent, false);
        ps.transform.localPosition = Vector3.zero;
        var main = ps.main;
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        var em = ps.emission;
        em.rateOverTime = rate;
        return ps;
    }

    ParticleSystem Sys(string name, Material mat, int max, float lifeMin, float lifeMax,
                       Color c, float spdMin, float spdMax, float gravity)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        // Emission rates are zero here; callers that want continuous output set a rate themselves.
        main.playOnAwake = true;
        main.maxParticles = max;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
        main.startSpeed = new ParticleSystem.MinMaxCurve(spdMin, spdMax);
        main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
        main.startColor = c;
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
        main.gravityModifier = gravity;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission;
        em.rateOverTime = 0;
        em.rateOverDistance = 0;
        // Fade-out on the tail of the life: without this a continuous emitter's
        // particles pop out of existence when they're killed.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.35f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var rd = go.GetComponent<ParticleSystemRenderer>();
        rd.material = mat;
        rd.renderMode = ParticleSystemRenderMode.Billboard;
        rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rd.receiveShadows = false;
        return ps;
    }

    static void Grow(ParticleSystem ps, float a, float b)
    {
        var m = ps.sizeOverLifetime;
        m.enabled = true;
        // Size scales from a at birth to b at death along an ease-in-out curve, as multipliers on
        // start size.
        m.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, a, 1f, b));
    }

    static void Damp(ParticleSystem ps, float d)
    {
        var m = ps.limitVelocityOverLifetime;
        m.enabled = true;
        m.dampen = d;
    }

    static void Spin(ParticleSystem ps, float deg)
    {
        var m = ps.rotationOverLifetime;
        m.enabled = true;
        // Degrees are converted because the z rotation curve is in radians.
        m.z = new ParticleSystem.MinMaxCurve(-deg * Mathf.Deg2Rad, deg * Mathf.Deg2Rad);
    }
}
