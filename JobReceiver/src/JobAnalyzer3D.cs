/*
 * Loads a stored job whole into memory and saves as its preview the bytes from the first start
 * marker to the end of the first end marker after it. The cancellation task is checked only once,
 * after the read; if it has completed by then, nothing is searched or saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Contracts;
using JobStores;
using NLog;

namespace JobReceiver
{
    /// <summary>
    /// A 3D job carries its preview as an embedded PNG image; the first one found is stored as the
    /// job's preview.
    /// </summary>
    public class JobAnalyzer3D : IJobAnalyzer3D
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly byte[] pngStart = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] pngEnd = { 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 };
        private readonly IJobStore jobStore;

        public JobAnalyzer3D(IJobStore jobStore)
        {
            this.jobStore = jobStore;
        }

        public async Task ExtractPreview(JobInfo jobInfo, Task cancellation)
        {
            byte[] data;
            using (var job = jobStore.Open(jobInfo.Id))
            using (var content = new MemoryStream())
            {
                await job.CopyToAsync(content).ConfigureAwait(false);
                data = content.ToArray();
            }
            if (cancellation.IsCompleted)
                return;

            var start = data.LocateFirst(pngStart);
            // The end is searched for only from the start found; a negative result from either
            // search means there is no preview.
            var end = start < 0 ? -1 : data.LocateFirstFrom(start, pngEnd);
            if (end < 0)
            {
                logger.Info($"3D job [{jobInfo.Id}] carries no preview image.");
                return;
            }
            // The slice runs from the start marker to the last byte of the end marker: a start at
            // 100 and an end marker at 500 give 500 + 8 - 100 = 408 bytes.
            await jobStore.SaveJobPreview(jobInfo.Id, data.SubArray(start, end + pngEnd.Length - start)).ConfigureAwait(false);
        }
    }
}
