/*
 * Holds the fixed description of one received print job: spooler and job identifiers, title, size,
 * billing code, queue, user, sender, tags, print properties and a status log. FromJobInfo builds
 * one from a JobInfo. It seeds the log with an Accepted entry at the receiving start time, adds a
 * Printed entry when a print time is set, and replaces a null tag array with an empty one.
 * ToString flattens the fields into one line of text.
 */
using System;
using System.Collections.Generic;
using Contracts.ManagementServer;

namespace Contracts
{
    public class JobTicket
    {
        public readonly Guid SpoolerGuid;
        public readonly Guid JobGuid;
        public readonly string JobTitle;
        public readonly long JobSize;
        public readonly long? BillingCodeId;
        public readonly string QueueName;
        public readonly string UserName;
        public readonly string SenderAddress;
        public readonly Tag[] Tags;
        public readonly string SpoolerHostName;
        public readonly bool SpoolerIsServer;

        public readonly PrintJobProperties Properties;

        /// <summary>
        /// The field is readonly, but the list itself can still be added to after construction.
        /// </summary>
        public readonly List<JobLog> JobLogs;

        public JobTicket(
            Guid spoolerGuid,
            Guid jobGuid,
            string jobTitle,
            long jobSize,
            long? billingCodeId,
            string queueName,
            string userName,
            string senderAddress,
            Tag[] tags,
            PrintJobProperties properties,
            List<JobLog> jobLogs,
            string spoolerHostName,
            bool spoolerIsServer)
        {
            SpoolerGuid = spoolerGuid;
            JobGuid = jobGuid;
            JobTitle = jobTitle;
            JobSize = jobSize;
            BillingCodeId = billingCodeId;
            QueueName = queueName;
            UserName = userName;
            SenderAddress = senderAddress;
            Tags = tags;
            Properties = properties;
            JobLogs = jobLogs;
            SpoolerHostName = spoolerHostName;
            SpoolerIsServer = spoolerIsServer;
        }

        public static JobTicket FromJobInfo(JobInfo jobInfo, string spoolerHostName, bool isSpoolerServer)
        {
            // Every log built here starts with Accepted at ReceivingStarted, with null as the
            // third argument where the Printed entry passes its note.
            var jobLogs = new List<JobLog>(new[] { new JobLog(JobStatus.Accepted, jobInfo.ReceivingStarted, null) });

            // DateTime.MinValue stands for no print time. Any other value adds a Printed entry
            // stamped with that time and the PRINTED_OFFLINE note, giving two log entries in all.
            if (jobInfo.Printed != DateTime.MinValue)
            {
                jobLogs.Add(new JobLog(JobStatus.Printed, jobInfo.Printed, printedOfflineJobNote));
            }

            return new JobTicket(
                jobInfo.SpoolerId,
                jobInfo.Id,
                jobInfo.Title,
                jobInfo.Size,
                jobInfo.BillingCodeId,
                jobInfo.QueueName,
                jobInfo.SafeQUserName,
                jobInfo.SenderAddress,
                jobInfo.Tags ?? new Tag[] { },
                jobInfo.Properties,
                jobLogs,
                spoolerHostName,
                isSpoolerServer
            );
        }

        public override string ToString()
        {
            // string.Join throws on a null sequence, so Tags must not be null here. FromJobInfo
            // ensures this; callers of the public constructor must pass a non-null array.
            // SpoolerHostName and SpoolerIsServer are not included in the text.
            var tags = string.Join(", ", Tags);
            return $"{nameof(UserName)}=[{UserName}], {nameof(QueueName)}=[{QueueName}], {nameof(JobGuid)}=[{JobGuid}], {nameof(JobTitle)}=[{JobTitle}], {nameof(SpoolerGuid)}=[{SpoolerGuid}], " +
                $"{nameof(JobSize)}=[{JobSize}], {nameof(BillingCodeId)}=[{BillingCodeId}], {nameof(SenderAddress)}=[{SenderAddress}], {nameof(Tags)}=[{tags}], {nameof(Properties)}=[{Properties}], {nameof(JobLogs)}=[{string.Join(", ", JobLogs)}]";
        }

        private const string printedOfflineJobNote = "PRINTED_OFFLINE";
    }
}
