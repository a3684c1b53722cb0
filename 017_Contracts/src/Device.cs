/*
 * Describes a device by name, location and the names of its direct queues; ToString lists the
 * queues comma-separated for logging.
 */
using System.Collections.Generic;

namespace Contracts
{
	public class Device
	{
		public readonly string Name;
		public readonly string Location;
		public readonly List<string> DirectQueues;

		public Device(string name, string location, List<string> directQueues)
		{
			Name = name;
			Location = location;
			DirectQueues = directQueues;
		}

		public override string ToString()
		{
			return string.Format("Name=[{0}], Location=[{1}], DirectQueues=[{2}]", Name, Location, string.Join(", ", DirectQueues));
		}
	}
}
