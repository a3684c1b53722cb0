/*
 * Client-facing proxy to the controller: it starts the communication client, tracks offline mode,
 * and maps job, device, configuration and authorization calls onto named remote services. Start
 * runs Initialize once, racing the connect against ConnectionLostTimeout; if the timer wins, the
 * proxy may go offline and keep connecting in the background. Connection-loss events from the
 * client turn offline mode on, and back off when reconnecting succeeds. Each change is announced
 * through OfflineModeChanged. Stop disconnects and clears the start task so a later Start
 * initializes again.
 */
namespace RemoteProxies
{
    using Configuration;
    using Common;
    using Contracts;
    using JobStores;
    using NLog;
    using SpoolerInterface;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Ymq;
    using System.Threading.Tasks;

    internal class ServerProxy : UserServer, IServerProxy, IJobListProvider, IPrintNotifier, IRemoteConfigurationProvider
    {
        private readonly IConfiguration configuration;
        private bool offlineMode;
        private Task<bool> starting;

        private readonly IServerLocator serverLocator;

        public override ICommunicationClient Client { get; }

        public Action OfflineModeChanged { get; set; }

        public bool OfflineMode
        {
            get { return offlineMode; }
            private set
            {
                // Going offline needs a non-server spooler, the last-used printers file on disk
                // and offline printing enabled; otherwise the flag stays false. Setting false
                // while online does nothing, so listeners hear only real changes, and they run on
                // the thread pool rather than inside the setter.
                if (value)
                {
                    if (!configuration.IsServer && File.Exists(configuration.LastUsedPrintersFileName) &&
                        configuration.OfflinePrintEnabled)
                    {
                        logger.Info("Switching to offline mode.");
                        offlineMode = true;
                        Task.Run(() => OfflineModeChanged?.Invoke());
                    }
                    else
                        logger.Info("Cannot switch to offline mode, either remote configuration or last used printer is not persisted.");
                }
                else if (offlineMode)
                {
                    logger.Info("Switching to online mode.");
                    offlineMode = false;
                    Task.Run(() => OfflineModeChanged?.Invoke());
                }
            }
        }

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Looked up by the payload's exact runtime type; a type missing here makes the indexer
        /// throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Type, string> jobsServiceMapping = new Dictionary<Type, string>()
        {
            {typeof(PrintResult), "JobsService.JobWasPrinted"},
            {typeof(PrintProgress), "JobsService.JobIsPrinting"},
            {typeof(JobTicket), "JobsService.ReceiveJob"},
            {typeof(JobTicket3D), "JobsService.Receive3DJob"}
        };

        public ServerProxy(IConfiguration configuration, ICommunicationClient client, IServerLocator serverLocator)
        {
            Client = client;
            this.serverLocator = serverLocator;
            this.configuration = configuration;
        }
        
        /// <summary>
        /// Offline mode is requested at once and cleared only when the reconnect task yields true;
        /// a failed reconnect leaves it as set.
        /// </summary>
        private async void ConnectionLost(Task<bool> reconnecting)
        {
            OfflineMode = true;
            if (await reconnecting.ConfigureAwait(false))
                OfflineMode = false;
        }

        public override async Task<bool> Start()
        {
            // The lock makes concurrent Start calls share one Initialize task instead of
            // connecting twice; Stop takes the same lock to reset it.
            lock (Client)
                starting = starting ?? Initialize();
            return await starting.ConfigureAwait(false);
        }

        private async Task<bool> Initialize()
        {
            await serverLocator.Start().ConfigureAwait(false);
            Client.ConnectionLost += ConnectionLost;

            var connect = Client.Connect();
            // Example: with ConnectionLostTimeout of 5 s and a connect that takes 8 s, the timer
            // wins and offline mode is requested. If that is allowed, Start returns true at 5 s
            // and AwaitConnection switches back online at 8 s. If it is refused, Start waits the
            // full 8 s and returns the connect result.
            var timeout = Task.Delay(configuration.ConnectionLostTimeout);
            if (await Task.WhenAny(timeout, connect).ConfigureAwait(false) == timeout)
                OfflineMode = true;

            if (OfflineMode)
            {
                // Not awaited: the connection finishes in the background and turns offline mode
                // off if it succeeds.
                AwaitConnection(connect);
                return true;
            }
            return await AwaitConnection(connect).ConfigureAwait(false);
        }

