using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Lifetime;
using System.Threading.Tasks;
using NLog;
using SpoolerInterface;

namespace FlexiSpoolerService
{
	/// <summary>
	/// Spooler updater.
	/// Loads Spooler and creates a separate Application Domain for it.
	/// Loads newer versions when available and deletes the old ones.
	/// By loading each version into its separate Application Domain, the update can be done in runtime.
	/// Self-update trough Remoting is used to trigger the update when a new version is available.
	/// </summary>
	public class Updater : MarshalByRefObject
	{
		/// <summary>
		/// Folder prefix and AppDomain friendly name share this value, so GetSpoolerVersion can
		/// parse a version back out of either; the trailing space separates prefix and version.
		/// </summary>
		private const string spoolerFolder = "Spooler ";
		private const string spoolerAssemblyName = "Spooler.dll";
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private ISpooler spooler;
		private readonly string assemblyPath;
		private bool isRunning;
		private readonly string spoolerPath;
		private readonly string uiPath;

		public Updater()
		{
			assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// Holds a "{0}" placeholder that string.Format fills with a version, e.g.
			// "<dir>\Spooler 1.2.3".
			spoolerPath = Path.Combine(assemblyPath, spoolerFolder + "{0}");
			// Also a format string; the "{0}" comes from spoolerPath and is filled with the new
			// version during an update.
			uiPath = Path.Combine(spoolerPath, "DesktopInterface", "DesktopInterface.exe");
		}

		/// <summary>
		/// Set-up the Spooler in an Application Domain and start it.
		/// </summary>
		/// <returns>True if started successfully, false otherwise.</returns>
		public bool Start()
		{
			if (isRunning)
			{
				logger.Info("Service has already been started. No need to start it again.");
				return true;
			}
			// Set before the try, so a failed start still counts as running and a second Start
			// call returns true without retrying.
			isRunning = true;
			try
			{
				List<Version> versions = GetSpoolerVersions();
				// The list is sorted ascending, so the last entry is the newest version.
				Version currentVersion = versions[versions.Count - 1];
				spooler = LoadSpooler(currentVersion);

				// Only older versions remain after this removal, so the loaded one is never
				// deleted.
				versions.Remove(currentVersion);
				DeleteOldVersions(versions);

				// Short-circuits: Start runs only if Initialize succeeded, and self-update is
				// registered only if Start succeeded.
				bool result
					= spooler.Initialize()
					&& spooler.Start(null)
					&& spooler.InitializeSelfUpdate(currentVersion.ToString(), assemblyPath, (u) => Task.Run(() => UpdateSpooler(u)));

				// Runs even when result is false, before the caller sees the failure.
				spooler.RunJobRecovery();

				return result;
			}
			catch(Exception e)
			{
				logger.Error(e, "Error during FlexiSpooler application initialization.");
				return false;
			}
		}

		/// <summary>
		/// Get version numbers of all available FlexiSpooler versions (this library).
		/// </summary>
		/// <returns>Available FlexiSpooler versions (this library).</returns>
		private List<Version> GetSpoolerVersions()
		{
			List<Version> versions =
				Directory.GetDirectories(assemblyPath)
					.Select(Path.GetFileName)
					.Where((d) => d.Contains(spoolerFolder) && File.Exists(Path.Combine(d, spoolerAssemblyName)))
					.Select(GetSpoolerVersion)
					.ToList();

			if(versions.Count == 0)
			{
				throw new FileNotFoundException("No FlexiSpooler application was found.");
			}

			// Version compares component by component, so "1.10" sorts after "1.9", unlike a
			// string sort.
			versions.Sort();
			return versions;
		}

		/// <summary>
		/// Get version number from folder name.
		/// </summary>
		/// <param name="versionName">Folder name.</param>
		/// <returns>Version based conained in the folder name.</returns>
		private static Version GetSpoolerVersion(string versionName)
		{
			// Strips the prefix, e.g. "Spooler 2.1.0" becomes Version 2.1.0; throws
			// FormatException if the rest is not a version.
			return Version.Parse(versionName.Replace(spoolerFolder, ""));
		}

		/// <summary>
		/// Delete all versions of FlexiSpooler (DLLs, and other resources).
		/// Including assemblies already loaded into app domains.
		/// </summary>
		/// <param name="versions">Outdated versions to be removed from the service folder.</param>
		private static void DeleteOldVersions(IEnumerable<Version> versions)
		{
			foreach(Version version in versions)
			{
				logger.Info($"Deleting outdated FlexiSpooler version [{version}].");
				// Relative path, resolved against the current directory; recursive delete removes
				// the folder with all resources.
				Directory.Delete(spoolerFolder + version, true);
			}
		}

