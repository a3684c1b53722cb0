/*
 * Mutable metadata for a received job, serialized with Json.NET. It covers identity, size, queue,
 * user names, billing code, spooler, sender, languages, 2D or 3D properties and finishing options,
 * plus receive and print times.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Contracts
{
	public class JobInfo
	{
		public Guid Id;
		public long Size;
		public string Title;
		public string QueueName;
		public Tag[] Tags;
		/// <summary>
		/// Written and read in JSON under the name "UserName".
		/// </summary>
		[JsonProperty("UserName")]
		public string ReceivedUserName;
		public string SafeQUserName;
		public long? BillingCodeId;
		public Guid SpoolerId;
		public string SenderAddress;
        public List<JobLanguage> JobLanguages;
        public PrintJobProperties Properties;
        public PrintJobProperties3D Properties3D;
		public FinishingOptions FinishingOptions;

		public DateTime ReceivingStarted;
		public DateTime Printed;

		/// <summary>
		/// Only jobs on the queue named exactly "TorleTec.be3D" count as 3D; the match is
		/// case-sensitive.
		/// </summary>
		[JsonIgnore]
		public bool Is3DJob => QueueName == "TorleTec.be3D";

        /// <summary>
        /// When the JSON omits IsParsable, Json.NET fills in true instead of leaving false,
        /// matching the initializer.
        /// </summary>
        [DefaultValue(true)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool IsParsable = true;

        public JobInfo() { }

        /// <summary>
        /// Fields not passed here, such as Tags, Properties, Properties3D and FinishingOptions,
        /// stay null.
        /// </summary>
        [JsonConstructor]
        public JobInfo(
            Guid id,
            string title,
            long dataFileSize,
            string queueName,
            string receivedUserName,
            Guid spoolerId,
            DateTime receivingStarted,
			string senderAddress)
        {
            this.Id = id;
            this.Title = title;
            this.Size = dataFileSize;
            this.QueueName = queueName;
            this.ReceivedUserName = receivedUserName;
            this.SpoolerId = spoolerId;
            ReceivingStarted = receivingStarted;
			SenderAddress = senderAddress;
        }
    }
}
