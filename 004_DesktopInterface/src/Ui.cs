/*
 * Starts the desktop interface. It fixes the working directory and sets up logging, then runs
 * either a WPF application (when Eto detects WinForms) or an Eto application, blocking in that
 * framework's run loop. Once the framework reports it is ready, the Windsor container is built
 * from two assemblies, and the resolved components are used to create the platform's tray app and
 * the UiService. The UiService receives ShutdownFromUi as its shutdown callback, and each path
 * disconnects the UiService on exit. An unhandled exception is logged and the running framework is
 * started again.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Localization.Properties;
using DesktopInterface.Providers;
using DesktopInterface.Windows;
using Eto.Forms;
using Logging;
using NLog;
using RemoteProxies;
using Configuration;

namespace DesktopInterface
{
    internal class Ui : IContainerAccessor
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        private UiService uiService;

        private System.Windows.Application wpfInstance;

        private Eto.Forms.Application etoInstance;

        private FlexiSpoolerServiceMonitor flexiSpoolerServiceMonitor;

        public IWindsorContainer Container { get; private set; }

        public void Run()
        {
            string workingDir = GetCorrectWorkingDir();
            // Set before anything else so that later relative paths resolve from the application
            // folder rather than the launch location.
            Directory.SetCurrentDirectory(workingDir);

            logger.Info($"Desktop Interface version [{Assembly.GetExecutingAssembly().GetName().Version}].");

            ActivityLogging.SetupActivityIdLayout();
            // The scope spans the framework's run loop, so everything logged until that loop
            // returns falls inside it.
            using (new ActivityScope())
            {
                logger.Info($"Working directory set to [{workingDir}].");
                logger.Info($"System encoding set to [{Encoding.Default.WebName}].");

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                logger.LogDotNetEnvironment();
                
                var isWinForms = Eto.Platform.Detect.IsWinForms;
                // WinForms detection selects the WPF host; the return skips the Eto path once the
                // WPF loop has ended.
                if (isWinForms)
                {
                    InitializeWpfApplication();
                    return;
                }

                InitializeEtoApplication();
            }
            
        }

        private string GetCorrectWorkingDir()
        {
            var osPlatform = new Eto.OperatingSystemPlatform();

            var entryAssemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (osPlatform.IsMac)
            {
                // Goes three levels up from the assembly's folder: for an assembly in A/B/C/D, the
                // result is A.
                var appBundleRelativePath = Path.Combine("..", "..", "..");

                return Path.GetFullPath(Path.Combine(entryAssemblyPath, appBundleRelativePath));
            }
            
            if (osPlatform.IsWindows)
            {
                return entryAssemblyPath;
            }

            // Any platform that is neither Mac nor Windows stops here with an exception, before
            // either UI framework starts.
            throw new Exception("Unknown OS platform detected.");
        }

        private void InitializeWpfApplication()
        {
            logger.Info("Initializing Desktop Interface on WPF framework.");

            // OnExplicitShutdown keeps WPF running with no windows open, so only ShutdownFromUi
            // ends it.
            wpfInstance = new WpfApplication
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
            };

            // Container setup waits for Startup, so components are created once the framework is
            // running on its UI thread.
            wpfInstance.Startup += (sender, args) => ApplicationInitialized();
            wpfInstance.Exit += (sender, args) => { uiService?.Disconnect(); };

            // Run blocks until shutdown; the Exit handler registered above then disconnects the
            // UiService.
            wpfInstance.Run();
        }

        private void InitializeEtoApplication()
        {
            logger.Info("Initializing Desktop Interface on ETO framework.");

            etoInstance = new Eto.Forms.Application(Eto.Platform.Detect);

            etoInstance.Initialized += (sender, args) => ApplicationInitialized();
           
            // Blocks until Quit; disposal and the disconnect happen only after the loop returns.
            etoInstance.Run();

            etoInstance.Dispose();

            // Null-conditional because the Initialized handler may not have created the service.
            uiService?.Disconnect();
        }

        private void ApplicationInitialized()
        {
            BootstrapContainer();
            ResolveComponents();
        }

        private void BootstrapContainer()
        {
            logger.Debug("Configuring and installing Castle Windsor.");

            Container = new WindsorContainer();
            // Installers from the configuration assembly run first, then this assembly's own.
            Container.Install(FromAssembly.Containing<Configuration.ConfigurationInstaller>());

            Container.Install(FromAssembly.This());
        }

        private void ResolveComponents()
        {
            var userServer = Container.Resolve<IUserServer>();
            var dialogProvider = Container.Resolve<IDialogProvider>();
            var serverNotifications = Container.Resolve<ICommunicationClient>();
            var authenticationFactory = Container.Resolve<IHttpAuthenticationFactory>();
            flexiSpoolerServiceMonitor = Container.Resolve<FlexiSpoolerServiceMonitor>();
            var locationConfiguration = Container.Resolve<ILocationConfiguration>();
            var machineUtilities = Container.Resolve<Ymq.IServices>();

            ITrayApp trayApp;
            // Any non-WinForms platform gets the Mac tray. The restart lambda for the WinForms
            // tray reads the uiService field when it runs, and that field is assigned just below.
            if (!Eto.Platform.Instance.IsWinForms)
            {
                trayApp = new MacTrayApp(Resources.ApplicationTitle);
            }
            else
            {
                trayApp = new WinFormsTrayApp(
                    Resources.ApplicationTitle,
                    locationConfiguration,
                    serverNotifications,
                    flexiSpoolerServiceMonitor, 
                    () =>
                    {
                        uiService.Restart(
                            Assembly.GetEntryAssembly().Location, false
                        );
                    });
            }

            uiService = new UiService(userServer, authenticationFactory, trayApp,
                machineUtilities, dialogProvider, ShutdownFromUi);
        }

        public void ShutdownFromUi()
        {
            // WPF Shutdown and Eto Quit must run on their UI thread, and this callback may come
            // from another thread.
            if (wpfInstance != null)
            {
                // Invoke waits until the shutdown has run on the dispatcher thread, while the Eto
                // branch only queues Quit and returns.
                wpfInstance.Dispatcher.Invoke(() => wpfInstance.Shutdown());
            }
            else
            {
                etoInstance?.AsyncInvoke(() => etoInstance.Quit());
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // If logging itself throws, the handler gives up without attempting a restart.
                LogManager.GetCurrentClassLogger().Error(e.ExceptionObject as Exception, "Unhandled exception encountered. Trying to reinitialize client.");
            }
            catch (Exception)
            {
                return;
            }

            // Both calls are null-conditional, so only the framework that was actually created is
            // started again.
            etoInstance?.Restart();
            wpfInstance?.Run();
        }
    }
}
