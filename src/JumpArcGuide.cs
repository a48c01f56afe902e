using System.Collections.Generic;
using UnityEngine;
using Mirror;

/// <summary>
/// Show the path's jumps before you reach them: a dotted arc from where the
/// player would take off to where they land, with a ring where they land, for
/// every take-off that is AHEAD and CLOSE enough along the buddy's route.
///
/// A jump shows only once its take-off is within showAhead metres of the player
/// ALONG the route, at most maxShown at a time. The set changes gradually as the
/// player moves (4 reusable arcs, fade over 0.25 s in and 0.4 s out) rather than
/// popping.
///
/// Geometry, over each route (sampled every [sampleStep] m, found once per path):
///   - The route's GROUND is the surface under it in a band below its height
///     ([routeGroundBand]). The route hovers ~1.8 m above the floor, so a sample
///     is on the floor only if the ground is within that band below the path point.
///   - A jump is a rise the player cannot step up (dy above [stepUp]) or a drop
///     deeper than [stepDown] between neighbouring floor samples.
///   - Where the floor falls away and comes back, the gap is a jump if it is at
///     least [minGap] m across. A bouncer (jump pad, mushroom) inside the gap
///     splits it into a jump onto the bouncer and a bounce off it.
///   - A bounce off a bouncer lands on the next floor that is not a bouncer.
///
/// A drawn jump arc is a take-off the player can actually make (Reachable: rise
/// under maxJumpHeight, horizontal travel under the top air speed over the flight
/// time). Bounce arcs and jumps onto a bouncer skip that test.
///
/// Jumps are drawn in jumpColor, bounces in bounceColor.
///
/// Inspector: assign [beamMaterial] (M_JumpArc) and [ringMaterial] (M_NavArrow).
/// Add to a scene object and tune there.
/// </summary>
public class JumpArcGuide : MonoBehaviour
{
    [Header("Look")]
    [Tooltip("TELVOVIO/TrajectoryBeam material (M_JumpArc).")] public Material beamMaterial;
    [Tooltip("TELVOVIO/NavArrow material; drawn as a landing ring.")] public Material ringMaterial;
    public Color jumpColor = new Color(0.25f, 0.85f, 1f);
    public Color bounceColor = new Color(1f, 0.62f, 0.18f);
    public float beamWidth = 0.22f;
    public float ringSize = 1.4f;
    [Min(8)] public int arcPoints = 28;

    [Header("When")]
    [Tooltip("A jump shows once its take-off is this far ahead of the player along the route (m).")]
    public float showAhead = 14f;
    [Tooltip("At most this many upcoming jumps show at once."), Range(1, 4)] public int maxShown = 2;

    [Header("Finding jumps")]
    [Tooltip("Route sampling step (m).")] public float sampleStep = 0.5f;
    [Tooltip("Ground under the line counts as the route's ground within this band below it (m): the paths hover ~1.8 m.")]
    public Vector2 routeGroundBand = new Vector2(0.2f, 4f);
    [Tooltip("A rise taller than this needs a jump (the motor steps 0.5 m).")] public float stepUp = 0.9f;
    [Tooltip("A drop deeper than this is a jump down.")] public float stepDown = 1.5f;
    [Tooltip("A gap shorter than this is a crack, not a jump (m).")] public float minGap = 1.4f;

    [Header("Reach (a full charged jump in Map_2)")]
    [Tooltip("Apex of a full charged jump (m): jumpSpeed 11.5, x1.15, gravity 25 gives ~3.0. Higher rises are a lift or a climb, not a jump.")]
    public float maxJumpHeight = 3.1f;
    [Tooltip("Top horizontal speed in the air (m/s): airMaxSpeed 9.5 x the 1.4 charge distance boost.")] public float maxAirSpeed = 13.3f;
    public float gravity = 25f;
    public LayerMask groundMask = ~0;

