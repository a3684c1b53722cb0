using System.Threading.Tasks;
using Contracts;

namespace DesktopInterface.BillingCodes
{
    /// <summary>
    /// One user's billing codes as the spooler serves them; roots and children are kept until Drop.
    /// </summary>
    public interface IBillingCodesCache
    {
        Task<BillingCode[]> GetRoots();

        Task<BillingCode[]> GetChildren(BillingCode billingCode);

        Task<BillingCode[]> GetRecentlyUsed();

        Task<BillingCode[]> SearchBillingCodes(string pattern);

        /// <summary>
        /// Returns false when the spooler no longer knows the code, i.e. the cache is probably out of date.
        /// </summary>
        Task<bool> SelectCode(BillingCode billingCode);

        void Drop();
    }
}
