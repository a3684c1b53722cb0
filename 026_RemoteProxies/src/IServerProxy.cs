/*
 * Extends IRemoteProxy with job ticket acceptance, device loading, an authorization call, and an
 * offline-mode flag with a change callback.
 */
using Contracts;
using SpoolerInterface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteProxies
{
  public interface IServerProxy : IRemoteProxy
  {
    Task<JobTicketStatus> AcceptJob<T>(T jobTicket);
    bool OfflineMode { get; }
    System.Action OfflineModeChanged { get; set; }
    Task<List<Device>> LoadDevices();
    Task<bool> AuthorizeInIms();
  }
}
