/*
 * Makes a server certificate available in a LocalMachine Windows certificate store and reports its
 * thumbprint. TryInstallCertificate branches on the configured source. For a Windows store it only
 * searches the configured store. For a file path, or for the bundled default .pfx, it imports the
 * file into the LocalMachine Personal (My) store unless a certificate with the same thumbprint is
 * already there. A missing certificate or a failed import yields false with an empty thumbprint.
 */
namespace HttpServer.Certificates
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using Configuration;
    using NLog;

    internal class CertificateInstaller : ICertificateInstaller
    {
        private readonly ISecurityConfiguration configuration;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built from the executing assembly's directory, so the default .pfx is expected in a
        /// Certificates subfolder next to the binary.
        /// </summary>
        private readonly string defaultCertificatePath = $@"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\Certificates\SafeQ DS Web Server.pfx";

        public CertificateInstaller(ISecurityConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public bool TryInstallCertificate(out string thumbprint)
        {
            switch (configuration.CertificateSource)
            {
                case CertificateSource.WindowsCertificationStore:
                    logger.Debug($"Windows Store certificate source selected. Store:[{configuration.CertificateStore}] Identifier:[{configuration.CertificateId}]");
                    // CertificateId may be either a thumbprint or a subject name, because
                    // FindCertificate searches by both.
                    if (!FindCertificate(this.configuration.CertificateStore, out thumbprint))
                    {
                        logger.Debug($"Certificate with id [{this.configuration.CertificateId}] does not exist.");
                        return false;
                    }
                    return true;

                case CertificateSource.FileSystem:
                    logger.Debug($"File system certificate source selected. File path: [{configuration.CertificateFilePath}]");
                    if (File.Exists(configuration.CertificateFilePath))
                    {
                        return InstallCertificate(this.configuration.CertificateFilePath, out thumbprint);
                    }
                    logger.Error($"Specified certificate [{configuration.CertificateFilePath}] does not exist.");
                    thumbprint = "";
                    return false;

                case CertificateSource.Default:
                    logger.Debug("Default certificate store selected in configuration.");
                    return InstallCertificate(defaultCertificatePath, out thumbprint);
            }

            // Reached only for a CertificateSource value that none of the cases above handle.
            thumbprint = "";
            return false;
        }

        private bool FindCertificate(StoreName storeName, out string thumbprint)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            // Both lookups run while the store is open. With validOnly: false, expired or
            // untrusted certificates are still returned.
            var foundCertificatesByThumbPrint = store.Certificates.Find(X509FindType.FindByThumbprint, this.configuration.CertificateId, validOnly: false);
            var foundCertificatesBySubject = store.Certificates.Find(X509FindType.FindBySubjectName, this.configuration.CertificateId, validOnly: false);

            store.Close();

            // A thumbprint match takes precedence over a subject match. When several certificates
            // match, the first one in the collection is used.
            if (foundCertificatesByThumbPrint.Count > 0)
            {
                thumbprint = foundCertificatesByThumbPrint[0].Thumbprint;
                return true;
            }

            if (foundCertificatesBySubject.Count > 0)
            {
                thumbprint = foundCertificatesBySubject[0].Thumbprint;
                return true;
            }

            thumbprint = string.Empty;
            return false;
        }

        private bool InstallCertificate(string path, out string thumbprint)
        {
            X509Certificate2 certificate;
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            try
            {
                // The .pfx is opened with an empty password. MachineKeySet with PersistKeySet
                // places the private key in the machine key container and keeps it there after
                // this object is gone.
                certificate = new X509Certificate2(path, string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                store.Open(OpenFlags.ReadWrite);
                // The add is skipped when the thumbprint is already in the store, so repeated
                // starts do not add duplicates, and the thumbprint is still returned.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                {
                    store.Add(certificate);
                    logger.Debug("Certification installed.");
                }
            }
            catch (Exception exception)
            {
                this.logger.Error(exception, "Unable to install certificate.");
                thumbprint = "";
                return false;
            }
            finally
            {
                // Runs on both the success and the failure path, so the store is closed even when
                // loading the file throws.
                store.Close();
            }

            thumbprint = certificate.Thumbprint;
            return true;
        }
    }
}
