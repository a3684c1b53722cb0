/*
 * Rewrites a print job stream on its way to a printer. The first buffer is split into a PJL part,
 * an XCPT part and the rest, and each part goes through the header or XCPT modifier; later buffers
 * only go through the header modifier. Modify stores the request, calls Initialize, streams the
 * job through WriteModifiedJob and then calls Flush. Every emitted chunk passes through
 * WriteOutput, which can also copy it into a dump file, and an optional PJL end-of-job trailer
 * closes the output. Per-request state lives in fields, so a Modify call overwrites whatever the
 * previous one left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using JobDeliverer;
using NLog;

namespace JobModifier
{
    public class JobModifier : IJobModifier, IDisposable
    {
        /// <summary>
        /// Supplies the read buffer size and the optional dump directory.
        /// </summary>
        protected readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly IHeaderModifier headerModifier;
        private readonly IXcptModifier xcptModifier;
        
        /// <summary>
        /// Wrapper built in Modify that copies each chunk into the dump file before it reaches the
        /// caller's callback.
        /// </summary>
        protected Action<byte[]> writeOutput;
        /// <summary>
        /// Null when no dump path is configured or the file could not be opened; every use is
        /// null-conditional.
        /// </summary>
        private FileStream modifiedJobDumpFile;

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set at the start of Modify and read by every later step.
        /// </summary>
        protected PrintRequest request;
        public JobModifier(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier, IXcptModifier xcptModifier)
        {
            this.deliveryConfiguration = deliveryConfiguration;
            this.headerModifier = headerModifier;
            this.xcptModifier = xcptModifier;
        }

        public async Task Modify(PrintRequest request, Stream jobData, Action<byte[]> writeOutput)
        {
            // The chunk is written and flushed to the dump first and then forwarded, so the dump
            // already holds a chunk before the callback sees it.
            this.writeOutput = (buffer) =>
            {
                modifiedJobDumpFile?.Write(buffer, 0, buffer.Length);
                modifiedJobDumpFile?.Flush(true);
                writeOutput(buffer);
            };

            this.request = request;
            // Must run before any buffer is written because it primes headerModifier with the
            // request and opens the dump file.
            var jobStream = Initialize(jobData);
            await WriteModifiedJob(jobStream).ConfigureAwait(false);
            // Closes the dump file. It is reached only when writing finished without an exception.
            Flush();
        }

        protected virtual Stream Initialize(Stream jobData)
        {
            headerModifier.Initialize(request);
            if (!string.IsNullOrWhiteSpace(deliveryConfiguration.PrintedJobPath))
            {
                // The file name is the job GUID plus a local timestamp, with a .prn extension.
                modifiedJobDumpFile = OpenModifiedJobDumpFile(deliveryConfiguration.PrintedJobPath, $"{request.PrintJob.JobGuid}_{DateTime.Now:yyyyMMddhhmmss}.prn");
            }
            return jobData;
        }

        private static FileStream OpenModifiedJobDumpFile(string printedJobPath, string fileName)
        {
            try
            {
                logger.Debug($"Persisting printed job to [{printedJobPath}].");
                if (!Directory.Exists(printedJobPath))
                {
                    Directory.CreateDirectory(printedJobPath);
                }
                // CreateNew throws if the file already exists. That error, and any directory or
                // permission error, lands in the catch, so dumping is skipped and the job itself
                // continues.
                return File.Open(Path.Combine(printedJobPath, fileName), FileMode.CreateNew, FileAccess.Write);
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Could not open printed job file [{printedJobPath}]");
                return null;
            }
        }

        private async Task WriteModifiedJob(Stream jobData)
        {
            var buffer = new byte[deliveryConfiguration.BufferSize];
            var bufferNumber = 0;
            int readBytes;
            while ((readBytes = await jobData.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                // Only the first read gets header/XCPT splitting. The post-increment leaves
                // bufferNumber at 1 after it, so every later read takes the plain path.
                if (bufferNumber++ == 0)
                {
                    WriteFirstModifiedBuffer(buffer, readBytes);
                }
                else
                {
                    WriteModifiedBuffer(buffer, 0, readBytes);
                }
            }

            // Emits whatever the header modifier still returns after the last buffer, ahead of the
            // end-of-job trailer.
            FinishModification();

            if (request.NeedAddPjl())
            {
                // Closes the PJL job opened by the synthetic JOB header that GetPjlBeforeXcpt
                // writes under the same condition.
                WriteOutput(request.Printer.JobEncoding.GetBytes("\x1B%-12345X@PJL EOJ\n\x1B%-12345X"));
            }
        }

        private void WriteFirstModifiedBuffer(byte[] buffer, int readBytes)
        {
            // A range of (0,0) means there is no XCPT to replace: nothing precedes it and the rest
            // of the buffer starts at byte 0.
            var xcptRange = new XcptRange(0, 0);
            if (request.PrintJob.JobLanguages.Contains(JobLanguage.Xpif))
            {
                xcptRange = buffer.FindXcpt();
            }
            else if (!request.NeedAddPjl() && request.NeedAddXcpt())
            {
                // The first PJL line goes ahead of the new XCPT, so the rest starts after it.
                xcptRange = new XcptRange(0, buffer.PositionOfSecondPjlLine());
            }
            // The three writes must stay in this order: PJL before the XCPT, the XCPT, then the
            // remaining bytes. For example, with 4096 bytes read and an XCPT range ending at 300,
            // the rest goes out as 3796 bytes starting at offset 300.
            WriteModifiedPjlBeforeXcpt(buffer, xcptRange);
            WriteModifiedXcpt(buffer, xcptRange);
            WriteModifiedRestOfBuffer(buffer, readBytes, xcptRange.EndPosition);
        }

        private void WriteModifiedPjlBeforeXcpt(byte[] buffer, XcptRange xcptRange)
        {
            var pjlBeforeXcpt = GetPjlBeforeXcpt(buffer, xcptRange);
            if (pjlBeforeXcpt.Length==0)
            {
                return;
            }
            var pjlBeforeXcptModified = headerModifier.Modify(pjlBeforeXcpt);
            WriteOutput(pjlBeforeXcptModified);
        }

        private byte[] GetPjlBeforeXcpt(byte[] buffer, XcptRange xcptRange)
        {
            // NeedAddPjl is checked first, so the synthetic JOB header takes precedence even for
            // Xpif jobs.
            if (request.NeedAddPjl())
            {
                return request.Printer.JobEncoding.GetBytes("\x1B%-12345X@PJL JOB\n");
            }
            if (request.PrintJob.JobLanguages.Contains(JobLanguage.Xpif))
            {
                return buffer.SubArray(0, xcptRange.StartPosition);
            }
            if (request.NeedAddXcpt())
            {
                return buffer.SubArray(0, buffer.PositionOfSecondPjlLine());
            }
            // An empty array makes WriteModifiedPjlBeforeXcpt skip the write.
            return new byte[0];
        }

        /// <summary>
        /// Single output point for every chunk, which subclasses can override.
        /// </summary>
        protected virtual void WriteOutput(byte[] buffer)
        {
            writeOutput(buffer);
        }

        private void WriteModifiedXcpt(byte[] buffer, XcptRange xcptRange)
        {
            // Empty default, so IsEmpty below skips output when neither branch applies.
            var xcpt = new XcptInJob(string.Empty, false);

            if (request.PrintJob.JobLanguages.Contains(JobLanguage.Xpif))
            {
                xcpt = buffer.GetXcptFromBuffer(xcptRange);
            }
            else if (request.NeedAddXcpt())
            {
                // A fixed minimal ticket with an empty job-template-attributes element. The true
                // flag marks it as wrapped, so XcptModifier prefixes each of its lines for PJL.
                xcpt = new XcptInJob("<?xml version=\"1.0\" encoding=\"UTF-8\"?><!DOCTYPE xpif SYSTEM \"xpif-v02052.dtd\"><xpif version = \"1.0\" cpss-version=\"2.05\" xml:lang=\"en\"><job-template-attributes /></xpif>", true);
            }

            if (xcpt.IsEmpty)
            {
                return;
            }

            var modifiedXcptString = xcptModifier.ModifyXcpt(xcpt, request);

            WriteOutput(request.Printer.JobEncoding.GetBytes(modifiedXcptString));
        }

        private void WriteModifiedRestOfBuffer(byte[] buffer, int readBytes, int xcptEndPosition)
        {
            if (request.NeedAddPjl())
            {
                // The first job language, upper-cased, becomes the ENTER LANGUAGE value. This line
                // follows the XCPT and precedes the job body.
                var modificationForEnterLanguage = request.Printer.JobEncoding.GetBytes("@PJL ENTER LANGUAGE=" + request.PrintJob.JobLanguages.First().ToString().ToUpperInvariant() + "\n");
                var modifiedForEnterLanguage = headerModifier.Modify(modificationForEnterLanguage);
                WriteOutput(modifiedForEnterLanguage);
            }
            // Skips the bytes already consumed as XCPT; with a range of (0,0) the whole read goes
            // out.
            WriteModifiedBuffer(buffer, xcptEndPosition, readBytes - xcptEndPosition);
        }

        private void WriteModifiedBuffer(byte[] buffer, int fromPosition, int length)
        {
            var bufferSubArray = buffer.SubArray(fromPosition, length);
            // When the header modifier reports nothing to change, the slice passes through
            // untouched.
            if (headerModifier.ModificationNeeded)
            {
                var bufferModified = headerModifier.Modify(bufferSubArray);
                WriteOutput(bufferModified);
            }
            else
            {
                WriteOutput(bufferSubArray);
            }
        }

        private void FinishModification()
        {
            var restOfBuffer = headerModifier.GetRestOfBuffer();
            if (restOfBuffer.Length!=0)
            {
                WriteOutput(restOfBuffer);
            }
        }

        public virtual void Flush()
        {
            // Nulling after Close stops further dump writes and makes the later Dispose call do
            // nothing.
            modifiedJobDumpFile?.Close();
            modifiedJobDumpFile = null;
        }

        public virtual void Dispose()
        {
            modifiedJobDumpFile?.Dispose();
        }

    }
}
