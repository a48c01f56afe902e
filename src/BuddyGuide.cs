using System.Collections.Generic;
using TELVOVIO.Audio;
using TMPro;
using UnityEngine;

/// <summary>
/// The player's flying buddy, Pip. It guides the player along <see cref="BuddyPath"/> routes,
/// waits at their Stops, brings them back when they stray, celebrates stops and the game's
/// beacon checkpoints (<see cref="BeaconNavigator"/>), and warns when they head the wrong way.
/// It only reads route data and the local <see cref="PlayerController"/>.
///
/// States:
///  - Hidden        there is no local player
///  - Intro         appears in front of the player and announces itself
///  - Lead          glides along the active <see cref="BuddyPath"/> just ahead of the player
///  - Wait          hovers at the next Stop, pinging periodically, until the player reaches it
///  - Celebrate     a stop or checkpoint was reached: a spin around the player, then back to leading
///  - Return        the player is further than <see cref="leashDistance"/> from the route: circle them until they are back
///  - Companion     no route nearby: hover beside the player
///
/// Everything is procedural: body bob, wing flaps, blinking eyes, mood colours, a trail,
/// particles, emote pictograms and synthesised chirps. No art assets.
/// </summary>
public class BuddyGuide : MonoBehaviour
{
    /// <summary>While true the wrong-way warning is off and its timers stay reset.</summary>
    public static bool WrongWaySuppressed { get; set; }

    public enum State { Hidden, Intro, Lead, Wait, Celebrate, Return, Companion }

    [Header("Leading")]
    [Tooltip("Lead distance at a slow walk.")]
    public float leadMin = 5f;
    [Tooltip("Lead distance at full run.")]
    public float leadMax = 7f;
    [Tooltip("Never further than this (straight line) from the player.")]
    public float maxLeadDistance = 7.5f;
    [Tooltip("When the player stops, Pip holds anywhere in this range ahead of them.")]
    public Vector2 idleHoldRange = new Vector2(2.5f, 7.5f);
    [Tooltip("Player speed (m/s) treated as a full run.")] public float runSpeed = 8f;
    [Tooltip("Below this speed (m/s) the player counts as stopped.")] public float stopSpeed = 0.7f;
    public float flySpeed = 7f;     // cruise (used when well behind the route target)
    public float maxSpeed = 24f;    // never faster while leading, so the player can always keep up
    [Tooltip("Player further than this from the route: Pip goes back to fetch them.")]
    public float leashDistance = 14f;
    [Tooltip("Further than this from where it should be (respawn, teleport): Pip poofs over instead of flying.")]
    public float teleportDistance = 35f;
    public Vector3 shoulderOffset = new Vector3(0.75f, 1.9f, 0.2f);

    [Header("Checkpoints")]
    [Tooltip("Also celebrate the game's beacon checkpoints (BeaconNavigator).")]
    public bool celebrateBeacons = true;
    public float celebrateTime = 1.6f;

    [Header("Look"), Range(0.5f, 3f)] public float size = 1.35f;
    public Color calmColor = new Color(0.45f, 0.92f, 1f);
    public Color excitedColor = new Color(1f, 0.45f, 0.9f);
    public Color jumpColor = new Color(1f, 0.66f, 0.18f);
    public Color dangerColor = new Color(1f, 0.22f, 0.22f);
    public Color lookColor = new Color(0.72f, 0.55f, 1f);

    [Header("Wrong way")]
    [Tooltip("Seconds the player must keep heading away from the route before the buddy says so.")]
    public float wrongWayDelay = 2f;
    [Tooltip("Heading counts as wrong below this alignment with the way to the route ahead (-1 straight back, 0 sideways).")]
    [Range(-1f, 0.5f)] public float wrongWayDot = -0.3f;
    [Tooltip("While the player keeps going the wrong way, say it again after this many seconds.")]
    public float wrongWayRepeat = 5f;
    public string wrongWayText = "You're moving the wrong way!";

    [Header("Sound")]
    public bool chirps = true;
    [Range(0f, 1f)] public float volume = 0.55f;

    public State CurrentState => _state;
    public BuddyPath ActivePath => _path;
    public bool PlayerMoving => _moving;
    public float PlayerProgress => _sPlayer;
    /// <summary>How far Pip is ahead (+) or behind (-) the player along the active route, in metres.</summary>
    public float LeadAlongPath => _path != null ? (_sBuddy - _sPlayer) * _dir : 0f;
    public int Celebrations => _celebrations;
    /// <summary>+1 toward the route end, -1 toward its start (two-way routes; one-way routes are always toward their end).</summary>
    public int Direction => _dir;
    public bool WrongWay => _wrongTime >= wrongWayDelay;

    // ---- components / motion ----
    public Transform body;
    public Transform[] wings, eyes;
    public Renderer core, halo;
    public TrailRenderer trail;
    public ParticleSystem sparkles, burst, ring, confetti, floorRing;
    public Light glow;
    public Renderer emote;
    [Tooltip("Font for the caption. Empty = TextMesh Pro's default font.")]
    public TMP_FontAsset captionFont;

    // ---- state ----
    State _state = State.Hidden;
    PlayerController _player;
    BuddyPath _path;
    int _dir = 1;                 // +1 toward Stop[last], -1 toward Stop[0]
    readonly List<BuddyPath> _paths = new List<BuddyPath>();
    float _dPath = float.MaxValue; // player's distance from the active path (metres), updated each frame
    float _jumpCand = -1f, _jumpTime;
    readonly HashSet<int> _celebrated = new HashSet<int>();

    BuddyPath _candidate;
    float _candidateTime, _routeTick;

    // ---- progress tracking ----
    float _sPlayer, _sRate;                      // projected route distance of the player + its speed
    float _sBuddy, _sVel, _stateTime;
    int _nextStop;
    bool _hasProgress;

    // ---- forks ----
    readonly List<BuddyPath> _branches = new List<BuddyPath>();
    readonly List<(BuddyPath, float)> _jBranches = new List<(BuddyPath, float)>();   // branches leaving the current junction + where each starts
    readonly List<Vector3> _forkDirs = new List<Vector3>();       // on a fork: heading of each branch (scratch, reused)
    float _forkCap = -1f, _forkLockUntil, _forkHuhAt;
    bool _forkHere;
    int _resolvedJunction;                    // hash of the junction already resolved — can't re-fire until the player has walked away from it

    // ---- player motion (measured) ----
    Vector3 _pPrev, _pVel;
    bool _moving;
    float _moveTimer, _idleTime;
    readonly System.Collections.Generic.Queue<(float, Vector3)> _hist = new System.Collections.Generic.Queue<(float, Vector3)>();

    // ---- checkpoints ----
    BeaconNavigator _beacons;
    int _celebrations, _lastBeacon = -1, _bestBeacon = -1;
    float _lapAngle, _lapDur, _tadaAt = -1f;
    Vector3 _vel, _lastPos;               // the buddy's own velocity (not the player's)
    float _speed, _flipT = -1f;
    Vector3 _faceDir = Vector3.forward;   // direction of travel, for facing

    // ---- animation ----
    Quaternion[] _wingRest;
    Vector3[] _eyeRest;
    float _blinkAt, _ringAt, _chirpAt, _blinkT = -1f, _emoteT = -1f, _emoteDur;
    Texture2D _texBang, _texHuh, _texHeart, _texWrong;
    Color _mood, _moodSmooth;
    float _wrongTime, _rightTime, _wrongSaidAt = -999f;
    TextMeshPro _caption;
    MaterialPropertyBlock _mpb;
    AudioSource _audio;
    AudioClip _clipHey, _clipHappy, _clipHuh, _clipTada;
    AudioChannelSource _audioTag;
    float _seed;

