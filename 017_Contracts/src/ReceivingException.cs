/*
 * Exception for a failed job receipt. Besides the main message, it carries a separate log message
 * and an optional notification title.
 */
using System;

namespace Contracts
{
    [Serializable]
    public class ReceivingException : Exception
    {
        public readonly string LogMessage;
        public readonly string NotificationTitle;

        public ReceivingException(string message, string logMessage, string notificationTitle = null)
            : base(message)
        {
            LogMessage = logMessage;
            NotificationTitle = notificationTitle;
        }
    }
}
