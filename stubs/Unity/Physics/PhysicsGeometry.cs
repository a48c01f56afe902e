// Stand-in for the physics engine's collision geometry (PhysX inside Unity): world-space collider shapes
// (oriented boxes, and capsules whose core is a segment; a sphere is a capsule with one point) and the plain
// tests the queries and the simulation run on: closest points, overlap, penetration, ray and swept casts.
using System;

namespace UnityEngine
{
    internal enum ShapeKind { Box, Capsule }

    internal struct WorldShape
    {
        public ShapeKind Kind;
        public Vector3 Center, AxisX, AxisY, AxisZ, Half; // box
        public Vector3 A, B; public float Radius;         // capsule core segment and radius

        public static WorldShape Box(Vector3 center, Quaternion rot, Vector3 half) => new WorldShape
        {
            Kind = ShapeKind.Box, Center = center, Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)),
            AxisX = rot * Vector3.right, AxisY = rot * Vector3.up, AxisZ = rot * Vector3.forward,
        };
        public static WorldShape Capsule(Vector3 a, Vector3 b, float radius) => new WorldShape
        {
            Kind = ShapeKind.Capsule, A = a, B = b, Radius = Math.Max(0f, radius), Center = (a + b) * 0.5f,
        };
        public static WorldShape Sphere(Vector3 c, float radius) => Capsule(c, c, radius);

        public Bounds Bounds
        {
            get
            {
                if (Kind == ShapeKind.Capsule)
                {
                    var r = new Vector3(Radius, Radius, Radius);
                    var b = new Bounds(A, Vector3.zero);
                    b.SetMinMax(Vector3.Min(A, B) - r, Vector3.Max(A, B) + r);
                    return b;
                }
                var e = new Vector3(
                    Math.Abs(AxisX.x) * Half.x + Math.Abs(AxisY.x) * Half.y + Math.Abs(AxisZ.x) * Half.z,
                    Math.Abs(AxisX.y) * Half.x + Math.Abs(AxisY.y) * Half.y + Math.Abs(AxisZ.y) * Half.z,
                    Math.Abs(AxisX.z) * Half.x + Math.Abs(AxisY.z) * Half.y + Math.Abs(AxisZ.z) * Half.z);
                return new Bounds(Center, e * 2f);
            }
        }

        Vector3 Axis(int i) => i == 0 ? AxisX : i == 1 ? AxisY : AxisZ;
        float HalfOf(int i) => i == 0 ? Half.x : i == 1 ? Half.y : Half.z;

        // Closest point of the solid to p (p itself when inside), as Collider.ClosestPoint answers.
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (Kind == ShapeKind.Box) return BoxClosest(p);
            Vector3 q = Geom.ClosestOnSegment(A, B, p);
            Vector3 d = p - q;
            float m = d.magnitude;
            return m <= Radius ? p : q + d * (Radius / m);
        }

        public Vector3 BoxClosest(Vector3 p)
        {
            Vector3 d = p - Center;
            float x = Mathf.Clamp(Vector3.Dot(d, AxisX), -Half.x, Half.x);
            float y = Mathf.Clamp(Vector3.Dot(d, AxisY), -Half.y, Half.y);
            float z = Mathf.Clamp(Vector3.Dot(d, AxisZ), -Half.z, Half.z);
            return Center + AxisX * x + AxisY * y + AxisZ * z;
        }

        // Distance between a query capsule (core p0-p1, radius r) and this shape; negative or zero when they touch.
        // x: closest point on the query core, onShape: the matching point on this shape's surface,
        // normal: from the shape toward the query.
        public float Distance(Vector3 p0, Vector3 p1, float r, out Vector3 x, out Vector3 onShape, out Vector3 normal)
        {
            if (Kind == ShapeKind.Capsule)
            {
                Geom.SegmentSegment(p0, p1, A, B, out x, out Vector3 c2);
                Vector3 d = x - c2;
                float m = d.magnitude;
                normal = m > 1e-6f ? d / m : Vector3.up;
                onShape = c2 + normal * Radius;
                return m - Radius - r;
            }
            x = Geom.SegmentBoxClosest(this, p0, p1);
            onShape = BoxClosest(x);
            Vector3 dd = x - onShape;
            float mm = dd.magnitude;
            normal = mm > 1e-6f ? dd / mm : Vector3.up;
            return mm - r;
        }

        // Push-out of a query capsule from this shape: direction to move the query and depth.
        public bool Penetration(Vector3 p0, Vector3 p1, float r, out Vector3 dir, out float depth)
        {
            float dist = Distance(p0, p1, r, out Vector3 x, out _, out Vector3 n);
            dir = Vector3.zero; depth = 0f;
            if (dist >= 0f) return false;
            if (Kind == ShapeKind.Capsule || (x - BoxClosest(x)).sqrMagnitude > 1e-10f)
            {
                dir = n; depth = -dist; return true;
            }
            // The core reaches inside the box: the least push along a box axis that clears box + radius.
            depth = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = Axis(i);
                float s0 = Vector3.Dot(p0 - Center, ax), s1 = Vector3.Dot(p1 - Center, ax);
                float lo = Math.Min(s0, s1), hi = Math.Max(s0, s1), h = HalfOf(i) + r;
                float up = h - lo, down = hi + h;
                if (up < depth) { depth = up; dir = ax; }
                if (down < depth) { depth = down; dir = -ax; }
            }
            return true;
        }

        // Separating-axis test between two boxes; dir pushes this box out of the other.
        public static bool BoxBox(in WorldShape a, in WorldShape b, out Vector3 dir, out float depth)
        {
            dir = Vector3.zero; depth = float.MaxValue;
            Span<Vector3> axes = stackalloc Vector3[15];
            int n = 0;
            for (int i = 0; i < 3; i++) axes[n++] = a.Axis(i);
            for (int i = 0; i < 3; i++) axes[n++] = b.Axis(i);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 c = Vector3.Cross(a.Axis(i), b.Axis(j));
                    if (c.sqrMagnitude > 1e-8f) axes[n++] = c.normalized;
                }
            Vector3 t = b.Center - a.Center;
            for (int k = 0; k < n; k++)
            {
                Vector3 L = axes[k];
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(a.Axis(i), L)) * a.HalfOf(i); rb += Math.Abs(Vector3.Dot(b.Axis(i), L)) * b.HalfOf(i); }
                float d = Vector3.Dot(t, L);
                float o = ra + rb - Math.Abs(d);
                if (o <= 0f) return false;
                if (o < depth) { depth = o; dir = d > 0f ? -L : L; }
            }
            return true;
        }

        // Push-out of shape a from shape b (any pair).
        public static bool Penetration(in WorldShape a, in WorldShape b, out Vector3 dir, out float depth)
        {
            if (a.Kind == ShapeKind.Box && b.Kind == ShapeKind.Box) return BoxBox(a, b, out dir, out depth);
            if (a.Kind == ShapeKind.Capsule) return b.Penetration(a.A, a.B, a.Radius, out dir, out depth);
            bool hit = a.Penetration(b.A, b.B, b.Radius, out dir, out depth);
            dir = -dir;
            return hit;
        }

        public static bool Overlaps(in WorldShape a, in WorldShape b, float margin = 0f)
        {
            if (a.Kind == ShapeKind.Box && b.Kind == ShapeKind.Box)
            {
                if (margin == 0f) return BoxBox(a, b, out _, out _);
                var g = b; g.Half += new Vector3(margin, margin, margin);
                return BoxBox(a, g, out _, out _);
            }
            if (a.Kind == ShapeKind.Capsule) return b.Distance(a.A, a.B, a.Radius, out _, out _, out _) <= margin;
            return a.Distance(b.A, b.B, b.Radius, out _, out _, out _) <= margin;
        }

        // Ray against the solid; hits from outside only.
        public bool Ray(Vector3 o, Vector3 dir, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (Kind == ShapeKind.Box)
            {
                Vector3 d = o - Center;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                Vector3 nmin = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = Axis(i);
                    float p = Vector3.Dot(d, ax), v = Vector3.Dot(dir, ax), h = HalfOf(i);
                    if (Math.Abs(v) < 1e-9f) { if (p < -h || p > h) return false; continue; }
                    float t1 = (-h - p) / v, t2 = (h - p) / v;
                    Vector3 n1 = -ax;
                    if (t1 > t2) { (t1, t2) = (t2, t1); n1 = ax; }
                    if (t1 > tmin) { tmin = t1; nmin = n1; }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) return false;
                }
                if (tmin < 0f || tmin > maxDist) return false;
                t = tmin; normal = nmin; return true;
            }
            return Geom.Cast(this, o, o, 0f, dir, maxDist, out t, out _, out normal) == CastResult.Hit;
        }
    }

    internal enum CastResult { Miss, Hit, StartOverlap }

    internal static class Geom
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
            return a + ab * t;
        }

        public static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-12f && e < 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        // Point of segment p0-p1 nearest to the box: the squared distance is convex along the segment,
        // so a golden-section search finds it.
        public static Vector3 SegmentBoxClosest(in WorldShape box, Vector3 p0, Vector3 p1)
        {
            if ((p1 - p0).sqrMagnitude < 1e-12f) return p0;
            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = SqrDistanceToBox(box, Vector3.LerpUnclamped(p0, p1, x1)), f2 = SqrDistanceToBox(box, Vector3.LerpUnclamped(p0, p1, x2));
            for (int i = 0; i < 32; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = SqrDistanceToBox(box, Vector3.LerpUnclamped(p0, p1, x1)); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = SqrDistanceToBox(box, Vector3.LerpUnclamped(p0, p1, x2)); }
            }
            float best = (lo + hi) * 0.5f, fb = SqrDistanceToBox(box, Vector3.LerpUnclamped(p0, p1, best));
            if (SqrDistanceToBox(box, p0) < fb) { best = 0f; fb = SqrDistanceToBox(box, p0); }
            if (SqrDistanceToBox(box, p1) < fb) best = 1f;
            return Vector3.LerpUnclamped(p0, p1, best);
        }

        static float SqrDistanceToBox(in WorldShape box, Vector3 p) => (p - box.BoxClosest(p)).sqrMagnitude;

        const float Eps = 5e-4f;

        // Sweeps a capsule (core p0-p1, radius r; a sphere or a ray when p0 == p1) along unit dir by
        // conservative advancement: each step moves by the current clearance, which can never pass through.
        public static CastResult Cast(in WorldShape s, Vector3 p0, Vector3 p1, float r, Vector3 dir, float maxDist,
                                      out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = Vector3.zero; normal = -dir;
            float d = s.Distance(p0, p1, r, out _, out point, out normal);
            if (d <= 0f) return CastResult.StartOverlap;
            // Each step moves by the current clearance but by at least Eps (0.0005). A sweep that
            // needs more than 2000 steps gives Miss even when the shape lies within maxDist, and a
            // hit is reported once the clearance falls under Eps, so the distance can stop short
            // of contact by up to that much. Unity's sweeps have no step limit.
            for (int i = 0; i < 2000; i++)
            {
                if (d < Eps) return CastResult.Hit;
                t += Math.Max(d, Eps);
                if (t > maxDist) return CastResult.Miss;
                Vector3 off = dir * t;
                d = s.Distance(p0 + off, p1 + off, r, out _, out point, out normal);
                if (d <= 0f) { t = Math.Max(0f, t + d); return CastResult.Hit; }
            }
            return CastResult.Miss;
        }

        public static Bounds SweptBounds(Vector3 p0, Vector3 p1, float r, Vector3 dir, float dist)
        {
            Vector3 rr = new Vector3(r, r, r);
            Vector3 end = dir * (float.IsInfinity(dist) ? 1e6f : dist);
            Vector3 mn = Vector3.Min(Vector3.Min(p0, p1), Vector3.Min(p0 + end, p1 + end)) - rr;
            Vector3 mx = Vector3.Max(Vector3.Max(p0, p1), Vector3.Max(p0 + end, p1 + end)) + rr;
            var b = new Bounds(p0, Vector3.zero);
            b.SetMinMax(mn, mx);
            return b;
        }
    }
}
