/*
 * A proxy contract that starts asynchronously with a boolean result and stops synchronously.
 */
using System.Threading.Tasks;

namespace SpoolerInterface;

public interface IRemoteProxy
{
    Task<bool> Start();
    void Stop();
}
