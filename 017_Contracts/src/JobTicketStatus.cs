/*
 * Reply to a submitted job ticket: whether the job was accepted and a message to show.
 */
using Newtonsoft.Json;

namespace Contracts
{
	public class JobTicketStatus
	{
		public readonly bool JobAccepted;
		public readonly string MessageToDisplay;

		/// <summary>
		/// Ignored by JSON, so a deserialized status always reports false here; only the
		/// three-argument constructor can set it.
		/// </summary>
		[JsonIgnore]
		public readonly bool CommunicationFailed;

		[JsonConstructor]
		public JobTicketStatus(bool jobAccepted, string messageToDisplay)
		{
			JobAccepted = jobAccepted;
			MessageToDisplay = messageToDisplay;
			CommunicationFailed = false;
		}

		public JobTicketStatus(bool jobAccepted, string messageToDisplay, bool communicationFailed)
		{
			JobAccepted = jobAccepted;
			MessageToDisplay = messageToDisplay;
			CommunicationFailed = communicationFailed;
		}
	}
}
