/*
 * Sends REST requests over HTTPS to the updater port on the current location's hosts, and fails
 * over to the other hosts when a request fails at transport level. One RestSharp client is created
 * lazily for the first address and replaced whenever failover tries another host, so later calls
 * keep using the last host tried. Request serializes the body as JSON, sends it through
 * ExecuteRequest and turns a 2xx reply into TReply. DownloadFile streams a GET reply straight to a
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Configuration;
using NLog;
using RestSharp;
using RestSharp.Serializers;
using Newtonsoft.Json;

namespace RemoteProxies
{
    public class RestCluster : IRestCluster
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IUpdaterConfiguration updaterConfiguration;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly IHttpConfiguration httpConfiguration;
        private readonly JsonSerializer serializer;
        /// <summary>
        /// Created on first use and reassigned by ExecuteRequest during failover.
        /// </summary>
        private IRestClient client;

        public RestCluster(IUpdaterConfiguration updaterConfiguration, ILocationConfiguration locationConfiguration,
                           IHttpConfiguration httpConfiguration)
        {
            this.updaterConfiguration = updaterConfiguration;
            this.locationConfiguration = locationConfiguration;
            this.httpConfiguration = httpConfiguration;
            serializer = new JsonSerializer();
        }

        public async Task<HttpResponse<TReply>> Request<TRequest, TReply>(string resource, Method method,
                                                                           TRequest data = null, Dictionary<string, string> headers = null)
            where TRequest : class
        {
            // Bound lazily to the first configured address; Addresses.First throws if the list is
            // empty.
            if (client == null)
                client = CreateRestClient(locationConfiguration.Current.Addresses.First());
            var request = new RestRequest(resource, method) { JsonSerializer = serializer };
            if (headers != null)
                foreach (var header in headers)
                    request.AddHeader(header.Key, header.Value);
            if (data != null)
                request.AddJsonBody(data);
            var response = await ExecuteRequest(request).ConfigureAwait(false);
            var data2 = default(TReply);
            // Only 2xx bodies are parsed; any other status returns default(TReply) with the status
            // code, so a 404 gives a null reply for a reference type.
            if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300)
                data2 = typeof(TReply) == typeof(string)
                             ? (TReply)(object)response.Content
                             : JsonConvert.DeserializeObject<TReply>(response.Content);
            return new HttpResponse<TReply>(response.StatusCode, data2);
        }

        private IRestClient CreateRestClient(string address)
        {
            if (httpConfiguration.IgnoreCertificateChainError)
            {
                // The callback is set on ServicePointManager, so it applies to the whole process
                // and stays in place after this client. It accepts certificates with no errors or
                // with only chain errors, and rejects name mismatches or missing certificates.
                ServicePointManager.ServerCertificateValidationCallback =
                    delegate(object sender,
                             X509Certificate certificate,
                             X509Chain chain,
                             SslPolicyErrors errors)
                    {
                        return errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
                    };
            }
            // The trailing slash on the base URL lets relative resource paths append beneath it.
            var url = $"https://{address}:{updaterConfiguration.Port}";
            return new RestClient($"{url}/") { Timeout = (int)httpConfiguration.Timeout.TotalMilliseconds };
        }

        private async Task<IRestResponse> ExecuteRequest(IRestRequest request)
        {
            var response = await SendRequest(request).ConfigureAwait(false);
            // Returns on 200 or on any response that got past the transport, so a 500 from the
            // server comes back without failover; only RestSharp's Error status leads to a retry.
            if (response.StatusCode == HttpStatusCode.OK || response.ResponseStatus != RestSharp.ResponseStatus.Error)
            {
                return response;
            }
            // With a single address there is no other host to fail over to.
            if (locationConfiguration.Current.Addresses.Length > 1)
            {
                logger.Debug($"Request failed. Trying other connections.");
                // Every address is tried in list order, including the one that just failed, and
                // each attempt replaces the shared client, so the last host tried serves later
                // requests.
                foreach (var addresses in locationConfiguration.Current.Addresses)
                {
                    client = CreateRestClient(addresses);
                    response = await SendRequest(request).ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.OK || response.ResponseStatus != RestSharp.ResponseStatus.Error)
                    {
                        return response;
                    }
                }
            }
            // Logs the last attempt's base URL and status once every address has failed.
            logger.Warn($"Unable to send request to [{client.BaseUrl}{request.Resource}] - [{response.StatusCode} : {response.StatusDescription}].");
            return response;
        }

        private async Task<IRestResponse> SendRequest(IRestRequest request)
        {
            // Trace output includes the body parameter, if there is one.
            logger.Trace($"Requesting {request.Resource} with body {request.Parameters.FirstOrDefault(p => p.Type == ParameterType.RequestBody)}");
            var response = await client.ExecuteTaskAsync<IRestResponse>(request).ConfigureAwait(false);
            logger.Trace($"Response for request {request.Resource} was [{response.StatusCode}:{response.Content}]");
            return response;
        }

        public void DownloadFile(string resource, string path, Dictionary<string, string> headers = null)
        {
            var request = new RestRequest(resource, Method.GET);
            if (headers != null)
                foreach (var header in headers)
                    request.AddHeader(header.Key, header.Value);
            if (client == null)
                client = CreateRestClient(locationConfiguration.Current.Addresses.First());
            // FileMode.Create truncates an existing file; the writer copies the response stream
            // into it while DownloadData runs, and the using block closes it afterwards.
            using (var fileStream = new System.IO.FileStream(path, System.IO.FileMode.Create))
            {
                request.ResponseWriter = responseStream => responseStream.CopyTo(fileStream);
                client.DownloadData(request);
            }
        }
    }
}
