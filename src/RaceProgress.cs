using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// How far along the match's race route a point in the world is.
///
/// The route is the <see cref="BeaconNavigator"/>'s beacon chain in its own order, with the
/// goal platform appended last when the scene has one, so the answer agrees with the order
/// the beacons are walked in rather than with their order in the Hierarchy.
///
/// The result is signed: a point behind the first beacon reads as negative, so "closer to
/// the start" is always smaller.
/// </summary>
public static class RaceProgress
{
    static BeaconNavigator _navigator;
    static Vector3[] _points;   // every beacon in chain order, then the goal
    /// <summary>
    /// For example, points 0, 10 and 25 units apart give [0, 10, 35].
    /// </summary>
    static float[] _lengthAt;   // arc length of _points up to index i (so [0] == 0)

    /// <summary>
    /// How far along the route <paramref name="position"/> is, measured in units along the
    /// route from the first beacon — 0 there, rising along the race. Behind the first beacon
    /// it is minus the straight-line distance to that beacon. Without a route in the scene
    /// it is the position's height.
    /// </summary>
    public static float Of(Vector3 position)
    {
        if (!EnsureRoute())
        {
            // No route in the scene: height is the only measure left.
            return position.y;
        }

        // The nearest piece of the route rather than the nearest beacon, so a player
        // standing between beacons reads as between them instead of as AT the one behind.
        int best = 0;
        float bestT = 0f;
        float bestRaw = 0f;
        float bestDist = float.MaxValue;

        // Each leg runs from one point to the next, so n points give n - 1 legs; EnsureRoute
        // guarantees at least two.
        for (int i = 0; i < _points.Length - 1; i++)
        {
            var a = _points[i];
            var leg = _points[i + 1] - a;

            // The unclamped projection, kept as well as the clamped one: it is what tells a
            // position off the start of the route apart from one standing on it.
            var raw = Vector3.Dot(position - a, leg) / Mathf.Max(leg.sqrMagnitude, 0.0001f);
            var t = Mathf.Clamp01(raw);

            var off = position - (a + leg * t);
            // Vertical distance counts double, so a leg directly overhead loses to one at the same
            // height.
            off.y *= 2f; // height differences weigh double
            var d = off.sqrMagnitude;

            // Strictly smaller wins, so on a tie the earlier leg keeps the match.
            if (d >= bestDist)
            {
                continue;
            }

            bestDist = d;
            best = i;
            bestT = t;
            bestRaw = raw;
        }

        // Behind the first beacon: negative, by the straight-line distance to it.
        if (best == 0 && bestRaw <= 0f)
        {
            return -Vector3.Distance(position, _points[0]);
        }

        // Arc length along the matched leg: 40% of the way along a leg from 10 to 35 gives 10 +
        // 0.4 * 25 = 20.
        return Mathf.Lerp(_lengthAt[best], _lengthAt[best + 1], bestT);
    }

    /// <summary>
    /// Resolves the scene's route once and keeps it while its navigator lives.
    /// </summary>
    static bool EnsureRoute()
    {
        // A destroyed navigator compares equal to null in Unity, which is what forces the route to
        // be resolved again after a scene change.
        if (_navigator != null && _points != null)
        {
            return true;
        }

        // A scene swap leaves these pointing at the old scene.
        _points = null;
        _navigator = Object.FindAnyObjectByType<BeaconNavigator>();

        var chain = _navigator != null ? _navigator.chain : null;
        if (chain == null || chain.Length == 0)
        {
            return false;
        }

        var goal = Object.FindAnyObjectByType<VPlatformGoal>();

        var pts = new List<Vector3>(chain.Length + 1);
        foreach (var b in chain)
        {
            // Missing beacons in the chain are skipped instead of breaking the route.
            if (b != null)
            {
                pts.Add(b.transform.position);
            }
        }

        // The beacons first, the goal last. A scene without a goal ends at the last beacon.
        if (goal != null)
        {
            pts.Add(goal.transform.position);
        }

        // Fewer than two points make no leg to measure along, so the caller falls back to height.
        if (pts.Count < 2)
        {
            return false;
        }

        _points = pts.ToArray();
        _lengthAt = new float[_points.Length];
        for (int i = 1; i < _points.Length; i++)
        {
            _lengthAt[i] = _lengthAt[i - 1] + Vector3.Distance(_points[i - 1], _points[i]);
        }

        return true;
    }
}
