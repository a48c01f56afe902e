using System;
using System.Collections;
using System.Collections.Generic;
using TELVOVIO.Audio;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// A timed coin challenge on an island platform.
///
/// Activation is zone-driven: step inside the boundary and the timer starts, with a ring that shrinks as time
/// runs out. Collect every coin in time and the platform is cleared, the coins staying yours. Run out of time,
/// or step outside the ring, and the platform shakes, falls, the screen fades to black, the player is taken back
/// to their checkpoint, and any coins grabbed this attempt are taken back again. The platform then resets and
/// waits to be attempted again.
///
/// Dressing that rides with the platform should be parented UNDER islandRoot, so it shakes and falls with it;
/// props standing on the island break away as it drops. Anything the designer wants counted should be parented
/// under coinsRoot or islandRoot.
///
/// The objective is a FIXED set gathered at Start, not a live query: coins landing in the zone afterwards are
/// ignored.
/// </summary>
[DisallowMultipleComponent]
public class TimedChallengePlatform : MonoBehaviour
{
    public enum ChallengeState
    {
        Inactive,
        Active,
        Completed,
        Failed
    }

    public enum FailReason
    {
        None,
        TimerExpired,
        LeftZone
    }

    [Header("Platform")]
    [Tooltip("The island that shakes and falls on failure. Everything parented under it rides along.")]
    public Transform islandRoot;

    [Tooltip("Optional. Coins under this node are the objective. Leave empty to use every MapCoin " +
             "under islandRoot that sits inside the boundary.")]
    public Transform coinsRoot;

    [Tooltip("What stands on the island and breaks away with it. Listed rather than found at runtime so the " +
             "static marker sees them referenced by a mover and never static-batches them (a batched mesh " +
             "does not move). Empty: found by position at Start, as VELVODOR-F did.")]
    public Transform[] props = new Transform[0];

    [Header("Activation")]
    public bool autoActivate = true;

    [Tooltip("Radius of the platform's playable edge, measured from this object.")]
    public float boundaryRadius = 18.6f;

    [Tooltip("The player must be this far INSIDE the boundary before the challenge activates.")]
    public float activationInset = 1.5f;

    [Tooltip("...and within this many metres above or below the platform, so a runner passing under or over " +
             "it does not set it off.")]
    public float activationHeight = 6f;

    [Tooltip("The fail line sits this far OUTSIDE the boundary, so brushing the visual edge is not a death.")]
    public float boundaryMargin = 1.2f;

    [Header("Timer")]
    [Tooltip("Seconds to collect every coin.")]
    public float challengeDuration = 3.5f;

    [Tooltip("The zone shrinks over the whole timer, from full radius down to this fraction of it at zero.")]
    [Range(0.1f, 1f)]
    public float minZoneFraction = 0.35f;

    [Tooltip("Metres a second the zone's edge may close in by: below a run, so a runner can always get back inside.")]
    public float maxCloseSpeed = 3f;

    [Tooltip("Seconds before zero when the colour turns dangerous and the pulse quickens.")]
    public float dangerWindow = 3f;

    [Tooltip("Below this many seconds the HUD clock swells and reddens.")]
    public float hudDangerAt = 1.5f;

    [Header("Scene atmosphere")]
    [Tooltip("Global post-process volume faded in while the challenge runs: the whole scene darkens " +
             "and tints from the start colour to the end colour as time runs out.")]
    public Volume atmosphereVolume;

    public Color atmosphereStartTint = new Color(0.55f, 0.75f, 1f);
    public Color atmosphereEndTint = new Color(1f, 0.35f, 0.3f);

    [Tooltip("Post-exposure while active. Negative darkens.")]
    public float atmosphereExposure = -1.1f;

    public float atmosphereSaturation = -25f;
    public float atmosphereVignette = 0.45f;
    public float atmosphereFadeSeconds = 0.8f;

    [Header("Boundary wall")]
    [Tooltip("Physical ring the player cannot pass while the timer runs. Shrinks with the zone.")]
    public Transform boundaryWall;

    [Header("Failure")]
    public float shakeDuration = 0.35f;
    public float shakeStrength = 0.25f;

    [Tooltip("Pause between the shake ending and the drop starting.")]
    public float fallDelay = 0.15f;

    [Tooltip("Seconds of the fall we watch before the screen is fully black and the respawn happens.")]
    public float fallDuration = 2.8f;

    [Tooltip("Downward acceleration. 25 is arcade-heavy, the island plunges rather than floats.")]
    public float fallGravity = 25f;

    public float fallTilt = 30f;

    [Tooltip("Props on the island break away one by one across this many seconds after the drop starts.")]
    public float propDetachSpread = 0.8f;

    public float propTumbleSpeed = 120f;

    [Tooltip("Sideways drift props pick up as they tumble.")]
    public float propDrift = 2.5f;

    [Header("Screen fade")]
    [Tooltip("Seconds into the fall before the fade to black begins.")]
    public float fadeStart = 1.5f;

    public float fadeOutDuration = 0.9f;
    public float fadeInDuration = 0.7f;
    public Color fadeColor = Color.black;

    [Tooltip("After the player has respawned, put the island back so it can be attempted again. Off leaves it " +
             "Failed and fallen.")]
    public bool resetAfterFail = true;

    public float resetDelay = 2f;

    [Header("Zone visual")]
    [Tooltip("The glowing wall. Grows up out of the ground on activation.")]
    public Transform zoneVisual;

    [Tooltip("Optional second wall just inside the first, scrolling the other way, for depth.")]
    public Transform zoneVisualInner;

    [ColorUsage(true, true)]
    public Color zoneInnerColor = new Color(1.6f, 0.55f, 2.2f, 0.4f);

    [Tooltip("Optional soft outer aura, larger than the wall, with light waves rolling upward.")]
    public Transform zoneAura;

    [ColorUsage(true, true)]
    public Color zoneAuraColor = new Color(0.4f, 1.4f, 3f, 0.5f);

    public float auraWaveSpeed = 0.5f;
    public float zoneExpandTime = 0.45f;
    public float zoneScroll = 0.35f;

    [ColorUsage(true, true)]
    public Color zoneColor = new Color(0.25f, 1.6f, 2.4f, 0.55f);

