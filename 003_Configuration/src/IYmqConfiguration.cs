/*
 * Settings for the Ymq connection's certificate and encryption. Every property has a non-null
 * default, so none of them triggers the remote load.
 */
using System.Security.Cryptography.X509Certificates;
using Configuration.Attributes;
using Ymq;
using YmqEncryption = Ymq.Encryption;

namespace Configuration
{
    public interface IYmqConfiguration 
    {
        [ConfigurationKey(IsOverridable = true, DefaultValue = "My")]
        StoreName CertificateStore { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = "")]
        string CertificateThumbprint { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = "true")]
        bool ValidateServerCertificateHost { get; }
        
        /// <summary>
        /// Ymq.Encryption is aliased because the property is also named Encryption.
        /// </summary>
        [ConfigurationKey(IsOverridable = true, DefaultValue = "Plain")]
        YmqEncryption Encryption { get; }
    }
}
