using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns one line of coins into rows of one, three or five parallel lanes.
///
/// Lanes are laid only where the route keeps its heading, the floor under it is a smooth and
/// moderate ramp, and every lane has room, footing and headroom. Everywhere else a row keeps its
/// single coin.
/// </summary>
public static class CoinLanes
{
    /// <summary>Row index of every coin produced by the last Expand, in coin order.</summary>
    public static readonly List<int> LastRows = new List<int>();

    /// <summary>How far below a coin the ground may lie.</summary>
    private const float GroundReach = 2.6f;

    /// <summary>Clearance demanded beyond the two inner lanes before three lanes are laid.</summary>
    private const float Margin3 = 0.6f;

    /// <summary>Clearance demanded beyond the two outer lanes before five lanes are laid.</summary>
    private const float Margin5 = 4.5f;

    /// <summary>Distance either side of a row over which its heading and floor are judged.</summary>
    private const float StraightReach = 3f;

    /// <summary>Largest heading change, in degrees, across a row's window that still counts as straight.</summary>
    private const float MaxBend = 8f;

    /// <summary>Largest departure of the floor from a straight ramp within a row's window.</summary>
    private const float MaxRise = 0.25f;

    /// <summary>Steepest floor gradient (rise over run) across a row's window.</summary>
    private const float MaxSlope = 0.6f;

    /// <summary>Shortest stretch, in metres, of three-lane rows that keeps its lanes.</summary>
    private const float MinLaneRun = 6f;

    /// <summary>How far either side of a row to look for walls.</summary>
    private const float WallProbe = 20f;

    /// <summary>
    /// MaxDev is not read by any code in this class.
    /// </summary>
    private const float MaxDev = 1f;

    /// <summary>
    /// Largest turn, in degrees, the line fitted between the walls may take away from the run's
    /// own line.
    /// </summary>
    private const float MaxTurnToWalls = 15f;

    /// <summary>Resets the per-run mix counters.</summary>
    public static void ResetStats()
    {
        // The counters accumulate across every Expand call until this is called.
        Rows5 = Rows3 = Rows1 = 0;
    }

    public static int Rows1, Rows3, Rows5;

    public struct Settings
    {
        public int maxLanes;   // 1, 3 or 5
        public float laneGap;  // metres between adjacent lanes
        public float rowStep;  // metres between expanded rows along the road
        public float burstOn;  // metres of coins per burst; 0 = no bursts
        public float burstOff; // metres of gap between bursts

        /// <summary>Five lanes 1.8 m apart, a row every 1.5 m, no bursts.</summary>
        public static Settings Default => new Settings { maxLanes = 5, laneGap = 1.8f, rowStep = 1.5f };

        /// <summary>
        /// The default settings with coins laid in bursts: <paramref name="on"/> metres of coins,
        /// then <paramref name="off"/> metres without.
        /// </summary>
        public static Settings Strings(float on, float off) =>
            new Settings { maxLanes = 5, laneGap = 1.8f, rowStep = 1.5f, burstOn = on, burstOff = off };
    }

    /// <summary>
    /// Expands a centreline into rows of one, three or five lanes; every point may take lanes.
    /// </summary>
    public static List<Vector3> Expand(IList<Vector3> line, Settings s)
    {
        return Expand(line, s, null);
    }

