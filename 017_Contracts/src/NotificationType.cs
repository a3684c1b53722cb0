/*
 * Notification severity: Info, Warning or Error, numbered from 0.
 */
namespace Contracts
{
    public enum NotificationType
    {
        Info,
        Warning,
        Error,
    }
}