    void Awake()
    {
        _mpb = new MaterialPropertyBlock();
        _seed = Random.value * 100f;
        if (wings != null)
        {
            _wingRest = new Quaternion[wings.Length];
            // Rest poses are captured once; the wing flaps and eye blinks are applied relative to
            // them.
            for (int i = 0; i < wings.Length; i++) _wingRest[i] = wings[i] ? wings[i].localRotation : Quaternion.identity;
        }
        if (eyes != null)
        {
            _eyeRest = new Vector3[eyes.Length];
            for (int i = 0; i < eyes.Length; i++) _eyeRest[i] = eyes[i] ? eyes[i].localScale : Vector3.one;
        }
        _texBang = MakeEmote(0); _texHuh = MakeEmote(1); _texHeart = MakeEmote(2); _texWrong = MakeEmote(3);
        if (emote) BuildCaption();
        if (emote) emote.gameObject.SetActive(false);
        _mood = _moodSmooth = calmColor;
        _blinkAt = Time.time + 2f;
        if (chirps)
        {
            // The audio source and clips exist only if chirps is on at Awake; turning it on later
            // plays nothing.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 0.55f;
            _audio.minDistance = 3f;
            _audio.maxDistance = 35f;
            _audio.rolloffMode = AudioRolloffMode.Linear;
            _audio.dopplerLevel = 0f;
            _audioTag = gameObject.AddComponent<AudioChannelSource>();
            _audioTag.channel = AudioChannel.Sfx;
            _audioTag.baseVolume = volume;
            _clipHey = MakeChirp(new[] { 880f, 1320f, 0f, 1046f, 1568f }, 0.07f);
            _clipHappy = MakeChirp(new[] { 1046f, 1318f, 1568f, 2093f }, 0.07f);
            _clipHuh = MakeChirp(new[] { 784f, 659f, 0f, 740f, 988f }, 0.09f);
            _clipTada = MakeChirp(new[] { 1568f, 0f, 2093f, 2093f, 2637f }, 0.08f);
        }
        SetVisible(false);
    }

    // ------------------------------------------------------------------ tick

    void Update()
    {
        float dt = Time.deltaTime;
        // A paused game (zero delta) freezes Pip entirely; dt is also used as a divisor below.
        if (dt <= 0f) return;
        _stateTime += dt;

        // ---- find the player ----
        if (_player == null)
        {
            _player = PlayerController.Local;
            if (_player == null)
            {
                // Nothing to guide right now; the buddy is found again (and re-announced)
                // once a local player exists.
                if (_state != State.Hidden) { _state = State.Hidden; SetVisible(false); }
                return;
            }
            BeginIntro();
        }

        Vector3 ppos = _player.transform.position;
        Vector3 head = ppos + Vector3.up * 1.6f;
        TrackPlayerMotion(ppos, dt);
        if (_path != null) TrackProgress(ppos, dt);
        // Route choice runs every 0.1 s, not every frame; ChooseRoute's candidate timer counts in
        // these 0.1 s ticks.
        if ((_routeTick -= dt) <= 0f) { _routeTick = 0.1f; ChooseRoute(ppos); }
        WatchBeacons();
        UpdateWrongWay(ppos, dt);
        // The ta-da chirp follows the happy chirp with a delay set by Celebrate.
        if (_tadaAt > 0f && Time.time >= _tadaAt) { _tadaAt = -1f; Chirp(_clipTada, 1f); }

        float d = _path != null ? _dPath : float.MaxValue;
        Vector3 p = transform.position;
        bool lookAtPlayer = false;
        float noise = 0.12f, noiseSpeed = _moving ? 0.18f : 0.32f;

        switch (_state)
        {
            case State.Intro:
                p = head + _player.transform.rotation * new Vector3(0f, 0.4f, 1.6f);
                lookAtPlayer = true;
                if (_stateTime > 1.2f) Enter(_path != null ? State.Lead : State.Companion);
                break;

            // No route nearby: hover beside the player, a little ahead of where they are heading.
            case State.Companion:
            {
                float cp = Time.time * 0.6f + _seed;
                Vector3 tv = _pVel.sqrMagnitude > 0.5f
                    ? new Vector3(_pVel.x, 0f, _pVel.z).normalized
                    : _player.transform.forward;
                p = ppos + Vector3.up * 1.9f
                  + tv * (_moving ? 2.2f : 1.2f)
                  + Vector3.Cross(Vector3.up, tv) * (0.7f + Mathf.Sin(cp) * 0.25f)
                  + Vector3.up * Mathf.Sin(cp * 1.7f) * 0.15f;
                noise = 0.25f;
                lookAtPlayer = !_moving;
                // a route came within reach → start leading it
                if (_path != null && d < leashDistance * 0.7f)
                {
                    _sBuddy = NearSPlayer(transform.position);
                    Enter(State.Lead);
                }
                break;
            }

            case State.Return:
            {
                // circling the player's head
                float t = Time.time * 2.2f;
                p = head + new Vector3(Mathf.Cos(t), 0.35f + Mathf.Sin(t * 2f) * 0.15f, Mathf.Sin(t)) * 1.3f;
                noise = 0.22f; lookAtPlayer = true;
                // an occasional "huh?"
                if (_stateTime > 0.6f && _emoteT < 0f && Random.value < dt * 0.5f) ShowEmote(_texHuh, 1.6f);
                // no route here any more → just walk with them again
                if (_path == null) Enter(State.Companion);
                // back close to the route (with hysteresis) → lead on
                else if (d < leashDistance * 0.5f)
                {
                    _sBuddy = NearSPlayer(transform.position);
                    Enter(State.Lead);
                    Chirp(_clipHey, 1.1f);
                }
                break;
            }

            case State.Lead:
            case State.Wait:
            {
                if (_path == null) { Enter(State.Companion); break; }
                if (d > leashDistance) { Enter(State.Return); Chirp(_clipHuh, 1f); break; }

                UpdateFork(ppos);
                var stops = _path.Stops;
                bool nextStopExists = _dir > 0 && _nextStop < stops.Count;
                // Stops only apply when leading toward the end; heading back, the only limit is
                // the start of the route at 0.
                float wallAhead = nextStopExists ? stops[_nextStop].distance
                                 : (_dir > 0 ? _path.Length : 0f);

                // Along-route speed of the player in the lead direction.
                float projRate = Mathf.Max(0f, _sRate * _dir);

                float sWanted;
                if (_moving)
                {
                    // Example: the player walks at 4 m/s with runSpeed 8, giving 0.5 and a lead of
                    // 6 m; 4 m/s along the route adds 1.2 m, so Pip aims 7.2 m ahead.
                    float leadQuery = Mathf.Clamp01(Mathf.Max(new Vector2(_pVel.x, _pVel.z).magnitude, projRate) / runSpeed);
                    sWanted = _sPlayer + _dir * (Mathf.Lerp(leadMin, leadMax, leadQuery) + projRate * 0.3f);
                }
                else
                {
                    // Player stopped: hold somewhere in the idle range ahead of them, on the route.
                    float a = _sPlayer + _dir * idleHoldRange.x;
                    float b = _sPlayer + _dir * idleHoldRange.y;
                    // Inside the hold range Pip stays where it is; it moves only when the player's
                    // progress pushes the range past it.
                    sWanted = Mathf.Clamp(_sBuddy, Mathf.Min(a, b), Mathf.Max(a, b));
                }
                // Pip never passes the next unvisited Stop, nor the route's end (or its start when
                // heading back).
                sWanted = _dir > 0 ? Mathf.Min(sWanted, wallAhead) : Mathf.Max(sWanted, wallAhead);
                if (_forkCap >= 0f)
                    sWanted = Mathf.Min(sWanted, _forkCap);   // don't go past an undecided fork
                // Never lead further than maxLeadDistance, measured straight-line from the player.
                Vector3 playerHeadPos = ppos + Vector3.up * 1.2f;
                int leadGuard = 0;
                // Backs off in 0.5 m steps, at most 30 times (15 m), until the target is within
                // maxLeadDistance in a straight line. This matters where a route loops or doubles
                // back, so route distance ahead can be far more than the gap through the air. It
                // never backs off closer than 0.6 m ahead of the player.
                while (leadGuard++ < 30
                    && (sWanted - _sPlayer) * _dir > 0.6f
                    && (_path.Evaluate(sWanted) - playerHeadPos).sqrMagnitude > maxLeadDistance * maxLeadDistance)
                    sWanted -= _dir * 0.5f;
                // speed scales with the player's pace and the distance still to cover,
                // so a fast player can't outrun the buddy
                float fast = Mathf.Max(_pVel.magnitude, projRate);
                float gap = Mathf.Abs(sWanted - _sBuddy);
                // Example: player at 5 m/s with 2 m to cover gives max(7, 11, 6) = 11 m/s, under
                // the 24 m/s limit. A large gap lets Pip speed up to catch up.
                float cap = Mathf.Min(maxSpeed, Mathf.Max(flySpeed, fast * 1.6f + 3f, gap * 3f));
                // Never ride behind a moving player: keep at least half a metre in front along the route.
                if ((_sBuddy - _sPlayer) * _dir < 0.5f && _moving)
                    _sBuddy = _sPlayer + _dir * 0.5f;
                float smooth = _moving ? 0.16f : 0.45f;
                _sBuddy = Mathf.SmoothDamp(_sBuddy, sWanted, ref _sVel, smooth, cap, dt);
                p = _path.Evaluate(_sBuddy);
                _faceDir = _path.Tangent(_sBuddy) * _dir;

                // Arrived means the target is pinned on the Stop itself (within 0.01 m), not
                // merely held back by the lead distance, and Pip is within 0.6 m of it.
                bool arrived = nextStopExists && Mathf.Abs(_sBuddy - wallAhead) < 0.6f
                               && Mathf.Abs(sWanted - wallAhead) < 0.01f;
                if (arrived && _state == State.Lead) Enter(State.Wait);
                if (!arrived && _state == State.Wait) Enter(State.Lead);

                if (_state == State.Wait)
                {
                    float t = Time.time * 2.5f + _seed;
                    p += new Vector3(Mathf.Cos(t), Mathf.Sin(t * 2f) * 0.25f, Mathf.Sin(t)) * 0.7f;
                    lookAtPlayer = true;
                    var waitStop = stops[_nextStop];
                    Vector3 stopAt = waitStop.settings != null ? waitStop.settings.transform.position
                                                               : _path.Evaluate(waitStop.distance);
                    float pd = Vector3.Distance(ppos, stopAt);
                    if (Time.time >= _ringAt)
                    {
                        // Pings come faster (every 1 s) while the player is more than 10 m from
                        // the Stop.
                        _ringAt = Time.time + (pd > 10f ? 1.0f : 1.6f);
                        if (ring) ring.Emit(1);
                    }
                    // The call-out needs the player over 9 m away, Pip settled at the Stop for 1.2
                    // s, no emote already showing, and 5 to 8 s since the last one.
                    if (pd > 9f && _stateTime > 1.2f && _emoteT < 0f && Time.time >= _chirpAt)
                    {
                        ShowEmote(_texBang, 1.4f);
                        Chirp(_clipHey, 1f);
                        _chirpAt = Time.time + Random.Range(5f, 8f);
                    }
                }
                else if (_forkHere)
                {
                    // parked on a junction, waiting for the player's pick
                    float z = Time.time * 1.8f + _seed;
                    p += new Vector3(Mathf.Cos(z) * 0.35f, Mathf.Sin(z * 2f) * 0.15f, Mathf.Sin(z) * 0.35f);
                    noise = 0.25f;
                    // face each branch in turn
                    if (_forkDirs.Count > 0)
                        _faceDir = _forkDirs[(int)(Time.time / 0.9f) % _forkDirs.Count];
                    // Only nags within 16 m of the player and at most every 4.5 s.
                    if (Vector3.Distance(ppos, transform.position) < 16f && _emoteT < 0f && Time.time >= _forkHuhAt)
                    {
                        ShowEmote(_texHuh, 1.3f);
                        Chirp(_clipHuh, 1.15f);
                        _forkHuhAt = Time.time + 4.5f;
                    }
                }
                else if (!_moving && _idleTime > 0.35f)
                {
                    // player standing still: a lazy hover, looking at them
                    float t = Time.time * 1.6f + _seed;
                    p += new Vector3(Mathf.Cos(t) * 0.25f, Mathf.Sin(t * 2.3f) * 0.12f, Mathf.Sin(t) * 0.25f);
                    noise = 0.3f; lookAtPlayer = true;
                }
                break;
            }

            case State.Celebrate:
            {
                float f = Mathf.Clamp01(_stateTime / _lapDur);
                // Two full turns (4π) over the lap while the radius narrows from 1.6 m to 1.2 m.
                float a = _lapAngle + f * Mathf.PI * 4f;
                float r = Mathf.Lerp(1.6f, 1.2f, f);
                p = ppos + new Vector3(Mathf.Cos(a) * r, Mathf.Lerp(1.1f, 2.4f, Mathf.Sin(f * Mathf.PI * 0.5f)), Mathf.Sin(a) * r);
                _faceDir = new Vector3(-Mathf.Sin(a), 0.15f, Mathf.Cos(a));
                noise = 0.05f; noiseSpeed = 0.05f;
                if (_stateTime >= _lapDur)
                {
                    if (_path != null)
                    {
                        // hand back to the route right where the player is
                        float sBest = NearSPlayer(transform.position);
                        // After the spin Pip rejoins the route at least 1 m ahead of the player in
                        // the lead direction.
                        _sBuddy = _dir > 0 ? Mathf.Max(sBest, _sPlayer + 1f) : Mathf.Min(sBest, _sPlayer - 1f);
                        _sVel = 0f;
                    }
                    Enter(_path != null ? State.Lead : State.Companion);
                    // A flip marks the end of the celebration.
                    _flipT = 0f;
                }
                break;
            }
        }

        // Wander noise, scaled by noiseSpeed, is added in every state.
        p += new Vector3(
            Mathf.PerlinNoise(Time.time * 0.7f, _seed) - 0.5f,
            (Mathf.Sin(Time.time * 3.1f + _seed) * 0.5f + (Mathf.PerlinNoise(_seed, Time.time * 0.6f) - 0.5f)) * 0.5f,
            Mathf.PerlinNoise(_seed + 3f, Time.time * 0.7f) - 0.5f) * noiseSpeed;

        // Snaps over instead of flying when the target is more than teleportDistance away, such as
        // after a respawn.
        if ((p - transform.position).sqrMagnitude > teleportDistance * teleportDistance)
            Poof(p);

        // noise doubles as the smoothing time, so a larger value gives a lazier, more floaty
        // follow.
        Vector3 next = Vector3.SmoothDamp(transform.position, p, ref _vel, noise, maxSpeed * 1.8f, dt);
        // Measured from the last placed position, so a Poof (which resets _lastPos) does not
        // register as a speed spike.
        _speed = (next - _lastPos).magnitude / dt;
        _lastPos = next;
        transform.position = next;

        Animate(dt, head, lookAtPlayer);
    }

