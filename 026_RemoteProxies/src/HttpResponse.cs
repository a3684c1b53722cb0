/*
 * An immutable pair of an HTTP status code and a typed reply, both set once in the constructor.
 */
using System.Net;

namespace RemoteProxies
{
    public class HttpResponse<TReply>
    {
        public readonly HttpStatusCode Code;
        public readonly TReply Reply;

        public HttpResponse(HttpStatusCode code, TReply reply)
        {
            this.Code = code;
            this.Reply = reply;
        }
    }
}
