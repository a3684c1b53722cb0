/*
 * Starts update detection from two sources: the update downloader, when the updater is enabled,
 * and a file trigger watching the folder of the running assembly. Both receive the private
 * TriggerUpdate wrapper, which forwards to the caller's callback and disposes both sources once a
 * task it was given reports success. A runtime change of the Enabled setting starts or stops the
 * downloader, reusing the version and path stored by Initialize.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Common;
using Configuration;
using NLog;

namespace Spooler
{
    public class UpdateTrigger : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private FileTrigger fileTrigger;
        private IUpdateDownloader updateDownloader;
        private readonly IUpdaterConfiguration updaterConfiguration;

        private Action<SpoolerInterface.RemoteTask> triggerUpdate;
        private string version;
        private string spoolerServicePath;

        public UpdateTrigger(FileTrigger fileTrigger, IUpdateDownloader updateDownloader, IUpdaterConfiguration updaterConfiguration)
        {
            this.fileTrigger = fileTrigger;
            this.updateDownloader = updateDownloader;
            this.updaterConfiguration = updaterConfiguration;

            this.updaterConfiguration.ConfigurationChanged += this.ConfigurationChanged;
        }

        /// <summary>
        /// Only a change that includes the Enabled key matters; if it arrives before Initialize,
        /// the downloader gets null version and path.
        /// </summary>
        private void ConfigurationChanged(string[] changedValues)
        {
            var key = this.updaterConfiguration.GetKey("Enabled");

            var isCurrentKeyFound = changedValues.Contains(key);

            if (isCurrentKeyFound)
            {
                if (this.updaterConfiguration.Enabled)
                {
                    this.updateDownloader.Initialize(this.version, this.spoolerServicePath, this.TriggerUpdate);
                }
                else
                {
                    // The downloader is disposed but kept, so enabling again can initialize it
                    // anew.
                    this.updateDownloader.Dispose();
                }
            }
        }

        public bool Initialize(string version, string spoolerServicePath, Action<SpoolerInterface.RemoteTask> triggerUpdate)
        {
            this.version = version;
            this.spoolerServicePath = spoolerServicePath;
            this.triggerUpdate = triggerUpdate;
            if (updaterConfiguration.Enabled)
            {
                updateDownloader.Initialize(version, spoolerServicePath, TriggerUpdate);
            }
            // The result reflects only the file trigger; the downloader's start is not reported
            // here.
            return InitializeFileTrigger();
        }

        private bool InitializeFileTrigger()
        {
            var assemblyIncludingPath = Assembly.GetExecutingAssembly().Location;
            var folderWithSpoolerNameOrPath = Path.GetDirectoryName(assemblyIncludingPath);
            if (!fileTrigger.Initialize(TriggerUpdate, folderWithSpoolerNameOrPath, FileTriggerId.Update))
            {
                return false;
            }

            logger.Info($"Watching folder [{folderWithSpoolerNameOrPath}] for file [{FileTrigger.TriggerFilenames[FileTriggerId.Update]}] to signal need for update.");
            return true;

        }

        private void TriggerUpdate(SpoolerInterface.RemoteTask updateCompleted)
        {
            // The lock covers only scheduling the task; the callback and the await run outside it.
            lock (this)
            {
                Task.Run(async () =>
                {
                    triggerUpdate.Invoke(updateCompleted);
                    // The trigger file hands no task: its outcome is not known here.
                    if (updateCompleted != null && await updateCompleted.Task.ConfigureAwait(false))
                    {
                        // A successful update stops both sources so no further update is
                        // triggered.
                        Dispose();
                    }
                });
            }
        }

        /// <summary>
        /// Fields are nulled after disposal, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            fileTrigger?.Dispose();
            fileTrigger = null;
            updateDownloader?.Dispose();
            updateDownloader = null;
        }
    }
}
