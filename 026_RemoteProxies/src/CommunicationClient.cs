/*
 * Connects the spooler to its controller over one of two transports, chosen by the current
 * location: a YMQ client cluster when the location spools, otherwise an HTTP cluster. Connect
 * builds the link from the location's addresses. Address-change callbacks from either cluster
 * record the new address. In DHCP option 9 discovery with location updates on, they also fetch a
 * fresh address list, which UpdateAddresses pushes into the cache, both clusters and the saved
 * location. A location change tears down and rebuilds the connection, and switchingLocation lets
 * PendingConnection hold requests until the switch ends.
 */
namespace RemoteProxies
{
    using Common;
    using Configuration;
    using NLog;
    using Ymq;
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Collections.Generic;

    internal class CommunicationClient : ICommunicationClient
    {
        private readonly IConfiguration configuration;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly IServerCache cache;

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IYmq ymq;
        private IClientCluster ymqCluster;
        private readonly IHttpCluster httpCluster;

        /// <summary>
        /// Set by the first Connect; until then LocationChanged ignores location events.
        /// </summary>
        private bool connectionInitialized;

        public Uri Address { get; private set; }

        public string Id { get; private set; }

        public Action<Task<bool>> ConnectionLost { get; set; }

        public CommunicationClient(IConfiguration configuration, IYmq ymq, IHttpCluster httpCluster,
            ILocationConfiguration locationConfiguration, IServerCache cache)
        {
            this.configuration = configuration;
            this.ymq = ymq;
            this.httpCluster = httpCluster;
            this.locationConfiguration = locationConfiguration;
            this.cache = cache;

            // Handlers are attached before Load, so any LocationChanged that Load raises is
            // delivered, and then ignored because Connect has not run yet.
            httpCluster.AddressChanged += ServerAddressChanged;
            locationConfiguration.LocationChanged += LocationChanged;
            locationConfiguration.Load();
        }

        private void LocationChanged()
        {
            if (!connectionInitialized)
                return;

            // A fresh source is created before disconnecting, so PendingConnection callers that
            // arrive during the switch wait for it. Connect is waited on synchronously, and the
            // finally completes the source even when Connect throws, so waiters are released.
            switchingLocation = new TaskCompletionSource<bool>();
            try
            {
                Disconnect();
                Connect().Wait();
            }
            finally
            {
                switchingLocation.SetResult(true);
            }
        }

        public async Task<bool> Connect()
        {
            // The cache and connectionInitialized are updated before the transport is chosen, so
            // both paths record the addresses and enable location switching.
            cache.ControllerIps = locationConfiguration.Current.Addresses;
            connectionInitialized = true;

            if (!locationConfiguration.Current.Spooling)
                return await httpCluster.Connect(locationConfiguration.Current.Addresses).ConfigureAwait(false);

            // Each address becomes a TCP endpoint on ControllerPort. The list handed to the
            // cluster has the local host ordered first, and ControllerAddressChanged and
            // YmqConnectionLost are passed as its callbacks.
            string[] ips = locationConfiguration.Current.Addresses
                .Select(ip => ymq.FormatServerAddress(ip, configuration.ControllerPort, Protocol.Tcp)).ToArray();

            ymqCluster = ymq.CreateClientCluster(CurrentPlatform.OrderLocalHostFirst(ips), ControllerAddressChanged,
                !configuration.IsServer, YmqConnectionLost);

            logger.Debug($"Connecting to Controller on addresses [{string.Join(",", ips)}].");
            // A failed YMQ connect throws instead of returning false; only the HTTP path can
            // return false.
            if (!await ymqCluster.Connect().ConfigureAwait(false))
                throw new ApplicationException(
                    "Fatal error during communication via YMQ protocol. Cannot initialize connection");

            return true;
        }

        /// <summary>
        /// reconnecting may be null: subscribers still receive the null task, and the outcome is
        /// logged only when a task is given.
        /// </summary>
        private void YmqConnectionLost(Task<bool> reconnecting)
        {
            logger.Info($"Connection to server at [{Address}] lost.");
            ConnectionLost?.Invoke(reconnecting);
            reconnecting?.ContinueWith(restored => logger.Info(
                $"Connection to server {(restored.Result ? $"restored at [{Address}]." : "not restored.")}"));
        }

