/*
 * Binds a job's metadata to the stream holding its data.
 */
using System.IO;

namespace Contracts
{
	public class Job
	{
		public readonly JobInfo Info;
        public readonly Stream Data;

        public Job(JobInfo info, Stream data)
        {
	        this.Data = data;
			this.Info = info;
        }
	}
}
