/*
 * Keeps a shuffled set of HTTP clients, one per host, and sends through whichever client last
 * passed an availability check. Connect builds the clients and starts a search. A send that comes
 * back CouldNotSend restarts the search, and TryConnect makes concurrent callers share one search
 * task through the Connecting property. The search polls each client in turn until one answers or
 * Disconnect completes the disconnect source. UpdateAddresses swaps the host set and keeps the
 * current host when it is still in the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Configuration;
using NLog;

namespace RemoteProxies
{
    public class HttpCluster : IHttpCluster
    {
        private readonly IConfiguration configuration;
        private readonly Func<string, HttpClient> createClient;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private TaskCompletionSource<bool> disconnect;
        private List<HttpClient> clients;
        /// <summary>
        /// -1 means no client is selected, and CurrentClient and Address then yield null.
        /// </summary>
        private int currentClientIndex = -1;
        private readonly Random random;
        /// <summary>
        /// The search in progress, or null when none runs; it is read and set under lock (this) in
        /// TryConnect, and cleared there again when a search succeeds.
        /// </summary>
        public Task<bool> Connecting { get; private set; }

        public Action<Uri> AddressChanged { get; set; }

        public HttpCluster(IConfiguration configuration, Func<string, HttpClient> createClient)
        {
            this.configuration = configuration;
            this.createClient = createClient;
            random = new Random();
        }

        private HttpClient CurrentClient => currentClientIndex == -1 ? null : clients[currentClientIndex];

        public Uri Address => CurrentClient?.Address;

        public void UpdateAddresses(string[] addresses)
        {
            // Does nothing before Connect has built the list, or when the host set is unchanged;
            // order is ignored, so hosts [b, a] against clients for a and b return here.
            if (clients == null || addresses.OrderBy(a => a).SequenceEqual(clients.Select(c => c.Address.Host).OrderBy(a => a)))
            {
                return;
            }
            var oldClients = clients;
            var currentAddress = Address;
            // Existing client instances are reused by host, new hosts get a fresh client from
            // createClient, dropped hosts are left out, and the whole list is reshuffled.
            clients = addresses.Select(a => oldClients.FirstOrDefault(c => c.Address.Host==a) ?? createClient(a))
                               .OrderBy(x => random.Next())
                               .ToList();
            // The index is recomputed because the reshuffle moves the current client; if its host
            // was dropped, the index becomes -1 and sends return CouldNotSend.
            var client = clients.FirstOrDefault(c => c.Address.Host == currentAddress?.Host);
            currentClientIndex = client != null ? clients.IndexOf(client) : -1;
        }

        public Task<bool> Connect(string[] addresses)
        {
            // A new source for each connect, so a Disconnect that ran before this call cannot end
            // the new search.
            disconnect = new TaskCompletionSource<bool>();
            clients = addresses.Select(createClient).OrderBy(x => random.Next()).ToList();
            return TryConnect();
        }

        private Task<bool> TryConnect()
        {
            // Concurrent callers, such as several failed sends, get the same search task instead
            // of starting parallel searches.
            lock (this)
            {
                var connecting = Connecting;
                if (connecting == null)
                {
                    connecting = FindAvailableClient();
                    Connecting = connecting;
                }
                return connecting;
            }
        }
        
        private async Task<bool> FindAvailableClient()
        {
            var lastClient = CurrentClient;
            while (!disconnect.Task.IsCompleted)
            {
                // Each check may take half of ConnectionLostTimeout, and so does the pause after a
                // full pass that fails: a 10 s setting gives 5 s per check and a 5 s pause.
                var availabilityTimeout = TimeSpan.FromTicks(configuration.ConnectionLostTimeout.Ticks / 2);
                for (int i = 0; i < clients.Count; i++)
                {
                    if (await clients[i].CheckAvailability(availabilityTimeout).Before(disconnect.Task, true).ConfigureAwait(false))
                    {
                        currentClientIndex = i;
                        // Listeners hear only of a real change, measured against the client that
                        // was selected when this search began.
                        if (CurrentClient != lastClient)
                        {
                            AddressChanged?.Invoke(Address);
                        }
                        // Clearing Connecting lets the next failed send start a fresh search.
                        lock (this)
                        {
                            Connecting = null;
                        }
                        return true;
                    }
                }
                await Task.Delay(availabilityTimeout).ConfigureAwait(false);
            }
            // Reached once the disconnect source is complete; Disconnect clears Connecting itself.
            currentClientIndex = -1;
            return false;
        }

        public void Disconnect()
        {
            if (Address != null)
            {
                logger.Debug($"Disconnecting from {Address}.");
            }
            // Completing the source ends the search loop; the null-conditional covers a Disconnect
            // before any Connect.
            disconnect?.TrySetResult(true);
            Connecting = null;
            clients = null;
            currentClientIndex = -1;
        }

        public async Task<Response> TrySend<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers = null)
        {
            // Not connected yet, or disconnected: nothing to send through.
            if (CurrentClient == null)
                return new Response(ResponseStatus.CouldNotSend);
            var response = await CurrentClient.TrySend(service, requestData, headers).ConfigureAwait(false);
            if (response.Status == ResponseStatus.CouldNotSend)
            {
                // Starts or joins a reconnection search without awaiting it, so this failed
                // response is still returned and later sends use whichever client the search
                // selects.
                TryConnect();
            }
            return response;
        }

        public async Task<Response<TReply>> SendRequest<TRequest, TReply>(string service, TRequest requestData, Dictionary<string, string> headers = null)
        {
            if (CurrentClient == null)
                return Response<TReply>.CouldNotSend;
            var response = await CurrentClient.SendRequest<TRequest, TReply>(service, requestData, headers).ConfigureAwait(false);
            if (response.Status == ResponseStatus.CouldNotSend)
            {
                TryConnect();
            }
            return response;
        }
    }
}
