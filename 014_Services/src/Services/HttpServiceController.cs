/*
 * Exposes this spooler's HTTP POST endpoints as a Web API controller. Most remote service routes
 * are relayed as raw bytes through communicationClient, with the route path itself used as the
 * service name. Configuration, spooler-address and device queries are answered locally from
 * configurationProvider, locationConfiguration, configuration and cache. Whether this node is
 * spooling (locationConfiguration.Current.Spooling) decides which address source is used and
 * whether ping is answered here or relayed. ReceiveJob writes an incoming job into jobStore, saves
 * its JobInfo and hands the PrintRequest to printer on a background task.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Common;
using Contracts;
using NLog;
using RemoteProxies;
using Configuration;
using JobReceiver;
using JobStores;
// ReSharper disable InvalidXmlDocComment

namespace Services
{
	public class HttpServiceController : ApiController
	{
		protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IConfiguration configuration;

		/// <summary>
		/// <see cref="ICommunicationClient"/> instance for forwarding requests to controller.
		/// </summary>
		protected ICommunicationClient communicationClient;
		private readonly ILocationConfiguration locationConfiguration;
		private readonly IConfigurationProvider configurationProvider;
		private readonly IServerCache cache;
		private readonly IJobStore jobStore;
		private readonly IPrinter printer;

		public HttpServiceController(IConfiguration configuration, ICommunicationClient communicationClient,
			ILocationConfiguration locationConfiguration, IConfigurationProvider configurationProvider, IServerCache cache,
			IJobStore jobStore, IPrinter printer)
		{
			this.jobStore = jobStore;
			this.printer = printer;
			this.configuration = configuration;
			this.communicationClient = communicationClient;
			this.locationConfiguration = locationConfiguration;
			this.configurationProvider = configurationProvider;
			this.cache = cache;
		}

		/// <summary>
		///  Forward received requests.
		/// </summary>
		[HttpPost]
		[Route("JobsService.JobWasPrinted")] // ReSharper disable UnusedMember.Global
		[Route("JobsService.JobIsPrinting")]
		[Route("JobsService.ReceiveJob")]
		[Route("JobsService.Receive3DJob")]
		[Route("AuthorizationService.AuthorizeByGuid")]
		[Route("AuthenticationService.AuthenticateUserByUsernameAndPassword")]
		[Route("AuthenticationService.AuthenticateByCardNumber")]
		[Route("AuthenticationService.AuthenticateByUserPin")]
		[Route("UserService.checkUserExists")]
		[Route("BillingCodeService.loadRootBillingCodes")]
		[Route("BillingCodeService.loadBillingCodeById")]
		[Route("BillingCodeService.selectBillingCode")]
		[Route("BillingCodeService.loadRecentlyUsedBillingCodes")]
		[Route("BillingCodeService.searchBillingCodes")]
		[Route("IMSService.authorizeFsp")]
		public Task<HttpResponseMessage> ForwardRequest()
		{
			// The full URI is logged before forwarding, so a request shows up in the log even if
			// relaying later fails.
			logger.Debug($"Received a request [{Request.RequestUri.AbsoluteUri}].");
			// A path of /JobsService.ReceiveJob becomes JobsService.ReceiveJob, the same name the
			// route was registered under, and it is passed on unchanged as the service name.
			var serviceName = Request.RequestUri.LocalPath.TrimStart('/');
			return ForwardRequest(serviceName);
		}

		// ReSharper restore UnusedMember.Global

		private async Task<HttpResponseMessage> ForwardRequest(string service)
		{
			// The whole body is buffered into memory because TryRequest takes a byte array; the
			// bytes are relayed as they are, with no parsing.
			var receivedBytes = await Request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
			var systemResponse =
				await communicationClient.TryRequest<byte[], byte[]>(service, receivedBytes).ConfigureAwait(false);
			logger.Debug($"Request for service [{service}] ended with status [{systemResponse.Status}].");
			// Only ResponseStatus.Succeeded yields 200 with the reply bytes; every other status
			// becomes a bare 400 with no body, so a caller cannot tell kinds of failure apart.
			return (systemResponse.Status == ResponseStatus.Succeeded)
				? new HttpResponseMessage(HttpStatusCode.OK)
				{
					Content = new ByteArrayContent(systemResponse.Data)
				}
				: new HttpResponseMessage(HttpStatusCode.BadRequest);
		}

		/// <summary>
		/// Handle request for configuration.
		/// </summary>
		/// <returns>Serialized configuration as JSON string.</returns>
		[HttpPost]
		[Route("ConfigurationService.getConfigurationAsMap")]
		public HttpResponseMessage GetConfiguration()
		{
			// The same RemoteConfiguration is rendered twice, as comma-joined key=value pairs for
			// the Trace line and through Json.NET for the reply body.
			logger.Trace(
				$"Received a request for configuration, replying with [{string.Join(",", configurationProvider.RemoteConfiguration.Select(x => x.Key + "=" + x.Value).ToArray())}].");
			return new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(configurationProvider.RemoteConfiguration))
			};
		}

		/// <summary>
		/// Handle request for server spooler address.
		/// </summary>
		/// <returns>IP or host name of server spooler or it's monitor.</returns>
		[HttpPost]
		[Route("ConfigurationService.GetServerSpoolerIPs")]
		public HttpResponseMessage GetServerSpoolerIPs()
		{
			// Precedence is: a spooling node replies with the cached controller IPs, otherwise the
			// configured ServerSpoolerAddresses if any are set, otherwise this machine's local
			// IPs. For example, a non-spooling node with an empty configured list falls through to
			// GetLocalIps.
			var spoolerAddresses = locationConfiguration.Current.Spooling ? cache.ControllerIps :
				configuration.ServerSpoolerAddresses.Any() ? configuration.ServerSpoolerAddresses :
				CurrentPlatform.GetLocalIps();
			logger.Debug(
				$"Received a request for server spooler Ips, replying with [{string.Join(", ", spoolerAddresses)}].");
			return new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(spoolerAddresses))
			};
		}

		/// <summary>
		/// Handle request for near roaming controller addresses.
		/// </summary>
		/// <returns>Cached controller addresses when spooling, otherwise an empty list.</returns>
		[HttpPost]
		[Route("ConfigurationService.getNearRoamingControllerIPs")]
		public HttpResponseMessage GetNearRoamingControllerIPs()
		{
			// Current is read once, so the logging decision and the reply are based on the same
			// Spooling value.
			var location = locationConfiguration.Current;
			if (location.Spooling)
			{
				logger.Debug(
					$"Received request for server spooler Ips, replying with [{string.Join(", ", cache.ControllerIps)}].");
			}
			return new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(location.Spooling ? cache.ControllerIps : new string[] { }))
			};
		}

		/// <summary>
		/// Handle request for device list.
		/// </summary>
		/// <returns>Devices list.</returns>
		[HttpPost]
		[Route("DeviceService.loadAllDevicesWithDirectQueues")]
		public async Task<HttpResponseMessage> LoadAllDevicesWithDirectQueues()
		{
			// Devices come from the server cache, so no request is forwarded to the controller
			// here.
			var devices = await cache.GetDevices().ConfigureAwait(false); 
			logger.Debug(
				$"Received request for devices, replying with [{string.Join(", ", devices)}].");
			return new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(devices))
			};
		}

		/// <summary>
		/// Receives a far roaming job from the previous spooler on its path: the job data is the
		/// body (gzip when so encoded), its JobInfo and PrintRequest come as headers. The job is
		/// stored and printed from here, which sends the print notifications.
		/// </summary>
		[HttpPost]
		[Route("ReceiveJob")]
		public async Task<HttpResponseMessage> ReceiveJob()
		{
			var jobInfo = Request.GetFromHeaders<JobInfo>();
			var printRequest = Request.GetFromHeaders<PrintRequest>();
			logger.Info($"Far roaming job [{jobInfo.Id}] received for print request [{printRequest.RequestId}].");
			var data = await Request.Content.ReadAsStreamAsync().ConfigureAwait(false);
			// Decompression is chosen by the Content-Encoding header: when it lists gzip, the
			// stream is wrapped so the job store receives the uncompressed bytes.
			if (Request.Content.Headers.ContentEncoding.Contains(HttpConstants.GZip))
				data = new GZipStream(data, CompressionMode.Decompress);
			// The stream returned by Create is disposed before Save runs, so the job data is fully
			// written and closed before the JobInfo describing it is stored.
			using (var job = jobStore.Create(jobInfo.Id))
				await data.CopyToAsync(job).ConfigureAwait(false);
			await jobStore.Save(jobInfo.Id, jobInfo).ConfigureAwait(false);
			// Printing runs on the thread pool and is not awaited, so the sender gets 200 as soon
			// as the job is stored, whatever the print outcome.
			var printing = Task.Run(() => printer.Print(printRequest));
			return new HttpResponseMessage(HttpStatusCode.OK);
		}

		/// <summary>
		/// Answers whether a controller can be reached. A spooling node replies true itself;
		/// otherwise the ping is relayed, and the controller's reply body is passed through, or
		/// false on any non-success. The HTTP status is 200 in every case, so callers must read the
		/// JSON boolean.
		/// </summary>
		[HttpPost]
		[Route("ping")]
		[AllowAnonymous]
		public async Task<HttpResponseMessage> Ping()
		{
			logger.Debug("Received request for ping.");
			if (locationConfiguration.Current.Spooling)
			{
				return new HttpResponseMessage(HttpStatusCode.OK)
				{
					Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(true))
				};
			}
			// ForwardRequest turns every failed status into 400, which the next step maps to
			// false.
			var controllerIsRunning = await ForwardRequest("ping").ConfigureAwait(false);
			var response = controllerIsRunning.IsSuccessStatusCode
				? controllerIsRunning.Content
				: new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(false));
			return new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = response
			};
		}

	}
}