    [ColorUsage(true, true)]
    public Color zoneDangerColor = new Color(2.4f, 0.4f, 0.3f, 0.6f);

    [Header("Zone particles (optional)")]
    [Tooltip("Looping ground effect at the centre while active, e.g. a runic circle. " +
             "Scaled to cover the platform.")]
    public GameObject zoneGroundEffect;

    public float zoneGroundScale = 30f;

    [Tooltip("ONE looping effect at the centre scaled to the whole platform, e.g. a leaf " +
             "swirl. Leaves orbit the island as a single ring.")]
    public GameObject ringEffect;

    public float ringEffectScale = 18f;

    [Tooltip("Optional wind streak system on the rig, played while active.")]
    public ParticleSystem windRing;

    [Tooltip("Small looping effects placed around the rim. Usually 0, one ring reads cleaner " +
             "than many.")]
    public GameObject rimEffect;

    public int rimEffectCount = 0;
    public float rimEffectScale = 3f;

    [Header("VFX / audio (optional)")]
    public GameObject activationEffect;
    public float activationEffectScale = 1f;
    public GameObject successEffect;
    public float successEffectScale = 1f;
    public GameObject failEffect;
    public float failEffectScale = 1f;

    [Tooltip("Spawned the moment the island starts dropping.")]
    public GameObject dropEffect;

    public float dropEffectScale = 1f;

    [Header("Fail drama")]
    [Tooltip("The blast when the zone snaps shut at zero.")]
    public GameObject blastEffect;

    public float blastEffectScale = 1f;

    [Tooltip("Seconds the zone takes to expand and burn out after the snap.")]
    public float blastDuration = 0.5f;

    [Tooltip("Small bursts around the platform while it shakes, so it looks like it is breaking up.")]
    public GameObject crumbleEffect;

    public float crumbleEffectScale = 2f;
    public int crumbleBursts = 8;

    [Tooltip("Shake grows from this fraction of shakeStrength up to full over shakeDuration.")]
    [Range(0f, 1f)]
    public float shakeRampStart = 0.25f;

    [Tooltip("JD_AudioLibrary entries. Leave blank to skip.")]
    public string activationSfx = "platform_appear";
    public string successSfx = "objective_complete";
    public string shakeSfx = "platform_rattle";
    public string failSfx = "platform_crumble";

    [Header("Approach hint")]
    [Tooltip("Warns a runner coming within this many metres, once, before the ring can close on them " +
             "(VELVODOR-F's GuideZone 'Guide_CoinIsland', which showed through a UGUI toast a match doesn't have).")]
    public float approachRadius = 30f;

    public string approachTitle = "COIN RUSH AHEAD!";
    public string approachNote = "STEP ON AND THE RING STARTS CLOSING";
    public float approachSeconds = 3.5f;

    [Header("HUD")]
    public string hudTitle = "COLLECT ALL!";
    public string hudCleared = "CLEARED!";
    public string hudTimeUp = "TIME'S UP!";
    public string hudLeftZone = "OUT OF THE RING!";
    public float hudResultSeconds = 2f;

    private PlayerController _runner;
    private BeaconCheckpoints _checkpoints;

    // Runtime
    private readonly List<MapCoin> _coins = new List<MapCoin>();   // null entry = already banked this round
    private readonly List<CoinSlot> _slots = new List<CoinSlot>(); // home spot of coins[i], for respawn
    private float _hudResultUntil = -1f;
    private readonly List<PropHome> _props = new List<PropHome>();
    private readonly List<GameObject> _zoneParticles = new List<GameObject>();
    private bool _suppressingFall;
    private bool _faded;
    private bool _warned;
    private Vector3 _islandHome;
    private Quaternion _islandHomeRot;
    private float _failClock = -1f;
    private float _radial = 1f;

    private Vector3 _zoneFullScale;
    private Material _zoneMat;

    private Vector3 _zoneInnerFullScale;
    private Material _zoneInnerMat;
    private Vector3 _zoneAuraFullScale;
    private Material _zoneVisualAuraMat;

    private float _zoneAmount;

    private float _atmoWeight;
    private ColorAdjustments _atmoColor;
    private Vignette _atmoVignette;

    public ChallengeState State { get; private set; } = ChallengeState.Inactive;
    public FailReason LastFailReason { get; private set; } = FailReason.None;

    public int CoinsTotal { get; private set; }
    public int CoinsCollected { get; private set; }
    public float TimeRemaining { get; private set; } = -1f;

    public static event Action<TimedChallengePlatform> Activated;
    public static event Action<TimedChallengePlatform> Completed;
    public static event Action<TimedChallengePlatform> Failed;

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

    private struct PropHome
    {
        public Transform t;
        public Vector3 wp;
        public Quaternion wr;
    }

    private struct CoinSlot
    {
        public Transform parent;
        public Vector3 localPos;
        public Quaternion localRot;
        public int value;
    }

    private void Awake()
    {
        // Headless builds (servers) have no runner, screen or audio, so the challenge does nothing
        // there.
        if (Application.isBatchMode) enabled = false;
    }

    private void Start()
    {
        _checkpoints = FindFirstObjectByType<BeaconCheckpoints>();

        if (islandRoot != null)
        {
            _islandHome = islandRoot.position;
            _islandHomeRot = islandRoot.rotation;
        }

        CollectProps();
        CollectCoins();
        CarryGrass();

        if (zoneVisual != null)
        {
            _zoneFullScale = zoneVisual.localScale;
            Renderer r = zoneVisual.GetComponent<Renderer>();
            // .material creates a per-renderer instance, so colour and offset changes affect only
            // this wall, not the shared asset.
            if (r != null) _zoneMat = r.material;
            zoneVisual.gameObject.SetActive(false);
        }

        if (zoneVisualInner != null)
        {
            _zoneInnerFullScale = zoneVisualInner.localScale;
            Renderer r = zoneVisualInner.GetComponent<Renderer>();
            if (r != null) _zoneInnerMat = r.material;
            zoneVisualInner.gameObject.SetActive(false);
        }

        if (atmosphereVolume != null && atmosphereVolume.profile != null)
        {
            // Forced global with zero weight so it affects the whole screen but is invisible until
            // the challenge runs.
            atmosphereVolume.isGlobal = true;
            atmosphereVolume.weight = 0f;
            atmosphereVolume.profile.TryGet(out _atmoColor);
            atmosphereVolume.profile.TryGet(out _atmoVignette);
        }

        if (zoneAura != null)
        {
            _zoneAuraFullScale = zoneAura.localScale;
            Renderer r = zoneAura.GetComponent<Renderer>();
            if (r != null) _zoneVisualAuraMat = r.material;
            zoneAura.gameObject.SetActive(false);
        }

        if (windRing != null) windRing.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        if (CoinsTotal == 0)
        {
            Debug.LogWarning($"[TimedChallenge] '{name}': no coins found, the challenge can never be completed.", this);
        }
    }

