/*
 * Settings for delivering jobs to printers, added to the common settings together with change
 * notification.
 */
using Configuration.Attributes;

namespace Configuration
{
    public interface IDeliveryConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        [ConfigurationKey(DefaultValue = 30000, IsOverridable = true)]
        int RawPrinterConnectionTimeout { get; }

        [ConfigurationKey(DefaultValue = 0, IsOverridable = true)]
        int RawPrinterConnectionLingerTimeout { get; }

        [ConfigurationKey(DefaultValue = 900000, IsOverridable = true)]
        int IppPrinterConnectionTimeout { get; }

        /// <summary>
        /// Key differs from the property name. The value is required, not overridable and has no
        /// default, so only a remote value is used.
        /// </summary>
        [ConfigurationKey(Key = "mpsConvertorPass")]
        string AsposeLicensePassword { get; }

        [ConfigurationKey(Key = "internalLdapReplaceAtChar")]
        string LdapAtCharReplacement { get; }

        [ConfigurationKey(DefaultValue = "1.1", IsOverridable = true)]
        string IppVersion { get; }

        [ConfigurationKey(DefaultValue = false, IsOverridable = true)]
        bool RemovePjlDminfoForHp { get; set; }
    }
}
