/*
 * Pairs an HTTP authentication method with its string settings; the indexer reads a setting
 * directly and throws KeyNotFoundException when the key is absent.
 */
using System.Collections.Generic;

namespace Contracts
{
	public class HttpAuthenticationConfiguration
	{
		public HttpAuthenticationMethod Method { get; }
		public readonly Dictionary<string, string> Configuration;
		public string this[string key] => Configuration[key];

		public HttpAuthenticationConfiguration(HttpAuthenticationMethod method, Dictionary<string, string> configuration)
		{
			Method = method;
			Configuration = configuration;
		}
	}
}