        /// <summary>
        /// Runs as an async void callback, so nothing awaits it. GetControllerId is likewise
        /// started without waiting, so Id can lag behind Address.
        /// </summary>
        private async void ControllerAddressChanged(string address)
        {            
            Address = new Uri(address);
            GetControllerId();

            // The list is refreshed only in DHCP option 9 discovery with UpdateLocations on. The
            // reply is dropped if the current location no longer spools by the time it arrives.
            if (locationConfiguration.DiscoveryMode != DiscoveryMode.DhcpOption9 || !configuration.UpdateLocations)
                return;
            logger.Debug("Getting newest Server IPs.");

            // true is the request payload. shouldRetry stays false, so a lost connection gives a
            // single attempt rather than a wait for reconnect.
            var response = await this.TryRequest<bool, string[]>(
                "ConfigurationService.getNearRoamingControllerIPs", true).ConfigureAwait(false);

            if (response.Status == ResponseStatus.Succeeded && locationConfiguration.Current.Spooling)
                UpdateAddresses(response.Data);
        }

        private TaskCompletionSource<bool> switchingLocation;

        private async void GetControllerId()
        {
            var idResponse = await this.TryRequest<byte, string>("ConfigurationService.getSpocGuid", 0).ConfigureAwait(false);
            // On failure Id keeps its earlier value.
            if (idResponse.Status == ResponseStatus.Succeeded)
            {
                logger.Info($"Current Controller Guid is [{idResponse.Data}].");
                Id = idResponse.Data;
            }
            else
                logger.Error($"Controller Guid cannot be retreived, [{idResponse.Status}]");
        }

        /// <summary>
        /// HTTP counterpart of ControllerAddressChanged: it records the address but fetches no
        /// controller id, and it applies the returned list without checking Spooling.
        /// </summary>
        private async void ServerAddressChanged(Uri address)
        {
            Address = address;

            if (locationConfiguration.DiscoveryMode != DiscoveryMode.DhcpOption9 || !configuration.UpdateLocations)
                return;
            logger.Debug("Getting newest Controller IPs.");
            var response =
                await
                    this.TryRequest<bool, string[]>(
                        "ConfigurationService.GetServerSpoolerIPs", true)
                        .ConfigureAwait(false);
            if (response.Status == ResponseStatus.Succeeded)
                UpdateAddresses(response.Data);
        }

        private void UpdateAddresses(string[] addresses)
        {
            // An empty reply is ignored so the configured addresses are not wiped.
            if (addresses.Length == 0)
                return;

            cache.ControllerIps = addresses;
            logger.Debug($"Obtained IPs: [{string.Join(", ", addresses)}], updating location [{locationConfiguration.Current.Name}], with id [{locationConfiguration.CurrentLocationId}]");
            // One ordering is reused for both clusters and the saved location: YMQ gets TCP
            // endpoints on ControllerPort, HTTP gets the bare addresses. ymqCluster is null after
            // Disconnect or in non-spooling locations, hence the null-conditional.
            var orderLocalHostFirst = CurrentPlatform.OrderLocalHostFirst(addresses);
            ymqCluster?.UpdateServerAddresses(orderLocalHostFirst.Select(ip => ymq
                .FormatServerAddress(ip, configuration.ControllerPort, Protocol.Tcp)).ToArray());
            httpCluster?.UpdateAddresses(orderLocalHostFirst.ToArray());
            locationConfiguration.Current.Addresses = orderLocalHostFirst;
            locationConfiguration.Save();
        }

        public void Disconnect()
        {
            httpCluster?.Disconnect();
            ymqCluster?.Disconnect();
            // Clearing the field makes UpdateAddresses skip YMQ until the next spooling Connect
            // creates a new cluster; the HTTP cluster object is kept.
            ymqCluster = null;
        }
        
