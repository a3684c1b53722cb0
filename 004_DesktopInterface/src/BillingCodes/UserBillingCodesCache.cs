using System;
using System.Collections.Concurrent;

namespace DesktopInterface.BillingCodes
{
    /// <summary>
    /// One billing code cache per user, made by the container (Windsor's delegate factory).
    /// </summary>
    public class UserBillingCodesCache : IUserBillingCodesCache
    {
        private readonly Func<string, IBillingCodesCache> createCache;
        private readonly ConcurrentDictionary<string, IBillingCodesCache> caches = new ConcurrentDictionary<string, IBillingCodesCache>();

        public UserBillingCodesCache(Func<string, IBillingCodesCache> createCache)
        {
            this.createCache = createCache;
        }

        public IBillingCodesCache this[string productUserName] => caches.GetOrAdd(productUserName, createCache);
    }
}
