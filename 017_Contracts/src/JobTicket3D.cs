/*
 * Ticket describing a 3D print job together with the spooler that holds it. FromJobInfo builds one
 * from received JobInfo plus the spooler's host name and server flag, and every field is set once
 * in the constructor.
 */
using System;

namespace Contracts
{
    public class JobTicket3D
    {
        public readonly Guid JobGuid;
        public readonly string JobTitle;
        public readonly long JobSize;
        public readonly string QueueName;
        public readonly string UserName;
        public readonly string SenderAddress;
        public readonly Tag[] Tags;
        public readonly string SpoolerHostName;
        public readonly bool SpoolerIsServer;
        public readonly PrintJobProperties3D Properties;
        /// <summary>
        /// Unlike the other fields, SpoolerGuid is not readonly and can be reassigned after
        /// construction.
        /// </summary>
        public Guid SpoolerGuid;

        public JobTicket3D(
            Guid spoolerGuid, 
            Guid jobGuid, 
            string jobTitle, 
            long jobSize, 
            string queueName, 
            string userName, 
            string senderAddress, 
            Tag[] tags, 
            PrintJobProperties3D properties,
            string spoolerHostName,
            bool spoolerIsServer)
        {
            SpoolerGuid = spoolerGuid;
            JobGuid = jobGuid;
            JobTitle = jobTitle;
            JobSize = jobSize;
            QueueName = queueName;
            UserName = userName;
            SenderAddress = senderAddress;
            Tags = tags;
            Properties = properties;
            SpoolerHostName = spoolerHostName;
            SpoolerIsServer = spoolerIsServer;
        }

        /// <summary>
        /// The user name comes from SafeQUserName, not ReceivedUserName, and the properties from
        /// Properties3D. Null Tags become an empty array so ToString can join them.
        /// </summary>
        public static JobTicket3D FromJobInfo(JobInfo jobInfo, string spoolerHostName, bool isSpoolerServer)
        {
            return new JobTicket3D(
                jobInfo.SpoolerId, 
                jobInfo.Id, 
                jobInfo.Title, 
                jobInfo.Size, 
                jobInfo.QueueName,
                jobInfo.SafeQUserName,
                jobInfo.SenderAddress,
                jobInfo.Tags ?? new Tag[0],
                jobInfo.Properties3D,
                spoolerHostName,
                isSpoolerServer);
        }

        /// <summary>
        /// Lists user, queue, job id, title, spooler id, size, tags and properties, leaving out
        /// SenderAddress, SpoolerHostName and SpoolerIsServer.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "{0}=[{1}], {2}=[{3}], {4}=[{5}], {6}=[{7}], {8}=[{9}], {10}=[{11}], {12}=[{13}], {14}=[{15}]",
                "UserName", UserName,
                "QueueName", QueueName, 
                "JobGuid", JobGuid, 
                "JobTitle", JobTitle,
                "SpoolerGuid", SpoolerGuid,
                "JobSize", JobSize,
                "Tags", string.Join(", ", Tags), 
                "Properties", Properties);
        }
    }
}
