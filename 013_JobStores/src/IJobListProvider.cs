using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JobStores
{
    /// <summary>
    /// Provides list of jobs that are needed to process.
    /// </summary>
    public interface IJobListProvider
    {
        /// <summary>
        /// Starts this instance.
        /// </summary>
        /// <returns>An awaitable Task.</returns>
        Task<bool> Start();

        /// <summary>
        /// Stops this instance.
        /// </summary>
        void Stop();

        /// <summary>
        /// Gets the job list.
        /// </summary>
        /// <param name="providerId">The provider id.</param>
        /// <returns>List of jobs owned by system.  Null value means that system is not reachable now.</returns>
        Task<List<Guid>> GetJobList(string providerId);

        /// <summary>
        /// Gets the SPOC id.
        /// </summary>
        /// <returns>SPOC id.</returns>
        Task<string> GetSpocId();
    }
}
