/*
 * Resolves each configuration property of a dictionary-adapter interface to a value and converts
 * it to the property type. The adapter asks GetKey for the lookup key and GetPropertyValue for the
 * value. GetConfigurationValue then chooses between the stored local value, the remote value and
 * DefaultValue. When a required key with no default has no usable value, it first has
 * ConfigurationProvider load the remote configuration and reads the key again. ParseEnum turns
 * strings into enum members, and ParseTimeSpan turns them into time spans, taking the unit from
 * words in Key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Castle.Components.DictionaryAdapter;
using Quartz;

namespace Configuration.Attributes
{
    public partial class ConfigurationKeyAttribute : DictionaryBehaviorAttribute, IDictionaryKeyBuilder, IDictionaryPropertyGetter, IPropertyDescriptorInitializer
    {
        /// <summary>
        /// Lookup key; when left empty, GetKey fills it from the property name on first use and
        /// keeps it from then on.
        /// </summary>
        public string Key { get; set; }
        public object DefaultValue { get; set; }
        public bool IsRequired { get; set; }
        public bool IsOverridable { get; set; }
        public IRemoteConfigurationProvider RemoteConfigurationProvider { get; set; }
        public IConfigurationProvider ConfigurationProvider { get; set; }

        public ConfigurationKeyAttribute()
        {
            // Every key is required unless the attribute says otherwise; together with a null
            // DefaultValue this is what lets GetConfigurationValue load remotely and throw for a
            // missing value.
            IsRequired = true;
        }

        public virtual object GetPropertyValue(IDictionaryAdapter dictionaryAdapter, string valueKey, object storedValue, PropertyDescriptor property, bool ifExists)
        {
            // storedValue is whatever the adapter holds for the key; anything that is not a
            // ConfigurationValue is treated as missing.
            var configurationValue = GetConfigurationValue(dictionaryAdapter, storedValue as ConfigurationValue);
            return Parse(property, configurationValue);
        }

        protected object GetConfigurationValue(IDictionaryAdapter dictionaryAdapter, ConfigurationValue configurationValue)
        {
            // Remote loading is tried only when nothing usable is stored, there is no default to
            // fall back on and the key is required. The call blocks until the load task ends, then
            // rereads the key. If ConfigurationProvider is null, the reread still happens without
            // any load.
            if (!CanUseStoredValue(configurationValue) && DefaultValue == null && IsRequired)
            {
                ConfigurationProvider?.InitializeRemoteConfiguration(RemoteConfigurationProvider).Wait();
                configurationValue = dictionaryAdapter.ReadProperty(Key) as ConfigurationValue;
                if (configurationValue == null)
                {
                    throw new ArgumentException($"No valid value for [{Key}] found.");
                }
            }

            // Falls back to DefaultValue when nothing was found, or when only a local value exists
            // on a non-overridable key. Example: IsOverridable false, Local 8, no remote,
            // DefaultValue 5 gives 5.
            if (configurationValue == null || (!CanUseLocal(configurationValue) && !configurationValue.HasRemote))
            {
                return DefaultValue;
            }
            // A local value wins over the remote one only on overridable keys.
            return CanUseLocal(configurationValue) ? configurationValue.Local : configurationValue.Remote;
        }

        private bool CanUseStoredValue(ConfigurationValue configurationValue)
        {
            return configurationValue != null && (configurationValue.HasRemote || CanUseLocal(configurationValue));
        }

        private bool CanUseLocal(ConfigurationValue configurationValue)
        {
            // Local values count only when IsOverridable is set, so non-overridable keys read just
            // the remote value or the default.
            return configurationValue?.Local != null && IsOverridable;
        }

        protected object ParseEnum(string value, Type enumType)
        {
            try
            {
                // Underscores are dropped and case is ignored, so "file_system" parses as
                // FileSystem; any failure, including a null value, falls through to the EnumMember
                // search.
                return Enum.Parse(enumType, value.Replace("_", ""), true);
            }
            catch {}

            // Second try: matches the raw value, case-insensitively, against each member's
            // EnumMember name, so "windowscertstore" yields
            // CertificateSource.WindowsCertificationStore.
            foreach (var defaultValue in Enum.GetValues(enumType))
            {
                var enumMember = ((EnumMemberAttribute[])enumType.GetField(defaultValue.ToString()).GetCustomAttributes(typeof(EnumMemberAttribute), true)).FirstOrDefault();
                if (enumMember != null && string.Equals(enumMember.Value, value, StringComparison.OrdinalIgnoreCase))
                {
                    return defaultValue;
                }
            }
            throw new ArgumentException($"No defined value for [{value}] in enum [{enumType}].");
        }


        private TimeSpan ParseTimeSpan(string configurationValue)
        {
            double value = 0d;
            // The unit comes from the key, checked in this order: "minutes", then "seconds", then
            // "cron". A key such as spoolerUpdateCheckIntervalInMinutes with value "4" gives four
            // minutes.
            if (Key.IndexOf("minutes", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!double.TryParse(configurationValue, out value))
                {
                    throw new ArgumentException($"Unable to convert [{configurationValue}] of property [{Key}] to double.");
                }
                return TimeSpan.FromMinutes(value);

            }

            if (Key.IndexOf("seconds", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!double.TryParse(configurationValue, out value))
                {
                    throw new ArgumentException($"Unable to convert [{configurationValue}] of property [{Key}] to double.");
                }
                return TimeSpan.FromSeconds(value);
            }
            if (Key.IndexOf("cron", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var random = new Random();
                var regex = new Regex(@"_\/(\d+)");
                // Each "_/N" becomes "R/N" with R random in 0..N-1, so "0 _/15 * * * ?" might
                // become "0 7/15 * * * ?". This spreads the start times of separate instances.
                var newConfigurationValue = regex.Replace(configurationValue, match => $"{random.Next(int.Parse(match.Groups[1].Value))}/{match.Groups[1].Value}");
                try
                {
                    var expression = new CronExpression(newConfigurationValue);
                    var first = expression.GetTimeAfter(DateTimeOffset.UtcNow);
                    var second = expression.GetTimeAfter(first.Value);
                    var span = second.Value - first.Value;
                    // Returns half the gap between the next two firings: a rule firing every 15
                    // minutes gives 7.5 minutes.
                    return TimeSpan.FromTicks(span.Ticks/2);
                }
                catch (Exception e)
                {
                    throw new ArgumentException($"Unable to convert [{configurationValue}] of property [{Key}] to cron rule, message: [{e.Message}].");
                }
            }

            // Any other key takes TimeSpan text, so "0:0:2" is two seconds.
            return TimeSpan.Parse(configurationValue);
        }

        public void Initialize(PropertyDescriptor propertyDescriptor, object[] behaviors)
        {
        }

        public string GetKey(IDictionaryAdapter dictionaryAdapter, string key, PropertyDescriptor property)
        {
            // Derives a camel-case key from the property name, e.g. SpoolerId becomes spoolerId.
            if (string.IsNullOrEmpty(Key))
            {
                Key = char.ToLowerInvariant(property.PropertyName[0]) + property.PropertyName.Substring(1);
            }

            return Key;
        }
    }
}
