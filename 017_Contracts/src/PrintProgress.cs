/*
 * Progress notice tying a print request id to the job it prints.
 */
using System;

namespace Contracts
{
	public class PrintProgress
	{
		public readonly string RequestId;
		public readonly Guid JobGuid;

		public PrintProgress(string requestId, Guid jobGuid)
		{
			JobGuid = jobGuid;
			RequestId = requestId;
		}

        public override string ToString()
        {
			return $"RequestId=[{RequestId}] JobGuid=[{JobGuid}].";
        }	
	}
}
