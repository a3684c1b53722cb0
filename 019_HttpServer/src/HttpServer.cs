/*
 * Hosts the Web API application on OWIN over HTTP or HTTPS and restarts it when certificate
 * settings change. Start may first bind a certificate to the listening endpoint, then builds the
 * Web API configuration and starts the OWIN app with StartUp as its pipeline. StartUp's first
 * middleware tracks each in-flight request in httpProcessing and answers 503 once stopSignal is
 * completed. Stop completes stopSignal, waits for the tracked requests, then disposes the app and
 * the configuration. Start creates a fresh stopSignal each time, which is what lets
 * ConfigurationChanged call Stop and then Start on the same instance.
 */
namespace HttpServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Dispatcher;
    using System.Web.Http.ExceptionHandling;
    using Certificates;
    using Configuration;
    using Contracts;
    using JobReceiver;
    using Microsoft.Owin.Hosting;
    using Microsoft.Owin.Security.ActiveDirectory;
    using NLog;
    using Owin;
    using SslCertBinding.Net;

    // ReSharper disable once UnusedMember.Global
    internal class HttpServer : IHttpServer
    {
        private readonly IHttpConfiguration httpConfiguration;
        private readonly ISecurityConfiguration securityConfiguration;
        private readonly ICertificateInstaller certificateInstaller;
        private readonly Castle.Windsor.IWindsorContainer container;
        /// <summary>
        /// Holds one task per request currently in the pipeline. Requests run concurrently, so
        /// every access locks on the set itself.
        /// </summary>
        private readonly HashSet<Task> httpProcessing = new HashSet<Task>();

        private IDisposable webApplication;
        private HttpConfiguration configuration;
        /// <summary>
        /// Completed by Stop and replaced by Start, so a restarted server accepts requests again.
        /// </summary>
        private TaskCompletionSource<bool> stopSignal = new TaskCompletionSource<bool>();
        /// <summary>
        /// Static, so the logged count is shared by every HttpServer instance in the process.
        /// </summary>
        private static int connectionCount;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public HttpServer(IHttpConfiguration httpConfiguration, ISecurityConfiguration securityConfiguration, ICertificateInstaller certificateInstaller, Castle.Windsor.IWindsorContainer container)
        {
            this.httpConfiguration = httpConfiguration;
            this.securityConfiguration = securityConfiguration;
            this.certificateInstaller = certificateInstaller;
            this.container = container;

            // From here on, a configuration change can trigger a restart on whichever thread
            // raises the event.
            securityConfiguration.ConfigurationChanged += ConfigurationChanged;
        }

        private void ConfigurationChanged(string[] changedValues)
        {
            var relevantConfigurations = new[]
            {
                securityConfiguration.GetKey(nameof(securityConfiguration.CertificateSource)),
                securityConfiguration.GetKey(nameof(securityConfiguration.CertificateStore)),
                securityConfiguration.GetKey(nameof(securityConfiguration.CertificateId)),
                securityConfiguration.GetKey(nameof(securityConfiguration.CertificateFilePath)),
            };

            // Only a change to one of the four certificate keys leads to a restart. A change to
            // any other key returns here.
            if (!changedValues.Intersect(relevantConfigurations).Any())
            {
                return;
            }

            // Blocks the raising thread until the server has stopped. The second wait covers
            // requests that may have registered after Stop took its snapshot.
            Stop().Wait();
            logger.Debug("Waiting for incoming requests to finish.");
            Task.WhenAll(GetPendingRequests()).Wait();

            // If Start returns false, for example because a new certificate cannot be bound, the
            // server stays stopped and the reason is only in the log.
            Start();
        }

        private Task[] GetPendingRequests()
        {
            lock (this.httpProcessing)
            {
                // Returns a copy, so callers can wait on the tasks without holding the lock.
                return this.httpProcessing.ToArray();
            }
        }

        public bool Start()
        {
            logger.Info("Starting HTTP server.");
            // Replaced before anything else, so the 503 gate in StartUp is open for the new app.
            stopSignal = new TaskCompletionSource<bool>();

            var startOptions = new StartOptions();

            var scheme = "http";
            if (httpConfiguration.Secure)
            {
                try
                {
                    BindCertificate();
                }
                catch (System.Exception exception)
                {
                    logger.Error(exception, "Could not bind certificate for HTTP server.");
                    return false;
                }
                scheme = "https";
            }

            var listeningAdress = httpConfiguration.ListeningOnAddress == "0.0.0.0" ? "+" : httpConfiguration.ListeningOnAddress;

            var listeningUrl = $"{scheme}://{listeningAdress}:{httpConfiguration.SpoolerPort}";
            startOptions.Urls.Add(listeningUrl);

            try
            {
                // Built before WebApp.Start because StartUp passes this.configuration to
                // UseWebApi.
                CreateConfiguration();

                this.webApplication = WebApp.Start(startOptions, StartUp);
                logger.Info($"HTTP server is listening on [{listeningUrl}].");
                return true;
            }
            catch (System.Exception exception)
            {
                logger.Error(exception, "Could not initialize HTTP server.");
                return false;
            }
        }

        private void BindCertificate()
        {
            string thumbprint;
            if (!this.certificateInstaller.TryInstallCertificate(out thumbprint))
            {
                throw new InvalidOperationException("Certificate could not be installed.");
            }

            var ip = new IPEndPoint(IPAddress.Parse(httpConfiguration.ListeningOnAddress), httpConfiguration.SpoolerPort);
            // Used as the application id of the SSL binding.
            var guid = Assembly.GetExecutingAssembly().GetType().GUID;

            var certificateBindingConfiguration = new CertificateBindingConfiguration();
            var binding = certificateBindingConfiguration.Query(ip);

            // An existing binding that already uses this thumbprint is kept as it is. A binding
            // with a different certificate is deleted and replaced, since an endpoint holds one
            // binding.
            if (binding.Any() && binding[0].Thumbprint == thumbprint)
            {
                return;
            }

            if (binding.Any())
            {
                certificateBindingConfiguration.Delete(ip);
            }

            // 5 is StoreName.My, the store that InstallCertificate writes to for the file and
            // default sources. For the Windows store source, the configured store name is used.
            var storeName = (StoreName)(this.securityConfiguration.CertificateSource == CertificateSource.WindowsCertificationStore ? (int)this.securityConfiguration.CertificateStore : 5);
            certificateBindingConfiguration.Bind(new CertificateBinding(thumbprint, storeName, ip, guid));
        }

        /// <summary>
        /// Creates http configuration.
        /// </summary>
        public void CreateConfiguration()
        {
            this.configuration = new HttpConfiguration();
            // After this, request and response bodies are no longer handled as XML or plain form
            // data.
            this.configuration.Formatters.Remove(this.configuration.Formatters.XmlFormatter);
            this.configuration.Formatters.Remove(this.configuration.Formatters.FormUrlEncodedFormatter);
            
            // With the default activator cleared, Web API takes IHttpControllerActivator from the
            // dependency resolver, where the installer registers WindsorControllerActivator.
            this.configuration.Services.Clear(typeof(IHttpControllerActivator));
            this.configuration.DependencyResolver = new CustomDependencyResolver(this.container);
            // A global filter, so it runs around every action.
            this.configuration.Filters.Add(new ActivityActionFilterAttribute());

            // The authorize filter is added only for Azure AD. With any other method, actions run
            // without this authorization check.
            if (securityConfiguration.HttpAuthenticationMethod == HttpAuthenticationMethod.AzureActiveDirectory)
            {
                this.configuration.Filters.Add(new AuthorizeWithResponseFilter(securityConfiguration));
            }

            this.configuration.MapHttpAttributeRoutes();
            // Completes attribute route discovery now, so setup problems surface inside Start's
            // try block.
            this.configuration.EnsureInitialized();
        }

        public void StartUp(IAppBuilder builder)
        {
            builder.Use(async (context, next) =>
            {
                // After Stop, new requests get 503 without reaching Web API and without being
                // tracked.
                if (stopSignal.Task.IsCompleted)
                {
                    context.Response.StatusCode = 503;
                    return;
                }

                // Each request has its own task, completed in finally, so Stop and
                // ConfigurationChanged can wait for it.
                var processing = new TaskCompletionSource<bool>();
                try
                {
                    logger.Trace($"Incomming httpConnection. Total number increased to [{Interlocked.Increment(ref connectionCount)}], Request [{context.Request.Path}]");
                    lock (this.httpProcessing)
                    {
                        this.httpProcessing.Add(processing.Task);
                    }
                    await next().ConfigureAwait(false);
                }
                catch (System.Exception exception)
                {
                    // Exceptions from later middleware are logged and swallowed here, so they do
                    // not reach the OWIN host.
                    logger.Error(exception, "Error during work on http request.");
                }
                finally
                {
                    logger.Trace($"Processing httpConnection finished. Total number decreased to [{Interlocked.Decrement(ref connectionCount)}], Request [{context.Request.Path}]");
                    lock (this.httpProcessing)
                    {
                        // Removed before the task completes. A waiter holding an earlier snapshot
                        // still sees it finish through SetResult.
                        this.httpProcessing.Remove(processing.Task);
                    }
                    processing.SetResult(true);
                }
            });


            if (securityConfiguration.HttpAuthenticationMethod == HttpAuthenticationMethod.AzureActiveDirectory)
            {
                // Added before UseWebApi, so bearer tokens are validated before the authorize
                // filter runs. The token audience must equal the configured application id URI.
                builder.UseWindowsAzureActiveDirectoryBearerAuthentication(
                    new WindowsAzureActiveDirectoryBearerAuthenticationOptions
                    {
                        TokenValidationParameters = new System.IdentityModel.Tokens.TokenValidationParameters
                        {
                            ValidAudience = securityConfiguration.AzureApplicationIdUri
                        },
                        Tenant = securityConfiguration.AzureActiveDirectoryTenant
                    });
            }

            builder.UseWebApi(configuration);
        }

        public async Task Stop()
        {
            logger.Info("Stopping HTTP server.");

            // Closes the 503 gate first, so no new requests join the set being awaited.
            this.stopSignal.SetResult(true);

            await Task.WhenAll(GetPendingRequests()).ConfigureAwait(false);

            // Null-conditional because Start may have failed before either field was assigned.
            this.webApplication?.Dispose();
            this.configuration?.Dispose();
        }
    }
}
