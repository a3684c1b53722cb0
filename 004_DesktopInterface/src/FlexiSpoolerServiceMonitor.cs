/*
 * Reports the state of a named Windows service for display. Each read of Status queries the
 * service controller again and maps the result onto the program's ServiceStatus enum.
 * LocalizedStatus builds on Status to pick a localized text, so every read of it also queries the
 * service. When the controller throws InvalidOperationException or NotImplementedException, the
 * service is reported as NotInstalled instead of failing.
 */
using System.ServiceProcess;

namespace DesktopInterface
{
    using Localization.Properties;
    using NLog;

    public class FlexiSpoolerServiceMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string serviceName;
        /// <summary>
        /// Created once in the constructor and reused; calling Refresh before each read keeps its
        /// cached status current.
        /// </summary>
        private readonly ServiceController controller;

        public FlexiSpoolerServiceMonitor(string serviceName)
        {
            this.serviceName = serviceName;
            this.controller = new ServiceController(serviceName);
        }

        public ServiceStatus Status
        {
            get
            {
                try
                {
                    // Without Refresh the controller would keep returning the status cached from
                    // its first query.
                    this.controller.Refresh();

                    return this.GetExtendedStatus(this.controller.Status);
                }
                catch (System.Exception e) when (e is System.InvalidOperationException || e is System.NotImplementedException) // service not installed, not found, no service manager (Mono)...
                {
                    // Any other exception type still propagates to the caller, and every caught
                    // case is logged as not installed.
                    logger.Debug($"FlexiSpooler service [{serviceName}] is not installed.");
                    return ServiceStatus.NotInstalled;
                }
            }
        }

        public string LocalizedStatus
        {
            get
            {
                switch (Status)
                {
                    case ServiceStatus.Running:
                        return Resources.WindowsServiceStatus_Running;
                    case ServiceStatus.Stopped:
                        return Resources.WindowsServiceStatus_Stopped;
                    case ServiceStatus.Paused:
                        return Resources.WindowsServiceStatus_Paused;
                    case ServiceStatus.StopPending:
                        return Resources.WindowsServiceStatus_Stopping;
                    case ServiceStatus.StartPending:
                        return Resources.WindowsServiceStatus_Starting;
                    case ServiceStatus.StatusChanging:
                        return Resources.WindowsServiceStatus_StatusChanging;
                    // Reached only for NotInstalled, because every other value that Status returns
                    // has its own case.
                    default:
                        return Resources.WindowsServiceStatus_NotInstalled;
                }
            }
        }

        private ServiceStatus GetExtendedStatus(ServiceControllerStatus status)
        {
            switch (status)
            {
                case ServiceControllerStatus.Paused:
                    return ServiceStatus.Paused;
                case ServiceControllerStatus.Running:
                    return ServiceStatus.Running;
                case ServiceControllerStatus.StartPending:
                    return ServiceStatus.StartPending;
                case ServiceControllerStatus.Stopped:
                    return ServiceStatus.Stopped;
                case ServiceControllerStatus.StopPending:
                    return ServiceStatus.StopPending;
                // ContinuePending, PausePending and any unlisted value all map to StatusChanging.
                default:
                    return ServiceStatus.StatusChanging;
            }
        }
    }
}
