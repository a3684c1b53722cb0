// Stand-in for Jayrock's JSON library (not served), handed on to Newtonsoft.Json. It keeps the text
// forms its callers rely on: compact output (one record per line), whole numbers without ".0",
// strings read back without quotes, and dates left as text.
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jayrock.Json
{
    public class JsonException : Exception
    {
        public JsonException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A JSON object whose members read back as text: a string without quotes, a number or a
    /// literal as written, an object as a JsonObject, an array as compact JSON.
    /// </summary>
    public class JsonObject
    {
        internal readonly JObject Value;

        internal JsonObject(JObject value)
        {
            Value = value;
        }

        public bool Contains(string name) => Value.ContainsKey(name);

        public object this[string name]
        {
            get
            {
                var member = Value[name];
                if (member is JObject obj)
                    return new JsonObject(obj);
                if (member is JValue value && value.Type == JTokenType.String)
                    return (string)value;
                return member?.ToString(Formatting.None);
            }
        }

        public override string ToString() => Value.ToString(Formatting.None);
    }
}

namespace Jayrock.Json.Conversion
{
    public static class JsonConvert
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            Converters = { new WholeNumberConverter() }
        };

        public static string ExportToString(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value, Formatting.None, settings);

        public static object Import(Type type, string text)
        {
            try
            {
                if (type == typeof(JsonObject))
                    return new JsonObject(JObject.Parse(text, new JsonLoadSettings()));
                return Newtonsoft.Json.JsonConvert.DeserializeObject(text, type, settings);
            }
            catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is ArgumentException || e is InvalidCastException)
            {
                throw new JsonException(e.Message, e);
            }
        }

        public static object Import(string text)
        {
            var token = (JToken)Import(typeof(JToken), text);
            return token is JObject obj ? new JsonObject(obj) : (object)token;
        }

        /// <summary>Writes 66051.0 as 66051, as Jayrock does.</summary>
        class WholeNumberConverter : Newtonsoft.Json.JsonConverter
        {
            public override bool CanConvert(Type type) => type == typeof(float) || type == typeof(double);
            public override bool CanRead => false;

            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (Math.Floor(number) == number && Math.Abs(number) < 1e15)
                    writer.WriteValue((long)number);
                else
                    writer.WriteValue(value);
            }

            public override object ReadJson(JsonReader reader, Type type, object existing, Newtonsoft.Json.JsonSerializer serializer) => throw new NotSupportedException();
        }
    }
}
