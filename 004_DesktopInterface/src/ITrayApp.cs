using Contracts;

namespace DesktopInterface
{
    /// <summary>
    /// The tray icon of the platform (Windows notification area or the macOS status bar).
    /// </summary>
    public interface ITrayApp
    {
        void ShowNotification(string title, string message, NotificationType notificationType);
    }
}
