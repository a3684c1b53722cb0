using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Configuration;
using NLog;
using Quartz;

namespace JobStores
{
    /// <summary>
    /// Works regularly to delete unneeded files from JobStore folders.
    /// </summary>
    public class JobCleaner : IJobCleaner
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Job list data provider.
        /// </summary>
        private readonly IJobListProvider jobListProvider;

        /// <summary>
        /// This timer checks job stores state and cleans them if required.
        /// </summary>
        private CronTrigger trigger;

        /// <summary>
        /// JobStore.
        /// </summary>
        private readonly IJobStore jobStore;

        /// <summary>
        /// Jobstore configuration.
        /// </summary>
        private readonly IJobStoreConfiguration jobStoreConfiguration;

        /// <summary>
        /// Service configuration provider.
        /// </summary>
        private readonly ILocationConfiguration locationConfiguration;

        /// <summary>
        /// Indicates whether this instance is initialized.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Name of the clear job trigger.
        /// </summary>
        private const string triggerName = "cleaner";

        /// <summary>
        /// Initializes a new instance of the <see cref="JobCleaner"/> class.
        /// </summary>
        public JobCleaner(IJobListProvider jobListProvider, CronTrigger trigger, IJobStore jobStore, IJobStoreConfiguration jobStoreConfiguration, ILocationConfiguration locationConfiguration)
        {
            this.jobListProvider = jobListProvider;
            this.trigger = trigger;
            this.jobStore = jobStore;
            this.jobStoreConfiguration = jobStoreConfiguration;
            this.locationConfiguration = locationConfiguration;
            jobStoreConfiguration.ConfigurationChanged += ConfigurationChanged;
        }

        /// <summary>
        /// On configuration changed.
        /// </summary>
        private void ConfigurationChanged(string[] changedValues)
        {
            var key = jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.SpoolerCleanerSchedule));
            if (changedValues.Contains(key))
            {
                // Only a change to the cleaner schedule re-initializes the trigger; other
                // configuration changes leave the running schedule untouched.
                this.trigger.Initialize(jobStoreConfiguration.SpoolerCleanerSchedule, this.CleanAll, triggerName);
            }
        }

        /// <summary>
        /// Initializes job cleaner.
        /// </summary>
        public async Task<bool> Initialize()
        {
            if (initialized)
            {
                return true;
            }

            this.trigger.Initialize(jobStoreConfiguration.SpoolerCleanerSchedule, this.CleanAll, triggerName);
            // The instance counts as initialized only once the provider starts, so a failed start
            // lets a later call retry; the trigger is already scheduled by then and is set up
            // again on retry.
            return initialized = await jobListProvider.Start().ConfigureAwait(false);
        }

        /// <summary>
        /// Cleans the job stores.
        /// </summary>
        private async Task CleanAll()
        {
            // Non-spooling locations keep no job files to compare, so each scheduled run returns
            // early; the check is made on every run so a location change takes effect without
            // rescheduling.
            if (!locationConfiguration.Current.Spooling)
            {
                logger.Trace("Current location is non-spooling, skipping JobStore folder cleaning this time.");
                return;
            }

            // A null SPOC id skips the job list request, so an unknown controller never leads to
            // deleting files.
            var spocId = await jobListProvider.GetSpocId().ConfigureAwait(false);
            var jobList = spocId == null ? null : await jobListProvider.GetJobList(spocId).ConfigureAwait(false);
            // A null list means the server could not be reached; cleaning against it would treat
            // every stored job as unneeded, so the run is skipped and retried on the next trigger.
            if (jobList == null)
            {
                logger.Debug("Server is not available, skipping JobStore folder cleaning this time.");
                return;
            }

            try
            {
                logger.Debug($"JobStore folder is being cleaned. {Performance.LogInfo()}.");
                await this.jobStore.Clean(jobList, spocId).ConfigureAwait(false);
                logger.Debug($"JobStore folder was just cleaned. {Performance.LogInfo()}.");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the scheduled trigger keeps firing;
                // leftover files are removed on a later run.
                logger.Error(ex, "Problem occurred during cleaning jobstore. Jobs will be cleaned next time.");
            }
        }

        /// <summary>
        /// Gets the SPOC id.
        /// </summary>
        /// <returns>SPOC id.</returns>
        public Task<string> GetSpocId()
        {
            return jobListProvider.GetSpocId();
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            // The trigger is nulled after disposal so a second Dispose call does not dispose it
            // twice.
            this.trigger?.Dispose();
            this.trigger = null;
            jobListProvider.Stop();
        }
    }
}
