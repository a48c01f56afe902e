// Stand-in for the physics simulation step Unity runs after FixedUpdate, plus Collision and ContactPoint:
// dynamic Rigidbodies integrate and are pushed out of what they hit, then OnTrigger*/OnCollision*
// Enter/Stay/Exit messages go to both GameObjects (and a rigidbody's own GameObject) of every touching pair,
// by Unity's rules: trigger pairs need a body (Rigidbody, CharacterController or a KCC motor's capsule) on one side,
// collision pairs a non-kinematic Rigidbody. Hooked on EngineLoop.FixedStepPhysics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct ContactPoint
    {
        public Vector3 point { get; internal set; }
    }

    public partial class Collision
    {
        internal ContactPoint[] _contacts = Array.Empty<ContactPoint>();
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    internal static class PhysicsWorld
    {
        static readonly List<Collider> s_colliders = new List<Collider>();
        static readonly HashSet<Collider> s_colliderSet = new HashSet<Collider>();
        static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        struct Contact { public Collider A, B; public bool Trigger; public Vector3 Point, Normal; public float Depth; }
        static Dictionary<(int, int), Contact> s_contacts = new Dictionary<(int, int), Contact>();
        // Velocity of a body relative to what it hit, before the hit changed it (for Collision.relativeVelocity).
        static readonly Dictionary<(int, int), Vector3> s_impacts = new Dictionary<(int, int), Vector3>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install()
        {
            EngineLoop.FixedStepPhysics += Step;
            EngineLoop.PrimitiveFactory += Collider.AddPrimitiveCollider;
            EngineLoop.ResetHooks += Reset;
        }

        static void Reset()
        {
            s_colliders.Clear(); s_colliderSet.Clear(); s_bodies.Clear(); s_contacts.Clear();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Physics.queriesHitTriggers = true;
        }

        internal static void Add(Collider c) { if (s_colliderSet.Add(c)) s_colliders.Add(c); }
        internal static void Remove(Collider c) { if (s_colliderSet.Remove(c)) s_colliders.Remove(c); }
        internal static void Add(Rigidbody b) { if (!s_bodies.Contains(b)) s_bodies.Add(b); }
        internal static void Remove(Rigidbody b) => s_bodies.Remove(b);

        // Snapshot of the registered colliders (queries may run while messages add or remove some).
        internal static Collider[] Colliders() => s_colliders.ToArray();

        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            s_impacts.Clear();
            var cols = new List<Collider>();
            foreach (var c in s_colliders) if (c.IsLive) cols.Add(c);
            var rbOf = new Dictionary<Collider, Rigidbody>();
            foreach (var c in cols) rbOf[c] = c.attachedRigidbody;

            foreach (var rb in s_bodies.ToArray())
                if (rb != null && !rb._destroyed && rb.gameObject.activeInHierarchy && rb.IsDynamic) Integrate(rb, dt, cols, rbOf);

            FindContacts(cols, rbOf);
        }

        static bool IsBody(Collider c, Dictionary<Collider, Rigidbody> rbOf)
            => (rbOf.TryGetValue(c, out var rb) && rb != null) || c is CharacterController
               || (c is CapsuleCollider && c.GetComponent<KinematicCharacterController.KinematicCharacterMotor>() != null);

        static bool IsDynamicBody(Collider c, Dictionary<Collider, Rigidbody> rbOf)
            => rbOf.TryGetValue(c, out var rb) && rb != null && rb.IsDynamic;

        // ---- dynamic bodies ----
        static void Integrate(Rigidbody rb, float dt, List<Collider> cols, Dictionary<Collider, Rigidbody> rbOf)
        {
            if (rb._sleeping) return;
            Vector3 v = rb.Velocity;
            if (rb.useGravity) v += Physics.gravity * dt;
            if (rb.linearDamping > 0f) v *= 1f / (1f + rb.linearDamping * dt);
            v = Constrain(v, rb.constraints);
            Transform t = rb.transform;
            // Only the position is integrated. Rotation and angular velocity are never applied,
            // and Constrain clears only the FreezePosition axes, whereas Unity's Rigidbody also
            // turns under its angular velocity.
            t.position += v * dt;

            // Push the body's own solid colliders out of every other solid collider it now overlaps.
            for (int iter = 0; iter < 3; iter++)
            {
                bool any = false;
                foreach (var own in cols)
                {
                    if (own.isTrigger || rbOf[own] != rb || !own.TryGetShape(out var a)) continue;
                    Bounds ab = a.Bounds;
                    foreach (var other in cols)
                    {
                        if (other.isTrigger || rbOf[other] == rb || !other.TryGetShape(out var b)) continue;
                        if (!ab.Intersects(b.Bounds)) continue;
                        if (!WorldShape.Penetration(a, b, out Vector3 n, out float depth) || depth <= 1e-5f) continue;
                        Rigidbody orb = rbOf[other];
                        bool shared = orb != null && orb.IsDynamic && !orb._sleeping;
                        // The push-out and the velocity change are split evenly between two awake
                        // dynamic bodies whatever their masses; Unity's solver weights this split
                        // by mass.
                        Vector3 push = n * (shared ? depth * 0.5f : depth);
                        t.position += Constrain(push, rb.constraints);
                        if (shared) orb.transform.position -= push;
                        Vector3 rel = v - (orb != null ? orb.Velocity : Vector3.zero);
                        s_impacts[Key(own, other)] = rel;
                        float vn = Vector3.Dot(rel, n);
                        if (vn < 0f)
                        {
                            float e = Combine(Bounce(own), Bounce(other), own, other, true);
                            float mu = Combine(Friction(own), Friction(other), own, other, false);
                            Vector3 dvn = -(1f + e) * vn * n;
                            Vector3 vt = rel - vn * n;
                            float vtm = vt.magnitude;
                            Vector3 dvt = vtm > 1e-6f ? -vt * Math.Min(1f, mu * dvn.magnitude / vtm) : Vector3.zero;
                            Vector3 dv = dvn + dvt;
                            if (shared) { dv *= 0.5f; orb.Velocity -= dv; }
                            v += dv;
                        }
                        own.TryGetShape(out a);
                        ab = a.Bounds;
                        any = true;
                    }
                }
                if (!any) break;
            }
            v = Constrain(v, rb.constraints);
            rb.Velocity = v;
            // A body that stays still for a while falls asleep until something wakes it.
            if (v.sqrMagnitude < 0.0025f) { rb._stillTime += dt; if (rb._stillTime > 0.5f) { rb._sleeping = true; rb.Velocity = Vector3.zero; } }
            else rb._stillTime = 0f;
        }

        static Vector3 Constrain(Vector3 v, RigidbodyConstraints c)
        {
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            return v;
        }

        static float Bounce(Collider c) => c.sharedMaterial != null ? c.sharedMaterial.bounciness : 0f;
        static float Friction(Collider c) => c.sharedMaterial != null ? c.sharedMaterial.dynamicFriction : 0.6f;
        static float Combine(float x, float y, Collider a, Collider b, bool bounce)
        {
            PhysicsMaterialCombine ma = a.sharedMaterial == null ? PhysicsMaterialCombine.Average : bounce ? a.sharedMaterial.bounceCombine : a.sharedMaterial.frictionCombine;
            PhysicsMaterialCombine mb = b.sharedMaterial == null ? PhysicsMaterialCombine.Average : bounce ? b.sharedMaterial.bounceCombine : b.sharedMaterial.frictionCombine;
            var m = (PhysicsMaterialCombine)Math.Max((int)ma, (int)mb); // Unity's priority: Maximum > Minimum > Multiply > Average
            switch (m)
            {
                case PhysicsMaterialCombine.Minimum: return Math.Min(x, y);
                case PhysicsMaterialCombine.Maximum: return Math.Max(x, y);
                case PhysicsMaterialCombine.Multiply: return x * y;
                default: return (x + y) * 0.5f;
            }
        }

        // ---- contacts and messages ----
        static void FindContacts(List<Collider> cols, Dictionary<Collider, Rigidbody> rbOf)
        {
            var shapes = new Dictionary<Collider, WorldShape>();
            var bounds = new Dictionary<Collider, Bounds>();
            foreach (var c in cols) if (c.TryGetShape(out var s)) { shapes[c] = s; bounds[c] = s.Bounds; }

            var now = new Dictionary<(int, int), Contact>();
            foreach (var a in cols)
            {
                if (!shapes.ContainsKey(a) || !IsBody(a, rbOf)) continue;
                foreach (var b in cols)
                {
                    if (a == b || !shapes.ContainsKey(b)) continue;
                    var key = Key(a, b);
                    if (now.ContainsKey(key)) continue;
                    Rigidbody ra = rbOf[a], rb = rbOf[b];
                    if (ra != null && ra == rb) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && !IsDynamicBody(a, rbOf) && !IsDynamicBody(b, rbOf)) continue;
                    float margin = trigger ? 0f : 0.01f;
                    Bounds ba = bounds[a], bb = bounds[b];
                    if (margin > 0f) ba.Expand(margin * 2f);
                    if (!ba.Intersects(bb)) continue;
                    WorldShape sa = shapes[a], sb = shapes[b];
                    if (!WorldShape.Overlaps(sa, sb, margin)) continue;
                    var ct = new Contact { A = a, B = b, Trigger = trigger };
                    if (!trigger)
                    {
                        WorldShape.Penetration(sa, sb, out ct.Normal, out ct.Depth);
                        Vector3 pb = sb.ClosestPoint(sa.Center);
                        ct.Point = pb;
                        if (ct.Normal == Vector3.zero) { Vector3 d = sa.Center - pb; ct.Normal = d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.up; }
                    }
                    now[key] = ct;
                }
            }

            var prev = s_contacts;
            s_contacts = now;
            var sends = new List<(Contact c, string phase)>();
            foreach (var kv in now) sends.Add((kv.Value, prev.TryGetValue(kv.Key, out var p) && p.Trigger == kv.Value.Trigger ? "Stay" : "Enter"));
            foreach (var kv in prev)
            {
                if (now.TryGetValue(kv.Key, out var n) && n.Trigger == kv.Value.Trigger) continue;
                // Unity sends no Exit when one side was disabled or destroyed; only a real separation ends with Exit.
                if (kv.Value.A.IsLive && kv.Value.B.IsLive) sends.Add((kv.Value, "Exit"));
            }
            foreach (var (c, phase) in sends) Send(c, phase, rbOf);
        }

        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        static void Send(Contact c, string phase, Dictionary<Collider, Rigidbody> rbOf)
        {
            if (c.Trigger)
            {
                string msg = "OnTrigger" + phase;
                SendTo(c.A, msg, c.B, rbOf);
                SendTo(c.B, msg, c.A, rbOf);
                return;
            }
            string cm = "OnCollision" + phase;
            SendTo(c.A, cm, MakeCollision(c.A, c.B, c.Point, c.Normal, rbOf), rbOf);
            SendTo(c.B, cm, MakeCollision(c.B, c.A, c.Point, -c.Normal, rbOf), rbOf);
        }

        static void SendTo(Collider self, string msg, object arg, Dictionary<Collider, Rigidbody> rbOf)
        {
            if (self == null || self._destroyed || self.gameObject == null) return;
            GameObject go = self.gameObject;
            EngineLoop.SendPhysicsMessage(go, msg, arg);
            Rigidbody rb = rbOf.TryGetValue(self, out var r) ? r : null;
            if (rb != null && !rb._destroyed && rb.gameObject != go) EngineLoop.SendPhysicsMessage(rb.gameObject, msg, arg);
        }

        /// <summary>
        /// Each Collision carries exactly one contact point, and both sides get the same one: the
        /// point of B's shape closest to A's center. Unity can report several contact points for
        /// one pair.
        /// </summary>
        static Collision MakeCollision(Collider self, Collider other, Vector3 point, Vector3 normal, Dictionary<Collider, Rigidbody> rbOf)
        {
            Rigidbody rs = rbOf.TryGetValue(self, out var a) ? a : null, ro = rbOf.TryGetValue(other, out var b) ? b : null;
            Vector3 vs = rs != null ? rs.Velocity : Vector3.zero, vo = ro != null ? ro.Velocity : Vector3.zero;
            Vector3 rel = vs - vo;
            if (s_impacts.TryGetValue(Key(self, other), out var hit)) rel = rs != null && rs.IsDynamic ? hit : -hit;
            return new Collision
            {
                relativeVelocity = rel,
                _contacts = new[] { new ContactPoint { point = point } },
            };
        }
    }
}
