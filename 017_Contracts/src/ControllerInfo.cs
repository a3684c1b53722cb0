/*
 * Wraps a controller id; the constructor is the one Json.NET uses to deserialize it.
 */
using Newtonsoft.Json;

namespace Contracts
{
	public class ControllerInfo
	{
		public string Id;

		[JsonConstructor]
		public ControllerInfo(string id)
		{
			Id = id;
		}
	}
}
