/*
 * Registers Ymq service handlers whose incoming messages arrive wrapped in ActivityIdWrapper, so
 * the sender's activity id is restored while the handler runs. Both overloads unwrap Payload
 * inside an ActivityScope built from the wrapper's ActivityId, and that scope is disposed once the
 * handler finishes.
 */
using System;
using System.Threading.Tasks;
using Logging;
using NLog;
using Ymq;

namespace DesktopInterface
{
    internal static class ServicesExtensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static void RegisterWithRemoteActivityId<TMessage>(this IServices services, string service, Action<TMessage> handleMessage)
        {
            services.Register<ActivityIdWrapper<TMessage>>(service,
                x =>
                {
                    // The scope is disposed when the handler returns or throws, which ends the
                    // remote activity id for this message.
                    using (new ActivityScope(x.ActivityId))
                    {
                        logger.Trace($"ActivityId has been set based on remote request for service [{service}].");
                        handleMessage.Invoke(x.Payload);
                    }
                });
        }

        public static void RegisterWithRemoteActivityId<TRequest, TReply>(this IServices services, string service, Func<TRequest, Task<TReply>> handleRequest)
        {
            services.Register<ActivityIdWrapper<TRequest>, TReply>(service,
                async x =>
                {
                    using (new ActivityScope(x.ActivityId))
                    {
                        logger.Trace($"ActivityId has been set based on remote request for service [{service}].");
                        // The handler is awaited inside the using block, so the scope stays active
                        // for the whole asynchronous handler and not only until its first await.
                        return await handleRequest.Invoke(x.Payload).ConfigureAwait(false);
                    }
                });
        }
    }
}
