/*
 * Restarts the service named by a configuration constant, inside an activity logging scope. It
 * checks that the service is running, asks it to stop and polls until it reports Stopped, then
 * asks it to start and polls until it reports Running. Any exception is logged and ends the run.
 */
using System;
using System.ServiceProcess;

namespace SpoolerRestarter
{
    class Program
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Milliseconds slept before each status poll, so the status is rechecked about once per
        /// second.
        /// </summary>
        private const int delayForStatusCheck = 1000;

        static void Main(string[] args)
        {
            Logging.ActivityLogging.SetupActivityIdLayout();
            using (var logScope = new Logging.ActivityScope())
            {
            try
            {
                var fspService = new ServiceController(Common.ConfigurationConstants.FlexiSpoolerServiceName);

                // Service must be running on call.
                if (fspService.Status != ServiceControllerStatus.Running)
                {
                    logger.Warn("Flexispooler is not running, cannot restart it.");
                    // Returning here skips both stop and start, so a service that is not running
                    // stays as it is.
                    return;
                }

                logger.Info("Stopping FlexiSpooler...");
                StopSpooler(fspService);

                logger.Info("FlexiSpooler is stopped, starting again...");
                // Start service again
                StartSpooler(fspService);

                logger.Info("FlexiSpooler is running. Exiting restarter.");
            }
            catch (Exception ex)
            {
                // Failures from the stop, start or status calls all land here and are only logged,
                // and Main then returns normally.
                logger.Error(ex, "Problem occured during restarting service.");
            }
            }
        }

        private static void StopSpooler(ServiceController fspService)
        {
            fspService.Stop();
            // Status returns the controller's cached value, so each pass sleeps and calls Refresh
            // before the condition reads it again.
            while (fspService.Status != ServiceControllerStatus.Stopped)
            {
                System.Threading.Thread.Sleep(delayForStatusCheck);
                fspService.Refresh();
                logger.Debug(string.Format("FlexiSpooler service status = {0}", fspService.Status));
            }
        }

        private static void StartSpooler(ServiceController fspService)
        {
            fspService.Start();
            while (fspService.Status != ServiceControllerStatus.Running)
            {
                System.Threading.Thread.Sleep(delayForStatusCheck);
                fspService.Refresh();
                logger.Debug(string.Format("FlexiSpooler service status = {0}", fspService.Status));
            }
        }
    }
}