    readonly Dictionary<BuddyPath, List<Jump>> _jumps = new Dictionary<BuddyPath, List<Jump>>();
    readonly RaycastHit[] _hits = new RaycastHit[16];
    BuddyGuide _buddy;

    public struct Jump
    {
        public float s0, s1;       // take-off and landing, along the route (m)
        public Vector3 from, to;   // draw endpoints, on the ground under the route
        public bool bounce;
        public Vector3[] arc;      // the jump's arc, baked once per path
    }

    /// <summary>The jumps on a path, cached. (Test surface.)</summary>
    public IReadOnlyList<Jump> JumpsOn(BuddyPath path)
    {
        if (path == null) return null;
        // Computed once per path and cached; a path edited after its first lookup keeps its old
        // jumps.
        if (!_jumps.TryGetValue(path, out var jumps)) _jumps[path] = jumps = Find(path);
        return jumps;
    }

    /// <summary>
    /// Counts slots still visibly fading as showing, so this can exceed maxShown for up to 0.4 s
    /// after a handover.
    /// </summary>
    public int Showing { get { int n = 0; foreach (var sl in _slots) if (sl.alpha > 0.01f) n++; return n; } }

    // Slots are REUSED across jumps: a jump keeps its one slot while visible, and a
    // settled slot (alpha 0) is free for whatever comes next. A pool of 4 covers
    // maxShown; overflow is simply not drawn.
    readonly List<Slot> _slots = new List<Slot>();
    MaterialPropertyBlock _mpb;

    class Slot
    {
        public LineRenderer line;
        public Transform ring;
        public Renderer ringR;
        public float alpha;           // current (0..1), tweened
        public Jump jump;
        public int key = -1;          // the jump shown, identified by its path and index
    }

    void Start()
    {
        _mpb = new MaterialPropertyBlock();
        // Materials are shared, not instantiated: the beam tint rides the line
        // colour, the ring's rides its property block.
        for (int i = 0; i < 4; i++)
        {
            var sl = new Slot();
            var go = new GameObject("Arc" + i);
            go.transform.SetParent(transform, false);
            sl.line = go.AddComponent<LineRenderer>();
            sl.line.sharedMaterial = beamMaterial;
            sl.line.useWorldSpace = true;
            sl.line.textureMode = LineTextureMode.Stretch;
            sl.line.alignment = LineAlignment.View;     // a flat ribbon facing the player
            sl.line.widthMultiplier = beamWidth; sl.line.numCapVertices = 2;
            sl.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sl.line.receiveShadows = false;
            sl.line.enabled = false;

            var ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
            ring.name = "Landing" + i;
            Destroy(ring.GetComponent<Collider>());
            ring.transform.SetParent(transform, false);
            sl.ring = ring.transform; sl.ringR = ring.GetComponent<Renderer>();
            sl.ringR.sharedMaterial = ringMaterial;
            sl.ringR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sl.ringR.receiveShadows = false;
            sl.ringR.enabled = false;
            _slots.Add(sl);
        }
        foreach (var p in FindObjectsByType<BuddyPath>()) JumpsOn(p);
    }

