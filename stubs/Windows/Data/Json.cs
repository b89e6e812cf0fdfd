// Stand-in for Windows.Data.Json: a working JSON model that hands parsing and writing on to System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Windows.Data.Json
{
    public enum JsonValueType { Null = 0, Boolean = 1, Number = 2, String = 3, Array = 4, Object = 5 }

    public interface IJsonValue
    {
        JsonValueType ValueType { get; }
        string Stringify();
        string GetString();
        double GetNumber();
        bool GetBoolean();
        JsonArray GetArray();
        JsonObject GetObject();
    }

    /// <summary>
    /// Shared behaviour of the three value kinds: the typed getters throw InvalidOperationException on a
    /// wrong type, and Stringify writes compact JSON.
    /// </summary>
    internal static class JsonText
    {
        private static readonly JsonWriterOptions s_options = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static InvalidOperationException WrongType(IJsonValue v, JsonValueType wanted)
        {
            return new InvalidOperationException("JSON value is " + v.ValueType + ", not " + wanted);
        }

        internal static string Stringify(IJsonValue v)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(ms, s_options))
                {
                    Write(v, writer);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        internal static void Write(IJsonValue v, Utf8JsonWriter writer)
        {
            switch (v.ValueType)
            {
                case JsonValueType.String: writer.WriteStringValue(v.GetString()); break;
                case JsonValueType.Number: writer.WriteNumberValue(v.GetNumber()); break;
                case JsonValueType.Boolean: writer.WriteBooleanValue(v.GetBoolean()); break;
                case JsonValueType.Null: writer.WriteNullValue(); break;
                case JsonValueType.Array:
                    writer.WriteStartArray();
                    foreach (var item in v.GetArray())
                        Write(item, writer);
                    writer.WriteEndArray();
                    break;
                default:
                    writer.WriteStartObject();
                    foreach (var p in v.GetObject())
                    {
                        writer.WritePropertyName(p.Key);
                        Write(p.Value, writer);
                    }
                    writer.WriteEndObject();
                    break;
            }
        }

        private static IJsonValue FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    foreach (var p in e.EnumerateObject())
                        obj[p.Name] = FromElement(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var arr = new JsonArray();
                    foreach (var item in e.EnumerateArray())
                        arr.Add(FromElement(item));
                    return arr;
                case JsonValueKind.String:
                    return JsonValue.CreateStringValue(e.GetString());
                case JsonValueKind.Number:
                    return JsonValue.CreateNumberValue(e.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return JsonValue.CreateBooleanValue(e.GetBoolean());
                default:
                    return new JsonValue(JsonValueType.Null, null);
            }
        }

        /// <summary>Parses one JSON text; throws on bad input (System.Text.Json's JsonException).</summary>
        internal static IJsonValue Parse(string input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));
            using (var doc = JsonDocument.Parse(input))
            {
                return FromElement(doc.RootElement);
            }
        }

        /// <summary>Parse as a T (JsonObject or JsonArray); false on bad input or another kind of value.</summary>
        internal static bool TryParse<T>(string input, out T result) where T : class
        {
            try
            {
                result = input == null ? null : Parse(input) as T;
            }
            catch (JsonException)
            {
                result = null;
            }
            return result != null;
        }
    }

    public sealed class JsonValue : IJsonValue
    {
        private readonly JsonValueType m_type;
        private readonly object m_value;

        internal JsonValue(JsonValueType type, object value)
        {
            m_type = type;
            m_value = value;
        }

        public JsonValueType ValueType { get { return m_type; } }

        public static JsonValue CreateStringValue(string input) { return new JsonValue(JsonValueType.String, input ?? ""); }
        public static JsonValue CreateNumberValue(double input) { return new JsonValue(JsonValueType.Number, input); }
        public static JsonValue CreateBooleanValue(bool input) { return new JsonValue(JsonValueType.Boolean, input); }

        /// <summary>A JsonValue of any kind; an object or array one hands out its JsonObject/JsonArray.</summary>
        internal static JsonValue From(IJsonValue v)
        {
            return v as JsonValue ?? new JsonValue(v.ValueType, v);
        }

        /// <summary>
        /// Bad text surfaces here as System.Text.Json's JsonException, whereas the real
        /// JsonValue.Parse throws an exception carrying a Windows error code.
        /// </summary>
        public static JsonValue Parse(string input) { return From(JsonText.Parse(input)); }

        public static bool TryParse(string input, out JsonValue result)
        {
            IJsonValue v;
            bool ok = JsonText.TryParse(input, out v);
            result = ok ? From(v) : null;
            return ok;
        }

        public string GetString() { return m_type == JsonValueType.String ? (string)m_value : throw JsonText.WrongType(this, JsonValueType.String); }
        public double GetNumber() { return m_type == JsonValueType.Number ? (double)m_value : throw JsonText.WrongType(this, JsonValueType.Number); }
        public bool GetBoolean() { return m_type == JsonValueType.Boolean ? (bool)m_value : throw JsonText.WrongType(this, JsonValueType.Boolean); }
        public JsonArray GetArray() { return m_value as JsonArray ?? throw JsonText.WrongType(this, JsonValueType.Array); }
        public JsonObject GetObject() { return m_value as JsonObject ?? throw JsonText.WrongType(this, JsonValueType.Object); }
        public string Stringify() { return JsonText.Stringify(this); }
        public override string ToString() { return Stringify(); }
    }

    public sealed class JsonObject : IJsonValue, IDictionary<string, IJsonValue>
    {
        private readonly Dictionary<string, IJsonValue> m_map = new Dictionary<string, IJsonValue>();

        public JsonValueType ValueType { get { return JsonValueType.Object; } }
        public JsonObject GetObject() { return this; }
        public string GetString() { throw JsonText.WrongType(this, JsonValueType.String); }
        public double GetNumber() { throw JsonText.WrongType(this, JsonValueType.Number); }
        public bool GetBoolean() { throw JsonText.WrongType(this, JsonValueType.Boolean); }
        public JsonArray GetArray() { throw JsonText.WrongType(this, JsonValueType.Array); }
        public string Stringify() { return JsonText.Stringify(this); }
        public override string ToString() { return Stringify(); }

        public static bool TryParse(string input, out JsonObject result) { return JsonText.TryParse(input, out result); }

        /// <summary>The member of that name and type; throws when it is missing or of another type.</summary>
        private IJsonValue Named(string name, JsonValueType? type)
        {
            IJsonValue v;
            if (!m_map.TryGetValue(name, out v))
                throw new KeyNotFoundException("JSON object has no member \"" + name + "\"");
            if (type != null && v.ValueType != type)
                throw new InvalidOperationException("JSON member \"" + name + "\" is " + v.ValueType + ", not " + type);
            return v;
        }

        public JsonValue GetNamedValue(string name) { return JsonValue.From(Named(name, null)); }
        public JsonValue GetNamedValue(string name, JsonValue defaultValue) { return m_map.ContainsKey(name) ? GetNamedValue(name) : defaultValue; }
        public string GetNamedString(string name) { return Named(name, JsonValueType.String).GetString(); }
        public string GetNamedString(string name, string defaultValue) { return m_map.ContainsKey(name) ? GetNamedString(name) : defaultValue; }
        public JsonObject GetNamedObject(string name) { return Named(name, JsonValueType.Object).GetObject(); }
        public JsonObject GetNamedObject(string name, JsonObject defaultValue) { return m_map.ContainsKey(name) ? GetNamedObject(name) : defaultValue; }
        public JsonArray GetNamedArray(string name) { return Named(name, JsonValueType.Array).GetArray(); }
        public JsonArray GetNamedArray(string name, JsonArray defaultValue) { return m_map.ContainsKey(name) ? GetNamedArray(name) : defaultValue; }

        public IJsonValue this[string key] { get { return m_map[key]; } set { m_map[key] = value; } }
        public ICollection<string> Keys { get { return m_map.Keys; } }
        public ICollection<IJsonValue> Values { get { return m_map.Values; } }
        public int Count { get { return m_map.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(string key, IJsonValue value) { m_map.Add(key, value); }
        public bool ContainsKey(string key) { return m_map.ContainsKey(key); }
        public bool Remove(string key) { return m_map.Remove(key); }
        public bool TryGetValue(string key, out IJsonValue value) { return m_map.TryGetValue(key, out value); }
        public void Clear() { m_map.Clear(); }
        public IEnumerator<KeyValuePair<string, IJsonValue>> GetEnumerator() { return m_map.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_map.GetEnumerator(); }
        private ICollection<KeyValuePair<string, IJsonValue>> Pairs { get { return m_map; } }
        void ICollection<KeyValuePair<string, IJsonValue>>.Add(KeyValuePair<string, IJsonValue> item) { Pairs.Add(item); }
        bool ICollection<KeyValuePair<string, IJsonValue>>.Contains(KeyValuePair<string, IJsonValue> item) { return Pairs.Contains(item); }
        void ICollection<KeyValuePair<string, IJsonValue>>.CopyTo(KeyValuePair<string, IJsonValue>[] array, int arrayIndex) { Pairs.CopyTo(array, arrayIndex); }
        bool ICollection<KeyValuePair<string, IJsonValue>>.Remove(KeyValuePair<string, IJsonValue> item) { return Pairs.Remove(item); }
    }

    public sealed class JsonArray : IJsonValue, IList<IJsonValue>
    {
        private readonly List<IJsonValue> m_list = new List<IJsonValue>();

        public JsonValueType ValueType { get { return JsonValueType.Array; } }
        public JsonArray GetArray() { return this; }
        public string GetString() { throw JsonText.WrongType(this, JsonValueType.String); }
        public double GetNumber() { throw JsonText.WrongType(this, JsonValueType.Number); }
        public bool GetBoolean() { throw JsonText.WrongType(this, JsonValueType.Boolean); }
        public JsonObject GetObject() { throw JsonText.WrongType(this, JsonValueType.Object); }
        public string Stringify() { return JsonText.Stringify(this); }
        public override string ToString() { return Stringify(); }

        public static JsonArray Parse(string input)
        {
            return JsonText.Parse(input) as JsonArray ?? throw new ArgumentException("JSON text is not an array", nameof(input));
        }

        public static bool TryParse(string input, out JsonArray result) { return JsonText.TryParse(input, out result); }

        public JsonObject GetObjectAt(uint index) { return m_list[(int)index].GetObject(); }

        public IJsonValue this[int index] { get { return m_list[index]; } set { m_list[index] = value; } }
        public int Count { get { return m_list.Count; } }
        public bool IsReadOnly { get { return false; } }
        public void Add(IJsonValue item) { m_list.Add(item); }
        public void Insert(int index, IJsonValue item) { m_list.Insert(index, item); }
        public void RemoveAt(int index) { m_list.RemoveAt(index); }
        public bool Remove(IJsonValue item) { return m_list.Remove(item); }
        public int IndexOf(IJsonValue item) { return m_list.IndexOf(item); }
        public bool Contains(IJsonValue item) { return m_list.Contains(item); }
        public void Clear() { m_list.Clear(); }
        public void CopyTo(IJsonValue[] array, int arrayIndex) { m_list.CopyTo(array, arrayIndex); }
        public IEnumerator<IJsonValue> GetEnumerator() { return m_list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_list.GetEnumerator(); }
    }
}
