/*
 * Gives the application its macOS tray presence. The constructor places a 20-point-wide status bar
 * item whose 16x16 icon is read from the app bundle's resources, then switches the app to
 * accessory activation. ShowNotification posts a user notification whose title carries a prefix
 * that depends on its type. Notifications are forced to appear even while the application is
 * active.
 */
using System;
using Contracts;
using MonoMac.AppKit;
using Eto.Forms;
using MonoMac.Foundation;

namespace DesktopInterface
{
    public class MacTrayApp : ITrayApp
    {
        private readonly NSStatusItem statusItem;

        public MacTrayApp(string title)
        {
            statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(20);

            statusItem.Title = title;
            statusItem.Image = NSImage.FromStream(System.IO.File.OpenRead(System.IO.Path.Combine(NSBundle.MainBundle.ResourcePath, "Icon.icns")));
            statusItem.Image.Size = new System.Drawing.SizeF(16, 16);
            statusItem.HighlightMode = true;

            // Accessory policy keeps the app out of the Dock and the app switcher, leaving only
            // the status item visible.
            NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
        }

        public void ShowNotification(string title, string message, NotificationType notificationType)
        {
            var notification = new NSUserNotification
            {
                Title = GetNotificationPrefix(notificationType) + title,
                InformativeText = message,
                DeliveryDate = (NSDate)DateTime.Now,
                SoundName = NSUserNotification.NSUserNotificationDefaultSoundName
            };

            var notificationCenter = NSUserNotificationCenter.DefaultUserNotificationCenter;
            // Returning true makes the notification center present the notification even when the
            // app is frontmost, where it would otherwise be suppressed.
            notificationCenter.ShouldPresentNotification = (center, _) => true;

            notificationCenter.ScheduleNotification(notification);
        }

        private static string GetNotificationPrefix(NotificationType notificationType)
        {
            switch (notificationType)
            {
                case NotificationType.Info:
                    return "";                
                case NotificationType.Warning:
                    return "Warning: "; 
                case NotificationType.Error:
                    return "Error: ";
                default:
                    // Any NotificationType other than Info, Warning and Error throws instead of
                    // posting a notification.
                    throw new ArgumentOutOfRangeException("trayAppNotificationType");
            }
        }
    }
}
