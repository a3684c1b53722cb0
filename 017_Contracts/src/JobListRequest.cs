/*
 * Asks for the job list of a spooler and a controller; in JSON they appear as "SpoolerGuid" and
 * "spocGuid" rather than the field names.
 */
using Newtonsoft.Json;

namespace Contracts
{
	public class JobListRequest
	{
		[JsonProperty("SpoolerGuid")]
		public readonly string SpoolerId;

		[JsonProperty("spocGuid")]
		public readonly string ControllerId;

		public JobListRequest(string spoolerId, string controllerId)
		{
			SpoolerId = spoolerId;
			ControllerId = controllerId;
		}
	}
}
