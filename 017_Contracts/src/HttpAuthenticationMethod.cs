/*
 * HTTP authentication modes: None, which is 0 and the default, or the one other listed option.
 */
namespace Contracts
{
    public enum HttpAuthenticationMethod
    {
        None,
        AzureActiveDirectory
    }
}
