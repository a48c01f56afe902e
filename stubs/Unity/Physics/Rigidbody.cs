// Stand-in for UnityEngine.Rigidbody and its enums: a dynamic body integrates gravity, damping and its
// velocity each fixed step and is pushed out of the colliders it runs into (see PhysicsWorld); a kinematic
// body is moved by scripts (or a KCC PhysicsMover) and only counts for contacts.
using System;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }
    public enum CollisionDetectionMode { Continuous = 1 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotation = 112,
    }

    public partial class Rigidbody : Component
    {
        Vector3 _velocity;
        bool _kinematic;
        internal bool _sleeping;
        internal float _stillTime;

        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public bool isKinematic { get => _kinematic; set { _kinematic = value; WakeUp(); } }
        public Vector3 linearVelocity { get => _velocity; set { _velocity = value; WakeUp(); } }

        public void WakeUp() { _sleeping = false; _stillTime = 0f; }

        internal Vector3 Velocity { get => _velocity; set => _velocity = value; }
        internal bool IsDynamic => !_kinematic;

        internal override void OnEngineEnable() => PhysicsWorld.Add(this);
        internal override void OnEngineDisable() => PhysicsWorld.Remove(this);
        internal override void OnEngineDestroy() => PhysicsWorld.Remove(this);
    }
}
