/*
 * Base for dialog providers that logs each user-facing request and hands it to an abstract Show
 * method that a subclass implements. The constructor applies the configured UI culture once. The
 * billing code lookup checks the per-user cache first and opens a dialog only when the choice is
 * not obvious. Progress-window jobs live in a shared list guarded by a lock, and the rendered text
 * is passed to ShowOrUpdateWindow after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using DesktopInterface.BillingCodes;
using NLog;
using RemoteProxies;

namespace DesktopInterface.Providers
{
    public abstract class BaseDialogProvider : IDialogProvider
    {
        /// <summary>
        /// Maximum items to display in progress window along with ellipsis in the end.
        /// </summary>
        private const int jobDisplayCount = 7;

        protected readonly IUserBillingCodesCache userBillingCodesCache;
        protected readonly IUserServer userServer;
        protected readonly ICommonConfiguration commonConfiguration;
        private readonly List<KeyValuePair<Guid, string>> jobList = new List<KeyValuePair<Guid, string>>();
        protected readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected BaseDialogProvider(IUserBillingCodesCache userBillingCodesCache, IUserServer userServer, ICommonConfiguration commonConfiguration)
        {
            this.userBillingCodesCache = userBillingCodesCache;
            this.userServer = userServer;
            this.commonConfiguration = commonConfiguration;
            // Runs during construction, so dialogs created afterwards pick up the culture;
            // DefaultThreadCurrentUICulture affects threads that have not set their own UI
            // culture.
            SetCurrentUiCulture();
        }

        private void SetCurrentUiCulture()
        {
            // With no configured culture, the process default stays in place.
            if (commonConfiguration.Culture == null)
            {
                return;
            }

            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(commonConfiguration.Culture);
            logger.Debug($"Setting current UI culture to {commonConfiguration.Culture}");
        }

        public abstract int ActiveDialogs { get; }

        public async Task<string> GetAuthenticatedUserName(AuthenticationType authenticationType)
        {
            logger.Info($"Getting authenticated username by [{authenticationType}].");
            return await ShowAuthenticationDialog(authenticationType).ConfigureAwait(false);
        }

        public async Task<Printer> GetOfflinePrinter(List<Printer> printers)
        {
            logger.Info("Waiting for user to select offline printer.");
            return await ShowOfflinePrinterSelectionDialog(printers).ConfigureAwait(false);
        }

        public async Task<long?> GetBillingCodeId(JobInfo jobInfo)
        {
            // Roots come from the cache entry keyed by the job's user name.
            var rootBillingCodes = await userBillingCodesCache[jobInfo.SafeQUserName].GetRoots().ConfigureAwait(false);

            // With no roots, 0 is returned as the default code and no dialog is shown.
            if (!rootBillingCodes.Any())
            {
                logger.Info($"No root billing codes found, immediately retrieving default value [{0L}].");
                // Set to default code
                return 0L;
            }

            // A single childless root is the only possible choice. A single root that has children
            // still goes to the dialog so a child can be picked.
            if (rootBillingCodes.Length == 1 && !rootBillingCodes.First().HasChildren)
            {
                logger.Info($"Automatically selecting the only available billing code [{rootBillingCodes[0].Id}].");
                return rootBillingCodes[0].Id;
            }

            logger.Info($"Getting billing code for user [{jobInfo.SafeQUserName}] and job [{jobInfo.Title}].");
            return await ShowBillingCodeDialog(jobInfo).ConfigureAwait(false);
        }

        public void AddJobToProgressWindow(KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            var progressWindowMessage = string.Empty;
            // Locking on the instance keeps concurrent add and remove calls consistent; the window
            // update runs outside the lock.
            lock (this)
            {
                // KeyValuePair equality compares both the Guid and the title. For a duplicate, the
                // message stays empty and ShowOrUpdateWindow receives an empty string.
                if (!jobList.Contains(jobGuidTitlePair))
                {
                    jobList.Add(jobGuidTitlePair);
                    progressWindowMessage = TransformToString(jobList);
                }
            }

            ShowOrUpdateWindow(progressWindowMessage);
        }

        public void RemoveJobFromProgressWindow(KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            var progressWindowMessage = string.Empty;
            lock (this)
            {
                // When the pair is absent, or the list becomes empty after removal, the window is
                // passed an empty string.
                if (jobList.Contains(jobGuidTitlePair))
                {
                    jobList.Remove(jobGuidTitlePair);
                    progressWindowMessage = TransformToString(jobList);
                }
            }

            ShowOrUpdateWindow(progressWindowMessage);
        }

        private string TransformToString(List<KeyValuePair<Guid, string>> jobList)
        {
            var jobDisplayList = jobList.Select(x => x.Value).ToList();
            var message = string.Empty;
            if (jobDisplayList.Any())
            {
                // Don't append ellipsis if last one is also to be displayed.
                message = string.Join(Environment.NewLine, jobDisplayList.Take(jobDisplayCount));
                // With 9 jobs, the first 7 titles are joined by newlines and "\n..." is appended.
                // With exactly 7 jobs, no ellipsis is added.
                if (jobDisplayList.Count > jobDisplayCount)
                {
                    message += "\n...";
                }
            }

            return message;
        }

        protected abstract void ShowOrUpdateWindow(string jobs);

        public void ShowNotification(WindowNotification windowNotification)
        {
            logger.Info($"Showing notification dialog with message [{windowNotification.Message}].");
            // The timeout comes from configuration, so subclasses do not read it themselves.
            ShowNotificationDialog(windowNotification, commonConfiguration.NotificationWindowTimeout);
        }

        public abstract void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan notificationWindowTimeout);
        public abstract Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType);
        public abstract Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers);
        public abstract Task<long?> ShowBillingCodeDialog(JobInfo jobInfo);
    }
}
