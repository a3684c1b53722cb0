/*
 * One status entry in a job's history with its time and an optional note, which defaults to null.
 */
using System;

namespace Contracts
{
	public class JobLog
	{
		public readonly JobStatus Status;
		public readonly DateTime Date;
		public readonly string Note;

		public JobLog(JobStatus status, DateTime date, string note = null)
		{
			Status = status;
			Date = date;
			Note = note;
		}

		public override string ToString()
		{
			return string.Format("Status=[{0}], Date=[{1}], Note=[{2}]", Status, Date, Note);
		}
	}
}
