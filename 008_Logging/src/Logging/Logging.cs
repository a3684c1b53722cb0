/*
 * Keeps an ambient correlation activity id in Trace.CorrelationManager and makes it available to
 * NLog layouts as ${activityId}. ActivityScope sets a given or new id when created and puts back
 * the earlier id on Dispose, logging each switch at Trace level. Nested scopes should be disposed
 * in reverse order so each one restores the id that came before it. Wrap pairs a payload with the
 * id current at the time of the call.
 */
namespace Logging
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using NLog;
    using NLog.LayoutRenderers;

    public class ActivityIdWrapper<T>
    {
        public Guid ActivityId;
        public T Payload;
    }

    [LayoutRenderer("activityId")]
    public class ActivityIdLayoutRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(Trace.CorrelationManager.ActivityId);
        }
    }

    public sealed class ActivityScope : IDisposable
    {
        private readonly Guid oldGuid;

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null activityId gets a fresh Guid. The earlier id is saved first so Dispose can
        /// restore it.
        /// </summary>
        public ActivityScope(Guid? activityId = null)
        {
            this.oldGuid = Trace.CorrelationManager.ActivityId;

            this.ActivityId = activityId ?? Guid.NewGuid();

            Trace.CorrelationManager.ActivityId = this.ActivityId;

            this.LogWithProperCallSite($"Switching to current activityId from [{this.oldGuid}].");
        }

        /// <summary>
        /// Joins another scope's activity; Dispose restores whatever id was current here, not that
        /// scope's saved id.
        /// </summary>
        public ActivityScope(ActivityScope activityScope)
            : this(activityScope.ActivityId)
        {
        }

        public Guid ActivityId { get; }

        public static Guid CurrentActivityId => Trace.CorrelationManager.ActivityId;

        public static ActivityIdWrapper<TPayload> Wrap<TPayload>(TPayload payload)
        {
            return new ActivityIdWrapper<TPayload>
            {
                ActivityId = CurrentActivityId,
                Payload = payload
            };
        }

        public void Dispose()
        {
            this.LogWithProperCallSite($"Switching current activityId back to [{this.oldGuid}].");

            Trace.CorrelationManager.ActivityId = this.oldGuid;
        }

        private void LogWithProperCallSite(string message)
        {
            var logEvent = new LogEventInfo(LogLevel.Trace, this.logger.Name, message);
            // Passing typeof(ActivityScope) makes NLog report the caller of ActivityScope as call
            // site.
            this.logger.Log(typeof(ActivityScope), logEvent);
        }
    }

    public static class ActivityLogging
    {
        public static void SetupActivityIdLayout()
        {
            NLog.Config.ConfigurationItemFactory.Default.LayoutRenderers
                .RegisterDefinition("activityId", typeof(ActivityIdLayoutRenderer));
        }
    }
}
