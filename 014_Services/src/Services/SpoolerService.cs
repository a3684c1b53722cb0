/*
 * Routes print, delete, preview and location-change requests that arrive through the message
 * service to the job store, job deliverer, preview renderer and location configuration. It also
 * forwards authentication, billing-code and configuration queries to the user server and
 * configuration provider. Start registers every handler, then initializes the job store, job
 * cleaner, print notifier and user server in that order, stopping at the first failure. Print
 * requests for the same printer host are chained so they run one after another; each is either
 * printed here or forwarded to the next spooler on its path. Stop disposes the cleaner, stops the
 * notifier, completes the signal that preview waits use, and returns a task for the work still in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using NLog;

using JobReceiver;
using Configuration;
using Contracts;
using JobStores;
using Logging;
using Common;
using RemoteProxies;
using Spooler;
using SpoolerInterface;
using Ymq;
using Newtonsoft.Json;
using Logger = NLog.Logger;
using HttpClient = RemoteProxies.HttpClient;

namespace Services
{
    /// <summary>
    /// The returned attempt reports whether the printer was reachable and carries the task that
    /// completes with the print result.
    /// </summary>
    public interface IJobDeliverer
    {
        PrintAttempt Print(PrintRequest request, Job job);
    }

    /// <summary>
    /// SpoolerService passes its stop signal as the cancellation task, and that task completes when
    /// Stop runs.
    /// </summary>
    public interface IPreviewRenderer
    {
        Task<JobPreview> GetPreviewInBase64(Guid jobId, Task cancellation);
    }

    public class SpoolerService : ISpoolerService, IPrinter
    {
        private readonly IConfiguration configuration;
        private readonly IYmq ymq;
        /// <summary>
        /// Not readonly, because Stop swaps in a surrogate notifier so that print tasks still
        /// running send through it.
        /// </summary>
        private IPrintNotifier printNotifier;
        private readonly IUserServer userServer;
        private readonly IUiProxy uiProxy;
        private readonly IConfigurationProvider configurationProvider;
        private readonly IJobStore jobStore;
        private readonly IJobCleaner jobCleaner;
        private readonly IPreviewRenderer previewRenderer;
        private readonly IOfflinePrinter offlinePrinter;
        private readonly IJobDeliverer jobDeliverer;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly Func<string, HttpClient> createHttpClient;
        /// <summary>
        /// Created lazily on the first read of PrintNotificationQueue and stays null otherwise,
        /// which is why Start uses ?. on it.
        /// </summary>
        private PrintNotificationQueue printNotificationQueue;

        /// <summary>
        /// Lets a caller obtain a queue that acts as a notifier before Start runs; on success,
        /// Start hands the real notifier to it through StopQueuing.
        /// </summary>
        public IPrintNotifier PrintNotificationQueue =>
            printNotificationQueue ?? (printNotificationQueue = new PrintNotificationQueue());

        /// <summary>
        /// Tracks the tasks HandleRequest is still awaiting. Access is guarded by locking the set
        /// itself, because handlers add and remove their tasks from different threads.
        /// </summary>
        private readonly HashSet<Task> requestHandling = new HashSet<Task>();
        /// <summary>
        /// Completed by Stop. Preview rendering receives its task as a cancellation signal, and
        /// GetJobPreview stops waiting when it completes.
        /// </summary>
        private readonly TaskCompletionSource<bool> stopped = new TaskCompletionSource<bool>();
        /// <summary>
        /// Holds the latest print task for each printer host name. A new request for a known host
        /// replaces the entry with a continuation, so there is one entry per host, and entries are
        /// never removed.
        /// </summary>
        private readonly Dictionary<string, Task<PrintResult>> printRequestHandling = new Dictionary<string, Task<PrintResult>>();
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public SpoolerService(IConfiguration configuration, IYmq ymq, IPrintNotifier printNotifier,
            IUserServer userServer, 
            IUiProxy uiProxy,
            IConfigurationProvider configurationProvider, 
            IJobStore jobStore, 
            IJobCleaner jobCleaner, 
            IPreviewRenderer previewRenderer, 
            IOfflinePrinter offlinePrinter,
            IJobDeliverer jobDeliverer, 
            ILocationConfiguration locationConfiguration,
            Func<string, HttpClient> createHttpClient)
        {
            this.configuration = configuration;
            this.ymq = ymq;
            this.printNotifier = printNotifier;
            this.userServer = userServer;
            this.uiProxy = uiProxy;
            this.configurationProvider = configurationProvider;
            this.jobStore = jobStore;
            this.jobCleaner = jobCleaner;
            this.previewRenderer = previewRenderer;
            this.offlinePrinter = offlinePrinter;
            this.jobDeliverer = jobDeliverer;
            this.locationConfiguration = locationConfiguration;
            this.createHttpClient = createHttpClient;
        }

        /// <summary>
        /// Returns true only if every step succeeds, and each step runs only if the previous one
        /// returned true; for example, a failing job cleaner leaves the notifier and user server
        /// unstarted.
        /// </summary>
        public async Task<bool> Start()
        {
            RegisterJobServices(ymq.Services);
            RegisterUserInteractionServices(ymq.Services);

            var result = jobStore.Initialize();
            if (result)
                result = await jobCleaner.Initialize().ConfigureAwait(false);

            if (result)
                result = await printNotifier.Start().ConfigureAwait(false);

            if (result)
                result = await userServer.Start().ConfigureAwait(false);

            if (result)
            {
                printNotificationQueue?.StopQueuing(printNotifier);
                logger.Info("Spooler services has been registered.");
                return true;
            }

            logger.Error("Failed to initialize job store. Can not start service.");
            return false;
        }

        private void RegisterJobServices(IServices services)
        {
            // Service names are the class name plus the member name, such as
            // "SpoolerService.PrintJob". 3D requests use the same handler under
            // "SpoolerService.Print3DJob".
            services.Register<PrintRequest>(nameof(SpoolerService) + "." + nameof(PrintJob), HandlePrintRequest);
            services.Register<PrintRequest3D>(nameof(SpoolerService) + ".Print3DJob", HandlePrintRequest);
            // Deletion runs through HandleRequest, so Stop waits for it and its exceptions are
            // logged rather than lost.
            services.Register<List<string>>(nameof(SpoolerService) + "." + nameof(DeleteJobs), request => HandleRequest(DeleteJobs(request)));
            services.Register<string, JobPreview>(nameof(SpoolerService) + "." + nameof(GetJobPreview), GetJobPreview);
            services.Register<string>(nameof(SpoolerService) + "." + nameof(ChangeLocation), ChangeLocation);
        }

        private void RegisterUserInteractionServices(IServices services)
        {
            // The same name string registers the service and tells the user server which
            // authentication method to apply.
            services.Register<UserCredentials, AuthenticationResult>(nameof(AuthenticationService) + "." + nameof(AuthenticationService.AuthenticateUserByUsernameAndPassword),
                credentials => userServer.Authenticate(nameof(AuthenticationService) + "." + nameof(AuthenticationService.AuthenticateUserByUsernameAndPassword), credentials));

            services.Register<UserCredentials, AuthenticationResult>(nameof(AuthenticationService) + "." + nameof(AuthenticationService.AuthenticateByCardNumber),
                credentials => userServer.Authenticate(nameof(AuthenticationService) + "." + nameof(AuthenticationService.AuthenticateByCardNumber), credentials));

            services.Register<UserCredentials, AuthenticationResult>(nameof(AuthenticationService) + "." + nameof(AuthenticationService.AuthenticateByUserPin),
                credentials => userServer.Authenticate(nameof(AuthenticationService) + "." + nameof(AuthenticationService.AuthenticateByUserPin), credentials));

            services.Register<string, bool>(nameof(UserService) + "." + nameof(UserService.checkUserExists),
                userName => userServer.CheckUserName(userName));


            services.Register<BillingCodeRequest, BillingCode[]>(nameof(BillingCodeService) + "." + nameof(BillingCodeService.loadRootBillingCodes),
                request => userServer.LoadRootBillingCodes(request));

            services.Register<BillingCodeRequest, BillingCode>(nameof(BillingCodeService) + "." + nameof(BillingCodeService.loadBillingCodeById),
                request => userServer.LoadBillingCode(request));

            services.Register<BillingCodeRequest, bool>(nameof(BillingCodeService) + "." + nameof(BillingCodeService.selectBillingCode),
                request => userServer.SelectBillingCode(request));

            services.Register<BillingCodeRequest, BillingCode[]>(nameof(BillingCodeService) + "." + nameof(BillingCodeService.loadRecentlyUsedBillingCodes),
                 request => userServer.LoadRecentlyUsedBillingCodes(request));

            services.Register<BillingCodeSearchRequest, BillingCode[]>(nameof(BillingCodeService) + "." + nameof(BillingCodeService.searchBillingCodes),
                 request => userServer.SearchBillingCodes(request));

            // The input is ignored; each call returns the provider's current remote configuration
            // map.
            services.Register<object, Dictionary<string, string>>(nameof(ConfigurationService) + "." + nameof(ConfigurationService.getConfigurationAsMap),
                _ => configurationProvider.RemoteConfiguration);

            services.Register<WindowNotification>(nameof(SpoolerService) + ".NotifyUser", request => uiProxy.NotifyUser(request));
        }

        public Task Stop(IPrintNotifier surrogateNotifier = null)
        {
            logger.Info($"Stopping Spooler services.{(surrogateNotifier != null ? " Using print notification queue to handle unsent print notifications." : "")}");

            jobCleaner?.Dispose();

            // Shutdown server (close pipe) as early as possible so that client poller will detect the failure and begin reconnenct attempts.
            IPrintNotifier shutdownNotifier = printNotifier;
            // The running notifier is saved before the swap so that it is the one stopped; with no
            // surrogate, both variables refer to the same object.
            printNotifier = surrogateNotifier ?? printNotifier; // ensures that encoders gets a proper proxy
            shutdownNotifier.Stop();

            // Any GetJobPreview still waiting on this signal then returns without a preview.
            stopped.SetResult(true);

            // The returned task completes when every per-host print chain and every tracked
            // request present at this moment has finished; tasks added later are not included.
            return Task.WhenAll(printRequestHandling.Values.Concat(requestHandling));
        }

        private void HandlePrintRequest(PrintRequest request)
        {
            // Locking makes the check-and-replace atomic, so two requests for one host cannot both
            // find an empty slot and print in parallel.
            lock (this)
            {
                // For requests A then B to host "p1", A's Print starts at once and B's starts only
                // after A's task completes. ContinueWith runs on any outcome, and Unwrap makes the
                // stored task finish when B's print finishes.
                if (!printRequestHandling.ContainsKey(request.Printer.HostName))
                    printRequestHandling.Add(request.Printer.HostName, Print(request));
                else
                    printRequestHandling[request.Printer.HostName] = printRequestHandling[request.Printer.HostName]
                        .ContinueWith(task => Print(request)).Unwrap();
            }
        }

        /// <summary>
        /// Exceptions are logged and turned into a null result. PrintJob also returns null after a
        /// successful transfer to another spooler.
        /// </summary>
        public async Task<PrintResult> Print(PrintRequest request, bool sendNotifications = true)
        {
            try
            {
                // A new scope is opened only when an activity id already exists; otherwise this
                // stays null and the Dispose below is skipped.
                var activityScope = ActivityScope.CurrentActivityId != Guid.Empty ? new ActivityScope() : null;
                logger.Info($"Print request [{request}] received, jobId=[{request.PrintJob.JobGuid}], jobStatus=[printRequested], {Performance.LogInfo()}.");

                var result = await PrintJob(request, sendNotifications).ConfigureAwait(false);

                // A null result, which a successful remote transfer produces, sends no
                // notification here.
                if (sendNotifications && result != null)
                    if (!await printNotifier.Send(result).ConfigureAwait(false))
                        logger.Error($"Failed sending a print result notification [{result}].");

                activityScope?.Dispose();

                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An error occured when printing [{request}]");
                return null;
            }
        }

        private async Task<PrintResult> PrintJob(PrintRequest request, bool sendNotifications)
        {
            Job job;
            // Load failures become a Failure result rather than an exception, so Print still sends
            // a result notification for them.
            try
            {
                var info = await jobStore.Load<JobInfo>(request.PrintJob.JobGuid).ConfigureAwait(false);
                job = new Job(info, jobStore.Open(request.PrintJob.JobGuid));
            }
            catch (Exception ex)
            {
                logger.ErrorWithDump(ex, $"Print attempt failed, could not load job [{request.PrintJob.JobGuid}].", configuration.DumpMemoryOnCrash);
                return new PrintResult(request.RequestId, request.PrintJob.JobGuid, ResultCode.Failure, "Could not load job. " + ex.Message, PrintReport.FromRequest(request));
            }

            // Entries naming this machine are trimmed first, so a path that ends up empty means
            // this spooler is the one that prints.
            RemoveSelfFromPath(request);

            var result = request.PathToPrintingSpooler == null || request.PathToPrintingSpooler.Count == 0
                ? await PrintLocally(request, sendNotifications, job).ConfigureAwait(false)
                : await PrintRemotely(request, job).ConfigureAwait(false);

            job.Data.Close();

            return result;
        }

        private static void RemoveSelfFromPath(PrintRequest request)
        {
            if (request.PathToPrintingSpooler == null)
                return;

            var localIps = CurrentPlatform.GetLocalIps();
            while (request.PathToPrintingSpooler.Count > 0 && localIps.Contains(request.PathToPrintingSpooler.Peek()))
                request.PathToPrintingSpooler.Dequeue();
        }

        private async Task<PrintResult> PrintLocally(PrintRequest request, bool sendNotifications, Job job)
        {
            // Online requests store this controller's id, obtained from the job cleaner, with the
            // job before printing; offline requests skip that step.
            if (!request.Offline)
                await jobStore.TrySave(request.PrintJob.JobGuid,
                        new ControllerInfo(await jobCleaner.GetSpocId().ConfigureAwait(false)))
                    .ConfigureAwait(false);

            // When tickets are saved and no preview is stored yet, rendering is started without
            // being awaited, so printing does not wait for it.
            if (configuration.SaveTickets && !jobStore.Contains<JobPreview>(request.PrintJob.JobGuid))
                GetJobPreview(request.PrintJob.JobGuid.ToString());


            PrintAttempt printAttempt = jobDeliverer.Print(request, job);

            // Progress is sent on a separate task that is not awaited, so a slow notifier cannot
            // delay printing. It is sent only when the printer was available.
            if (sendNotifications && printAttempt.IsPrinterAvailable)
                Task.Run(async () =>
                {
                    if (!await printNotifier.Send(new PrintProgress(request.RequestId, request.PrintJob.JobGuid)).ConfigureAwait(false))
                        logger.Error($"Failed sending a print progress message for print request [{request}].");
                });

            var printResult = await printAttempt.Printing.ConfigureAwait(false);

            // The last used printer is persisted only on a non-server spooler, after success, for
            // a job that originated on this spooler, and not for 3D requests.
            if (!configuration.IsServer 
                && printResult.ResultCode == ResultCode.Success 
                && request.PrintJob.OriginalSpooler == configuration.SpoolerId 
                && !(request is PrintRequest3D))
                await offlinePrinter.PersistLastUsedPrinter(request.Printer).ConfigureAwait(false);

            return printResult;
        }

        private async Task<PrintResult> PrintRemotely(PrintRequest request, Job job)
        {
            // The next hop is dequeued before the request is serialized below, so the forwarded
            // path already starts after it.
            var nextSpoolerAddress = request.PathToPrintingSpooler.Dequeue();
            HttpClient httpClient = createHttpClient(nextSpoolerAddress);

            // The job info and the whole request travel in headers as Base64 of their JSON, while
            // the job data stream is sent as the body.
            var responseMessageHeader = new Dictionary<string, string>
            {
                { "JobInfo", JsonConvert.SerializeObject(job.Info).Base64Encode() },
                { nameof(PrintRequest), JsonConvert.SerializeObject(request).Base64Encode() }
            };
            var response = await httpClient.TrySend("ReceiveJob", job.Data, responseMessageHeader).ConfigureAwait(false);
            logger.Debug($"Transferring far roaming job [{job.Info.Id}] to Spooler at [{nextSpoolerAddress}] for printing was {(response.Status == ResponseStatus.Succeeded ? "successful" : "not successful")}.");

            // A successful transfer returns null, which Print treats as nothing to notify. A
            // failed one returns a Failure result that names the next address.
            return response.Status == ResponseStatus.Succeeded ? null : new PrintResult(request.RequestId, request.PrintJob.JobGuid, ResultCode.Failure, 
                $"Could not transfer far roaming job to Spooler at [{nextSpoolerAddress}]. ", PrintReport.FromRequest(request));
        }

        /// <summary>
        /// Because this is async void, the caller gets nothing back. Tracking the task in
        /// requestHandling is what lets Stop wait for it, and the catch keeps a failing handler
        /// from throwing out of the method.
        /// </summary>
        private async void HandleRequest(Task handling)
        {
            lock (requestHandling)
            {
                requestHandling.Add(handling);
            }

            try
            {
                await handling.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An error occured when handling a request.");
            }
            finally
            {
                lock (requestHandling)
                {
                    requestHandling.Remove(handling);
                }
            }
        }

        private async Task DeleteJobs(List<string> jobIds)
        {
            using (new ActivityScope())
            {
                logger.Debug($"Delete request for jobs [{string.Join(",", jobIds)}] received, {Performance.LogInfo()}.");

                // For an empty list, it returns after the first log line, so the "deleted" line is
                // never written.
                if (jobIds.Count == 0)
                    return;

                // All deletions run concurrently. Ids that are not GUIDs are logged and skipped
                // without affecting the others, and an exception from DeleteJob faults the whole
                // task, which HandleRequest then logs.
                await Task.WhenAll(jobIds.Select
                    (async id =>
                        {
                            if (Guid.TryParse(id, out Guid guidId))
                                await jobStore.DeleteJob(guidId).ConfigureAwait(false);
                            else
                                logger.Warn($"Invalid job id requested for deletion [{id}].");
                        })).ConfigureAwait(false);

                logger.Debug($"Jobs [{string.Join(",", jobIds)}] deleted, {Performance.LogInfo()}.");
            }
        }

        /// <summary>
        /// Renedering a job preview in bitmap safely.
        /// </summary>
        /// <param name="jobId">Job to load</param>
        /// <returns>Encoded job preview</returns>
        private async Task<JobPreview> GetJobPreview(string jobId)
        {
            using (new ActivityScope())
            {
                logger.Info($"Request for job preview [{jobId}] received.");

                // new Guid throws FormatException for a malformed id, which faults the returned
                // task. The stop signal goes both to the renderer and to the Before wait.
                Task<JobPreview> previewRendering = previewRenderer.GetPreviewInBase64(new Guid(jobId), stopped.Task);
                bool result = await previewRendering.Before(stopped.Task).ConfigureAwait(false);

                // The preview is read only when the wait reports true; a false result or a null
                // preview both return null.
                if (!result || previewRendering.Result == null)
                    return null;

                logger.Info($"Sending job preview [{jobId}] back to Controller.");
                return previewRendering.Result;
            }
        }

        private void ChangeLocation(string locationId)
        {
            using (new ActivityScope())
            {
                // The id is set before the log line, which reads Current, and before Save persists
                // it.
                locationConfiguration.CurrentLocationId = locationId;
                logger.Debug($"Requesting location change to [{locationConfiguration.Current.Name}], id [{locationConfiguration.CurrentLocationId}], Spooling: [{locationConfiguration.Current.Spooling}]");
                locationConfiguration.Save();
            }
        }

    }
}
