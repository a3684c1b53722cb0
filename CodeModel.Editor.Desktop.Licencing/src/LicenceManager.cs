using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Portable.Licensing;

namespace CodeModel.Editor.Desktop.Licencing
{
    /// <summary>
    /// The licence of the editor and its updater. A 30 day trial is recorded on this machine when
    /// the user starts it; a full licence is the signed licence file that online activation
    /// returns, kept per version of the product, and only counts when its signature verifies.
    /// Files live in the user's application data, folder CodeModel.
    /// </summary>
    public static class LicenceManager
    {
        public enum LicenceState
        {
            FirstTimeLoad,
            DoesntExist,
            Invalid,
            InvalidForThisDevice,
            TrialExpired,
            FullExpired,
            Valid,
        }

        const decimal Version = 1.12m;
        const int TrialDays = 30;

        /// <summary>
        /// The product's public key, which full licences are signed for; the first commit holds
        /// none.
        /// </summary>
        const string PublicKey = "";

        static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CodeModel");
        static string TrialFile => Path.Combine(DataDir, "trial.lic");
        static string LicenceFile(decimal version) => Path.Combine(DataDir, version.ToString(CultureInfo.InvariantCulture), "licence.lic");

        /// <summary>
        /// The licensing server: the setting CODEMODEL_LICENSING_SERVER (an environment variable),
        /// or this machine's port 8088.
        /// </summary>
        static string ServerAddress => (Environment.GetEnvironmentVariable("CODEMODEL_LICENSING_SERVER") ?? "http://127.0.0.1:8088").TrimEnd('/');

        static DateTime? trialStart;
        static License fullLicence;

        /// <summary>
        /// Trial while only a trial exists, Standard once a full licence file exists, else null.
        /// </summary>
        public static LicenseType? Type { get; private set; }

        /// <summary>
        /// The state of the full licence; with a trial running and none, DoesntExist.
        /// </summary>
        public static LicenceState CurrentLicenceState { get; private set; } = LicenceState.FirstTimeLoad;

        public static bool TrialHasExpired => trialStart != null && DateTime.UtcNow >= trialStart.Value.AddDays(TrialDays);

        public static bool CurrentLicenceIsValid => CurrentLicenceState == LicenceState.Valid || (Type == LicenseType.Trial && !TrialHasExpired);

        /// <summary>
        /// Whole days left of the trial or the full licence, 0 once over.
        /// </summary>
        public static int DaysRemaining
        {
            get
            {
                var end = Type == LicenseType.Standard ? fullLicence?.Expiration : trialStart?.AddDays(TrialDays);
                return end == null ? 0 : Math.Max(0, (int)Math.Ceiling((end.Value - DateTime.UtcNow).TotalDays));
            }
        }

        /// <summary>
        /// Reads the trial record and this version's licence file.
        /// </summary>
        public static void Load()
        {
            trialStart = null;
            fullLicence = null;
            Type = null;

            if (File.Exists(TrialFile))
            {
                trialStart = DateTime.Parse(XElement.Load(TrialFile).Element("Started").Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                Type = LicenseType.Trial;
            }

            var licenceFile = LicenceFile(Version);
            if (File.Exists(licenceFile))
            {
                Type = LicenseType.Standard;
                try
                {
                    fullLicence = License.Load(File.ReadAllText(licenceFile));
                }
                catch (Exception)
                {
                    CurrentLicenceState = LicenceState.Invalid;
                    return;
                }
                CurrentLicenceState = !fullLicence.VerifySignature(PublicKey) ? LicenceState.Invalid
                    : fullLicence.Expiration < DateTime.UtcNow ? LicenceState.FullExpired
                    : LicenceState.Valid;
            }
            else if (!Directory.Exists(DataDir))
            {
                CurrentLicenceState = LicenceState.FirstTimeLoad;
            }
            else
            {
                CurrentLicenceState = TrialHasExpired ? LicenceState.TrialExpired : LicenceState.DoesntExist;
            }
        }

        /// <summary>
        /// Starts the trial, once per machine: false when a trial was started before.
        /// </summary>
        public static bool TryStartTrialLicence()
        {
            if (File.Exists(TrialFile))
            {
                return false;
            }
            Directory.CreateDirectory(DataDir);
            new XElement("Trial", new XElement("Started", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))).Save(TrialFile);
            Load();
            return CurrentLicenceIsValid;
        }

        /// <summary>
        /// Sends the email and licence key to the licensing server, which answers "s" and the
        /// signed licence, or a refusal. The licence is kept and must then verify.
        /// </summary>
        public static async Task<(bool success, string message)> ActivateFullLicence(string email, string transactionId)
        {
            string reply;
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new FormUrlEncodedContent(new Dictionary<string, string> { { "email", email }, { "id", transactionId } });
                    var response = await client.PostAsync($"{ServerAddress}/licensing/activate_licence.php", content).ConfigureAwait(false);
                    reply = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                return (false, "Unable to reach the licensing server: " + ex.Message);
            }

            if (reply.Length < 1 || char.ToLowerInvariant(reply[0]) != 's')
            {
                return (false, reply.Length > 1 ? reply.Substring(1).Trim() : null);
            }

            var licenceFile = LicenceFile(Version);
            Directory.CreateDirectory(Path.GetDirectoryName(licenceFile));
            File.WriteAllText(licenceFile, reply.Substring(1));
            Load();
            return CurrentLicenceState == LicenceState.Valid ? (true, null) : (false, "The licence received is not valid.");
        }

        /// <summary>
        /// The full licence's key and email, when one is loaded.
        /// </summary>
        public static bool GetFullLicenceData(out string key, out string email)
        {
            key = fullLicence?.Id.ToString();
            email = fullLicence?.Customer?.Email;
            return fullLicence != null;
        }

        /// <summary>
        /// After an update, the full licence moves on with the product: the new version's folder
        /// gets this version's licence file.
        /// </summary>
        public static void RecreateFullLicenceFileForNewVersion(decimal newVersion)
        {
            var licenceFile = LicenceFile(Version);
            if (!File.Exists(licenceFile))
            {
                return;
            }
            var newFile = LicenceFile(newVersion);
            Directory.CreateDirectory(Path.GetDirectoryName(newFile));
            File.Copy(licenceFile, newFile, true);
        }
    }
}
