/*
 * Settings for the certificate used by the service and for HTTP authentication, including Azure
 * Active Directory parameters.
 */
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using Configuration.Attributes;
using Contracts;

namespace Configuration
{
    public interface ISecurityConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        /// <summary>
        /// Values are the EnumMember strings of CertificateSource, such as "filesystem"; the key is
        /// required, so a missing value leads to the remote load.
        /// </summary>
        [ConfigurationKey(Key = "dsCertificateSource", IsOverridable = true)]
        CertificateSource CertificateSource { get; }

        /// <summary>
        /// Default "My" names the personal store in StoreName.
        /// </summary>
        [ConfigurationKey(Key = "dsCertificateStore", DefaultValue = "My", IsOverridable = true)]
        StoreName CertificateStore { get; }

        [ConfigurationKey(Key = "dsCertificateStoreIdentifier", IsOverridable = true)]
        string CertificateId { get; }

        [ConfigurationKey(Key = "dsCertificateFileSource", IsOverridable = true)]
        string CertificateFilePath { get; }

        /// <summary>
        /// The default is given as text, the member name "None", in the same form as stored values.
        /// </summary>
        [ConfigurationKey(IsOverridable = true, DefaultValue = "None")]
        HttpAuthenticationMethod HttpAuthenticationMethod { get; }

        [ConfigurationKey(IsOverridable = true)]
        string AzureActiveDirectoryTenant { get; }

        [ConfigurationKey(IsOverridable = true)]
        string AzureActiveDirectoryAuthorizationEndpoint { get; }

        [ConfigurationKey(IsOverridable = true)]
        string AzureApplicationIdUri { get; }

        [ConfigurationKey(IsOverridable = true)]
        string AzureNativeClientId { get; }

        [ConfigurationKey(IsOverridable = true)]
        string AzureNativeClientRedirectUri { get; }
    }
}
