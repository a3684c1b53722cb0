/*
 * Hosts a Ymq server on the loopback address at the configured Desktop Interface port, and relays
 * requests and notifications to desktop interfaces addressed by an id. Callers pass either a
 * domain user name or an id from the connected list as that id. The server calls UiConnected and
 * UiDisconnected to keep the connected list, and Start blocks until the first interface connects,
 * through an event that UiConnected releases once and then drops. Requests go through
 * TryRequestWithActivity and one-way messages through TrySendWithActivity, and both wrap the
 * payload with ActivityScope.Wrap. Request methods return null or throw ApplicationException when
 * the result is not a success, while notify methods only log a failed send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using Logging;
using NLog;
using Ymq;
using Configuration;

namespace RemoteProxies
{
    internal class UiProxy : IUiProxy
    {
        /// <summary>
        /// The server address is built on the loopback interface.
        /// </summary>
        private const string ipAddress = "127.0.0.1";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration configuration;
        private readonly IServer server;
        private readonly string address;
        /// <summary>
        /// Ids added and removed by the server callbacks; broadcast notifications and UpdateUi
        /// iterate over it.
        /// </summary>
        private readonly List<string> connectedDesktopInterfaces = new List<string>();
        /// <summary>
        /// Maps a user name returned by GetUserName back to the domain user name it was requested
        /// for, so a window notification naming the returned user reaches the right interface.
        /// </summary>
        private readonly Dictionary<string, string> safeQDomainUserNameMap = new Dictionary<string, string>();

        /// <summary>
        /// Non-null only until the first interface connects; Stop replaces it so that the next
        /// Start waits again.
        /// </summary>
        public ManualResetEventSlim UiHasConnected { get; private set; }

        public UiProxy(IConfiguration configuration, IYmq ymq)
        {
            this.configuration = configuration;
            UiHasConnected = new ManualResetEventSlim();
            address = ymq.FormatServerAddress(ipAddress, configuration.DesktopInterfacePort);
            server = ymq.CreateServer(address, UiConnected, UiDisconnected);
        }

        private void UiConnected(string uiId)
        {
            logger.Debug($"New Desktop Interface [{uiId}] connected.");
            connectedDesktopInterfaces.Add(uiId);
            // Set, then dropped: only the first connection releases a waiting Start, and a later
            // Start finds null and returns without waiting.
            UiHasConnected?.Set();
            UiHasConnected = null;
        }

        private void UiDisconnected(string uiId)
        {
            // RemoveAll drops every entry with this id, so one disconnect clears an id that was
            // added twice.
            connectedDesktopInterfaces.RemoveAll(di => di == uiId);
        }

        public bool Start()
        {
            logger.Debug($"Starting to listen for connecting Desktop Interface instances on address [{address}].");
            if (!server.Start())
            {
                return false;
            }
            logger.Debug("Waiting for first Desktop Interface to connect.");
            // Blocks the calling thread with no timeout until an interface connects, unless one
            // already has.
            UiHasConnected?.Wait();
            return true;
        }

        public void Stop()
        {
            server.Stop();
            // A fresh, unset event makes the next Start wait for a new first connection, even if
            // interfaces were connected before.
            UiHasConnected = new ManualResetEventSlim();
            logger.Debug($"Stopped listening for connecting Desktop Interface instances on address [{address}].");
        }

        public async Task<string> GetUserName(string domainUserName, AuthenticationType authenticationType)
        {
            logger.Debug("Getting user credentials from authentication dialog.");
            // No timeout, because the reply comes from a dialog the user answers; a failed result
            // returns null and leaves the map unchanged.
            var response = await this.TryRequestWithActivity<AuthenticationType, string>(
                domainUserName, "UiService.GetAuthenticatedUserName", authenticationType, true).ConfigureAwait(false);
            if (response.Result != RequestResult.Success)
            {
                return null;
            }
            // The indexer overwrites an earlier entry for the same returned name, so the latest
            // domain user wins.
            safeQDomainUserNameMap[response.Reply] = domainUserName;
            return response.Reply;
        }

        public async Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration httpAuthenticationConfiguration)
        {
            logger.Debug("Getting http authentication token.");
            // Asks only the first connected interface; First throws InvalidOperationException when
            // none is connected.
            var response = await this.TryRequestWithActivity<HttpAuthenticationConfiguration, string>(
                connectedDesktopInterfaces.First(), "UiService.GetAuthenticationToken", httpAuthenticationConfiguration, true).ConfigureAwait(false);
            return response.Result != RequestResult.Success ? null : response.Reply;
        }

        public async Task<long?> GetBillingCodeId(string domainUserName, JobInfo jobInfo)
        {
            logger.Debug($"Getting billing code for user [{domainUserName}] and job [{jobInfo.Title}].");
            var response = await this.TryRequestWithActivity<JobInfo, long?>(
                domainUserName, "UiService.GetBillingCodeId", jobInfo, true).ConfigureAwait(false);
            // Failure throws rather than returning null, which keeps it apart from a successful
            // null reply of type long?.
            if (response.Result != RequestResult.Success)
            {
                throw new System.ApplicationException("Failed to get billing code from Desktop Interface.");
            }
            return response.Reply;
        }

        public async Task NotifyProcessingStart(string domainUserName, KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug("Sending message to add a job to display list.");
            var result = await this.TrySendWithActivity(domainUserName, "UiService.NotifyProcessingStart", jobGuidTitlePair).ConfigureAwait(false);
            // A failed send is only logged, and the caller gets no sign of it.
            if (!result)
            {
                logger.Warn("Could not send a message to add a job to display list.");
            }
        }

        public async Task NotifyProcessingEnd(string domainUserName, KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug("Sending message to remove job from display list.");
            var result = await this.TrySendWithActivity(domainUserName, "UiService.NotifyProcessingEnd", jobGuidTitlePair).ConfigureAwait(false);
            if (!result)
            {
                logger.Warn("Could not send a message to remove a job from display list.");
            }
        }

        public async Task NotifyUser(string title, string message, string userName, NotificationType type)
        {
            var notification = new TrayNotification(title, message, userName, type);
            // In server mode the notification is built but never sent.
            if (configuration.IsServer)
            {
                logger.Debug($"Ignoring notification [{notification}], because running in Server mode.");
                return;
            }
            logger.Debug($"Showing notification [{notification}].");
            // A named user gets one message; with no name, the notification goes to every
            // connected interface, sent one after another.
            if (!string.IsNullOrEmpty(notification.UserName))
                await this.TrySendWithActivity(notification.UserName, "UiService.ShowTrayNotification", notification).ConfigureAwait(false);
            else
                foreach (var connectedDesktopInterface in connectedDesktopInterfaces)
                {
                    await this.TrySendWithActivity(connectedDesktopInterface, "UiService.ShowTrayNotification", notification).ConfigureAwait(false);
                }
        }

        public async Task NotifyUser(WindowNotification windowNotification)
        {
            if (configuration.IsServer)
            {
                logger.Debug($"Ignoring notification [{windowNotification}], because running in Server mode.");
                return;
            }
            logger.Debug($"Showing notification [{windowNotification}].");
            // Turns a name from GetUserName back into its domain user name, and uses unknown names
            // as given; ContainsKey throws if Username is null.
            var userName = safeQDomainUserNameMap.ContainsKey(windowNotification.Username)
                               ? safeQDomainUserNameMap[windowNotification.Username]
                               : windowNotification.Username;
            await this.TrySendWithActivity(userName, "UiService.ShowWindowNotification", windowNotification).ConfigureAwait(false);
        }

        public async Task<Printer> GetOfflinePrinter(string domainUserName, List<Printer> printers)
        {
            logger.Debug($"Requesting user to select printer for offline print.");
            var response = await this.TryRequestWithActivity<List<Printer>, Printer>(
                domainUserName, "UiService.GetOfflinePrinter", printers, true).ConfigureAwait(false);
            if (response.Result != RequestResult.Success)
            {
                throw new System.ApplicationException("Failed to obtain user selection of offline printer.");
            }
            return response.Reply;
        }

        public async Task UpdateUi(string path)
        {
            logger.Debug($"Requesting Desktop Interface to update and run from ([{path}]).");
            // Sends to each connected interface in turn; a failure is logged and the remaining
            // interfaces still get the request.
            foreach (var connectedDesktopInterface in connectedDesktopInterfaces)
            {
                var result = await this.TrySendWithActivity(connectedDesktopInterface, "UiService.Update", path).ConfigureAwait(false);
                if (!result)
                {
                    logger.Error($"Failed to update Desktop Interface [{connectedDesktopInterface}].");
                }
            }
        }

        public async Task<string> GetCurrentUserName(string domainUserName, string template)
        {
            // Unlike the other requests, this one is bounded by ConnectionLostTimeout.
            var response = await this.TryRequestWithActivity<string, string>(
                domainUserName, "UiService.GetCurrentUserName", template).ConfigureAwait(false);
            if (response.Result != RequestResult.Success)
            {
                throw new System.ApplicationException("Failed to obtain username in required format.");
            }
            return response.Reply;
        }

        private async Task<bool> TrySendWithActivity<TRequest>(string uiId, string service, TRequest request)
        {
            // Returns the server's result for whether the send went through.
            return await server.TrySend(uiId, service, ActivityScope.Wrap(request)).ConfigureAwait(false);
        }

        private async Task<Request<TReply>> TryRequestWithActivity<TRequest, TReply>(string uiId, string service, TRequest request, bool noTimeout = false)
        {
            // Timeout.InfiniteTimeSpan waits with no limit for replies that depend on the user;
            // otherwise ConnectionLostTimeout applies.
            var timeout = noTimeout ? Timeout.InfiniteTimeSpan : configuration.ConnectionLostTimeout;
            return await server.TryRequest<ActivityIdWrapper<TRequest>, TReply>(uiId, service, ActivityScope.Wrap(request), timeout).ConfigureAwait(false);
        }
    }
}
