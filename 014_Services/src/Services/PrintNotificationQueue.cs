using System;
using NLog;
using SpoolerInterface;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services
{
	/// <summary>
	/// Queue for callbacks initiated by internal spooler - on Windows server, there can't be IPrintNotifier because it blocks the callback thread, and the spool would freeze.
	/// On Linux the IPrintNotifier must be there because restarting spoolers cause "broken pipe", killing all pending notifications, so notifications are queued.
	/// </summary>
	public class PrintNotificationQueue : MarshalByRefObject, IPrintNotifier
	{
		protected readonly Logger logger;
		private readonly Queue<object> notifications = new Queue<object>();
		bool queuingEnabled = true;
		IPrintNotifier printNotifier;

		public PrintNotificationQueue()
		{
			logger = LogManager.GetLogger(GetType().Name);
		}

		/// <summary>
		/// While queuing, notifications are held and reported as sent. After StopQueuing they go
		/// straight to the real notifier.
		/// </summary>
		public async Task<bool> Send<T>(T printNotification)
		{
			lock (notifications)
			{
				if (queuingEnabled)
				{
					notifications.Enqueue(printNotification);
					return true;
				}
			}
			return await printNotifier.Send(printNotification).ConfigureAwait(false);
		}

		/// <summary>
		/// Send already stored notifications, and stop queuing.
		/// </summary>
		public void StopQueuing(IPrintNotifier notifier)
		{
			// Set before queuing is turned off, so any Send that sees queuing off already has a
			// notifier.
			printNotifier = notifier;
			lock (notifications)
			{
				queuingEnabled = false;
				while (notifications.Count > 0)
				{
					var notification = notifications.Dequeue();
					// Queued notifications are started in order but not awaited, so their results
					// and failures are not observed here.
					printNotifier.Send(notification).ConfigureAwait(false);
				}
			}
		}

		public Task<bool> Start()
		{
			return Task.FromResult(true);
		}

		public void Stop()
		{
		}

		/// <summary>
		/// A null lease keeps this remoted object alive for the life of its application domain.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
