namespace HttpServer.Certificates
{
    using Configuration;

    /// <summary>
    /// Certificate installer.
    /// </summary>
    public interface ICertificateInstaller
    {
        /// <summary>
        /// Tries to install certificate according to its configuration.
        /// </summary>
        /// <param name="thumbprint">Found certificate thumbprint.</param>
        /// <returns>True if installing succeeds. False otherwise.</returns>
        bool TryInstallCertificate(out string thumbprint);
    }
}
