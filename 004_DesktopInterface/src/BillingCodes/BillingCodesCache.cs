/*
 * Caches one user's billing codes from the user server. Roots and each code's children load on
 * first request and stay until Drop clears both. Recently used codes, searches and selections
 * always go to the server. Every request carries the user name given at construction.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Contracts;
using RemoteProxies;

namespace DesktopInterface.BillingCodes
{
    public class BillingCodesCache : IBillingCodesCache
    {
        private readonly IUserServer userServer;
        private readonly string userName;
        private readonly ConcurrentDictionary<long, BillingCode[]> children = new ConcurrentDictionary<long, BillingCode[]>();
        private BillingCode[] roots;

        public BillingCodesCache(IUserServer userServer, string userName)
        {
            this.userServer = userServer;
            this.userName = userName;
        }

        public async Task<BillingCode[]> GetRoots()
        {
            // Only a null field triggers a load, so an empty array from the server is kept.
            return roots ?? (roots = await userServer.LoadRootBillingCodes(new BillingCodeRequest(userName)).ConfigureAwait(false));
        }

        public async Task<BillingCode[]> GetChildren(BillingCode billingCode)
        {
            // Entries are keyed by Id, so different BillingCode objects with one Id share an
            // entry.
            if (!children.TryGetValue(billingCode.Id, out var loaded))
            {
                loaded = (await userServer.LoadBillingCode(new BillingCodeRequest(userName, billingCode.Id)).ConfigureAwait(false)).Children;
                // The indexer overwrites, so concurrent first loads of one Id leave the last
                // result.
                children[billingCode.Id] = loaded;
            }

            return loaded;
        }

        public Task<BillingCode[]> GetRecentlyUsed()
        {
            return userServer.LoadRecentlyUsedBillingCodes(new BillingCodeRequest(userName));
        }

        public Task<BillingCode[]> SearchBillingCodes(string pattern)
        {
            return userServer.SearchBillingCodes(new BillingCodeSearchRequest(userName, pattern));
        }

        public Task<bool> SelectCode(BillingCode billingCode)
        {
            return userServer.SelectBillingCode(new BillingCodeRequest(userName, billingCode.Id));
        }

        public void Drop()
        {
            // Clearing both makes the next GetRoots and GetChildren calls reload from the server.
            roots = null;
            children.Clear();
        }
    }
}
