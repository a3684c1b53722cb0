using System;
using System.Globalization;

namespace CodeModel.Updater.Diff
{
    /// <summary>
    /// Where the editor's news, release list and patches are served. The server is the setting
    /// CODEMODEL_UPDATE_SERVER (an environment variable), or this machine's port 8087.
    /// </summary>
    public static class Constants
    {
        public static string ServerAddress => (Environment.GetEnvironmentVariable("CODEMODEL_UPDATE_SERVER") ?? "http://127.0.0.1:8087").TrimEnd('/');

        /// <summary>
        /// The latest news for the welcome page, as a JSON array.
        /// </summary>
        public static string GetLatestNewsServerPath(string platform)
        {
            return $"{ServerAddress}/news/{platform}.json";
        }

        /// <summary>
        /// The release list (ReleasePathsData as XML).
        /// </summary>
        public static string GetReleasePathsXmlURI()
        {
            return $"{ServerAddress}/releases/releasepaths.xml";
        }

        /// <summary>
        /// The zip of files that take an install to the version.
        /// </summary>
        public static Uri GetVersionPatchZipFile(decimal version)
        {
            return new Uri($"{ServerAddress}/releases/{version.ToString(CultureInfo.InvariantCulture)}/patch.zip");
        }
    }
}
