using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An editor-time path for the Sea Slug buddy, built from its child waypoints.
/// Gizmos are always drawn so paths can be tuned in the Scene view.
/// </summary>
[ExecuteAlways]
public class BuddyPath : MonoBehaviour
{
    [Tooltip("Height above the ground for points added with Shift+click.")]
    public float hoverHeight = 1.8f;

    [Tooltip("Players may walk this route either way: the buddy leads in whichever direction the player is heading "
             + "(wait points still apply going forward).")]
    public bool twoWay;

    [Tooltip("The buddy only uses this path while the player is within this distance of it.")]
    public float activationDistance = 30f;
    public Color gizmoColor = new Color(0.35f, 0.95f, 1f, 1f);

    // Sampled curve, so code can ask "where is this path at distance d?".
    readonly List<Vector3> _samples = new List<Vector3>();
    readonly List<float> _cum = new List<float>();
    readonly List<float> _pointDist = new List<float>(); // cumulative distance at each waypoint
    readonly List<Stop> _stops = new List<Stop>();
    readonly List<Transform> _points = new List<Transform>();
    int _hash;

    /// <summary>
    /// Set on a path that branches off another path at a vertex: the parent path, and the
    /// child waypoint the fork sits on (this path's first point).
    /// </summary>
    [Header("Fork")]
    [Tooltip("This path branches off another path at this point (set by the Fork button). Its first point stays glued to it.")]
    public Transform forkFrom;

    public BuddyPath ParentPath =>
        forkFrom != null && forkFrom.parent != null ? forkFrom.parent.GetComponent<BuddyPath>() : null;
    public float ForkDistanceOnParent
    {
        get
        {
            BuddyPath parent = ParentPath;
            if (parent == null) return 0f;
            parent.Rebuild(false);
            int i = parent._points.IndexOf(forkFrom);
            return i >= 0 ? parent.PointDistance(i) : parent.Project(forkFrom.position, out _);
        }
    }

    /// <summary>A waypoint where the buddy pauses until the player is close.</summary>
    public struct Stop
    {
        public int pointIndex; // child index the point belongs to
        public float distance; // along the path
        public BuddyPoint settings;
    }

    public float Length { get { Rebuild(false); return _cum.Count > 0 ? _cum[_cum.Count - 1] : 0f; } }
    public IReadOnlyList<Stop> Stops { get { Rebuild(false); return _stops; } }
    public IReadOnlyList<Transform> Points { get { Rebuild(false); return _points; } }

    /// <summary>Cumulative distance along the path at active point i (0 if unknown).</summary>
    public float PointDistance(int i)
    {
        Rebuild(false);
        return i >= 0 && i < _pointDist.Count ? _pointDist[i] : 0f;
    }

    /// <summary>
    /// Order-sensitive: reordering children changes the hash because each step multiplies the
    /// running value by 31 before adding.
    /// </summary>
    int ComputeHash()
    {
        int h = transform.childCount;
        foreach (Transform child in transform)
        {
            Vector3 p = child.position;
            h = h * 31 + (Mathf.RoundToInt(p.x * 100f) ^ (Mathf.RoundToInt(p.y * 100f) * 7)
                                                        ^ (Mathf.RoundToInt(p.z * 100f) * 13));
        }
        return h;
    }

