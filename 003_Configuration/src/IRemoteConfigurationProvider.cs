using System.Collections.Generic;
using System.Threading.Tasks;

namespace Configuration
{
    /// <summary>
    /// Provides remote configuration as string pairs.
    /// </summary>
    public interface IRemoteConfigurationProvider
    {
        Task<bool> Start();
        void Stop();
        Task<Dictionary<string, string>> GetConfiguration();
        bool OfflineMode { get; }
    }
}
