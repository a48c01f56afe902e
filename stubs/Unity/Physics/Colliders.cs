// Stand-in for UnityEngine's 3D collider components (Collider, BoxCollider, SphereCollider, CapsuleCollider,
// MeshCollider, TerrainCollider) and PhysicsMaterial: each collider gives its world shape and bounds from its
// transform; live colliders (GameObject active in hierarchy) are registered with the physics world.
using System;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public partial class Collider : Component
    {
        // GameObject.CreatePrimitive gives the primitive its collider, as the engine does.
        internal static void AddPrimitiveCollider(GameObject go, PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default:
                    var mf = go.GetComponent<MeshFilter>();
                    go.AddComponent<MeshCollider>().sharedMesh = mf != null && mf.sharedMesh != null ? mf.sharedMesh : Mesh.Primitive(type);
                    break;
            }
        }

        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>
        /// Here bounds is taken from the shape whether or not the collider is enabled or its
        /// GameObject is active, whereas Unity returns an empty bounding box for a disabled
        /// collider or an inactive object.
        /// </summary>
        public Bounds bounds => TryGetShape(out var s) ? s.Bounds : new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => TryGetShape(out var s) ? s.ClosestPoint(position) : position;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !TryGetShape(out var s)) return false;
            Vector3 dir = ray.direction.normalized;
            if (!s.Ray(ray.origin, dir, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { point = ray.origin + dir * t, normal = n, distance = t, _collider = this };
            return true;
        }

        // World-space shape of the collider; false when it has none (e.g. a MeshCollider without a mesh).
        internal virtual bool TryGetShape(out WorldShape shape) { shape = default; return false; }

        // True while the collider takes part in queries and contacts.
        internal bool IsLive => _live && _enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override void OnEngineEnable() => PhysicsWorld.Add(this);
        internal override void OnEngineDisable() => PhysicsWorld.Remove(this);
        internal override void OnEngineDestroy() => PhysicsWorld.Remove(this);

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        internal WorldShape LocalBox(Vector3 center, Vector3 size)
        {
            var t = transform;
            return WorldShape.Box(t.TransformPoint(center), t.rotation, Vector3.Scale(size, t.lossyScale) * 0.5f);
        }

        internal WorldShape LocalCapsule(Vector3 center, float radius, float height, int direction)
        {
            var t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float hs = direction == 0 ? Math.Abs(s.x) : direction == 2 ? Math.Abs(s.z) : Math.Abs(s.y);
            float rs = direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            float r = radius * rs, half = Math.Max(0f, height * hs * 0.5f - r);
            Vector3 c = t.TransformPoint(center), w = t.rotation * axis * half;
            return WorldShape.Capsule(c - w, c + w, r);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool TryGetShape(out WorldShape shape) { shape = LocalBox(center, size); return true; }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool TryGetShape(out WorldShape shape)
        {
            Vector3 s = transform.lossyScale;
            shape = WorldShape.Sphere(transform.TransformPoint(center), radius * Math.Max(Math.Abs(s.x), MaxAbs(s.y, s.z)));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0 = X, 1 = Y, 2 = Z
        internal override bool TryGetShape(out WorldShape shape) { shape = LocalCapsule(center, radius, height, direction); return true; }
    }

    // Mesh colliders collide as the box of their mesh's bounds.
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Here convex is stored but never read: the collider always acts as the box of the mesh
        /// bounds, while in Unity this flag switches between exact triangle collision and a convex
        /// hull.
        /// </summary>
        public bool convex { get; set; }
        internal override bool TryGetShape(out WorldShape shape)
        {
            if (sharedMesh == null) { shape = default; return false; }
            Bounds b = sharedMesh.bounds;
            shape = LocalBox(b.center, b.size);
            return true;
        }
    }

    // A terrain collides as its flat ground at the terrain's height: a slab 1 m deep under the
    // transform's y, spanning the terrain data's x/z size.
    public partial class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override bool TryGetShape(out WorldShape shape)
        {
            TerrainData d = terrainData;
            if (d == null) { var terr = GetComponent<Terrain>(); d = terr != null ? terr.terrainData : null; }
            if (d == null) { shape = default; return false; }
            Vector3 p = transform.position, size = d.size;
            shape = WorldShape.Box(p + new Vector3(size.x * 0.5f, -0.5f, size.z * 0.5f), Quaternion.identity, new Vector3(size.x * 0.5f, 0.5f, size.z * 0.5f));
            return true;
        }
    }
}
