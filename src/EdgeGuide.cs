using UnityEngine;

/// <summary>
/// Play-area edge walls that show themselves when the player comes near: the nearest wall within
/// revealDistance (or any wall the player is outside of) fades in around the closest point of its
/// outline, with a ground arrow pointing along the guide's direction of travel. The other walls fade out.
///
/// The aim direction is just a direction: the buddy's route ahead when one is active, else the next
/// unfound pickup of an active beacon chain.
/// </summary>
public class EdgeGuide : MonoBehaviour
{
    [System.Serializable]
    public class Zone
    {
        public string name;
        public Renderer wall;
        public float yMin, yMax;              // height band the player must be in for this wall to count
        public Vector2[] outline;             // wall-face outline in world (x, z)
    }
    public Zone[] zones = new Zone[0];

    [Header("Reveal")]
    [Tooltip("A wall starts to show when the player is this close to it (m), or anywhere outside it.")]
    public float revealDistance = 14f;
    [Tooltip("Radius of the patch of wall that shows around the player (m).")]
    public float revealRadius = 20f;
    [Tooltip("Seconds to fade the patch in / out.")]
    public float fadeIn = 0.35f, fadeOut = 0.6f;

    [Header("Arrows")]
    [Tooltip("How far along the buddy's route ahead of the player the arrows aim (m).")]
    public float routeLookAhead = 10f;
    [Tooltip("Ignore the path direction when it lies within this much of straight through the wall (keeps the arrows from flickering).")]
    [Range(0f, 0.5f)] public float flipDeadZone = 0.15f;

    [Header("Play-area boundary")]
    [Tooltip("The wall objects (context menu: Bake Boundary From Walls).")]
    public Transform boundaryWalls;

    public Zone Showing { get; private set; }

    PlayerController _player;
    BuddyGuide _buddy;
    BeaconNavigator _beacons;
    MaterialPropertyBlock _mpb;
    float[] _alpha, _dir;
    Vector3[] _center;
    static readonly int RevealCenterId = Shader.PropertyToID("_RevealCenter");
    static readonly int RevealRadiusId = Shader.PropertyToID("_RevealRadius");
    static readonly int RevealId = Shader.PropertyToID("_Reveal");
    static readonly int ArrowDirId = Shader.PropertyToID("_ArrowDir");

