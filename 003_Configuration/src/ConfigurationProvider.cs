/*
 * Merges a local JSON settings file with key/value settings fetched from a remote provider into
 * one case-insensitive dictionary, whose entries keep the local and remote values apart.
 * InitializeLocalConfiguration must run first, since every later step reads or extends
 * Configuration. InitializeRemoteConfiguration then downloads the remote values or, if that fails,
 * falls back to an encrypted copy saved by an earlier successful download, and starts a timer.
 * Each tick calls UpdateConfiguration, which downloads again, records the keys whose remote value
 * changed, saves the new copy and raises ConfigurationChanged with those keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Newtonsoft.Json;
using NLog;

namespace Configuration
{
	public class ConfigurationProvider : IConfigurationProvider, IConfigurationChangeNotifier
	{
        const string spoolerIdKey = "spoolerId";
        const string remoteConfigurationFile = "configuration.bin";
        /// <summary>
        /// TimeSpan.Parse reads this as hours:minutes:seconds, giving 15 minutes unless the
        /// configuration supplies its own interval.
        /// </summary>
        const string defaultUpdateInterval = "0:15:0";
        const string updateIntervalKey = "configurationUpdateInterval";

		protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

		bool remoteConfigurationInitialized;
		Timer configurationUpdater;

		string configurationPath = "spooler.config";

        IRemoteConfigurationProvider remoteConfigurationProvider;

        public IDictionary<string, ConfigurationValue> Configuration { get; private set; }

        public Dictionary<string, string> RemoteConfiguration { get; private set; }

        public Action<string[]> ConfigurationChanged { get; set; }

        /// <summary>
        /// The path is relative to the working directory. When the file is missing there it is
        /// tried two levels up, and if that also fails the read below throws. Returns true whenever
        /// it completes.
        /// </summary>
        public bool InitializeLocalConfiguration()
        {
            logger.Debug("Initializating configuration.");

            if (!File.Exists(configurationPath))
            {
                configurationPath = "../../" + configurationPath;
            }

			var localConfiguration = GetLocalConfiguration();
            // Keys compare ignoring case, so lookups such as spoolerId match any casing. Two file
            // keys that differ only in case make ToDictionary throw.
            Configuration = localConfiguration.ToDictionary(x => x.Key, x => new ConfigurationValue { Local = x.Value }, StringComparer.OrdinalIgnoreCase);

            return true;
		}

		Dictionary<string, object> GetLocalConfiguration()
		{
            logger.Debug("Deserializing local configuration.");

			// Backslashes are doubled before parsing so that hand-written Windows paths survive:
			// the file text C:\temp becomes the JSON literal C:\\temp, which parses back to
			// C:\temp.
			var localConfiguration = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(configurationPath).Replace(@"\", @"\\"));
			ValidateSpoolerId(localConfiguration);

			return localConfiguration;
		}

		/// <summary>
		/// A value that is missing, empty or not a string counts as undefined. In that case a new
		/// GUID is stored in the dictionary passed in, so the caller sees it, and the whole file is
		/// rewritten.
		/// </summary>
		private void ValidateSpoolerId(Dictionary<string, object> configuration)
        {
            if (configuration.ContainsKey(spoolerIdKey) && !string.IsNullOrEmpty(configuration[spoolerIdKey] as string))
            {
                return;
            }

			var generatedGuid = Guid.NewGuid().ToString();
			logger.Debug($"Guid is not defined. Generated new one [{generatedGuid}].");

			configuration[spoolerIdKey] = generatedGuid;
			var serializedConfiguration = JsonConvert.SerializeObject(configuration, Formatting.Indented);
			// Written back in the raw form that reading expects: each backslash is doubled again on read.
			File.WriteAllText(configurationPath, serializedConfiguration.Replace(@"\\", @"\"));
		}

		/// <summary>
		/// The early return applies only after a successful download, since GetRemoteConfiguration
		/// is the sole place that sets remoteConfigurationInitialized.
		/// </summary>
		public async Task InitializeRemoteConfiguration(IRemoteConfigurationProvider remoteConfigurationProvider)
		{
			if (remoteConfigurationInitialized)
			{
				return;
			}

			this.remoteConfigurationProvider = remoteConfigurationProvider;
            var startSuceeded = await this.remoteConfigurationProvider.Start().ConfigureAwait(false);

            // Because of short-circuiting, no download is tried when Start fails or the provider
            // is offline. Any of the three failures falls back to the persisted copy.
            if (!startSuceeded || this.remoteConfigurationProvider.OfflineMode || !await GetRemoteConfiguration().ConfigureAwait(false))
            {
                logger.Info("Using persisted configuration: cannot download actual values from controller.");

                LoadPersistedConfiguration();
            }

			// A local interval wins over a remote one, and both fall back to 15 minutes; for
			// example, a null Local and a Remote of "0:5:0" give five minutes.
			var updateInterval = TimeSpan.Parse(Configuration.ContainsKey(updateIntervalKey) ? (string)(Configuration[updateIntervalKey].Local ?? Configuration[updateIntervalKey].Remote) ?? defaultUpdateInterval : defaultUpdateInterval);
			// Due time and period are both the interval, so the first refresh comes one interval
			// after start, which is 900000 ms for the default.
			configurationUpdater = new Timer(async _ => { await UpdateConfiguration().ConfigureAwait(false); }, null, (int)updateInterval.TotalMilliseconds, (int)updateInterval.TotalMilliseconds);
		}

        /// <summary>
        /// This method may fail only at the first attempt, if controller is down, for example.
        /// </summary>
        async Task<bool> GetRemoteConfiguration()
        {
            logger.Info("Requesting remote spooler configuration for the first time.");

            RemoteConfiguration = await remoteConfigurationProvider.GetConfiguration().ConfigureAwait(false);
            if (RemoteConfiguration == null)
            {
                return false;
            }

            logger.Info("Remote spooler configuration sucessfully downloaded.");

            ApplyRemoteConfiguration();
            await PersistRemoteConfiguration().ConfigureAwait(false);

            remoteConfigurationInitialized = true;
            LogConfiguration();
            return true;
        }

        /// <summary>
        /// Loads configuration from file
        /// </summary>
        void LoadPersistedConfiguration()
        {
            if (!File.Exists(remoteConfigurationFile))
            {
                logger.Info($"No persisted remote configuration file [{remoteConfigurationFile}] found.");
                return;
            }

            try
            {
                var encryptBytes = File.ReadAllBytes(remoteConfigurationFile);
                RemoteConfiguration = BinarySerializer.Deserialize<Dictionary<string, string>>(DesCryptography.Decrypt(encryptBytes));

                // The saved values are merged only when offlinePrintEnabled is exactly "true";
                // otherwise RemoteConfiguration is set but not applied. A missing key, bad
                // ciphertext or bad JSON is caught and logged.
                if (RemoteConfiguration["offlinePrintEnabled"] == "true")
                    ApplyRemoteConfiguration();
            }
            catch (Exception e)
            {
                logger.Error(e, $"Could not load persisted configuration from file [{remoteConfigurationFile}].");
            }
        }

        /// <summary>
        /// Locks on the dictionary's SyncRoot while merging. A remote value replaces only Remote
        /// and leaves Local untouched, and keys unknown locally are added with Remote alone.
        /// </summary>
        void ApplyRemoteConfiguration()
        {
            lock (((IDictionary)Configuration).SyncRoot)
            {
                foreach (var remote in RemoteConfiguration)
                {
                    if (Configuration.ContainsKey(remote.Key))
                    {
                        Configuration[remote.Key].Remote = remote.Value;
                    }
                    else
                    {
                        Configuration.Add(remote.Key, new ConfigurationValue { Remote = remote.Value });
                    }
                }
            }

            ApplyHttpsSecurity();
        }

        void ApplyHttpsSecurity()
        {
            if (Configuration.ContainsKey("calverexHttpsSecurityProtocols"))
            {
                // Sets the process-wide ServicePointManager protocols, which apply to every later
                // HTTPS connection opened through it, not only those to the remote provider.
                ServicePointManager.SecurityProtocol = SecurityProtocolsHelper.Parse(Configuration["calverexHttpsSecurityProtocols"]);
            }
        }

        /// <summary>
        /// Stores the remote values as JSON, DES-encrypted, and overwrites any earlier file.
        /// Failures are only logged, so callers continue with the values already in memory.
        /// </summary>
        async Task PersistRemoteConfiguration()
        {
            try
            {
                logger.Debug($"Persisting remote configuration to file [{remoteConfigurationFile}].");

                var serialized = BinarySerializer.Serialize(RemoteConfiguration);
                var encryptBytes = DesCryptography.Encrypt(serialized);

                using (var remoteFile = File.Create(remoteConfigurationFile))
                {
                    await remoteFile.WriteAsync(encryptBytes, 0, encryptBytes.Length).ConfigureAwait(false);
                    logger.Debug($"Remote configuration successfully persisted.");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"Could not persist remote configuration to file [{remoteConfigurationFile}].");
            }
        }

        /// <summary>
        /// When intersectionKeys is null every entry is logged; otherwise only the listed keys are
        /// logged, sorted by key. Shared-folder credential entries hold user|password remotely, and
        /// only the user part is shown, so "u|p" logs as u|******.
        /// </summary>
        void LogConfiguration(List<string> intersectionKeys = null)
        {
            var formattedConfiguration = "\n[KEY: LOCAL | REMOTE]";

            foreach (var keyValue in Configuration.Where(keyValue => intersectionKeys == null || intersectionKeys.Contains(keyValue.Key)).OrderBy(c => c.Key))
            {
                var key = keyValue.Key.ToLower();
                if (key.Contains("replicationsharedfoldercredentials") && !string.IsNullOrEmpty(keyValue.Value.Remote as string))
                {
                    var username = ((string)keyValue.Value.Remote).Split('|')[0];
                    formattedConfiguration += $"\n[{keyValue.Key}: - | {username}|******]";
                }
                else
                {
                    formattedConfiguration += $"\n[{keyValue.Key}: {keyValue.Value.Local ?? "-"} | {keyValue.Value.Remote ?? "-"}]";
                }
            }

            logger.Info($"CALVEREX configuration:{formattedConfiguration}");
        }

        public async Task UpdateConfiguration()
        {
            // Skipped while offline. A failed or null download leaves the previous
            // RemoteConfiguration and the dictionary unchanged.
            if (remoteConfigurationProvider.OfflineMode)
            {
                logger.Debug("Not updating configuration because in offline mode.");
                return;
            }

            logger.Debug("Downloading remote configuration to verify it's relevance.");

            try
            {
                var differencesFound = new List<string>();

                var remoteConfiguration = await remoteConfigurationProvider.GetConfiguration().ConfigureAwait(false);

                if(remoteConfiguration == null)
                {
                    logger.Debug("Unable to update configuration from controller: cannot download.");
                    return;
                }

                RemoteConfiguration = remoteConfiguration;

                foreach (var remote in RemoteConfiguration)
                {
                    if (Configuration.ContainsKey(remote.Key))
                    {
                        // Values are compared as strings. Keys dropped from the new download are
                        // neither removed nor reported, and they keep their old Remote value.
                        if ((string)Configuration[remote.Key].Remote != remote.Value)
                        {
                            differencesFound.Add(remote.Key);
                            Configuration[remote.Key].Remote = remote.Value;
                        }
                    }
                    else
                    {
                        differencesFound.Add(remote.Key);
                        Configuration[remote.Key] = new ConfigurationValue { Remote = remote.Value };
                    }
                }

                // Persisting, logging, the protocol update and the notification run only when at
                // least one key changed, and subscribers receive exactly the changed keys.
                if (differencesFound.Count > 0)
                {
                    logger.Debug($"Configuration updated. Found [{differencesFound.Count}] differences.");

                    await PersistRemoteConfiguration().ConfigureAwait(false);
                    LogConfiguration(differencesFound);
                    ApplyHttpsSecurity();
                    ConfigurationChanged?.Invoke(differencesFound.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Every exception is handled here, because this method runs from the timer
                // callback.
                logger.Warn($"Unable to automatically download remote configuration due to [{ex.Message}].");
            }
        }

		public void Stop()
		{
			// Setting the field to null lets a repeated Stop skip the timer. The remote provider
			// is null if InitializeRemoteConfiguration never ran.
			configurationUpdater?.Dispose(1000);
			configurationUpdater = null;
			remoteConfigurationProvider?.Stop();
		}
    }
}
