/*
 * Serves UI requests that arrive through the Ymq service registry. Handlers are registered by name
 * in the constructor, and the user server is started after that. Requests that open dialogs or
 * format the user name go through one shared semaphore, so only one runs at a time. Token requests
 * use a separate semaphore and never wait for a dialog. Notification calls pass straight to the
 * tray app or dialog provider. Update requests call Restart, which starts an external process,
 * waits briefly if dialogs are open, disconnects and invokes the shutdown callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Common;
using Configuration;
using Contracts;
using Localization;
using RemoteProxies;
using DesktopInterface.Providers;

namespace DesktopInterface
{
    /// <summary>
    /// Service handling desktop interface requests such as authentication, offline printer and billing code
    /// selection, notifications and updates.
    /// </summary>
    class UiService
    {
        private readonly Action shutdown;
        private readonly IDialogProvider dialogProvider;
        private readonly IHttpAuthenticationFactory httpAuthenticationFactory;
        /// <summary>
        /// Serializes only authentication token requests. It is separate from
        /// exclusiveHandlerExecution, so a token request can run while a dialog request is pending.
        /// </summary>
        private readonly SemaphoreSlim authenticationSemaphore = new SemaphoreSlim(1);
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        private IUserServer userServer;
        private ITrayApp trayApp;
        private readonly Ymq.IServices services;
        /// <summary>
        /// Capacity 1, shared by every request routed through HandleExclusively, so a second dialog
        /// request waits until the first one finishes.
        /// </summary>
        private readonly SemaphoreSlim exclusiveHandlerExecution;

        public UiService(IUserServer userServer,
                         IHttpAuthenticationFactory httpAuthenticationFactory,
                         ITrayApp trayApp,
                         Ymq.IServices services,
                         IDialogProvider dialogProvider,
                         Action shutdown)
        {
            this.userServer = userServer;
            this.httpAuthenticationFactory = httpAuthenticationFactory;
            this.trayApp = trayApp;
            this.services = services;
            this.shutdown = shutdown;
            this.dialogProvider = dialogProvider;
            exclusiveHandlerExecution = new SemaphoreSlim(1, 1);

            // All handlers are registered before the user server is started.
            this.RegisterServices();
            this.userServer.Start();
        }

        private void RegisterServices()
        {
            logger.Debug("Registering services.");
            // User name, offline printer, billing code and current user name requests all pass
            // through HandleExclusively and share one queue.
            this.services.RegisterWithRemoteActivityId<AuthenticationType, string>("UiService.GetAuthenticatedUserName",
                                                                                   authenticationType => this.HandleExclusively(authenticationType, this.dialogProvider.GetAuthenticatedUserName));
            this.services.RegisterWithRemoteActivityId<HttpAuthenticationConfiguration, string>("UiService.GetAuthenticationToken", this.GetAuthenticationToken);
            this.services.RegisterWithRemoteActivityId<List<Printer>, Printer>("UiService.GetOfflinePrinter", printers => this.HandleExclusively(printers, this.dialogProvider.GetOfflinePrinter));
            this.services.RegisterWithRemoteActivityId<JobInfo, long?>("UiService.GetBillingCodeId", jobInfo => this.HandleExclusively(jobInfo, this.dialogProvider.GetBillingCodeId));
            this.services.RegisterWithRemoteActivityId<string, string>("UiService.GetCurrentUserName", template => this.HandleExclusively(template, GetUserName));
            this.services.RegisterWithRemoteActivityId<TrayNotification>("UiService.ShowTrayNotification", this.ShowTrayNotification);
            this.services.RegisterWithRemoteActivityId<WindowNotification>("UiService.ShowWindowNotification", this.ShowWindowNotification);
            // Remote updates always take the update path, which may delay shutdown to show a
            // notice.
            this.services.RegisterWithRemoteActivityId<string>("UiService.Update", x => this.Restart(x, true));
            this.services.RegisterWithRemoteActivityId<KeyValuePair<Guid, string>>("UiService.NotifyProcessingStart", this.AddJobNotification);
            this.services.RegisterWithRemoteActivityId<KeyValuePair<Guid, string>>("UiService.NotifyProcessingEnd", this.RemoveJobNotification);
        }

        /// <summary>
        /// Waits for the shared slot, runs the handler and releases the slot in finally, so a
        /// handler that throws does not block later requests.
        /// </summary>
        private async Task<TReply> HandleExclusively<TRequest, TReply>(TRequest request, Func<TRequest, Task<TReply>> handleRequest)
        {
            await this.exclusiveHandlerExecution.WaitAsync().ConfigureAwait(false);
            try
            {
                var result = await handleRequest(request).ConfigureAwait(false);
                return result;
            }
            finally
            {
                this.exclusiveHandlerExecution.Release();
            }
        }

        private async Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration httpAuthenticationConfiguration)
        {
            await this.authenticationSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                logger.Debug($"Getting http authentication token for [{httpAuthenticationConfiguration.Method}].");
                // The factory picks an authenticator from the configured method, and that
                // authenticator receives the full configuration.
                var result = await this.httpAuthenticationFactory.Create(httpAuthenticationConfiguration.Method).GetAuthenticationToken(httpAuthenticationConfiguration).ConfigureAwait(false);
                return result;
            }
            finally
            {
                this.authenticationSemaphore.Release();
            }
        }

        private static Task<string> GetUserName(string template)
        {
            string user = string.Format(template, Environment.UserName, Environment.UserDomainName);
            logger.Debug($"Formatted username: {user}");
            return Task.FromResult(user);
        }

        private void ShowTrayNotification(TrayNotification trayNotification)
        {
            logger.Debug($"Showing tray notification [{trayNotification}].");
            
            // Title and message arrive as resource keys and are localized here;
            // ResourceManager.GetString returns null for an unknown key.
            this.trayApp.ShowNotification(Localization.Properties.Resources.ResourceManager.GetString(trayNotification.TitleKey), Localization.Properties.Resources.ResourceManager.GetString(trayNotification.MessageKey), trayNotification.Type);
        }

        private void ShowWindowNotification(WindowNotification windowNotification)
        {
            logger.Debug($"Showing window notification [{windowNotification}].");
            
            dialogProvider.ShowNotification(windowNotification);
        }
        
        public async void Restart(string path, bool isUpdate)
        {
            logger.Info($"Restarting and running from [{path}].");
            // The process at path is started with no arguments before this instance shuts down.
            ExternalProcess.Run(path, "", null);

            // During an update with dialogs open, the tray notice is shown and the shutdown is
            // held back two seconds so the notice can appear.
            if (isUpdate && this.dialogProvider.ActiveDialogs > 0)
            {
                this.trayApp.ShowNotification(Localization.Properties.Resources.TrayNotification_UpdateInProgress_Title, Localization.Properties.Resources.TrayNotification_UpdateInProgress_Message, NotificationType.Info);

                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }

            // Shutdown runs only after Disconnect has stopped the server and released the tray
            // app.
            Disconnect();
            this.shutdown?.Invoke();
        }

        private void AddJobNotification(KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug("Informing user about job processing start.");
            this.dialogProvider.AddJobToProgressWindow(jobGuidTitlePair);
        }

        private void RemoveJobNotification(KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug("Informing user about job processing end.");
            this.dialogProvider.RemoveJobFromProgressWindow(jobGuidTitlePair);
        }

        public void Disconnect()
        {
            logger.Info("Shutting down Desktop Interface.");
            // Null-conditional calls and the null assignments make a repeated Disconnect a no-op
            // for both fields; the tray app is disposed only when it is a WinFormsTrayApp.
            this.userServer?.Stop();
            this.userServer = null;
            (this.trayApp as WinFormsTrayApp)?.Dispose();
            this.trayApp = null;
            logger.Info("Desktop Interface has shut down.");
        }
    }
}
