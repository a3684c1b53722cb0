/*
 * Shows the client's dialogs and windows with WPF on the application's dispatcher. ShowDialog
 * builds a control there, hosts it in a modal MainWindow, and reads the result from the control
 * only when the window returns true. Otherwise it gives default, which is null for the string,
 * Printer and long? results used here. activeDialogs counts dialogs from the request until they
 * close. A non-empty job text creates or updates one kept progress window, and an empty text
 * closes it. Each notification gets its own window, closed by a timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Configuration;
using Contracts;
using DesktopInterface.BillingCodes;
using DesktopInterface.Windows;
using DesktopInterface.Windows.Views;
using Localization.Properties;
using RemoteProxies;

namespace DesktopInterface.Providers
{
    /// <summary>
    /// The WPF dialogs, each hosted in a MainWindow. Calls come in on Ymq threads, so every window
    /// is built and shown on the WPF dispatcher.
    /// </summary>
    public class WindowsDialogProvider : BaseDialogProvider
    {
        /// <summary>
        /// Changed only through Interlocked, because callers run on several threads.
        /// </summary>
        private int activeDialogs;

        // A MainWindow and its TextBlock, held as object: UiInstaller names this type on every
        // platform, and Mono loads the types of a class's fields with the class.
        private object progressWindow;
        /// <summary>
        /// Replaced whenever a new progress window is made, so the cast always hits the current
        /// window's TextBlock.
        /// </summary>
        private object progressText;

        public WindowsDialogProvider(IUserBillingCodesCache userBillingCodesCache, IUserServer userServer, ICommonConfiguration commonConfiguration)
            : base(userBillingCodesCache, userServer, commonConfiguration)
        {
        }

        public override int ActiveDialogs => activeDialogs;

        /// <summary>
        /// This is the dispatcher of the thread running the WPF application; all window work below
        /// goes through it.
        /// </summary>
        private static Dispatcher Dispatcher => Application.Current.Dispatcher;

        private async Task<TResult> ShowDialog<TControl, TResult>(Func<TControl> createControl, Func<TControl, TResult> getResult, string title) where TControl : UserControl
        {
            // The count is raised before dispatching, so it includes a dialog still queued. The
            // finally lowers it even when the control throws.
            Interlocked.Increment(ref activeDialogs);
            try
            {
                return await Dispatcher.InvokeAsync(() =>
                {
                    var control = createControl();
                    // ShowDialog returns bool?, so both false and null count as cancelled.
                    return new MainWindow(control, title).ShowDialog() == true ? getResult(control) : default(TResult);
                });
            }
            finally
            {
                Interlocked.Decrement(ref activeDialogs);
            }
        }

        public override Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType)
        {
            return ShowDialog(() => new AuthenticationControl(userServer, authenticationType), control => control.UserName, Resources.AuthenticationDialog_Title);
        }

        public override Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers)
        {
            // The whole list goes to the control, and the user picks the printer there.
            return ShowDialog(() => new OfflinePrinterSelectionControl(printers), control => control.SelectedPrinter, Resources.OfflinePrinterSelectionDialog_DialogTitle);
        }

        public override Task<long?> ShowBillingCodeDialog(JobInfo jobInfo)
        {
            // The job title goes to the control along with that user's cache.
            return ShowDialog(() => new BillingCodesControl(userBillingCodesCache[jobInfo.SafeQUserName], jobInfo.Title), control => control.SelectedBillingCode, Resources.BillingCodeDialog_Title);
        }

        protected override void ShowOrUpdateWindow(string jobs)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // No job left to show closes the window.
                if (string.IsNullOrEmpty(jobs))
                {
                    (progressWindow as Window)?.Close();
                    // Clearing the field makes the next non-empty text create a fresh window and
                    // TextBlock.
                    progressWindow = null;
                    return;
                }

                if (progressWindow == null)
                {
                    var text = new TextBlock { Margin = new Thickness(10) };
                    var window = new MainWindow(new UserControl { Content = text }, Resources.ApplicationTitle) { Topmost = true };
                    window.Show();
                    progressWindow = window;
                    progressText = text;
                }

                ((TextBlock)progressText).Text = jobs;
            });
        }

        public override void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan notificationWindowTimeout)
        {
            Dispatcher.InvokeAsync(() =>
            {
                var text = new TextBlock { Text = windowNotification.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
                var window = new MainWindow(new UserControl { Content = text }, Resources.ApplicationTitle) { Topmost = true };
                // The DispatcherTimer ticks on the dispatcher thread, so Close runs where the
                // window was made.
                var timer = new DispatcherTimer { Interval = notificationWindowTimeout };
                timer.Tick += (sender, args) =>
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
