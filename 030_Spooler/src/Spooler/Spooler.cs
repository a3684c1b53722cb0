/*
 * Hosts the spooler as a remotable object inside its application domain. The constructor builds a
 * Castle Windsor container from installer assemblies and resolves the service, job receiver, event
 * reporter, configuration and update trigger from it. The host then calls Initialize to start the
 * service and Start to begin receiving jobs. Shutdown has two steps: StopCommunication halts
 * configuration and job processing, and Stop stops receiving jobs and disposes the container. Both
 * return at once and signal completion through the given RemoteTask from a background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using Castle.Core;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Configuration;
using JobReceiver;
using Logging;
using NLog;
using SpoolerInterface;
using Contracts.ManagementServer;

namespace Spooler
{
    public class Spooler: MarshalByRefObject, ISpooler, IContainerAccessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private UpdateTrigger updateTrigger;
        private IConfigurationProvider configurationProvider;
        private IJobReceiver jobReceiver;
        private ISpoolerService service;

        /// <summary>
        /// Taken from the domain's friendly name and prefixed to log lines, so each entry shows
        /// which spooler domain wrote it.
        /// </summary>
        private readonly string version;
        private ActivityScope activityScope;

        public IWindsorContainer Container { get; private set; }
        public AppDomain Domain => AppDomain.CurrentDomain;

        /// <summary>
        /// Static so the unhandled exception handler can read it; it stays null until
        /// BootstrapContainer resolves it.
        /// </summary>
        private static IConfiguration configuration;
        private IEventReporter eventReporter;
        /// <summary>
        /// Only valid once BootstrapContainer has resolved the service.
        /// </summary>
        public IPrintNotifier PrintNotificationQueue => this.service.PrintNotificationQueue;

        public Spooler()
        {
            // Subscribed first so exceptions raised while the container is being built still reach
            // the handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            ActivityLogging.SetupActivityIdLayout();
            this.activityScope = new ActivityScope();
            // Must be set before BootstrapContainer, whose log lines include it.
            this.version = AppDomain.CurrentDomain.FriendlyName;
            BootstrapContainer();
            LogEnvironmentDetails();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The reporter call tolerates a null reporter, but configuration may not be resolved
            // yet; the catch swallows any such failure so the handler itself never throws.
            try
            {
                this.eventReporter?.ReportEvent(Contracts.ManagementServer.LogLevel.Error, $"Unhandled exception occured: {(e?.ExceptionObject as Exception)?.Message}");
                LogManager.GetCurrentClassLogger().ErrorWithDump(e.ExceptionObject as Exception, "Unhandled exception encountered.", configuration.DumpMemoryOnCrash);
            }
            catch
            {
                // Failing in unhandled exception handler is bad
            }
        }

        private void BootstrapContainer()
        {
            logger.Debug("[" + this.version + "] Configuring and installing Castle Windsor");
            this.Container = new WindsorContainer();
            // The facility is added before installing so installers can register typed factories.
            this.Container.AddFacility<TypedFactoryFacility>();
            // Installs every installer found in assemblies next to this one, so dropping a new
            // assembly in that folder changes the wiring. Configuration goes first: other
            // installers read it while installing.
            this.Container.Install(FromAssembly.Containing<Configuration.ConfigurationInstaller>());
            // Excludes the Configuration assembly, which was already installed above, so its
            // installers do not run twice.
            this.Container.Install(FromAssembly.InDirectory(new AssemblyFilter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FilterByName(name => name.Name != "Configuration")));

            // Resolved only after both installs; the container owns these components and releases
            // them when Dispose disposes it.
            this.service = this.Container.Resolve<ISpoolerService>();
            this.jobReceiver = this.Container.Resolve<IJobReceiver>();
            this.eventReporter = this.Container.Resolve<IEventReporter>();
            this.configurationProvider = this.Container.Resolve<IConfigurationProvider>();
            configuration = this.Container.Resolve<IConfiguration>();
            this.updateTrigger = this.Container.Resolve<UpdateTrigger>();
        }

        private void LogEnvironmentDetails()
        {
            logger.Info("[" + this.version + "] Initializing.");
            Logger classLogger = logger;
            classLogger.LogDotNetEnvironment("[" + this.version + "] ");
            logger.Info($"System encoding set to [{Encoding.Default.WebName}].");
        }

        public bool InitializeSelfUpdate(string version, string spoolerServicePath, Action<RemoteTask> updateMe)
        {
            return this.updateTrigger.Initialize(version, spoolerServicePath, updateMe);
        }

        public bool Initialize()
        {
            // Blocks until the service start task finishes; a fault in that task reaches the
            // caller wrapped in an AggregateException.
            bool result = this.service.Start().Result;
            if (result)
                logger.Info("[" + this.version + "] Initialization successful.");
            else
                logger.Error("[" + this.version + "] Could not initialize.");

            return result;
        }

        public bool Start(Dictionary<string, string> userNameCache)
        {
            logger.Info("[" + this.version + "] Starting listening for jobs.");
            bool result = this.jobReceiver.Start(userNameCache);
            if (result)
                logger.Info("[" + this.version + "] Started listening for jobs.");
            else
                logger.Error("[" + this.version + "] Could not start listening for jobs.");
            return result;
        }

        public void RunJobRecovery()
        {
            this.jobReceiver.RunJobRecovery();
        }

        public Dictionary<string, string> StopCommunication(RemoteTask finishingRequestHandling, string newUiPath = "", IPrintNotifier surrogateNotifier = null)
        {
            logger.Info("[" + this.version + "] Stopping spooler communication.");
            // Stopping order: configuration first, then job processing, then the service; a null
            // job receiver makes the returned dictionary null.
            this.configurationProvider?.Stop();
            Dictionary<string, string> cp = this.jobReceiver?.StopProcessingJobs(newUiPath);
            Task stoppingService = this.service.Stop(surrogateNotifier);
            // The method returns the dictionary immediately; only the background task waits for
            // the service to finish.
            Task.Run(async () =>
            {
                //Print notifier instance needs to be present until all prints are processed
                try
                {
                    await stoppingService.ConfigureAwait(false);
                    logger.Debug("Remaining job printing and deleting finished.");
                }
                catch (Exception ex)
                {
                    logger.Error("[" + this.version + "] Stopping spooler service failed: " + ex);
                }
                // Runs even when stopping failed, because the exception is caught above, so a
                // caller waiting on this task is never left hanging.
                finishingRequestHandling.SetCompleted();
            });
            return cp;
        }

        public void Stop(RemoteTask stopping)
        {
            logger.Info("[" + this.version + "] Stopping spooler.");
            // The returned task represents saving the jobs that are still pending.
            Task remainingJobSaving = this.jobReceiver.StopReceivingJobs();
            Task.Run(async () =>
            {
                //Remoting lifetime lease can result in AppDomain being unloaded while still in Stop method
                //That's why we need to wait for all async operations to finish before performing dispose
                try
                {
                    await remainingJobSaving.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.Error("[" + this.version + "] Saving remaining jobs failed: " + ex);
                }
                // Runs whether or not saving succeeded; after this the resolved components are
                // unusable.
                Dispose();
                logger.Debug("[" + this.version + "] Remaining job receiving finished, all dependencies disposed." );
                // Completion is signalled only after disposal, so the host can unload the domain
                // safely.
                stopping.SetCompleted();
            });
        }

        /// <summary>
        ///A null lease indicates that the object's lifetime is managed
        ///infinitely by the infrastructure. Note that only the most 
        ///derived (leaf) classes should override this method.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Baptise object into a permanent posting.
            return null;
        }

        /// <summary>
        /// Disposes the update trigger, then the container with its components, then the activity
        /// scope; nulling each field makes a repeated call do nothing.
        /// </summary>
        private void Dispose()
        {
            this.updateTrigger?.Dispose();
            this.updateTrigger = null;

            this.Container?.Dispose();
            this.Container = null;

            this.activityScope?.Dispose();
            this.activityScope = null;
        }
    }
}
