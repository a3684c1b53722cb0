/*
 * One entry found on the network: id, name, IP addresses, an entry type and free-form string
 * attributes, all read-only after construction.
 */
using System.Collections.Generic;

namespace Contracts
{
	public class NetworkEntry
	{
		public string Id { get; }
		public string Name { get; }
		public string[] Ips { get; }
		public NetworkEntryType Type { get; }
		public Dictionary<string, string> Attributes { get; }

		public NetworkEntry(string id,
			string name, 
			string[] ips, 
			NetworkEntryType type,
			Dictionary<string, string> attributes)
		{
			Id = id;
			Name = name;
			Ips = ips;
			Type = type;
			Attributes = attributes;
		}
	}
}
