/*
 * Contract for a service started asynchronously and stopped synchronously; Start reports success.
 */
using System.Threading.Tasks;

namespace RemoteProxies
{
  public interface IServerLocator
  {
    Task<bool> Start();
    void Stop();
  }
}