    /// <summary>
    /// Expands a centreline into rows of one, three or five lanes.
    /// </summary>
    /// <param name="keepSingle">
    /// Points that must contribute exactly one coin and no parallel lanes. Parallel to
    /// <paramref name="line"/>; null lets every point take lanes.
    /// </param>
    public static List<Vector3> Expand(IList<Vector3> line, Settings s, IList<bool> keepSingle)
    {
        var coins = new List<Vector3>();
        LastRows.Clear();
        // LastRows is cleared even on an early return, so it never describes an older call.
        if (line.Count == 0) return coins;

        // One lane, or nothing to take a heading from: the line is the result.
        if (s.maxLanes <= 1 || line.Count < 2)
        {
            coins.AddRange(line);
            // On this path each input point is its own row, so LastRows holds indices into line,
            // not into resampled rows.
            Rows1 += line.Count;
            for (int i = 0; i < line.Count; i++) LastRows.Add(i);
            return coins;
        }

        var dense = new List<Vector3>(line);
        // Each point's height above whatever it stands on, NaN where no ground was found.
        var standUp = new float[dense.Count];
        for (int i = 0; i < dense.Count; i++)
            standUp[i] = Ground(dense[i], out float groundY) ? dense[i].y - groundY : float.NaN;
        var resampled = new List<Vector3>();
        var resampledAbove = new List<float>();
        var keepSingleRow = new List<bool>();
        var distanceAt = new List<float>();
        var fromSegment = new List<int>();
        float travelled = 0f, wanted = 0f;

        // Resample the line to one row every rowStep metres along it.
        for (int i = 1; i < dense.Count; i++)
        {
            float chord = Vector3.Distance(dense[i - 1], dense[i]);

            // The small epsilon lets a sample fall exactly on a segment's end despite float error.
            // A rowStep of 0 or less never ends this loop.
            while (wanted <= travelled + chord + 0.0001f)
            {
                // A zero-length segment places its samples at its start instead of dividing by
                // zero.
                float u = chord > 1e-5f ? (wanted - travelled) / chord : 0f;
                resampled.Add(Vector3.Lerp(dense[i - 1], dense[i], u));
                float a = standUp[i - 1], b = standUp[i];
                // Where one end found no ground, the other end's height is used; NaN only where
                // neither end has ground.
                resampledAbove.Add(float.IsNaN(a) ? b : (float.IsNaN(b) ? a : Mathf.Lerp(a, b, u)));
                // A sample takes the keep-single flag of the nearer of its two source points.
                keepSingleRow.Add(keepSingle != null && keepSingle[u < 0.5f ? i - 1 : Mathf.Min(i, keepSingle.Count - 1)]);
                // The burst pattern is measured with the distance along the line.
                distanceAt.Add(wanted);
                fromSegment.Add(i);
                wanted += s.rowStep;
            }

            travelled += chord;
        }

        var final = new List<Vector3>(resampled);
        var ok = new bool[final.Count];
        for (int i = 0; i < final.Count; i++) ok[i] = true;

        // Bursts: only rows in the "on" part of each on/off period are kept.
        if (s.burstOn > 0f)
        {
            // With burstOn 3 and burstOff 2, rows at 0..3 m are kept, rows past 3 m up to 5 m are
            // dropped, and the pattern repeats.
            float period = s.burstOn + s.burstOff;
            for (int i = 0; i < final.Count; i++)
                if (Mathf.Repeat(distanceAt[i], period) > s.burstOn) ok[i] = false;
        }

        for (int i = 0; i < final.Count; i++)
        {
            if (!ok[i]) continue;

            var mid = final[i];

            // Keep each row at the same height above its ground as the points it was taken from.
            float floor;
            // If either the row or its sources have no ground, the row keeps the height
            // interpolated along the line.
            if (Ground(mid, out floor) && !float.IsNaN(resampledAbove[i])) mid.y = floor + resampledAbove[i];
            final[i] = mid;

            // A row inside scenery is dropped unless the points it came from were inside too.
            if (Inside(mid) && (fromSegment[i] < 0
                || (!Inside(line[fromSegment[i]])
                && !Inside(line[Mathf.Max(0, fromSegment[i] - 1)]))))
                ok[i] = false;
        }

        // With rowStep 1.5, guard is 2 rows, a 3 m window either side; it is never below 2 rows.
        int guard = Mathf.Max(2, Mathf.RoundToInt(StraightReach / s.rowStep));

        // Ground height under every row, measured once and shared by the passes below.
        var floorY = new float[final.Count];
        var hasFloor = new bool[final.Count];
        for (int i = 0; i < final.Count; i++) hasFloor[i] = Ground(final[i], out floorY[i]);

        // A row may take lanes only where the floor across its window is a smooth, moderate ramp
        // and the route keeps its heading. Lanes are laid across the window's chord.
        var straight = new bool[final.Count];
        var side = new Vector3[final.Count];
        for (int i = 0; i < final.Count; i++)
        {
            if (!ok[i] || keepSingleRow[i] || !hasFloor[i]) continue;
            int lo = Mathf.Max(0, i - guard);
            int hi = Mathf.Min(final.Count - 1, i + guard);
            // Rows near the ends have a window cut short by the list bounds; with fewer than guard
            // rows in it the row never takes lanes.
            if (hi - lo < guard) continue;

            bool smooth = hasFloor[lo] && hasFloor[hi]
                && Mathf.Abs(floorY[hi] - floorY[lo]) <= (hi - lo) * s.rowStep * MaxSlope;
            for (int j = lo + 1; j < hi && smooth; j++)
            {
                float ramp = Mathf.Lerp(floorY[lo], floorY[hi], (float)(j - lo) / (hi - lo));
                if (!hasFloor[j] || Mathf.Abs(floorY[j] - ramp) > MaxRise) smooth = false;
            }
            if (!smooth) continue;

            Vector3 toRow = final[i] - final[lo];
            Vector3 fromRow = final[hi] - final[i];
            toRow.y = fromRow.y = 0f;
            // If one half of the window has no horizontal length, the other half stands in so the
            // angle test is not run on a zero vector.
            if (toRow.sqrMagnitude < 1e-4f) toRow = fromRow;
            if (fromRow.sqrMagnitude < 1e-4f) fromRow = toRow;
            if (Vector3.Angle(toRow, fromRow) > MaxBend) continue;

            Vector3 chord = final[hi] - final[lo];
            chord.y = 0f;
            straight[i] = true;
            // Up crossed with the heading gives the horizontal perpendicular, so lanes always sit
            // level across the route.
            side[i] = Vector3.Cross(Vector3.up, chord.normalized);
        }

        var route = final.ToArray();
        // centre starts as a copy of route; LayRun only changes rows it succeeds in seating, and
        // the rest stay at their route positions.
        var centre = (Vector3[])route.Clone();

        // Rows whose heading holds across their window form runs, each laid along one line.
        var onRun = new bool[final.Count];
        // Unlike straight, onRun ignores floor smoothness and short windows, so runs can be longer
        // than their lane-bearing rows.
        for (int i = 0; i < final.Count; i++)
        {
            if (!ok[i] || keepSingleRow[i] || !hasFloor[i]) continue;
            int lo = Mathf.Max(0, i - guard);
            int hi = Mathf.Min(final.Count - 1, i + guard);
            Vector3 toRow = final[i] - final[lo];
            Vector3 fromRow = final[hi] - final[i];
            toRow.y = fromRow.y = 0f;
            if (toRow.sqrMagnitude < 1e-4f) toRow = fromRow;
            if (fromRow.sqrMagnitude < 1e-4f) fromRow = toRow;
            onRun[i] = toRow.sqrMagnitude > 1e-4f && Vector3.Angle(toRow, fromRow) <= MaxBend;
        }

        int i0 = 0;
        while (i0 < final.Count)
        {
            if (!onRun[i0]) { i0++; continue; }
            int e = i0;
            // A step in the floor ends the run there.
            while (e + 1 < final.Count && onRun[e + 1] && Mathf.Abs(floorY[e + 1] - floorY[e]) <= 0.5f) e++;
            LayRun(route, centre, onRun, straight, side, floorY, i0, e);
            i0 = e + 1;
        }

        var counts = new int[final.Count];
        var lane = new Vector3[final.Count, 5];
        var scratch = new Vector3[5];
        for (int i = 0; i < final.Count; i++)
        {
            counts[i] = 1;
            lane[i, 0] = centre[i];

            // Rows that are not straight keep a single coin at centre, whatever LayRun did to
            // their position.
            if (!straight[i] || s.maxLanes < 3) continue;
            int c = Capacity(centre[i], side[i], s.laneGap, s.maxLanes, true, floorY[i], scratch);
            counts[i] = c;
            for (int l = 0; l < 5; l++) lane[i, l] = scratch[l];
        }

        // Short stretches fall back: a stretch of three-lane rows shorter than MinLaneRun loses its
        // lanes, and a stretch of five-lane rows shorter than four metres keeps only three.
        int stretch = Mathf.Max(4, Mathf.RoundToInt(MinLaneRun / s.rowStep));
        // With rowStep 1.5 stretch is 4 rows and spur is 3 rows.
        int spur = Mathf.Max(3, Mathf.RoundToInt(4f / s.rowStep));

        void CapShortRuns(System.Func<int, bool> member, int min, int to)
        {
            int start = 0;
            while (start < counts.Length)
            {
                if (!member(start)) { start++; continue; }
                int end = start;
                while (end + 1 < counts.Length && member(end + 1)) end++;
                if (end - start + 1 < min)
                    for (int k = start; k <= end; k++) counts[k] = Mathf.Min(counts[k], to);
                start = end + 1;
            }
        }

        // Three-lane capping runs first so five-lane rows inside a short stretch drop straight to
        // one; the five-lane pass then sees only surviving counts.
        CapShortRuns(r => counts[r] >= 3 && ok[r], stretch, 1);
        CapShortRuns(r => counts[r] >= 5 && ok[r], spur, 3);

        // A five-lane row never sits directly beside a one-lane row.
        for (int i = 1; i < final.Count; i++)
        {
            if (counts[i] == 5 && counts[i - 1] == 1) counts[i] = 3;
            if (counts[i] == 1 && counts[i - 1] == 5) counts[i - 1] = 3;
        }

        for (int i = 0; i < final.Count; i++)
        {
            if (!ok[i]) continue;

            int before = coins.Count;
            coins.Add(lane[i, 0]);
            if (counts[i] >= 5) Rows5++;
            else if (counts[i] >= 3) Rows3++;
            else Rows1++;
            // Coins of a row are added centre first, then the inner pair, then the outer pair,
            // matching LastRows.
            if (counts[i] >= 3) { coins.Add(lane[i, 1]); coins.Add(lane[i, 2]); }
            if (counts[i] >= 5) { coins.Add(lane[i, 3]); coins.Add(lane[i, 4]); }

            // Every coin this row produced answers to row i.
            for (int j = before; j < coins.Count; j++) LastRows.Add(i);
        }

        return coins;
    }