    void Poof(Vector3 at)
    {
        // Bursts at the old and the new position, since the particles are emitted where the buddy
        // is.
        if (burst) burst.Emit(20);
        transform.position = _lastPos = at;
        _vel = Vector3.zero;
        if (trail) trail.Clear();
        if (burst) burst.Emit(35);
        Chirp(_clipHey, 1.2f);
    }

    /// <summary>
    /// Player velocity, measured from position over a short window (cleared on a teleport)
    /// and topped up with the controller's own velocity wherever that is larger. Moving /
    /// stopped switches with hysteresis and a short debounce.
    /// </summary>
    void TrackPlayerMotion(Vector3 ppos, float dt)
    {
        float t = Time.time;
        // A jump of more than 20 m (400 = 20²) in one frame is treated as a teleport; old samples
        // would otherwise average across it and give a huge speed.
        if (_hist.Count > 0 && (ppos - _pPrev).sqrMagnitude > 400f) _hist.Clear();   // teleport / respawn
        _pPrev = ppos;
        _hist.Enqueue((t, ppos));
        while (_hist.Count > 2 && t - _hist.Peek().Item1 > 0.3f) _hist.Dequeue();
        Vector3 windowVel = Vector3.zero;
        var (t0, p0) = _hist.Peek();
        float dtw = t - t0;
        // Spans under 0.05 s give too noisy a speed, so the window velocity stays zero until that
        // much history exists.
        if (dtw > 0.05f) windowVel = (ppos - p0) / dtw;
        Vector3 playerVel = _player.CurrentVelocity;
        // Horizontal and vertical parts are topped up separately, so a measured run and the
        // controller's jump velocity can both win in the same frame.
        if (new Vector2(playerVel.x, playerVel.z).sqrMagnitude > new Vector2(windowVel.x, windowVel.z).sqrMagnitude)
        {
            windowVel.x = playerVel.x;
            windowVel.z = playerVel.z;
        }
        if (Mathf.Abs(playerVel.y) > Mathf.Abs(windowVel.y)) windowVel.y = playerVel.y;
        // Frame-rate independent smoothing with a 0.08 s time constant; at 60 fps each frame moves
        // about 19 % of the way to the new value.
        _pVel = Vector3.Lerp(_pVel, windowVel, 1f - Mathf.Exp(-dt / 0.08f));

        float hSpeed = new Vector2(_pVel.x, _pVel.z).magnitude;
        // Hysteresis: with stopSpeed 0.7, the player starts counting as moving above 0.7 m/s and
        // stops only below 0.525 m/s. A vertical speed over 3 m/s (a jump or fall) counts as
        // moving whatever the horizontal speed.
        bool moving = _moving ? hSpeed > stopSpeed * 0.75f || Mathf.Abs(_pVel.y) > 3f
                              : hSpeed > stopSpeed || Mathf.Abs(_pVel.y) > 3f;
        if (moving != _moving)
        {
            _moveTimer += dt;
            // Debounce: starting to move takes 0.06 s, stopping takes 0.3 s, so short stutters do
            // not flip the state.
            if (_moveTimer >= (moving ? 0.06f : 0.3f))
            {
                // This runs before _moving is updated, and only after more than a second of
                // standing still, so brief pauses do not trigger the greeting.
                if (moving && _idleTime > 1f) Resume();
                _moving = moving;
                _moveTimer = 0f;
            }
        }
        else _moveTimer = 0f;
        _idleTime = _moving ? 0f : _idleTime + dt;
    }

