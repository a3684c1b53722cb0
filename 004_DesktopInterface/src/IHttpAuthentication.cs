using System.Threading.Tasks;
using Contracts;

namespace DesktopInterface
{
    /// <summary>
    /// Gets the value of the Authorization header for the spooler's HTTP calls.
    /// </summary>
    public interface IHttpAuthentication
    {
        Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration configuration);
    }
}
