/*
 * Contract for RestSharp-based calls: a typed request with method, optional body and headers, and
 * a download of a file to a local path.
 */
using RestSharp;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteProxies
{
  public interface IRestCluster
  {
    Task<HttpResponse<TReply>> Request<TRequest, TReply>(string resource, Method method, TRequest data = default(TRequest), Dictionary<string, string> headers = null) where TRequest : class;
    void DownloadFile(string resource, string path, Dictionary<string, string> headers = null);
  }
}
