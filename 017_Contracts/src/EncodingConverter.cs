/*
 * Lets Json.NET store System.Text.Encoding values as their web name, such as "utf-8", and rebuild
 * them with Encoding.GetEncoding on read.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Contracts
{
	internal class EncodingConverter : JsonConverter
	{
		/// <summary>
		/// Also matches subclasses of Encoding, such as UTF8Encoding.
		/// </summary>
		public override bool CanConvert(Type objectType)
		{
			return typeof(Encoding).IsAssignableFrom(objectType);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			writer.WriteValue(((Encoding)value).WebName);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			return Encoding.GetEncoding((string)reader.Value);
		}
	}
}
