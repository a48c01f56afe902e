// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock: real key-value state keyed by
// Shader.PropertyToID (stable per name), keywords and render queue; shaders know the properties of the
// built-in URP shaders so HasProperty answers as the engine would. Materials can be read from JSON
// ({"name":..,"shader":"Universal Render Pipeline/Lit","colors":{"_BaseColor":{"r":1,..}},"floats":{..}}).
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace UnityEngine
{
    [JsonConverter(typeof(ShaderNameConverter))]
    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        static readonly HashSet<string> s_globalKeywords = new HashSet<string>();
        static bool s_hooked;

        internal readonly Dictionary<int, object> _defaults = new Dictionary<int, object>();
        /// <summary>
        /// Every shader reports 2000 here unless the field is changed, built-in transparent ones
        /// such as Sprites/Default or UI/Default included, and the field is writable. In Unity a
        /// shader's queue comes from its own Queue tag, for example 3000 for transparent shaders,
        /// and Shader.renderQueue is read-only.
        /// </summary>
        public int renderQueue = 2000;

        public Shader() { }
        Shader(string name) { this.name = name; }

        /// <summary>Declares a property of this shader with its default value (a Color, float, Vector4 or Texture).</summary>
        public void DeclareProperty(string propertyName, object defaultValue) => _defaults[PropertyToID(propertyName)] = defaultValue;

        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out int id)) return id;
                id = s_names.Count + 1;
                s_ids[name] = id; s_names.Add(name);
                return id;
            }
        }
        internal static string IDToName(int id) { lock (s_ids) return id > 0 && id <= s_names.Count ? s_names[id - 1] : null; }

        /// <summary>The shader of this name: a built-in one, or one a material or Register has brought in; null otherwise.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            Hook();
            if (s_shaders.TryGetValue(name, out var s) && s) return s;
            var built = BuiltIn(name);
            if (built != null) s_shaders[name] = built;
            return built;
        }

        /// <summary>Makes a project shader findable by name (asset loading does this for the shaders materials use).</summary>
        public static Shader Register(string name)
        {
            var s = Find(name);
            if (s != null) return s;
            s = new Shader(name);
            s_shaders[name] = s;
            return s;
        }

        static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.ResetHooks += () => { s_globals.Clear(); s_globalKeywords.Clear(); };
        }

        static Shader BuiltIn(string name)
        {
            var s = new Shader(name);
            void Props(params (string n, object v)[] ps) { foreach (var p in ps) s.DeclareProperty(p.n, p.v); }
            switch (name)
            {
                case "Universal Render Pipeline/Lit":
                case "Universal Render Pipeline/Simple Lit":
                case "Universal Render Pipeline/Complex Lit":
                    Props(("_BaseMap", null), ("_BaseColor", Color.white), ("_Cutoff", 0.5f), ("_Smoothness", 0.5f), ("_Metallic", 0f),
                        ("_SpecColor", new Color(0.2f, 0.2f, 0.2f, 1f)), ("_BumpMap", null), ("_BumpScale", 1f), ("_EmissionMap", null), ("_EmissionColor", Color.black),
                        ("_OcclusionMap", null), ("_Surface", 0f), ("_Blend", 0f), ("_Cull", 2f), ("_AlphaClip", 0f), ("_SrcBlend", 1f), ("_DstBlend", 0f),
                        ("_ZWrite", 1f), ("_ReceiveShadows", 1f), ("_QueueOffset", 0f), ("_MainTex", null), ("_Color", Color.white), ("_GlossMapScale", 0f), ("_Glossiness", 0f));
                    break;
                case "Universal Render Pipeline/Unlit":
                case "Universal Render Pipeline/Particles/Unlit":
                case "Universal Render Pipeline/Particles/Lit":
                case "Universal Render Pipeline/Particles/Simple Lit":
                    Props(("_BaseMap", null), ("_BaseColor", Color.white), ("_Cutoff", 0.5f), ("_Surface", 0f), ("_Blend", 0f), ("_Cull", 2f), ("_AlphaClip", 0f),
                        ("_SrcBlend", 1f), ("_DstBlend", 0f), ("_ZWrite", 1f), ("_QueueOffset", 0f), ("_MainTex", null), ("_Color", Color.white), ("_EmissionColor", Color.black));
                    break;
                case "Standard":
                case "Legacy Shaders/Diffuse":
                case "Unlit/Color":
                case "Unlit/Texture":
                case "Sprites/Default":
                case "UI/Default":
                case "Hidden/Internal-Colored":
                    Props(("_MainTex", null), ("_Color", Color.white), ("_Glossiness", 0.5f), ("_Metallic", 0f), ("_EmissionColor", Color.black));
                    break;
                default: return null;
            }
            return s;
        }

        public static void SetGlobalFloat(int id, float value) { Hook(); s_globals[id] = value; }
        public static void SetGlobalVector(int id, Vector4 value) { Hook(); s_globals[id] = value; }
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => s_globals.TryGetValue(id, out var v) ? MaterialValues.ToVector(v) : Vector4.zero;
    }

    internal sealed class ShaderNameConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Shader);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => reader.TokenType == JsonToken.String ? Shader.Register((string)reader.Value) : null;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((Shader)value)?.name);
    }

    // Shared value conversion for materials, property blocks and globals.
    internal static class MaterialValues
    {
        public static float ToFloat(object v) => v switch { float f => f, int i => i, Vector4 x => x.x, Color c => c.r, _ => 0f };
        public static Vector4 ToVector(object v) => v switch { Vector4 x => x, Color c => (Vector4)c, float f => new Vector4(f, f, f, f), int i => new Vector4(i, i, i, i), _ => Vector4.zero };
    }

    public partial class Material : Object
    {
        Shader _shader;
        internal Dictionary<int, object> _values = new Dictionary<int, object>();
        internal HashSet<string> _keywords = new HashSet<string>();
        int _renderQueue = -1;

        [JsonProperty("colors")] Dictionary<string, Color> _jsonColors;
        [JsonProperty("floats")] Dictionary<string, float> _jsonFloats;
        [JsonProperty("vectors")] Dictionary<string, Vector4> _jsonVectors;
        [JsonProperty("keywords")] List<string> _jsonKeywords;

        public bool enableInstancing;

        public Material() { }
        public Material(Shader shader) { _shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            _shader = source._shader;
            CopyPropertiesFromMaterial(source);
        }

        [OnDeserialized]
        void OnJson(StreamingContext _)
        {
            if (_jsonColors != null) foreach (var kv in _jsonColors) SetColor(kv.Key, kv.Value);
            if (_jsonFloats != null) foreach (var kv in _jsonFloats) SetFloat(kv.Key, kv.Value);
            if (_jsonVectors != null) foreach (var kv in _jsonVectors) SetVector(kv.Key, kv.Value);
            if (_jsonKeywords != null) foreach (var k in _jsonKeywords) EnableKeyword(k);
            _jsonColors = null; _jsonFloats = null; _jsonVectors = null; _jsonKeywords = null;
        }

        [JsonProperty("shader")]
        public Shader shader { get => _shader; set => _shader = value; }
        [JsonProperty("renderQueue")]
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : _shader != null ? _shader.renderQueue : 2000; set => _renderQueue = value; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            _values = new Dictionary<int, object>(mat._values);
            _keywords = new HashSet<string>(mat._keywords);
            _renderQueue = mat._renderQueue;
            enableInstancing = mat.enableInstancing;
        }

        // ---- property lookup ----
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unity answers only from the shader's declared properties. This stub also answers true
        /// for any ID set directly on the material through SetColor, SetFloat, SetVector or
        /// SetTexture, even if the shader does not declare it.
        /// </summary>
        public bool HasProperty(int nameID) => _values.ContainsKey(nameID) || (_shader != null && _shader._defaults.ContainsKey(nameID));

        object Raw(int id) => _values.TryGetValue(id, out var v) ? v : _shader != null && _shader._defaults.TryGetValue(id, out var d) ? d : null;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) { var v = Raw(nameID); return v == null ? Color.clear : (Color)MaterialValues.ToVector(v); }
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID)
        {
            var v = Raw(nameID);
            // A texture's "<name>_ST" (scale, offset) reads (1, 1, 0, 0) until set, as the engine gives it.
            if (v == null && Shader.IDToName(nameID) is string n && n.EndsWith("_ST") && HasProperty(n.Substring(0, n.Length - 3))) return new Vector4(1f, 1f, 0f, 0f);
            return MaterialValues.ToVector(v);
        }
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => MaterialValues.ToFloat(Raw(nameID));
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Raw(nameID) as Texture;

        // Texture offset/scale live in the "<name>_ST" vector (xy scale, zw offset), as the engine keeps them.
        Vector4 ST(int nameID) { string n = Shader.IDToName(nameID); int id = Shader.PropertyToID(n + "_ST"); return _values.TryGetValue(id, out var v) ? (Vector4)v : new Vector4(1f, 1f, 0f, 0f); }
        void SetST(int nameID, Vector4 st) => _values[Shader.PropertyToID(Shader.IDToName(nameID) + "_ST")] = st;
        public void SetTextureOffset(int nameID, Vector2 value) { var st = ST(nameID); SetST(nameID, new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureOffset(int nameID) { var st = ST(nameID); return new Vector2(st.z, st.w); }

        string MainTexName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }

        // ---- keywords and tags ----
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        /// <summary>
        /// Empty body: the tag and value are dropped. Unity stores the override on the material, so
        /// a later GetTag returns it.
        /// </summary>
        public void SetOverrideTag(string tag, string val) { }

    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty => _values.Count == 0;
        public void Clear() => _values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { _values.Clear(); foreach (var kv in other._values) _values[kv.Key] = kv.Value; }

        public bool HasProperty(string name) => _values.ContainsKey(Shader.PropertyToID(name));

        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var v) ? (Color)MaterialValues.ToVector(v) : Color.clear;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _values.TryGetValue(nameID, out var v) ? MaterialValues.ToVector(v) : Vector4.zero;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var v) ? MaterialValues.ToFloat(v) : 0f;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out var v) ? v as Texture : null;
        public void SetFloatArray(int nameID, float[] values) => _values[nameID] = (float[])values.Clone();
        public void SetVectorArray(int nameID, Vector4[] values) => _values[nameID] = (Vector4[])values.Clone();
    }
}
