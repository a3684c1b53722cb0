/*
 * Turns a configuration value into the type of the property it is bound to. The order is fixed: a
 * TypeConverter attribute, then JSON token conversion, then the value as it is, then a few text
 * parses, then Convert.ChangeType. Each step returns, so the first one that applies decides the
 * result.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using PropertyDescriptor = Castle.Components.DictionaryAdapter.PropertyDescriptor;

namespace Configuration.Attributes
{
    public partial class ConfigurationKeyAttribute
    {
        /// <summary>
        /// Converts a local (JSON), remote (string) or default value to the property's type. The
        /// property's own TypeConverter goes first, as it may turn a string into another string.
        /// </summary>
        protected object Parse(PropertyDescriptor property, object value)
        {
            // A null value stays null for any property type, including value types.
            if (value == null)
            {
                return null;
            }

            // With no reflected Property the lookup is skipped. Inherited attributes count, and
            // only the first one found is used.
            var converter = property.Property?.GetCustomAttributes(typeof(TypeConverterAttribute), true).Cast<TypeConverterAttribute>().FirstOrDefault();
            if (converter != null)
            {
                // The converter is loaded by type name on each call, and Type.GetType throws when
                // that name cannot be resolved.
                var typeConverter = (TypeConverter)Activator.CreateInstance(Type.GetType(converter.ConverterTypeName, true));
                // The converter always gets invariant text, e.g. the number 1.5 arrives as "1.5".
                return typeConverter.ConvertFrom(null, CultureInfo.InvariantCulture, Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            if (value is JToken token)
            {
                // The full property type is given, so Json.NET handles Nullable types itself.
                return token.ToObject(property.PropertyType);
            }

            // For Nullable<int> the checks below run against int.
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(TimeSpan))
            {
                return ParseTimeSpan(text);
            }
            if (type.IsEnum)
            {
                return ParseEnum(text, type);
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (type == typeof(string[]))
            {
                // Example: "a, b,,c" gives ["a", "b", "c"].
                return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            }
            // The original value is converted, not its text, e.g. a long 3000000000 to int throws
            // an OverflowException.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