    /// <summary>The player started moving again after standing still: lead on — a flip and a chirp
    /// so they know Pip has noticed and is ready.</summary>
    void Resume()
    {
        if (_state != State.Lead) return;    // Wait has its own greeting (the ping ring)
        _flipT = 0f;
        Chirp(_clipHey, 1.15f);
        if (burst) burst.Emit(8);
    }

    /// <summary>Projects the player onto the active path (searching a window around their last
    /// progress) and derives the along-path speed. When the player is far off the route and a
    /// much closer spot far along it stays closer for 0.6 s, they were relocated: progress jumps
    /// there and Pip poofs ahead of them.</summary>
    void TrackProgress(Vector3 ppos, float dt)
    {
        Vector3 eye = ppos + Vector3.up * 1.2f;
        // The search window grows with the player's along-route speed so a fast run can't outrun it.
        float window = 12f + Mathf.Abs(_sRate) * 0.6f;
        float sWindow = _path.Project(eye, out float dWindow, _sPlayer - window, _sPlayer + window + 6f, 2f);
        float s = sWindow, dp = dWindow;
        bool snap = false;
        // Only when the windowed match is more than 4.5 m off is the whole route searched, which
        // keeps the usual case cheap.
        if (dWindow > 4.5f)
        {
            float sAll = _path.Project(eye, out float dAll);
            // A full-route match within 20 m of the windowed one is ordinary drift, not a
            // relocation, so it is taken at once if closer and no jump is pending.
            if (Mathf.Abs(sAll - sWindow) <= 20f)
            {
                if (dAll < dWindow) { s = sAll; dp = dAll; }
                _jumpCand = -1f;
            }
            else if (dAll < dWindow - 3f)
            {
                // The candidate must stay within 10 m of where it was first seen for 0.6 s in
                // total, so a route that only brushes past the player does not pull progress
                // there.
                if (_jumpCand >= 0f && Mathf.Abs(sAll - _jumpCand) < 10f) _jumpTime += dt;
                else { _jumpCand = sAll; _jumpTime = 0f; }
                if (_jumpTime >= 0.6f) { s = sAll; dp = dAll; snap = true; _jumpCand = -1f; }
            }
            else _jumpCand = -1f;
        }
        else _jumpCand = -1f;

        if (snap)
        {
            _sPlayer = s; _sRate = 0f; _dPath = dp;
            var stops = _path.Stops;
            _nextStop = 0;
            while (_nextStop < stops.Count && stops[_nextStop].distance < _sPlayer + 0.5f) _nextStop++;
            _sBuddy = _sPlayer + _dir * 2f;
            _sVel = 0f;
            Poof(_path.Evaluate(_sBuddy));
            return;
        }

        float rate = (s - _sPlayer) / dt;
        // A jump of more than 40 m/s in the projection is a mis-projection rather than movement,
        // so it adds nothing to the smoothed rate.
        if (Mathf.Abs(rate) > 40f) rate = 0f;
        // Smoothed with a 0.2 s time constant; the rate sets the search window and the two-way
        // heading, so it should not follow single-frame noise.
        _sRate = Mathf.Lerp(_sRate, rate, 1f - Mathf.Exp(-dt / 0.2f));

        _sPlayer = s;
        _dPath = dp;
        // Two-way routes re-aim on the player's actual heading (smoothed projected speed),
        // so turning around means the buddy comes back along the corridor.
        if (_path.twoWay && _moving && Mathf.Abs(_sRate) > 1.2f)
        {
            int wanted = _sRate > 0f ? 1 : -1;
            if (wanted != _dir)
            {
                _dir = wanted;
                Chirp(_clipHey, 1.2f);
            }
        }

        // The stop cursor only moves while leading toward the end; going toward the start leaves
        // it untouched.
        if (_dir > 0) AdvanceStops(ppos);
    }

    // ------------------------------------------------------------------ forks

