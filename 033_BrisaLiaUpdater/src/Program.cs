/*
 * Checks the user's licence, then brings the installed application up to date by downloading and
 * applying every patch newer than version 1.12. The licence check runs first and ends the program
 * on failure: trial licences are judged locally, and other licences are confirmed online. Patches
 * come from a downloaded XML list and are processed one at a time. Each download runs through
 * WebClient's async API while the caller blocks on downloadEvent, and the completion handler
 * unzips the patch, moves its contents over the install root and launches the app after the last
 * one. Main waits on resetEvent before rebuilding the licence file for the newest version.
 */
using CodeModel.Editor.Desktop.Licencing;
using CodeModel.Updater.Diff;
using Portable.Licensing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;


namespace BrisaLia.Updater
{
    public class UpdaterProgram
    {
        /// <summary>
        /// When true, both licence dialogs return at once without printing or prompting, so the
        /// check can run with no console input.
        /// </summary>
        public static bool IsTestMode = false;

        /// <summary>
        /// Path of the zip currently being downloaded. It is set before each download and read by
        /// the completion handler, which works only because downloads never overlap.
        /// </summary>
        static string downloadPath = null;
        static object progressLock = new object();
        /// <summary>
        /// Blocks DownloadUnzipAndCopyPatch until the completion handler, or its own catch block,
        /// sets it. It is reset before each download.
        /// </summary>
        static System.Threading.ManualResetEvent downloadEvent = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Main waits on this. It is set by the completion handler of the patch flagged last, or by
        /// any failure to start a download.
        /// </summary>
        static System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);
        static void Main(string[] args)
        {
            // The printed version is the same literal that GetFilesToDownload compares against.
            Console.WriteLine(string.Format("v{0}", 1.12m));
            // An expired licence has had its message and menu; only a missing one is reported here.
            if (!CheckLicenceIsValid().Result) { if (LicenceManager.Type == null) LicenceDoesNotExist(); return; }
            // Null means the list could not be fetched, and an empty list means nothing is newer
            // than 1.12. Both end the program below.
            List<decimal> downloadList = GetFilesToDownload().Result;
            
            if(downloadList != null && downloadList.Count > 0)
            {
                // Patches are applied in list order. Only the final index is flagged isLast, which
                // triggers the app launch and the resetEvent signal.
                for(int i = 0; i < downloadList.Count; i++)
                    DownloadUnzipAndCopyPatch(Constants.GetVersionPatchZipFile(downloadList[i]), downloadList[i], i == downloadList.Count -1);
            }
            else return;
            
            // Each download already blocked until its handler finished, so this returns once the
            // last handler or a start failure sets resetEvent.
            resetEvent.WaitOne();
            // Last() is the last patch applied in list order, not necessarily the highest version,
            // and its version is passed to RecreateFullLicenceFileForNewVersion.
            LicenceManager.RecreateFullLicenceFileForNewVersion(downloadList.Last());
        }
        /// <summary>
        /// Every false result after a licence type is loaded first shows the expired dialog. When
        /// no type is loaded, no dialog is shown here.
        /// </summary>
        public static async Task<bool> CheckLicenceIsValid(bool debugAllowOnlineVerification = true)
        {
            LicenceManager.Load();
            // With no licence type, the result is just !TrialHasExpired. Main reports the missing
            // licence only when this returns false.
            if (LicenceManager.Type == null) return !LicenceManager.TrialHasExpired;

            // Trial licences are judged only by expiry. Every other type needs a Valid state,
            // readable key and email, and a successful online check.
            if (LicenceManager.Type == LicenseType.Trial)
            {
                if (LicenceManager.TrialHasExpired)
                {
                    LicenceExpiredDialog();
                    return false;
                }
            }
            else
            {
                string key, email;
                bool fullLicenceDataSuccess = LicenceManager.GetFullLicenceData(out key, out email);

                // Either a non-Valid state or a failed data read ends the check before any network
                // call is made.
                if (LicenceManager.CurrentLicenceState != LicenceManager.LicenceState.Valid || !fullLicenceDataSuccess)
                {
                    LicenceExpiredDialog();
                    return false;
                }
                else
                {
                    try
                    {
                        using (var client = new HttpClient())
                        {
                            var values = new Dictionary<string, string>
                            {
                                {"email", email },
                                {"id", key }
                            };

                            var content = new FormUrlEncodedContent(values);
                            // Posts the email and key form-encoded, with the key sent as "id".
                            var response = await client.PostAsync(string.Format("{0}/licensing/validate_licence.php", "http://licensing.example"), content).ConfigureAwait(false);

                            var responseString = await response.Content.ReadAsStringAsync();

                            // Only the first character decides the result: a reply such as
                            // "success" or "S" passes, while an empty reply or one starting with
                            // any other letter fails.
                            if (responseString.Length < 1 || responseString.ToLower()[0] != 's')
                            {
                                LicenceExpiredDialog();
                                return false;
                            }
                        }
                    }
                    catch
                    {
                        // Any exception from the request or the read counts as invalid, so a full
                        // licence cannot update while offline.
                        LicenceExpiredDialog();
                        return false;
                    }
                }
            }

            // Reached by a trial that has not expired or a full licence that was confirmed online.
            return true;
        }

