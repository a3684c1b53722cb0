using System;
using System.Net.Sockets;

namespace JobListener
{
    /// <summary>
    /// Interface for job listener accepted socket handler.
    /// </summary>
    public interface IHandler
    {
        /// <summary>
        /// Begins receiving the job from source. sourceAddress is null when the remote endpoint is
        /// not IP-based.
        /// </summary>
        JobReceiver.JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress);
    }
}
