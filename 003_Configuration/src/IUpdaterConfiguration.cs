/*
 * Settings for automatic updates; unlike the other setting groups, it does not include the common
 * settings.
 */
using System;
using Configuration.Attributes;

namespace Configuration
{
    public interface IUpdaterConfiguration : IConfigurationChangeNotifier
    {
        [ConfigurationKey(Key = "automaticUpdatesEnabled", IsOverridable = true, DefaultValue = false)]
        bool Enabled { get; }

        /// <summary>
        /// The key contains "Minutes", so the default "4" means a four-minute interval.
        /// </summary>
        [ConfigurationKey(Key = "spoolerUpdateCheckIntervalInMinutes", IsOverridable = true, DefaultValue = "4")]
        TimeSpan HeartBeatInterval { get; }

        [ConfigurationKey(Key = "imsCommunicationPort", IsOverridable = true, DefaultValue = "7348")]
        int Port { get; }
    }
}
