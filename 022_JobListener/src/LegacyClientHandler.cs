/*
 * Receives one print job over a line-based text protocol and writes its data into the job store.
 * Start records the connection and job identity, then begins the asynchronous receive loop and at
 * once returns tasks for initialization and completion. Each line carries a fixed prefix and a
 * "method:parameter" body. Requests beginning with "Get-" are answered, Data messages carry raw or
 * zlib-compressed blocks, and other messages update job attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Common;
using Configuration;
using Contracts;
using JobReceiver;
using JobStores;
using NLog;
using zlib;

namespace JobListener
{
	public class LegacyClientHandler : IHandler
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Every incoming line must begin with this prefix, and every outgoing line gets it.
		/// </summary>
		private const string protocolPrefix = "%%%SafeQ-";
		private const string requestPrefix = "Get-";

		private readonly IReceiveConfiguration receiveConfiguration;
		private readonly IJobStore jobStore;
		private readonly JobInfo jobInfo = new JobInfo();

		private Job job;
		private NetworkStream source;
		private ZOutputStream zip;
		/// <summary>
		/// Completed when the first non-empty data block arrives, after the job store stream has
		/// been created.
		/// </summary>
		private TaskCompletionSource<JobInfo> initializing;
		/// <summary>
		/// Holds the final job size on success. It is null after a cancellation, a timeout, an
		/// error or unterminated data.
		/// </summary>
		private TaskCompletionSource<long?> saving;

		private readonly Dictionary<string, Action<string>> messageHandlers = new Dictionary<string, Action<string>>();
		private readonly Dictionary<string, Func<string, string>> requestHandlers = new Dictionary<string, Func<string, string>>();

		/// <summary>
		/// Set by a Compression message. That message must arrive before the first data block,
		/// because the inflater is created only together with the job.
		/// </summary>
		private bool compression;

		public LegacyClientHandler(IReceiveConfiguration receiveConfiguration, IJobStore jobStore)
		{
			this.receiveConfiguration = receiveConfiguration;
			this.jobStore = jobStore;

			this.jobInfo.SpoolerId = receiveConfiguration.SpoolerId;
		}

		public JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress)
		{
			this.source = source;

			jobInfo.Id = jobId;
			jobInfo.SenderAddress = sourceAddress;

			initializing = new TaskCompletionSource<JobInfo>();
			saving = new TaskCompletionSource<long?>();

			jobInfo.ReceivingStarted = DateTime.UtcNow;

			SetupHandlers();

			// Handle is async void and runs synchronously only up to its first await, so Start
			// returns while reception continues.
			Handle();

			return new JobProcessing(initializing.Task, saving.Task, jobId);
		}

		private void SetupHandlers()
		{
			messageHandlers["Check"] = _ => { };
			messageHandlers["ProtocolLevel"] = _ => { };
			messageHandlers["For"] = name => jobInfo.ReceivedUserName = name;
			// Normalization keeps only characters that are valid in XML.
			messageHandlers["Title"] = title => jobInfo.Title = receiveConfiguration.NormalizeJobTitle
				? title.Where(XmlConvert.IsXmlChar).Aggregate("", (current, ch) => current + ch)
				: title;

			messageHandlers["LP"] = queue => jobInfo.QueueName = queue;
			messageHandlers["Version"] = _ => { };
			messageHandlers["Note"] = _ => { };
			messageHandlers["Domain"] = _ => { };
			messageHandlers["MachineName"] = _ => { };
			messageHandlers["JobID"] = _ => { };
			messageHandlers["Compression"] = compressionFormat => compression = compressionFormat.Equals("ZIP", StringComparison.InvariantCultureIgnoreCase);

			// Replies "Enabled" only when the asked licence type is "Compression".
			requestHandlers["License"] = type => type == "Compression" ? "Enabled" : "Disabled";
			requestHandlers["JobParsing"] = _ => "0";
			requestHandlers["JobStatus"] = _ => "OK";
			requestHandlers["JobSize"] = _ => jobInfo.Size.ToString();
		}

		private async void Handle()
		{
			String[] messageParts;

			bool jobWasCancelled = false;
			try
			{
				bool connectionActive = true;

				// These two handlers are registered here rather than in SetupHandlers because they
				// capture the loop's local flags.
				requestHandlers["ConnectionClose"] = _ =>
				{
					connectionActive = false;
					return "OK";
				};
				messageHandlers["JobStatus"] = status =>
				{
					if (status == "Cancelled")
						jobWasCancelled = true;
					connectionActive = false;
				};

				while (connectionActive)
				{
					var message = await ReceiveMessage().ConfigureAwait(false);
					if (message == null)
						break;

					// The body is split at its first colon only, so the parameter may itself
					// contain colons.
					messageParts = message.Split(new[] { ':' }, 2);
					var method = messageParts[0];
					var parameter = messageParts[1];

					if (method.StartsWith(requestPrefix))
					{
						method = method.Substring(requestPrefix.Length);
						if (requestHandlers.ContainsKey(method))
							await SendMessage(method + ":" + requestHandlers[method](parameter)).ConfigureAwait(false);
						else
							await SendMessage("Unknown:").ConfigureAwait(false);
					}
					else if (method == "Data")
					{
						await SaveJob(parameter).ConfigureAwait(false);
					}
					else if (messageHandlers.ContainsKey(method))
					{
						messageHandlers[method](parameter);
					}
					else
					{
						logger.Warn($"Unexpected [{message}] message received, ignoring it, jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}].");
					}
				
				}

				if (jobWasCancelled)
				{
					logger.Info($"Job was canceled by the user, jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}].");
					return;
				}

				// SaveJob clears job after the "Data:0" marker, so a job that still has data at
				// this point was never terminated.
				if (jobInfo.Size > 0 && job != null)
				{
					logger.Error($"Job was not saved correctly, expected end-of-data marker [Data:0] was not received, jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}], jobStatus=[failed].");
					return;
				}
				saving.SetResult(jobInfo.Size);
			}
			catch (TimeoutException)
			{
				logger.Info("Connection with the client timed out.");
			}
			catch (Exception ex)
			{
				logger.ErrorWithDump(ex, $@"Error during receiving JetDirect job [{jobInfo.Id}]. Rejecting job.", receiveConfiguration.DumpMemoryOnCrash);
			}
			finally
			{
				// Cleanup runs on every path, including the early returns.
				zip?.Dispose();
				job?.Data?.Dispose();

				// Completes saving with null when SetResult was not reached. It has no effect
				// after a successful SetResult.
				saving.TrySetResult(null);
			}
		}

		private async Task<string> ReceiveMessage()
		{
			var message = await ReadLine().ConfigureAwait(false);
			if (message == null)
				return null;

			if (!message.StartsWith(protocolPrefix))
				throw new LprException($"Invalid JetDirect message [{message}] received.");

			logger.Trace($"Received JetDirect message=[{message}], jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}].");
			return message.Substring(protocolPrefix.Length);
		}

		/// <summary>
		/// Reads until "\n", drops every "\r" and decodes the bytes as UTF-8. It returns null when
		/// the stream ends, even in the middle of a line.
		/// </summary>
		private async Task<string> ReadLine()
		{
			var line = new List<byte>();
			while (true)
			{
				var b = await ReadByte().ConfigureAwait(false);

				if (!b.HasValue)
					return null;

				if (b == '\n')
					return Encoding.UTF8.GetString(line.ToArray());

				if (b == '\r')
					continue;

				line.Add(b.Value);
			}
		}

		private async Task<byte?> ReadByte()
		{
			var buffer = new byte[1];

			var reading = source.ReadAsync(buffer, 0, 1);
			// Before reports whether the read finished within WaitForDataTimeout milliseconds. If
			// it did not, the resulting TimeoutException ends Handle and is logged at Info level.
			if (!await reading.Before(receiveConfiguration.WaitForDataTimeout).ConfigureAwait(false))
				throw new TimeoutException($"Could not read from network connection for {receiveConfiguration.WaitForDataTimeout} ms, discarding job.");

			// A read of zero bytes means the peer closed the connection.
			return reading.Result > 0 ? buffer[0] : (byte?) null;
		}

		private Task SendMessage(string message)
		{
			var data = Encoding.UTF8.GetBytes(protocolPrefix + message + "\n");
			logger.Trace($"Sending JetDirect message=[{message}], jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}].");
			// Flushes only after the write has completed, and the returned task finishes when the
			// flush does.
			return source
				.WriteAsync(data, 0, data.Length)
				.ContinueWith(_ => source.FlushAsync())
				.Unwrap();
		}

		private async Task SaveJob(String dataSize)
		{
			// A non-numeric size throws here, and the general handler in Handle rejects the job.
			var size = Int32.Parse(dataSize);

			if (size == 0)
			{
				await jobStore.Save(jobInfo.Id, jobInfo).ConfigureAwait(false);
				logger.Debug($"Saving data file to job store finished successfully, jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}], size=[{jobInfo.Size}], jobStatus=[saved].");
				// The inflater writes into the job data, so it is closed first.
				zip?.Dispose();
				zip = null;
				job?.Data.Dispose();
				job = null;
				return;
			}

			logger.Trace($"Saving job data block, jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}], size=[{size}].");

			// The job, its store stream and the optional inflater are created at the first
			// non-empty block. This is also where initializing is completed.
			if (job == null)
			{
				job = new Job(jobInfo, jobStore.Create(jobInfo.Id));
				if (compression)
					zip = new ZOutputStream(job.Data);
				initializing.SetResult(jobInfo);
			}

			long copied = compression ? await UnzipChunk(size).ConfigureAwait(false)
			                          : await source.Copy(job.Data, receiveConfiguration.BufferSize, size, TimeSpan.FromMilliseconds(receiveConfiguration.WaitForDataTimeout)).ConfigureAwait(false);

			// For compressed jobs, copied counts compressed bytes read from the network, not the
			// inflated bytes written.
			if (copied != size)
				throw new InvalidOperationException($"Job was not saved correctly, expected data block size [{size}], actual [{copied}] jobId=[{jobInfo.Id}], senderAddress=[{jobInfo.SenderAddress}], jobStatus=[failed].");
			// Records the length of the stored data, which is the inflated length for compressed
			// jobs. Get-JobSize reports this value.
			jobInfo.Size = job.Data.Length;
		}

		public async Task<int> UnzipChunk(int size)
		{
			var data = new byte[receiveConfiguration.BufferSize];
			var bytesUnzipped = 0;

			while (bytesUnzipped < size)
			{
				// Never asks for more than the remaining block size, so bytes of the next protocol
				// line are not consumed. Example: size 10000 with a 4096 buffer reads 4096, 4096
				// and then 1808.
				var reading = source.ReadAsync(data, 0, Math.Min(receiveConfiguration.BufferSize, size - bytesUnzipped));
				if (!await reading.Before(receiveConfiguration.WaitForDataTimeout).ConfigureAwait(false))
					throw new TimeoutException();

				var read = reading.Result;
				// A closed connection ends the loop early. SaveJob then sees fewer bytes than
				// announced and throws.
				if (read == 0)
					break;

				zip.Write(data, 0, read);
				bytesUnzipped += read;
			}
			return bytesUnzipped;
		}
	}
}
