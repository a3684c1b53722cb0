/*
 * Runs each received job through one pipeline: wait for its info or its end, show it as processing
 * in the desktop interface, check it was stored, analyse non-3D jobs with an external parser,
 * settle user name and billing code, save the info, then send a ticket to the controller or,
 * offline, print it. Each job's handling task sits in a shared table by job id, which recovery
 * reads to skip jobs still in hand and stopping reads to wait for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using JobStores;
using Logging;
using NLog;
using RemoteProxies;

namespace JobReceiver
{
    /// <summary>
    /// Starts the HTTP server, the job listeners and the desktop interface endpoint; each received
    /// job gets its user (and billing code) and its ticket goes to the controller, or, offline, it
    /// is printed on a printer the user picks and its ticket follows once the controller is back.
    /// </summary>
    public class JobReceiver : IJobReceiver
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IJobListener jobListener;
        private readonly IHttpServer httpServer;
        private readonly IUiProxy uiProxy;
        private readonly IServerProxy serverProxy;
        private readonly IJobListProvider jobListProvider;
        private readonly IServerCache serverCache;
        private readonly IJobStore jobStore;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IOfflinePrinter offlinePrinter;
        private readonly IPrinter printer;
        /// <summary>
        /// Handling tasks of jobs in progress, by job id; every access locks the dictionary itself,
        /// and an entry is removed when its task ends.
        /// </summary>
        private readonly Dictionary<Guid, Task<bool>> processing = new Dictionary<Guid, Task<bool>>();
        /// <summary>
        /// Received user name to resolved user name, carried between versions through Start and
        /// StopProcessingJobs.
        /// </summary>
        private Dictionary<string, string> userNameCache = new Dictionary<string, string>();

        public JobReceiver(IJobListener jobListener, IHttpServer httpServer, IUiProxy uiProxy, IServerProxy serverProxy, IJobListProvider jobListProvider,
            IServerCache serverCache, IJobStore jobStore, IReceiveConfiguration receiveConfiguration, IOfflinePrinter offlinePrinter, IPrinter printer)
        {
            this.jobListener = jobListener;
            this.httpServer = httpServer;
            this.uiProxy = uiProxy;
            this.serverProxy = serverProxy;
            this.jobListProvider = jobListProvider;
            this.serverCache = serverCache;
            this.jobStore = jobStore;
            this.receiveConfiguration = receiveConfiguration;
            this.offlinePrinter = offlinePrinter;
            this.printer = printer;
        }

        public bool Start(Dictionary<string, string> userNameCache)
        {
            this.userNameCache = userNameCache ?? this.userNameCache;
            serverCache.InitializesDevices(serverProxy.LoadDevices, receiveConfiguration.DeviceUpdateInterval);
            // Jobs printed offline are handed to the controller once it is reachable again.
            serverProxy.OfflineModeChanged += () =>
            {
                if (!serverProxy.OfflineMode)
                    RunJobRecovery();
            };
            // Waits for the first desktop interface to connect, so it runs on its own.
            Task.Run(() => uiProxy.Start());
            // The HTTP server's result is kept before the listeners start, so they start either
            // way; Start returns true only when both started.
            var httpStarted = httpServer.Start();
            return jobListener.Start(Process) & httpStarted;
        }

        private Task<bool> Process(JobProcessing job)
        {
            // Starting Handle and adding its entry under one lock means the removal, which takes
            // the same lock, cannot run from another thread before the entry exists.
            lock (processing)
            {
                var handling = Handle(job);
                processing[job.JobId] = handling;
                handling.ContinueWith(_ => { lock (processing) processing.Remove(job.JobId); });
                return handling;
            }
        }

        private async Task<bool> Handle(JobProcessing job)
        {
            // Goes on once either the info is known or receiving ends; if receiving ended first or
            // initialising failed, started stays null and the interface is never told.
            await Task.WhenAny(job.Initializing, job.Receiving).ConfigureAwait(false);
            var started = job.Initializing.Status == TaskStatus.RanToCompletion ? job.Initializing.Result : null;
            var displayed = new KeyValuePair<Guid, string>(job.JobId, started?.Title);
            if (started != null)
                await uiProxy.NotifyProcessingStart(started.ReceivedUserName, displayed).ConfigureAwait(false);
            try
            {
                var size = await job.Receiving.ConfigureAwait(false);
                // A null size means the job was not received; a size without stored info is
                // treated the same way, and whatever was stored is removed.
                if (size == null || !jobStore.Contains<JobInfo>(job.JobId))
                {
                    logger.Warn($"Job [{job.JobId}] was not received, removing what was stored.");
                    await jobStore.DeleteJob(job.JobId).ConfigureAwait(false);
                    return false;
                }

                var info = await jobStore.Load<JobInfo>(job.JobId).ConfigureAwait(false);
                if (!info.Is3DJob)
                    await Analyze(info).ConfigureAwait(false);
                info.SafeQUserName = await GetUserName(info).ConfigureAwait(false);
                if (info.SafeQUserName == null)
                {
                    logger.Info($"No user signed in for job [{info.Id}], removing it.");
                    await jobStore.DeleteJob(info.Id).ConfigureAwait(false);
                    return false;
                }
                if (receiveConfiguration.BillingCodesEnabled && !info.Is3DJob)
                    info.BillingCodeId = await uiProxy.GetBillingCodeId(info.ReceivedUserName, info).ConfigureAwait(false);
                // The completed info is saved before the ticket is sent or the job printed, so
                // recovery can reload it if sending fails.
                await jobStore.Save(info.Id, info).ConfigureAwait(false);

                // Offline mode is read only now, so a job that began while online prints offline
                // if the controller went away meanwhile.
                return serverProxy.OfflineMode ? await PrintOffline(info).ConfigureAwait(false) : await SendTicket(info).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // An exception inside the try ends here as false, and the stored job is left as it
                // is.
                logger.Error(e, $"Failed to process job [{job.JobId}].");
                return false;
            }
            finally
            {
                if (started != null)
                    await uiProxy.NotifyProcessingEnd(started.ReceivedUserName, displayed).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The parser program tells the job's languages and pages; without rendering it reads only
        /// the job's header. A job it cannot read is marked not parsable and takes the default
        /// language.
        /// </summary>
        private async Task Analyze(JobInfo info)
        {
            var parser = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ParserProcess.exe");
            var resolution = receiveConfiguration.JobAnalysisResolution;
            // Without rendering only the head is piped: a 65536-byte header buffer and a
            // 10,000,000-byte job send 65536 bytes; with a resolution, the whole info.Size.
            var length = resolution == Resolution.None ? Math.Min(receiveConfiguration.HeaderAnalysisBufferSize, info.Size) : info.Size;
            ProcessResult result;
            using (var data = jobStore.Open(info.Id))
                result = await ExternalProcess.Run(parser, $"{ActivityScope.CurrentActivityId} {resolution.ToDpi()} False False",
                    input => data.Copy(input.BaseStream, receiveConfiguration.BufferSize, length)).Executing.ConfigureAwait(false);

            var lines = result.StandardOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Each space-separated name after the prefix must be a JobLanguage member; Enum.Parse
            // throws for any other, which Handle catches as a failed job.
            var languages = lines.Where(line => line.StartsWith("Printing Languages:"))
                .SelectMany(line => line.Substring("Printing Languages:".Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(name => (JobLanguage)Enum.Parse(typeof(JobLanguage), name)).ToList();
            // The default is added only when the parser named no language and the default is not
            // Autodetect; otherwise the list can stay empty.
            if (!languages.Any() && receiveConfiguration.DefaultJobLanguage != JobLanguage.Autodetect)
                languages.Add(receiveConfiguration.DefaultJobLanguage);
            info.IsParsable = result.IsSuccess;
            info.JobLanguages = languages;
            // On success the page count is the non-empty output lines less one, e.g. 5 lines give
            // 4; on failure it is 0, though languages found are kept.
            info.Properties = new PrintJobProperties(languages, result.IsSuccess ? lines.Length - 1 : 0, 1, false, true, new List<PaperFormat>());
            logger.Info($"Job [{info.Id}] analysed: languages [{string.Join(", ", languages)}], parsable [{info.IsParsable}].");
        }

        private async Task<string> GetUserName(JobInfo info)
        {
            switch (receiveConfiguration.AuthenticationType)
            {
                case AuthenticationType.DomainUsername:
                    // On a server or with plain user names the received name is used as is;
                    // otherwise the interface fills one of two templates holding the same two
                    // values in reverse order.
                    if (receiveConfiguration.IsServer || receiveConfiguration.UserNameFormat == UserNameFormat.UserName)
                        return info.ReceivedUserName;
                    var template = receiveConfiguration.UserNameFormat == UserNameFormat.DomainBackslashUserName ? @"{1}\{0}" : "{0}@{1}";
                    return await uiProxy.GetCurrentUserName(info.ReceivedUserName, template).ConfigureAwait(false);
                case AuthenticationType.StoredUsername:
                    return receiveConfiguration.Username;
                default:
                    string userName;
                    // Null received names share the empty-string key, as a dictionary key cannot
                    // be null; the cache is read only when caching is on.
                    lock (userNameCache)
                        if (receiveConfiguration.CacheCredentials && userNameCache.TryGetValue(info.ReceivedUserName ?? "", out userName))
                            return userName;
                    // The lock is not held across this await, so two jobs of one user may both
                    // ask, the later answer being stored; null answers are never cached.
                    userName = await uiProxy.GetUserName(info.ReceivedUserName, receiveConfiguration.AuthenticationType).ConfigureAwait(false);
                    if (userName != null && receiveConfiguration.CacheCredentials)
                        lock (userNameCache)
                            userNameCache[info.ReceivedUserName ?? ""] = userName;
                    return userName;
            }
        }

        /// <summary>
        /// An accepted job is marked with its controller; a refused one is removed and its user
        /// told why; one whose ticket could not be delivered is kept for recovery.
        /// </summary>
        private async Task<bool> SendTicket(JobInfo info)
        {
            var status = info.Is3DJob
                ? await serverProxy.AcceptJob(JobTicket3D.FromJobInfo(info, Dns.GetHostName(), receiveConfiguration.IsServer)).ConfigureAwait(false)
                : await serverProxy.AcceptJob(JobTicket.FromJobInfo(info, Dns.GetHostName(), receiveConfiguration.IsServer)).ConfigureAwait(false);
            if (status.JobAccepted)
            {
                await jobStore.Save(info.Id, new ControllerInfo(await jobListProvider.GetSpocId().ConfigureAwait(false))).ConfigureAwait(false);
                return true;
            }
            // A refusal deletes the job and shows its user the controller's message; a failed
            // delivery leaves job and info stored for recovery.
            if (!status.CommunicationFailed)
            {
                await jobStore.DeleteJob(info.Id).ConfigureAwait(false);
                await uiProxy.NotifyUser(new WindowNotification(status.MessageToDisplay, info.SafeQUserName)).ConfigureAwait(false);
            }
            return false;
        }

        private async Task<bool> PrintOffline(JobInfo info)
        {
            var request = await offlinePrinter.GetPrintRequest(JobTicket.FromJobInfo(info, Dns.GetHostName(), receiveConfiguration.IsServer), new List<Printer>()).ConfigureAwait(false);
            // No request, or a print that fails or gives no result, ends with false and leaves the
            // job stored.
            if (request == null)
                return false;
            var result = await printer.Print(request, false).ConfigureAwait(false);
            if (result?.ResultCode != ResultCode.Success)
                return false;
            info.Printed = DateTime.UtcNow;
            await jobStore.Save(info.Id, info).ConfigureAwait(false);
            return true;
        }

        public void RunJobRecovery()
        {
            // Runs on the thread pool and returns at once; jobs with a handling task in the table
            // are skipped, so none is sent twice.
            Task.Run(async () =>
            {
                foreach (var jobId in jobStore.GetReceivingJobs())
                {
                    lock (processing)
                        if (processing.ContainsKey(jobId))
                            continue;
                    // Each job has its own try, so one failure does not stop the rest.
                    try
                    {
                        // A job without stored info is removed; one with info is resent only while
                        // online, otherwise waiting for the next recovery.
                        if (!jobStore.Contains<JobInfo>(jobId))
                            await jobStore.DeleteJob(jobId).ConfigureAwait(false);
                        else if (!serverProxy.OfflineMode)
                            await SendTicket(await jobStore.Load<JobInfo>(jobId).ConfigureAwait(false)).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, $"Failed to recover job [{jobId}].");
                    }
                }
            });
        }

        public Dictionary<string, string> StopProcessingJobs(string newUiPath)
        {
            // Interfaces are told the new path, and this waits for that, before the endpoint
            // stops; the cache returned is the dictionary itself.
            if (!string.IsNullOrEmpty(newUiPath))
                uiProxy.UpdateUi(newUiPath).Wait();
            uiProxy.Stop();
            return userNameCache;
        }

        public Task StopReceivingJobs()
        {
            // In-flight handling tasks are taken as a snapshot under the lock; handling that
            // starts later is not waited for.
            var stopping = new List<Task> { jobListener.Stop(), httpServer.Stop() };
            lock (processing)
                stopping.AddRange(processing.Values);
            return Task.WhenAll(stopping);
        }
    }
}
