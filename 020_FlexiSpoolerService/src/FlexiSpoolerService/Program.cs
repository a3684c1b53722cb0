/*
 * Entry point that sets the activity-id log layout and logs any unhandled exception. It then hosts
 * FlexiSpoolerService with Topshelf and returns the host's exit code as the process exit code.
 */
using System;
using Topshelf;
using NLog;
using Common;
using Logging;

namespace FlexiSpoolerService
{
	class Program
	{
		static int Main(string[] args)
		{
			ActivityLogging.SetupActivityIdLayout();
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			return (int)HostFactory.Run(service =>
			{
				service.Service<FlexiSpoolerService>();
				service.UseLinuxIfAvailable();

				service.SetDisplayName("TorleTec SafeQ FlexiSpooler");
				service.SetServiceName(FlexiSpoolerService.ServiceName);

				service.SetDescription("Receives, stores, and releases print jobs.");

				// Recovery applies only to crashes: each of the three RestartService(1) calls
				// restarts the service after one minute.
				service.EnableServiceRecovery(config =>
				{
					config.OnCrashOnly();
					config.RestartService(1);
					config.RestartService(1);
					config.RestartService(1);
				});
			});
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Any failure while logging is swallowed so the handler itself never throws.
			try
			{
				LogManager.GetCurrentClassLogger().Error(e.ExceptionObject as Exception, $"Unhandled exception encountered, and it is [{(e.IsTerminating ? "terminating" : "non-terminating")}].");
			}
			catch
			{
				// ignored
			}
		}
	}
}
