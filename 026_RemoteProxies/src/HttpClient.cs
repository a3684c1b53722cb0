/*
 * Sends POST requests to one spooler endpoint built from configuration and a host address. It
 * sends objects serialized to bytes, or streams that may be gzip-compressed, and maps HTTP status
 * codes onto ResponseStatus. Every call goes through GetResponse, which builds a request with
 * CreateRequest and sends it. On a 401 reply it reads an authentication configuration from a
 * response header, stores it in a field and retries once. Once that field is set, AuthorizeRequest
 * starts the UI proxy the first time it runs, waits for the UI to connect and adds a token from it
 * as the Authorization header of every later request.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Newtonsoft.Json;
using Configuration;
using Contracts;
using Common;
using Common.Extensions;
using DocumentStore;

namespace RemoteProxies
{
  public class HttpClient
  {
    public Uri Address { get; }

    protected readonly IHttpConfiguration httpConfiguration;
    private readonly IDataSerializer dataSerializer;
    private readonly IUiProxy uiProxy;
    /// <summary>
    /// Null until the first 401 reply is handled; from then on AuthorizeRequest adds an
    /// Authorization header to each request.
    /// </summary>
    private HttpAuthenticationConfiguration httpAuthenticationConfiguration;
    /// <summary>
    /// 0 until the UI proxy has been started, then 1; Interlocked.Exchange flips it atomically so
    /// Start runs once even if requests run concurrently.
    /// </summary>
    private int clientProxyStarted;

    public HttpClient(IHttpConfiguration httpConfiguration, IDataSerializer dataSerializer, IUiProxy uiProxy, string address)
    {
      // ServicePointManager settings are static, so each new instance overwrites them for the
      // whole process.
      ServicePointManager.SecurityProtocol = httpConfiguration.HttpSecurityProtocols;
      if (httpConfiguration.IgnoreCertificateChainError)
      {
        ServicePointManager.ServerCertificateValidationCallback =
               new RemoteCertificateValidationCallback((sender, certificate, chain, errors) =>
               {
                 return errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
               });
      }
      ServicePointManager.DefaultConnectionLimit = httpConfiguration.MaxConnections;

      this.httpConfiguration = httpConfiguration;
      this.dataSerializer = dataSerializer;
      this.uiProxy = uiProxy;
      var protocol = httpConfiguration.Secure ? "https" : "http";
      Address = new Uri($"{protocol}://{address}:{httpConfiguration.SpoolerPort}/");
    }

    /// <summary>
    /// Sends "ping" expecting true back. It returns true only if the reply came within the timeout,
    /// succeeded and carried true. Result is read only after Before reports completion, because
    /// &amp;&amp; short-circuits. Any exception gives false.
    /// </summary>
    public async Task<bool> CheckAvailability(TimeSpan timeout)
    {
      try
      {
        var ping = SendRequest<bool, bool>("ping", true);
        var completed = await ping.Before(timeout).ConfigureAwait(false);
        return completed && ping.Result.IsSuccess && ping.Result.Data;
      }
      catch (Exception)
      {
        logger.Trace($"[{Address}] is not reachable.");
        return false;
      }
    }

    /// <summary>
    /// Returns only a status and ignores the reply body. The HTTP code is cast straight to
    /// ResponseStatus, so codes outside the enum, such as 404, pass through as raw values.
    /// Exceptions during sending become CouldNotSend (503).
    /// </summary>
    public async Task<Response> TrySend<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers = null)
    {
      HttpResponseMessage response;
      try
      {
        response = await GetResponse(service, requestData, headers).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        logger.Warn($"Unable to send message to [{Address}/{service}], error message:[{e.Message}].");
        return new Response(ResponseStatus.CouldNotSend);
      }

      return new Response((ResponseStatus)response.StatusCode);
    }

    private async Task<HttpResponseMessage> GetResponse<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers, bool handleUnauthorized = true)
    {
      // A new System.Net.Http.HttpClient is made per call with the configured timeout and disposed
      // when the response is returned.
      using (var httpClient = new System.Net.Http.HttpClient { Timeout = httpConfiguration.Timeout })
      {
        var stream = requestData as Stream;
        // Records where a seekable stream starts so the retry can resend it from the same point;
        // -1 marks data that is not a stream or cannot seek.
        var startPosition = stream != null && stream.CanSeek ? stream.Position : -1L;
        var request = await CreateRequest(service, requestData, headers).ConfigureAwait(false);
        var response = await httpClient.SendAsync(request).ConfigureAwait(false);
        // Only the first attempt handles 401; the stored configuration makes the rebuilt request
        // carry a token.
        if (response.StatusCode == HttpStatusCode.Unauthorized && handleUnauthorized)
        {
          httpAuthenticationConfiguration = GetAuthenticationConfiguration(response);
          if (startPosition >= 0)
          {
            stream.Position = startPosition;
          }
          // Passing handleUnauthorized false limits this to a single retry. If the retry also gets
          // 401, that response is returned as is.
          response = await GetResponse(service, requestData, headers, false).ConfigureAwait(false);
        }
        return response;
      }
    }

    private async Task<HttpRequestMessage> CreateRequest<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers)
    {
      var request = new HttpRequestMessage(HttpMethod.Post, $"{Address}/{service}");
      await AuthorizeRequest(request).ConfigureAwait(false);
      logger.Debug($"Requesting [{Address}/{service}].");
      // The test is on the generic type argument, not the runtime object. A MemoryStream passed
      // with TRequest inferred as MemoryStream takes the serializer branch.
      if (typeof(TRequest) == typeof(Stream))
      {
        // Sends the stream as is when any header value equals HttpConstants.GZip or compression is
        // off; otherwise it compresses the stream while sending.
        if ((headers != null && headers.ContainsValue(HttpConstants.GZip)) || !httpConfiguration.Compression)
        {
          request.Content = new StreamContent((requestData as Stream), httpConfiguration.BufferSize);
        }
        else
        {
          request.Content = new GZipStreamContent((requestData as Stream), httpConfiguration.BufferSize);
        }
      }
      else
      {
        request.Content = new ByteArrayContent(dataSerializer.Serialize(requestData));
      }
      // Headers must be added after Content is set, because Content-* headers go onto
      // request.Content.Headers.
      AddHeadersToRequest(request, headers);
      return request;
    }

    public async Task<Response<TReply>> SendRequest<TRequest, TReply>(string service, TRequest requestData, Dictionary<string, string> headers = null)
    {
      HttpResponseMessage response;
      try
      {
        response = await GetResponse(service, requestData, headers).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        logger.Warn($"Unable to send request to [{Address}/{service}], error message:[{e.Message}].");
        return new Response<TReply>(default(TReply), ResponseStatus.CouldNotSend);
      }

      if (!response.IsSuccessStatusCode)
      {
        logger.Warn($"Request to [{Address}/{service}] was not successful.");
        return new Response<TReply>(default(TReply), (ResponseStatus)response.StatusCode);
      }

      var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
      return new Response<TReply>(dataSerializer.Deserialize<TReply>(bytes), (ResponseStatus)response.StatusCode);
    }

    /// <summary>
    /// Each header is also tried on the request headers. A key starting with Content is tried on
    /// the content headers as well. TryAddWithoutValidation returns false instead of throwing when
    /// a header does not fit a collection.
    /// </summary>
    private static void AddHeadersToRequest(HttpRequestMessage request, Dictionary<string, string> headers)
    {
      if (headers == null)
      {
        return;
      }

      foreach (var header in headers)
      {
        if (header.Key.StartsWith("Content"))
        {
          request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
      }
    }

    /// <summary>
    /// Takes the first value of the Authentication-Configuration header, Base64-decodes it to a
    /// string and deserializes that JSON with the IgnoreDictionaryKeys settings.
    /// </summary>
    private static HttpAuthenticationConfiguration GetAuthenticationConfiguration(HttpResponseMessage response)
    {
      var authenticationConfigurationHeader = response.Headers.FirstOrDefault(h => h.Key == "Authentication-Configuration");
      if (authenticationConfigurationHeader.Value == null)
      {
        logger.Error("Unable to obtain authentication configuration.");
      }

      var headerValue = authenticationConfigurationHeader.Value.FirstOrDefault();
      var authenticationConfiguration = JsonConvert.DeserializeObject<HttpAuthenticationConfiguration>(headerValue.Base64Decode(), new JsonSerializerSettings().IgnoreDictionaryKeys());
      return authenticationConfiguration;
    }

    /// <summary>
    /// Does nothing before a 401 has stored a configuration. Then it asks the UI proxy for a token
    /// built from that configuration and adds it as the Authorization header.
    /// </summary>
    private async Task AuthorizeRequest(HttpRequestMessage request)
    {
      if (httpAuthenticationConfiguration == null)
      {
        return;
      }

      if (Interlocked.Exchange(ref clientProxyStarted, 1) == 0)
      {
        uiProxy.Start();
      }

      // Wait has no timeout, so a request blocks this thread until the UI signals it has
      // connected; a null event skips the wait.
      uiProxy.UiHasConnected?.Wait();

      var token = await uiProxy.GetAuthenticationToken(httpAuthenticationConfiguration).ConfigureAwait(false);
      request.Headers.TryAddWithoutValidation("Authorization", token);
    }

    protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
  }

  /// <summary>
  /// HttpContent that gzip-compresses the source stream while it is written to the request.
  /// </summary>
  internal class GZipStreamContent : HttpContent
  {
    private readonly Stream content;
    private readonly int bufferSize;

    public GZipStreamContent(Stream content, int bufferSize)
    {
      this.content = content;
      this.bufferSize = bufferSize;
      // Marks the body as gzip-encoded so the receiver knows to decompress it.
      Headers.ContentEncoding.Add(HttpConstants.GZip);
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
      // Rewinds a seekable source to position 0, not to the caller's start position, so every
      // serialization sends the whole stream.
      if (content.CanSeek)
      {
        content.Position = 0L;
      }

      // leaveOpen is true so the transport stream stays open. Disposing gzipStream after the copy
      // task ends, whatever its outcome, writes the gzip trailer.
      var gZipStream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionLevel.Fastest, true);
      return content.Copy(gZipStream, bufferSize).ContinueWith(task => gZipStream.Dispose());
    }

    protected override bool TryComputeLength(out long length)
    {
      // The compressed length is not known in advance, so -1 and false report it as unknown.
      length = -1;
      return false;
    }
  }
}