    /// <summary>
    /// Lays one run of rows along a single fitted line. A run with a kink is split at its deepest
    /// point and each side laid on its own. Where walls bound the run, the line is turned and
    /// centred between them. A row whose new position has no floor near its own, or lies inside
    /// scenery, loses its lanes.
    /// </summary>
    private static void LayRun(Vector3[] route, Vector3[] centre, bool[] legRow, bool[] straightRow,
                               Vector3[] sideOf, float[] floor, int a, int b)
    {
        // A run of fewer than three rows keeps its route positions and sides.
        if (b - a < 2) return;

        Vector3 start = Flat(route[a]);
        Vector3 span = Flat(route[b]) - start;
        if (span.magnitude < 0.5f) return;
        Vector3 along = span.normalized;

        // The row furthest from the chord between the run's two ends.
        int split = -1;
        float deepest = 0f;
        for (int k = a + 1; k < b; k++)
        {
            Vector3 off = Flat(route[k]) - start;
            off -= along * Vector3.Dot(off, along);
            if (off.magnitude > deepest) { deepest = off.magnitude; split = k; }
        }
        // Splitting only deeper than 1 m, and never right at an end, keeps both halves at least
        // two rows long. The split row itself starts the second half, and the row before it ends
        // the first.
        if (deepest > 1f && split > a + 1 && split < b - 1)
        {
            LayRun(route, centre, legRow, straightRow, sideOf, floor, a, split - 1);
            LayRun(route, centre, legRow, straightRow, sideOf, floor, split, b);
            return;
        }

        FitLine(route, a, b, null, out Vector3 mean, out Vector3 axis);

        // The fitted axis has no inherent sign, so it is turned to follow the run's direction of
        // travel.
        if (Vector3.Dot(axis, along) < 0f) axis = -axis;
        Vector3 width = Vector3.Cross(Vector3.up, axis);

        // The midpoint between the walls either side of each row, where both walls were found.
        var across = new Vector3[b - a + 1];
        var reads = new bool[b - a + 1];
        int narrow = 0;
        for (int k = a; k <= b; k++)
        {
            float lo = FreeWidth(route[k], -width, floor[k]), hi = FreeWidth(route[k], width, floor[k]);
            // A side that reached WallProbe has no wall within range, so that row gives no
            // midpoint.
            if (lo >= WallProbe || hi >= WallProbe) continue;
            across[k - a] = route[k] + width * ((hi - lo) * 0.5f);
            reads[k - a] = true;
            narrow++;
        }

        // Walls are used only when at least 60% of rows found both of them.
        if (narrow >= (b - a + 1) * 0.6f)
        {
            // Fit a line through the midpoints, dropping those more than a metre off it, up to
            // three times; the third fit is the one kept.
            bool wallFitFound = false;
            Vector3 wallAxis = axis;
            for (int pass = 0; pass < 3; pass++)
            {
                FitLine(across, 0, b - a, reads, out Vector3 spine, out Vector3 lie);
                if (pass == 2)
                {
                    // The direction from the third fit is kept; an earlier break because fewer
                    // than three points remain leaves the wall line unused.
                    wallAxis = Vector3.Dot(lie, axis) < 0f ? -lie : lie;
                    wallFitFound = true;
                    break;
                }
                int kept = 0;
                for (int n = 0; n <= b - a; n++)
                {
                    if (!reads[n]) continue;
                    Vector3 d = Flat(across[n]) - spine;
                    d -= lie * Vector3.Dot(d, lie);
                    if (d.magnitude > 1f) reads[n] = false; else kept++;
                }
                if (kept < 3) break;
            }

            // A wall line turned more than MaxTurnToWalls from the run's own line is ignored as a
            // misreading.
            if (wallFitFound && Vector3.Angle(wallAxis, axis) <= MaxTurnToWalls) axis = wallAxis;

            width = Vector3.Cross(Vector3.up, axis);

            // Centre the line between the walls: the 90th percentile of the near wall and the
            // 10th percentile of the far wall bound the space every row shares.
            var side = new System.Collections.Generic.List<float>();
            var oppo = new System.Collections.Generic.List<float>();
            for (int k = a; k <= b; k++)
            {
                float at = Vector3.Dot(Flat(route[k]) - mean, width);
                float lo = FreeWidth(route[k], -width, floor[k]), hi = FreeWidth(route[k], width, floor[k]);
                if (lo >= WallProbe || hi >= WallProbe) continue;
                side.Add(at - lo);
                oppo.Add(at + hi);
            }
            if (side.Count >= (b - a + 1) * 0.6f)
            {
                side.Sort();
                oppo.Sort();
                // With 10 wall readings, the near bound is the 10th smallest value and the far
                // bound the 2nd, which discards a stray reading on either side.
                float from = side[Mathf.Min(side.Count - 1, Mathf.FloorToInt(side.Count * 0.9f))];
                float to = oppo[Mathf.FloorToInt(oppo.Count * 0.1f)];
                // If the bounds cross, no shared gap exists and the line is not shifted.
                if (to > from) mean += width * ((from + to) * 0.5f);
            }
        }

        float first = Vector3.Dot(Flat(route[a]) - mean, axis);
        float last = Vector3.Dot(Flat(route[b]) - mean, axis);

        for (int k = a; k <= b; k++)
        {
            // Rows are spread evenly by index between the projections of the run's two ends, not
            // by their own distance along the run.
            Vector3 mid = mean + axis * Mathf.Lerp(first, last, (float)(k - a) / (b - a));

            // The row moves onto the line only if the ground there is close to its own floor and
            // the moved row, at its old height above that ground, is clear of scenery.
            float lift = route[k].y - floor[k];
            Vector3 seat = new Vector3(mid.x, route[k].y, mid.z);
            bool seated;
            float atSeat;
            seated = (Ground(seat, out atSeat) || GroundBelow(seat, 1.5f, out atSeat))
                     && Mathf.Abs(atSeat - floor[k]) <= 0.6f;
            if (seated) { seat.y = atSeat + lift; seated = !Inside(seat); }

            if (legRow[k])
            {
                // A row that cannot be seated keeps its route position but loses its lanes.
                if (!seated) { straightRow[k] = false; continue; }
                centre[k] = seat;
                sideOf[k] = width;
            }
        }
    }