		/// <summary>
		/// Perform FlexiSpooler self-update. Called when a new version is found.
		/// </summary>
		/// <param name="updateCompleted">Task result set to success/failure when update is complete.</param>
		private async void UpdateSpooler(RemoteTask updateCompleted)
		{
			try
			{
				logger.Info("Starting FlexiSpooler self-update.");

				Version newVersion = GetNewSpoolerVersion();
				ISpooler newSpooler = LoadSpooler(newVersion);

				RemoteTask stopTask = new RemoteTask();
				// The old spooler hands over to the new one's notification queue; its return value
				// carries state into newSpooler.Start.
				var args = spooler.StopCommunication(stopTask, string.Format(uiPath, newVersion), newSpooler.PrintNotificationQueue);
				newSpooler.Initialize();

				RemoteTask removeTask = new RemoteTask();
				spooler.Stop(removeTask);

				if(!newSpooler.Start(args))
				{
					throw new ApplicationException("New plugin could not start receiving jobs, stopping FlexiSpooler service.");
				}
				if(!newSpooler.InitializeSelfUpdate(newVersion.ToString(), assemblyPath, u => Task.Run(() => UpdateSpooler(u))))
				{
					throw new ApplicationException("New plugin could not initialize self-update mechanism, stopping FlexiSpooler service.");
				}

				// Reported as success before the old spooler has finished stopping or been
				// unloaded.
				updateCompleted?.SetCompleted(true);

				var oldSpooler = spooler;
				// Swapped before awaiting, so Stop and later updates act on the new spooler from
				// here on.
				spooler = newSpooler;

				// Job recovery and unloading wait until the old spooler has finished stopping
				// communication and stopped.
				await Task.WhenAll(stopTask.Task, removeTask.Task).ConfigureAwait(false);

				newSpooler.RunJobRecovery();

				try
				{
					AppDomain.Unload(oldSpooler.Domain);
				}
				catch(CannotUnloadAppDomainException e)
				{
					logger.Warn("Could not unload application domain for old Spooler version after update, stepping over it.");
					logger.Trace(e);
				}

				logger.Info("FlexiSpooler self-update complete.");

				newSpooler = null;
				oldSpooler = null;
			}
			catch(Exception e)
			{
				// Reported as failed even if the swap already happened; the old spooler stays in
				// place only when the failure came before the swap.
				updateCompleted?.SetCompleted(false);
				logger?.Error(e, "FlexiSpooler self-update failed.");
			}
		}

		/// <summary>
		/// Load a Spooler to a new Application Domain.
		/// Which enables unloading and updating in run-time.
		/// </summary>
		/// <param name="version">Version to load.</param>
		/// <returns>A reference to remote instance of the service.</returns>
		private ISpooler LoadSpooler(Version version)
		{
			string domainName = spoolerFolder + version;
			string spoolerAssemblyPath = Path.Combine(string.Format(spoolerPath, version), spoolerAssemblyName);
			logger.Info($"Loading FlexiSpooler application version [{version}] from assembly [{spoolerAssemblyPath}].");
			// The domain's friendly name is "Spooler <version>", which GetNewSpoolerVersion later
			// parses to find the running version.
			AppDomain domain = AppDomain.CreateDomain(domainName, null, assemblyPath, domainName, false);
			ISpooler spooler = (ISpooler)domain.CreateInstanceFromAndUnwrap(spoolerAssemblyPath, "Spooler.Spooler");
			logger.Info($"FlexiSpooler application version [{version}] loaded.");
			return spooler;
		}

		/// <summary>
		/// Get Spooler version of in the directory.
		/// </summary>
		/// <returns>Version of the latest Spooler.</returns>
		/// <exception cref="FileNotFoundException">FlexiSpooler service is not in the assemblies folder.</exception>
		private Version GetNewSpoolerVersion()
		{
			List<Version> versions = GetSpoolerVersions();
			Version newVersion = versions[versions.Count - 1];
			// Rejects equal or older versions, so a repeated trigger does not reload the running
			// version.
			if(newVersion <= GetSpoolerVersion(spooler.Domain.FriendlyName))
			{
				throw new FileNotFoundException("No newer version of FlexiSpooler application was found.");
			}
			return newVersion;
		}

		/// <summary>
		/// Stop the Spooler and unload it's Application Domain.
		/// </summary>
		public void Stop()
		{
			// No spooler is loaded when the start failed before loading it.
			string domainName = spooler?.Domain.FriendlyName;

			if(!isRunning || spooler == null)
			{
				logger.Info($"[{domainName}] Service is not running anymore. No need to stop it.");
				return;
			}
			isRunning = false;

			logger.Info($"[{domainName}] Stopping and unloading.");

			if(!Task.Run(async () =>
			{
				RemoteTask stopComTask = new RemoteTask();
				spooler.StopCommunication(stopComTask, "", null);
				RemoteTask stopTask = new RemoteTask();
				spooler.Stop(stopTask);
				await Task.WhenAll(stopComTask.Task, stopTask.Task).ConfigureAwait(false);
			}).Wait(10000))
			{
				logger.Warn($"[{domainName}] Could not be stopped within 10 seconds, forcing unload.");
			}

			try
			{
				AppDomain.Unload(spooler.Domain);
				logger.Info($"[{domainName}] Unloaded.");
			}
			catch(CannotUnloadAppDomainException e)
			{
				logger.Warn("Could not unload application domain, stepping over it.");
				logger.Trace(e);
			}
		}

		/// <summary>
		/// This method overrides the lifetime lease for the tracking service,
		/// preventing the remoting service from being reclaimed by the system.
		/// </summary>
		/// <returns>Object indicating the tracking lease for the current remoting service.</returns>
		public override object InitializeLifetimeService()
		{
			// A null lease makes this remoted object live for as long as the domain, so calls
			// across domains do not fail once a lease expires.
			return null;
		}
	}
}
