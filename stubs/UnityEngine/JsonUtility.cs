// Stand-in for Unity, written from the game's callers: JsonUtility by Unity's rules, through System.Text.Json.
// Public fields and [SerializeField] non-public fields in declaration order; nested [Serializable] classes and structs,
// List<T> and arrays, enums as numbers; no properties, dictionaries or polymorphism. A null field of a serializable
// class type is written as a default object and a null string as "". Unknown JSON fields are ignored; missing ones
// keep their initialisers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

#pragma warning disable SYSLIB0050 // the Serializable and NonSerialized flags are what Unity reads
namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var obj = Create(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            ReadInto(doc.RootElement, objectToOverwrite);
        }

        static object Create(Type t) => t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true);

        // Fields Unity serializes, base class first, each class in declaration order.
        static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            var chain = new Stack<Type>();
            for (var x = t; x != null && x != typeof(object) && x != typeof(ValueType) && x != typeof(Object) && x != typeof(MonoBehaviour); x = x.BaseType) chain.Push(x);
            foreach (var x in chain)
                foreach (var f in x.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType)) continue;
                    yield return f;
                }
        }

        static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
        /// <summary>
        /// A UnityEngine struct qualifies without [Serializable] but is then written through its
        /// stub fields, so a Rect field, whose stub fields are private, comes out as an empty
        /// object, where Unity writes x, y, width and height.
        /// </summary>
        static bool IsCustom(Type t) => !IsPlain(t) && !typeof(Object).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && !t.IsGenericType && t.Namespace != "System"
            && ((t.Attributes & TypeAttributes.Serializable) != 0 || (t.IsValueType && t.Namespace == "UnityEngine"));
        static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static bool Serializable(Type t)
        {
            var e = ElementOf(t);
            if (e != null) return ElementOf(e) == null && (IsPlain(e) || IsCustom(e));
            return IsPlain(t) || IsCustom(t);
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type t, int depth)
        {
            w.WriteStartObject();
            if (depth < 10)
                foreach (var f in SerializedFields(t))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            var e = ElementOf(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var item in (IList)v) WriteValue(w, item, e, depth + 1);
                w.WriteEndArray();
            }
            else if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) WriteFloat(w, (float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t == typeof(char)) w.WriteNumberValue((char)v);
            else if (t.IsPrimitive || t == typeof(decimal)) w.WriteNumberValue(Convert.ToInt64(v));
            else WriteObject(w, v ?? Create(t), t, depth + 1);
        }

        static void WriteFloat(Utf8JsonWriter w, float f)
        {
            if (float.IsFinite(f)) w.WriteRawValue(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            else w.WriteNumberValue(0);
        }

        static void ReadInto(JsonElement el, object obj)
        {
            foreach (var f in SerializedFields(obj.GetType()))
                if (el.TryGetProperty(f.Name, out var v))
                {
                    var cur = f.GetValue(obj);
                    f.SetValue(obj, ReadValue(v, f.FieldType, cur));
                }
        }

        static object ReadValue(JsonElement v, Type t, object current)
        {
            var e = ElementOf(t);
            if (e != null)
            {
                if (v.ValueKind != JsonValueKind.Array) return current;
                var items = new List<object>();
                foreach (var item in v.EnumerateArray()) items.Add(ReadValue(item, e, null));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            try
            {
                if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? current : v.GetRawText();
                if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
                if (t.IsEnum) return v.ValueKind == JsonValueKind.Number ? Enum.ToObject(t, v.GetInt64())
                        : v.ValueKind == JsonValueKind.String && Enum.TryParse(t, v.GetString(), out var ev) ? ev : current ?? Activator.CreateInstance(t);
                if (t.IsPrimitive || t == typeof(decimal))
                {
                    double d = v.ValueKind == JsonValueKind.Number ? v.GetDouble()
                        : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p
                        : v.ValueKind == JsonValueKind.True ? 1 : 0;
                    if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) return Convert.ChangeType(d, t);
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long whole)) return Convert.ChangeType(whole, t);
                    return Convert.ChangeType(Math.Truncate(d), t);
                }
            }
            catch (Exception) { return current ?? (t.IsValueType ? Activator.CreateInstance(t) : null); }
            var obj = current ?? Create(t);
            if (v.ValueKind == JsonValueKind.Object) ReadInto(v, obj);
            return obj;
        }
    }
}
