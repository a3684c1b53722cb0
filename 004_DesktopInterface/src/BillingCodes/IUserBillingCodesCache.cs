/*
 * Looks up a billing code cache by product user name.
 */
namespace DesktopInterface.BillingCodes
{
    public interface IUserBillingCodesCache
    {
        IBillingCodesCache this[string productUserName] { get; }
    }
}
