using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Serialization;
using CodeModel.Updater.Diff;

namespace CodeModel.Editor.Desktop.Updater
{
    /// <summary>
    /// Whether the update server has a newer version than this one, and where the updater that
    /// installs it is.
    /// </summary>
    public static class UpdateManager
    {
        const decimal Version = 1.12m;

        public static decimal NewVersion { get; private set; }

        public static string LatestVersionReleaseNotes { get; private set; }

        /// <summary>
        /// The updater sits beside the editor's folder: App/Waveform.exe and Updater/BrisaLia.Updater.exe.
        /// </summary>
        public static string UpdaterFilepath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Updater", "BrisaLia.Updater.exe"));

        /// <summary>
        /// Reads the release list (and the newest version's notes, releases/{version}/notes.txt);
        /// true when a newer version is out. An unreachable server means no update.
        /// </summary>
        public static bool CheckForUpdate()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var list = client.GetStreamAsync(Constants.GetReleasePathsXmlURI()).Result;
                    var releases = (ReleasePathsData)new XmlSerializer(typeof(ReleasePathsData)).Deserialize(list);
                    NewVersion = releases.Paths.Select(p => p.Version).DefaultIfEmpty(Version).Max();
                    if (NewVersion <= Version)
                    {
                        return false;
                    }
                    var notes = client.GetAsync(new Uri(Constants.GetVersionPatchZipFile(NewVersion), "notes.txt")).Result;
                    LatestVersionReleaseNotes = notes.IsSuccessStatusCode ? notes.Content.ReadAsStringAsync().Result : "";
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