    private static Vector3 Flat(Vector3 p) => new Vector3(p.x, 0f, p.z);

    /// <summary>
    /// Least-squares line through the flattened points <paramref name="a"/>..<paramref name="b"/>
    /// (only those flagged in <paramref name="use"/>, when given): their mean and the line's direction.
    /// </summary>
    private static void FitLine(Vector3[] pts, int a, int b, bool[] use,
                                out Vector3 mean, out Vector3 axis)
    {
        mean = Vector3.zero;
        int n = 0;
        for (int k = a; k <= b; k++)
        {
            if (use != null && !use[k]) continue;
            mean += Flat(pts[k]); n++;
        }
        mean /= Mathf.Max(1, n);

        float xx = 0f, xz = 0f, zz = 0f;
        for (int k = a; k <= b; k++)
        {
            if (use != null && !use[k]) continue;
            Vector3 d = Flat(pts[k]) - mean;
            xx += d.x * d.x;
            xz += d.x * d.z;
            zz += d.z * d.z;
        }
        // This is the principal axis of the 2D covariance, the direction of greatest spread; the
        // result is a unit vector on the XZ plane.
        float theta = 0.5f * Mathf.Atan2(2f * xz, xx - zz);
        axis = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
    }

    /// <summary>
    /// How far from <paramref name="mid"/> along <paramref name="dir"/> a lane still fits, found in
    /// half-metre steps. WallProbe means nothing stopped it within range.
    /// </summary>
    private static float FreeWidth(Vector3 mid, Vector3 dir, float midGround)
    {
        float free = 0f;
        for (float step = 0.5f; step <= WallProbe; step += 0.5f)
        {
            // The last step that fitted is returned, so the result undershoots a wall by up to
            // half a metre.
            if (!Fit(mid, dir, step, true, midGround, out Vector3 at)) return free;
            free = step;
        }
        return WallProbe;
    }

