/*
 * Adapts a Ymq client to the RemoteProxies communication interface, connecting over TCP to the
 * loopback address on the configured desktop interface port. Connect creates the Ymq client that
 * TrySend and TryRequest then use, and Disconnect clears it. Lost-connection notices from Ymq are
 * logged and passed on to ConnectionLost, and the reconnect outcome is logged once that task
 * completes.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Configuration;
using NLog;
using RemoteProxies;
using Ymq;
using Response = RemoteProxies.Response;
using ICommunicationClient = RemoteProxies.ICommunicationClient;

namespace DesktopInterface
{
    internal class CommunicationClient : ICommunicationClient
    {
        private readonly Ymq.IYmq ymq;
        private readonly IConfiguration configuration;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until Connect and again after Disconnect; TrySend and TryRequest dereference it
        /// directly.
        /// </summary>
        private IClient ymqClient;

        public Uri Address { get; }
        public string Id { get; }
        public Action<Task<bool>> ConnectionLost { get; set; }

        public CommunicationClient(Ymq.IYmq ymq, IConfiguration configuration)
        {
            this.ymq = ymq;
            this.configuration = configuration;
        }

        public Task<bool> Connect()
        {
            var address = ymq.FormatServerAddress(IPAddress.Loopback.ToString(), configuration.DesktopInterfacePort, Protocol.Tcp);
            ymqClient = ymq.CreateClient(address, YmqConnectionLost);
            return ymqClient.Connect();
        }

        private void YmqConnectionLost(Task<bool> reconnecting)
        {
            logger.Info($"Connection to [{ymqClient.ServerAddress}] lost.");
            // Subscribers receive the same reconnect task; when it is null, no restore outcome is
            // logged.
            ConnectionLost?.Invoke(reconnecting);
            reconnecting?.ContinueWith(restored => logger.Info($"Connection to [{ymqClient.ServerAddress}] {(restored.Result ? "restored" : "not restored")}."));
        }

        public void Disconnect()
        {
            ymqClient?.Disconnect();
            ymqClient = null;
        }

        public async Task<Response> TrySend<TMessage>(string service, TMessage data)
        {
            var success = await ymqClient.TrySend(service, data).ConfigureAwait(false);
            // The boolean result becomes a Succeeded or Failed status that carries no reply data.
            return success ? new Response(ResponseStatus.Succeeded) : new Response(ResponseStatus.Failed);
        }

        public async Task<Response<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, System.Collections.Generic.Dictionary<string, string> parameters = null, bool shouldRetry = true)
        {
            logger.Debug($"Requesting service [{service}] with data [{typeof(TRequest)}].");
            // The configured ConnectionLostTimeout serves as the timeout for the request.
            var rq = await ymqClient.TryRequest<TRequest, TReply>(service, data, configuration.ConnectionLostTimeout).ConfigureAwait(false);
            return new Response<TReply>(rq);
        }
    }
}
