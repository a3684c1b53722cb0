/*
 * Obtains an HTTP authorization header value by acquiring an Azure Active Directory token through
 * ADAL. GetAuthenticationToken first makes sure the cached AuthenticationContext matches the
 * configured authority. It then looks up the signed-in user's principal name. With a name it tries
 * a silent acquisition and falls back to an interactive prompt on AdalException; without one it
 * prompts straight away. The context field is state shared across calls, so
 * GetAuthenticationContext must run before AcquireToken, which uses it without a null check.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading.Tasks;
using Contracts;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using NLog;
using AuthenticationResult = Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationResult;

namespace DesktopInterface
{
    /// <summary>
    /// An implementation of IHttpAuthentication for use with Azure Active Directory with Native Client.
    /// Based on https://github.com/Azure-Samples/active-directory-wpf-desktoptutorial-v1/blob/master/TodoListClient/MainWindow.xaml.cs
    /// </summary>
    public class AzureActiveDirectoryAuthentication : IHttpAuthentication
    {
        /// <summary>
        /// Kept between calls and rebuilt only when the configured authority differs from the one
        /// it was created with.
        /// </summary>
        private AuthenticationContext authenticationContext = null;
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public async Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration configuration)
        {
            // Must come first, because both AcquireToken calls below read the context this sets.
            GetAuthenticationContext(configuration);

            AuthenticationResult result;

            // Null when the directory lookup fails, which sends control to the prompting branch.
            var upn = GetUserPrincipalName();
            if (!string.IsNullOrEmpty(upn))
            {
                // RequiredDisplayableId asks ADAL for a token belonging to exactly this user.
                var userIdentifier = new UserIdentifier(upn, UserIdentifierType.RequiredDisplayableId);
                try
                {
                    //If UserPrincipalName is available try to acquire token silently without prompt
                    result = await AcquireToken(configuration, PromptBehavior.Never, userIdentifier).ConfigureAwait(false);
                }
                catch (AdalException)
                {
                    //If acquire token failed then try again with prompt
                    logger.Debug($"Unable to acquire token for [{upn}] without prompt for authentication. Opening authentication window.");
                    // The retry passes no user identifier, so the prompt is not tied to the
                    // principal name found above.
                    result = await AcquireToken(configuration, PromptBehavior.Auto).ConfigureAwait(false);
                }
            }
            else
            {
                //Otherwise try to acquire token with prompt
                result = await AcquireToken(configuration, PromptBehavior.Auto).ConfigureAwait(false);
            }

            // Yields null when result is null; otherwise a header value of the form "Bearer
            // <token>".
            return result?.CreateAuthorizationHeader();
        }

        /// <summary>
        /// Obtains the UserPrincipalName from AD.
        /// </summary>
        private string GetUserPrincipalName()
        {
            try
            {
                // Any failure here is caught below and turned into null rather than stopping
                // authentication.
                var upn = UserPrincipal.Current.UserPrincipalName;
                logger.Debug($"Obtained UserPrincipalName [{upn}] of logged user from AD.");
                return upn;
            }
            catch (Exception)
            {
                logger.Debug("Unable to obtain UserPrincipalName from AD.");
                return null;
            }
        }

        /// <summary>
        /// Gets an instance of AuthenticationContext based on authority
        /// </summary>
        /// <param name="configuration">HTTP authentication configuration.</param>
        private void GetAuthenticationContext(HttpAuthenticationConfiguration configuration)
        {
            // Trailing slashes are trimmed on both sides, so "authority/tenant/" and
            // "authority/tenant" count as equal and the context is kept.
            if (authenticationContext == null || authenticationContext.Authority.TrimEnd('/') != configuration["AzureActiveDirectoryAuthorizationEndpoint"].TrimEnd('/'))
            {
                authenticationContext = new AuthenticationContext(configuration["AzureActiveDirectoryAuthorizationEndpoint"]);
            }
        }

        private Task<AuthenticationResult> AcquireToken(
            HttpAuthenticationConfiguration configuration,
            PromptBehavior promptBehavior,
            UserIdentifier userIdentifier = null)
        {
            // The overload with an identifier is used only for the silent attempt; the prompting
            // attempts take the other branch.
            if (userIdentifier != null)
            {
                return authenticationContext.AcquireTokenAsync(
                    configuration["AzureApplicationIdUri"],
                    configuration["AzureNativeClientId"],
                    new Uri(configuration["AzureNativeClientRedirectUri"]),
                    new PlatformParameters(promptBehavior),
                    userIdentifier);
            }
            else
            {
                return authenticationContext.AcquireTokenAsync(
                    configuration["AzureApplicationIdUri"],
                    configuration["AzureNativeClientId"],
                    new Uri(configuration["AzureNativeClientRedirectUri"]),
                    new PlatformParameters(promptBehavior));
            }
        }
    }
}
