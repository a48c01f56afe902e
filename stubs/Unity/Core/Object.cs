// Stand-in for UnityEngine.Object: names, instance ids, Unity's destroyed-is-null equality, Instantiate
// (copies the hierarchy and its serialized fields), Destroy and the Find* family.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public partial class Object
    {
        static int s_nextId;
        /// <summary>
        /// Ids here are always positive and count up from 1, while Unity gives objects created at
        /// runtime negative ids.
        /// </summary>
        internal readonly int _instanceId = ++s_nextId;
        internal bool _destroyed;
        internal bool _destroyQueued;
        string _name;

        public string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => _instanceId;

        static bool IsNull(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Instantiate ------------------------------------------------------------------------
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneWith(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneWith(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneWith(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => CloneWith(original, null, true, null, null);

        static Object CloneWith(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original is GameObject g ? g : (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = Cloner.CloneAsset(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone;
            using (EngineLoop.Batch())
            {
                clone = Cloner.CloneHierarchy(srcGo);
                EngineLoop.Refresh(clone);   // the copy wakes when the batch ends
                clone.name = srcGo.name + "(Clone)";
                if (parent != null) clone.transform.SetParent(parent, worldStays);
                if (pos.HasValue) clone.transform.position = pos.Value;
                if (rot.HasValue) clone.transform.rotation = rot.Value;
            }
            if (original is Component c) return Cloner.Map(c, srcGo, clone);
            return clone;
        }

        // ---- Destroy ---------------------------------------------------------------------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            // allowDestroyingAssets is ignored, so assets are destroyed as well; Unity refuses to
            // destroy an asset unless it is true.
            EngineLoop.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child marks its root here, while Unity applies DontDestroyOnLoad only to root
            // GameObjects and warns for a child.
            go.transform.root.gameObject._dontDestroy = true;
        }

        // ---- Find --------------------------------------------------------------------------------
        internal static IEnumerable<Object> AllLive(bool includeInactive)
        {
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                yield return go;
                foreach (var c in go._components.ToArray())
                {
                    if (c._destroyed) continue;
                    if (!includeInactive && c is Behaviour b && !b.enabled) continue;
                    yield return c;
                }
            }
            // Loaded assets are returned too, so Find* can yield them, unlike Unity's
            // FindObjectsByType, which never returns assets.
            foreach (var a in EngineLoop.s_assets) if (!a._destroyed) yield return a;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = AllLive(findObjectsInactive == FindObjectsInactive.Include).OfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) list = list.OrderBy(o => o._instanceId);
            return list.ToArray();
        }
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        public static T FindFirstObjectByType<T>() where T : Object => AllLive(false).OfType<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => AllLive(inactive == FindObjectsInactive.Include).OfType<T>().FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirstObjectByType<T>(inactive);
    }
}
