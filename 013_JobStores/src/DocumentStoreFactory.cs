/*
 * Builds FileDocumentStore instances from the job store configuration. The local store uses the
 * configured path; the remote store uses the replication shared folder. Both get the configured
 * buffer size and serializer.
 */
using Configuration;
using DocumentStore;

namespace JobStores
{
	public class DocumentStoreFactory : IDocumentStoreFactory
	{
		private readonly IJobStoreConfiguration jobStoreConfiguration;
		private readonly IDataSerializer serializer;

		public DocumentStoreFactory(IJobStoreConfiguration jobStoreConfiguration, IDataSerializer serializer)
		{
			this.jobStoreConfiguration = jobStoreConfiguration;
			this.serializer = serializer;
		}

		public IDocumentStore CreateLocal()
		{
			return new FileDocumentStore(jobStoreConfiguration.Path, jobStoreConfiguration.BufferSize, serializer, null);
        }

		public IDocumentStore CreateRemote()
		{
			// A non-empty user name selects the constructor that takes credentials. Otherwise the
			// shared folder is opened the same way as the local path.
			if (!string.IsNullOrEmpty(this.jobStoreConfiguration.ReplicationSharedFolderCredentials.UserName))
			{
				return new FileDocumentStore(
					this.jobStoreConfiguration.ReplicationSharedFolder,
					this.jobStoreConfiguration.BufferSize,
					this.jobStoreConfiguration.ReplicationSharedFolderCredentials.UserName,
					this.jobStoreConfiguration.ReplicationSharedFolderCredentials.Password,
					this.serializer);
			}

			return new FileDocumentStore(this.jobStoreConfiguration.ReplicationSharedFolder, this.jobStoreConfiguration.BufferSize, this.serializer, null);
		}
	}
}
