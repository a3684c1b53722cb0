using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace JobStores
{
    /// <summary>
    /// Storage for items related to jobs.
    /// </summary>
    public interface IJobStore
    {
        /// <summary>
        /// Ensures job store is initialized at start.
        /// </summary>
        /// <returns>Indicates whether initialization succeeded.</returns>
        bool Initialize();

        /// <summary>
        /// Creates job stream to write.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        /// <returns>Job conversion stream to write.</returns>
        Stream Create(Guid jobId);

        /// <summary>
        /// Open job stream to read.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        /// <returns>Job conversion stream to read.</returns>
        Stream Open(Guid jobId);

        /// <summary>
        /// Check if exists job file.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        /// <returns>Boolean.</returns>
        bool Contains(Guid jobId);

        /// <summary>
        /// Check if exists specific type of file.
        /// </summary>
        /// <typeparam name="T">Type of file.</typeparam>
        /// <param name="jobId">Job id.</param>
        /// <returns>Boolean.</returns>
        bool Contains<T>(Guid jobId);

        /// <summary>
        /// Loads job preview byte array.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        /// <returns>Loaded job preview byte array.</returns>
        Task<byte[]> LoadJobPreview(Guid jobId);

        /// <summary>
        /// Loads specific type of file.
        /// </summary>
        /// <typeparam name="T">Type of file.</typeparam>
        /// <param name="jobId">Job id.</param>
        /// <returns>Loaded job data.</returns>
        Task<T> Load<T>(Guid jobId);

        /// <summary>
        /// Saves job preview.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        /// <param name="jobPreview">Job preview byte array.</param>
        /// <returns>An awaitable Task.</returns>
        Task SaveJobPreview(Guid jobId, byte[] jobPreview);

        /// <summary>
        /// Saves specific type of file, overwrites file if exist.
        /// </summary>
        /// <typeparam name="T">Type of file.</typeparam>
        /// <param name="jobId">Job id.</param>
        /// <param name="item">item to save.</param>
        /// <returns>An awaitable Task.</returns>
        Task Save<T>(Guid jobId, T item);

        /// <summary>
        /// Tries to save specific type of file, returns false if file exist.
        /// </summary>
        /// <typeparam name="T">Type of file.</typeparam>
        /// <param name="jobId">Job id.</param>
        /// <param name="item">item to save.</param>
        /// <returns>Whether the data has been saved.</returns>
        Task<bool> TrySave<T>(Guid jobId, T item);

        /// <summary>
        /// Deletes specific type of file.
        /// </summary>
        /// <typeparam name="T">Type of file.</typeparam>
        /// <param name="jobId">Job id.</param>
        /// <returns>Whether the file has been deleted.</returns>
        Task<bool> Delete<T>(Guid jobId);

        /// <summary>
        /// Deletes job.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        /// <returns>Whether the job has been deleted.</returns>
        Task<bool> DeleteJob(Guid jobId);

        /// <summary>
        /// Cleans job storage.
        /// </summary>
        /// <param name="jobList">Main list of jobs.</param>
        /// <param name="controllerId">Spooler controller id.</param>
        /// <returns>An awaitable Task.</returns>
        Task Clean(List<Guid> jobList, string controllerId);

        /// <summary>
        /// Gets list of jobs currently being transferred.
        /// </summary>
        /// <returns>List of job Guids.</returns>
        List<Guid> GetReceivingJobs();

        /// <summary>
        /// Gets current data file size associated with job.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        /// <returns>Data file size.</returns>
        long GetDataFileSize(Guid jobId);

        /// <summary>
        /// Shares the specified job to process on executor or lower level spooler.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <returns>An awaitable Task.</returns>
        Task Share(Guid jobId);

        /// <summary>
        /// Last time job was modified.
        /// </summary>
        /// <param name="jobId">Job id.</param>
        DateTime LastModified(Guid jobId);
    }
}