    void Update()
    {
        if (_buddy == null) _buddy = FindAnyObjectByType<BuddyGuide>();
        float dt = Time.deltaTime;

        // What should be on: along the buddy's route, jumps whose take-off [s0]
        // sits ahead of the player and inside showAhead. A jump already passed (its
        // s0 behind) is never drawn. The along-route distance IS the gate: no eye
        // test or 3-D distance needed.
        var want = new List<(int key, Jump j)>();
        BuddyPath path = _buddy != null ? _buddy.ActivePath : null;
        bool leading = _buddy != null && (_buddy.CurrentState == BuddyGuide.State.Lead
            || _buddy.CurrentState == BuddyGuide.State.Wait || _buddy.CurrentState == BuddyGuide.State.Celebrate);
        if (path != null && leading && _buddy.Direction > 0)
        {
            float s = _buddy.PlayerProgress;
            var jumps = JumpsOn(path);
            // Jumps are in route order, so the first maxShown that pass the gate are the nearest
            // ahead.
            for (int i = 0; i < jumps.Count && want.Count < maxShown; i++)
                if (jumps[i].s0 > s - 0.3f && jumps[i].s0 < s + showAhead)
                    want.Add((path.GetHashCode() * 397 + i, jumps[i]));
        }

        // Each jump keeps one slot while visible; a settled slot is free for reuse.
        foreach (var sl in _slots) if (!want.Exists(w => w.key == sl.key))
            sl.key = sl.alpha > 0.01f ? sl.key : -1;          // releasable once faded
        foreach (var w in want)
        {
            var sl = _slots.Find(x => x.key == w.key);
            if (sl == null)
            {
                // Takes a free slot, or one already faded and not wanted. With all four busy, the
                // jump is not drawn this frame and gets another try next frame.
                sl = _slots.Find(x => x.key == -1 || x.alpha <= 0.01f && !want.Exists(v => v.key == x.key));
                // Starts at alpha 0 and bakes the positions once here, not every frame.
                if (sl != null) { sl.key = w.key; sl.alpha = 0f; sl.jump = w.j; Place(sl); }
            }
        }

        float t = Time.time;
        foreach (var sl in _slots)
        {
            bool show = sl.key != -1 && want.Exists(w => w.key == sl.key);
            // With dt 0.016, a fade in takes about 16 frames (0.25 s) and a fade out about 25
            // frames (0.4 s).
            sl.alpha = Mathf.MoveTowards(sl.alpha, show ? 1f : 0f, dt / (show ? 0.25f : 0.4f));
            // Only an unwanted slot that has fully faded gives its key back.
            if (sl.alpha <= 0f) { sl.line.enabled = false; sl.ringR.enabled = false; if (!show) sl.key = -1; continue; }

            Color c = sl.jump.bounce ? bounceColor : jumpColor;   // fixed per mode
            // Smoothstep of alpha: 0.5 gives 0.5, 0.25 gives about 0.16, so the edges of the fade
            // ease.
            c.a = sl.alpha * sl.alpha * (3f - 2f * sl.alpha);     // fade in/out
            sl.line.startColor = sl.line.endColor = c;            // full tint the dash repeats through
            sl.line.enabled = true; sl.ringR.enabled = true;
            sl.ringR.GetPropertyBlock(_mpb);
            _mpb.SetFloat("_Mode", 1f);
            _mpb.SetFloat("_Alpha", c.a);
            _mpb.SetColor("_ArrowColor", new Color(c.r, c.g, c.b) * 3.5f);
            sl.ringR.SetPropertyBlock(_mpb);
            sl.ring.localScale = Vector3.one * ringSize * (1f + Mathf.Sin(t * 3f) * 0.05f);   // breathe, like the arrow
        }
    }

    void Place(Slot sl)
    {
        sl.line.positionCount = sl.jump.arc.Length;          // arc computed once per path
        sl.line.SetPositions(sl.jump.arc);
        // The quad faces down, so its visible face points up; 6 cm lift keeps it off the ground
        // surface.
        sl.ring.SetPositionAndRotation(sl.jump.to + Vector3.up * 0.06f, Quaternion.LookRotation(Vector3.down));
    }

    /// <summary>One arc per jump the player is offered on this path: steps too
    /// tall to walk up, drops too deep to walk down, gaps in the floor, and
    /// bounces off bouncers.</summary>
    List<Jump> Find(BuddyPath path)
    {
        var list = new List<Jump>();
        float len = path.Length;
        // Routes shorter than 1 m get an empty list, which is still cached.
        if (len < 1f) return list;

        // Sample the route's ground once (the expensive casts).
        int n = Mathf.CeilToInt(len / sampleStep) + 1;
        var on = new bool[n];              // ground inside the route's band
        var groundY = new float[n];
        var bouncer = new bool[n];
        var ground = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 p = path.Evaluate(Mathf.Min(len, i * sampleStep));
            if (Ground(p, out Vector3 g, out bool pad))
            {
                float below = p.y - g.y;
                ground[i] = g;
                groundY[i] = g.y;
                bouncer[i] = pad;
                // A ground hit outside the band (a cliff far below or a ledge too close) still
                // fills ground and groundY but counts as off the route.
                on[i] = below >= routeGroundBand.x && below <= routeGroundBand.y;
            }
        }

