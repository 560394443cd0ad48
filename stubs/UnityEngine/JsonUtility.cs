// Stand-in of Unity's JsonUtility (on System.Text.Json) for running the game's scripts outside Unity.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's JSON rules: public fields only (not static or readonly), nested [Serializable] classes
    /// and structs, arrays; unknown keys are ignored and missing keys keep the initialised values.
    /// Unity never stores null: null strings are written as "", null arrays as [] and null nested
    /// objects as default objects, and a JSON null reads back the same way. Sprite, Texture2D and
    /// AudioClip fields are written as their Resources path and read back with Resources.Load.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> _fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            var options = new JsonWriterOptions { Indented = prettyPrint, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                WriteObject(writer, obj, obj.GetType(), 0);
            }

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            JsonElement root = Parse(json);
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = NewInstance(type);
            Populate(target, root);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            Populate(objectToOverwrite, Parse(json));
        }

        /// <summary>Blank or invalid text, or anything but an object, throws ArgumentException as in Unity.</summary>
        private static JsonElement Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            JsonElement root;
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                root = document.RootElement.Clone();
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message);
            }

            if (root.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            return root;
        }

        /// <summary>The serialized fields of a type, base class fields first.</summary>
        private static FieldInfo[] Fields(Type type)
        {
            if (_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            // Fields come only from public declarations that are not readonly and whose types pass
            // IsSupported. Unlike Unity, non-public [SerializeField] fields are neither written
            // nor read, public [NonSerialized] fields are not skipped, and List<T> fields are
            // dropped, since only one-dimensional arrays count as collections.
            FieldInfo[] fields = chain
                .SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                .Where(field => !field.IsInitOnly && IsSupported(field.FieldType))
                .ToArray();
            _fields[type] = fields;
            return fields;
        }

        private static bool IsSupported(Type type)
        {
            if (IsLeaf(type)) return true;
            Type element = ElementType(type);
            if (element != null) return IsLeaf(element) || IsSerializableObject(element);
            return IsSerializableObject(type);
        }

        private static bool IsLeaf(Type type) => type.IsPrimitive || type == typeof(string) || typeof(Object).IsAssignableFrom(type);

        private static bool IsSerializableObject(Type type) =>
            !type.IsAbstract && !type.IsInterface && !type.IsGenericTypeDefinition && !type.IsPrimitive
            && type.IsDefined(typeof(SerializableAttribute), false) && ElementType(type) == null
            && !typeof(Delegate).IsAssignableFrom(type);

        /// <summary>The element type of a one-dimensional array, else null.</summary>
        private static Type ElementType(Type type) => type.IsArray && type.GetArrayRank() == 1 ? type.GetElementType() : null;

        private static object NewInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return constructor != null ? constructor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            if (depth < MaxDepth)
            {
                foreach (FieldInfo field in Fields(type))
                {
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.FieldType, field.GetValue(obj), depth + 1);
                }
            }

            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, Type type, object value, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? string.Empty);
            }
            else if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(float))
            {
                float number = (float)value;
                writer.WriteNumberValue(float.IsNaN(number) || float.IsInfinity(number) ? 0f : number);
            }
            else if (type.IsPrimitive)
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (typeof(Object).IsAssignableFrom(type))
            {
                var asset = value as Object;
                // Unity writes an object reference field as an object holding its instanceID. Here
                // it becomes a string: the asset's Resources path, else its name, or an empty
                // string when there is no asset.
                writer.WriteStringValue(asset == null ? string.Empty : asset.ResourcePath ?? asset.name);
            }
            else if (ElementType(type) is Type element)
            {
                writer.WriteStartArray();
                if (value is IList list)
                {
                    foreach (object item in list) WriteValue(writer, element, item, depth);
                }

                writer.WriteEndArray();
            }
            else
            {
                WriteObject(writer, value ?? NewInstance(type), type, depth);
            }
        }

        private static void Populate(object target, JsonElement json)
        {
            foreach (FieldInfo field in Fields(target.GetType()))
            {
                if (json.TryGetProperty(field.Name, out JsonElement value)) field.SetValue(target, ReadValue(value, field.FieldType));
            }
        }

        private static object ReadValue(JsonElement json, Type type)
        {
            JsonValueKind kind = json.ValueKind;
            if (type == typeof(string))
            {
                if (kind == JsonValueKind.String) return json.GetString();
                return kind == JsonValueKind.Number || kind == JsonValueKind.True || kind == JsonValueKind.False ? json.GetRawText() : string.Empty;
            }

            if (type == typeof(bool))
            {
                if (kind == JsonValueKind.True || kind == JsonValueKind.False) return json.GetBoolean();
                if (kind == JsonValueKind.Number) return json.GetDouble() != 0;
                return kind == JsonValueKind.String && bool.TryParse(json.GetString(), out bool parsed) && parsed;
            }

            if (type.IsPrimitive)
            {
                string text = kind == JsonValueKind.Number ? json.GetRawText() : kind == JsonValueKind.String ? json.GetString() : null;
                if (text == null || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    return Activator.CreateInstance(type);
                if (type == typeof(float)) return (float)number;
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole))
                    return Convert.ChangeType(whole, type, CultureInfo.InvariantCulture);
                return Convert.ChangeType(Math.Truncate(number), type, CultureInfo.InvariantCulture);
            }

            if (typeof(Object).IsAssignableFrom(type))
            {
                return kind == JsonValueKind.String ? Resources.LoadReference(json.GetString(), type) : null;
            }

            if (ElementType(type) is Type element)
            {
                var items = new List<object>();
                if (kind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in json.EnumerateArray()) items.Add(ReadValue(item, element));
                }

                Array array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }

            object nested = NewInstance(type);
            if (kind == JsonValueKind.Object) Populate(nested, json);
            return nested;
        }
    }
}
