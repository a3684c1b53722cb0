/*
 * Helpers for configuration adapters: one finds the key that a property's
 * ConfigurationKeyAttribute produces, the other decrypts strings stored as a list of byte values
 * after a "code," prefix.
 */
using System;
using System.Linq;
using System.Text;
using Castle.Components.DictionaryAdapter;
using Configuration.Attributes;

namespace Configuration
{
	public static class ConfigurationExtensions
	{
		/// <summary>
		/// Yields an empty string when the object is not an adapter or the property has no key
		/// attribute.
		/// </summary>
		public static string GetKey(this object configuration, string configurationProperty)
		{
			var adapter = configuration as IDictionaryAdapter;
			var property = adapter?.This.Properties[configurationProperty];
			var key = property?.Behaviors.OfType<ConfigurationKeyAttribute>().FirstOrDefault();
			return key != null ? key.GetKey(adapter, "", property) : "";
		}

		public static string Decrypt(this string encrypted)
		{
			// Expects "code," followed by signed byte values, so "code,-12,5" yields the bytes 244
			// and 5, which are then DES-decrypted and read as UTF-8.
			var encryptedParts = encrypted.Substring("code,".Length).Split(',');
			var encryptedBytes = new byte[encryptedParts.Length];
			for (var i = 0; i < encryptedParts.Length; i++)
				encryptedBytes[i] = (byte)sbyte.Parse(encryptedParts[i]);

			var decryptedBytes = DesCryptography.Decrypt(encryptedBytes);
			return Encoding.UTF8.GetString(decryptedBytes);
		}
	}
}