    void Start()
    {
        _mpb = new MaterialPropertyBlock();
        int n = zones != null ? zones.Length : 0;
        _alpha = new float[n]; _dir = new float[n]; _center = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            // Arrows default to the wall's forward tangent until an aim target is found.
            _dir[i] = 1f;
            // walls stay hidden until revealed
            if (zones[i].wall) zones[i].wall.enabled = false;
        }
    }

    void Update()
    {
        if (zones == null || zones.Length == 0) return;
        if (_player == null) _player = PlayerController.Local;
        if (_buddy == null) _buddy = FindAnyObjectByType<BuddyGuide>();
        if (_beacons == null) _beacons = FindAnyObjectByType<BeaconNavigator>();
        float dt = Time.deltaTime;

        // pick the live zone: signed distance to each outline (positive inside, negative outside);
        // the smallest wins, and only if it is within revealDistance
        int live = -1;
        float best = float.MaxValue;
        Vector2 livePt = default, liveTan = default;
        if (_player != null)
        {
            Vector3 p = _player.transform.position;
            Vector2 pz = new Vector2(p.x, p.z);
            for (int i = 0; i < zones.Length; i++)
            {
                var z = zones[i];
                if (z.wall == null || z.outline == null || z.outline.Length < 3 || p.y < z.yMin || p.y > z.yMax) continue;
                Vector2 pt, tan;
                float d = Closest(pz, z.outline, out pt, out tan);
                // A negative distance means outside, so an outside wall always beats an inside one
                // and always passes the reveal check.
                if (!Inside(pz, z.outline)) d = -d;
                if (d < best)
                {
                    best = d;
                    live = i;
                    livePt = pt;
                    liveTan = tan;
                }
            }
            // Only the best wall can show; if even that one is farther than revealDistance inside,
            // nothing is revealed.
            if (live >= 0 && best > revealDistance) live = -1;
            if (live >= 0)
            {
                // The patch is centred 1.2 m above the player's feet, at the closest point on the
                // outline.
                _center[live] = new Vector3(livePt.x, p.y + 1.2f, livePt.y);

                // arrow direction along the wall: toward the buddy's route ahead, else the next beacon
                Vector3 tgt;
                if (Aim(out tgt))
                {
                    Vector3 toward = tgt - _center[live];
                    toward.y = 0f;
                    float s = Vector2.Dot(liveTan, new Vector2(toward.x, toward.z).normalized);
                    // Inside the dead zone the last direction is kept, so an aim almost square to
                    // the wall does not flip the arrow every frame.
                    if (Mathf.Abs(s) > flipDeadZone) _dir[live] = Mathf.Sign(s);
                }
            }
        }

        Showing = null;
        for (int i = 0; i < zones.Length; i++)
        {
            var wall = zones[i].wall;
            if (wall == null) continue;
            bool on = i == live;
            // The fade is linear in time; the shader gets it smoothstepped below.
            _alpha[i] = Mathf.MoveTowards(_alpha[i], on ? 1f : 0f, dt / Mathf.Max(0.01f, on ? fadeIn : fadeOut));
            // A renderer fully faded out is turned off, so hidden walls cost nothing to draw.
            if (_alpha[i] <= 0f) { if (wall.enabled) wall.enabled = false; continue; }
            if (on) Showing = zones[i];
            wall.enabled = true;
            wall.GetPropertyBlock(_mpb);
            _mpb.SetVector(RevealCenterId, _center[i]);
            _mpb.SetFloat(RevealRadiusId, revealRadius);
            // smoothstep the fade so it eases in and out
            float a = _alpha[i];
            _mpb.SetFloat(RevealId, a * a * (3f - 2f * a));
            _mpb.SetFloat(ArrowDirId, _dir[i]);
            wall.SetPropertyBlock(_mpb);
        }
    }

    bool Aim(out Vector3 target)
    {
        target = default;
        if (_buddy != null && _buddy.ActivePath != null)
        {
            // The look-ahead moves along the buddy's direction of travel, so the arrows lead the
            // way rather than point back.
            target = _buddy.ActivePath.Evaluate(_buddy.PlayerProgress + _buddy.Direction * routeLookAhead);
            return true;
        }
        // Every beacon check guards the index and entry, so a finished or empty chain gives no aim
        // instead of throwing.
        if (_beacons != null && _beacons.chain != null && _beacons.ActiveIndex >= 0 && _beacons.ActiveIndex < _beacons.chain.Length && _beacons.chain[_beacons.ActiveIndex] != null)
        {
            target = _beacons.chain[_beacons.ActiveIndex].transform.position;
            return true;
        }
        return false;
    }

    // closest point on the zone's wall-face outline (world x-z) and the tangent of that edge
    static float Closest(Vector2 p, Vector2[] poly, out Vector2 point, out Vector2 tangent)
    {
        float best = float.MaxValue;
        point = poly[0];
        tangent = Vector2.right;
        for (int i = 0; i < poly.Length; i++)
        {
            Vector2 a = poly[i];
            // The modulo joins the last vertex to the first, closing the outline.
            Vector2 e = poly[(i + 1) % poly.Length] - a;
            float len2 = e.sqrMagnitude;
            // Repeated vertices give zero-length edges, which are skipped to avoid dividing by
            // zero.
            if (len2 < 1e-6f) continue;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / len2);
            Vector2 c = a + e * t;
            float d = (p - c).magnitude;
            if (d < best) { best = d; point = c; tangent = e / Mathf.Sqrt(len2); }
        }
        return best;
    }

    // even-odd ray cast: is this x-z point inside the zone's outline?
    static bool Inside(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        int n = poly.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var pi = poly[i]; var pj = poly[j];
            // Only edges that straddle the point's z are counted, so the division never sees pj.y
            // equal to pi.y.
            if ((pi.y > p.y) != (pj.y > p.y) && p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x) inside = !inside;
        }
        return inside;
    }
}
