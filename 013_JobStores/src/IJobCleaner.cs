using System;
using System.Threading.Tasks;

namespace JobStores
{
    /// <summary>
    /// Works regularly to delete unneeded files from JobStore folders.
    /// </summary>
    public interface IJobCleaner : IDisposable
    {
        /// <summary>
        /// Initializes job cleaner.
        /// </summary>
        Task<bool> Initialize();

        /// <summary>
        /// Gets the SPOC id.
        /// </summary>
        /// <returns>SPOC id.</returns>
        Task<string> GetSpocId();
    }
}
