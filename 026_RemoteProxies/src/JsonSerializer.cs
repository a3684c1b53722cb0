/*
 * One Newtonsoft-based class serves the serializer interfaces of several libraries, so they all
 * share one JSON format. The constructor replaces the process-wide JsonConvert.DefaultSettings:
 * enums become strings, names are camelCase except dictionary keys, dates are ISO, and nulls are
 * omitted. Every JsonConvert call without explicit settings in the process then uses these
 * settings. Byte arrays pass through unchanged in both directions, and text is UTF-8.
 */
using System.Text;
using Common;
using Common.Extensions;
using DocumentStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ymq;
using RestSharp.Serializers;

namespace RemoteProxies
{
    public class JsonSerializer : Common.IIndentedSerializer, Ymq.IDataSerializer, DocumentStore.IDataSerializer, RestSharp.Serializers.ISerializer 
    {
        public JsonSerializer()
        {
            // Global static state: each construction assigns an identical settings factory, so
            // creating more instances changes nothing.
            JsonConvert.DefaultSettings = () =>
            {
                var result = new JsonSerializerSettings();
                result.Converters.Add(new StringEnumConverter());
                result.ContractResolver = new CamelCaseExceptDictionaryKeysResolver();
                result.Converters.Add(new IsoDateTimeConverter());
                result.NullValueHandling = NullValueHandling.Ignore;
                return result;
            };

            ContentType = "application/json";
        }

        public byte[] Serialize(object data)
        {
            // A byte[] is returned as is, for example new byte[]{1,2} stays two bytes rather than
            // becoming a base64 JSON string.
            return (data as byte[]) ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
        }

        public byte[] SerializeIndented(object data)
        {
            return (data as byte[]) ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        public object Deserialize(byte[] data, System.Type type)
        {
            if (type == typeof(byte[]))
                return data;
            
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type);
        }

        public T  Deserialize<T>(byte[] data)
        {
            if (typeof(T) == typeof(byte[]))
                return (T)((object)data);

            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// An explicit implementation for RestSharp, which needs a string, not the UTF-8 bytes the
        /// public Serialize returns; it uses the same global settings.
        /// </summary>
        string RestSharp.Serializers.ISerializer.Serialize(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// These RestSharp ISerializer properties are stored but not read by this class.
        /// </summary>
        public string RootElement { get; set; }

        public string Namespace { get; set; }

        public string DateFormat { get; set; }

        public string ContentType { get; set; }
    }
}
