using TELVOVIO.Audio;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

// A spike trap whose blade slides out of its block on a fixed cycle, timed by the network
// clock so every machine sees the same rise. When the blade is far enough out and touches
// the local runner, it knocks them back (away from the blade and against their travel).
[DisallowMultipleComponent]
public class EmergingSpikeTrap : MonoBehaviour
{
    [Header("Spike motion (from the imported clip: a pure vertical slide of Spike01.006)")]
    public Transform spikeNode;
    [Tooltip("The cap's mesh, shivered before the blade fires.")]
    public Transform capMesh;
    public float restY = 0.004f;
    public float upY = 0.0002f;

    [Header("Cycle (seconds)")]
    public float riseTime = 0.2f;          // length of the imported rise clip
    public float holdTime = 0.5f;
    public float retractTime = 1.0f;
    [Tooltip("How long the blade stays down between cycles.")]
    public float downTime = 1.2f;
    [Tooltip("The cap shivers for this long before the blade fires.")]
    public float warnTime = 0.35f;
    [Tooltip("Metres the cap shivers by.")]
    public float warnAmplitude = 0.025f;
    [Tooltip("Fraction of a cycle to shift this trap by. Negative: derived from its position.")]
    public float phase = -1f;

    [Header("Hit")]
    [Tooltip("How far out of the ground (0..1 of its travel) the blade must be to hit.")]
    [FormerlySerializedAs("lethalAbove")] [Range(0f, 1f)] public float hitAbove = 0.3f;
    [Tooltip("Share of the runner's capsule width the blade must reach into, so a graze is not a hit.")]
    [Range(0f, 1f)] public float capsuleInset = 0.25f;
    [Tooltip("Horizontal speed of the throw, m/s.")]
    public float knockSpeed = 7f;
    [Tooltip("Upward speed of the throw, m/s (the runner's gravity is 25 m/s²).")]
    public float knockUp = 6f;
    [Tooltip("0: thrown straight away from the blade. 1: thrown straight back the way the runner was going.")]
    [Range(0f, 1f)] public float againstTravel = 0.7f;
    [Tooltip("Seconds with no stick, jump or dash: most of the time a hit costs.")]
    public float stagger = 0.7f;
    [Tooltip("After a hit, no spike in the field hits the runner again for this long, so a row can't juggle them.")]
    public float reHitDelay = 1.2f;

    [Header("Sound (library entries)")]
    public string warnSfx = "trap_warn";
    public string riseSfx = "trap_snap";
    public string hitSfx = "trap_snap";
    [Tooltip("The warning and the rise are heard only within this distance of the listener.")]
    public float cycleSoundRadius = 12f;
    [Range(0f, 1f)] public float cycleSoundVolume = 0.45f;

    // ---------------------------------------------------------------------

    private Renderer _blade;
    private Vector3 _capHome;
    private float _period;
    private float _offset;
    private float _lastOut;
    private bool _warned;
    private PlayerController _runner;
    private long _struckCycle = long.MinValue;

    // A row of spikes must not juggle a runner: the first one to connect mutes the rest for
    // a moment. Shared by all traps and reset at the start of every run.
    private static float _nextHitTime;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { _nextHitTime = 0f; }

    // The trap's clock: the server's time, so the trap held on the server and the
    // copies on runners' machines rise and fall at the same moments.
    static double Now => NetworkClient.isConnected || NetworkServer.active ? NetworkTime.time : Time.timeAsDouble;

    /// <summary>0 = in the ground, 1 = fully out.</summary>
    public float Extension { get; private set; }

    void Awake()
    {
        if (spikeNode != null) _blade = spikeNode.GetComponentInChildren<Renderer>();
        if (capMesh != null) _capHome = capMesh.localPosition;
        // The period is the sum of the four stages. It is floored at 0.01 s so a trap with every
        // time set to zero does not divide by zero.
        _period = Mathf.Max(0.01f, riseTime + holdTime + retractTime + downTime);
        // A negative phase means the offset comes from the trap's position. Traps placed on the
        // same spot get the same offset and rise together.
        _offset = phase >= 0f ? phase : Hash01(transform.position);
        SetSpikeY(restY);
        // Headless server build: nothing to draw, and no local runner to hit.
        if (Application.isBatchMode) enabled = false;
    }

