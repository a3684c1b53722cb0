/*
 * Contract for a client with an Id and an Address, a ConnectionLost callback, connect/disconnect,
 * status-only sends and typed requests with optional parameters and retry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteProxies
{
  public interface ICommunicationClient
  {
    Uri Address { get; }
    string Id { get; }
    Action<Task<bool>> ConnectionLost { get; set; }
    Task<bool> Connect();
    void Disconnect();
    Task<Response> TrySend<TMessage>(string service, TMessage data);
    Task<Response<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, Dictionary<string, string> parameters = null, bool shouldRetry = false);
  }
}
