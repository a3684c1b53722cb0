// Stand-in for the Ymq message bus (not in the repo, not served): the settings of a connection.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Ymq
{
    public enum Encryption
    {
        None,
        Plain
    }

    public enum Protocol
    {
        Tcp
    }

    /// <summary>
    /// Certificate settings of a secured connection. The stand-in keeps them but sends plain TCP.
    /// </summary>
    public class SecuritySettings
    {
        public string CertificateThumbprint { get; }
        public StoreName CertificateStore { get; }
        public bool ValidateServerCertificateHost { get; }
        public Encryption Encryption { get; }

        public SecuritySettings(string certificateThumbprint, StoreName certificateStore, bool validateServerCertificateHost, Encryption encryption)
        {
            CertificateThumbprint = certificateThumbprint;
            CertificateStore = certificateStore;
            ValidateServerCertificateHost = validateServerCertificateHost;
            Encryption = encryption;
        }
    }

    /// <summary>
    /// Id names this end to the other side (a server addresses its clients by it); Timeout bounds
    /// each reconnect attempt.
    /// </summary>
    public class ConnectionSettings
    {
        public string Id { get; }
        public string Identity { get; }
        public SecuritySettings Security { get; }
        public TimeSpan Timeout { get; }

        public ConnectionSettings(string id, string identity, SecuritySettings security, TimeSpan timeout)
        {
            Id = id;
            Identity = identity;
            Security = security;
            Timeout = timeout;
        }
    }
}
