/*
 * Produces a base64 job preview, rendering it first if the job store does not hold one yet. 3D
 * jobs have their preview extracted by jobAnalyzer3D; other jobs are streamed into an external
 * ParserProcess.exe through its standard input, with the store path passed on its command line.
 * Waits are raced against the cancellation task. A disabled resolution, an unparsable job, an
 * interrupted load or a preview still missing after rendering yields null, while a missing job or
 * a failed 2D render throws ApplicationException.
 */
using System.Threading.Tasks;
using NLog;
using System;

using Contracts;
using Configuration;
using JobStores;
using Common;
using System.IO;
using System.Linq;
using System.Reflection;
using JobReceiver;
using Logging;

namespace Services
{
	class PreviewRenderer : IPreviewRenderer
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IJobStore jobStore;
		private readonly IConfiguration configuration;
		private readonly IJobStoreConfiguration jobStoreConfiguration;
		private readonly IJobAnalyzer3D jobAnalyzer3D;

		public PreviewRenderer(IJobStore jobStore, IConfiguration configuration, IJobStoreConfiguration jobStoreConfiguration,
			IReceiveConfiguration reciReceiveConfiguration, IJobAnalyzer3D jobAnalyzer3D)
		{
			this.jobStore = jobStore;
			this.configuration = configuration;
			this.jobStoreConfiguration = jobStoreConfiguration;
			this.jobAnalyzer3D = jobAnalyzer3D;
		}

		public async Task<JobPreview> GetPreviewInBase64(Guid jobId, Task cancellation)
		{
			if (configuration.PreviewResolution == Resolution.None)
			{
				logger.Warn($"Cannot generate preview of job [{jobId}]. Rendering is disabled in configuration.");
				return null;
			}
			var loadingInfo = jobStore.Load<JobInfo>(jobId);
			// When loading does not finish before cancellation, null is returned and Result is
			// never read.
			if (!await loadingInfo.Before(cancellation).ConfigureAwait(false))
			{
				return null;
			}
			var jobInfo = loadingInfo.Result;
			if (!jobInfo.IsParsable)
			{
				logger.Warn($"Cannot generate preview of job [{jobId}]. Parser cannot be used.");
				return null;
			}
			if (!jobStore.Contains<JobPreview>(jobId))
			{
				if (jobInfo.Is3DJob)
				{
					await jobAnalyzer3D.ExtractPreview(jobInfo, cancellation).ConfigureAwait(false);
				}
				else
				{
					await Run2DPreviewRendering(jobId, jobInfo, cancellation).ConfigureAwait(false);
				}
			}
			// The store is checked again because rendering may end without producing a preview,
			// and only a stored preview is loaded.
			if (!jobStore.Contains<JobPreview>(jobId))
			{
				return null;
			}
			logger.Info($"Getting preview [{jobId}].");
			var renderedPreview = await jobStore.LoadJobPreview(jobId).ConfigureAwait(false);
			return new JobPreview(Convert.ToBase64String(renderedPreview));
		}

		private async Task Run2DPreviewRendering(Guid jobId, JobInfo jobInfo, Task cancellation)
		{
			if (!jobStore.Contains(jobId))
			{
				throw new ApplicationException($"Job [{jobId}] was not found, unable to render preview.");
			}
			logger.Info($"Job preview [{jobId}] not found. Starting rendering.");
			// XPS and OpenXPS jobs are flagged as transparent in the arguments passed to the
			// parser.
			var jobIsTransparent = jobInfo.JobLanguages.Any(lan => lan.Equals(JobLanguage.Xps) || lan.Equals(JobLanguage.OpenXps));
			using (var jobData = jobStore.Open(jobId))
			{
				// The executable is looked up beside this assembly, while the job store path is
				// resolved against the parent of that directory.
				var currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
				var executable = Path.Combine(currentPath, "ParserProcess.exe");
				var jobStorePath = Path.Combine(Directory.GetParent(currentPath).FullName, jobStoreConfiguration.Path);
				try
				{
					// Arguments in order are the activity id, preview DPI, transparency flag,
					// ForceBw (false when there are no finishing options), job id and the quoted
					// store path; the job bytes go through the input callback.
					var rendering = ExternalProcess.Run(executable, $"{ActivityScope.CurrentActivityId} {configuration.PreviewResolution.ToDpi()} {jobIsTransparent} {jobInfo.FinishingOptions?.ForceBw ?? false} {jobId} \"{jobStorePath}\"",
						(parserInput) => FeedProcessStandardInput(jobData, parserInput, cancellation));
					// On cancellation the process is killed and its outcome is still checked
					// below.
					if (!await rendering.Executing.Before(cancellation).ConfigureAwait(false))
					{
						rendering.Process.Kill();
						logger.Debug($"Preview rendering for [{jobId}] was cancelled due to service stopping.");
					}
					if (!rendering.Executing.Result.IsSuccess)
					{
						throw new ApplicationException($"Failed to render preview [{jobId}].");
					}
				}
				catch (IOException e) when (e.HResult == -2147024787) //The pipe has been ended.
				{
					// The pipe-ended IOException is swallowed and only traced, so the method
					// returns normally.
					logger.Trace("Ignoring pipe ended exception (preview rendering).");
				}
			}
		}

		private async Task FeedProcessStandardInput(Stream jobData, BinaryWriter parserInput, Task cancellation)
		{
			// Copies the job in BufferSize chunks until the data ends or cancellation completes;
			// cancellation is checked only between reads.
			var buffer = new byte[configuration.BufferSize];
			int loadedBytes;
			while (!cancellation.IsCompleted && (loadedBytes = await jobData.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
			{
				parserInput.Write(buffer, 0, loadedBytes);
			}
		}
	}
}