        static void LicenceDoesNotExist()
        {
            if (IsTestMode) return;

            Console.WriteLine("Error: Your do not have a Licence, so you cannot receive updates.");
            Console.WriteLine("Please open Waveform to start a new trial or buy a licence from the website.");
            OptionsMenu();
        }
        static void LicenceExpiredDialog()
        {
            if (IsTestMode) return;

            Console.WriteLine("Error: Your Licence Has Expired, so you can no longer receive new updates.");
            OptionsMenu();
        }
        /// <summary>
        /// Loops until the input parses as 0, 1 or 2. Option 2 matches no case, so the method
        /// simply returns.
        /// </summary>
        static void OptionsMenu()
        {
            Console.WriteLine();
            Console.WriteLine("Please choose from one of the following options by entering the index and pressing Enter:");
            Console.WriteLine("0: Open browser to buy a new licence");
            Console.WriteLine("1: Open Waveform");
            Console.WriteLine("2: Quit");

            bool gotInput = false;
            int input = 0;
            while (!gotInput)
            {
                Console.Write("Input: ");
                // Inputs such as "3", "-1" or "abc" print the error and prompt again.
                if (!int.TryParse(Console.ReadLine(), out input) || input < 0 || input > 2) Console.WriteLine("Invalid Input. Please try again.");
                else gotInput = true;
            }
            
            switch(input)
            {
                case 0:
                    Process.Start("http://www.shop.example/download_buy.html");
                    break;
                case 1:
                    OpenWaveformExe();
                    break;
            }
        }
        /// <summary>
        /// Returns null if the download fails, otherwise every version in the XML list newer than
        /// 1.12.
        /// </summary>
        static async Task<List<decimal>> GetFilesToDownload()
        {
            Console.WriteLine("Downloading Patch List...");
            using (HttpClient client = new HttpClient())
            {
                byte[] byteArray;
                try
                {
                    // Any exception while fetching becomes a null array and is handled like a
                    // failed download.
                    byteArray = await client.GetByteArrayAsync(Constants.GetReleasePathsXmlURI()).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failed download reports as no patch list.
                    byteArray = null;
                }

                if (byteArray == null)
                {
                    Console.WriteLine("Download Failed: Unable to download the patch list. Please check you are connected to the internet and try again.");
                    // Waits for Enter so the message stays visible before Main exits on the null
                    // result.
                    Console.ReadLine();
                    return null;
                }
                else
                {
                    Console.WriteLine("Download Complete...");
                    List<decimal> downloadList = new List<decimal>();
                    using (var stream = new MemoryStream(byteArray))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(ReleasePathsData));

                        var releasePathsData = ((ReleasePathsData)xmlSerializer.Deserialize(stream));
                        for (int i = 0; i < releasePathsData.Paths.Count; i++)
                        {
                            var releasePath = releasePathsData.Paths[i];
                            // Only versions strictly greater than 1.12 are kept, in XML order with
                            // no sorting. For example, entries 1.10, 1.12, 1.13 and 1.14 give
                            // [1.13, 1.14].
                            bool addToList = (releasePath.Version > 1.12m);
                            if (addToList)
                            {
                                downloadList.Add(releasePath.Version);
                            }
                        }
                        return downloadList;
                    }
                }
            }
        }

        static void DownloadUnzipAndCopyPatch(Uri patchZipfileLink, decimal version, bool isLast)
        {
            try
            {
                // GetTempFileName creates an empty temp file, and the zip is written to a separate
                // path with ".zip" appended.
                downloadPath = Path.GetTempFileName() + ".zip";
                // Each patch waits for its own download, one after another.
                downloadEvent.Reset();

                var client = new WebClient();
                client.DownloadProgressChanged += client_DownloadProgressChanged;
                client.DownloadFileCompleted += client_DownloadFileCompleted;
                // The state dictionary carries isLast and version to the completion handler, which
                // reads them back by key.
                client.DownloadFileAsync(patchZipfileLink, downloadPath, new Dictionary<string, object> { { "isLast", isLast }, { "version", version } });
                // Blocks until the completion handler sets downloadEvent, so patches never overlap
                // and downloadPath is not replaced while in use.
                downloadEvent.WaitOne();
            }
            catch(Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                Console.ReadLine();
                // Setting both events lets the loop in Main and its final wait continue after a
                // failure to start.
                downloadEvent.Set();
                resetEvent.Set();
            }
        }

        /// <summary>
        /// The lock serialises console redraws. Sizes are in MB rounded to two places, so 5,242,880
        /// of 10,485,760 bytes shows "50% (5 MB of 10 MB)".
        /// </summary>
        static void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lock(progressLock)
            {
                double bytesIn = Math.Round((double)e.BytesReceived / 1024d / 1024d, 2);
                double totalBytes = Math.Round((double)e.TotalBytesToReceive / 1024d / 1024d, 2);
                double percentage = Math.Round((double)e.BytesReceived / (double)e.TotalBytesToReceive * 100, 1);
                Console.Clear();
                Console.WriteLine(string.Format("Downloading Waveform... {0}% ({1} MB of {2} MB)", percentage, bytesIn, totalBytes));
            }
        }
        static void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // This is the dictionary passed to DownloadFileAsync.
            var state = (Dictionary<string, object>)e.UserState;

            if (e.Error != null)
            {
                Console.WriteLine(string.Format("ERROR: Unable to download {0} {1} patch data. Please check you are connected to the internet and try again.", "x64", state["version"]));
                Console.ReadLine();
            }
            else
            {
                Console.WriteLine("Download Complete.");

                // Two GetDirectoryName calls give the parent of the running executable's folder.
                // Patches are extracted and merged relative to that root.
                var applicationDir = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
                string unzipDir;
                try
                {
                    // The name is "unzip_" plus the first four characters of a new GUID.
                    // SelfOrFreeName appends a number only if that folder already exists.
                    unzipDir = SelfOrFreeName(Path.Combine(applicationDir, string.Format("unzip_{0}", Guid.NewGuid().ToString().Substring(0, 4))), (s) => { return !Directory.Exists(s); });


                    Console.WriteLine("Unzipping...");
                    ZipFile.ExtractToDirectory(downloadPath, unzipDir);

                    Console.WriteLine("Copying...");
                    CopyFilesAndDirectories(unzipDir, applicationDir);
                    // Files are moved out during the copy, so this recursive delete removes empty
                    // folders and any files that failed to move.
                    Directory.Delete(unzipDir, true);
                    Console.WriteLine("Copy Complete.");

                    // The app is launched only after the final patch has been applied.
                    if ((bool)state["isLast"])
                    {
                        OpenWaveformExe();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR: " + ex.Message);
                    Console.ReadLine();
                }
            }
            // Set on success and on error alike, so DownloadUnzipAndCopyPatch always returns.
            // resetEvent is set only for the last patch, so Main does not rebuild the licence
            // early.
            downloadEvent.Set();
            if((bool)state["isLast"]) resetEvent.Set();
        }
        static void OpenWaveformExe()
        {
            Console.WriteLine("Launching Application...");
            // Uses the same root as the completion handler. If the executable is missing, nothing
            // starts and no error is printed.
            var applicationDir = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            var pathToWaveform = Path.Combine(applicationDir, "App", "Waveform.exe");
            if (File.Exists(pathToWaveform))
            {
                var newProcess = new Process();
                newProcess.StartInfo.FileName = pathToWaveform;
                // Runs the app from its own folder so that relative paths resolve there.
                newProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(pathToWaveform);
                newProcess.Start();
            }
        }
        /// <summary>
        /// Merges unzipDir into dir recursively by moving files, replacing any existing file with
        /// the same name. A failing file or folder is reported and skipped, so the rest still
        /// proceed.
        /// </summary>
        static void CopyFilesAndDirectories(string unzipDir, string dir)
        {
            foreach (FileInfo file in new DirectoryInfo(unzipDir).GetFiles("*.*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var newFileLocation = Path.Combine(dir, file.Name);
                    // A missing target folder is created, and an existing file is deleted only
                    // when the folder already existed, since a new folder cannot hold one.
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    else if (File.Exists(newFileLocation)) File.Delete(newFileLocation);

                    File.Move(file.FullName, newFileLocation);
                }
                catch (Exception e)
                {
                    Console.WriteLine(string.Format("Error copying file '{0}': {1}", file.Name, e.Message));
                }
            }

            foreach (DirectoryInfo subDir in new DirectoryInfo(unzipDir).GetDirectories("*.*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var newDir = Path.Combine(dir, subDir.Name);
                    Directory.CreateDirectory(newDir);
                    CopyFilesAndDirectories(subDir.FullName, newDir);
                }
                catch (Exception e)
                {
                    Console.WriteLine(string.Format("Error processing dir '{0}': {1}", subDir.Name, e.Message));
                }
            }
        }
        /// <summary>
        /// Returns name if the predicate accepts it, otherwise the first accepted name among
        /// name+"2", name+"3" and so on. For example, with "unzip_ab12" and "unzip_ab122" taken, it
        /// returns "unzip_ab123".
        /// </summary>
        public static string SelfOrFreeName(string name, Func<string, bool> isNameValidFunc)
        {
            if (isNameValidFunc.Invoke(name)) return name;

            int suffix = 2;
            string nameMod;
            do
            {
                nameMod = name + suffix;
                suffix++;
            } while (!isNameValidFunc.Invoke(nameMod));

            return nameMod;
        }
    }
}