    /// <summary>Whether <paramref name="p"/> overlaps any scenery.</summary>
    private static bool Inside(Vector3 p)
    {
        // ~0 tests every layer; trigger colliders and ignored objects do not count as scenery.
        foreach (var c in Physics.OverlapSphere(p, 0.3f, ~0, QueryTriggerInteraction.Ignore))
            if (!Ignored(c)) return true;
        return false;
    }

    /// <summary>
    /// How many lanes (1, 3 or 5) fit across <paramref name="mid"/> along <paramref name="side"/>;
    /// <paramref name="slots"/> receives the lane positions.
    /// </summary>
    private static int Capacity(Vector3 mid, Vector3 side, float gap, int max, bool grounded, float midGround, Vector3[] slots)
    {
        slots[0] = mid;

        // Three is the floor: without these the course keeps its single coin.
        if (!Fit(mid, side, gap, grounded, midGround, out slots[1])) return 1;
        if (!Fit(mid, side, -gap, grounded, midGround, out slots[2])) return 1;

        // Each wider lane count also needs clear room beyond its outer lanes.
        if (!Fit(mid, side, gap + Margin3, grounded, midGround, out _)) return 1;
        if (!Fit(mid, side, -(gap + Margin3), grounded, midGround, out _)) return 1;

        if (max < 5) return 3;
        if (!Fit(mid, side, 2 * gap, grounded, midGround, out slots[3])) return 3;
        if (!Fit(mid, side, -2 * gap, grounded, midGround, out slots[4])) return 3;

        if (!Fit(mid, side, 2 * gap + Margin5, grounded, midGround, out _)) return 3;
        if (!Fit(mid, side, -(2 * gap + Margin5), grounded, midGround, out _)) return 3;

        return 5;
    }

