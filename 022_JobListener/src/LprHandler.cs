/*
 * Receives one print job from one LPR connection and stores it through the job store. Start
 * records per-connection state and launches HandleCommand, which reads the first command byte. For
 * a receive-job command it then reads the queue name and two subcommands, a control file parsed
 * into a JobInfo and a data file streamed into storage, in either order, acknowledging each step
 * with a zero byte. The returned JobProcessing exposes two tasks: initializing completes with the
 * JobInfo once the control file and the data size are both known, and saving completes with the
 * stored byte count, or null when no job arrived or an error occurred. All state lives in fields,
 * so one instance serves one connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Common;
using Configuration;
using JobReceiver;
using JobStores;
using Logging;
using Contracts;
using NLog;

namespace JobListener
{
    /// <summary>
    /// Used to process LPR job data.
    /// </summary>
    public class LprHandler : IHandler
    {
        #region Private Fields

        /// <summary>
        /// Filled line by line in ReadControlFile; its user name and title feed the JobInfo.
        /// </summary>
        private ControlFile controlFile;
        private string queueName;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IJobStore jobStore;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private Guid jobId;
        /// <summary>
        /// Created only in ReadControlFile; FinishInitialization and ReadAndSaveJobFiles rely on it
        /// being set.
        /// </summary>
        private JobInfo jobInfo;
        private NetworkStream lprStream;
        /// <summary>
        /// Completed at most once, by ReadControlFile or FinishInitialization, whichever has both
        /// the JobInfo and a size first; the no-job and error paths leave it untouched.
        /// </summary>
        private TaskCompletionSource<JobInfo> initializing;
        /// <summary>
        /// Completed exactly once on every path through HandleCommand: with the byte count on
        /// success, with null otherwise.
        /// </summary>
        private TaskCompletionSource<long?> saving;

        /// <summary>
        /// Timestamp of receiving start.
        /// </summary>
        private DateTime receivingStarted;
        private string senderAddress;

        #endregion

        #region Constructors and Destructors

        public LprHandler(IReceiveConfiguration receiveConfiguration, IJobStore jobStore)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.jobStore = jobStore;
        }

        #endregion

        #region IHandler implementation

        /// <summary>
        /// HandleCommand is started but not awaited, so this returns at once and the JobProcessing
        /// tasks report progress as the protocol advances.
        /// </summary>
        public JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress)
        {
            logger.Debug($"Using encoding [{receiveConfiguration.LprEncoding.WebName}].");

            lprStream = source;
            this.jobId = jobId;
            senderAddress = sourceAddress;
            initializing = new TaskCompletionSource<JobInfo>();
            saving = new TaskCompletionSource<long?>();
            receivingStarted = DateTime.UtcNow;
            HandleCommand();

            return new JobProcessing(initializing.Task, saving.Task, jobId);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the first byte and dispatches on it; any exception is answered with a negative
        /// acknowledgement before saving completes with null.
        /// </summary>
        private async void HandleCommand()
        {
            try
            {
                byte lprByte = await ReadByte().ConfigureAwait(false);
                switch (lprByte)
                {
                    case LprSpecialChar.ReceiveJobCommand:
                        logger.Info($"Receive job command obtained, jobId=[{jobId}], senderAddress=[{senderAddress}].");
                        await GetQueueName().ConfigureAwait(false);
                        await ReadAndSaveJobFiles().ConfigureAwait(false);
                        break;
                    // A zero first byte means a client connected but sent no command.
                    case 0:
                        logger.Info("LPR port was accessed but no job is received.");
                        saving.SetResult(null);
                        break;
                    default:
                        logger.Warn($"Unsupported command [{lprByte}].");
                        saving.SetResult(null);
                        break;
                }
            }
            catch (Exception e)
            {
                await RejectLprCommunication().ConfigureAwait(false);
                logger.ErrorWithDump(e, $"Error during receiving LPR job [{jobId}]. Rejecting job.", receiveConfiguration.DumpMemoryOnCrash);
                saving.SetResult(null);
            }
        }

        /// <summary>
        /// Reads exactly one byte, throwing LprException when the configured timeout passes first
        /// or the peer has closed the stream, which shows as a completed read of 0 bytes.
        /// </summary>
        private async Task<byte> ReadByte()
        {
            byte[] buffer = new byte[1];
            var reading = lprStream.ReadAsync(buffer, 0, 1);
            if (!await reading.Before(receiveConfiguration.WaitForDataTimeout).ConfigureAwait(false)
                || reading.Result == 0)
            {
                // A completed read here returned 0 bytes, so the connection closed; a pending read
                // means the timeout passed instead.
                throw new LprException(reading.IsCompleted ?
                    "LPR connection was closed, discarding job." :
                    $"Could not read from LPR connection for {receiveConfiguration.WaitForDataTimeout} ms, discarding job.");
            }
            return buffer[0];
        }

        /// <summary>
        /// Reads the rest of the receive-job line, acknowledges it and takes the first operand as
        /// the queue name; for example, the bytes "lp" and LF give queue "lp".
        /// </summary>
        private async Task GetQueueName()
        {
            LprCommand command = new LprCommand { Code = LprSpecialChar.ReceiveJobCommand };
            await ReadCommandOperands(command).ConfigureAwait(false);
            await SendOkToContinue().ConfigureAwait(false);
            queueName = command.Operands[0];
            logger.Trace($"QueueName parsed [{queueName}]");

        }

        /// <summary>
        /// Splits bytes up to LF into operands at each space, tab or LF, decoding each with the
        /// configured LPR encoding and trimming it. For example, "123 dfA001host" then LF gives
        /// "123" and "dfA001host"; two adjacent separators add an empty operand.
        /// </summary>
        private async Task ReadCommandOperands(LprCommand command)
        {
            var bytes = new List<byte>();
            byte lprByte = 0;
            while (lprByte != LprSpecialChar.LF)
            {
                lprByte = await ReadByte().ConfigureAwait(false);
                switch (lprByte)
                {
                    case LprSpecialChar.Space:
                    case LprSpecialChar.Tab:
                    case LprSpecialChar.LF:
                        command.Operands.Add(receiveConfiguration.LprEncoding.GetString(bytes.ToArray()).Trim());
                        bytes.Clear();
                        break;
                    default:
                        bytes.Add(lprByte);
                        break;
                }
            }

            if (command.Operands.Count == 0)
            {
                throw new LprException($"Failed to parse command [{command}].");
            }
        }

        private async Task RejectLprCommunication()
        {
            byte[] rejecting = { LprSpecialChar.BadAcknowledge };

            try
            {
                await lprStream.WriteAsync(rejecting, 0, 1).ConfigureAwait(false);
                await lprStream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Warn(e, "Failed to reject LPR communication.");
            }
        }

        /// <summary>
        /// Handles exactly two subcommands, the control file and the data file in either order; any
        /// other code is acknowledged but still uses up one of the two turns.
        /// </summary>
        private async Task ReadAndSaveJobFiles()
        {
            logger.Info($"Processing receive job command, jobId=[{jobId}], senderAddress=[{senderAddress}].");
            long realJobLength = 0;
            for (int i = 1; i <= 2; i++)
            {
                LprCommand command = new LprCommand { Code = await ReadByte().ConfigureAwait(false) };
                await ReadCommandOperands(command).ConfigureAwait(false);
                await SendOkToContinue().ConfigureAwait(false);
                if (command.Code == LprSpecialChar.ReceiveControlFileCommand)
                {
                    // realJobLength is still 0 here when the control file comes first, and holds
                    // the saved data size when the data file came first.
                    await ReadControlFile(realJobLength).ConfigureAwait(false);
                }
                else if (command.Code == LprSpecialChar.ReceiveDataFileCommand)
                {
                    realJobLength = await SaveDataFile(command).ConfigureAwait(false);
                }
            }
            // The size saved is the count of bytes actually stored, not the size the client
            // announced.
            jobInfo.Size = realJobLength;
            await jobStore.Save(jobInfo.Id, jobInfo).ConfigureAwait(false);
            saving.SetResult(realJobLength);
        }

        /// <summary>
        /// A single zero byte is the positive acknowledgement the client waits for before sending
        /// more.
        /// </summary>
        private async Task SendOkToContinue()
        {
            byte[] ok = new byte[1];
            await lprStream.WriteAsync(ok, 0, 1).ConfigureAwait(false);
            await lprStream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads control lines until a zero byte, acknowledges, applies the configured user and
        /// title rules, and builds the JobInfo with jobSize.
        /// </summary>
        private async Task ReadControlFile(long jobSize)
        {
            logger.Debug($"Parsing control file, jobId=[{jobId}], senderAddress=[{senderAddress}].");
            controlFile = new ControlFile();

            byte lprByte;
            while ((lprByte = await ReadByte().ConfigureAwait(false)) != 0)
            {
                LprCommand lprCommand = new LprCommand { Code = lprByte };
                await ReadCommandOperands(lprCommand).ConfigureAwait(false);
                controlFile.SetAttributeFromCommand(lprCommand);
            }
            await SendOkToContinue().ConfigureAwait(false);

            // Contains here is a case-insensitive substring test on the whole configured string,
            // so with "guest,scan" a user "GUEST" matches, and so does "est".
            if (receiveConfiguration.IsServer && !string.IsNullOrEmpty(controlFile.UserName) &&
                receiveConfiguration.UserNamesToBeReplaced.ToLowerInvariant().Contains(controlFile.UserName.ToLowerInvariant()))
            {
                controlFile.ExtractUserFromTitle(receiveConfiguration);
            }

            // Remove characters from the job title that are not valid in XML.
            string jobTitle = receiveConfiguration.NormalizeJobTitle
                ? controlFile.JobTitle.Where(XmlConvert.IsXmlChar).Aggregate("", (current, ch) => current + ch)
                : controlFile.JobTitle;

            logger.Debug($"Control file parsed successfully. {nameof(jobId)}=[{jobId}], {nameof(jobTitle)}=[{jobTitle}], {nameof(queueName)}=[{queueName}], " +
                $"{nameof(controlFile.UserName)}=[{controlFile.UserName}], {Performance.LogInfo()}.");
            jobInfo = new JobInfo(jobId, jobTitle, jobSize, queueName, controlFile.UserName, receiveConfiguration.SpoolerId, receivingStarted, senderAddress);

            Apply3DJobEncoding(jobInfo);

            // Completes initializing only when the data file came first with a nonzero stored
            // size; otherwise FinishInitialization in SaveJobData does it.
            if (jobSize > 0 && !initializing.Task.IsCompleted)
            {
                initializing.SetResult(jobInfo);
            }
        }

        /// <summary>
        ///     This is a Workaround for 3D Printing.
        ///     It seems that every Special character exceeding equal/higher than 0x80 produce a multi character character, thus a multibyte.
        /// </summary>
        /// <param name="jobInfo">Loaded JobInfo.</param>
        private void Apply3DJobEncoding(JobInfo jobInfo)
        {
            // Takes the title and user name back to bytes in the LPR encoding and decodes them as
            // UTF-8. If that encoding were Latin-1, the bytes C3 A9 read as "Ã©" would become "é"
            // again.
            if (jobInfo.Is3DJob)
            {
                jobInfo.Title = Encoding.UTF8.GetString(receiveConfiguration.LprEncoding.GetBytes(jobInfo.Title));
                jobInfo.ReceivedUserName = Encoding.UTF8.GetString(receiveConfiguration.LprEncoding.GetBytes(jobInfo.ReceivedUserName));
            }
        }

        /// <summary>
        /// Parses the announced size, stores the data, then acknowledges, returning the number of
        /// bytes stored.
        /// </summary>
        private async Task<long> SaveDataFile(LprCommand command)
        {
            logger.Debug($"Processing data file, jobId=[{jobId}], senderAddress=[{senderAddress}].");
            long fileSize = GetFileSize(command);
            long realJobSize = await SaveJobData(jobId, fileSize, lprStream).ConfigureAwait(false);
            await SendOkToContinue().ConfigureAwait(false);
            return realJobSize;
        }

        /// <summary>
        /// Takes the size from the first operand; text that does not parse as a long aborts the job
        /// with LprException.
        /// </summary>
        private static long GetFileSize(LprCommand command)
        {
            long fileSize;
            if (!long.TryParse(command.Operands[0], out fileSize))
            {
                throw new LprException($"File size is incorrect [{command}].");
            }

            // Workaround for Windows 8.1+
            if (fileSize == 125899906843000)
            {
                logger.Debug($"Size of data file size is [{fileSize}] (Windows LPR issue). Setting data file size to 0.");
                // Zero switches SaveJobData to detecting the end by a trailing zero byte instead
                // of a byte count.
                fileSize = 0;
            }

            return fileSize;
        }


        /// <summary>
        /// Streams data into the job store with two alternating buffers: each loop reads into one
        /// buffer while the previous write from the other may still run. Both are awaited together
        /// under the timeout before that buffer is reused. Example: announced size 1000 and 1001
        /// bytes arriving in one read; the total exceeds 1000, so the last byte, the terminating
        /// zero, is dropped and 1000 bytes are written and returned.
        /// </summary>
        public async Task<long> SaveJobData(Guid jobId, long fileSize, NetworkStream lprStream)
        {
            logger.Debug($"Saving data file [{jobId}], bytesToSave=[{fileSize}].");

            // Double buffering
            Task writing = Task.FromResult(true);
            int activeBuffer = 0;
            int bufferSize = receiveConfiguration.BufferSize;
            byte[][] buffers = { new byte[bufferSize], new byte[bufferSize] };
            long totalBytes = 0;
            bool finish = false;
            using (Stream storageStream = jobStore.Create(jobId))
            {
                // Runs before any data is read, so a control file that came first makes the
                // JobInfo available with the announced size while data is still arriving.
                FinishInitialization(fileSize);
                while (!finish)
                {
                    var reading = lprStream.ReadAsync(buffers[activeBuffer], 0, bufferSize);
                    if (!await Task.WhenAll(reading, writing).Before(receiveConfiguration.WaitForDataTimeout).ConfigureAwait(false))
                    {
                        throw new LprException($"Could not read from LPR connection for {receiveConfiguration.WaitForDataTimeout} ms, discarding job.");
                    }

                    int readBytes = reading.Result;
                    // A read of 0 bytes means the client closed the connection; what was stored so
                    // far is kept.
                    if (readBytes == 0)
                    {
                        break;
                    }

                    // Only the last byte of this chunk is checked; when it ends the file it is not
                    // written.
                    finish = await IsEndOfDataFile(lprStream, fileSize, buffers[activeBuffer][readBytes - 1], totalBytes + readBytes).ConfigureAwait(false);
                    if (finish)
                    {
                        readBytes--;
                    }

                    // Not awaited here, so the next read overlaps it; the flush starts only after
                    // the write completes.
                    writing =
                        storageStream.WriteAsync(buffers[activeBuffer], 0, readBytes)
                            .ContinueWith(t => storageStream.FlushAsync())
                            .Unwrap();
                    totalBytes += readBytes;
                    // change buffer ^= 1 -> 0->1      1->0
                    activeBuffer ^= 1;
                }
                await writing.ConfigureAwait(false);
            }
            logger.Debug($"Saving data file to job store finished successfully, jobId=[{jobId}], jobStatus=[saved], bytesSaved=[{totalBytes}].");
            return totalBytes;
        }

        /// <summary>
        /// With a known size the end is a total above that size; without one, it is a zero last
        /// byte with no further data available, confirmed by IsReallyEndOfDataFile.
        /// </summary>
        private async Task<bool> IsEndOfDataFile(NetworkStream lprStream, long fileSize, byte lastReadByte, long totalReadBytes)
        {
            if (fileSize > 0)
            {
                bool finish = totalReadBytes > fileSize;
                if (finish)
                {
                    logger.Debug(
                        $"End of data file detected. Read bytes [{totalReadBytes}] is greater then LPR data file size [{fileSize}].");
                }
                return finish;
            }
            bool idle = lastReadByte == 0 && !lprStream.DataAvailable;
            if (idle)
            {
                idle = await IsReallyEndOfDataFile(lprStream).ConfigureAwait(false);
            }
            return idle;
        }

        /// <summary>
        /// If no data has arrived after five seconds the zero byte ends the file; otherwise it is
        /// treated as data and reading resumes.
        /// </summary>
        private async Task<bool> IsReallyEndOfDataFile(NetworkStream lprStream)
        {
            // Workaround: when the data file size is not specified, 0x00 could actually signal break in data. 
            // Windows LPR source appends just 0x00 but no length at the end of the file.
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (!lprStream.DataAvailable)
            {
                logger.Debug("End of data file detected. Double check is ON and no other input data are available.");
                return true;
            }
            logger.Debug("Returning to reading LPR stream after waiting.");
            return false;
        }

        /// <summary>
        /// Acts only when the control file was already parsed and initializing is still pending; it
        /// sets the announced size and completes initializing.
        /// </summary>
        private void FinishInitialization(long jobSizeFromLpr)
        {
            if (jobInfo == null || initializing.Task.IsCompleted)
            {
                return;
            }
            jobInfo.Size = jobSizeFromLpr;
            initializing.SetResult(jobInfo);
        }

        #endregion
    }
}
