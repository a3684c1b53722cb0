/*
 * Selects the component that the Castle Windsor typed factory resolves for a factory call: a
 * single argument equal to AzureActiveDirectory maps to AzureActiveDirectoryAuthentication, and
 * anything else goes to the default selection.
 */
using System;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Contracts;

namespace DesktopInterface
{
    public class HttpAuthenticationSelector : DefaultTypedFactoryComponentSelector
    {
        protected override Type GetComponentType(MethodInfo method, object[] arguments)
        {
            if (arguments.Length == 1 && (HttpAuthenticationMethod)arguments[0] == HttpAuthenticationMethod.AzureActiveDirectory)
            {
                return typeof(AzureActiveDirectoryAuthentication);
            }

            return base.GetComponentType(method, arguments);
        }
    }
}