    /// <summary>
    /// Whether the straight line from <paramref name="a"/> to <paramref name="b"/> crosses any scenery.
    /// </summary>
    private static bool Blocked(Vector3 a, Vector3 b)
    {
        foreach (var h in Physics.RaycastAll(a, b - a, Vector3.Distance(a, b), ~0, QueryTriggerInteraction.Ignore))
            if (!Ignored(h.collider)) return true;
        return false;
    }

    /// <summary>
    /// The ground under <paramref name="coin"/>: the nearest surface within GroundReach below it.
    /// A surface steeper than 60 degrees is not ground, and then there is none.
    /// </summary>
    private static bool Ground(Vector3 coin, out float y)
    {
        // On failure y is left at the coin's height, so callers must check the return value.
        y = coin.y;
        // Starting 0.3 m above the coin finds ground that the coin itself sits slightly below.
        var hits = Physics.RaycastAll(coin + Vector3.up * 0.3f, Vector3.down, 0.3f + GroundReach,
            ~0, QueryTriggerInteraction.Ignore);
        foreach (var h in Sorted(hits))
        {
            if (Ignored(h.collider)) continue;
            // The nearest hit decides: a steep face there means no ground, even if flatter ground
            // lies further down.
            if (h.normal.y < 0.5f) return false;
            y = h.point.y;
            return true;
        }
        return false;
    }

