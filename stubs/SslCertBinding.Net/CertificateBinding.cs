// Stand-in for SslCertBinding.Net (not served): the Windows http.sys table that ties a certificate
// to an address. There is no http.sys here, so the table is kept in this process only.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SslCertBinding.Net
{
    public class CertificateBinding
    {
        public string Thumbprint { get; }
        public StoreName StoreName { get; }
        public IPEndPoint IpPort { get; }
        public Guid AppId { get; }

        public CertificateBinding(string thumbprint, StoreName storeName, IPEndPoint ipPort, Guid appId)
        {
            Thumbprint = thumbprint;
            StoreName = storeName;
            IpPort = ipPort;
            AppId = appId;
        }
    }

    public class CertificateBindingConfiguration
    {
        static readonly Dictionary<IPEndPoint, CertificateBinding> bindings = new Dictionary<IPEndPoint, CertificateBinding>();

        public CertificateBinding[] Query(IPEndPoint ipPort)
        {
            lock (bindings)
                return bindings.TryGetValue(ipPort, out var binding) ? new[] { binding } : new CertificateBinding[0];
        }

        public void Delete(IPEndPoint ipPort)
        {
            lock (bindings)
                bindings.Remove(ipPort);
        }

        public void Bind(CertificateBinding binding)
        {
            lock (bindings)
                bindings[binding.IpPort] = binding;
        }
    }
}
