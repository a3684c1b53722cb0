namespace HttpServer
{
    using System.Web.Http.ExceptionHandling;
    using NLog;

    /// <summary>
    /// Logs unhanded exceptions.
    /// </summary>
    public sealed class UnhandledExceptionLogger : ExceptionLogger
    {
        /// <summary>
        /// Any exception Web API does not handle reaches this logger.
        /// </summary>
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Logs unhanded exception then calls base and passes execution for remaining exception loggers.
        /// </summary>
        /// <param name="context">Exception logger context.</param>
        public override void Log(ExceptionLoggerContext context)
        {
            this.logger.Error(context.Exception, "An unhandled exception occurred.");
            // Base is called so remaining exception loggers still run.
            base.Log(context);
        }
    }
}
