using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// Receives jobs from every listener, stores them and hands their tickets to the controller.
    /// </summary>
    public interface IJobReceiver
    {
        /// <summary>
        /// Starts the listeners; userNameCache carries the user names known to a previous version.
        /// </summary>
        bool Start(Dictionary<string, string> userNameCache);

        /// <summary>
        /// Hands on jobs that were received, but not accepted, before the last stop.
        /// </summary>
        void RunJobRecovery();

        /// <summary>
        /// Stops the desktop interface endpoint, telling connected interfaces to run from
        /// newUiPath when one is given, and returns the user-name cache for the next version.
        /// </summary>
        Dictionary<string, string> StopProcessingJobs(string newUiPath);

        /// <summary>
        /// Stops the listeners; completes when jobs still being received are stored.
        /// </summary>
        Task StopReceivingJobs();
    }

    /// <summary>
    /// Listens for jobs on sockets and hands each to processJob as it starts to arrive.
    /// </summary>
    public interface IJobListener
    {
        bool Start(Func<JobProcessing, Task<bool>> processJob);
        Task Stop();
    }

    public interface IHttpServer
    {
        bool Start();
        Task Stop();
    }

    public interface IJobAnalyzer3D
    {
        /// <summary>
        /// Stores the preview that a 3D job carries, if any.
        /// </summary>
        Task ExtractPreview(JobInfo jobInfo, Task cancellation);
    }

    public interface IOfflinePrinter
    {
        Task<PrintRequest> GetPrintRequest(JobTicket jobTicket, List<Printer> unavailablePrinters);
        Task PersistLastUsedPrinter(Printer printer);
    }

    public interface IPrinter
    {
        Task<PrintResult> Print(PrintRequest request, bool sendNotifications = true);
    }

    /// <summary>
    /// A job being received: Initializing gives its info once known, Receiving its stored size,
    /// or null when the job was not received.
    /// </summary>
    public class JobProcessing
    {
        public Task<JobInfo> Initializing { get; }
        public Task<long?> Receiving { get; }
        public Guid JobId { get; }

        public JobProcessing(Task<JobInfo> initializing, Task<long?> receiving, Guid jobId)
        {
            Initializing = initializing;
            Receiving = receiving;
            JobId = jobId;
        }
    }
}
