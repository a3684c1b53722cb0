/*
 * Runs an async action on a cron schedule and remembers the last run across restarts. Initialize
 * stores the fields, rewrites and parses the cron rule, then schedules from the time kept in a
 * per-trigger file, or from now if there is no file. A single one-shot timer drives the runs:
 * TriggerInvoked awaits the action, writes the finish time to the file and schedules the next
 * occurrence after it. Nothing is scheduled when the rule is invalid or has no later occurrence,
 * and Dispose stops the timer.
 */
using Contracts;
using NLog;
using Quartz;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace JobStores
{
    public class CronTrigger : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Relative path made of the trigger name plus ".time", so it resolves against the
        /// process's current directory.
        /// </summary>
        private string lastTriggeredFile;
        private string triggerName;
        private Func<Task> triggerAction;
        private Timer cronTimer;
        private CronExpression cron;
        /// <summary>
        /// UTC time of the pending run. TriggerInvoked compares it with the clock because a capped
        /// due time can fire the timer before this time.
        /// </summary>
        private DateTime nextScheduledTime;

        // Largest due time that Timer.Change accepts.
        private static readonly TimeSpan MaxTimerDueTime = TimeSpan.FromMilliseconds(uint.MaxValue - 1);

        /// <summary>
        /// The fields are set before the rule is parsed because the timer callback and the log
        /// lines read them. If the rule is invalid, this returns without scheduling anything.
        /// </summary>
        internal void Initialize(string cronRule, Func<Task> action, string triggerName)
        {
            logger.Debug($"Initializing trigger [{triggerName}] with rule [{cronRule}].");

            this.triggerName = triggerName;
            this.lastTriggeredFile = this.triggerName + ".time";
            this.triggerAction = action;

            if (!Initialize(cronRule))
            {
                return;
            }

            ScheduleNextTrigger(GetLastPersistedTriggerTime());
        }

        private bool Initialize(string cronRule)
        {
            try
            {
                // The timer starts disarmed, with infinite due time and period. Only
                // ScheduleNextTrigger and TriggerInvoked arm it, and each time for a single shot.
                this.cronTimer = new Timer(this.TriggerInvoked, null, Timeout.Infinite, Timeout.Infinite);

                // Each "_/N" step gets a random start below N. For example, "_/15" may become
                // "7/15", so instances with the same rule pick different offsets. A number too
                // large for int throws and is reported as an invalid rule.
                var regex = new Regex(@"_\/(\d+)");
                cronRule = regex.Replace(cronRule, match => new Random().Next(int.Parse(match.Groups[1].Value)) + "/" + match.Groups[1].Value);

                logger.Debug($"Modified cron rule [{cronRule}].");

                this.cron = new CronExpression(cronRule);
                return true;
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"Invalid cron rule [{cronRule}]. Cron trigger will not run.");
                return false;
            }
        }

        /// <summary>
        /// Runs on a timer thread as async void, so an exception from the action is caught and
        /// logged here; the time is still persisted and the next run is scheduled.
        /// </summary>
        private async void TriggerInvoked(object state)
        {
            // A due time longer than the timer allows is split; wait again until the scheduled time.
            var remaining = this.nextScheduledTime - DateTime.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                this.cronTimer?.Change(remaining > MaxTimerDueTime ? MaxTimerDueTime : remaining, Timeout.InfiniteTimeSpan);
                return;
            }

            logger.Debug($"Running trigger [{this.triggerName}].");
            try
            {
                // Because of ConfigureAwait(false), the rest of the callback can run on a
                // thread-pool thread.
                await this.triggerAction().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"Trigger [{this.triggerName}] failed.");
            }

            // The next occurrence is computed from the finish time, not from the scheduled time. A
            // run that outlasts its interval therefore skips the occurrences it overlapped.
            var lastTriggeredTime = DateTime.UtcNow;
            PersistLastTrigger(lastTriggeredTime);
            ScheduleNextTrigger(lastTriggeredTime);
        }

        private void PersistLastTrigger(DateTime lastTriggered)
        {
			try
			{

                // "G" writes a culture-specific date and long time with no zone and no fractions
                // of a second.
                var output = lastTriggered.ToString("G");

				File.WriteAllText(this.lastTriggeredFile, output);
                logger.Debug($"Last triggered time [{lastTriggered}] persisted to file [{this.lastTriggeredFile}].");
			}
			catch (Exception exception)
			{
				logger.Error(exception, $"Persisting last triggered time to file [{this.lastTriggeredFile}] failed.");
			}
		}
        
        private void ScheduleNextTrigger(DateTime lastTriggerTime)
        {
            var nextTriggerTime = GetNextTriggerTime(lastTriggerTime);
            // MinValue is GetNextTriggerTime's sign that no later occurrence exists. In that case
            // the timer stays disarmed.
            if (nextTriggerTime == DateTime.MinValue)
            {
                return;
            }

            // A next time at or before now fires immediately, so a run missed while
            // stopped happens right after restart.
            this.nextScheduledTime = nextTriggerTime;
            var now = DateTime.UtcNow;
            var timeSpan = nextTriggerTime <= now
                ? TimeSpan.Zero
                : nextTriggerTime - now;

            logger.Debug($"Next trigger will run in [{timeSpan}].");

            // Delays beyond the timer limit are capped, and TriggerInvoked re-arms for the rest.
            // For example, a 60-day delay first waits about 49.7 days (uint.MaxValue - 1
            // milliseconds).
            this.cronTimer?.Change(timeSpan > MaxTimerDueTime ? MaxTimerDueTime : timeSpan, Timeout.InfiniteTimeSpan);
		}

        private DateTime GetNextTriggerTime(DateTime lastTriggerTime)
        {
			// Quartz returns null when the expression has no time after the given one, such as a
			// rule limited to years already past.
			DateTimeOffset? nextTriggerTimeOffset = this.cron.GetTimeAfter(lastTriggerTime);
			if (nextTriggerTimeOffset.HasValue)
			{
				return nextTriggerTimeOffset.Value.UtcDateTime;
			}

			logger.Warn("No next trigger is scheduled - trigger stopped. ");
			return DateTime.MinValue;
		}

        private DateTime GetLastPersistedTriggerTime()
        {
            // Without a file the schedule starts from now, so the first run is the next occurrence
            // after startup, not an immediate one.
            if (!File.Exists(this.lastTriggeredFile))
            {
                return DateTime.UtcNow;
            }

            try
            {
                string fileContent = File.ReadAllText(this.lastTriggeredFile);
                // The text carries no zone, so it is read as UTC and returned with Kind Utc,
                // matching the UtcNow values that were written. A stale time gives a next
                // occurrence in the past, which fires at once.
                DateTime loadedTime = DateTime.Parse(fileContent, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                logger.Debug($"Loaded last triggered time [{loadedTime}] from file [{this.lastTriggeredFile}].");
                return loadedTime;
			}
			catch (Exception exception)
			{
				logger.Error(exception, $"Loading last triggered time from file [{this.lastTriggeredFile}] failed, using current time.");
			}
            
            return DateTime.UtcNow;
        }

        public void Dispose()
        {
            // Setting the field to null turns the timer calls in the callback and the scheduler
            // into no-ops after disposal.
            this.cronTimer?.Dispose();
            this.cronTimer = null;
        }
    }
}
