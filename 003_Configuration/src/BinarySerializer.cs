/*
 * Converts any value to UTF-8 encoded JSON bytes with Json.NET and back; the provider passes these
 * bytes through DES before saving the remote configuration.
 */
using System.Text;
using Newtonsoft.Json;

namespace Configuration
{
	internal static class BinarySerializer
    {
        public static byte[] Serialize<TData>(TData data)
        {
            var serialized = JsonConvert.SerializeObject(data);
            return Encoding.UTF8.GetBytes(serialized);
        }

        public static TData Deserialize<TData>(byte[] serializedMetaData)
        {
            var serialized = Encoding.UTF8.GetString(serializedMetaData);
            return JsonConvert.DeserializeObject<TData>(serialized);
        }
    }
}
