// Stand-in for UnityEngine.Resources and TextAsset: assets are files under Assets/Resources — ScriptableObjects
// as JSON read through JsonUtility, text as .txt/.json/.bytes, other engine objects as JSON placeholders —
// and prefabs the start registers in code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { _bytes = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(_bytes);
        public override string ToString() => text;
    }

    public static partial class Resources
    {
        /// <summary>Prefabs and other code-built assets, by Resources path (the start and tests register them).</summary>
        public static readonly Dictionary<string, Func<Object>> Registered = new Dictionary<string, Func<Object>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(string, Type), Object> s_cache = new Dictionary<(string, Type), Object>();

        static string Root => Path.Combine(Application.dataPath, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (s_cache.TryGetValue((path, type), out var cached) && cached) return cached;
            Object result = null;
            if (Registered.TryGetValue(path, out var make)) { var o = make(); if (o != null && type.IsInstanceOfType(o)) result = o; }
            if (result == null)
            {
                string file = FindFile(path);
                if (file != null) result = FromFile(file, type);
            }
            if (result != null) { if (string.IsNullOrEmpty(result.name)) result.name = Path.GetFileName(path); s_cache[(path, type)] = result; }
            return result;
        }
        /// <summary>
        /// The returned operation is already complete and nothing is released, while Unity unloads
        /// unreferenced assets over the following frames before the operation finishes.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }

        static string FindFile(string path)
        {
            var baseName = Path.Combine(Root, path);
            foreach (var ext in new[] { ".json", ".asset.json", ".txt", ".bytes", ".csv", ".xml", ".uxml", "" })
                if (File.Exists(baseName + ext)) return baseName + ext;
            return null;
        }

        static Object FromFile(string file, Type type)
        {
            if (type == typeof(TextAsset) || type == typeof(Object) && !file.EndsWith(".json"))
                return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) };
            var json = File.ReadAllText(file);
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object))
            {
                var t = type;
                if (type == typeof(Object) || type.IsAbstract)
                {
                    var tn = Newtonsoft.Json.Linq.JObject.Parse(json).Value<string>("$type");
                    t = tn != null ? FindType(tn) : null;
                    if (t == null) return new TextAsset(json);
                }
                var so = ScriptableObject.CreateInstance(t);
                JsonUtility.FromJsonOverwrite(json, so);
                so.name = Path.GetFileNameWithoutExtension(file);
                return so;
            }
            if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var o = (Object)Activator.CreateInstance(type, true);
                JsonUtility.FromJsonOverwrite(json, o);
                if (string.IsNullOrEmpty(o.name)) o.name = Path.GetFileNameWithoutExtension(file);
                return o;
            }
            return null;
        }
        internal static Type FindType(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType(name);
                if (t != null) return t;
            }
            return null;
        }
        internal static void Reset() { s_cache.Clear(); Registered.Clear(); }
    }
}
