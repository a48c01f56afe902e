// Stand-in for UnityEngine.JsonUtility, handing on to Newtonsoft.Json with Unity's rules: public fields and
// [SerializeField] fields, no properties. Engine objects inside data are asset paths loaded via Resources,
// or inline objects (e.g. a blank AudioClip {"name":..,"length":..}); ScriptableObjects are built in place.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        internal sealed class UnityContract : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (objectType.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(objectType))
                    return base.GetSerializableMembers(objectType);
                // Field types are not filtered here, so dictionaries and classes without
                // [Serializable] are written and read; Unity's JsonUtility skips such fields.
                var list = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true)) && !f.Name.Contains('<'))
                            list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                if (member is FieldInfo) { p.Readable = true; p.Writable = true; }
                if (typeof(Object).IsAssignableFrom(p.PropertyType)) p.Converter = AssetRefConverter.Instance;
                return p;
            }
            protected override JsonContract CreateContract(Type objectType)
            {
                var c = base.CreateContract(objectType);
                if (typeof(Object).IsAssignableFrom(objectType) && c is JsonObjectContract oc && !objectType.IsAbstract)
                    oc.DefaultCreator = () => objectType.IsSubclassOf(typeof(ScriptableObject)) ? ScriptableObject.CreateInstance(objectType) : Activator.CreateInstance(objectType, true);
                return c;
            }
        }

        sealed class AssetRefConverter : JsonConverter
        {
            public static readonly AssetRefConverter Instance = new AssetRefConverter();
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var tok = JToken.Load(reader);
                if (tok.Type == JTokenType.Null) return null;
                if (tok.Type == JTokenType.String) return Resources.Load(tok.Value<string>(), objectType);
                if (tok is JObject jo)
                {
                    var type = objectType;
                    var o = type.IsSubclassOf(typeof(ScriptableObject)) ? ScriptableObject.CreateInstance(type) : (Object)Activator.CreateInstance(type, true);
                    using (var r = jo.CreateReader()) serializer.Populate(r, o);
                    if (jo["name"] != null) o.name = jo.Value<string>("name");
                    return o;
                }
                return null;
            }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = value as Object;
                // An engine object is written as its name, or as null, in this stub, while Unity's
                // JsonUtility writes an object reference as {"instanceID":...}.
                if (!o) writer.WriteNull(); else writer.WriteValue(o.name);
            }
        }

        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContract(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Error = (s, e) => { e.ErrorContext.Handled = true; },
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(type) || typeof(MonoBehaviour).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var s = JsonSerializer.Create(Settings);
            using var r = new JsonTextReader(new System.IO.StringReader(json));
            var tok = JToken.ReadFrom(r);
            if (!(tok is JObject)) throw new ArgumentException("JSON parse error: Invalid value.");
            return tok.ToObject(type, s);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
        }
    }
}
