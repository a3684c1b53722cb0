/*
 * Installs an Aspose.Pdf license once per process from an XOR-encoded resource embedded in the
 * executing assembly. Activate guards installation with a lock and a static flag.
 * InstallAsposeLicense passes the configured password through Decrypt, DecodeLicense reads the
 * resource as text, Decode XORs it with that password, and the UTF-8 bytes of the result go to
 * License.SetLicense.
 */
namespace JobModifier.AsposeLicense
{
    using System;
    using System.Reflection;
    using System.IO;
    using System.Text;
    using NLog;
    using Configuration;

    internal class LicenseActivator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string asposeEmbeddedLicense = "JobModifier.AsposeLicense.LAT.enc";
        /// <summary>
        /// Set only after SetLicense returns, so a failed install leaves it false and a later call
        /// tries again.
        /// </summary>
        private static bool licenseActivated;

        internal static void Activate(string password)
        {
            // The flag check and the install run under one lock, so concurrent callers install the
            // license only once.
            lock (LicenseActivator.asposeEmbeddedLicense)
            {
                if (LicenseActivator.licenseActivated)
                {
                    // don't have to activate again
                    return;
                }

                LicenseActivator.InstallAsposeLicense(password);
                LicenseActivator.licenseActivated = true;
            }
        }

        private static void InstallAsposeLicense(string password)
        {
            try
            {
                using (var stream = DecodeLicense(LicenseActivator.asposeEmbeddedLicense, password.Decrypt()))
                {
                    var license = new Aspose.Pdf.License();
                    license.SetLicense(stream);
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Failed to activate Aspose license.");
                throw;
            }
        }

        internal static Stream DecodeLicense(string licenseFile, string password)
        {
            using (var stream1 = Assembly.GetExecutingAssembly().GetManifestResourceStream(licenseFile))
            {
                string text;
                using (var streamReader = new StreamReader(stream1))
                {
                    text = streamReader.ReadToEnd();
                }

                var decode = LicenseActivator.Decode(text, password);
                return new MemoryStream(Encoding.UTF8.GetBytes(decode));
            }
        }

        /// <summary>
        /// Each character is XORed with the password character at index modulo password length, so
        /// with a 3-character password index 3 reuses password[0]. Applying it twice with the same
        /// password gives back the input.
        /// </summary>
        private static string Decode(string input, string password)
        {
            var inputCharArray = input.ToCharArray();
            var paswordLentght = password.Length;
            var str = string.Empty;

            for (var index = 0; index < inputCharArray.Length; ++index)
            {
                str += ((char)(inputCharArray[index] ^ password[index % paswordLentght])).ToString();
            }

            return str;
        }
    }
}