    private void OnDisable()
    {
        // Undo every global side effect this component may hold: fall suppression, screen fade,
        // the guide's wrong-way suppression and the HUD panel.
        if (_suppressingFall && _checkpoints != null) _checkpoints.SuppressFallRespawn = false;
        _suppressingFall = false;
        if (_faded)
        {
            ScreenFade.FadeTo(0f, 0.2f, fadeColor);
            _faded = false;
        }
        if (State == ChallengeState.Active) BuddyGuide.WrongWaySuppressed = false;
        HudScreen.HideChallenge(this);
    }

    private void DriveAtmosphere()
    {
        if (atmosphereVolume == null) return;

        // Faded in while the challenge runs or fails, out otherwise.
        float target = State == ChallengeState.Active || State == ChallengeState.Failed ? 1f : 0f;
        // Weight moves at 1 / atmosphereFadeSeconds per second; with zero seconds it snaps in one
        // frame.
        float blend = atmosphereFadeSeconds > 0f ? Time.deltaTime / atmosphereFadeSeconds : 1f;
        _atmoWeight = Mathf.MoveTowards(_atmoWeight, target, blend);
        atmosphereVolume.weight = _atmoWeight;
        // Below the threshold the volume is disabled so the post-process stack skips it entirely.
        if (_atmoWeight <= 0.001f)
        {
            // Let the post-process stack go
            if (atmosphereVolume.enabled) atmosphereVolume.enabled = false;
            return;
        }
        if (!atmosphereVolume.enabled) atmosphereVolume.enabled = true;

        // How far the clock has run: 0 at the start, 1 at zero or once failed.
        float pressure = State == ChallengeState.Failed ? 1f
            : challengeDuration > 0f ? 1f - Mathf.Clamp01(TimeRemaining / challengeDuration)
            : 0f;
        Color tint = Color.Lerp(atmosphereStartTint, atmosphereEndTint, Mathf.SmoothStep(0f, 1f, pressure));
        if (_atmoColor != null)
        {
            _atmoColor.colorFilter.Override(tint);
            _atmoColor.postExposure.Override(atmosphereExposure);
            _atmoColor.saturation.Override(atmosphereSaturation);
        }
        if (_atmoVignette != null)
        {
            // The vignette colour runs from a cool blue at the start to a dark red at zero, and
            // its intensity rises by up to 0.15 on top of atmosphereVignette.
            _atmoVignette.color.Override(Color.Lerp(new Color(0.05f, 0.15f, 0.35f), new Color(0.35f, 0.02f, 0.02f), pressure));
            _atmoVignette.intensity.Override(atmosphereVignette + 0.15f * pressure);
        }
    }

    private void CollectProps()
    {
        _props.Clear();
        if (props != null && props.Length > 0)
        {
            foreach (Transform t in props)
            {
                if (t == null) continue;
                _props.Add(new PropHome { t = t, wp = t.position, wr = t.rotation });
            }
            return;
        }

        // Fallback: everything standing on the island that breaks away with it
        List<Transform> found = FindProps(islandRoot, transform.position, boundaryRadius);
        foreach (Transform t in found) _props.Add(new PropHome { t = t, wp = t.position, wr = t.rotation });
    }

    /// <summary>
    /// Everything standing on an island that breaks away with it: renderers within the boundary, outside
    /// islandRoot, never coins and never the platform itself. Runtime uses this only to fill props[] when it
    /// was left empty.
    /// </summary>
    public static List<Transform> FindProps(Transform islandRoot, Vector3 c, float boundaryRadius)
    {
        List<Transform> result = new List<Transform>();
        HashSet<Transform> seen = new HashSet<Transform>();

        Renderer[] all = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude);
        foreach (Renderer r in all)
        {
            if (r.GetComponentInParent<MapCoin>() != null) continue;          // coins are collected instead
            if (islandRoot != null && r.transform.IsChildOf(islandRoot)) continue;
            if (r.GetComponentInParent<TimedChallengePlatform>() != null) continue;
            if (r is ParticleSystemRenderer) continue;

            Vector3 pos = r.bounds.center;
            pos.y = 0f;
            Vector3 centrePos = c;
            centrePos.y = 0f;
            // The check uses the renderer's bounds centre, flattened, with a 0.5 m inset from the
            // edge, so items straddling the rim are skipped.
            if (Vector3.Distance(pos, centrePos) > boundaryRadius - 0.5f) continue;                    // not on the island
            if (r.bounds.min.y < c.y - 3f) continue;                                                  // way below
            if (r.bounds.min.y > c.y + 5f) continue;                                                  // high above

            // Group by the topmost ancestor below a RootNode / Environment folder or a scene root, so an object
            // made of several renderers counts once.
            Transform prop = r.transform;
            // The climb stops below any parent named "RootNode" or "Environment" and below a scene
            // root, so a prop grouped under such a node counts once instead of folding into the
            // whole folder.
            while (prop.parent != null
                   && prop.parent.name != "RootNode"
                   && prop.parent.name != "Environment"
                   && prop.parent.parent != null)
            {
                prop = prop.parent;
            }
            // Any renderer of an already-seen prop is skipped, so multi-renderer objects are added
            // once.
            if (!seen.Add(prop)) continue;

            // Bridges are level traversal: they stay put.
            if (prop.name.ToLower().Contains("bridge") || prop.root.name == "Bridges") continue;
            if (prop.GetComponentInParent<PlayerController>() != null) continue;

            // A piece whose bounds run off the island is structure, not a prop on it.
            Renderer[] rs = prop.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) continue;
            Bounds b = rs[0].bounds;
            foreach (Renderer other in rs) b.Encapsulate(other.bounds);
            // Merged bounds over 16 m on either flat axis count as terrain or structure and are
            // left in place.
            if (b.size.x > 16f || b.size.z > 16f) continue;                                 // bigger than the island

