/*
 * Acts as a proxy to the Spooler: it connects through the injected communication client and serves
 * as a remote configuration source that never reports offline mode. Start caches the first connect
 * task, so repeated calls share a single attempt. GetConfiguration requests the configuration map
 * for the FlexiSpoolerConfigurationId constant.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Configuration;
using NLog;
using RemoteProxies;
using static Common.ConfigurationConstants;

namespace DesktopInterface
{
    internal class SpoolerProxy : UserServer, IRemoteConfigurationProvider
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public override ICommunicationClient Client { get; }
        public bool OfflineMode => false;

        /// <summary>
        /// Set on the first Start and never cleared, so a Start after Stop returns the earlier task
        /// instead of connecting again.
        /// </summary>
        private Task<bool> connecting;

        public SpoolerProxy(ICommunicationClient client)
        {
            Client = client;
        }

        public override Task<bool> Start()
        {
            if (connecting != null)
            {
                return connecting;
            }

            logger.Debug("Connecting to Spooler.");
            connecting = Client.Connect();
            return connecting;
        }

        public override void Stop()
        {
            logger.Debug("Disconnecting from Spooler.");
            Client?.Disconnect();
        }

        public async Task<Dictionary<string, string>> GetConfiguration()
        {
            logger.Info("Loading spooler configuration from Spooler.");

            // The anonymous object sends one property that is named after the constant and holds
            // its value.
            var configuration = await Client.TryRequest<dynamic, Dictionary<string, string>>("ConfigurationService.getConfigurationAsMap", new { FlexiSpoolerConfigurationId }, shouldRetry: false).ConfigureAwait(false);
            return configuration.Data;
        }
    }
}
