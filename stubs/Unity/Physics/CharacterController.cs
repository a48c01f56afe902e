// Stand-in for UnityEngine.CharacterController and CollisionFlags: an upright capsule collider whose Move
// sweeps against the solid colliders and slides along what it hits, reporting isGrounded and the sides hit.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public partial class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }

        internal override bool TryGetShape(out WorldShape shape) { shape = LocalCapsule(center, radius, height, 1); return true; }

        /// <summary>
        /// This Move has no stepOffset, slopeLimit or minMoveDistance, so it neither climbs steps
        /// nor refuses steep slopes, and it acts on even the smallest motion; Unity's
        /// CharacterController applies all three.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            CollisionFlags flags = CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position, pos = start;
            TryGetShape(out var shape);
            Vector3 off = shape.A - start, offB = shape.B - start;
            float r = shape.Radius;
            Func<Collider, bool> notSelf = c => !c.transform.IsChildOf(t);
            Vector3 remaining = motion;
            for (int i = 0; i < 4 && remaining.sqrMagnitude > 1e-12f; i++)
            {
                float len = remaining.magnitude;
                Vector3 dir = remaining / len;
                if (!Physics.Nearest(pos + off, pos + offB, r, dir, len + skinWidth, Physics.AllLayers, QueryTriggerInteraction.Ignore, out var hit, notSelf))
                {
                    pos += remaining;
                    break;
                }
                float move = Math.Max(0f, hit.distance - skinWidth);
                pos += dir * move;
                Vector3 n = hit.normal;
                // Unity's rule: contacts on the lower cap are Below, on the upper cap Above, else Sides.
                float lo = Math.Min((pos + off).y, (pos + offB).y), hi = Math.Max((pos + off).y, (pos + offB).y);
                if (hit.point.y <= lo + 1e-4f) flags |= CollisionFlags.Below;
                else if (hit.point.y >= hi - 1e-4f) flags |= CollisionFlags.Above;
                else flags |= CollisionFlags.Sides;
                remaining = Vector3.ProjectOnPlane(dir * (len - move), n);
            }
            // Step out of anything the capsule still sinks into.
            for (int i = 0; i < 3; i++)
            {
                bool pushed = false;
                foreach (var c in Physics.Overlap(WorldShape.Capsule(pos + off, pos + offB, r), Physics.AllLayers, QueryTriggerInteraction.Ignore, notSelf))
                {
                    if (!c.TryGetShape(out var s) || !s.Penetration(pos + off, pos + offB, r, out Vector3 d, out float depth)) continue;
                    pos += d * depth;
                    if (d.y > 0.7f) flags |= CollisionFlags.Below;
                    pushed = true;
                }
                if (!pushed) break;
            }
            t.position = pos;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }
}
