/*
 * Settings for the main application, adding change notification to the common settings. Properties
 * without IsOverridable ignore local values and use only the remote value or the default.
 */
using System;
using Configuration.Attributes;

namespace Configuration
{
    public interface IConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        /// <summary>
        /// Required and without a default, so a missing value triggers the remote load and throws
        /// if the key still cannot be read.
        /// </summary>
        [ConfigurationKey]
        Resolution PreviewResolution { get; }

        [ConfigurationKey(DefaultValue = false)]
        bool OfflinePrintEnabled { get; }

        [ConfigurationKey(DefaultValue = 10)]
        int MaximumOfflinePrinters { get; }

        [ConfigurationKey(DefaultValue = "lastUsedPrinters.json")]
        string LastUsedPrintersFileName { get; }

        [ConfigurationKey(DefaultValue = 5555, IsOverridable = true)]
        int ControllerPort { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = true)]
        bool ServerDiscoveryEnabled { get; }

        /// <summary>
        /// No unit word in the key, so this is TimeSpan text: one minute.
        /// </summary>
        [ConfigurationKey(IsOverridable = true, DefaultValue = "0:1:0")]
        TimeSpan ConnectionLostTimeout { get; }

        [ConfigurationKey(DefaultValue = 5558, IsOverridable = true)]
        int DesktopInterfacePort { get; }

        /// <summary>
        /// Defaults to an empty array when no value exists.
        /// </summary>
        [ConfigurationKey(IsOverridable = true, DefaultValue = new string[] { })]
        string[] ServerSpoolerAddresses { get; }

        [ConfigurationKey(DefaultValue = true, IsOverridable = true)]
        bool UpdateLocations { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = 5)]
        int NumberOfRetriesInCommunication { get; }
    }
}