    public void Rebuild(bool force)
    {
        // Gluing the first point happens before hashing so the snapped position is what gets
        // hashed, avoiding a rebuild on every call.
        if (forkFrom != null && transform.childCount > 0)
        {
            // A forked path starts exactly on the path it branches from.
            Transform first = transform.GetChild(0);
            if ((first.position - forkFrom.position).sqrMagnitude > 1e-6f)
                first.position = forkFrom.position;
        }
        int hash = ComputeHash();
        // The hash covers child count and positions rounded to centimetres, so moving a point less
        // than 5 mm, renaming it or toggling its active state alone does not rebuild; pass force
        // to catch those.
        if (!force && hash == _hash && _samples.Count > 0) return;
        _hash = hash;

        _points.Clear();
        foreach (Transform child in transform)
            if (child.gameObject.activeInHierarchy) _points.Add(child);

        _samples.Clear();
        _cum.Clear();
        _pointDist.Clear();
        _stops.Clear();
        // With no active points every list stays empty; Length is then 0 and Evaluate falls back
        // to this object's position.
        if (_points.Count == 0) return;
        if (_points.Count == 1)
        {
            _samples.Add(_points[0].position); _cum.Add(0f);
            _pointDist.Add(0f);
            AddStop(0, 0f);
            return;
        }

        // Catmull-Rom through the points; phantom ends repeat the first/last point.
        float total = 0f;
        Vector3 prev = _points[0].position;
        _samples.Add(prev); _cum.Add(0f);
        _pointDist.Add(0f);
        AddStop(0, 0f);

        // Each span gets one sample per half metre, clamped to 2..200; a 3 m span gives 6 samples
        // and a 150 m span is capped at 200, so long spans sample more coarsely.
        for (int i = 0; i < _points.Count - 1; i++)
        {
            // Indices are clamped at both ends, so the first and last spans use a duplicated
            // endpoint as their outer control point.
            Vector3 p0 = _points[Mathf.Max(0, i - 1)].position;
            Vector3 p1 = _points[i].position;
            Vector3 p2 = _points[i + 1].position;
            Vector3 p3 = _points[Mathf.Min(_points.Count - 1, i + 2)].position;

            int segments = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(p1, p2) / 0.5f), 2, 200);
            for (int s = 1; s <= segments; s++)
            {
                Vector3 point = CatmullRom(p0, p1, p2, p3, s / (float)segments);
                total += Vector3.Distance(prev, point);
                prev = point;
                _samples.Add(point);
                _cum.Add(total);
            }
            // _pointDist and _stops are indexed by position among active points, not by child
            // index, so an inactive child shifts later indices.
            _pointDist.Add(total);
            AddStop(i + 1, total);
        }
    }

    void AddStop(int i, float d)
    {
        BuddyPoint bp = _points[i].GetComponent<BuddyPoint>();
        if (bp != null && bp.waitForPlayer)
            _stops.Add(new Stop { pointIndex = i, distance = d, settings = bp });
    }

    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // Centripetal (alpha = 0.5): no cusps or tight overshoot at corners.
        const float alpha = 0.5f;
        float t01 = 0f;
        // Distances are floored at 1e-4 so a duplicated endpoint or coincident points never give a
        // zero knot interval and a divide by zero.
        float t12 = t01 + Mathf.Pow(Mathf.Max(1e-4f, Vector3.Distance(p0, p1)), alpha);
        float t23 = t12 + Mathf.Pow(Mathf.Max(1e-4f, Vector3.Distance(p1, p2)), alpha);
        float t34 = t23 + Mathf.Pow(Mathf.Max(1e-4f, Vector3.Distance(p2, p3)), alpha);
        // t in 0..1 maps onto the middle knot interval, so the curve runs from p1 to p2 only.
        float u = Mathf.Lerp(t12, t23, t);

        Vector3 a = (t12 - u) / (t12 - t01) * p0 + (u - t01) / (t12 - t01) * p1;
        Vector3 b = (t23 - u) / (t23 - t12) * p1 + (u - t12) / (t23 - t12) * p2;
        Vector3 c = (t34 - u) / (t34 - t23) * p2 + (u - t23) / (t34 - t23) * p3;
        Vector3 d = (t23 - u) / (t23 - t01) * a + (u - t01) / (t23 - t01) * b;
        Vector3 e = (t34 - u) / (t34 - t12) * b + (u - t12) / (t34 - t12) * c;
        return (t23 - u) / (t23 - t12) * d + (u - t12) / (t23 - t12) * e;
    }

    public Vector3 Evaluate(float d)
    {
        Rebuild(false);
        if (_samples.Count == 0) return transform.position;
        if (_samples.Count == 1) return _samples[0];
        d = Mathf.Clamp(d, 0f, _cum[_cum.Count - 1]);
        int i = 0;
        int hi = _cum.Count - 1;
        // Binary search leaves i and hi adjacent with _cum[i] < d <= _cum[hi], except at d = 0
        // where both bounds start at the first sample.
        while (hi - i > 1)
        {
            int mid = (i + hi) >> 1;
            if (_cum[mid] < d) i = mid; else hi = mid;
        }
        float span = _cum[hi] - _cum[i];
        // Zero-length sample spans return the lower sample instead of dividing by a near-zero
        // span.
        return Vector3.Lerp(_samples[i], _samples[hi], span > 1e-5f ? (d - _cum[i]) / span : 0f);
    }

    /// <summary>Distance along the path closest to pos.</summary>
    /// <param name="distanceToPath">How far off the path pos is.</param>
    /// <param name="from">Only search segments reaching at or after this distance along the path. -1 = anywhere.</param>
    /// <param name="to">Only search segments starting at or before this distance along the path. -1 = anywhere.</param>
    public float Project(Vector3 pos, out float distanceToPath, float from = -1f, float to = -1f) =>
        Project(pos, out distanceToPath, from, to, 1f);

    /// <summary>
    /// Closest point on the path's stored curve. verticalWeight scales the height axis when
    /// measuring how far off the path pos is.
    /// </summary>
    public float Project(Vector3 pos, out float distanceToPath, float from, float to, float verticalWeight)
    {
        Rebuild(false);
        distanceToPath = float.MaxValue;
        if (_samples.Count == 0) return 0f;
        float best = 0f;
        for (int i = 0; i < _samples.Count - 1; i++)
        {
            // Segments wholly before from are skipped, and the loop stops at the first segment
            // starting after to, which relies on _cum rising monotonically.
            if (from >= 0f && _cum[i + 1] < from) continue;
            if (to >= 0f && _cum[i] > to) break;
            Vector3 a = _samples[i];
            Vector3 seg = _samples[i + 1] - a;
            float t = seg.sqrMagnitude > 1e-6f
                ? Mathf.Clamp01(Vector3.Dot(pos - a, seg) / seg.sqrMagnitude)
                : 0f;
            Vector3 delta = pos - (a + seg * t);
            delta.y *= verticalWeight;
            float dist = delta.magnitude;
            if (dist < distanceToPath)
            {
                distanceToPath = dist;
                best = Mathf.Lerp(_cum[i], _cum[i + 1], t);
            }
        }
        // A single sample has no segments, so the loop never runs and the distance is measured to
        // that point directly.
        if (_samples.Count == 1)
            distanceToPath = Vector3.Distance(pos, _samples[0]);
        return best;
    }

    /// <summary>Forward direction of the path at distance d.</summary>
    public Vector3 Tangent(float d)
    {
        // Central difference over 1.5 m; at the ends Evaluate clamps, so the tangent there comes
        // from a shorter span. A degenerate result falls back to world forward.
        Vector3 a = Evaluate(d - 0.75f);
        Vector3 b = Evaluate(d + 0.75f) - a;
        return b.sqrMagnitude > 1e-6f ? b.normalized : Vector3.forward;
    }

    /// <summary>Mood of the first point at or after distance d.</summary>
    public BuddyPoint.Mood MoodAt(float d)
    {
        Rebuild(false);
        for (int i = 0; i < _pointDist.Count; i++)
        {
            // The 1 cm tolerance lets a distance sitting exactly on a point, with float error,
            // still pick that point rather than the next.
            if (_pointDist[i] >= d - 0.01f)
            {
                BuddyPoint p = _points[i].GetComponent<BuddyPoint>();
                // Unmarked waypoints are Calm.
                return p ? p.mood : BuddyPoint.Mood.Calm;
            }
        }
        // Past the last point, mood defaults to Calm.
        return BuddyPoint.Mood.Calm;
    }

    /// <summary>Speed multiplier of the stretch leading into the first point at or after d.</summary>
    public float SpeedAt(float d)
    {
        Rebuild(false);
        for (int i = 0; i < _pointDist.Count; i++)
        {
            if (_pointDist[i] >= d - 0.01f)
            {
                BuddyPoint p = _points[i].GetComponent<BuddyPoint>();
                // A point without BuddyPoint runs at normal speed.
                return p ? p.speed : 1f;
            }
        }
        return 1f;
    }

    void OnDrawGizmos()
    {
        Rebuild(false);
        if (_samples.Count < 2)
        {
            if (_samples.Count == 1)
            {
                Gizmos.color = gizmoColor;
                Gizmos.DrawWireSphere(_samples[0], 0.4f);
            }
            return;
        }

        Color c = gizmoColor;
        c.a = 0.45f;
        Gizmos.color = c;

        for (int i = 1; i < _samples.Count; i++)
            Gizmos.DrawLine(_samples[i - 1], _samples[i]);

        // Direction arrows along the route.
        float length = Length;
        // Arrows every 4 m starting at 2 m; a path under 2 m long shows none.
        for (float d = 2f; d < length; d += 4f)
        {
            Vector3 p = Evaluate(d);
            Vector3 dir = (Evaluate(d + 0.3f) - p).normalized;
            if (dir.sqrMagnitude < 1e-4f) continue;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized * 0.35f;
            Gizmos.DrawLine(p, p - dir * 0.5f + side);
            Gizmos.DrawLine(p, p - dir * 0.5f - side);
        }

        if (forkFrom != null)
        {
            Gizmos.color = new Color(1f, 0.85f, 0.2f, 1f);
            Vector3 f = forkFrom.position;
            Gizmos.DrawWireCube(f, Vector3.one * 0.7f);
            Gizmos.DrawLine(f + Vector3.up * 0.35f, f + Vector3.up * 1.4f);
        }

        for (int i = 0; i < _points.Count; i++)
        {
            BuddyPoint bp = _points[i].GetComponent<BuddyPoint>();
            Gizmos.color = bp == null ? c
                : bp.mood == BuddyPoint.Mood.Danger ? new Color(1f, 0.25f, 0.25f)
                : bp.mood == BuddyPoint.Mood.Jump ? new Color(1f, 0.6f, 0.15f)
                : bp.mood == BuddyPoint.Mood.Look ? new Color(0.7f, 0.5f, 1f)
                : bp.mood == BuddyPoint.Mood.Excited ? new Color(1f, 0.4f, 0.85f)
                : c;
            Gizmos.DrawSphere(_points[i].position, 0.18f);

            if (bp != null && bp.waitForPlayer)
            {
                Vector3 wp = _points[i].position;
                Vector3 prev = wp + Vector3.right * bp.waitRadius;
                // The wait radius is drawn as a 28-segment horizontal circle at the point's
                // height.
                for (int s = 1; s <= 28; s++)
                {
                    float a = s * Mathf.PI * 2f / 28;
                    Vector3 next = wp + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * bp.waitRadius;
                    Gizmos.DrawLine(prev, next);
                    prev = next;
                }
            }
        }
    }
}
