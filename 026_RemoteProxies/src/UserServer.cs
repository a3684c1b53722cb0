/*
 * Defines user and billing-code calls to the controller and implements them once on top of an
 * abstract ICommunicationClient. Subclasses supply the client and the Start/Stop behaviour. Every
 * call makes one TryRequest with retry enabled and no parameters. It passes the reply's status to
 * ValidateResponseStatus, which throws ApplicationException unless the status is Succeeded. If the
 * status is Succeeded, the call returns the reply data unchanged.
 */
using Common;
using Contracts;
using NLog;
using System;
using System.Threading.Tasks;

namespace RemoteProxies
{
  public interface IUserServer
  {
    Task<bool> Start();
    void Stop();
    Task<AuthenticationResult> Authenticate<TCredentials>(string service, TCredentials credentials, bool logCredentials = true);
    Task<bool> CheckUserName(string userName);
    Task<BillingCode[]> LoadRootBillingCodes(BillingCodeRequest billingCodeRequest);
    Task<BillingCode> LoadBillingCode(BillingCodeRequest billingCodeRequest);
    Task<bool> SelectBillingCode(BillingCodeRequest billingCodeRequest);
    Task<BillingCode[]> LoadRecentlyUsedBillingCodes(BillingCodeRequest billingCodeRequest);
    Task<BillingCode[]> SearchBillingCodes(BillingCodeSearchRequest billingCodeSearchRequest);
  }

  public abstract class UserServer : IUserServer
  {
    /// <summary>
    /// Supplied by the subclass; every request in this class goes through it, so it must be usable
    /// before any call is made.
    /// </summary>
    public abstract ICommunicationClient Client { get; }
    public abstract Task<bool> Start();
    public abstract void Stop();

    /// <summary>
    /// With logCredentials false, the debug line shows an empty string in place of
    /// credentials.ToString(). The reply is cast to AuthenticationResult, and a failed status
    /// throws instead of returning a result.
    /// </summary>
    public async Task<AuthenticationResult> Authenticate<TCredentials>(string service, TCredentials credentials, bool logCredentials = true)
    {
      logger.Debug($"Authenticating user {(logCredentials ? credentials.ToString() : "")} via [{service}] in Controller.");
      var result = await Client.TryRequest<TCredentials, AuthenticationResult>(service, credentials, null, true).ConfigureAwait(false);
      ValidateResponseStatus(result.Status, "Could not authenticate user on Controller.");
      return result.Data;
    }

    /// <summary>
    /// Sends the user name to UserService.checkUserExists. It returns the server's bool only when
    /// the status is Succeeded; any other status throws.
    /// </summary>
    public async Task<bool> CheckUserName(string username)
    {
      var result = await Client.TryRequest<string, bool>("UserService.checkUserExists", username, null, true).ConfigureAwait(false);
      ValidateResponseStatus(result.Status, "Could not authenticate user on Controller.");
      return result.Data;
    }

    /// <summary>
    /// Returns the array exactly as deserialized; nothing here turns a null reply into an empty
    /// array.
    /// </summary>
    public async Task<BillingCode[]> LoadRootBillingCodes(BillingCodeRequest billingCodeRequest)
    {
      logger.Debug($"Loading root billing codes for user [{billingCodeRequest.UserName}] from Controller.");
      var result = await Client.TryRequest<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRootBillingCodes", billingCodeRequest, null, true).ConfigureAwait(false);
      ValidateResponseStatus(result.Status, "Could not load root billing code from Controller.");
      return result.Data;
    }

    public async Task<BillingCode[]> LoadRecentlyUsedBillingCodes(BillingCodeRequest billingCodeRequest)
    {
      logger.Debug($"Loading recent billing codes for user [{billingCodeRequest.UserName}].");
      var result = await Client.TryRequest<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRecentlyUsedBillingCodes", billingCodeRequest, null, true).ConfigureAwait(false);
      ValidateResponseStatus(result.Status, "Could not load recent billing codes from Controller.");
      return result.Data;
    }

    /// <summary>
    /// Both bracketed values in the debug line come from UserName.
    /// </summary>
    public async Task<BillingCode[]> SearchBillingCodes(BillingCodeSearchRequest billingCodeSearchRequest)
    {
      logger.Debug($"Searching billing codes for user [{billingCodeSearchRequest.UserName}] matching patern [{billingCodeSearchRequest.UserName}].");
      var result = await Client.TryRequest<BillingCodeSearchRequest, BillingCode[]>("BillingCodeService.searchBillingCodes", billingCodeSearchRequest, null, true).ConfigureAwait(false);
      ValidateResponseStatus(result.Status, "Could not search for billing codes on Controller.");
      return result.Data;
    }

    /// <summary>
    /// Looks up one billing code by the Id and UserName carried in the request.
    /// </summary>
    public async Task<BillingCode> LoadBillingCode(BillingCodeRequest billingCodeRequest)
    {
      logger.Debug($"Loading billing code by id [{billingCodeRequest.Id}] for user [{billingCodeRequest.UserName}] from Controller.");
      var result = await Client.TryRequest<BillingCodeRequest, BillingCode>("BillingCodeService.loadBillingCodeById", billingCodeRequest, null, true).ConfigureAwait(false);
      ValidateResponseStatus(result.Status, "Could not load billing code from Controller.");
      return result.Data;
    }

    /// <summary>
    /// The returned bool is the controller's answer; a failed transport or HTTP status throws
    /// before it is read.
    /// </summary>
    public async Task<bool> SelectBillingCode(BillingCodeRequest billingCodeRequest)
    {
      logger.Debug($"Selecting billing code [{billingCodeRequest.Id}] for user [{billingCodeRequest.UserName}] in Controller.");
      var result = await Client.TryRequest<BillingCodeRequest, bool>("BillingCodeService.selectBillingCode", billingCodeRequest, null, true).ConfigureAwait(false);
      ValidateResponseStatus(result.Status, "Could not select billing code on Controller.");
      return result.Data;
    }

    /// <summary>
    /// Any status other than Succeeded (200) throws, so a status such as 204 throws too. Callers
    /// therefore never see default data from a failed request.
    /// </summary>
    private void ValidateResponseStatus(ResponseStatus responseStatus, string errorMessage)
    {
      if (responseStatus != ResponseStatus.Succeeded)
      {
        throw new ApplicationException(errorMessage);
      }
    }

    private readonly Logger logger = LogManager.GetCurrentClassLogger();
  }
}
