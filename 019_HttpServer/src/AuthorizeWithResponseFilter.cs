/*
 * Turns Web API authorization failures into a 401 response that also tells the client how to
 * authenticate against Azure AD. When the base AuthorizeAttribute rejects a request,
 * HandleUnauthorizedRequest puts four Azure settings from the injected security configuration into
 * an HttpAuthenticationConfiguration. It lets the base build the response, then serializes that
 * configuration to JSON, Base64-encodes it and adds it as an Authentication-Configuration header.
 */
namespace HttpServer
{
    using System.Collections.Generic;
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using Common;
    using Common.Extensions;
    using Configuration;
    using Contracts;
    using Newtonsoft.Json;

    /// <summary>
    /// Provides http filter for AzureAD configuration information.
    /// </summary>
    public class AuthorizeWithResponseFilter : AuthorizeAttribute
    {
        private readonly ISecurityConfiguration securityConfiguration;

        /// <summary>
        /// Constructor of <see cref="AuthorizeWithResponseFilter"/>
        /// </summary>
        /// <param name="securityConfiguration">Security configuration.</param>
        public AuthorizeWithResponseFilter(ISecurityConfiguration securityConfiguration)
        {
            this.securityConfiguration = securityConfiguration;
        }

        /// <summary>
        /// Action to perform when unauthorized request is received by server.
        /// </summary>
        /// <param name="actionContext">Http request context</param>
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            // Keys are the property names, such as "AzureNativeClientId", so the client sees the
            // same names as the configuration. The values are read each time a request is
            // rejected, so a changed setting shows up on the next rejection.
            var authentication = new HttpAuthenticationConfiguration(HttpAuthenticationMethod.AzureActiveDirectory, new Dictionary<string, string>
            {
                { nameof(securityConfiguration.AzureApplicationIdUri), securityConfiguration.AzureApplicationIdUri },
                { nameof(securityConfiguration.AzureNativeClientId), securityConfiguration.AzureNativeClientId },
                { nameof(securityConfiguration.AzureNativeClientRedirectUri), securityConfiguration.AzureNativeClientRedirectUri },
                { nameof(securityConfiguration.AzureActiveDirectoryAuthorizationEndpoint), securityConfiguration.AzureActiveDirectoryAuthorizationEndpoint }
            });
            // The base call creates actionContext.Response. It has to run before the header line
            // below, which writes into that response.
            base.HandleUnauthorizedRequest(actionContext);

            actionContext.Response.Headers.TryAddWithoutValidation("Authentication-Configuration", JsonConvert.SerializeObject(authentication, new JsonSerializerSettings().IgnoreDictionaryKeys()).Base64Encode());
        }
    }
}