    void Update()
    {
        // The cycle index and the time within it both come from one shared clock plus this trap's
        // offset, so every machine lands on the same cycle and phase. With a 2.9 s period and an
        // offset of 0.25, the clock at 10 s gives t of about 3.70, cycle 3 and u of about 2.02 s,
        // which falls in the retract stage.
        double t = (Now / _period + _offset);
        long cycle = (long)System.Math.Floor(t);
        float u = (float)(t - cycle) * _period;

        float x;                                    // 0 in the ground, 1 fully out
        float tremor = 0f;                          // the cap's warning shiver
        if (u < riseTime) x = u / riseTime;
        else if (u < riseTime + holdTime) x = 1f;
        else if (u < riseTime + holdTime + retractTime) x = 1f - (u - riseTime - holdTime) / retractTime;
        else
        {
            x = 0f;
            // u is always below the period, so toFire counts down to the next rise at u = 0.
            float toFire = _period - u;             // the blade fires again at u = 0
            if (toFire < warnTime)
            {
                // The shiver grows from nothing at the start of the warning to full warnAmplitude
                // just before the blade fires.
                tremor = Mathf.Sin(Time.time * 70f) * warnAmplitude * (1f - toFire / warnTime);
                if (!_warned) { _warned = true; CycleSound(warnSfx); }
            }
        }
        Extension = x;
        SetSpikeY(Mathf.Lerp(restY, upY, x));
        if (capMesh != null)
            capMesh.localPosition = _capHome + capMesh.parent.InverseTransformVector(transform.up * tremor);
        // The rise sound, once a cycle, as the blade starts to come out.
        if (_lastOut <= 0f && x > 0f) { CycleSound(riseSfx); _warned = false; }
        _lastOut = x;

        // A cycle hits at most once, and only after a hit has actually landed. A failed knockback
        // leaves the cycle free to hit on a later frame.
        if (x < hitAbove || cycle == _struckCycle || Time.time < _nextHitTime) return;   // not out far enough, cycle already struck, or muted
        var runner = Runner();
        // Only the runner owned on this machine is tested, so each runner is hit by their own
        // client and never by anyone else's.
        if (runner != null && !runner.IsKnockedBack && Touches(runner) && Hit(runner)) _struckCycle = cycle;
    }

    // Warning and rise sounds, played only when the main camera is within reach.
    void CycleSound(string sfx)
    {
        var cam = Camera.main;
        if (cam == null || (cam.transform.position - transform.position).sqrMagnitude > cycleSoundRadius * cycleSoundRadius) return;
        GameplayAudio.PlayAt(sfx, transform.position, cycleSoundVolume);
    }

    void SetSpikeY(float y)
    {
        if (spikeNode == null) return;
        var p = spikeNode.localPosition;
        p.y = y;
        spikeNode.localPosition = p;
    }

    /// <summary>The blade's box against the runner's capsule.</summary>
    bool Touches(PlayerController runner)
    {
        if (_blade == null) return false;
        var cap = runner.Motor != null ? runner.Motor.Capsule : null;
        if (cap == null) return false;

        // The capsule narrowed by capsuleInset: a blade has to reach into the runner, not just graze.
        var c = cap.bounds;
        // This squared distance skips the box test for runners more than 4 m from the trap.
        if ((c.center - transform.position).sqrMagnitude > 16f) return false;     // more than 4 m away
        var runnerBox = c;
        var ext = c.extents;
        // Only the horizontal extents shrink. An inset of 0.25 keeps 75% of the capsule's width,
        // and its height stays whole.
        runnerBox.extents = new Vector3(ext.x * (1f - capsuleInset), ext.y, ext.z * (1f - capsuleInset));

        // Only the part of the blade that has stuck out of the ground. The raw box spans
        // from the ground to the full height, so without this a runner walking across a
        // trap that is still retracted is inside the box and gets thrown.
        var box = _blade.bounds;
        // The blade counts as out 5 cm above the trap's origin. The box is clipped to that height
        // before the test.
        float bladeOutY = transform.position.y + 0.05f;
        if (box.max.y <= bladeOutY) return false;
        if (box.min.y < bladeOutY) box.SetMinMax(new Vector3(box.min.x, bladeOutY, box.min.z), box.max);
        return box.Intersects(runnerBox);
    }

    bool Hit(PlayerController runner)
    {
        // Away from the trap, blended toward straight back along the runner's own travel
        // when they are moving.
        var away = runner.Motor.TransientPosition - transform.position;
        away.y = 0f;
        // If the runner stands right on the trap's centre, they are thrown backwards along their
        // own facing.
        away = away.sqrMagnitude > 0.0001f ? away.normalized : -runner.transform.forward;
        Vector3 vel = runner.CurrentVelocity; vel.y = 0f;
        Vector3 dir = away;
        // The throw is blended against the runner's travel only above 1 m/s. If the blend cancels
        // out, it falls back to straight against travel.
        if (vel.sqrMagnitude > 1f)
        {
            dir = Vector3.Lerp(away, -vel.normalized, againstTravel);
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : -vel.normalized;
        }

        if (!runner.Knockback(dir * knockSpeed + Vector3.up * knockUp, stagger)) return false;
        // The shared mute starts only when the knockback is accepted.
        _nextHitTime = Time.time + reHitDelay;
        GameplayAudio.PlayFor(runner, hitSfx, runner.transform.position);
        return true;
    }

    // The runner this machine may hit: the match's player, else the local player, and only
    // when it is owned here. Cached once found.
    PlayerController Runner()
    {
        if (_runner != null) return _runner;
        var runner = MatchSession.Player;
        if (runner == null) runner = PlayerController.Local;
        if (runner == null || !runner.IsLocalOwner) return null;
        return _runner = runner;
    }

    /// <summary>A stable 0..1 from the trap's position, so a field's spikes drift apart.</summary>
    static float Hash01(Vector3 p)
    {
        // The position is quantised to 10 cm steps, so tiny placement jitter gives the same hash.
        // The result is a fraction in [0,1) taken from the low 24 bits.
        int h = Mathf.RoundToInt(p.x * 10f) * 73856093 ^ Mathf.RoundToInt(p.y * 10f) * 19349663 ^ Mathf.RoundToInt(p.z * 10f) * 83492791;
        h = (h ^ (h >> 13)) * 1540483477;
        return ((h ^ (h >> 15)) & 0x00FFFFFF) / (float)0x01000000;
    }
}
