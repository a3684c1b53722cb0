/*
 * Interfaces for four controller services, each method taking a single argument; the three
 * authentication methods share one credentials type and one result type.
 */
using System.Collections.Generic;
using Contracts;

namespace RemoteProxies
{
    // The controller's services, named as the requests that reach it ("Service.member").

    public interface AuthenticationService
    {
        AuthenticationResult AuthenticateUserByUsernameAndPassword(UserCredentials credentials);
        AuthenticationResult AuthenticateByCardNumber(UserCredentials credentials);
        AuthenticationResult AuthenticateByUserPin(UserCredentials credentials);
    }

    public interface UserService
    {
        bool checkUserExists(string userName);
    }

    public interface BillingCodeService
    {
        BillingCode[] loadRootBillingCodes(BillingCodeRequest request);
        BillingCode loadBillingCodeById(BillingCodeRequest request);
        bool selectBillingCode(BillingCodeRequest request);
        BillingCode[] loadRecentlyUsedBillingCodes(BillingCodeRequest request);
        BillingCode[] searchBillingCodes(BillingCodeSearchRequest request);
    }

    public interface ConfigurationService
    {
        /// <summary>
        /// The only member whose parameter is an untyped object, and it returns a string-to-string
        /// dictionary.
        /// </summary>
        Dictionary<string, string> getConfigurationAsMap(object parameter);
    }
}
