/*
 * Stores each job's items as documents named by the job id plus a per-type suffix; for example, a
 * job's JobInfo is "<id>.jobinfo". All writes go to a local store. An optional replication store
 * on a shared folder is searched after the local store on reads, receives copies through Share,
 * and also has documents deleted from it while spooling. Initialize must run before the other
 * members, because it creates both stores and moves files from the older per-controller and
 * receiving subfolders to the root. Clean removes one controller's stale files, and changes to the
 * replication settings rebuild the replication store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using DocumentStore;
using NLog;

namespace JobStores
{
	public class JobStore : IJobStore
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Maps each stored type to its suffix. Only these four types work with the generic
		/// members; any other type makes this lookup throw KeyNotFoundException.
		/// </summary>
		private static readonly Dictionary<Type, string> jobItemSuffixes = new Dictionary<Type, string>
		{
			{ typeof(JobData), ".job" },
			{ typeof(JobInfo), ".jobinfo" },
			{ typeof(ControllerInfo), ".controller" },
			{ typeof(JobPreview), ".png" }
		};

		private readonly IDocumentStoreFactory factory;
		private readonly IJobStoreConfiguration jobStoreConfiguration;
		private readonly ILocationConfiguration locationConfiguration;

		private IDocumentStore localStore;
		private IDocumentStore replicationStore;
		/// <summary>
		/// Holds 0 until Initialize first runs and 1 after that; it is changed only through
		/// Interlocked.Exchange.
		/// </summary>
		private int initialized;

		/// <summary>
		/// Prefix of the per-controller folders in the old layout; the text after it is the
		/// controller id.
		/// </summary>
		private const string oldControllerPrefix = "controller-";
		/// <summary>
		/// This file sits in the local root beside the job files. Its name does not parse as a
		/// Guid, so Clean never treats it as a job document.
		/// </summary>
		private const string lastCleanReceivingJobsFileName = "lastCleanReceivingJobs.json";

		public JobStore(IDocumentStoreFactory factory, IJobStoreConfiguration jobStoreConfiguration, ILocationConfiguration locationConfiguration)
		{
			this.factory = factory;
			this.jobStoreConfiguration = jobStoreConfiguration;
			this.locationConfiguration = locationConfiguration;

			jobStoreConfiguration.ConfigurationChanged += ConfigurationChanged;
		}

		private void ConfigurationChanged(string[] changedValues)
		{
			string jobReplicationKey = this.jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.JobReplication));
			string replicationSharedFolderCredentialsKey = this.jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.ReplicationSharedFolderCredentials));
			string replicationSharedFolderKey = this.jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.ReplicationSharedFolder));

			string[] settingsThatAffectRemoteFolders = new[] { jobReplicationKey, replicationSharedFolderCredentialsKey, replicationSharedFolderKey };

			// Only the three replication settings matter here; changes to any other setting leave
			// the current replication store in place.
			bool remoteConfigurationHasChanged = changedValues.Intersect(settingsThatAffectRemoteFolders).Any();

			if (!remoteConfigurationHasChanged)
			{
				return;
			}

			CreateRemoteDocumentStore();
		}

		public bool Initialize()
		{
			// Exchange lets only one caller run the setup. Every later call returns true at once.
			if (Interlocked.Exchange(ref this.initialized, 1) == 1)
			{
				return true;
			}

			if (this.localStore == null)
			{
				this.localStore = this.factory.CreateLocal();
			}

			bool successfulInit = this.localStore.Initialize();

			if (!successfulInit)
			{
				return false;
			}

			CreateRemoteDocumentStore();

			// Blocks until migration finishes, so callers see the flat layout once Initialize
			// returns.
			MigrateFromOldStructure().Wait();

			return true;
		}

		private async Task MigrateFromOldStructure()
		{
			var folders = this.localStore.ListFolders(string.Empty);

			List<string> controllerFolders = folders.Where(f => f.StartsWith(oldControllerPrefix)).ToList();

			if (controllerFolders.Any())
			{
				await MigrateControllerFolders(controllerFolders).ConfigureAwait(false);
			}

			if (folders.Contains(this.jobStoreConfiguration.ReceivingFolder))
			{
				await MigrateReceivingFolder().ConfigureAwait(false);
			}
		}

		private async Task MigrateControllerFolders(List<string> controllerFolders)
		{
			string controllerIdSuffix = jobItemSuffixes[typeof(ControllerInfo)];

			foreach (string controllerFolder in controllerFolders)
			{
				// For example, folder "controller-A" gives id "A". Each document in it, such as
				// "x.job", moves to the root, and a ControllerInfo with id "A" is saved as
				// "x.controller". When several documents share a base name, such as "x.job" and
				// "x.jobinfo", the Contains check saves that record only once.
				string controllerId = controllerFolder.Substring(oldControllerPrefix.Length);

				logger.Info($"Migrating job files from old controller folder [{controllerFolder}]");

				var documentsInFolder = this.localStore.ListDocuments(controllerFolder);

				foreach (string document in documentsInFolder)
				{
					await this.localStore.Move(Path.Combine(controllerFolder, document), document).ConfigureAwait(false);

					string destinationDocument = Path.GetFileNameWithoutExtension(document) + controllerIdSuffix;

					if (!this.localStore.Contains(destinationDocument))
					{
						await this.localStore.Save(destinationDocument, new ControllerInfo(controllerId)).ConfigureAwait(false);
					}
				}

				logger.Debug($"Removing controller folder [{controllerFolder}]");
				// The folder is removed only once every document has left it.
				this.localStore.DeleteFolderIfEmpty(controllerFolder);
			}
		}

		private async Task MigrateReceivingFolder()
		{
			logger.Info("Migrating job files from old receiving folder.");

			var documentsInFolder = this.localStore.ListDocuments(this.jobStoreConfiguration.ReceivingFolder);

			foreach (string document in documentsInFolder)
			{
				await this.localStore.Move(Path.Combine(this.jobStoreConfiguration.ReceivingFolder, document), document).ConfigureAwait(false);
			}

			logger.Debug("Removing receiving folder.");
			this.localStore.DeleteFolderIfEmpty(this.jobStoreConfiguration.ReceivingFolder);
		}

		private void CreateRemoteDocumentStore()
		{
			// Any mode other than SharedFolder clears the store. That turns off read fallback,
			// replicated deletes and Share.
			if (this.jobStoreConfiguration.JobReplication == JobReplication.SharedFolder)
			{
				this.replicationStore = this.factory.CreateRemote();
				this.replicationStore?.Initialize();
			}
			else
			{
				this.replicationStore = null;
			}
		}

		public Stream Create(Guid jobId)
		{
			return this.localStore.Create(GetDocumentName<JobData>(jobId), false);
		}

		private static string GetDocumentName<T>(Guid jobId) => $"{jobId}{jobItemSuffixes[typeof(T)]}";

		public Stream Open(Guid jobId)
		{
			string documentName = GetDocumentName<JobData>(jobId);
			IDocumentStore store = FindStore(documentName);
			return store.Open(documentName);
		}

		/// <summary>
		/// The local copy wins when both stores hold the document. If neither has it, this throws
		/// InvalidOperationException, which Open, Load, LoadJobPreview, GetDataFileSize and
		/// LastModified pass on to their callers.
		/// </summary>
		private IDocumentStore FindStore(string documentName)
		{
			if (this.localStore.Contains(documentName))
			{
				return this.localStore;
			}

			if (this.replicationStore != null && this.replicationStore.Contains(documentName))
			{
				return this.replicationStore;
			}

			throw new InvalidOperationException($"Document {documentName} was not found!");
		}

		public bool Contains(Guid jobId)
		{
			string documentName = GetDocumentName<JobData>(jobId);

			return Contains(documentName);
		}

		private bool Contains(string documentName)
		{
			return this.localStore.Contains(documentName) || (this.replicationStore != null && this.replicationStore.Contains(documentName));
		}

		public bool Contains<T>(Guid jobId)
		{
			string documentName = GetDocumentName<T>(jobId);

			return Contains(documentName);
		}

		public async Task<byte[]> LoadJobPreview(Guid jobId)
		{
			string documentName = GetDocumentName<JobPreview>(jobId);
			return await FindStore(documentName).Load(documentName).ConfigureAwait(false);
		}

		public async Task<T> Load<T>(Guid jobId)
		{
			string documentName = GetDocumentName<T>(jobId);
			return await FindStore(documentName).Load<T>(documentName).ConfigureAwait(false);
		}

		public Task SaveJobPreview(Guid jobId, byte[] jobPreview)
		{
			string documentName = GetDocumentName<JobPreview>(jobId);
			return this.localStore.Save(documentName, jobPreview);
		}

		public Task Save<T>(Guid jobId, T item)
		{
			string documentName = GetDocumentName<T>(jobId);
			return this.localStore.Save(documentName, item);
		}

		/// <summary>
		/// Returns false when the document already exists locally or when saving throws. The
		/// replication store is not checked.
		/// </summary>
		public async Task<bool> TrySave<T>(Guid jobId, T item)
		{
			var documentName = GetDocumentName<T>(jobId);
			try
			{
				if (this.localStore.Contains(documentName))
				{
					return false;
				}

				await this.localStore.Save(documentName, item).ConfigureAwait(false);

				return true;
			}
			catch (Exception exception)
			{
				logger.Warn(exception, $"Saving of file {documentName} failed."); // not a critical failure on main flow
				return false;
			}
		}

		public async Task<bool> Delete<T>(Guid jobId)
		{
			return await Delete(GetDocumentName<T>(jobId)).ConfigureAwait(false);
		}

		private async Task<bool> Delete(string documentName)
		{
			bool deletedFromReplicationStore = true;
			// The replicated copy is deleted first, and only when the current location spools. If
			// that delete fails, && skips the local delete and false is returned. Without
			// replication or spooling, only the local result counts.
			if (this.replicationStore != null && this.locationConfiguration.Current.Spooling)
			{
				deletedFromReplicationStore = await this.replicationStore.Delete(documentName).ConfigureAwait(false);
			}

			return deletedFromReplicationStore && await this.localStore.Delete(documentName).ConfigureAwait(false);
		}

		public async Task<bool> DeleteJob(Guid jobId)
		{
			List<string> documentNames = CreateDocumentNamesFromGuid(jobId);
			bool deletedSuccessFully = true;
			foreach (string documentName in documentNames)
			{
				// &= still tries every document after a failure. The result is true only if all
				// four deletions return true.
				deletedSuccessFully &= await Delete(documentName).ConfigureAwait(false);
			}

			return deletedSuccessFully;
		}

		private static List<string> CreateDocumentNamesFromGuid(Guid jobId)
		{
			return new List<string>
			{
				GetDocumentName<JobData>(jobId),
				GetDocumentName<JobPreview>(jobId),
				GetDocumentName<JobInfo>(jobId),
				GetDocumentName<ControllerInfo>(jobId)
			};
		}

		private DateTime GetLastModified(string documentName)
		{
			DocumentInfo info = this.localStore.GetDocumentInfo(documentName);
			return info.LastModified;
		}

		/// <summary>
		/// A document is deleted only if all of these hold: its name parses to a job id, that job
		/// is neither newly receiving nor in jobsToKeep, it was modified more than five minutes
		/// ago, and it has no ControllerInfo or one whose id equals controllerId. The async
		/// controller lookup comes last, so &amp;&amp; skips it once any earlier check fails. For
		/// example, a file modified 4 minutes ago is kept, while one modified 6 minutes ago becomes
		/// a candidate.
		/// </summary>
		public async Task Clean(List<Guid> jobsToKeep, string controllerId)
		{
			logger.Trace($"Jobs to keep when cleaning [{string.Join(",", jobsToKeep)}].");

			var newestJobsLimit = DateTime.UtcNow.AddMinutes(-5);
			var documentsInStore = this.localStore.ListDocuments(string.Empty);

			var currentReceivingJobs = await GetCurrentlyReceivingJobs(documentsInStore).ConfigureAwait(false);
			var documentsToDelete = new List<string>();

			foreach (string document in documentsInStore)
			{
				var jobGuid = GuidFromFileName(document);

				var shouldDelete = jobGuid != Guid.Empty
				                   && !currentReceivingJobs.Contains(jobGuid)
				                   && !jobsToKeep.Contains(jobGuid)
				                   && GetLastModified(document) < newestJobsLimit
				                   && await JobBelongsToController(jobGuid, controllerId).ConfigureAwait(false);

				if (shouldDelete)
				{
					documentsToDelete.Add(document);
				}
			}

			logger.Debug($"[{documentsToDelete.Count}] redundant job files found for controller [{controllerId}].");
			logger.Trace($"Job files to be deleted [{string.Join(", ", documentsToDelete)}].");

			documentsToDelete.ForEach(document =>
				{
					Delete(document);
				});
		}

		/// <summary>
		/// A receiving job is protected for one clean only. The set found now is saved for the next
		/// call, and jobs already in the previously saved set are dropped from the result. For
		/// example, clean 1 sees job A receiving and protects it; if clean 2 still sees A
		/// receiving, A is no longer protected. When nothing is receiving, the file is only
		/// deleted, so the next call starts from an empty set.
		/// </summary>
		private async Task<IEnumerable<Guid>> GetCurrentlyReceivingJobs(List<string> documentsInStore)
		{
			// This is read before the file is replaced below, so the result compares against the
			// previous clean.
			var receivingJobsFromLastClean = this.localStore.Contains(lastCleanReceivingJobsFileName)
				? await this.localStore.Load<List<Guid>>(lastCleanReceivingJobsFileName).ConfigureAwait(false)
				: new List<Guid>();

			List<Guid> receivingJobs = GetReceivingJobs(documentsInStore);

			if (this.localStore.Contains(lastCleanReceivingJobsFileName))
			{
				await this.localStore.Delete(lastCleanReceivingJobsFileName).ConfigureAwait(false);
			}

			if (receivingJobs.Count > 0)
			{
				await this.localStore.Save(lastCleanReceivingJobsFileName, receivingJobs).ConfigureAwait(false);
			}

			return receivingJobs.Except(receivingJobsFromLastClean);
		}

		private List<Guid> GetReceivingJobs(List<string> documents)
		{
			List<Guid> receivingJobs =
				documents.Where(d => d.EndsWith(jobItemSuffixes[typeof(ControllerInfo)])).Select(GuidFromFileName)
					.Where(guid => guid != Guid.Empty).ToList();

			// A job counts as receiving when it has a .job document but no .controller document.
			// For example, "g1.job", "g1.controller" and "g2.job" give [g2].
			return documents.Where(d => d.EndsWith(jobItemSuffixes[typeof(JobData)])).Select(GuidFromFileName).Where(guid => guid != Guid.Empty).Except(receivingJobs).ToList();
		}

		private Guid GuidFromFileName(string fileName)
		{
			// A name that is not a Guid leaves Guid.Empty, which the callers filter out.
			Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out Guid jobGuid);
			return jobGuid;
		}

		private async Task<bool> JobBelongsToController(Guid jobGuid, string controllerId)
		{
			// A job without controller info counts as belonging to this controller, so Clean may
			// delete it. The check covers both stores.
			if (!Contains<ControllerInfo>(jobGuid))
			{
				return true;
			}

			ControllerInfo info = await Load<ControllerInfo>(jobGuid).ConfigureAwait(false);

			return controllerId == info.Id;
		}

		public List<Guid> GetReceivingJobs()
		{
			IEnumerable<string> documents = this.localStore.ListDocuments(string.Empty);
			return GetReceivingJobs(documents.ToList());
		}

		public long GetDataFileSize(Guid jobId)
		{
			string documentName = GetDocumentName<JobData>(jobId);
			IDocumentStore store = FindStore(documentName);

			return store.GetDocumentInfo(documentName).Size;
		}

		/// <summary>
		/// Does nothing without a replication store. It loads JobInfo from whichever store
		/// FindStore picks, then copies the data, the JobInfo and, if present, the preview to the
		/// replication store in parallel. Any failure is logged as a warning and not thrown, so a
		/// partly replicated job can remain.
		/// </summary>
		public async Task Share(Guid jobId)
		{
			if (this.replicationStore == null)
			{
				return;
			}

			try
			{
				var job = await Load<JobInfo>(jobId).ConfigureAwait(false);

				var replicationTasks = new List<Task>
				{
					Share<JobData>(jobId),
					this.replicationStore.Save(GetDocumentName<JobInfo>(jobId), job)
				};
			
				if (Contains<JobPreview>(jobId))
				{
					replicationTasks.Add(Share<JobPreview>(jobId));
				}

				await Task.WhenAll(replicationTasks).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				logger.Warn(exception, $"Could not replicate job [{jobId}].");
			}
		}

		private async Task Share<T>(Guid jobId)
		{
			string fileName = GetDocumentName<T>(jobId);

			logger.Debug($"Replicating document [{fileName}].");

			// The source is always the local store. Both streams are disposed whether the copy
			// ends or throws.
			using (Stream source = this.localStore.Open(fileName))
			using (Stream destination = this.replicationStore.Create(fileName, false))
			{
				await source.Copy(destination, this.jobStoreConfiguration.BufferSize, 0).ConfigureAwait(false);
			}
		}

		public DateTime LastModified(Guid jobId)
		{
			string documentName = GetDocumentName<JobData>(jobId);
			IDocumentStore store = FindStore(documentName);
			return store.GetDocumentInfo(documentName).LastModified;
		}

		/// <summary>
		/// Empty marker type whose only use is as the key for the ".job" suffix.
		/// </summary>
		private class JobData
		{
		}
	}
}
