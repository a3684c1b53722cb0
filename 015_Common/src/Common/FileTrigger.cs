/*
 * Lets processes signal each other through the file system. CreateTriggerFile writes the fixed
 * file name for a trigger id into a folder. A FileTrigger watching that folder reacts to the
 * file's creation by deleting it and calling the registered callback with null. Initialize must
 * run before any event can arrive, and Dispose stops the watching.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using NLog;
using SpoolerInterface;

namespace Common
{
    public class FileTrigger : IDisposable
    {
        private FileSystemWatcher watcher;

        private Action<RemoteTask> triggered;

        private FileTriggerId triggerId;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public virtual bool Initialize(Action<RemoteTask> triggered, string path, FileTriggerId triggerId)
        {
            this.triggerId = triggerId;
            this.triggered = triggered;

            // The filter is the exact file name for this id, so only that file raises events; an
            // id missing from TriggerFilenames throws KeyNotFoundException.
            watcher = new FileSystemWatcher(path, TriggerFilenames[triggerId])
            {
                NotifyFilter = NotifyFilters.FileName
            };

            watcher.Created += OnCreated;
            watcher.EnableRaisingEvents = true;

            logger.Debug($@"Watching folder [{watcher.Path}] for file [{watcher.Filter}] to signal action [{this.triggerId}].");
            return true;
        }

        private void OnCreated(object source, FileSystemEventArgs e)
        {
            logger.Debug($@"Trigger [{triggerId}] has been fired for folder [{watcher.Path}] and file [{watcher.Filter}]");
            // If the delete fails, the failure is logged and the callback is still invoked.
            try
            {
                // Removing the file lets the next CreateTriggerFile create it anew and fire
                // Created again, instead of overwriting an existing file.
                File.Delete(e.FullPath);
                logger.Debug($@"Deleted file [{watcher.Filter}] used to trigger [{triggerId}].");
            }
            catch (IOException ex)
            {
                logger.Warn(ex, $@"Could not delete file [{e.FullPath}] used to trigger [{triggerId}].");
            }
            triggered(null);
        }

        /// <summary>
        /// Maps each trigger id to the file name both sides use; only RestartService and Update are
        /// listed.
        /// </summary>
        public static IReadOnlyDictionary<FileTriggerId, string> TriggerFilenames = new ReadOnlyDictionary<FileTriggerId, string>(new Dictionary<FileTriggerId, string>
        {
            { FileTriggerId.RestartService, "restart.txt" },
            { FileTriggerId.Update, "update.txt" }
        });

        public virtual void Dispose()
        {
            // Repeated calls, or a call before Initialize, return here because watcher is null.
            if (watcher == null)
            {
                return;
            }

            watcher.Dispose();
            logger.Debug($@"Trigger [{triggerId}] for folder [{watcher.Path}] and file [{watcher.Filter}] has been removed.");
            watcher = null;
        }

        public static void CreateTriggerFile(string path, FileTriggerId triggerId)
        {
            // The content is the local time in sortable format; FileTrigger never reads it, since
            // only the file's creation matters.
            File.WriteAllText(Path.Combine(path, TriggerFilenames[triggerId]), $@"{DateTime.Now:s}{Environment.NewLine}");
        }
    }
}
