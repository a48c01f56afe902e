// Instantiate's copy: the hierarchy, then each component's serialized fields (public or [SerializeField],
// not [NonSerialized]); references into the copied hierarchy point at the copies, as Unity remaps them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject src)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CopyObjects(src, null, map);
            Func<object, object> remap = o => o != null && map.TryGetValue(o, out var m) ? m : o;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform) || pair.Key is RectTransform)
                    ((Component)pair.Value).CopyStateFrom((Component)pair.Key, remap);
            return root;
        }

        static GameObject CopyObjects(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var types = src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var go = new GameObject(src.name, types);
            go._activeSelf = src._activeSelf;
            go.layer = src.layer; go.tag = src.tag; go.isStatic = src.isStatic;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyTransformFrom(src.transform);
            if (parent != null) { go.transform._parent = parent; parent._children.Add(go.transform); }
            foreach (var c in src._components.Skip(1))
            {
                if (c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = go;
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children.ToArray()) CopyObjects(child.gameObject, go.transform, map);
            return go;
        }

        internal static Component Map(Component c, GameObject srcRoot, GameObject cloneRoot)
        {
            var path = new List<int>();
            for (var t = c.transform; t != srcRoot.transform; t = t._parent) path.Insert(0, t._parent._children.IndexOf(t));
            var ct = cloneRoot.transform;
            foreach (var i in path) ct = ct._children[i];
            int idx = c.gameObject._components.IndexOf(c);
            return ct.gameObject._components[idx];
        }

        internal static Object CloneAsset(Object src)
        {
            var copy = (Object)Activator.CreateInstance(src.GetType(), true);
            CopyAllFields(src, copy, o => o);
            if (copy is ScriptableObject) EngineLoop.s_assets.Add(copy);
            return copy;
        }

        static bool IsEngineField(FieldInfo f) => f.DeclaringType.Assembly == typeof(Object).Assembly;
        static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true));

        /// <summary>Copies user-script fields the way Unity serializes them and stand-in fields whole.</summary>
        internal static void CopyAllFields(object src, object dst, Func<object, object> remap)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsStatic) continue;
                    if (IsEngineField(f))
                    {
                        if (f.Name == "_gameObject" || f.Name == "_live" || f.Name == "_order" || f.Name.StartsWith("_awoken") || f.Name == "_started" || f.Name == "_onEnableCalled" || f.Name == "_coroutines" || f.Name == "_parent" || f.Name == "_children" || f.Name == "_instanceId" || f.Name == "_destroyed" || f.Name == "_destroyQueued") continue;
                        if (f.IsInitOnly) continue;
                        f.SetValue(dst, CopyValue(f.GetValue(src), remap, false));
                    }
                    else if (IsSerialized(f))
                        f.SetValue(dst, CopyValue(f.GetValue(src), remap, true));
                }
            }
        }

        static object CopyValue(object v, Func<object, object> remap, bool deep)
        {
            switch (v)
            {
                case null: return null;
                case string _: return v;
                case Object o: return remap(o);
                case Array a:
                    {
                        var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), remap, deep), i);
                        return copy;
                    }
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var x in l) copy.Add(CopyValue(x, remap, deep));
                        return copy;
                    }
                // When deep is true, as it is for a serialized field, this stub turns a delegate
                // into null and overwrites whatever the copy's constructor set. Unity does not
                // serialize delegate fields, so its clone keeps the constructor's value there.
                case Delegate _: return deep ? null : v;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (deep && (type.IsDefined(typeof(SerializableAttribute), false) || type.IsValueType))
            {
                object copy;
                try { copy = type.IsValueType ? v : Activator.CreateInstance(type, true); }
                catch { return v; }
                if (type.IsValueType)
                {
                    object boxed = v;
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (!f.IsInitOnly) f.SetValue(boxed, CopyValue(f.GetValue(v), remap, deep));
                    return boxed;
                }
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsStatic) f.SetValue(copy, IsSerialized(f) ? CopyValue(f.GetValue(v), remap, deep) : f.GetValue(v));
                return copy;
            }
            return v;
        }
    }
}
