/*
 * Settings for receiving print jobs: listening ports, authentication, job analysis and how a user
 * name is found in a job title or PJL. Properties with neither a default nor IsRequired = false
 * are required, so a missing value starts the remote load and can end in an exception.
 * Non-overridable ones ignore local values.
 */
using System;
using System.ComponentModel;
using System.Text;
using Configuration.Attributes;
using Contracts;

namespace Configuration
{
    public interface IReceiveConfiguration : ICommonConfiguration, IConfigurationChangeNotifier
    {
        [ConfigurationKey(IsOverridable = true)]
        AuthenticationType AuthenticationType { get; }

        [ConfigurationKey(IsOverridable = true)]
        bool CacheCredentials { get; }

        [ConfigurationKey]
        Resolution JobAnalysisResolution { get; }

        /// <summary>
        /// The key name is unrelated to the property name, so GetKey does not derive it.
        /// </summary>
        [ConfigurationKey(Key = "SQLPRPrt", IsOverridable = true)]
        int Port { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = false)]
        bool LegacyClientEnabled { get; }

        [ConfigurationKey(IsOverridable = true, DefaultValue = 9100)]
        int LegacyClientPort { get; }

        [ConfigurationKey(DefaultValue = 30000, IsOverridable = true)]
        int WaitForDataTimeout { get; }

        /// <summary>
        /// The long literal keeps the default the same type as the property.
        /// </summary>
        [ConfigurationKey(DefaultValue = 256000L, IsOverridable = true)]
        long HeaderAnalysisBufferSize { get; }

        /// <summary>
        /// The default is an enum constant, not a string, so it already has the property type.
        /// </summary>
        [ConfigurationKey(DefaultValue = JobLanguage.Autodetect, IsOverridable = true)]
        JobLanguage DefaultJobLanguage { get; }

        [ConfigurationKey(Key = "billing-codes-enabled")]
        bool BillingCodesEnabled { get; }

        [ConfigurationKey(DefaultValue = "../universal-pcl-driver", IsOverridable = true)]
        string UniversalDriverPath { get; }

        [ConfigurationKey(IsOverridable = true)]
        bool? DeviceUpdate { get; }

        /// <summary>
        /// Cron rule key: ParseTimeSpan randomizes any "_/N" step and returns half the firing
        /// interval, e.g. an hourly rule gives 30 minutes.
        /// </summary>
        [ConfigurationKey(Key = "billingCodesSyncCronRule", IsOverridable = true)]
        TimeSpan BillingCodesCacheExpiration { get; }

        /// <summary>
        /// The key contains "Minutes", so a value of "30" means thirty minutes.
        /// </summary>
        [ConfigurationKey(Key = "deviceUpdateIntervalMinutes", IsOverridable = true)]
        TimeSpan DeviceUpdateInterval { get; }

        [ConfigurationKey(Key = "removeInvalidCharactersFromJobTitle", IsOverridable = true)]
        bool NormalizeJobTitle { get; }


        /// <summary>
        /// Converted with StringToEncoding, so "default" or a blank value yields Encoding.Default.
        /// </summary>
        [ConfigurationKey(IsOverridable = true)]
        [TypeConverter(typeof(StringToEncoding))]
        Encoding LprEncoding { get; }

        [ConfigurationKey(DefaultValue = 5000, IsOverridable = true)]
        int ProcessingTimeWithoutNotification { get; }
           
        [ConfigurationKey(IsOverridable = true)]
        int MaxParallelJobProcessing { get; }

        /// <summary>
        /// Not overridable: only the remote value is used.
        /// </summary>
        [ConfigurationKey]
        UserNameFormat UserNameFormat { get; }

        [ConfigurationKey(IsOverridable = true)]
        string Username { get; }

        [ConfigurationKey(Key = "parseUserFromTitle", IsOverridable = true)]
        string UserNamesToBeReplaced { get; }

        [ConfigurationKey(Key = "parseUserFromTitleDelimiter", IsOverridable = true)]
        string UserNameDelimiterInJobTitle { get; }

        [ConfigurationKey(Key = "parseUserFromTitleIndex", IsOverridable = true)]
        int UserNameIndexInJobTitle { get; }

        [ConfigurationKey(Key = "parseUserFromTitlePreserverTitle", IsOverridable = true)]
        bool PreserveJobTitle { get; }

        [ConfigurationKey(Key = "ParserPJLUser", IsOverridable = true)]
        string UserNamePjlPattern { get; }

        [ConfigurationKey(Key = "parseUserFromJob", IsOverridable = true)]
        bool ParseUserNameFromPjl { get; }

        [ConfigurationKey]
        string SecureQueueDisplayName { get; }

        /// <summary>
        /// Has a default but is not overridable, so a local value is ignored and the remote value
        /// or the default is used.
        /// </summary>
        [ConfigurationKey(DefaultValue = "SafeQPort")]
        string QueuePortIdentificator { get; }

        [ConfigurationKey(IsOverridable = true)]
        PaperSize DefaultPaperSize { get; }
    }
}
