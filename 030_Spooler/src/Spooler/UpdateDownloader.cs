/*
 * Polls a management server on a timer to learn which application version is expected, downloads
 * and checks the archive, unpacks it beside the service and calls a callback to start the switch.
 * Initialize must run first: it stores the service path and callback, builds the starting manifest
 * and starts a one-shot timer whose HeartBeat fires at once and then re-arms itself. Each
 * heartbeat runs CheckForUpdate, then GetUpdate, then Update, and the shared updateManifest
 * carries version, planned update, transition and status between them. Every server call except
 * registration goes through Request, which re-registers or re-authorizes on a 401 or 403 and
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts.ManagementServer;
using NLog;
using RemoteProxies;
using RestSharp;
using FileMode = System.IO.FileMode;
using LogLevel = Contracts.ManagementServer.LogLevel;
using Timer = System.Threading.Timer;

namespace Spooler
{
    public class UpdateDownloader : IUpdateDownloader, IDisposable, IEventReporter
    {
        /// <summary>
        /// Application name given to the starting manifest in Initialize.
        /// </summary>
        private const string name = "fsp";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Prefix of every resource path, so "heartbeat" becomes "system/v1/heartbeat".
        /// </summary>
        private const string updateServerRoot = "system/v1/";
        /// <summary>
        /// Sent with every request except registration, which passes no headers; the token is the
        /// spooler id in string form.
        /// </summary>
        private readonly Dictionary<string, string> authenticationHeaders;
        private readonly IRestCluster cluster;
        /// <summary>
        /// Guards the cached registration task so concurrent callers share one attempt instead of
        /// each posting a registration.
        /// </summary>
        private readonly object registrationLock = new object();
        private readonly IServerProxy serverProxy;
        private readonly object authorizationLock = new object();

        private readonly IConfiguration configuration;
        private readonly IUpdaterConfiguration updaterConfiguration;
        /// <summary>
        /// Cached registration attempt; reused while it runs or after it succeeded, and replaced
        /// after a fault, a cancellation or a false result.
        /// </summary>
        private Task<bool> registration;
        private Task<bool> authorization;
        private string spoolerServicePath;
        /// <summary>
        /// Set by Initialize, cleared by Dispose and invoked by Update to hand over control.
        /// </summary>
        private Action<SpoolerInterface.RemoteTask> triggerUpdate;
        private UpdateManifest updateManifest;
        /// <summary>
        /// One-shot timer with an infinite period; each run of HeartBeat sets its next due time.
        /// </summary>
        private Timer heartBeatTimer;

        /// <summary>
        /// With a service path of "Svc" this gives "Svc\Updates", where downloaded archives are
        /// kept.
        /// </summary>
        private string PathForNewVersions => Path.Combine(spoolerServicePath, "Updates");

        public UpdateDownloader(IConfiguration configuration, IUpdaterConfiguration updaterConfiguration, IRestCluster cluster,
            IServerProxy serverProxy)
        {
            this.configuration = configuration;
            this.updaterConfiguration = updaterConfiguration;
            this.cluster = cluster;
            this.serverProxy = serverProxy;
            
            authenticationHeaders = new Dictionary<string, string>
            {
                {"TorleTec-Auth-Token", this.configuration.SpoolerId.ToString()}
            };
        }

        /// <summary>
        /// An Immediate transition always counts as due now; any other type uses the scheduled
        /// time, or now when none is set.
        /// </summary>
        private DateTime TransitionTime
        {
            get
            {
                if (updateManifest.Transition.Type == TransitionType.Immediate)
                {
                    return DateTime.Now;
                }

                return updateManifest.Transition.TransitionTime ?? DateTime.Now;
            }
        }

        public void Initialize(string version, string spoolerServicePath, Action<SpoolerInterface.RemoteTask> triggerUpdate)
        {
            this.spoolerServicePath = spoolerServicePath;
            this.triggerUpdate = triggerUpdate;
            updateManifest = new UpdateManifest(name, version);
            // Due time zero with an infinite period makes the first heartbeat run at once and only
            // once until HeartBeat re-arms it.
            heartBeatTimer = new Timer(HeartBeat, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Returns the reply of the last attempt whatever its status code, so callers see null or a
        /// default value when no attempt succeeded.
        /// </summary>
        private async Task<TReply> Request<TRequest, TReply>(string resource, Method method, TRequest data = null)
            where TRequest : class
        {
            var response = await cluster.Request<TRequest, TReply>(GetResourcePath(resource), method, data, authenticationHeaders).ConfigureAwait(false);
            // Registration and then authorization must both succeed before the one retry; the &&
            // skips Authorize when Register fails.
            if (response.Code == HttpStatusCode.Unauthorized)
            {
                // This means we are no longer at the IMS
                if (await Register().ConfigureAwait(false) && await Authorize().ConfigureAwait(false))
                {
                    response = await cluster.Request<TRequest, TReply>(GetResourcePath(resource), method, data, authenticationHeaders).ConfigureAwait(false);
                }
            }

            // This check sees the response of any retry made above, so one call can end with up to
            // three requests.
            if (response.Code == HttpStatusCode.Forbidden)
            {
                // Server may have died while we were waiting (but we are still at the IMS)
                if (await Authorize().ConfigureAwait(false))
                {
                    response = await cluster.Request<TRequest, TReply>(GetResourcePath(resource), method, data, authenticationHeaders).ConfigureAwait(false);
                }
            }

            logger.Trace($"Request for [{resource}] with data [{data}] resulted in response status [{response.Code}] and reply [{response.Reply}].");
            return response.Reply;
        }

        private static string GetResourcePath(string resource)
        {
            return updateServerRoot + resource;
        }

        /// <summary>
        /// Returns the shared task under the lock so parallel 401s trigger a single POST to
        /// "register".
        /// </summary>
        private Task<bool> Register()
        {
            lock (registrationLock)
            {
                // Once a registration has succeeded, later calls return that completed task
                // without contacting the server again.
                if (registration == null || (registration.IsCompleted && (registration.Status != TaskStatus.RanToCompletion || registration.Result == false)))
                {
                    logger.Debug("Spooler updater not registered ... registering.");
                    registration = Task.Run(async () =>
                    {
                        var response = await cluster
                            .Request<Registration, string>(GetResourcePath("register"), Method.POST,
                                new Registration(configuration.SpoolerId), null)
                            .ConfigureAwait(false);
                        // Only 200 OK counts as registered; any other code makes the next call try
                        // again.
                        return response.Code == HttpStatusCode.OK;
                    });
                }

                return registration;
            }
        }

        /// <summary>
        /// Same caching rule as Register; the task is awaited after leaving the lock because an
        /// await is not allowed inside a lock statement.
        /// </summary>
        private async Task<bool> Authorize()
        {
            lock (authorizationLock)
            {
                if (authorization == null || (authorization.IsCompleted && (authorization.Status != TaskStatus.RanToCompletion || authorization.Result == false)))
                {
                    logger.Debug("Spooler updater not authorized ... authorizing.");
                    authorization = serverProxy.AuthorizeInIms();
                }
            }

            return await authorization.ConfigureAwait(false);
        }

        /// <summary>
        /// async void because a timer callback cannot return a Task; an exception thrown here is
        /// logged and the timer is still re-armed.
        /// </summary>
        private async void HeartBeat(object state)
        {
            logger.Debug($"Starting update verification.");
            try
            {
                // The && chain runs in order: no download unless the server tag differs, and no
                // Update unless the download succeeded; nothing is checked while an update is
                // already running.
                if (updateManifest.UpdateStatus != UpdateStatus.Updating
                    && await CheckForUpdate().ConfigureAwait(false)
                    && await GetUpdate().ConfigureAwait(false))
                {
                    Update();
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Update verification failed.");
            }

            // The null check stops re-arming once Dispose has cleared the timer.
            heartBeatTimer?.Change(GetNextTick(), Timeout.InfiniteTimeSpan);
        }

        private async Task<bool> CheckForUpdate()
        {
            // The heartbeat reply is a tag compared with the manifest Id; null means the server
            // could not be reached.
            var actualTag = await Request<object, string>("heartbeat", Method.PUT).ConfigureAwait(false);

            if (actualTag == null)
            {
                logger.Info("Could not reach server for hearbeat, will retry in the next heartbeat interval.");
                return false;
            }

            if (updateManifest.Id == actualTag)
            {
                logger.Info($"Spooler is up to date. Current version: [{updateManifest.ApplicationInfo.Version}].");
                return false;
            }

            // Skipped while the manifest has no Id yet, which keeps the message out of the first
            // comparison.
            if (!String.IsNullOrEmpty(updateManifest.Id))
            {
                logger.Info($"Spooler is not up to date. Current version: [{updateManifest.ApplicationInfo.Version}].");
            }

            // Reports the current manifest with no status before the expected state is fetched.
            await ChangeStatus(updateManifest).ConfigureAwait(false);

            return true;
        }

        private async Task<bool> GetUpdate()
        {
            var newManifest = await Request<object, UpdateManifest>("expected-state", Method.GET).ConfigureAwait(false);
            if (newManifest == null)
            {
                logger.Debug("Unable to download expected state from IMS.");
                return false;
            }

            if (updateManifest.UpdateRequired(newManifest))
            {
                // Not awaited, so the Pending report runs alongside the download.
                ChangeStatus(updateManifest.WithUpdate(newManifest), UpdateStatus.Pending);
                ReportEvent(LogLevel.Info, $"Newer version [{newManifest.ApplicationInfo.Version}] detected, preparing update.");

                logger.Info($"Current version [{updateManifest.ApplicationInfo}] need to be updated to [{newManifest.ApplicationInfo}]");
                // A failed download returns before updateManifest is replaced, so the old manifest
                // stays in place.
                if (!await DownloadNewVersion(newManifest).ConfigureAwait(false))
                { 
                    ReportEvent(LogLevel.Error, $"Unable to download version [{newManifest.ApplicationInfo.Version}].");
                    return false;
                }

                updateManifest = updateManifest.WithUpdate(newManifest);
                // Pending is what lets GetNextTick shorten the wait so the next heartbeat lands on
                // the transition time.
                updateManifest.UpdateStatus = UpdateStatus.Pending;
                return true;
            }

            // Even without an update the new manifest is adopted, so its Id matches the next
            // heartbeat tag and CheckForUpdate returns false.
            updateManifest = updateManifest.WithUpdate(newManifest);
            ChangeStatus(updateManifest, UpdateStatus.UpToDate);
            return false;
        }

        /// <summary>
        /// Overwrites UpdateStatus on the manifest passed in, setting it to null when no status is
        /// given, and then PUTs it to "actual-state".
        /// </summary>
        public async Task ChangeStatus(UpdateManifest reportedManifest, UpdateStatus? updateStatus = null)
        {
            reportedManifest.UpdateStatus = updateStatus;
            logger.Debug($"Reporting current FSP State - version [{reportedManifest.ApplicationInfo}], [{reportedManifest.UpdateStatus}].");
            await Request<UpdateManifest, string>("actual-state", Method.PUT, reportedManifest).ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing while the updater is disabled; otherwise the post runs on the thread pool
        /// and is not awaited, so callers neither wait for it nor see its failures.
        /// </summary>
        public void ReportEvent(LogLevel logLevel, string message)
        {
            if (!updaterConfiguration.Enabled)
            {
                return;
            }

            Task.Run(async () =>
            {
                var updaterEvent = new Event(logLevel, message);
                logger.Debug($"Posting event [{updaterEvent}].");

                await Request<Event, string>("event", Method.POST, updaterEvent).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Normally waits one heartbeat interval. If a Pending update's transition falls within
        /// that interval, it waits exactly until the transition. Example: with a 10 min interval
        /// and a transition in 4 min, the next tick comes in 4 min.
        /// </summary>
        private TimeSpan GetNextTick()
        {
            return updateManifest.UpdateStatus != UpdateStatus.Pending 
                   || updateManifest.Transition == null 
                   || DateTime.Now.Add(updaterConfiguration.HeartBeatInterval) <= TransitionTime
                ? updaterConfiguration.HeartBeatInterval
                : TransitionTime - DateTime.Now;
        }

        /// <summary>
        /// An archive that already exists is accepted as is, without recomputing its checksum.
        /// </summary>
        private async Task<bool> DownloadNewVersion(UpdateManifest newManifest)
        {
            if (!Directory.Exists(PathForNewVersions))
            {
                Directory.CreateDirectory(PathForNewVersions);
            }

            var applicationInfo = newManifest.ApplicationInfo;
            var downloadPath = GetPath(applicationInfo);
            if (File.Exists(downloadPath))
            {
                logger.Debug($"Spooler version [{applicationInfo}] is already downloaded. Skipping download.");
                return true;
            }

            return await DownloadVersion(applicationInfo, downloadPath).ConfigureAwait(false);
        }

        private string GetPath(ApplicationInfo versionToDownload)
        {
            // Unpack calls this with the planned version, so the archive name written here is the
            // one it opens.
            return Path.Combine(PathForNewVersions, $"{versionToDownload}.zip");
        }

        private async Task<bool> DownloadVersion(ApplicationInfo versionToDownload, string downloadPath)
        {
            try
            {
                logger.Info($"Downloading version [{versionToDownload}]");
                // The download finishes before the checksum request; the file's length and MD5 are
                // then compared with the server metadata using ==.
                cluster.DownloadFile(GetResourcePath($"artifacts/applications/{versionToDownload.Name}/{versionToDownload.Version}"), downloadPath, authenticationHeaders);
                logger.Debug($"Requesting checksum for [{versionToDownload}].");
                var metaDataCheckSum = await Request<object, CheckSum>($"artifacts/applications/{versionToDownload.Name}/{versionToDownload.Version}/metadata", Method.GET).ConfigureAwait(false);

                var checkSum = ComputeCheckSum(downloadPath);
                if (metaDataCheckSum == checkSum)
                {
                    return true;
                }

                // Deleting the mismatched file keeps DownloadNewVersion from accepting it later as
                // already downloaded.
                File.Delete(downloadPath);
                logger.Error($"Spooler version [{versionToDownload}] metadata checksum mismatch, it was deleted.");
            }
            catch (Exception exception)
            {
                // Any exception from download, request or hashing turns into a false result.
                logger.Error(exception, $"Failed to download Spooler version [{versionToDownload}].");
            }

            return false;
        }

        private static CheckSum ComputeCheckSum(string path)
        {
            var fileInfo = new FileInfo(path);
            string md5;
            using (var md5Hash = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // BitConverter writes hyphen-separated uppercase pairs; removing hyphens leaves 32
                // uppercase hex digits.
                md5 = BitConverter.ToString(md5Hash.ComputeHash(stream)).Replace("-", "");
            }

            return new CheckSum(fileInfo.Length, md5);
        }

        private bool Unpack()
        {
            // The version comes from PlannedUpdate, so GetUpdate must have stored the new manifest
            // first.
            ApplicationInfo fromVersion = updateManifest.PlannedUpdate;
            var downloadedArchivePath = GetPath(fromVersion);

            var unpackDirectory = Path.Combine(spoolerServicePath, $"Spooler {fromVersion.Version}");
            logger.Info($"Unpacking version [{fromVersion}] into [{unpackDirectory}]");

            try
            {
                // Clearing the target first leaves no files from an earlier unpack of the same
                // version.
                if (Directory.Exists(unpackDirectory))
                {
                    Directory.Delete(unpackDirectory, true);
                }

                using (var stream = File.OpenRead(downloadedArchivePath))
                {
                    var zipArchive = new ZipArchive(stream);
                    var archivePathToSpooler = $"Service/Spooler {fromVersion.Version}/";

                    // Contains matches the prefix anywhere in an entry's path; if any entry
                    // matches, only the matching entries are unpacked.
                    var spoolerEntries = zipArchive.Entries.Where(e => e.FullName.Contains(archivePathToSpooler)).ToList();
                    if (spoolerEntries.Any())
                    {
                        // Package from Cluster Service
                        UnpackFromSpoolerDirectory(spoolerEntries, archivePathToSpooler, unpackDirectory);
                    }
                    else
                    {
                        // Package from build server
                        zipArchive.ExtractToDirectory(unpackDirectory);
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"Error occured during unpacking of Spooler version [{downloadedArchivePath}] into folder [{unpackDirectory}]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns without action while the transition lies in the future; otherwise it unpacks,
        /// reports Updating and hands control to the callback.
        /// </summary>
        private void Update()
        {
            if (TransitionTime > DateTime.Now)
            {
                return;
            }

            if (!Unpack())
            {
                // Not awaited, like the event report after it.
                ChangeStatus(updateManifest, UpdateStatus.Failed);
                ReportEvent(LogLevel.Error,$"Unable to unpack new package for version [{updateManifest.ApplicationInfo.Version}].");
                return;
            }

            // Updating makes HeartBeat skip all later checks.
            ChangeStatus(updateManifest, UpdateStatus.Updating);
            logger.Info($"Starting update to [{updateManifest.ApplicationInfo}] [{updateManifest.Transition.Type}:{TransitionTime}].");

            // The callback runs on the thread pool; a false result from the RemoteTask reports
            // Failed, while success only posts an event.
            Task.Run(async () =>
            {
                var updateCompleted = new SpoolerInterface.RemoteTask();
                triggerUpdate(updateCompleted);

                if (await updateCompleted.Task.ConfigureAwait(false) == false)
                { 
                    ReportEvent(LogLevel.Error, $"Error during FlexiSpooler {updateManifest.PlannedUpdate} start.");
                    ChangeStatus(updateManifest, UpdateStatus.Failed);
                    return;
                }

                ReportEvent(LogLevel.Debug, $"FlexiSpooler {updateManifest.PlannedUpdate} sucessfully started.");

            });
        }

        /// <summary>
        /// Writes each entry under the destination with the archive prefix removed, so
        /// "Service/Spooler 2.1/bin/a.dll" lands at "bin\a.dll" under the destination. Entries of
        /// length zero are skipped, which covers directory entries and also empty files.
        /// </summary>
        private static void UnpackFromSpoolerDirectory(IEnumerable<ZipArchiveEntry> spoolerEntries, string archivePathToSpooler, string destinationPath)
        {
            var destinationRoot = Path.GetFullPath(destinationPath);
            // The trailing separator stops a sibling like "Spooler 2.10" from passing the
            // StartsWith check meant for "Spooler 2.1".
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            foreach (var entry in spoolerEntries)
            {
                if (entry.Length == 0) 
                    continue;
 
                // Replace removes every occurrence of the prefix, and GetFullPath resolves any
                // ".." segments before the bounds check.
                var filePath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName.Replace(archivePathToSpooler, "")));
                if (!filePath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Archive entry [{entry.FullName}] would be extracted outside of [{destinationRoot}].");
                }
                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                } 
                // ExtractToFile without overwrite throws if the file exists; Unpack cleared the
                // directory beforehand.
                entry.ExtractToFile(filePath);
            }
        }

        /// <summary>
        /// Clearing the timer field stops HeartBeat from re-arming; Initialize can start a new
        /// timer afterwards, as UpdateTrigger does when the updater is re-enabled.
        /// </summary>
        public void Dispose()
        {
            triggerUpdate = null;
            heartBeatTimer?.Dispose();
            heartBeatTimer = null;
        }
    }
}