    private static bool Fit(Vector3 mid, Vector3 side, float offset, bool grounded, float midGround, out Vector3 coin)
    {
        coin = mid + side * offset;
        if (Blocked(mid, coin)) return false;
        if (grounded)
        {
            // The same check half a metre above the row's floor, so a low wall is not missed.
            var overhang = new Vector3(0f, midGround + 0.5f - mid.y, 0f);
            if (Blocked(mid + overhang, coin + overhang)) return false;

            // The lane needs ground of its own, within half a metre of the row's floor.
            if (!Ground(coin, out float ahead) && !GroundBelow(coin, 1.5f, out ahead)) return false;

            float drop = ahead - midGround;
            if (Mathf.Abs(drop) > 0.5f) return false;

            // Drops of 0.15 m or less are treated as flat; larger ones move the coin with its
            // ground so it keeps the row's clearance.
            if (Mathf.Abs(drop) > 0.15f) coin.y += drop;

            // Headroom above the lane's ground.
            var elevated = new Vector3(coin.x, ahead, coin.z);
            // A capsule from 0.55 to 1.7 m above the lane's ground must be clear.
            foreach (var pocket in Physics.OverlapCapsule(
                        elevated + Vector3.up * 0.55f, elevated + Vector3.up * 1.7f, 0.3f,
                        ~0, QueryTriggerInteraction.Ignore))
                if (!Ignored(pocket)) { return false; }
        }

        // Ungrounded fits use a wider 0.6 m clearance sphere than grounded ones.
        foreach (var c in Physics.OverlapSphere(coin, grounded ? 0.3f : 0.6f, ~0, QueryTriggerInteraction.Ignore))
            if (!Ignored(c)) return false;
        return true;
    }

    /// <summary>
    /// Like <see cref="Ground"/>, reaching <paramref name="extra"/> metres further down.
    /// </summary>
    private static bool GroundBelow(Vector3 coin, float extra, out float y)
    {
        y = coin.y;
        var hits = Physics.RaycastAll(coin + Vector3.up * 0.3f, Vector3.down, 0.3f + GroundReach + extra,
            ~0, QueryTriggerInteraction.Ignore);
        foreach (var h in Sorted(hits))
        {
            if (Ignored(h.collider)) continue;
            if (h.normal.y < 0.5f) return false;
            y = h.point.y;
            return true;
        }
        return false;
    }

    private static bool Ignored(Collider c)
    {
        // Coins and players are neither obstacles nor ground.
        return c.GetComponentInParent<MapCoin>() != null
            || (c.GetComponentInParent<PlayerController>() != null);
    }

    /// <summary>
    /// Sorted by distance, nearest first; RaycastAll returns its hits in no particular order.
    /// </summary>
    private static RaycastHit[] Sorted(RaycastHit[] hits)
    {
        // The array is sorted in place and returned, not copied.
        System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
        return hits;
    }

}
