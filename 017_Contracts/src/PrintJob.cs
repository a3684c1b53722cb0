/*
 * Describes a job being sent to a printer. Apply merges this job's finishing options with those
 * stored on the received JobInfo, replaces FinishingOptions, copies the job languages, and does
 * nothing for 3D jobs. Two helpers shorten the title for output: one by characters with the job id
 * appended, one by encoded bytes.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using NLog;

namespace Contracts
{
	public class PrintJob
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public readonly long JobId;
		public readonly System.Guid JobGuid;
		public readonly string JobTitle;
		public readonly System.Guid OriginalSpooler;
		/// <summary>
		/// Private setter: after construction only Apply replaces it.
		/// </summary>
		public FinishingOptions FinishingOptions { get; private set; }
		/// <summary>
		/// Not serialized, and null until Apply copies it from JobInfo.
		/// </summary>
		[JsonIgnore]
		public List<JobLanguage> JobLanguages { get; private set; }
		public readonly VendorSpecifics VendorSpecifics;

		public PrintJob(
			long jobId,
			System.Guid jobGuid, 
			string jobTitle, 
			System.Guid originalSpooler, 
			FinishingOptions finishingOptions,
			VendorSpecifics vendorSpecifics = null)
		{
			JobId = jobId;
			JobGuid = jobGuid;
			JobTitle = jobTitle;
			OriginalSpooler = originalSpooler;
			FinishingOptions = finishingOptions;
			VendorSpecifics = vendorSpecifics;
		}

		/// <summary>
		/// Titles within the limit keep their full text, and longer ones are cut to it. Either way
		/// "__" and the job id are appended, so "Report" with limit 4 and id 42 gives "Repo__42",
		/// longer than the limit.
		/// </summary>
		public string GetTruncatedJobTitle(int maxJobTitleLength)
		{
			if (JobTitle.Length <= maxJobTitleLength)
			{
				return JobTitle + "__" + JobId;
			}

			var truncatedJobTitle = JobTitle.Substring(0, maxJobTitleLength);
			logger.Debug(string.Format("Job title was truncated to length [{0}] on output because of technical limitations (from [{1}] to [{2}]).", maxJobTitleLength, JobTitle, truncatedJobTitle));
			return truncatedJobTitle + "__" + JobId;
		}

		/// <summary>
		/// Unlike GetTruncatedJobTitle, no job id is appended.
		/// </summary>
		public string GetTruncatedJobTitleToMaxByteCount(int maxJobTitleByteCount, Encoding encoding)
		{
			// first try to just get byte-count for max possible number of chars for title
			if (encoding.GetMaxByteCount(JobTitle.Length) <= maxJobTitleByteCount)
			{
				return JobTitle;
			}

			// compute the byte-count and if it is below max byte count, take whole title
			var currentByteCount = encoding.GetByteCount(JobTitle);
			if (currentByteCount <= maxJobTitleByteCount)
			{
				return JobTitle;
			}

			// The loop walks back one character at a time, subtracting each character's own byte
			// count. In UTF-8, "abcé" is 5 bytes; with a limit of 4, dropping "é" (2 bytes) leaves
			// 3 and the result "abc".
			var remainingPartPosition = JobTitle.Length - 1;

			// truncate title from the end until it is below the max byte count
			while (currentByteCount > maxJobTitleByteCount)
			{
				var removedBytes = encoding.GetByteCount(new[] { JobTitle[remainingPartPosition] });
				currentByteCount -= removedBytes;
				remainingPartPosition--;
			}

			var truncatedTitle = JobTitle.Substring(0, remainingPartPosition + 1);
			logger.Debug(
				$"Job title was truncated " +
				$"to maximal byte count [{maxJobTitleByteCount}] on output because of technical limitations" +
				$" (from [{JobTitle}] to [{truncatedTitle}]).");

			return truncatedTitle;
		}

        public void Apply(JobInfo jobInfo)
        {
            // 3D jobs keep their finishing options untouched and JobLanguages unset.
            if (jobInfo.Is3DJob)
                return;

            // This job's options take precedence. ForceBw from either side wins, and copy count
            // and side come from this job unless null or Unset. Watermark, PJL replacements,
            // stapling, punching, folding and binding come only from this job, and a missing
            // options object acts as all defaults.
            var jobInfoFinishingOptions = FinishingOptions ?? new FinishingOptions();
		    var printJobFinishingOptions = jobInfo.FinishingOptions ?? new FinishingOptions();

            var forceBw = jobInfoFinishingOptions.ForceBw || printJobFinishingOptions.ForceBw;
            var copiesCount = jobInfoFinishingOptions.CopiesCount ?? printJobFinishingOptions.CopiesCount;
            var side = jobInfoFinishingOptions.Side != SideFinishingOption.Unset
                ? jobInfoFinishingOptions.Side
			    : printJobFinishingOptions.Side;

		    // jobInfo.Properties must be set, since its page count feeds the range; the JobInfo's
		    // range is the outer one, and this job's range is read relative to it.
		    var pageRange = ComputePageRange(
				printJobFinishingOptions.PageRange,
				jobInfo.Properties.PageCount,
				jobInfoFinishingOptions.PageRange);

			var finishingOptions = new FinishingOptions(
                forceBw,
                side,
				jobInfoFinishingOptions.Watermark,
                copiesCount,
				jobInfoFinishingOptions.PjlReplace,
				jobInfoFinishingOptions.Stapling,
				jobInfoFinishingOptions.Punching,
				jobInfoFinishingOptions.Folding,
				jobInfoFinishingOptions.Binding,
				pageRange
            );

			logger.Trace($"Original finishing options jobInfo: [{jobInfo.FinishingOptions}], print request [{jobInfoFinishingOptions}]");
			logger.Debug($"Merging finishing options from reqeust and jobinfo final finishing options: [{finishingOptions}]");

            FinishingOptions = finishingOptions;
            JobLanguages = jobInfo.JobLanguages;
        }

		/// <summary>
		/// Local first 3, request first 2 and 10 pages give first 3+2-1=4 and last 3+10-1=12; a
		/// request last of 5 then sets last to 3+5-1=7. A lone local last of 8 gives 1 to 8, and
		/// with no bounds both stay null.
		/// </summary>
		private static PageRange ComputePageRange(PageRange localPageRange, int jobInfoPageCount, PageRange requestPageRange)
		{
			int? first = null;
			int? last = null;

			var localFirst = localPageRange?.First;
			var localLast = localPageRange?.Last;

			var requestFirst = requestPageRange?.First;
			var requestLast = requestPageRange?.Last;

			if (localFirst != null || requestFirst != null)
			{
				first = (localFirst ?? 1) + (requestFirst ?? 1) - 1;
				last = (localFirst ?? 1) + jobInfoPageCount - 1;
			}

			if (localLast != null || requestLast != null)
			{
				last = requestLast != null 
					? (localFirst ?? 1) + requestLast - 1 
					: localLast;

				first = first ?? 1;
			}

			return new PageRange(first, last);
		}

		public override string ToString()
		{
			return string.Format("JobId=[{0}], JobGuid=[{1}], JobTitle=[{2}], " +
								"OriginalSpooler=[{3}], FinishingOptions=[{4}], VendorSpecifics=[{5}]",
				JobId, JobGuid, JobTitle, OriginalSpooler, FinishingOptions, VendorSpecifics);
		}
    }
}
