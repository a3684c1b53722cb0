/*
 * Declares how components report a message with a severity level.
 */
namespace Spooler
{
    public interface IEventReporter
    {
        void ReportEvent(Contracts.ManagementServer.LogLevel logLevel, string message);
    }
}
