/*
 * Holds local and remote configuration values; ConfigurationKeyAttribute calls
 * InitializeRemoteConfiguration and waits on it when a required key has no usable value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Configuration
{
    public interface IConfigurationProvider
    {
        IDictionary<string, ConfigurationValue> Configuration { get; }
        Dictionary<string, string> RemoteConfiguration { get; }
        bool InitializeLocalConfiguration();
        Task InitializeRemoteConfiguration(IRemoteConfigurationProvider remoteConfigurationProvider);
        void Stop();
    }
}