        private async Task<bool> AwaitConnection(Task<bool> connect)
        {
            // A failed connect leaves offline mode as it is.
            if (!await connect.ConfigureAwait(false))
                return false;

            OfflineMode = false;
            return true;
        }

        public override void Stop()
        {
            serverLocator.Stop();
            // Disconnect runs only after a Start; clearing starting lets the next Start build a
            // new connection.
            lock (Client)
                if (starting != null)
                {
                    logger.Debug($"Disconnecting from server [{Client.Address}].");
                    Client.Disconnect();
                    starting = null;
                }
        }
        
        public async Task<Dictionary<string, string>> GetConfiguration()
        {
            logger.Debug("Requesting spooler configuration from controller.");
            var configurationResponse = await Client.TryRequest<object, Dictionary<string, string>>(
                "ConfigurationService.getConfigurationAsMap", new ParameterObject<string>(
                    ConfigurationConstants.FlexiSpoolerConfigurationId)).ConfigureAwait(false);

            // On failure the status is dropped and Data is default, so null is returned.
            return configurationResponse.Data;
        }

        public async Task<bool> Send<T>(T printInfo)
        {
            logger.Info($"Sending print status [{printInfo}] to Spooler Controller.");
            var response = await Client.TrySend(jobsServiceMapping[printInfo.GetType()], printInfo).ConfigureAwait(false);
            return response.IsSuccess;
        }

        public async Task<JobTicketStatus> AcceptJob<T>(T jobTicket)
        {
            // T must have a public instance field JobGuid of type Guid; it is read by reflection
            // and used only in the log lines.
            var jobId = (Guid)jobTicket.GetType().GetField("JobGuid").GetValue(jobTicket);

            logger.Info($"Sending job ticket [{jobTicket}] to Controller, jobId=[{jobId}], jobStatus=[metadataComplete].");
            // The call waits through reconnects. Any non-Succeeded status becomes a not-accepted
            // status whose message says the job is kept.
            var responseAccepted = await Client.TryRequest<T, JobTicketStatus>(
        jobsServiceMapping[jobTicket.GetType()], jobTicket, shouldRetry:true).ConfigureAwait(false);
            var ticketStatus = responseAccepted.Status == ResponseStatus.Succeeded
                ? responseAccepted.Data
                : new JobTicketStatus(false, "Could not obtain job ticket status from Controller, keeping job.",
                    true);

            logger.Info($"Job ticket for job [{jobId}] {(ticketStatus.JobAccepted ? "has been" : "could not be")} accepted by controller{(ticketStatus.JobAccepted ? "" : $" reason: [{ticketStatus.MessageToDisplay}]")}.");
            return ticketStatus;
        }

        public async Task<List<Device>> LoadDevices()
        {
            // Offline mode returns null without a request; a failed request also yields null.
            if (OfflineMode) return null;

            logger.Info("Loading devices from Controller.");
            var devices = await Client.TryRequest<bool, List<Device>>("DeviceService.loadAllDevicesWithDirectQueues", true).ConfigureAwait(false);
            return devices.Data;
        }

        public async Task<string> GetSpocId()
        {
            var id = await Client.TryRequest<byte, string>("ConfigurationService.getSpocGuid", 0).ConfigureAwait(false);
            return id.Data;
        }

        public async Task<List<Guid>> GetJobList(string providerId)
        {
            string spooler = configuration.SpoolerId.ToString();
            logger.Info($"Getting job list from controller [{providerId}] with current spooler [{spooler}].");
            var jobList = await Client.TryRequest<JobListRequest, List<string>>("JobsService.GetJobList",
                new JobListRequest(spooler, providerId)).ConfigureAwait(false);
            // Null when no list came back; a reply string that is not a GUID makes Guid.Parse
            // throw.
            return jobList.Data?.ConvertAll(Guid.Parse);
        }

        public async Task<bool> AuthorizeInIms()
        {
            logger.Info($"Requesting authorization on IMS of current spooler [{configuration.SpoolerId}].");
            var response =
                await Client.TryRequest<string, bool>("IMSService.authorizeFsp", configuration.SpoolerId.ToString(), shouldRetry: true).
                    ConfigureAwait(false);
            // True only when the call succeeded and the controller answered true.
            return response.Status == ResponseStatus.Succeeded && response.Data;
        }
    }
}
