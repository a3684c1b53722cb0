/*
 * Settings shared by most other configuration interfaces, each read through
 * ConfigurationKeyAttribute under the camel-cased property name unless Key is set. All of them are
 * overridable, so a local value beats the remote one.
 */
using System;
using System.ComponentModel;
using Configuration.Attributes;

namespace Configuration
{
    public interface ICommonConfiguration
    {
        /// <summary>
        /// No default and required: if no usable value is stored, the remote configuration is
        /// loaded, and a key that still cannot be read throws.
        /// </summary>
        [ConfigurationKey(IsOverridable = true)]
        Guid SpoolerId { get; }

        [ConfigurationKey(DefaultValue = false, IsOverridable = true)]
        bool IsServer { get; }

        [ConfigurationKey(DefaultValue = 65536, IsOverridable = true)]
        int BufferSize { get; }

        [ConfigurationKey(DefaultValue = "0.0.0.0", IsOverridable = true)]
        string ListeningOnAddress { get; }

        [ConfigurationKey(DefaultValue = 5559, IsOverridable = true)]
        int SpoolerPort { get; }

        [ConfigurationKey(DefaultValue = false, IsOverridable = true)]
        bool DumpMemoryOnCrash { get; }

        /// <summary>
        /// Optional with no default, so GetConfigurationValue returns null for a missing value
        /// instead of loading remotely or throwing.
        /// </summary>
        [ConfigurationKey(IsRequired = false, IsOverridable = true)]
        string Culture { get; set; }

        /// <summary>
        /// The key contains "Seconds", which ParseTimeSpan reads as a number of seconds, so "5"
        /// means five seconds.
        /// </summary>
        [ConfigurationKey(Key = "notificationWindowTimeoutSeconds", IsOverridable = true,DefaultValue = "5")]
        TimeSpan NotificationWindowTimeout { get; }

        /// <summary>
        /// No unit word in the key, so this is TimeSpan text: two seconds.
        /// </summary>
        [ConfigurationKey(DefaultValue = "0:0:2", IsOverridable = true)]
        TimeSpan ProcessingFinishedWindowTimeout { get; }

        [ConfigurationKey(IsRequired =false, DefaultValue = false, IsOverridable = true)]
        bool SaveTickets { get; }

        [ConfigurationKey(IsRequired = false, IsOverridable = true)]
        [TypeConverter(typeof(StringToSystemPath))]
        string PrintedJobPath { get; }
    }
}