    /// <summary>
    /// Fork handling while leading toward a route's end. Finds the nearest junction — a branch
    /// of the active route starting within reach, or, just after turning onto a branch, the
    /// junction it came off — and collects every built branch leaving it. The buddy never
    /// picks for the player: away from the split, being clearly closer to one branch than the
    /// one being ridden commits to it; at the split, heading firmly along one branch commits
    /// to it. Until then Pip is held at the junction and faces each branch in turn.
    /// </summary>
    void UpdateFork(Vector3 ppos)
    {
        _forkCap = -1f;
        _forkHere = false;
        _forkDirs.Clear();
        _jBranches.Clear();
        if (_path == null || _dir < 0) return;      // heading back toward the route's start never meets a fork

        BuddyPath parent = null;
        float forkS = float.MaxValue;
        Vector3 junction = default;
        bool approaching = false;                   // the fork lies on the route being led (not one already turned onto)
        foreach (var q in _paths)
        {
            if (q == null || !q.isActiveAndEnabled || q.forkFrom == null || q.ParentPath != _path) continue;
            // A branch with fewer than two children has no endpoint yet and is ignored.
            if (q.transform.childCount < 2) continue;   // unbuilt: a fork needs an endpoint
            float f = q.ForkDistanceOnParent;
            if (f < _sPlayer - 25f || f > _sPlayer + 30f) continue;   // too far behind or ahead
            // The nearest fork wins; the 0.5 m margin keeps the first one found when two are about
            // equally near.
            if (Mathf.Abs(f - _sPlayer) < Mathf.Abs(forkS - _sPlayer) - 0.5f)
            {
                forkS = f;
                junction = q.forkFrom.position;
            }
        }
        // A fork counts as approaching until the player is 3 m past it; after that, leading up to
        // it again would drag Pip backwards.
        if (forkS < float.MaxValue) { parent = _path; approaching = forkS >= _sPlayer - 3f; }
        else if (_path.forkFrom != null && _path.ParentPath != null && _sPlayer < 20f)
        {
            // just turned onto a branch: the junction it came off still counts
            parent = _path.ParentPath; forkS = _path.ForkDistanceOnParent; junction = _path.forkFrom.position;
        }
        if (parent == null) return;

        // Every built branch off this exact junction, with the parent's continuation first.
        _jBranches.Add((parent, forkS));
        foreach (var q in _paths)
        {
            if (q != null && q.isActiveAndEnabled && q.forkFrom != null && q.ParentPath == parent
                && q.transform.childCount >= 2 && Mathf.Abs(q.ForkDistanceOnParent - forkS) <= 0.5f)
                _jBranches.Add((q, 0f));
        }
        if (_jBranches.Count < 2) return;
        int riding = 0;
        for (int i = 0; i < _jBranches.Count; i++)
            if (_jBranches[i].Item1 == _path && (i > 0 || approaching || _path == parent))
            {
                riding = i;
                break;
            }

        // The junction is identified by its position rounded to 0.1 m and hashed.
        // _resolvedJunction == 0 means "none resolved".
        int jid = Mathf.RoundToInt(junction.x * 10f) * 73856093 ^ Mathf.RoundToInt(junction.z * 10f) * 19349663 ^ Mathf.RoundToInt(junction.y * 10f) * 83492791;
        float gap = Vector3.Distance(ppos, junction);
        Vector3 rel = ppos + Vector3.up * 1.2f;

        // walked back before the fork: the junction may fire again
        if (_path == parent && _sPlayer < forkS - 3f && _resolvedJunction == jid)
            _resolvedJunction = 0;
        // More than 25 m from the split the junction is dropped and may fire again on a later
        // approach.
        if (gap > 25f) { if (_resolvedJunction == jid) _resolvedJunction = 0; return; }

        // Away from the split: the player already being on (close to) one branch past its start
        // decides it; the branch being ridden gets a small advantage.
        if (gap > 3.5f)
        {
            int headCommit = -1;
            // A branch decides only if the player is within 2.5 m of it. The ridden branch gets
            // 0.75 m off its distance, so it wins near-ties.
            float hcBest = 2.5f;
            for (int i = 0; i < _jBranches.Count; i++)
            {
                var bj = _jBranches[i];
                // The search starts 2 m past the branch start, so standing at the junction itself,
                // which touches every branch, does not decide anything.
                bj.Item1.Project(rel, out float bs, bj.Item2 + 2f, bj.Item2 + 25f, 2f);
                if (i == riding) bs -= 0.75f;
                if (bs < hcBest) { hcBest = bs; headCommit = i; }
            }
            if (headCommit >= 0)
            {
                if (headCommit != riding) CommitFork(headCommit, jid, ppos);
                else _resolvedJunction = jid;
                return;
            }
        }

        // At the split the fork is scored only while approaching and not already resolved, so
        // lingering there after a pick does not keep re-picking.
        if (!approaching || _resolvedJunction == jid) return;

        // At the split: score each branch by how well the player's heading follows it.
        Vector3 hm = new Vector3(_pVel.x, 0f, _pVel.z);
        bool moving = _moving && hm.sqrMagnitude > 0.25f;
        if (moving) hm.Normalize();
        float bestScore = -2f, secondScore = -2f;
        int bestIdx = 0;
        for (int i = 0; i < _jBranches.Count; i++)
        {
            var bj = _jBranches[i];
            // The parent is offered only if it goes on at least 2 m past the split.
            if (i == 0 && bj.Item1.Length < forkS + 2f) continue;   // the parent ends at the split: no way on
            // Each branch's heading is taken from the junction to a point 6 m along it, which is
            // steadier than the tangent right at the split.
            Vector3 toward = bj.Item1.Evaluate(bj.Item2 + 6f) - junction;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.0001f) continue;
            toward.Normalize();
            _forkDirs.Add(toward);
            // A standing player scores -2 on every branch, so nothing is committed and Pip keeps
            // presenting the branches.
            float sc = moving ? Vector3.Dot(hm, toward) : -2f;
            if (sc > bestScore) { secondScore = bestScore; bestScore = sc; bestIdx = i; }
            else if (sc > secondScore) { secondScore = sc; }
        }
        // Commit needs the player near the split (within 4.5 m or past it), moving, heading within
        // about 57° of one branch (dot over 0.55), and clearly more toward it than toward the
        // runner-up (margin 0.3).
        if ((gap < 4.5f || _sPlayer > forkS - 0.5f) && moving && bestScore > 0.55f && bestScore - secondScore > 0.3f)
        {
            CommitFork(bestIdx, jid, ppos);
            return;
        }
        // The cap holds Pip at the split; the lead logic never moves it past _forkCap.
        _forkCap = forkS;       // undecided: ride out to the split and wait there
        // The fork animation plays only once Pip is within 1.2 m of the split.
        _forkHere = Mathf.Abs(_sBuddy - forkS) < 1.2f;
    }

    void CommitFork(int branch, int jid, Vector3 ppos)
    {
        _resolvedJunction = jid;
        // Until this time ChooseRoute makes no switch, so its scoring cannot undo the fork pick
        // while the player is still near the split.
        _forkLockUntil = Time.time + 1.5f;   // one switch per crossing — no ping-pong if the player lingers at the split
        _flipT = 0f;
        if (burst) burst.Emit(14);
        var chosen = _jBranches[branch];
        if (chosen.Item1 == _path)
        {
            Chirp(_clipHey, 1.2f);     // already on it: hop over to ride with them
            return;
        }
        // Progress on the new branch is searched from 3 m before its start, so a player still just
        // short of the junction is projected correctly.
        float s = chosen.Item1.Project(ppos + Vector3.up * 1.2f, out _, chosen.Item2 - 3f, chosen.Item2 + 25f, 2f);
        SwitchRoute(chosen.Item1, s, 1);
        // Set again after SwitchRoute; the values stay in force on the new route.
        _resolvedJunction = jid;     // switched: don't fire again from the new route until they've walked away
        _forkLockUntil = Time.time + 1.5f;  // ...and let the switch breathe before the next evaluation
        Chirp(_clipHappy, 1.15f);
    }

    /// <summary>Distance along the active path nearest <paramref name="pos"/>, searched around the player's progress.</summary>
    float NearSPlayer(Vector3 pos)
    {
        return _path.Project(pos, out _, _sPlayer - 15f, _sPlayer + 20f, 2f);
    }

    /// <summary>
    /// Advances the stop cursor once the player is close to or past the next unvisited Stop,
    /// celebrating each one once. Going well back along the route moves the cursor back again.
    /// </summary>
    void AdvanceStops(Vector3 ppos)
    {
        var stops = _path.Stops;
        while (_nextStop < stops.Count)
        {
            var stop = stops[_nextStop];
            // Stops without settings use a 4 m radius.
            float radius = stop.settings != null ? stop.settings.waitRadius : 4f;
            Vector3 at = stop.settings != null ? stop.settings.transform.position
                                               : _path.Evaluate(stop.distance);
            // Measured 1 m above the feet, with a metre of slack on the radius.
            bool near = Vector3.Distance(ppos + Vector3.up, at) <= radius + 1f;
            // walked past it along the route (still on the route) also counts
            bool passed = _sPlayer > stop.distance + radius && _dPath < 4f;
            if (!near && !passed) break;
            _nextStop++;
            // Each Stop is celebrated once per route selection; _celebrated is cleared on every
            // switch.
            if (_celebrated.Add(stop.pointIndex))
            {
                bool doCelebrate = stop.settings == null || stop.settings.celebrate;
                if (doCelebrate) Celebrate(false);
            }
        }
        // The cursor steps back only once the player is 6 m before an earlier Stop, so small
        // backward steps do not re-arm it.
        while (_nextStop > 0 && _sPlayer < stops[_nextStop - 1].distance - 6f)
            _nextStop--;
    }

    void WatchBeacons()
    {
        if (!celebrateBeacons) return;
        if (_beacons == null)
        {
            _beacons = Object.FindAnyObjectByType<BeaconNavigator>();
            if (_beacons == null) return;
            // The first sighting only records the current index, so a checkpoint already active
            // when the navigator is found is not celebrated.
            _lastBeacon = _bestBeacon = _beacons.ActiveIndex;
            return;
        }
        int a = _beacons.ActiveIndex;
        // only a new best beacon counts, so going back and forth doesn't re-celebrate
        if (a > _lastBeacon && _lastBeacon >= 0 && a > _bestBeacon)
        {
            _bestBeacon = a;
            Celebrate(big: true);
        }
        _lastBeacon = a;
    }

    void Celebrate(bool big)
    {
        _celebrations++;
        // A new celebration during the lap makes it longer instead of restarting it, so Pip does
        // not jump to a new start angle.
        if (_state == State.Celebrate && _stateTime < _lapDur)
        {
            // already celebrating: extend the lap and pop more confetti
            _lapDur = Mathf.Max(_lapDur, _stateTime + celebrateTime * 0.8f);
            if (confetti)
                confetti.Emit(new ParticleSystem.EmitParams
                {
                    position = _player.transform.position + Vector3.up * 1.6f,
                    applyShapeToPosition = true
                }, 10);
            if (burst) burst.Emit(6);
            return;
        }
        Vector3 origin = _player.transform.position;
        Vector3 off = transform.position - origin;
        // The lap starts at Pip's current angle around the player, so the spin begins where it
        // already is.
        _lapAngle = Mathf.Atan2(off.z, off.x);
        _lapDur = big ? celebrateTime * 1.3f : celebrateTime;
        Enter(State.Celebrate);
        if (confetti)
            confetti.Emit(new ParticleSystem.EmitParams
            {
                position = origin + Vector3.up * 1.6f,
                applyShapeToPosition = true
            }, big ? 24 : 16);
        if (floorRing)
        {
            var ringP = new ParticleSystem.EmitParams { position = origin + Vector3.up * 0.08f };
            floorRing.Emit(ringP, 1);
            if (big) { ringP.startSize = 0.6f; floorRing.Emit(ringP, 1); }
        }
        if (burst) burst.Emit(big ? 12 : 8);
        ShowEmote(_texHeart, 1.4f);
        Chirp(_clipHappy, 1f);
        _tadaAt = Time.time + 0.45f;
    }

    // ------------------------------------------------------------------ route choice

    /// <summary>How well a route fits the player right now, as a cost (smaller = better);
    /// float.MaxValue means "too far away to count".</summary>
    float ScoreRoute(BuddyPath p, Vector3 ppos, out float s, out int dir)
    {
        dir = 1;
        float d;
        if (p == _path && _hasProgress)
        {
            // Reuse the live projection for the active route.
            s = _sPlayer;
            d = _dPath;
        }
        else
        {
            s = p.Project(ppos + Vector3.up * 1.2f, out d);
        }
        // a route is only eligible when the player is near it
        if (d > p.activationDistance) return float.MaxValue;

        Vector3 flat = new Vector3(_pVel.x, 0f, _pVel.z);
        float speed = flat.magnitude;
        Vector3 tan = p.Tangent(s);
        tan.y = 0f;
        float tanm = tan.magnitude;
        if (tanm > 0.001f) tan /= tanm;
        float alignment = 0f;
        // Heading counts only above stopSpeed. A standing player keeps the current direction on
        // the active route, and other routes default to +1.
        if (speed > stopSpeed && tanm > 0.001f)
        {
            alignment = Vector3.Dot(flat / speed, tan);
            // On a two-way route either direction fits, so the alignment becomes the absolute
            // alignment and dir follows the heading.
            if (p.twoWay) { dir = alignment >= 0f ? 1 : -1; alignment = Mathf.Abs(alignment); }
        }
        else if (p == _path) dir = _dir;

        // Half how close the player is, half how close they will be a moment from now.
        Vector3 ahead = ppos + Vector3.up * 1.2f + _pVel * 0.9f;
        // Where the player will be in 0.9 s, searched within 15 m around the current match.
        p.Project(ahead, out float dAhead, s - 15f, s + 15f, 2f);
        float score = 0.5f * d + 0.5f * dAhead;
        // Moving against a one-way route costs up to 8 (dot -1); along it, nothing.
        if (speed > stopSpeed) score += (1f - alignment) * 4f;

        // A one-way route offers nothing past its far end.
        if (!p.twoWay && s > p.Length - 1.5f) score += 6f;
        // stay-put bonus for the active route
        if (p == _path) score -= 2.5f;
        return score;
    }

    /// <summary>Picks the best-fitting route. Near a junction the fork logic owns the switch;
    /// otherwise a challenger must beat the active route by a metre for a few route ticks.</summary>
    void ChooseRoute(Vector3 ppos)
    {
        _paths.Clear();
        _paths.AddRange(Object.FindObjectsByType<BuddyPath>(FindObjectsSortMode.None));
        BuddyPath best = null;
        float bestScore = float.MaxValue, currentScore = float.MaxValue, bestS = 0f;
        int bestDir = 1;
        foreach (var q in _paths)
        {
            if (q == null || !q.isActiveAndEnabled || q.Length < 0.5f) continue;
            float sc = ScoreRoute(q, ppos, out float s, out int dir);
            if (q == _path) currentScore = sc;
            if (sc < bestScore) { bestScore = sc; best = q; bestS = s; bestDir = dir; }
        }
        // The active route is still best, so any challenger is forgotten.
        if (best == _path) { _candidate = null; _candidateTime = 0f; return; }
        if (Time.time < _forkLockUntil) return;
        if (best != null && _path != null)
        {
            bool nearJunction =
                (best.ParentPath == _path && best.forkFrom != null && Vector3.Distance(ppos, best.forkFrom.position) < 12f)
                || (_path.ParentPath == best && _path.forkFrom != null && Vector3.Distance(ppos, _path.forkFrom.position) < 12f)
                || (best.ParentPath != null && best.ParentPath == _path.ParentPath && best.forkFrom != null
                    && Vector3.Distance(ppos, best.forkFrom.position) < 12f);
            // Near a junction only UpdateFork may switch routes; this keeps it from picking for
            // the player.
            if (nearJunction) return;
        }
        if (_path != null && currentScore != float.MaxValue)
        {
            // A challenger must beat the current route by more than a metre.
            if (best == null || bestScore > currentScore - 1f) { _candidate = null; _candidateTime = 0f; return; }
            // A new challenger starts its count from zero.
            if (best != _candidate) { _candidate = best; _candidateTime = 0f; return; }
            _candidateTime += 0.1f;
            // The same challenger must win about four ticks in a row (0, 0.1, 0.2, 0.3 s of
            // count), around 0.4 s, before the switch.
            if (_candidateTime < 0.3f) return;
        }
        // Without a current route, or with the current one out of range, the switch happens at
        // once. best may be null here, which leaves Pip without a route.
        SwitchRoute(best, bestS, bestDir);
    }

    void SwitchRoute(BuddyPath p, float sPlayer, int dir)
    {
        bool hadRoute = _path != null;
        _path = p;
        _candidate = null;
        _candidateTime = 0f;
        _jumpCand = -1f;
        _celebrated.Clear();
        // With no route, progress is dropped; ScoreRoute must not reuse it.
        if (_path == null) { _hasProgress = false; return; }
        // One-way routes are always led toward their end, whatever heading the caller passes.
        _dir = _path.twoWay ? dir : 1;
        _sPlayer = sPlayer;
        _sRate = 0f;
        _hasProgress = true;
        _path.Project(_player.transform.position + Vector3.up * 1.2f, out _dPath, sPlayer - 5f, sPlayer + 5f, 2f);
        _sBuddy = NearSPlayer(transform.position);
        _sVel = 0f;
        // stops already behind the player are skipped without a celebration
        var stops = _path.Stops;
        _nextStop = 0;
        // Stops already behind the player are marked as celebrated, so going back over them on
        // this route does not celebrate.
        while (_nextStop < stops.Count && stops[_nextStop].distance < _sPlayer + 0.5f)
        {
            _celebrated.Add(stops[_nextStop].pointIndex);
            _nextStop++;
        }
        // Celebrate and Intro keep running; they hand over to Lead on their own.
        if (_state == State.Companion || _state == State.Return || _state == State.Wait) Enter(State.Lead);
        if (_state != State.Intro && _state != State.Celebrate)
        {
            Chirp(_clipHey, hadRoute ? 1.25f : 1.1f);
            if (burst) burst.Emit(10);
        }
    }

    void BeginIntro()
    {
        _pPrev = _player.transform.position;
        Vector3 head = _player.transform.position + Vector3.up * 1.6f;
        transform.position = _lastPos = head + _player.transform.rotation * new Vector3(0f, 0.4f, 1.6f);
        if (trail) trail.Clear();
        SetVisible(true);
        Enter(State.Intro);
        if (burst) burst.Emit(40);
        ShowEmote(_texHeart, 1f);
        Chirp(_clipHappy, 1.1f);
    }

    void Enter(State s)
    {
        _state = s;
        _stateTime = 0f;
        if (s == State.Wait) _ringAt = Time.time + 0.2f;
    }

    // ------------------------------------------------------------------ animation

    void Animate(float dt, Vector3 head, bool lookAtPlayer)
    {
        float t = Time.time;
        Camera cam = Camera.main;

        // ---- mood ----
        bool celeb = _state == State.Celebrate || _state == State.Intro;
        BuddyPoint.Mood mood = BuddyPoint.Mood.Calm;
        if (_path != null && (_state == State.Lead || _state == State.Wait))
        {
            var stops = _path.Stops;
            if (_state == State.Wait && _nextStop < stops.Count && stops[_nextStop].settings != null)
                mood = stops[_nextStop].settings.mood;
            else
                mood = _path.MoodAt(_sBuddy + 0.5f * _dir);
        }
        // parked on a fork: a "which way?" look
        if (_forkHere && _state == State.Lead) mood = BuddyPoint.Mood.Look;
        if (celeb) mood = BuddyPoint.Mood.Excited;
        _mood = mood switch
        {
            BuddyPoint.Mood.Danger => dangerColor,
            BuddyPoint.Mood.Look => lookColor,
            BuddyPoint.Mood.Jump => jumpColor,
            BuddyPoint.Mood.Excited => excitedColor,
            _ => calmColor
        };
        if (_state == State.Celebrate)
            _mood = Color.HSVToRGB(Mathf.Repeat(t * 0.9f, 1f), 0.55f, 1f);
        _moodSmooth = Color.Lerp(_moodSmooth, _mood, 1f - Mathf.Exp(-(celeb ? 14f : 6f) * dt));

        // Danger mood flashes between 125 % and 80 % about twice a second.
        float pulse = mood == BuddyPoint.Mood.Danger ? (Mathf.Sin(t * 14f) > 0f ? 1.25f : 0.8f) : 1f;
        float bob = 1f + Mathf.Sin(t * (celeb ? 9f : 4.2f) + _seed) * (celeb ? 0.12f : 0.07f);

        Vector3 faceDir = lookAtPlayer
            ? ((cam ? cam.transform.position : head) - transform.position)
            : (_state == State.Lead || _state == State.Celebrate)
                ? _faceDir
                : (_vel.sqrMagnitude > 0.6f ? _vel : head - transform.position);   // otherwise face the way it flies
        faceDir.y *= 0.4f;
        if (body && faceDir.sqrMagnitude > 0.0001f)
        {
            Quaternion baseRot = Quaternion.LookRotation(faceDir.normalized, Vector3.up) *
                                 Quaternion.Euler(Mathf.Clamp(-_vel.y * 3f, -25f, 25f), 0f,
                                     _state == State.Celebrate ? -35f : 0f);
            // The flip is a 0.45 s full roll. During it the rotation is applied directly instead
            // of eased, or the slerp would cancel the spin.
            if (_flipT >= 0f)
            {
                _flipT += dt;
                float k = Mathf.Clamp01(_flipT / 0.45f);
                baseRot *= Quaternion.Euler(0f, 0f, Mathf.SmoothStep(0f, 360f, k));
                if (k >= 1f) _flipT = -1f;
            }
            body.rotation = Quaternion.Slerp(body.rotation, baseRot,
                _flipT >= 0f ? 1f : 1f - Mathf.Exp(-9f * dt));
        }
        if (body) body.localScale = Vector3.one * (bob * size);

        // ---- wings ----
        float thrust = Mathf.Clamp01(_speed / 12f);
        float flapHz = Mathf.Lerp(13f, 26f, celeb ? 1f : thrust);
        float flapAmp = Mathf.Lerp(28f, 40f, thrust);
        if (wings != null)
            for (int i = 0; i < wings.Length; i++)
            {
                if (!wings[i]) continue;
                float side = i % 2 == 0 ? 1f : -1f;
                float phase = i >= 2 ? 0.6f : 0f;
                wings[i].localRotation = _wingRest[i] * Quaternion.Euler(
                    0f, 0f, side * Mathf.Sin(t * flapHz * 2f + phase) * flapAmp);
            }

        // ---- eyes ----
        if (eyes != null && eyes.Length > 0)
        {
            if (_blinkT < 0f && t >= _blinkAt) _blinkT = 0f;
            float squash = 1f;
            if (_blinkT >= 0f)
            {
                _blinkT += dt;
                // One blink is 0.14 s; the eye closes to a minimum of 8 % height and opens again.
                squash = Mathf.Max(0.08f, Mathf.Abs(Mathf.Cos(Mathf.Clamp01(_blinkT / 0.14f) * Mathf.PI)));
                if (_blinkT > 0.14f)
                {
                    _blinkT = -1f;
                    _blinkAt = t + Random.Range(1.8f, 4.5f);
                    // A quarter of blinks are followed by another 0.25 s later.
                    if (Random.value < 0.25f) _blinkAt = t + 0.25f;   // sometimes a double blink
                }
            }
            // Eyes squint while excited or flipping.
            float look = celeb || _flipT >= 0f ? 0.45f : 1f;
            for (int i = 0; i < eyes.Length; i++)
            {
                if (!eyes[i]) continue;
                eyes[i].localScale = new Vector3(_eyeRest[i].x, _eyeRest[i].y * squash * look, _eyeRest[i].z);
            }
        }

        // ---- colours ----
        if (core)
        {
            core.GetPropertyBlock(_mpb);
            _mpb.SetColor("_EmissionColor", Color.Lerp(new Color(0.45f, 0.85f, 0.95f), _moodSmooth, 0.6f) *
                                            (celeb ? 1.6f : 1.1f) * pulse);
            _mpb.SetColor("_BaseColor", Color.Lerp(new Color(0.85f, 0.98f, 1f), _moodSmooth, 0.3f));
            core.SetPropertyBlock(_mpb);
        }
        if (halo)
        {
            if (cam) halo.transform.rotation = Quaternion.LookRotation(
                halo.transform.position - cam.transform.position, cam.transform.up);
            halo.transform.localScale = Vector3.one * (size * (1.05f + Mathf.Sin(t * 3.3f) * 0.08f) *
                                        (_state == State.Wait ? 1.25f : celeb ? 1.4f : 1f) * pulse);
            halo.GetPropertyBlock(_mpb);
            Color hc = _moodSmooth; hc.a = 0.85f;
            _mpb.SetColor("_BaseColor", hc);
            halo.SetPropertyBlock(_mpb);
        }
        if (glow)
        {
            glow.color = _moodSmooth;
            glow.intensity = (1.1f + Mathf.Sin(t * 4f) * 0.15f) * pulse * (celeb ? 1.6f : 1f);
        }
        if (trail)
        {
            Gradient g = new Gradient();
            if (_state == State.Celebrate)
            {
                float h0 = Mathf.Repeat(t * 0.9f, 1f);
                g.SetKeys(new[]
                {
                    new GradientColorKey(Color.HSVToRGB(h0, 0.6f, 1f), 0f),
                    new GradientColorKey(Color.HSVToRGB(Mathf.Repeat(h0 + 0.33f, 1f), 0.6f, 1f), 0.5f),
                    new GradientColorKey(Color.HSVToRGB(Mathf.Repeat(h0 + 0.66f, 1f), 0.6f, 1f), 1f)
                }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
                trail.time = 0.9f;
            }
            else
            {
                g.SetKeys(new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(_moodSmooth, 0.35f),
                    new GradientColorKey(excitedColor, 1f)
                }, new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.5f, 0.4f), new GradientAlphaKey(0f, 1f) });
                trail.time = Mathf.MoveTowards(trail.time, 0.5f, dt);
            }
            trail.colorGradient = g;
        }
        if (sparkles)
        {
            var em = sparkles.emission;
            em.rateOverTime = (celeb ? 25f : 3f) + _speed * 3.5f;
            var main = sparkles.main;
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, _moodSmooth);
        }
        if (ring)
        {
            var main = ring.main;
            main.startColor = _moodSmooth;
        }

        // ---- emote + caption ----
        if (_caption && _caption.gameObject.activeSelf && (_emoteT < 0f || !emote.gameObject.activeSelf))
            _caption.gameObject.SetActive(false);
        if (emote && _emoteT >= 0f)
        {
            _emoteT += dt;
            float u = _emoteT / _emoteDur;
            // Pops in over the first 15 % of the duration with an overshoot to about 1.25,
            // wobbles, then shrinks away over the last 15 %.
            float pop = u < 0.15f ? Mathf.Sin(u / 0.15f * Mathf.PI * 0.75f) * 1.25f
                      : u > 0.85f ? Mathf.Lerp(1f, 0f, (u - 0.85f) / 0.15f)
                      : 1f + Mathf.Sin(_emoteT * 9f) * 0.05f;
            emote.transform.position = transform.position + Vector3.up * (0.55f + u * 0.1f) * size;
            emote.transform.localScale = Vector3.one * 0.42f * size * Mathf.Max(0f, pop);
            if (cam) emote.transform.rotation = Quaternion.LookRotation(
                emote.transform.position - cam.transform.position, cam.transform.up);
            if (_caption && _caption.gameObject.activeSelf)
            {
                _caption.transform.position = emote.transform.position + Vector3.up * 0.33f * size;
                _caption.transform.rotation = emote.transform.rotation;
                _caption.transform.localScale = Vector3.one * 0.22f * size * Mathf.Max(0f, pop);
            }
            if (u >= 1f)
            {
                _emoteT = -1f;
                emote.gameObject.SetActive(false);
                if (_caption) _caption.gameObject.SetActive(false);
            }
        }
    }

    void UpdateWrongWay(Vector3 ppos, float dt)
    {
        if (WrongWaySuppressed)
        {
            _wrongTime = 0f;
            _rightTime = 0f;
            return;
        }
        // One-way routes only: on two-way routes the buddy simply turns around with the player.
        bool trying = _path != null && !_path.twoWay
                      && (_state == State.Lead || _state == State.Wait || _state == State.Return);
        Vector3 flat = new Vector3(_pVel.x, 0f, _pVel.z);
        bool wrong = false;
        // not while a fork is undecided: any branch is a fine way to go
        if (trying && _moving && flat.magnitude > stopSpeed && _forkCap < 0f)
        {
            // The reference is a point 8 m ahead of the player's progress on the route.
            Vector3 ahead = _path.Evaluate(_sPlayer + 8f) - ppos;
            ahead.y = 0f;
            // Wrong needs a point at least 1 m away, a heading below wrongWayDot against it, and
            // progress along the route under 0.5 m/s, so walking a bend on the route is not
            // flagged.
            wrong = ahead.sqrMagnitude > 1f
                    && Vector3.Dot(flat.normalized, ahead.normalized) < wrongWayDot
                    && _sRate < 0.5f;
        }
        if (wrong)
        {
            _wrongTime += dt;
            _rightTime = 0f;
        }
        else
        {
            _rightTime += dt;
            // Going the right way for 0.35 s resets the count; a brief wobble does not.
            if (_rightTime > 0.35f) _wrongTime = 0f;
        }

        // The first warning comes after wrongWayDelay, then again every wrongWayRepeat while it
        // lasts; never during a celebration.
        if (_wrongTime >= wrongWayDelay && Time.time >= _wrongSaidAt + wrongWayRepeat
            && _state != State.Celebrate)
        {
            _wrongSaidAt = Time.time;
            ShowEmote(_texWrong, 2.2f, wrongWayText);
            Chirp(_clipHuh, 0.8f);
        }
    }

    // ------------------------------------------------------------------ helpers

    void BuildCaption()
    {
        var go = new GameObject("Caption");
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        _caption = go.AddComponent<TextMeshPro>();
        if (captionFont) _caption.font = captionFont;
        _caption.fontSize = 4f;
        _caption.alignment = TextAlignmentOptions.Center;
        _caption.textWrappingMode = TextWrappingModes.NoWrap;
        _caption.color = Color.white;
        _caption.outlineWidth = 0.22f;
        _caption.outlineColor = new Color32(150, 20, 30, 255);
        _caption.rectTransform.sizeDelta = new Vector2(30f, 5f);
        var mr = _caption.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    void ShowEmote(Texture2D tex, float dur, string caption = null)
    {
        if (!emote) return;
        emote.gameObject.SetActive(true);
        _emoteT = 0f;
        _emoteDur = dur;
        if (_caption)
        {
            // The caption shows only when text is given; an emote without text hides any earlier
            // caption.
            _caption.gameObject.SetActive(!string.IsNullOrEmpty(caption));
            if (!string.IsNullOrEmpty(caption)) _caption.text = caption;
        }
        emote.GetPropertyBlock(_mpb);
        // Both texture names are set, so the emote shows with either common base-map property
        // name.
        _mpb.SetTexture("_BaseMap", tex);
        _mpb.SetTexture("_MainTex", tex);
        emote.SetPropertyBlock(_mpb);
    }

    void Chirp(AudioClip c, float pitch)
    {
        if (_audio == null || c == null) return;
        // Volume is reapplied on every chirp, so changes to volume take effect at once.
        _audioTag.baseVolume = volume;
        _audioTag.Apply();
        _audio.pitch = pitch * Random.Range(0.95f, 1.06f);
        _audio.PlayOneShot(c);
    }

    void SetVisible(bool on)
    {
        // The emote's renderer is left alone; its GameObject's active flag controls it.
        foreach (var r in GetComponentsInChildren<Renderer>(true))
            if (r != emote) r.enabled = on;
        if (glow) glow.enabled = on;
        if (!on && emote) emote.gameObject.SetActive(false);
    }

    // ------------------------------------------------------------------ synthesised sounds

    /// <summary>A chain of short rising blips; a note of 0 is a rest.</summary>
    static AudioClip MakeChirp(float[] notes, float noteLen)
    {
        int rate = 22050;
        // Example: 0.07 s at 22050 Hz gives 1544 samples per note; a rest leaves its samples at
        // zero.
        int per = Mathf.RoundToInt(noteLen * rate);
        float[] data = new float[per * notes.Length];
        float phase = 0f;
        for (int n = 0; n < notes.Length; n++)
        {
            float a = notes[n];
            if (a <= 0f) continue;
            // Each note glides up 12 % over its length.
            float b = a * 1.12f;
            for (int i = 0; i < per; i++)
            {
                float u = i / (float)per;
                float f = Mathf.Lerp(a, b, u) * (1f + Mathf.Sin(i * 0.006f) * 0.015f);
                // The phase carries over across notes and rests, so notes join without clicks.
                phase += 2f * Mathf.PI * f / rate;
                // The attack reaches full level in 1/12 of the note, then decays exponentially.
                float env = Mathf.Min(1f, u * 12f) * Mathf.Exp(-u * 3.2f);
                data[n * per + i] = (Mathf.Sin(phase) * 0.75f + Mathf.Sin(phase * 2f) * 0.18f) * env * 0.5f;
            }
        }
        var clip = AudioClip.Create("BuddyChirp", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // ------------------------------------------------------------------ procedural emote art

    /// <summary>
    /// 96px anti-aliased pictogram for the head emote: 0 = exclamation (checkpoint waiting),
    /// 1 = question (the player strayed / which way?), 2 = heart (celebration), 3 = red X (wrong way).
    /// Drawn on a light speech-bubble medallion so it reads over any mood colour.
    /// </summary>
    static Texture2D MakeEmote(int kind)
    {
        const int S = 96;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color ink = kind == 3 ? new Color(0.92f, 0.16f, 0.2f)
                  : kind == 2 ? new Color(1f, 0.25f, 0.45f)
                  : new Color(0.15f, 0.2f, 0.32f);
        const float R = 0.86f, RIM = 0.05f, PAD = 0.04f;
        for (int j = 0; j < S; j++)
        {
            for (int i = 0; i < S; i++)
            {
                float x = ((i + 0.5f) / S) * 2f - 1f;
                float y = ((j + 0.5f) / S) * 2f - 1f;
                float bubble = R - Mathf.Sqrt(x * x + (y - 0.06f) * (y - 0.06f));
                bool tailTri = y < -0.55f && y > -0.98f && Mathf.Abs(x + 0.25f) < (y + 0.98f) * 0.55f;
                // The tail triangle is given the rim value, so it draws in the rim colour.
                float mark = Mathf.Max(bubble, tailTri ? RIM : -1f);
                float d = -1f;
                if (kind == 0)
                {
                    float bar = Mathf.Min(0.11f - Mathf.Abs(x), Mathf.Min(0.5f - y, y + 0.05f));
                    float dot = 0.12f - Mathf.Sqrt(x * x + (y + 0.3f) * (y + 0.3f));
                    d = Mathf.Max(bar, dot);
                }
                else if (kind == 1)
                {
                    float r = Mathf.Sqrt(x * x + (y - 0.22f) * (y - 0.22f));
                    float arc = 0.09f - Mathf.Abs(r - 0.24f);
                    float ang = Mathf.Atan2(y - 0.22f, x);
                    // This angle range cuts the gap in the question mark's hook.
                    if (ang < -1.4f && ang > -3f) arc = -1f;   // the hook's opening
                    float stem = Mathf.Min(0.09f - Mathf.Abs(x), Mathf.Min(0.02f - y, y + 0.12f));
                    float dot = 0.11f - Mathf.Sqrt(x * x + (y + 0.33f) * (y + 0.33f));
                    d = Mathf.Max(arc, Mathf.Max(stem, dot));
                }
                else if (kind == 2)
                {
                    // heart: (x² + y² − 0.22)³ − x²y³ ≤ 0, shifted to sit in the medallion
                    float u = x * 1.25f, v = (y - 0.05f) * 1.25f + 0.15f;
                    float a = u * u + v * v - 0.22f;
                    d = -(a * a * a - u * u * v * v * v) * 40f;
                }
                else
                {
                    // an X clipped to a square
                    float yy = y - 0.06f;
                    d = Mathf.Min(Mathf.Min(0.36f - Mathf.Abs(x), 0.36f - Mathf.Abs(yy)),
                                  0.1f - Mathf.Min(Mathf.Abs(x - yy), Mathf.Abs(x + yy)) * 0.7071f);
                }
                Color c = Color.clear;
                if (mark > 0f)                      // light rim + medallion
                {
                    c = Color.white;
                    // The edge fades in over PAD for anti-aliasing.
                    float a = Mathf.Clamp01(mark / PAD);
                    c.a = a;
                    if (mark < RIM) c = Color.Lerp(new Color(0.75f, 0.85f, 1f, a), c, mark / RIM);
                }
                if (d > 0f && mark > 0f)            // the icon itself
                {
                    // The icon blends in over 0.02 units at its edge, which anti-aliases it.
                    float m = Mathf.Clamp01(d / 0.02f);
                    c = Color.Lerp(c, new Color(ink.r, ink.g, ink.b, 1f), m);
                }
                tex.SetPixel(i, j, c);
            }
        }
        tex.Apply();
        return tex;
    }
}
