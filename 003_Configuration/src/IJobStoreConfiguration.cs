/*
 * Settings for where jobs are stored and how they are replicated to a shared folder.
 */
using System.ComponentModel;
using Configuration.Attributes;

namespace Configuration
{
    public interface IJobStoreConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        [ConfigurationKey]
        string SpoolerCleanerSchedule { get; }

        /// <summary>
        /// Required and not overridable: the remote value must name a JobReplication member.
        /// </summary>
        [ConfigurationKey]
        JobReplication JobReplication { get; }

        [ConfigurationKey]
        [TypeConverter(typeof(StringToCredentials))]
        Credentials ReplicationSharedFolderCredentials { get; }

        [ConfigurationKey]
        [TypeConverter(typeof(StringToSystemPath))]
        string ReplicationSharedFolder { get; }

        /// <summary>
        /// Stored under jobStorePath; the value, or the default "JobStore", passes through
        /// StringToSystemPath.
        /// </summary>
        [ConfigurationKey(Key = "jobStorePath", IsOverridable = true, DefaultValue = "JobStore")]
        [TypeConverter(typeof(StringToSystemPath))]
        string Path { get; }

        [ConfigurationKey(DefaultValue = "receiving")]
        string ReceivingFolder { get; }
    }
}
