/*
 * Request outcomes expressed as HTTP status codes, so a raw code can be cast in directly.
 */
namespace RemoteProxies
{
  public enum ResponseStatus
  {
    Failed = 400,
    CouldNotSend = 503,
    CouldNotReply = 408,
    Succeeded = 200
  }
}
