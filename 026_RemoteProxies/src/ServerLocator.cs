/*
 * Finds servers on the client side. It reads discovery service addresses from DHCP option 9 on the
 * active IPv4 adapters, connects to them through Ymq, and asks for controller and discovery
 * network entries. Those entries are stored in the location configuration. Start does the first
 * lookup and subscribes to network address changes and DHCP change events. Each event runs
 * UpdateServerAddresses in the background, which reconnects only when the set of discovery
 * addresses changes. With no addresses or no result, it falls back to a default location keyed by
 * the empty Guid. stopDiscovery, guarded by connectionLock, lets location changes, newer updates
 * and Stop cancel a FindServerAddresses call that is still in progress.
 */
using NLog;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using Common;
using System.Linq;
using Configuration;
using Contracts;
using Ymq;

namespace RemoteProxies
{
    public class ServerLocator : IServerLocator
    {
        private readonly Configuration.IConfiguration configuration;
        private readonly IYmq ymq;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly ICommunicationClient communicationClient;
        private readonly Dhcp dhcp;
        /// <summary>
        /// The entry types asked of the discovery service.
        /// </summary>
        private readonly List<NetworkEntryType> discoveryEntries = new List<NetworkEntryType> {NetworkEntryType.Controller, NetworkEntryType.Discovery};
        public ServerLocator(Configuration.IConfiguration configuration, IYmq ymq, ILocationConfiguration locationConfiguration, ICommunicationClient communicationClient, Dhcp dhcp)
        {
            this.configuration = configuration;
            this.ymq = ymq;
            this.locationConfiguration = locationConfiguration;
            this.communicationClient = communicationClient;
            this.dhcp = dhcp;
            // A location change completes stopDiscovery, which cancels any discovery in progress.
            this.locationConfiguration.LocationChanged += LocationChanged;
        }

        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only while FindServerAddresses runs; completing it makes that call's pending awaits
        /// give up early.
        /// </summary>
        private TaskCompletionSource<bool> stopDiscovery;
        /// <summary>
        /// The last discovery addresses found; each new reading is compared with it to detect a
        /// change.
        /// </summary>
        private List<string> discoveryServices = new List<string>();
        private List<string> activeAdapters = new List<string>();
        private readonly object connectionLock = new object();

        /// <summary>
        /// TrySetResult, so a source that has already completed is left alone without throwing.
        /// </summary>
        private void LocationChanged()
        {
            lock (connectionLock)
            {
                stopDiscovery?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Acts only when at least one adapter is active and the set differs, so losing every
        /// adapter keeps the old state. Example: old [A,B], new [A,C] gives toRemove [B], a
        /// background update, B deregistered, and A and C listened (A returns at once as already
        /// tracked).
        /// </summary>
        private void NetworkAddressChanged(object sender, EventArgs  eventArgs)
        {
            logger.Debug("Network address changed. Discovering changes.");
            var newAdapterIds = GetActiveAdapterIds();
            if (newAdapterIds.Any() && (newAdapterIds.Count != activeAdapters.Count ||
                newAdapterIds.Except(activeAdapters).Any()))
            {
                var toRemove = activeAdapters.Except(newAdapterIds).ToList();
                activeAdapters = newAdapterIds;
                // Runs in the background so the network-change handler returns quickly.
                Task.Run(() =>
                    {
                        UpdateServerAddresses();
                    });
                toRemove.ForEach(inactive => dhcp.StopListeningForDhcpChanges(inactive));
                activeAdapters.ForEach(a => dhcp.ListenForDhcpChanges(a));
            }
        }

        /// <summary>
        /// An adapter counts if it is up, supports IPv4 and has at least one IPv4 unicast address;
        /// its first such address is logged.
        /// </summary>
        private List<string> GetActiveAdapterIds()
        {
            var adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4) &&
                    a.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up).ToList();
            var ids = new List<string>();
            var ips = new List<string>();
            foreach (var adapter in adapters)
            {
                var addresses = adapter.GetIPProperties().UnicastAddresses.Where(
                        address =>
                            address.Address.AddressFamily == AddressFamily.InterNetwork).ToArray()
                        .Select(address => address.Address.ToString()).ToArray();
                if (addresses.Any())
                {
                    ids.Add(adapter.Id);
                    ips.Add(addresses[0]);
                    logger.Debug($"Found active adapter [{addresses[0]}] with id [{adapter.Id}].");
                }
            }

            return ids;
        }

        /// <summary>
        /// An empty result records the emptiness and falls back. An unchanged set does nothing.
        /// Otherwise the method records the set, cancels discovery in progress, and skips
        /// reconnecting if the current client host is among the addresses. If not, it queries the
        /// services and updates the configuration. .Result blocks this pool thread until discovery
        /// ends or is cancelled.
        /// </summary>
        private void UpdateServerAddresses()
        {
            var endpoints = GetDiscoveryServices(activeAdapters);
            if (!endpoints.Any())
            {
                discoveryServices = endpoints;
                UseDefaultLocationIfExists();
                return;
            }

            // Both lists are distinct, so equal counts and no new element mean the same set, for
            // example [a,b] matches [b,a].
            if (endpoints.Count == discoveryServices.Count && !endpoints.Except(discoveryServices).Any())
            {
                logger.Debug("Discovered endpoints haven't changed.");
                return;
            }

            discoveryServices = endpoints;

            lock (connectionLock)
            {
                stopDiscovery?.SetResult(true);
            }
            // Already connected to one of the discovery hosts, so the current location is kept.
            if (discoveryServices.Contains(communicationClient.Address.Host))
            {
                return;
            }
            var servers = FindServerAddresses(discoveryServices).Result;
            if (!servers.Any())
            {
                UseDefaultLocationIfExists();
            }
            locationConfiguration.Update(servers);
        }

