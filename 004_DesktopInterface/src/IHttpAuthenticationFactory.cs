using Contracts;

namespace DesktopInterface
{
    /// <summary>
    /// Windsor typed factory (UiInstaller); HttpAuthenticationSelector picks the implementation.
    /// </summary>
    public interface IHttpAuthenticationFactory
    {
        IHttpAuthentication Create(HttpAuthenticationMethod method);
    }
}
