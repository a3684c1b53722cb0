/*
 * Describes a network location with its addresses and a spooling flag, built from a NetworkEntry.
 */
using System;
using Contracts;

namespace Configuration
{
	public class Location
	{
		public string Id;

		public string Name;

		public string[] Addresses;

		public bool Spooling;

		public override string ToString()
		{
			return $"Addresses: [{string.Join(",", Addresses)}, Spooling: [{Spooling}]]";
		}

		/// <summary>
		/// Subnet entries get the empty GUID as their id. Spooling is false when there is no
		/// spooling attribute, and bool.Parse throws on any text other than true or false.
		/// </summary>
		public static Location FromNetworkEntry(NetworkEntry networkEntry)
		{
			return new Location
			{
				Id = networkEntry.Type == NetworkEntryType.Subnet ? Guid.Empty.ToString() : networkEntry.Id,
				Name = networkEntry.Name,
				Addresses = networkEntry.Ips,
				Spooling = networkEntry.Attributes.ContainsKey("spooling") && bool.Parse(networkEntry.Attributes["spooling"]),
			};
		}
	}
}