        public async Task<Response> TrySend<TMessage>(string service, TMessage data)
        {
            // Only spooling locations send; otherwise nothing goes out and Succeeded is returned.
            if (locationConfiguration.Current.Spooling)
            {
                var status = await ymqCluster.TrySend(service, data).ConfigureAwait(false);
                return status ? new Response(ResponseStatus.Succeeded) : new Response(ResponseStatus.Failed);
            }
            return new Response(ResponseStatus.Succeeded);
        }

        public async Task<bool> PendingConnection()
        {
            // The location id is read before waiting, so a switch that happens during the wait can
            // be detected below.
            var currentLocationName = locationConfiguration.CurrentLocationId;
            if (switchingLocation != null && !switchingLocation.Task.IsCompleted)
                await switchingLocation.Task.ConfigureAwait(false);

            var connecting = locationConfiguration.Current.Spooling
                ? ymqCluster.Connecting
                : httpCluster.Connecting;

            // No connection attempt in progress counts as connected.
            if (connecting == null)
                return true;

            // Example: the YMQ connect for location A fails after LocationChanged moved to B; the
            // ids differ, so the call repeats and waits on B's connection. A failure on the same
            // location, or a task already finished, returns its result directly.
            if (!connecting.IsCompleted && !await connecting.ConfigureAwait(false) &&
                currentLocationName != locationConfiguration.CurrentLocationId)
                return await PendingConnection().ConfigureAwait(false);

            return connecting.Result;
        }

        public async Task<Response<TReply>> TryRequest<TRequest, TReply>(string service,
            TRequest data, Dictionary<string, string> parameters = null, bool shouldRetry = false)
        {
            logger.Debug($"Requesting service [{service}] with data [{typeof(TRequest)}].");

            // With NumberOfRetriesInCommunication at zero or below, no attempt is made and
            // CouldNotSend is returned.
            for (int retry = 0; retry < configuration.NumberOfRetriesInCommunication; retry++)
            {
                // Before each attempt, a retrying call waits for any location switch or reconnect;
                // a connection that ends in failure gives CouldNotSend at once.
                if (shouldRetry && !await PendingConnection().ConfigureAwait(false))
                    return Response<TReply>.CouldNotSend;

                if (locationConfiguration.Current.Spooling)
                {
                    // Streams are not sent over YMQ; they fail without an attempt.
                    if (typeof(TRequest) == typeof(Stream))
                        return Response<TReply>.Failed;

                    // The timeout doubles per attempt: with ConnectionLostTimeout of 5 s, the
                    // attempts wait 5, 10 and 20 s, and so on.
                    var reply = await ymqCluster.TryRequest<TRequest, TReply>(service,
                        data, TimeSpan.FromTicks(configuration.ConnectionLostTimeout.Ticks * (long)Math.Pow(2, retry))).ConfigureAwait(false);

                    // A reply, a definite failure or a timeout is final. Other results repeat only
                    // when shouldRetry is set.
                    if (reply.Result == RequestResult.Success || reply.Result == RequestResult.Failed || reply.Result == RequestResult.TimeoutExpired || !shouldRetry)
                        return new Response<TReply>(reply);
                }
                else
                {
                    if (typeof(TRequest) == typeof(Stream))
                    {
                        // A seekable stream is rewound before every attempt so each one sends it
                        // from the start.
                        var steam = data as Stream;
                        if (steam != null && steam.CanSeek)
                            steam.Seek(0, SeekOrigin.Begin);
                    }

                    var response = await httpCluster.SendRequest<TRequest, TReply>(service, data, parameters)
                        .ConfigureAwait(false);
                    // Succeeded and Failed are final; other statuses repeat only when shouldRetry
                    // is set.
                    if (response.Status == ResponseStatus.Succeeded || response.Status == ResponseStatus.Failed ||
                        !shouldRetry)
                        return response;
                }
                logger.Debug($"Could not request service [{service}] with data [{typeof(TRequest)}]{(retry < 4 ? ", will retry after connection is re-established" : "")}.");
            }
            return Response<TReply>.CouldNotSend;
        }
    }
}
