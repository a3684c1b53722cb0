/*
 * Shows the client's dialogs and windows with Eto. Modal dialogs go through ShowDialog, which runs
 * them on the UI thread and counts them in activeDialogs until they return. The progress and
 * notification windows are posted to the UI thread without waiting. The progress window and its
 * label persist between calls, so later job texts update the same window until an empty text
 * closes it. Each modal method yields null unless the dialog ends with Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using DesktopInterface.BillingCodes;
using Eto.Forms;
using Localization.Properties;
using RemoteProxies;

namespace DesktopInterface.Providers
{
    /// <summary>
    /// The Eto dialogs, used on every platform but Windows Forms. Calls come in on Ymq threads, so
    /// every window is built and shown on the Eto UI thread.
    /// </summary>
    public class MacDialogProvider : BaseDialogProvider
    {
        /// <summary>
        /// Changed only through Interlocked, because callers run on several threads.
        /// </summary>
        private int activeDialogs;
        private Form progressWindow;
        private Label progressText;

        public MacDialogProvider(IUserBillingCodesCache userBillingCodesCache, IUserServer userServer, ICommonConfiguration commonConfiguration)
            : base(userBillingCodesCache, userServer, commonConfiguration)
        {
        }

        public override int ActiveDialogs => activeDialogs;

        private async Task<T> ShowDialog<T>(Func<T> show)
        {
            // The count is raised before the invoke, so it includes a dialog still waiting for the
            // UI thread. The finally lowers it even when show throws.
            Interlocked.Increment(ref activeDialogs);
            try
            {
                // The result continues on a pool thread, not the UI thread.
                return await Application.Instance.InvokeAsync(show).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref activeDialogs);
            }
        }

        public override Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType)
        {
            return ShowDialog(() =>
            {
                using (var dialog = new AuthenticationDialog(userServer))
                {
                    return dialog.ShowModal() == DialogResult.Ok ? dialog.UserName : null;
                }
            });
        }

        public override Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers)
        {
            // Available printers come first, in the order they were last used; the last of them is
            // the one last used.
            var lastUsedPrinter = printers.LastOrDefault(p => p.IsAvailable);
            // With no available printer the method returns null at once, showing nothing and
            // leaving activeDialogs unchanged.
            if (lastUsedPrinter == null)
            {
                return Task.FromResult<Printer>(null);
            }

            return ShowDialog(() =>
            {
                using (var dialog = new OfflinePrintConfirmationDialog(lastUsedPrinter))
                {
                    return dialog.ShowModal() == DialogResult.Ok ? lastUsedPrinter : null;
                }
            });
        }

        public override Task<long?> ShowBillingCodeDialog(JobInfo jobInfo)
        {
            return ShowDialog(() =>
            {
                using (var dialog = new BillingCodeDialog(userBillingCodesCache[jobInfo.SafeQUserName]))
                {
                    // The cast gives both branches the type long?.
                    return dialog.ShowModal() == DialogResult.Ok ? dialog.SelectedBillingCodeId : (long?)null;
                }
            });
        }

        protected override void ShowOrUpdateWindow(string jobs)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                // No job left to show closes the window.
                if (string.IsNullOrEmpty(jobs))
                {
                    // progressWindow and progressText are only read and written inside these
                    // UI-thread callbacks.
                    progressWindow?.Close();
                    progressWindow = null;
                    return;
                }

                // Only the first non-empty text creates the window; later texts just relabel it.
                if (progressWindow == null)
                {
                    progressText = new Label();
                    progressWindow = new Form { Title = Resources.ApplicationTitle, Content = progressText, Padding = 10, Topmost = true };
                    progressWindow.Show();
                }

                progressText.Text = jobs;
            });
        }

        public override void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan notificationWindowTimeout)
        {
            Application.Instance.AsyncInvoke(() =>
            {
                var window = new Form { Title = Resources.ApplicationTitle, Content = new Label { Text = windowNotification.Message }, Padding = 10, Topmost = true };
                // UITimer takes seconds, e.g. a 2.5 second timeout gives an Interval of 2.5.
                var timer = new UITimer { Interval = notificationWindowTimeout.TotalSeconds };
                timer.Elapsed += (sender, args) =>
                {
                    // Stopping first makes the timer fire once.
                    timer.Stop();
                    window.Close();
                };
                window.Show();
                timer.Start();
            });
        }
    }
}
