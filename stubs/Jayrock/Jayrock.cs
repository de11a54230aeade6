/*
 * Stand-in for the Jayrock JSON library, which no package registry serves. It holds only the
 * members this project calls and hands the parsing and writing on to Newtonsoft.Json. JSON text
 * it writes is compact (one line).
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jayrock.Json
{
    /// <summary>Thrown where text is not JSON or does not fit the type asked for.</summary>
    public class JsonException : Exception
    {
        public JsonException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A JSON object; its values are strings, numbers, bools, null, JsonObject or JsonArray.</summary>
    public class JsonObject
    {
        internal readonly JObject token;

        public JsonObject() : this(new JObject()) { }

        internal JsonObject(JObject token) { this.token = token; }

        public bool Contains(string name) { return token.ContainsKey(name); }

        public object this[string name]
        {
            get { return JsonValue.FromToken(token[name]); }
        }

        public void Accumulate(string name, object value) { token[name] = JsonValue.ToToken(value); }

        public override string ToString() { return token.ToString(Formatting.None); }
    }

    /// <summary>A JSON array, with the same kinds of values as JsonObject.</summary>
    public class JsonArray
    {
        internal readonly JArray token;

        public JsonArray() : this(new JArray()) { }

        internal JsonArray(JArray token) { this.token = token; }

        public int Length { get { return token.Count; } }

        public object this[int index] { get { return JsonValue.FromToken(token[index]); } }

        public double GetDouble(int index) { return (double)token[index]; }

        public void Put(object value) { token.Add(JsonValue.ToToken(value)); }

        public override string ToString() { return token.ToString(Formatting.None); }
    }

    internal static class JsonValue
    {
        /// <summary>Reads one JSON value; anything after it, or text that is not JSON, throws JsonException.</summary>
        internal static JToken Parse(string text)
        {
            try
            {
                JsonTextReader reader = new JsonTextReader(new StringReader(text));
                reader.DateParseHandling = DateParseHandling.None;
                JToken value = JToken.ReadFrom(reader);
                if (reader.Read())
                    throw new JsonReaderException("Text after the JSON value.");
                return value;
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                throw new JsonException(e.Message, e);
            }
        }

        internal static object FromToken(JToken value)
        {
            if (value == null) return null;
            switch (value.Type)
            {
                case JTokenType.Object: return new JsonObject((JObject)value);
                case JTokenType.Array: return new JsonArray((JArray)value);
                case JTokenType.Null: return null;
                default: return ((JValue)value).Value;
            }
        }

        internal static JToken ToToken(object value)
        {
            if (value is JsonObject) return ((JsonObject)value).token;
            if (value is JsonArray) return ((JsonArray)value).token;
            return value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
    }
}

namespace Jayrock.Json.Conversion
{
    public static class JsonConvert
    {
        /// <summary>Reads text as the given type: a class's public fields, arrays, enums by name, or a JsonObject/JsonArray.</summary>
        public static object Import(Type type, string text)
        {
            JToken value = JsonValue.Parse(text);
            try
            {
                if (type == typeof(JsonObject) || type == typeof(JsonArray))
                {
                    object imported = JsonValue.FromToken(value);
                    if (!type.IsInstanceOfType(imported))
                        throw new JsonSerializationException("Expected a JSON " + (type == typeof(JsonObject) ? "object." : "array."));
                    return imported;
                }
                return value.ToObject(type);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                throw new Jayrock.Json.JsonException(e.Message, e);
            }
        }

        public static object Import(string text)
        {
            return JsonValue.FromToken(JsonValue.Parse(text));
        }

        public static string ExportToString(object value)
        {
            return JsonValue.ToToken(value).ToString(Formatting.None);
        }
    }
}
