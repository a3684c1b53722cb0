/*
 * A request to print one job for a user on a printer, with an optional queue of strings for the
 * path to the printing spooler and an Offline flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Contracts
{
	public class PrintRequest
	{
		public readonly string RequestId;
		public readonly PrintJob PrintJob;
		public readonly User User;
		public readonly Printer Printer;
		public readonly Queue<string> PathToPrintingSpooler;
        /// <summary>
        /// Not serialized, and the JSON constructor passes false, so a deserialized request is
        /// never offline.
        /// </summary>
        [JsonIgnore]
		public readonly bool Offline;

        [JsonConstructor]
		public PrintRequest(string requestId, PrintJob printJob, User user, Printer printer, Queue<string> pathToPrintingSpooler = null)
			: this(requestId, printJob, user, printer, false, pathToPrintingSpooler)
        {
            
        }

        /// <summary>
        /// Only this overload can set Offline to true.
        /// </summary>
        public PrintRequest(string requestId, PrintJob printJob, User user, Printer printer, bool offline, Queue<string> pathToPrintingSpooler = null)
		{
			PrintJob = printJob;
			User = user;
			Printer = printer;
			RequestId = requestId;
			PathToPrintingSpooler = pathToPrintingSpooler;
            Offline = offline;
		}

		public override string ToString()
		{
			return $"RequestId=[{RequestId}] PrintJob=[{PrintJob}], User=[{User}], Printer=[{Printer}].";
		}
	}
}
