/*
 * Runs the Windows Forms tray icon and its context menu. The menu has a disabled title, a service
 * status line, a restart item and a Locations submenu. Each popup rewrites the status line and
 * rebuilds the Locations submenu from a freshly loaded location configuration. Picking a location
 * sends its key to the spooler service through the communication client. Restart asks for
 * confirmation first; if the service is running it also writes a restart trigger file, and then it
 * calls the restart callback. Notifications are shown as balloon tips.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Common;
using Configuration;
using Contracts;
using Localization;
using DesktopInterface.Properties;
using RemoteProxies;

namespace DesktopInterface
{
    public class WinFormsTrayApp : ITrayApp, IDisposable
    {
        private readonly ILocationConfiguration locationConfiguration;
        private readonly ICommunicationClient client;
        private readonly FlexiSpoolerServiceMonitor serviceMonitor;
        private readonly Action restart;
        /// <summary>
        /// Owns the NotifyIcon, which is created with this container.
        /// </summary>
        private readonly IContainer container = new System.ComponentModel.Container();
        private NotifyIcon trayIcon;
        /// <summary>
        /// Name given to the Locations menu item, used to find it again when the menu pops up.
        /// </summary>
        private const string locationsMenuItem = "Locations";
        /// <summary>
        /// This value is passed as the MessageBoxOptions argument of both restart confirmations.
        /// </summary>
        private const MessageBoxOptions topMostMessageBoxOption = (MessageBoxOptions)0x40000;

        public WinFormsTrayApp(string title,
                               ILocationConfiguration locationConfiguration,
                               ICommunicationClient client,
                               FlexiSpoolerServiceMonitor serviceMonitor,
                               Action restart)
        {
            this.locationConfiguration = locationConfiguration;
            this.client = client;
            this.serviceMonitor = serviceMonitor;
            this.restart = restart;
            this.trayIcon = new NotifyIcon(this.container) { Icon = Resources.TorleTec, Text = title, Visible = true };
            this.trayIcon.Visible = true;
            this.trayIcon.ContextMenu = this.BuildUpContextMenu();

            // This handler is added after BuildUpContextMenu has added its own Popup handler, so
            // both run on each popup: one updates the status text, the other rebuilds locations.
            this.trayIcon.ContextMenu.Popup += this.ContextMenuOnPopUp;
        }

        private void ContextMenuOnPopUp(object sender, EventArgs eventArgs)
        {
            // Searches only top-level items (searchAllChildren is false) and takes the first
            // match; Find returns an empty array if the item is missing, and indexing it then
            // throws.
            MenuItem locations = (sender as ContextMenu).MenuItems.Find(locationsMenuItem, false)[0];
            
            locations.MenuItems.Clear();

            // The configuration is reloaded on every popup, so locations changed elsewhere show up
            // without a restart.
            this.locationConfiguration.Load();

            foreach (var location in this.locationConfiguration.Locations.OrderBy(l => l.Key))
            {
                bool isCurrent = this.locationConfiguration.CurrentLocationId == location.Key;

                // The item's Name holds the location key for LocationSelected. The current
                // location is checked and disabled so it cannot be chosen again.
                var subLocation = new MenuItem(location.Value.Name) { Name = location.Key, Checked = isCurrent, Enabled = !isCurrent };
                subLocation.Click += LocationSelected;
                locations.MenuItems.Add(subLocation);
            }
        }

        private void LocationSelected(object sender, EventArgs eventArgs)
        {
            MenuItem menuItem = sender as MenuItem;
            // The clicked item's Name is the location key set in ContextMenuOnPopUp.
            this.client.TrySend("SpoolerService.ChangeLocation", menuItem.Name);
        }
        
        private ContextMenu BuildUpContextMenu()
        {
            ContextMenu contextMenu = new ContextMenu();

            var hostLabel = new MenuItem("TorleTec SafeQ") { Enabled = false };
            contextMenu.MenuItems.Add(hostLabel);

            // The status text set here is overwritten on each popup by the handler below.
            var fspStatus = new MenuItem(GetServiceStatus()) { Enabled = false };
            contextMenu.Popup += (s, e) =>
                                 {
                                     fspStatus.Text = GetServiceStatus();
                                 };
            contextMenu.MenuItems.Add(fspStatus);
            
            // A MenuItem with text "-" appears as a separator line in a WinForms ContextMenu.
            contextMenu.MenuItems.Add(new MenuItem("-"));
            
            var restartAll = new MenuItem(Localization.Properties.Resources.TrayContextMenu_RestartClientComponents, this.RestartAllClicked);
            contextMenu.MenuItems.Add(restartAll);
            
            contextMenu.MenuItems.Add(new MenuItem("-"));
                       
            // Starts empty; ContextMenuOnPopUp fills it on each popup.
            var locations = new MenuItem(Localization.Properties.Resources.ContextMenu_Locations) { Name = locationsMenuItem };            
            contextMenu.MenuItems.Add(locations);

            return contextMenu;
        }

        private string GetServiceStatus()
        {
            return $"{Localization.Properties.Resources.TrayContextMenu_ServiceStatusLabel}: {this.serviceMonitor.LocalizedStatus}";
        }

        private void RestartAllClicked(object sender, EventArgs eventArgs)
        {
            // With the service running, confirming writes a RestartService trigger file two
            // directory levels above the working directory. Otherwise only this desktop interface
            // is restarted. Both confirmations default to Cancel (Button2), and choosing Cancel
            // returns before the restart callback runs.
            if (this.serviceMonitor.Status == ServiceStatus.Running)
            {
                if (MessageBox.Show(Localization.Properties.Resources.ConfirmationDialog_WindowsServiceRestart_RestartingAll, Localization.Properties.Resources.ConfirmationDialog_WindowsServiceRestart_Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, topMostMessageBoxOption)
                    == DialogResult.Cancel)
                {
                    return;
                }
                FileTrigger.CreateTriggerFile("../..", FileTriggerId.RestartService);
            }
            else
            {
                if (MessageBox.Show(Localization.Properties.Resources.ConfirmationDialog_WindowsServiceRestart_RestartingOnlyDesktopInterface, Localization.Properties.Resources.ConfirmationDialog_WindowsServiceRestart_Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, topMostMessageBoxOption)
                    == DialogResult.Cancel)
                {
                    return;
                }
            }
            this.restart();
        }

        public void ShowNotification(string title, string message, NotificationType notificationType = NotificationType.Info)
        {
            // The balloon timeout is passed as 2000 milliseconds.
            this.trayIcon.ShowBalloonTip(2000, title, message, GetNotificationType(notificationType));
        }

        private static ToolTipIcon GetNotificationType(NotificationType notificationType)
        {
            switch (notificationType)
            {
                case NotificationType.Info:
                    return ToolTipIcon.Info;
                case NotificationType.Warning:
                    return ToolTipIcon.Warning;
                case NotificationType.Error:
                    return ToolTipIcon.Error;
                default:
                    // Any NotificationType other than Info, Warning or Error is rejected here
                    // instead of showing an icon.
                    throw new ArgumentOutOfRangeException(nameof(notificationType));
            }
        }

        public void Dispose()
        {
            // Because trayIcon is set to null after disposal, a second Dispose call returns here.
            if (this.trayIcon == null)
            {
                return;
            }
            this.trayIcon.Dispose();
            this.trayIcon = null;
        }
    }
}
