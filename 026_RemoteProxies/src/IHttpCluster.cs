/*
 * Contract for sending to a server chosen from a list of addresses. Connecting exposes the pending
 * connect result. AddressChanged is a callback that receives a Uri.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteProxies
{
  public interface IHttpCluster
  {
    Uri Address { get; }
    Task<bool> Connecting { get; }
    Action<Uri> AddressChanged { get; set; }

    Task<bool> Connect(string[] addresses);

    void UpdateAddresses(string[] addresses);

    Task<Response> TrySend<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers = null);

    Task<Response<TReply>> SendRequest<TRequest, TReply>(string service, TRequest requestData, Dictionary<string, string> headers = null);

    void Disconnect();
  }
}
