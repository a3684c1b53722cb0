namespace HttpServer
{
    using System.Net.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Filters;
    using Logging;
    using NLog;

    /// <summary>
    /// Provides actions which should be performed on http request before and after handling.
    /// </summary>
    public sealed class ActivityActionFilterAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Action which should be performed before handling http action.
        /// </summary>
        /// <param name="actionContext">Http request context against which executed against.</param>
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            logger.Trace($"Http request received [{actionContext.ActionDescriptor.ActionName}], switching context.");
            // The scope is stored in the OWIN environment so that OnActionExecuted can find and
            // dispose the same instance for this request.
            actionContext.Request.GetOwinEnvironment()[activityScopeKey] = new ActivityScope();
            base.OnActionExecuting(actionContext);
        }

        /// <summary>
        /// Action which should be performed after handling http action.
        /// </summary>
        /// <param name="actionExecutedContext">Http request context against which executed against.</param>
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            // Base runs first so the scope stays open for any work the base filter does on the
            // response.
            base.OnActionExecuted(actionExecutedContext);
            logger.Trace($"Http request handling finished [{actionExecutedContext.ActionContext.ActionDescriptor.ActionName}], switching context.");
            ((ActivityScope)actionExecutedContext.Request.GetOwinEnvironment()[activityScopeKey]).Dispose();
        }

        /// <summary>
        /// Key shared by both overrides; renaming it on one side only would make the cast after the
        /// action fail.
        /// </summary>
        private const string activityScopeKey = "ActivityScope";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
