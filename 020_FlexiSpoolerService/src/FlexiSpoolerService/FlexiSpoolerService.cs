/*
 * Runs the spooler as a Topshelf service. Start returns at once and does the setup on a background
 * task. That task watches the executable's folder with a file trigger that launches
 * SpoolerRestarter.exe, then starts an Updater, and asks the host to stop if the start fails or
 * throws. Stop disposes the trigger and stops the updater inside the activity scope saved at
 * start.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Topshelf;
using NLog;
using SpoolerInterface;
using Common;
using Logging;

namespace FlexiSpoolerService
{
	public class FlexiSpoolerService : ServiceControl
	{
		private readonly FileTrigger restartTrigger = new FileTrigger();

		private Updater updater;
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private ActivityScope activityScope;
		public static string ServiceName => ConfigurationConstants.FlexiSpoolerServiceName;

		public bool Start(HostControl hostControl)
		{
			activityScope = new ActivityScope();
			// Returning true before the spooler is up keeps the host from waiting; failures are
			// reported later through hostControl.Stop.
			Task.Run(() => StartUpdater(hostControl));
			return true;
		}

		private void StartUpdater(HostControl hostControl)
		{
			try
			{
				logger.Info("Starting to initialize the service...");
				restartTrigger.Initialize(_ => RestartTriggered(), Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), FileTriggerId.RestartService);
				updater = new Updater();
				if(updater.Start())
				{
					logger.Info("Service started successfully.");
				}
				else
				{
					logger.Error("Service could not be started.");
					hostControl.Stop();
				}
			}
			catch (Exception e)
			{
				logger.Error(e, "Unhandled exception occured");
				hostControl.Stop();
			}
		}

		private static void RestartTriggered()
		{
			var restarter = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SpoolerRestarter.exe");
			logger.Info($"Restart trigger detected, running restarter. [{restarter}]");
			ExternalProcess.Run(restarter, "");
		}

		public bool Stop(HostControl hostControl)
		{
			// Wraps the saved scope created in Start.
			using (new ActivityScope(activityScope))
			{
				try
				{
					logger.Info("Stopping service...");
					restartTrigger?.Dispose();

					updater.Stop();
				} catch (Exception e)
				{
					logger.Error(e, "Error occurred during stopping of TorleTec FlexiSpooler");
				}
				// Errors are logged rather than rethrown, so the host always sees the stop as
				// successful.
				return true;
			}
		}
	}
}
