/*
 * Type converter that passes a configured string through the ToSystemPath extension. Path
 * properties such as PrintedJobPath, ReplicationSharedFolder and the job store Path use it.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Common;

namespace Configuration
{
    public class StringToSystemPath : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return ((string)value).ToSystemPath();
        }
    }
}