        private List<string> GetDiscoveryServices(List<string> adapterIds)
        {
            logger.Debug("Trying to find Discovery server addresses via DHCP Option 9.");
            // SelectMany queries every adapter, and Distinct drops addresses reported by several
            // adapters. The query is lazy, so Count, Join and ToList each query DHCP again.
            var endpoints = adapterIds.SelectMany(dhcp.GetDhcpPrintServerAddresses).Distinct();
            logger.Debug($"Found [{endpoints.Count()}] Discovery server addresses via DHCP Option 9 [{string.Join(",", endpoints)}].");
            return endpoints.ToList();
        }

        /// <summary>
        /// The default location is the entry keyed by the empty Guid's string. Selecting it saves
        /// the configuration. Either branch cancels discovery in progress.
        /// </summary>
        private void UseDefaultLocationIfExists()
        {
            if (locationConfiguration.Locations.ContainsKey(Guid.Empty.ToString()))
            {
                var addresses = locationConfiguration.Locations[Guid.Empty.ToString()].Addresses;
                logger.Debug($"Using default location [{string.Join(",", addresses)}].");
                locationConfiguration.CurrentLocationId = Guid.Empty.ToString();
                locationConfiguration.Save();
            }
            else
            {
                logger.Debug("Default location does not exist. Location won't be changed.");
            }
            lock (connectionLock)
            {
                stopDiscovery?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Registers a fresh stop source, builds TCP addresses on ControllerPort for each discovery
        /// IP, connects a client cluster and requests network entries. Each await is raced against
        /// stop.Task with Before. Only a successful reply is returned; cancellation, failure and
        /// exceptions give an empty list.
        /// </summary>
        private async Task<List<NetworkEntry>> FindServerAddresses(List<string> discoveryServiceAddresses)
        {
            TaskCompletionSource<bool> stop;
            lock (connectionLock)
            {
                stopDiscovery = new TaskCompletionSource<bool>();
                stop = stopDiscovery;
            }
            //Create temporary connection to discovery service
            var addresses = discoveryServiceAddresses.Select(ip => ymq.FormatServerAddress(ip, configuration.ControllerPort, Protocol.Tcp)).ToArray();
            var client = ymq.CreateClientCluster(addresses);

            try
            {
                // The result is treated as whether the connection finished before the stop signal.
                var connected = await client.Connect().Before(stop.Task).ConfigureAwait(false);
                if (connected)
                {
                    var networkEntriesResponse = client.TryRequest<List<NetworkEntryType>, List<NetworkEntry>>(
                    "DiscoveryService.getDiscoveredNetworkEntries", discoveryEntries, configuration.ConnectionLostTimeout);

                    var gotEntries = await networkEntriesResponse.Before(stop.Task).ConfigureAwait(false);
                    // Both the race and the request itself must succeed before the reply is used.
                    if (gotEntries && networkEntriesResponse.Result.Result == RequestResult.Success)
                    {
                        return networkEntriesResponse.Result.Reply;
                    }
                }
            }
            catch (Exception exception)
            {
                logger.ErrorWithDump(exception, "Unable to contact discovery service.", configuration.DumpMemoryOnCrash);
                return new List<NetworkEntry>();
            }
            finally
            {
                // Disconnects the temporary cluster on every path.
                client?.Disconnect();
                // Cleared under the lock, only if no newer attempt has replaced it; a cancel after
                // this point finds null and does nothing.
                lock (connectionLock)
                {
                    if (stopDiscovery == stop)
                    {
                        stopDiscovery = null;
                    }
                }
            }

            return new List<NetworkEntry>();
        }

        /// <summary>
        /// Called on a Dhcp watcher thread; the work is handed to the pool so that thread can go
        /// back to waiting.
        /// </summary>
        private void DhcpChanged()
        {
            logger.Debug("DHCP event raised. Discovering changes");
            Task.Run(() =>
            {
                UpdateServerAddresses();
            });
        }

        /// <summary>
        /// Servers, or clients with discovery disabled, skip everything. Otherwise the method
        /// subscribes to events, takes the current adapters, does the first lookup with fallback,
        /// then starts DHCP listeners. Returns whether any location is configured, whatever the
        /// discovery outcome.
        /// </summary>
        public async Task<bool> Start()
        {
            if (configuration.IsServer || !configuration.ServerDiscoveryEnabled)
            {
                return locationConfiguration.Locations.Any();
            }

            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
            dhcp.DhcpChanged += DhcpChanged;
            activeAdapters = GetActiveAdapterIds();
            var success = await TryUpdateServerAddresses().ConfigureAwait(false);
            if (!success)
            {
                UseDefaultLocationIfExists();
            }
            activeAdapters.ForEach(a => dhcp.ListenForDhcpChanges(a));

            return locationConfiguration.Locations.Any();
        }

        /// <summary>
        /// Returns true only when discovery addresses were found and the service returned at least
        /// one entry, and only then updates the configuration.
        /// </summary>
        private async Task<bool> TryUpdateServerAddresses()
        {
            discoveryServices = GetDiscoveryServices(activeAdapters);
            if (discoveryServices.Any())
            {
                var servers = await FindServerAddresses(discoveryServices).ConfigureAwait(false);
                if (servers.Any())
                {
                    locationConfiguration.Update(servers);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unsubscribes first so no new updates start, then cancels discovery in progress and stops
        /// the DHCP watch on each active adapter.
        /// </summary>
        public void Stop()
        {
            NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
            dhcp.DhcpChanged -= DhcpChanged;
            lock (connectionLock)
            {
                stopDiscovery?.SetResult(true);
            }
            activeAdapters.ForEach(a => dhcp.StopListeningForDhcpChanges(a));
        }
    }
}