        int a = 0;
        while (a < n - 1)
        {
            if (!on[a]) { a++; continue; }
            int next = a + 1;
            // Neighbouring samples both on floor of the same kind advance one sample at a time.
            if (on[next] && bouncer[next] == bouncer[a])
            {
                // Same kind of floor: a step too tall or a drop too deep.
                float dy = groundY[next] - groundY[a];
                if (dy > stepUp || dy < -stepDown) Add(list, path, a, next, ground, bouncer[a], false);
                a = next;
            }
            else if (on[next])
            {
                if (bouncer[a])
                {
                    // Off a bouncer: land on the next floor that is not one.
                    int land = NextSettled(on, bouncer, next, n);
                    // The bounce qualifies if it travels at least minGap across or lands higher
                    // than a step.
                    if (Flat(ground[land] - ground[a]).magnitude >= minGap || groundY[land] - groundY[a] > stepUp)
                        Add(list, path, a, land, ground, true, false);
                    // If no settled floor exists, NextSettled returns n-1 and the loop ends there.
                    a = land;
                }
                else
                {
                    float dy = groundY[next] - groundY[a];
                    if (dy > stepUp || dy < -stepDown) Add(list, path, a, next, ground, false, false);
                    a = next;
                }
            }
            else
            {
                // The floor falls away: find where it comes back.
                int back = next;
                while (back < n && !on[back]) back++;
                // A gap that never closes before the route ends produces no jump and stops the
                // scan.
                if (back >= n) break;

                // A bouncer in the gap: jump onto its middle, then bounce off it.
                int pad = -1;
                for (int k = next; k < back; k++)
                {
                    if (!bouncer[k]) continue;
                    int end = k;
                    while (end + 1 < back && bouncer[end + 1]) end++;
                    // The middle sample of the first run of bouncer samples in the gap; later pads
                    // in the same gap are ignored.
                    pad = (k + end) / 2;
                    break;
                }
                // Taking off from a bouncer into a gap with a pad skips the split and falls to the
                // single bounce below.
                if (pad >= 0 && !bouncer[a])
                {
                    Add(list, path, a, pad, ground, false, true);
                    Add(list, path, pad, back, ground, true, false);
                }
                else if (Flat(ground[back] - ground[a]).magnitude >= minGap || bouncer[a])
                    Add(list, path, a, back, ground, bouncer[a], false);
                a = back;
            }
        }
        return list;
    }

    static int NextSettled(bool[] on, bool[] bouncer, int from, int n)
    {
        // Stops at n-1 even if that sample is off floor or a bouncer, so the caller always gets a
        // valid index.
        int j = from; while (j < n - 1 && (!on[j] || bouncer[j])) j++;
        return j;
    }

    void Add(List<Jump> jumps, BuddyPath path, int a, int b, Vector3[] ground, bool bounce, bool ontoBouncer = false)
    {
        Vector3 from = ground[a];
        Vector3 to = ground[b];
        float dy = to.y - from.y;
        float dist = Flat(to - from).magnitude;
        // Plain jumps must pass the reach test; bounces and jumps onto a bouncer are always kept,
        // subject to the next line.
        if (!bounce && !ontoBouncer && !Reachable(dy, dist)) return;     // out of a charged jump's reach
        if (bounce && dist < minGap && dy < stepUp) return;              // a bounce that goes nowhere
        // A bounce's apex is at least 2.5 m, 10 m out gives 2.5, 20 m gives 5. A plain jump gives
        // 0.5 + 0.12·dist held to 0.6..2.2, e.g. 5 m gives 1.1.
        float apex = bounce ? Mathf.Max(2.5f, dist * 0.25f) : Mathf.Clamp(0.5f + dist * 0.12f, 0.6f, 2.2f);
        if (!bounce && dy < -stepDown && dist < 3f) apex = 0.5f;         // a short drop barely rises
        jumps.Add(new Jump
        {
            s0 = a * sampleStep, s1 = b * sampleStep, from = from, to = to, bounce = bounce,
            arc = Arc(from + Vector3.up * 0.15f, to + Vector3.up * 0.15f, apex)
        });
    }

    /// <summary>True when a jump rising dy over a horizontal distance dist is one a
    /// full charged jump can do: the rise is under maxJumpHeight, and the distance
    /// fits inside the flight time at the top air speed (with 10% slack).</summary>
    bool Reachable(float dy, float dist)
    {
        if (dy > maxJumpHeight) return false;
        // Gravity is held at 1 or more so the divisions below stay finite.
        float g = Mathf.Max(1f, gravity);
        float v = Mathf.Sqrt(2f * g * maxJumpHeight);
        // Rise time plus fall to dy. With g 25 and height 3.1, v is about 12.45 and flight on the
        // level is about 1.0 s, so reach is about 14.6 m.
        float flight = (v + Mathf.Sqrt(Mathf.Max(0f, v * v - 2f * g * dy))) / g;
        return dist <= maxAirSpeed * flight * 1.1f;
    }

    /// <summary>A ballistic arc from a to b whose apex is apexAbove over the higher end.</summary>
    Vector3[] Arc(Vector3 a, Vector3 b, float apexAbove)
    {
        float apex = Mathf.Max(a.y, b.y) + apexAbove;
        float g = Mathf.Max(1f, gravity);
        // The apex is above both ends, so both square roots take non-negative values.
        float vUp = Mathf.Sqrt(2f * g * (apex - a.y));
        float tUp = vUp / g;
        float tDown = Mathf.Sqrt(2f * (apex - b.y) / g);
        float total = tUp + tDown;
        var points = new Vector3[arcPoints];
        for (int i = 0; i < arcPoints; i++)
        {
            // Time is spread evenly over the flight, so points crowd nowhere; arcPoints is held at
            // 8 or more so the divisor is never zero.
            float t = total * i / (arcPoints - 1);
            Vector3 flat = Vector3.Lerp(a, b, t / total);
            points[i] = new Vector3(flat.x, a.y + vUp * t - 0.5f * g * t * t, flat.z);
        }
        return points;
    }

    /// <summary>The nearest solid ground (or bouncer trigger) below p.</summary>
    bool Ground(Vector3 p, out Vector3 point, out bool bouncer)
    {
        point = default;
        bouncer = false;
        // Casts from 0.5 m above p so ground right at the path point still hits. Only the first 16
        // hits are seen.
        int count = Physics.RaycastNonAlloc(p + Vector3.up * 0.5f, Vector3.down, _hits, routeGroundBand.y + 40f, groundMask, QueryTriggerInteraction.Collide);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var hit = _hits[i];
            if (hit.distance >= best) continue;
            bool pad = IsBouncer(hit.collider);
            // Other triggers are ignored, but bouncer triggers count as ground.
            if (!hit.collider.isTrigger || pad)
            {
                best = hit.distance;
                point = hit.point;
                bouncer = pad;
            }
        }
        return best < float.MaxValue;
    }

    static bool IsBouncer(Collider c)
    {
        return c.GetComponentInParent<JumpPad>() != null
            || c.GetComponentInParent<MushroomJumperBounce>() != null
            || c.GetComponentInParent<MushroomPad>() != null
            || c.GetComponentInParent<MushroomKingLauncher>() != null
            || c.GetComponentInParent<SporeMushroomField>() != null;
    }

    static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v;
    }
}
