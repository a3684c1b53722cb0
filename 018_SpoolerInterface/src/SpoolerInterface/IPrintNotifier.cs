/*
 * A remote proxy that also sends a notification of any type and returns an awaitable boolean.
 */
using System.Threading.Tasks;

namespace SpoolerInterface;

public interface IPrintNotifier : IRemoteProxy
{
    Task<bool> Send<T>(T printNotification);
}
