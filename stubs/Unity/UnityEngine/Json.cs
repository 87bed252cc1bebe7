// Stands in for Unity's JsonUtility: public and [SerializeField] fields of [Serializable] types, asset references as Resources paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly object Skip = new object();
        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        internal static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions(Compact) { WriteIndented = true, IndentSize = 4 };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return WriteObject(obj, obj.GetType(), 0).ToJsonString(prettyPrint ? Pretty : Compact);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            // Unity's JsonUtility.FromJson rejects types derived from UnityEngine.Object, such as
            // ScriptableObject, and leaves them to FromJsonOverwrite. This stub instead creates a
            // ScriptableObject instance and fills it.
            object target = typeof(ScriptableObject).IsAssignableFrom(typeof(T))
                ? ScriptableObject.CreateInstance(typeof(T)) : Activator.CreateInstance(typeof(T), true);
            return (T)ReadObject(Parse(json), target, 0);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json) || objectToOverwrite == null) return;
            ReadObject(Parse(json), objectToOverwrite, 0);
        }

        static JsonObject Parse(string json)
        {
            JsonNode node;
            try { node = JsonNode.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            return node as JsonObject ?? throw new ArgumentException("JSON parse error: the text is not an object.");
        }

        static FieldInfo[] Fields(Type type)
        {
            if (_fields.TryGetValue(type, out var cached)) return cached;
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (Serializable(f.FieldType, true)) list.Add(f);
                }
            return _fields[type] = list.ToArray();
        }

        static bool IsComposite(Type t)
            => (t.IsValueType || !t.IsAbstract) && !t.IsPrimitive && !t.IsEnum && t != typeof(string)
               && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);

        static bool Serializable(Type t, bool allowList)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (allowList && t.IsArray && t.GetArrayRank() == 1) return Serializable(t.GetElementType(), false);
            if (allowList && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], false);
            return IsComposite(t);
        }

        static JsonObject WriteObject(object obj, Type type, int depth)
        {
            var o = new JsonObject();
            if (depth > MaxDepth) return o;
            if (obj == null) obj = Activator.CreateInstance(type, true);
            foreach (var f in Fields(type)) o[f.Name] = Write(f.GetValue(obj), f.FieldType, depth + 1);
            return o;
        }

        static JsonNode Write(object value, Type type, int depth)
        {
            if (type == typeof(string)) return JsonValue.Create((string)value ?? "");
            if (type.IsEnum) return JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (type == typeof(float)) return JsonValue.Create((float)value);
            if (type == typeof(double)) return JsonValue.Create((double)value);
            if (type == typeof(bool)) return JsonValue.Create((bool)value);
            if (type.IsPrimitive) return JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            // Unity writes an object reference as an object holding its instance ID. This stub
            // writes the path the asset was loaded from through Resources, and an empty string for
            // null or for an asset not loaded that way.
            if (typeof(Object).IsAssignableFrom(type))
                return JsonValue.Create(value is Object asset && asset != null && Resources.paths.TryGetValue(asset, out string path) ? path : "");
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var a = new JsonArray();
                if (value != null) foreach (object item in (IEnumerable)value) a.Add(Write(item, element, depth + 1));
                return a;
            }
            return WriteObject(value, type, depth);
        }

        static object ReadObject(JsonObject json, object target, int depth)
        {
            if (depth > MaxDepth) return target;
            foreach (var f in Fields(target.GetType()))
            {
                if (!json.TryGetPropertyValue(f.Name, out JsonNode node)) continue;
                object value = Read(node, f.FieldType, f.GetValue(target), depth + 1);
                if (value != Skip) f.SetValue(target, value);
            }
            return target;
        }

        static object Read(JsonNode node, Type type, object existing, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
                return node is JsonValue pv && pv.TryGetValue(out string path) ? Resources.Load(path, type) : null;
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!(node is JsonArray a)) return Skip;
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (var item in a)
                {
                    object v = Read(item, element, null, depth + 1);
                    items.Add(v == Skip ? (element.IsValueType ? Activator.CreateInstance(element) : null) : v);
                }
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var v in items) list.Add(v);
                return list;
            }
            if (IsComposite(type))
            {
                if (!(node is JsonObject o)) return Skip;
                return ReadObject(o, existing ?? Activator.CreateInstance(type, true), depth);
            }
            if (!(node is JsonValue value)) return Skip;
            if (type == typeof(string)) return value.TryGetValue(out string s) ? s : Skip;
            if (type == typeof(bool)) return value.TryGetValue(out bool b) ? b : Skip;
            double d;
            if (!value.TryGetValue(out d))
            {
                if (!value.TryGetValue(out string text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return Skip;
            }
            if (type.IsEnum) return Enum.ToObject(type, (long)d);
            return Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
        }
    }
}
