// Stand-in for UnityEngine.Physics scene queries (raycasts, sphere/capsule casts, overlaps), RaycastHit,
// LayerMask (with a fixed layer table) and QueryTriggerInteraction: every query tests the live colliders'
// world shapes, honouring layer masks, triggers, enabled state and active GameObjects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
        /// <summary>
        /// Always the collider's own transform in this stub; Unity gives the transform of the
        /// collider's attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => _collider != null ? _collider.transform : null;
    }

    public partial struct LayerMask
    {
        int _mask;
        public int value { get => _mask; set => _mask = value; }
        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };

        // The project's layers: Unity's built-in ones and the ones the scripts name.
        static readonly string[] s_names = MakeNames();
        static string[] MakeNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[6] = "Player"; n[7] = "CharacterMesh"; n[8] = "LocalCharacterMesh";
            return n;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++) if (s_names[i] != null && s_names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            if (layerNames == null) return 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // ---- raycasts ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>
        /// Hits come back sorted nearest first because All sorts them by distance; Unity's
        /// RaycastAll leaves the order of its results undefined.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => All(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        /// <summary>
        /// The buffer is filled nearest first and cut off at its length; Unity also truncates at
        /// the buffer length but does not define the order of the results.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(All(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        // ---- sphere and capsule casts ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => All(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(WorldShape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(WorldShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(WorldShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();

        // ---- shared query machinery (also used by CharacterController and the KCC motor) ----
        internal static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c == null || !c.IsLive) return false;
            if (((1 << c.gameObject.layer) & layerMask) == 0) return false;
            if (c.isTrigger && !(q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers))) return false;
            return true;
        }

        // Casts a capsule core p0-p1 of radius r (a ray when r == 0 and p0 == p1) against one collider.
        // Colliders the query starts inside are reported with distance 0, point zero and normal -direction
        // when includeStartOverlaps is set (as the *All sweeps do), and skipped otherwise.
        internal static bool CastOne(Collider c, Vector3 p0, Vector3 p1, float r, Vector3 dir, float maxDist, bool includeStartOverlaps, out RaycastHit hit)
        {
            hit = default;
            if (!c.TryGetShape(out var s)) return false;
            // Every cast stops at 100000 units, even when maxDistance is infinite, so a collider
            // farther away is missed; an infinite cast in Unity reaches any distance.
            float dist = Math.Min(maxDist, 1e5f);
            if (!Geom.SweptBounds(p0, p1, r, dir, dist).Intersects(s.Bounds)) return false;
            if (r <= 0f && (p1 - p0).sqrMagnitude < 1e-12f)
            {
                if (!s.Ray(p0, dir, dist, out float t, out Vector3 n)) return false;
                hit = new RaycastHit { _collider = c, point = p0 + dir * t, normal = n, distance = t };
                return true;
            }
            var res = Geom.Cast(s, p0, p1, r, dir, dist, out float tt, out Vector3 point, out Vector3 normal);
            if (res == CastResult.Miss) return false;
            if (res == CastResult.StartOverlap)
            {
                if (!includeStartOverlaps) return false;
                hit = new RaycastHit { _collider = c, point = Vector3.zero, normal = -dir, distance = 0f };
                return true;
            }
            hit = new RaycastHit { _collider = c, point = point, normal = normal, distance = tt };
            return true;
        }

        internal static List<RaycastHit> All(Vector3 p0, Vector3 p1, float r, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool includeStartOverlaps, Func<Collider, bool> filter = null)
        {
            var list = new List<RaycastHit>();
            float m = direction.magnitude;
            if (m < 1e-9f || maxDistance < 0f) return list;
            Vector3 dir = direction / m;
            foreach (var c in PhysicsWorld.Colliders())
            {
                if (!Accepts(c, layerMask, q) || (filter != null && !filter(c))) continue;
                if (CastOne(c, p0, p1, r, dir, maxDistance, includeStartOverlaps, out var h)) list.Add(h);
            }
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }

        internal static bool Nearest(Vector3 p0, Vector3 p1, float r, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hit, Func<Collider, bool> filter = null)
        {
            var l = All(p0, p1, r, direction, maxDistance, layerMask, q, false, filter);
            hit = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }

        internal static List<Collider> Overlap(in WorldShape shape, int layerMask, QueryTriggerInteraction q, Func<Collider, bool> filter = null)
        {
            var list = new List<Collider>();
            Bounds b = shape.Bounds;
            foreach (var c in PhysicsWorld.Colliders())
            {
                if (!Accepts(c, layerMask, q) || (filter != null && !filter(c))) continue;
                if (!c.TryGetShape(out var s) || !b.Intersects(s.Bounds)) continue;
                if (WorldShape.Overlaps(shape, s)) list.Add(c);
            }
            return list;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }
}
