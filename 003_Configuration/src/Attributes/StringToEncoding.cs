/*
 * Type converter that turns an encoding name from configuration into an Encoding; it is used for
 * IReceiveConfiguration.LprEncoding.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace Configuration.Attributes
{
    public class StringToEncoding : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string encodingName = value as string;
            // The word "default" in any case, or a blank name, selects Encoding.Default; other
            // names go to Encoding.GetEncoding, which throws for unknown names.
            if (encodingName.Equals("default", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrWhiteSpace(encodingName))
            {
                return Encoding.Default;
            }

            return Encoding.GetEncoding(encodingName);
        }
    }
}
