/*
 * Builds a log event stamped with the local time of creation and a fixed code; LogLevel supplies
 * the severity along with uppercase wire names.
 */
using System;

namespace Contracts.ManagementServer
{
    public class Event
    {
        public readonly string code = "FSP";
        public readonly LogLevel level;
        public readonly string message;
        public readonly string ticketId;
        public readonly DateTime timestamp;

        public Event(LogLevel level, string message)
        {
            var now = DateTime.Now;

            // The ticket id is the tick count of that same instant, so two events that get the
            // same DateTime.Now value share an id.
            ticketId = now.Ticks.ToString();
            timestamp = now;
            this.level = level;
            this.message = message;
        }

        public override string ToString() => $"{message} on {level} level.";
    }

    public enum LogLevel
    {
        [System.Runtime.Serialization.EnumMember(Value = "DEBUG")]
        Debug,
        [System.Runtime.Serialization.EnumMember(Value = "INFO")]
        Info,
        [System.Runtime.Serialization.EnumMember(Value = "WARN")]
        Warn,
        [System.Runtime.Serialization.EnumMember(Value = "ERROR")]
        Error
    }
}
