/*
 * Lets string settings convert to Credentials through Credentials.Parse. A value that is not a
 * string reaches Parse as null and yields empty credentials.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Configuration
{
	public class StringToCredentials : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			return Credentials.Parse(value as string);
		}
	}
}
