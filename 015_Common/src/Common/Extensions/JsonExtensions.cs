/*
 * Sets up Json.NET settings so object property names are written in camelCase while dictionary
 * keys keep their original spelling, with indented output. The extension changes the given
 * settings instance and returns it for chaining.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;

namespace Common.Extensions
{
    public static class JsonExtensions
    {
        public static JsonSerializerSettings IgnoreDictionaryKeys( this JsonSerializerSettings settings )
        {
            settings.ContractResolver = new CamelCaseExceptDictionaryKeysResolver();
            settings.Formatting = Formatting.Indented;
            return settings;
        }
    }

    public class CamelCaseExceptDictionaryKeysResolver : CamelCasePropertyNamesContractResolver
    {
        protected override JsonDictionaryContract CreateDictionaryContract( Type objectType )
        {
            var contract = base.CreateDictionaryContract( objectType );

            // Returning the key unchanged replaces the camelCase key mapping the base resolver
            // would otherwise apply.
            contract.DictionaryKeyResolver = delegate ( string propertyName )
            {
                return propertyName;
            };

            return contract;
        }
    }
}
