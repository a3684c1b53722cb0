using System;
using System.Net;
using Configuration.Attributes;

namespace Configuration
{
    /// <summary>
    /// HTTP client configuration. Mostly to set how to validate https certificates.
    /// </summary>
    public interface IHttpConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        /// <summary>
        /// To be used in order to limit amount of time to test project environment without timeouts. Default to 10 minutes.
        /// </summary>
        [ConfigurationKey(Key = "HttpRequestTimeout", DefaultValue = "0:10:0", IsOverridable = true)]
        TimeSpan Timeout { get; }

        /// <summary>
        /// Decides if http client should accept compression. Default to true.
        /// </summary>
        [ConfigurationKey(Key = "HttpCompression", DefaultValue = true, IsOverridable = true)]
        bool Compression { get; }

        /// <summary>
        /// Maximum amount of concurrent connections to server. Default to 100.
        /// </summary>
        [ConfigurationKey(Key = "MaxHttpConnections", DefaultValue = 100, IsOverridable = true)]
        int MaxConnections { get; }

        /// <summary>
        /// Controls the http client to use HTTPS when possible. Default to true.
        /// </summary>
        [ConfigurationKey(Key = "SecureHttp", DefaultValue = true, IsOverridable = true)]
        bool Secure { get; }

        /// <summary>
        /// Defines list of security protocols used in communication. Default to TLS 1.2.
        /// </summary>
        [ConfigurationKey(Key = SecurityProtocolsHelper.HttpsSecurityProtocolsKeyName, DefaultValue = "Tls12", IsOverridable = true)]
        SecurityProtocolType HttpSecurityProtocols { get; }

        /// <summary>
        /// Controls the https certificate chain validity callback. Default to false.
        /// </summary>
        [ConfigurationKey(DefaultValue = false, IsOverridable = true)]
        bool IgnoreCertificateChainError { get; }
    }
}