            // Only what actually rests on the island counts: the first surface below it must belong to islandRoot.
            if (islandRoot != null && !StandsOn(prop, b, islandRoot)) continue;

            result.Add(prop);
        }
        return result;
    }

    private static bool StandsOn(Transform prop, Bounds b, Transform island)
    {
        // The ray starts 2 m above the prop and reaches 12 m past its height. The prop's own
        // colliders are ignored and the nearest remaining hit decides.
        Vector3 from = new Vector3(b.center.x, b.max.y + 2f, b.center.z);
        float best = float.MaxValue;
        Transform hit = null;
        foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, b.size.y + 12f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.transform.IsChildOf(prop)) continue;
            if (h.distance >= best) continue;
            best = h.distance;
            hit = h.transform;
        }
        return hit != null && hit.IsChildOf(island);
    }

    private void CollectCoins()
    {
        _coins.Clear();
        _slots.Clear();

        Transform root = coinsRoot != null ? coinsRoot : islandRoot;
        if (root == null) return;

        // Only active coins are gathered, so an inactive coin at Start is never part of the
        // objective.
        MapCoin[] coinsUnder = root.GetComponentsInChildren<MapCoin>(includeInactive: false);
        foreach (MapCoin c in coinsUnder)
        {
            // No coinsRoot: only coins physically on the island count, so a stray coin nearby is not a demand
            if (coinsRoot == null && FlatDistance(c.transform.position) > boundaryRadius - 0.75f) continue;
            _coins.Add(c);
            Transform t = c.transform;
            _slots.Add(new CoinSlot { parent = t.parent, localPos = t.localPosition, localRot = t.localRotation, value = c.Value });
        }

        CoinsTotal = _coins.Count;
        CoinsCollected = 0;
    }

    // Grass standing on the island rides with it: hand the grass field the island and the area around it.
    private void CarryGrass()
    {
        if (islandRoot == null) return;
        GrassField field = FindFirstObjectByType<GrassField>();
        if (field == null) return;
        // The area is 2.4 times the radius on each side (about 44.6 m for 18.6) and 40 m tall. The
        // raycast test below then narrows it to grass whose ground is the island.
        Bounds area = new Bounds(
            transform.position,
            new Vector3(boundaryRadius * 2.4f, 40f, boundaryRadius * 2.4f));
        // Only grass whose ground below belongs to the island is carried.
        Transform island = islandRoot;
        field.Carry(islandRoot, area, p =>
            Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2f,
                ~0, QueryTriggerInteraction.Ignore) && hit.transform.IsChildOf(island));
    }

    private void Update()
    {
        DriveAtmosphere();
        DriveZoneVisual();

        // This timer hides both result titles and the approach hint; -1 means nothing is pending.
        if (_hudResultUntil > 0f && Time.time >= _hudResultUntil)
        {
            // The result or approach hint has been shown long enough.
            _hudResultUntil = -1f;
            HudScreen.HideChallenge(this);
        }

        switch (State)
        {
            case ChallengeState.Inactive:
                if (autoActivate && PlayerInside(activationInset))
                {
                    Activate();
                }
                else if (!_warned && PlayerNear(approachRadius))
                {
                    _warned = true;
                    HudScreen.ShowChallenge(this, approachTitle, -1f, 0, 0, 0f, approachNote);
                    _hudResultUntil = Time.time + approachSeconds;
                }
                break;

            case ChallengeState.Active:
                // Polled rather than event driven: a coin's disabled collider tells that it has been taken.
                CoinsCollected = CountCollected();
                // Completion is checked before the clock is decremented, so a last coin taken on
                // the same frame the timer would run out counts as a clear, not a fail. With no
                // coins (CoinsTotal 0), 0 >= 0 completes on the first active frame.
                if (CoinsCollected >= CoinsTotal) { Complete(); return; }

                TimeRemaining -= Time.deltaTime;
                // Returning here skips the ring and HUD updates for this frame, because Fail has
                // already switched the state and the HUD.
                if (TimeRemaining <= 0f) { Fail(FailReason.TimerExpired); return; }

                // The ring shrinks with the time left, but never closes over a coin still to collect.
                float clock = challengeDuration > 0f ? Mathf.Clamp01(TimeRemaining / challengeDuration) : 0f;
                float shrink = Mathf.Lerp(minZoneFraction, 1f, clock);
                // The ring may not shrink past the outermost coin still to collect plus 1.5 m.
                // Example: boundaryRadius 18.6 and a coin 12 m out give (12 + 1.5) / 18.6 ≈ 0.73,
                // so the ring holds at 73% of full radius even when the clock asks for less.
                float needed = (OutermostRemainingCoinRadius() + 1.5f) / boundaryRadius;
                float want = Mathf.Clamp(Mathf.Max(shrink, needed), minZoneFraction, 1f);

                // Closing speed is limited so a runner can always keep up with the edge.
                _radial = Mathf.Max(want, _radial - maxCloseSpeed / boundaryRadius * Time.deltaTime);

                // The wall is a physical barrier, so it is driven to the ring's real radius.
                if (boundaryWall != null)
                {
                    if (!boundaryWall.gameObject.activeSelf) boundaryWall.gameObject.SetActive(true);
                    boundaryWall.localScale = new Vector3(_radial, 1f, _radial);
                }

                // The HUD danger value ramps from 0 at hudDangerAt seconds to 1 at zero. With
                // hudDangerAt 1.5 and 0.75 s left it is 0.5.
                float danger = hudDangerAt > 0f ? 1f - Mathf.Clamp01(TimeRemaining / hudDangerAt) : 0f;
                HudScreen.ShowChallenge(this, hudTitle, TimeRemaining, CoinsCollected, CoinsTotal, danger, null);

                // Leaving the ring is a fail, measured against the ring as it stands now.
                PlayerController runner = Runner();
                // The fail line is the current ring radius plus boundaryMargin plus a further 0.5
                // m of slack. At _radial 0.5 on 18.6 m that is 9.3 + 1.2 + 0.5 = 11 m from the
                // centre, measured flat so height does not matter.
                if (runner != null && FlatDistance(runner.transform.position)
                        > boundaryRadius * _radial + boundaryMargin + 0.5f)
                {
                    Fail(FailReason.LeftZone);
                }
                break;
        }
    }

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    public void Activate()
    {
        // Only an inactive platform starts, so repeated calls while active, cleared or mid-fail
        // are ignored.
        if (State != ChallengeState.Inactive) return;

        State = ChallengeState.Active;
        TimeRemaining = challengeDuration;
        CoinsCollected = 0;
        _hudResultUntil = -1f;

        Spawn(activationEffect, activationEffectScale);
        Sfx(activationSfx);

        SpawnZoneParticles();
        BuddyGuide.WrongWaySuppressed = true;
        HudScreen.ShowChallenge(this, hudTitle, TimeRemaining, 0, CoinsTotal, 0f, null);

        Activated?.Invoke(this);
        Debug.Log(string.Format("[TimedChallenge] ACTIVE: {0} coins in {1:0.0}s", CoinsTotal, challengeDuration), this);
    }

    private void Complete()
    {
        if (State != ChallengeState.Active) return;
        State = ChallengeState.Completed;
        TimeRemaining = -1f;
        if (boundaryWall != null) boundaryWall.gameObject.SetActive(false);
        BuddyGuide.WrongWaySuppressed = false;

        ShowResult(hudCleared);
        Spawn(successEffect, successEffectScale);
        Sfx(successSfx, atPlatform: false);
        StopZoneParticles();

        Completed?.Invoke(this);
        Debug.Log("[TimedChallenge] COMPLETED", this);
    }

    private void Fail(FailReason reason)
    {
        // Guard so the leave-zone and timer checks cannot both fail the same attempt or start
        // FailSequence twice.
        if (State != ChallengeState.Active) return;

        State = ChallengeState.Failed;
        if (boundaryWall != null) boundaryWall.gameObject.SetActive(false);

        LastFailReason = reason;
        TimeRemaining = -1f;
        BuddyGuide.WrongWaySuppressed = false;
        ShowResult(reason == FailReason.LeftZone ? hudLeftZone : hudTimeUp);

        // Take back the coins grabbed during this attempt.
        int removed = 0;
        for (int i = 0; i < _coins.Count; i++)
        {
            // Only coins whose collider is off or that were destroyed are counted, using the value
            // recorded at Start. The coins themselves stay banked until ResetPlatform rebuilds
            // them.
            if (IsCollected(_coins[i])) removed += _slots[i].value;
        }
        // Nothing is subtracted when no coin was taken, so a fail with zero pickups leaves the
        // tracker untouched.
        if (removed > 0) CoinTracker.Add(-removed);

        Spawn(failEffect, failEffectScale);
        Spawn(blastEffect, blastEffectScale);
        StopZoneParticles();
        // Starts the snap-and-blast animation in DriveZoneVisual; -1 means no fail animation is
        // running.
        _failClock = 0f;

        Failed?.Invoke(this);
        Debug.Log(string.Format("[TimedChallenge] FAILED ({0}) with {1} coins left, {2} taken back",
            reason, CoinsTotal - CoinsCollected, removed), this);

        StartCoroutine(FailSequence());
    }

    private void ShowResult(string title)
    {
        HudScreen.ShowChallenge(this, title, -1f, 0, 0, 0f, null);
        _hudResultUntil = Time.time + hudResultSeconds;
    }

    // ------------------------------------------------------------------
    // Fail sequence: shake -> the island plunges -> fade -> respawn -> reset for the next try
    // ------------------------------------------------------------------

    private IEnumerator FailSequence()
    {
        if (islandRoot != null)
        {
            float t = 0f;
            float nextBurst = 0f;
            // Bursts are spaced evenly across the shake; 999 when none are wanted keeps the gap
            // from dividing by zero.
            float burstGap = crumbleBursts > 0 ? shakeDuration / crumbleBursts : 999f;
            int burst = 0;
            Sfx(shakeSfx);

            while (t < shakeDuration)
            {
                // The shake itself grows: mild at first, violent at the end.
                float progress = shakeDuration > 0f ? t / shakeDuration : 1f;
                // The ramp is squared, so the shake stays near shakeRampStart early and climbs
                // steeply near the end. At half way with a 0.25 start it is 0.25 + 0.75 × 0.25 ≈
                // 0.44 of full strength.
                float amount = shakeStrength * Mathf.Lerp(shakeRampStart, 1f, progress * progress);

                islandRoot.position = _islandHome + UnityEngine.Random.insideUnitSphere * amount;
                islandRoot.rotation = _islandHomeRot
                    * Quaternion.Euler(
                        UnityEngine.Random.Range(-1f, 1f) * amount * 4f,
                        0f,
                        UnityEngine.Random.Range(-1f, 1f) * amount * 4f);

                if (crumbleEffect != null && t >= nextBurst && burst < crumbleBursts)
                {
                    // Spread over the platform rather than clustered at the centre
                    Vector2 rim = UnityEngine.Random.insideUnitCircle * (boundaryRadius * 0.85f);
                    Vector3 at = transform.position + new Vector3(rim.x, 0.1f, rim.y);
                    GameObject fx = Instantiate(crumbleEffect, at, Quaternion.identity);
                    SetParticleScale(fx, crumbleEffectScale);
                    Destroy(fx, 5f);
                    burst++;
                    nextBurst = t + burstGap;
                }

                t += Time.deltaTime;
                yield return null;
            }

            // The island is snapped back to its home pose so the fall starts from rest, not from a
            // random shake offset.
            islandRoot.position = _islandHome;
            islandRoot.rotation = _islandHomeRot;

            if (fallDelay > 0f) yield return new WaitForSeconds(fallDelay);

            Spawn(dropEffect, dropEffectScale);
            Sfx(failSfx);

            // Stop the checkpoint fall teleport racing our own fall
            if (_checkpoints == null) _checkpoints = FindFirstObjectByType<BeaconCheckpoints>();
            if (_checkpoints != null)
            {
                _checkpoints.SuppressFallRespawn = true;
                _suppressingFall = true;
            }

            // The plunge. Every prop breaks away too, spread over a moment so they do not leave in one frame, each in its
            // own heading.
            Vector3[] starts = new Vector3[_props.Count];
            Quaternion[] rots = new Quaternion[_props.Count];
            float[] delays = new float[_props.Count];
            Vector3[] axes = new Vector3[_props.Count];
            Vector3[] drifts = new Vector3[_props.Count];
            for (int i = 0; i < _props.Count; i++)
            {
                Transform p = _props[i].t;
                if (p == null) continue;
                starts[i] = p.position;
                rots[i] = p.rotation;
                delays[i] = UnityEngine.Random.Range(0f, propDetachSpread);
                axes[i] = UnityEngine.Random.onUnitSphere;
                Vector2 d = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.3f, 1f) * propDrift;
                drifts[i] = new Vector3(d.x, 0f, d.y);
            }

            // A horizontal tilt axis (up crossed with a random vector) so the island tips sideways
            // rather than spinning in place.
            Vector3 axis = Vector3.Cross(Vector3.up, UnityEngine.Random.onUnitSphere).normalized;
            bool fading = false;
            t = 0f;
            while (t < fallDuration)
            {
                // d = ½gt². With gravity 25 over 2.8 s the island drops 0.5 × 25 × 7.84 = 98 m.
                // The tilt reaches its full angle after 1.5 s.
                float fall = 0.5f * fallGravity * t * t;
                islandRoot.position = _islandHome + Vector3.down * fall;
                islandRoot.rotation = _islandHomeRot
                    * Quaternion.AngleAxis(fallTilt * Mathf.Clamp01(t / 1.5f), axis);

                for (int i = 0; i < _props.Count; i++)
                {
                    Transform p = _props[i].t;
                    if (p == null) continue;
                    float pt = t - delays[i];
                    // A prop stays put until its own random delay has passed, then falls on its
                    // own clock.
                    if (pt <= 0f) continue;
                    float pf = 0.5f * fallGravity * pt * pt;
                    p.position = starts[i] + Vector3.down * pf + drifts[i] * pt;
                    p.rotation = Quaternion.AngleAxis(propTumbleSpeed * pt, axes[i]) * rots[i];
                }

                // The blackout starts fadeStart seconds into the fall, so the plunge is seen first.
                if (!fading && t >= fadeStart)
                {
                    fading = true;
                    _faded = true;
                    ScreenFade.FadeTo(1f, fadeOutDuration, fadeColor);
                }
                t += Time.deltaTime;
                yield return null;
            }

            // The fall ended before the fade started: fade now.
            if (!fading)
            {
                _faded = true;
                ScreenFade.FadeTo(1f, fadeOutDuration, fadeColor);
            }
            while (ScreenFade.CurrentAlpha < 0.99f) yield return null;
        }

        // Teleport the player back to their checkpoint while black.
        if (_checkpoints == null) _checkpoints = FindFirstObjectByType<BeaconCheckpoints>();
        if (_checkpoints != null)
        {
            _checkpoints.RespawnAtCheckpoint(ignoreLock: true);
            // Fall respawn is restored only after the teleport, so the respawn itself cannot
            // trigger a second one.
            _checkpoints.SuppressFallRespawn = false;
        }
        else
        {
            Debug.LogWarning("[TimedChallenge] No BeaconCheckpoints in scene, player cannot be respawned.", this);
        }

        _suppressingFall = false;

        // Put the island back the way it was before the player even sees it again, so the next
        // attempt starts from the platform's resting state.
        if (resetAfterFail)
        {
            ResetPlatform();
        }
        else
        {
            // No reset: hide the fallen island.
            if (islandRoot != null) islandRoot.gameObject.SetActive(false);
        }

        // Short hold on black so the camera snap and the reset settle before the fade in.
        yield return new WaitForSeconds(0.25f);
        ScreenFade.FadeTo(0f, fadeInDuration, fadeColor);
        _faded = false;
    }

    private void ResetPlatform()
    {
        if (islandRoot != null)
        {
            islandRoot.position = _islandHome;
            islandRoot.rotation = _islandHomeRot;
        }

        // Props back where they started, upright, for the next attempt.
        foreach (PropHome ph in _props)
        {
            if (ph.t == null) continue;
            ph.t.position = ph.wp;
            ph.t.rotation = ph.wr;
        }

        // Recreate anything that was banked away, so every coin in the set is there for the next
        // attempt. The template is an uncollected MapCoin; with none left to copy, the slot stays empty.
        MapCoin template = null;
        // A still-standing coin is used as the template for clones. If every coin was taken,
        // nothing is left to copy and all slots become null, so later attempts have fewer coins
        // than CoinsTotal.
        for (int i = 0; i < _coins.Count; i++)
        {
            MapCoin c = _coins[i];
            if (c != null && !IsCollected(c)) { template = c; break; }
        }

        for (int i = 0; i < _coins.Count; i++)
        {
            MapCoin existing = _coins[i];

            // Still standing: coin was never collected, leave it exactly where it is.
            if (existing != null && !IsCollected(existing)) continue;

            // Banked (its collider is disabled): destroy the dead object.
            if (existing != null) Destroy(existing.gameObject);

            if (template == null) { _coins[i] = null; continue; }

            CoinSlot slot = _slots[i];
            // The coin's own parent is preferred. If it was destroyed, the coin falls back to
            // coinsRoot, then islandRoot. The position stays local, so a moved parent carries the
            // respawned coin with it.
            Transform p = slot.parent != null ? slot.parent : (coinsRoot != null ? coinsRoot : islandRoot);
            Vector3 worldPos = p.TransformPoint(slot.localPos);
            Quaternion worldRot = p.rotation * slot.localRot;

            GameObject go = Instantiate(template.gameObject, worldPos, worldRot, p);
            // Instantiate appends "(Clone)" to the name; resetting it keeps repeated resets from
            // stacking suffixes.
            go.name = template.gameObject.name;
            _coins[i] = go.GetComponent<MapCoin>();
        }

        CoinsCollected = 0;
        LastFailReason = FailReason.None;

        // Zone back to full size for the next attempt.
        _radial = 1f;
        if (boundaryWall != null)
        {
            boundaryWall.localScale = Vector3.one;
            boundaryWall.gameObject.SetActive(false);
        }

        // Inactive last, after everything is restored, so Update cannot reactivate the challenge
        // on a half-reset island. _warned is left set, so the approach hint shows once per
        // session.
        State = ChallengeState.Inactive;
    }

    /// <summary>
    /// Whether a coin has been taken: a destroyed coin, or one whose collider is off, counts as collected.
    /// </summary>
    private static bool IsCollected(MapCoin c)
    {
        // A destroyed coin compares equal to null under Unity's overloaded operator, so it counts
        // as collected. A coin with no collider also counts as collected.
        if (c == null) return true;
        Collider col = c.GetComponent<Collider>();
        return col == null || !col.enabled;
    }

    /// <summary>
    /// How many of this platform's own coins are collected. Counted each time rather than remembered.
    /// </summary>
    private int CountCollected()
    {
        int n = 0;
        for (int i = 0; i < _coins.Count; i++) if (IsCollected(_coins[i])) n++;
        return n;
    }

    /// <summary>
    /// How far out the outermost still-uncollected coin sits, so the ring never closes over a coin still to get.
    /// </summary>
    private float OutermostRemainingCoinRadius()
    {
        float outer = 0f;
        for (int i = 0; i < _coins.Count; i++)
        {
            MapCoin c = _coins[i];
            if (IsCollected(c)) continue;
            outer = Mathf.Max(outer, FlatDistance(c.transform.position));
        }
        return outer;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private float FlatDistance(Vector3 p)
    {
        Vector3 a = p; a.y = 0f;
        Vector3 centre = transform.position; centre.y = 0f;
        return Vector3.Distance(a, centre);
    }

    /// <summary>
    /// The local runner: the match session's player, else the local player, and only if it is locally owned.
    /// </summary>
    private PlayerController Runner()
    {
        if (_runner != null) return _runner;
        PlayerController p = MatchSession.Player;
        if (p == null) p = PlayerController.Local;
        // Only a locally owned player drives the challenge, so remote players in a networked match
        // never activate or fail it here. The result is cached once found.
        if (p == null || !p.IsLocalOwner) return null;
        _runner = p;
        return _runner;
    }

    private bool PlayerInside(float inset)
    {
        PlayerController player = Runner();
        if (player == null) return false;
        Vector3 p = player.transform.position;
        return FlatDistance(p) <= boundaryRadius - inset
               && Mathf.Abs(p.y - transform.position.y) <= activationHeight;
    }

    private bool PlayerNear(float radius)
    {
        PlayerController player = Runner();
        if (player == null || radius <= 0f) return false;
        Vector3 p = player.transform.position;
        // Taller band than PlayerInside.
        return FlatDistance(p) <= radius
               && Mathf.Abs(p.y - transform.position.y) <= activationHeight * 2f;
    }

    private void Spawn(GameObject prefab, float scale)
    {
        if (prefab == null) return;
        GameObject fx = Instantiate(prefab, transform.position, Quaternion.identity);
        SetParticleScale(fx, scale);
        Destroy(fx, 6f);
    }

    private static void SetParticleScale(GameObject fx, float scale)
    {
        fx.transform.localScale = UnityEngine.Vector3.one * scale;
        ParticleSystem[] ps = fx.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem p in ps)
        {
            ParticleSystem.MainModule main = p.main;
            // Hierarchy scaling makes particle size follow the transform scale set above.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
    }

    // ------------------------------------------------------------------
    // Zone particles (optional, fully removable)
    // ------------------------------------------------------------------

    private void SpawnZoneParticles()
    {
        // Clears any leftovers from an earlier attempt at once, so effects never stack.
        StopZoneParticles(immediate: true);

        if (zoneGroundEffect != null)
        {
            GameObject fx = Instantiate(zoneGroundEffect,
                transform.position + Vector3.up * 0.15f,
                Quaternion.identity,
                transform);
            SetParticleScale(fx, zoneGroundScale);
            _zoneParticles.Add(fx);
        }

        if (ringEffect != null)
        {
            GameObject fx = Instantiate(ringEffect,
                transform.position + Vector3.up * 0.5f,
                Quaternion.identity,
                transform);
            SetParticleScale(fx, ringEffectScale);
            _zoneParticles.Add(fx);
        }

        if (windRing != null) windRing.Play(true);

        if (rimEffect != null && rimEffectCount > 0)
        {
            for (int i = 0; i < rimEffectCount; i++)
            {
                float angle = (i * Mathf.PI * 2f) / rimEffectCount;
                Vector3 at = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (boundaryRadius - 0.8f);
                GameObject fx = Instantiate(rimEffect, at, Quaternion.identity, transform);
                SetParticleScale(fx, rimEffectScale);
                _zoneParticles.Add(fx);
            }
        }
    }

    private void StopZoneParticles(bool immediate = false)
    {
        if (windRing != null)
            windRing.Stop(true, immediate ? ParticleSystemStopBehavior.StopEmittingAndClear
                                          : ParticleSystemStopBehavior.StopEmitting);

        foreach (GameObject fx in _zoneParticles)
        {
            if (fx == null) continue;
            if (immediate)
            {
                Destroy(fx);
            }
            else
            {
                ParticleSystem[] ps = fx.GetComponentsInChildren<ParticleSystem>();
                foreach (ParticleSystem p in ps) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Effects stop emitting and are destroyed after 4 s, letting live particles fade
                // out first.
                Destroy(fx, 4f);
            }
        }
        _zoneParticles.Clear();
    }

    // ------------------------------------------------------------------
    // Zone visual
    // ------------------------------------------------------------------

    // atPlatform plays the cue at the island; otherwise it is played 2D.
    private void Sfx(string key, bool atPlatform = true)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (atPlatform) GameplayAudio.PlayAt(key, transform.position, 1f, 1f);
        else GameplayAudio.Play2D(key, 1f, 1f);
    }

    private void DriveZoneVisual()
    {
        if (zoneVisual == null || _zoneMat == null) return;

        // Grows up on activation; holds full height while failing so the player sees what they closed; retracts after success.
        bool show = State == ChallengeState.Active || (State == ChallengeState.Failed && _failClock >= 0f);
        // Grows in over zoneExpandTime but always retracts at 3 per second, about a third of a
        // second.
        float speed = show ? (zoneExpandTime > 0f ? 1f / zoneExpandTime : 99f) : 3f;
        _zoneAmount = Mathf.MoveTowards(_zoneAmount, show ? 1f : 0f, speed * Time.deltaTime);

        bool visible = _zoneAmount > 0.001f;
        if (zoneVisual.gameObject.activeSelf != visible)
        {
            zoneVisual.gameObject.SetActive(visible);
        }

        if (zoneVisualInner != null && zoneVisualInner.gameObject.activeSelf != visible)
        {
            zoneVisualInner.gameObject.SetActive(visible);
        }
        if (zoneAura != null && zoneAura.gameObject.activeSelf != visible)
        {
            zoneAura.gameObject.SetActive(visible);
        }

        if (!visible) return;

        // Outer wall grows up out of the ground, overshooting slightly in height while it grows.
        float amount = Mathf.SmoothStep(0f, 1f, _zoneAmount);
        // Height overshoots by up to 8% at half growth and settles back to 1 at full.
        float breathe = 1f + 0.08f * Mathf.Sin(_zoneAmount * Mathf.PI);

        // Outside Active the wall shows at full radius, except during the fail snap below.
        float radial = State == ChallengeState.Active ? _radial : 1f;

        // Close to zero the colour shifts toward red and the pulse speeds up
        float danger = State == ChallengeState.Active && dangerWindow > 0f
            ? 1f - Mathf.Clamp01(TimeRemaining / dangerWindow)
            : 0f;
        float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * (3f + danger * 10f));
        float fade = 1f;

        // On a fail the ring snaps shut, then blasts outward and burns out.
        if (State == ChallengeState.Failed && _failClock >= 0f)
        {
            _failClock += Time.deltaTime;
            float snap = 0.12f;
            // For 0.12 s the ring snaps from minZoneFraction to 2%. It then blasts out to 2.4
            // times full size with an ease-out over blastDuration, fading as it goes.
            if (_failClock < snap)
            {
                radial = Mathf.Lerp(minZoneFraction, 0.02f, _failClock / snap);
                danger = 1f;
                pulse = 1.6f;
            }
            else
            {
                float blast = Mathf.Clamp01((_failClock - snap) / Mathf.Max(blastDuration, 0.01f));
                float eased = 1f - (1f - blast) * (1f - blast);
                radial = Mathf.Lerp(0.02f, 2.4f, eased);
                danger = 1f;
                pulse = 1.3f;
                fade = 1f - blast;
                if (blast >= 1f)
                {
                    _failClock = -1f;
                    // Once the blast ends, the wall is cut to hidden immediately and stays
                    // hidden for the rest of the fail.
                    _zoneAmount = 0f;
                }
            }
        }

        zoneVisual.localScale = new Vector3(
            _zoneFullScale.x * radial,
            _zoneFullScale.y * amount * breathe,
            _zoneFullScale.z * radial);

        // The colour never reaches full danger colour; it stops at 90% of the blend.
        Color c = Color.Lerp(zoneColor, zoneDangerColor, danger * 0.9f);
        c.a *= _zoneAmount * pulse * fade;
        _zoneMat.SetColor(BaseColorId, c);

        Vector2 off = _zoneMat.GetTextureOffset(BaseMapId);
        off.x += zoneScroll * Time.deltaTime;
        off.y -= zoneScroll * 0.25f * Time.deltaTime;
        _zoneMat.SetTextureOffset(BaseMapId, off);

        if (zoneAura != null && _zoneVisualAuraMat != null)
        {
            zoneAura.localScale = new Vector3(
                _zoneAuraFullScale.x * radial,
                _zoneAuraFullScale.y * amount,
                _zoneAuraFullScale.z * radial);

            float ab = 0.8f + 0.2f * Mathf.Sin(Time.time * 1.7f);
            Color ac = Color.Lerp(zoneAuraColor, zoneDangerColor, danger * 0.9f);
            ac.a *= _zoneAmount * ab * fade;
            _zoneVisualAuraMat.SetColor(BaseColorId, ac);

            Vector2 ao = _zoneVisualAuraMat.GetTextureOffset(BaseMapId);
            ao.y -= auraWaveSpeed * (1f + danger * 2f) * Time.deltaTime;
            _zoneVisualAuraMat.SetTextureOffset(BaseMapId, ao);
        }

        if (zoneVisualInner != null && _zoneInnerMat != null)
        {
            zoneVisualInner.localScale = new Vector3(
                _zoneInnerFullScale.x * radial,
                _zoneInnerFullScale.y * amount,
                _zoneInnerFullScale.z * radial);

            Color ic = Color.Lerp(zoneInnerColor, zoneDangerColor, danger * 0.9f);
            // Inner brightness runs against the outer wall's pulse
            ic.a *= _zoneAmount * Mathf.Max(1.7f - pulse, 0.3f) * fade;
            _zoneInnerMat.SetColor(BaseColorId, ic);

            Vector2 io = _zoneInnerMat.GetTextureOffset(BaseMapId);
            io.x -= zoneScroll * 0.7f * Time.deltaTime;
            io.y += zoneScroll * 0.15f * Time.deltaTime;
            _zoneInnerMat.SetTextureOffset(BaseMapId, io);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.9f);
        DrawCircle(boundaryRadius);
        Gizmos.color = new Color(0.3f, 1f, 0.5f, 0.6f);
        DrawCircle(boundaryRadius - activationInset);
        Gizmos.color = new Color(1f, 0.25f, 0.2f, 0.9f);
        DrawCircle(boundaryRadius + boundaryMargin);
    }

    private void DrawCircle(float r)
    {
        Vector3 prev = transform.position + new Vector3(r, 0f, 0f);
        const int steps = 48;
        for (int i = 1; i <= steps; i++)
        {
            float a = (i * Mathf.PI * 2f) / steps;
            Vector3 next = transform.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            Gizmos.DrawLine(prev, next);
            prev = next;
        }
    }
}
